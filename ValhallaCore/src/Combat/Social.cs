namespace Valhalla.Core.Combat;

/// <summary>What a creature is doing.</summary>
public enum BrainState
{
    /// <summary>
    /// Zero is the enum default, so an unset state reads as Idle.
    /// </summary>
    Idle = 0,
    Wander = 1,
    Flee = 2,
    Engage = 3,
    Return = 4,
}

public enum Guarded
{
    None = 0,
    Blocked = 1,
    Parried = 2,
    Broken = 3,
}

/// <summary>Where a pack member stands in what it is doing.</summary>
public enum PackRole
{
    Striker = 0,
    Flanker = 1,
    Waiter = 2,
}
