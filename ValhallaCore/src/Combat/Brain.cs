using System.Numerics;

namespace Valhalla.Core.Combat;

/// <summary>What a brain sees this tick — a token, never a pointer.</summary>
public readonly record struct Seen(long Id, Vector2 Position, bool Alive, Vector2 Facing = default);

/// <summary>The brain's decision: where to move (relative to subject facing), whether to attack.</summary>
public readonly record struct BrainCommand(
    Vector2 Move,                      // desired direction, local space [-1..1]; zero = idle
    float Speed,                       // meters/sec
    long? Attack = null,               // target id to attack this tick, or null
    long? Facing = null,               // target id to turn toward, or null
    string? AttackId = null);          // which attack def to use, or null
