using System;
using System.Collections.Generic;
using Godot;
using Valhalla.Characters;
using Valhalla.Creatures;

namespace Valhalla.Effects;

/// <summary>
/// A shot arrow: flies where it was aimed, stops at whatever it strikes, and stays where it stuck for a
/// while. Flight is the same deterministic integration on every machine; only the hits are passed on by id.
/// </summary>
public partial class Arrow : Node3D
{
    public const float Speed = 40f;
    public const float Gravity = 9.8f;
    public const float Length = 0.78f;
    private const float FlightSeconds = 3f;
    private const float StuckSeconds = 8f;
    private static PackedScene _model;
    private static readonly Dictionary<int, Arrow> Flying = new();
    private Vector3 _velocity;
    private float _time;
    private bool _stopped;
    private int _id;
    private Rid _exclude;

    /// <summary>Where an arrow from <paramref name="from"/> must point to hit <paramref name="to"/> with gravity at full scale.</summary>
    public static Vector3 Aim(Vector3 from, Vector3 to)
    {
        // Only the horizontal direction is kept here. Height is handled separately through the
        // launch angle.
        Vector3 horizontal = new(to.X - from.X, 0, to.Z - from.Z);
        float distance = horizontal.Length(), height = to.Y - from.Y, speed2 = Speed * Speed;
        // Below 0.1 the horizontal divisions further down would blow up, so the arrow is aimed
        // straight at the target instead.
        if (distance < 0.1f)
        {
            return (to - from).Normalized() * Speed;
        }
        // A negative value means the target is out of reach at Speed. The arrow is then aimed
        // along the line of sight.
        float disc = speed2 * speed2 - Gravity * (Gravity * distance * distance + 2 * height * speed2);
        // This takes the lower of the two ballistic angles. For example, 40 m away on level ground
        // gives disc ≈ 2,406,336, so the angle is atan(48.8 / 392) ≈ 7°.
        float angle = disc >= 0 ? Mathf.Atan((speed2 - Mathf.Sqrt(disc)) / (Gravity * distance)) : Mathf.Atan2(height, distance);
        return horizontal / distance * Mathf.Cos(angle) * Speed + Vector3.Up * Mathf.Sin(angle) * Speed;
    }

    /// <summary>
    /// When set, this replaces the World test entirely. It returns null for a miss.
    /// </summary>
    public Func<Vector3, Vector3, (Vector3 point, Node3D who)?> Hit { get; set; }

    /// <summary>Height of the ground at a given x and z. Optional.</summary>
    public static Func<float, float, float> Ground { get; set; }

    /// <summary>Start one arrow and put it where everyone can see it.</summary>
    public static Arrow Launch(Node parent, int id, Vector3 from, Vector3 velocity, Rid exclude = default)
    {
        // A missing model leaves the arrow flying unseen, and the file is checked again on the
        // next launch.
        _model ??= ResourceLoader.Exists("res://assets/items/arrow.glb") ? GD.Load<PackedScene>("res://assets/items/arrow.glb") : null;
        var arrow = new Arrow { Name = $"arrow_{id}", _id = id, _velocity = velocity, _exclude = exclude };
        if (_model?.Instantiate<Node3D>() is { } shown)
        {
            // the tip points forward, so the mesh hangs back from the node's own position
            shown.Position = new Vector3(-Length, 0, 0);
            ItemRelief.Apply(shown, "arrow");
            arrow.AddChild(shown);
        }
        parent.AddChild(arrow);
        arrow.GlobalPosition = from;
        arrow.Point();
        // Reusing an id replaces the earlier arrow's entry, so StopAt then reaches only the newest
        // one.
        Flying[id] = arrow;
        SoundBank.Play(parent, "whoosh", from, -6f, 1.0f);
        return arrow;
    }

    /// <summary>
    /// Unknown, stopped or freed ids are ignored, because Stop and Done both drop the entry.
    /// </summary>
    public static void StopAt(int id, Vector3 at, Node3D stuckIn)
    {
        if (Flying.TryGetValue(id, out var arrow) && GodotObject.IsInstanceValid(arrow))
        {
            arrow.Stop(at, stuckIn);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_stopped)
        {
            return;
        }
        float dt = (float)delta;
        _time += dt;
        Vector3 from = GlobalPosition;
        // Velocity is updated before position, so every machine using the same delta follows the
        // same path.
        _velocity += Vector3.Down * Gravity * dt;
        Vector3 to = from + _velocity * dt;
        if (Hit?.Invoke(from, to) is { } struck)
        {
            Stop(struck.point, struck.who);
            return;
        }
        if (Hit == null && World(from, to) is { } point)
        {
            Stop(point, null);
            return;
        }
        GlobalPosition = to;
        Point();
        if (_time > FlightSeconds)
        {
            Done();                       // lost and nothing stopped it; keeping it around serves no one
        }
    }

    /// <summary>Where the straight line <paramref name="a"/> to <paramref name="b"/> meets anything solid: walls, frames, furniture and the ground.</summary>
    public Vector3? World(Vector3 a, Vector3 b)
    {
        var query = PhysicsRayQueryParameters3D.Create(a, b);
        if (_exclude.IsValid)
        {
            query.Exclude = new Godot.Collections.Array<Rid> { _exclude };
        }
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        // Creatures never stop the arrow here. Only Hit can lodge it in one.
        if (hit.Count > 0 && hit["collider"].AsGodotObject() is not Creature)
        {
            return hit["position"].AsVector3();
        }
        if (Ground is { } ground && b.Y < ground(b.X, b.Z))
        {
            // cross it where it was while still above, not at the potential overshoot of this frame
            float aboveA = a.Y - ground(a.X, a.Z), aboveB = b.Y - ground(b.X, b.Z);
            // For example, 0.3 above at a and 0.1 below at b gives 0.75 of the way. The Max keeps
            // a flat step from dividing by zero.
            return a.Lerp(b, Mathf.Clamp(aboveA / Mathf.Max(aboveA - aboveB, 0.0001f), 0f, 1f));
        }
        return null;
    }

    private void Point()
    {
        if (_velocity.LengthSquared() < 0.0001f)
        {
            return;
        }
        Vector3 forward = _velocity.Normalized();
        // Near vertical, the cross product with Up would vanish, so Right is used instead.
        Vector3 up = Mathf.Abs(forward.Dot(Vector3.Up)) > 0.98f ? Vector3.Right : Vector3.Up;
        Vector3 side = forward.Cross(up).Normalized();
        // Forward goes in X, matching the mesh that hangs back along -X.
        GlobalBasis = new Basis(forward, side.Cross(forward), side);
    }

    private void Stop(Vector3 at, Node3D stuckIn)
    {
        // Hit, StopAt and a remote stop can all arrive, but only the first one counts.
        if (_stopped)
        {
            return;
        }
        _stopped = true;
        Flying.Remove(_id);
        GlobalPosition = at + GlobalBasis.X * 0.12f;   // keep the body just clear of what it hit, not inside it
        if (stuckIn != null && GodotObject.IsInstanceValid(stuckIn))
        {
            // Reparent keeps the global transform, so the arrow stays where it stuck.
            Reparent(stuckIn);                          // moves along with whatever it stuck in
        }
        GetTree().CreateTimer(StuckSeconds).Timeout += Done;
    }

    private void Done()
    {
        // On the lost-flight path the arrow is still listed, so it is removed here too.
        Flying.Remove(_id);
        if (IsInstanceValid(this))
        {
            QueueFree();
        }
    }
}
