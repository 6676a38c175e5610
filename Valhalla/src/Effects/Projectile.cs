using System;

using Godot;

namespace Valhalla.Effects;

/// <summary>A thrown thing that visibly travels from one place to another before it counts as a
/// hit, with a flight arc and a trailing look. Several use it — fireballs and arrows — so the
/// travel and the look live apart from any one ability.</summary>
public partial class Projectile : Node3D
{
    Vector3 _from, _to;
    float _duration, _time;
    Action _arrive;
    CpuParticles3D _trail;

    /// <summary>An arrow, shown as the real arrow model as it flies, and left for a while
    /// where it lands.</summary>
    public static void LaunchArrow(Node parent, Vector3 from, Vector3 to, float speed, Action onArrive)
    {
        Launch(parent, from, to, speed, new Color(0.95f, 0.92f, 0.85f), 0.025f, 0f, onArrive);
        // Launch has just appended the shot to the parent, so it is the last child.
        Projectile projectile = parent.GetChild(parent.GetChildCount() - 1) as Projectile;
        // A missing model leaves the cache null, so the file is checked again on every call. The
        // arrow then keeps its plain head.
        _arrowModel ??= ResourceLoader.Exists("res://assets/items/arrow.glb")
            ? GD.Load<PackedScene>("res://assets/items/arrow.glb") : null;
        if (projectile == null) return;
        Node3D model = _arrowModel?.Instantiate<Node3D>();
        if (model == null) return;
        foreach (Node child in projectile.GetChildren())
            if (child is MeshInstance3D mesh) mesh.QueueFree();
        // The head nearest the bow; it is laid along the way it flies.
        Node3D pivot = new();
        // Point lays the pivot's X axis along the flight, so this sets the model 0.78 m back along
        // that axis.
        model.Position = new Vector3(-Arrow.Length, 0f, 0f);
        Characters.ItemRelief.Apply(model, "arrow");
        pivot.AddChild(model);
        projectile.AddChild(pivot);
        projectile._shaft = pivot;
        // Aims the arrow before its first frame of flight.
        projectile.Point(to - from);
    }

    static PackedScene _arrowModel;
    Node3D _shaft;

    void Point(Vector3 way)
    {
        // A zero-length step has no direction, so the last orientation is kept.
        if (_shaft == null || way.LengthSquared() < 1e-6f) return;
        Vector3 forward = way.Normalized();
        // Within about 11° of vertical, crossing with Up degenerates, so Right is used as the
        // seed.
        Vector3 seed = Mathf.Abs(forward.Dot(Vector3.Up)) > 0.98f ? Vector3.Right : Vector3.Up;
        Vector3 right = forward.Cross(seed).Normalized();
        _shaft.GlobalBasis = new Basis(forward, right.Cross(forward), right);
    }

    public static void Launch(Node parent, Vector3 from, Vector3 to, float speed,
        Color color, float size = 0.06f, float light = 0f, Action onArrive = null, float arriveSeconds = 0.05f, float maxSeconds = float.MaxValue)
    {
        // Flight time is distance over speed. 20 m at 40 m/s takes 0.5 s. The arriveSeconds floor (0.05 s unless given) applies
        // when from and to coincide.
        Projectile shot = new()
        {
            _from = from, _to = to,
            _duration = Mathf.Clamp(from.DistanceTo(to) / speed, arriveSeconds, maxSeconds),
            _arrive = onArrive,
        };
        parent.AddChild(shot);
        shot.GlobalPosition = from;

        // Only the mesh is kept. The particle node itself is freed at once.
        var head = AbilityEffects.Particles(color, 1, 0.1f, size);
        shot.AddChild(new MeshInstance3D { Mesh = head.Mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        head.Free();

        shot._trail = AbilityEffects.Particles(color, 30, 0.35f, size * 0.7f);
        shot._trail.OneShot = false;
        shot._trail.Explosiveness = 0f;
        shot._trail.Gravity = Vector3.Zero;
        // World coordinates leave emitted particles behind the shot, so they form a trail.
        shot._trail.LocalCoords = false;
        shot._trail.Emitting = true;
        shot.AddChild(shot._trail);

        if (light > 0f) shot.AddChild(new OmniLight3D
        {
            LightColor = color, LightEnergy = light, OmniRange = 6f,
        });
    }

    public override void _Process(double delta)
    {
        _time += (float)delta;
        // The arc peaks at mid-flight at 0.15 m per 10 m of distance, so a 20 m shot rises 0.3 m.
        float t = Mathf.Min(_time / _duration, 1f);
        Vector3 previous = GlobalPosition;
        GlobalPosition = _from.Lerp(_to, t)
            + Vector3.Up * Mathf.Sin(Mathf.Pi * t) * 0.15f * _from.DistanceTo(_to) / 10f;
        if (_arrive != null) Point(GlobalPosition - previous);

        // _arrive is cleared after its single call, so later frames stop here.
        if (t < 1f || _arrive == null) return;
        _arrive();
        _arrive = null;
        if (_shaft != null)
        {
            // The arrow sinks a little further in and stays a while before it goes.
            _shaft.GlobalPosition += _shaft.GlobalBasis.X * 0.12f;
            _trail.Emitting = false;
            // The arrow stays in place for 8 s, even while the game is paused.
            GetTree().CreateTimer(8f, true).Timeout += QueueFree;
            return;
        }
        _trail.Emitting = false;
        foreach (Node child in GetChildren())
            if (child != _trail) child.QueueFree();
        // The trail stays 0.4 s so the particles already emitted can fade before the node goes.
        GetTree().CreateTimer(0.4f, true).Timeout += QueueFree;
    }
}
