/*
 * Builds a ground-slam effect out of several nodes that each remove themselves, all added under
 * one parent at one point. Play starts every part at once: two decals that expand or fade, a dust
 * cloud, and GPU particle bursts. Each decal runs its own sequential tween that ends in QueueFree.
 * Each particle burst goes through Emit, which starts it and schedules its removal on a scene-tree
 * timer. Textures load through a static cache keyed by name that every call shares.
 */
using System.Collections.Generic;
using System.Linq;

using Godot;
using Valhalla.World;

namespace Valhalla.Effects;

/// <summary>Burning runes flare at the ground where the axe fell, a blackened mark
/// stays to mark the spot, gravel flies in a ring and sparks burst upward.</summary>
public static class FireSlam
{
    const string Dir = "res://assets/fx/";

    /// <summary>
    /// Only the two decals use reach. The gravel and sparks have fixed sizes, and the dust cloud
    /// gets its own fixed arguments.
    /// </summary>
    public static void Play(Node parent, Vector3 at, float reach)
    {
        Area(parent, at, reach);
        Mark(parent, at, reach);
        DustCloud.Spawn(parent, at, 1f, 0.45f);
        Gravel(parent, at);
        Sparks(parent, at);
    }

    /// <summary>The rune circle under the blow: a decal that expands and fades while it burns.</summary>
    static void Area(Node parent, Vector3 at, float reach)
    {
        // The decal starts as a 0.2 m square so it can grow outward, with 1.6 m of projection
        // height whose top and bottom fades soften it over uneven ground.
        Decal rune = new()
        {
            TextureAlbedo = Texture("aoe_circle"), TextureEmission = Texture("aoe_circle_e"),
            EmissionEnergy = 1.2f, Modulate = new Color(1f, 0.48f, 0.1f), AlbedoMix = 0.85f,
            Size = new Vector3(0.2f, 1.6f, 0.2f), UpperFade = 0.3f, LowerFade = 0.3f,
        };
        // The node is parented before GlobalPosition is set, because a global transform needs the
        // node to be in the tree.
        parent.AddChild(rune);
        rune.GlobalPosition = at;

        // Size is a full width, so doubling reach makes the circle's radius equal reach; reach 3
        // gives a 6 m circle.
        float target = reach * 2f;
        // Tween steps run one after another: grow for 0.25 s, hold for 0.35 s, fade alpha over 0.6
        // s, then free, which is 1.2 s in all.
        var tween = rune.CreateTween();
        tween.TweenProperty(rune, "size", new Vector3(target, 1.6f, target), 0.25)
            .SetTrans(Tween.TransitionType.Cubic).SetEase(Tween.EaseType.Out);
        tween.TweenInterval(0.35);
        tween.TweenProperty(rune, "modulate:a", 0f, 0.6)
            .SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.In);
        tween.TweenCallback(Callable.From(rune.QueueFree));
    }

    /// <summary>A blackened spot that lingers, cooling and fading away.</summary>
    static void Mark(Node parent, Vector3 at, float reach)
    {
        // The mark scales with reach but is capped: reach 2 gives 1.2 m, while reach 4 would give
        // 2.4 m and is held at 1.6 m.
        float size = Mathf.Min(reach * 0.6f, 1.6f);
        // A random yaw keeps repeated marks from all facing the same way.
        Decal mark = new()
        {
            TextureAlbedo = Texture("kenney/smoke_07"),
            Modulate = new Color(0.20f, 0.15f, 0.10f, 0.75f),
            Size = new Vector3(size, 1.2f, size), UpperFade = 0.4f, LowerFade = 0.4f,
            RotationDegrees = new Vector3(0f, (float)GD.RandRange(0.0, 360.0), 0f),
        };
        parent.AddChild(mark);
        mark.GlobalPosition = at;
        // The mark waits 1.5 s, fades over 2 s and then frees itself, so it outlasts the rune
        // circle by 2.3 s.
        var tween = mark.CreateTween();
        tween.TweenInterval(1.5);
        tween.TweenProperty(mark, "modulate:a", 0f, 2.0);
        tween.TweenCallback(Callable.From(mark.QueueFree));
    }

    /// <summary>Stones fly out in a ring, kicking up with spin and dropping back to the ground.</summary>
    static void Gravel(Node parent, Vector3 at)
    {
        // Stones leave a 0.3 m sphere upward within a 55 degree cone and fall back under -14
        // gravity. The initial ramp gives each stone one fixed grey-brown at birth.
        ParticleProcessMaterial material = new()
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.3f,
            Direction = Vector3.Up, Spread = 55f,
            InitialVelocityMin = 3f, InitialVelocityMax = 7.5f,
            Gravity = new Vector3(0f, -14f, 0f),
            AngleMin = 0f, AngleMax = 360f,
            AngularVelocityMin = -540f, AngularVelocityMax = 540f,
            ScaleMin = 0.4f, ScaleMax = 1.3f,
            LifetimeRandomness = 0.3f,
            ColorInitialRamp = Ramp(
                (0f, new Color(0.42f, 0.38f, 0.34f)),
                (0.5f, new Color(0.55f, 0.50f, 0.44f)),
                (1f, new Color(0.36f, 0.28f, 0.20f))),
        };
        // RotateY lets the random angle and angular velocity spin each stone about its vertical
        // axis.
        material.SetParticleFlag(ParticleProcessMaterial.ParticleFlags.RotateY, true);

        // The stone's albedo comes from vertex colour, which carries the ramp colour picked for
        // each particle.
        StandardMaterial3D stone = new()
        {
            VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true,
            Roughness = 0.95f,
        };
        SphereMesh mesh = new() { Radius = 0.10f, Height = 0.13f, RadialSegments = 5, Rings = 2, Material = stone };
        // All 30 stones go out together; the 4 passed as reach only widens the visibility box.
        Emit(parent, at + Vector3.Up * 0.15f, material, 30, 1.1f, mesh, 4f, 1f);

        // A puff of ground dust rising with it.
        ParticleProcessMaterial dust = (ParticleProcessMaterial)material.Duplicate();
        // The copy keeps the gravel's emission shape, gravity, spin and initial colour ramp; only
        // speed, spread, scale and the lifetime ramp change here.
        dust.InitialVelocityMin = 2.5f;
        dust.InitialVelocityMax = 6.0f;
        dust.Spread = 70f;
        dust.ScaleMin = 0.5f;
        dust.ScaleMax = 1.2f;
        // Over each particle's life the colour stays nearly opaque until 75% and then fades to
        // fully transparent, so the dust thins out instead of vanishing at once.
        dust.ColorRamp = Ramp(
            (0f, new Color(0.40f, 0.32f, 0.24f, 1f)),
            (0.75f, new Color(0.40f, 0.32f, 0.24f, 0.9f)),
            (1f, new Color(0.40f, 0.32f, 0.24f, 0f)));

        // These are billboarded, alpha-blended dirt quads tinted by the vertex colour from both
        // ramps.
        StandardMaterial3D dustMaterial = new()
        {
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true, VertexColorIsSrgb = true,
            AlbedoTexture = Texture("kenney/dirt_02"),
            Roughness = 1f,
        };
        Emit(parent, at + Vector3.Up * 0.15f, dust, 40, 0.9f,
            new QuadMesh { Size = Vector2.One * 0.30f, Material = dustMaterial }, 4f, 1f);
    }

    /// <summary>Sparks thrown upwards as streaks of flame.</summary>
    static void Sparks(Node parent, Vector3 at)
    {
        // Sparks fly faster and over a wider cone than the gravel, with damping slowing them.
        // Their ramp runs from pale yellow through orange to a transparent red.
        ParticleProcessMaterial material = new()
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = 0.25f,
            Direction = Vector3.Up, Spread = 65f,
            InitialVelocityMin = 4f, InitialVelocityMax = 9f,
            Gravity = new Vector3(0f, -12f, 0f),
            DampingMin = 1f, DampingMax = 2f,
            ScaleMin = 0.6f, ScaleMax = 1.2f,
            LifetimeRandomness = 0.4f,
            ColorRamp = Ramp(
                (0f, new Color(1f, 0.95f, 0.75f)),
                (0.4f, new Color(1f, 0.7f, 0.25f)),
                (1f, new Color(1f, 0.3f, 0.05f, 0f))),
        };

        // Unshaded so the sparks keep their colour in any lighting, and unculled so the quads show
        // from either side.
        StandardMaterial3D flame = new()
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = Texture("kenney/trace_02"),
        };
        GpuParticles3D spray = Emit(parent, at + Vector3.Up * 0.2f, material, 40, 0.75f,
            new QuadMesh { Size = new Vector2(0.12f, 0.6f), Material = flame }, 3f, 0.92f);
        // Aligning each quad's Y axis to its velocity lays the tall 0.12 by 0.6 quad along its
        // path, which draws the streak.
        spray.TransformAlign = GpuParticles3D.TransformAlignEnum.ZBillboardYToVelocity;
    }

    /// <summary>Plays a one-shot effect under the given parent and removes it when done.</summary>
    static GpuParticles3D Emit(Node parent, Vector3 at, ParticleProcessMaterial process,
        int amount, float lifetime, Mesh mesh, float reach, float explosiveness = 0.92f)
    {
        // The box is relative to the emitter. With reach 4 it spans 12 m across and runs from 1 m
        // below to 7 m above.
        GpuParticles3D particles = new()
        {
            Amount = amount, Lifetime = lifetime, OneShot = true,
            Explosiveness = explosiveness, Randomness = 0.4f,
            ProcessMaterial = process, DrawPass1 = mesh,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            // Everything lives around the player — never cull it mid-flight.
            VisibilityAabb = new Aabb(new Vector3(-reach - 2f, -1f, -reach - 2f),
                new Vector3(2f * reach + 4f, 8f, 2f * reach + 4f)),
        };
        parent.AddChild(particles);
        particles.GlobalPosition = at;
        // Restart begins the one-shot burst immediately.
        particles.Restart();
        // Removal waits half again the lifetime plus 0.5 s, so the slowest particles can finish; a
        // lifetime of 1.1 gives 2.15 s.
        particles.GetTree().CreateTimer(lifetime * 1.5f + 0.5f).Timeout += () =>
        {
            // The node may already have been freed along with its parent, so validity is checked
            // before freeing it.
            if (GodotObject.IsInstanceValid(particles)) particles.QueueFree();
        };
        return particles;
    }

    /// <summary>
    /// Every call shares this cache. A missing file is cached under its fallback too, so each name
    /// is looked up on disk only once.
    /// </summary>
    static readonly Dictionary<string, Texture2D> Textures = new();

    static Texture2D Texture(string name)
    {
        if (Textures.TryGetValue(name, out Texture2D cached)) return cached;
        string path = Dir + name + ".png";
        // A missing texture falls back to WeatherParticles.Dot instead of failing.
        cached = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : WeatherParticles.Dot;
        Textures[name] = cached;
        return cached;
    }

    static CurveTexture Curve(params (float, float)[] points)
    {
        Curve curve = new() { MaxValue = 2f };
        foreach ((float x, float y) in points) curve.AddPoint(new Vector2(x, y));
        return new CurveTexture { Curve = curve };
    }

    /// <summary>
    /// Offsets and colours are taken from the same tuples in the same order, so each stop keeps its
    /// position paired with its colour.
    /// </summary>
    static GradientTexture1D Ramp(params (float, Color)[] stops) => new()
    {
        Gradient = new Gradient { Offsets = System.Linq.Enumerable.Select(stops, s => s.Item1).ToArray(),
            Colors = System.Linq.Enumerable.Select(stops, s => s.Item2).ToArray() },
    };
}
