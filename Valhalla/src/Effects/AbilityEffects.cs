/*
 * Plays one-shot particle, light and sound effects for abilities, chosen by a string tag. Play
 * switches on the tag and combines Burst, Ring and Glow with SoundBank sounds. For ranged tags it
 * launches a Projectile whose arrival callback spawns the impact effects at the target. Burst and
 * Ring both build their emitter through Particles, then hand it to Add, which parents it,
 * positions it, starts it and schedules its removal. Glow fades a light out with a tween and then
 * frees it.
 */
using Godot;

namespace Valhalla.Effects;

/// <summary>Effects for abilities, by visual tag.</summary>
public static class AbilityEffects
{
    /// <summary>
    /// from is the acting unit's position and to is the target's position. Most impacts are lifted
    /// by up (one unit) to roughly body height. A tag that matches no case plays nothing.
    /// </summary>
    public static void Play(Node parent, string visual, Vector3 from, Vector3 to)
    {
        Vector3 up = Vector3.Up;
        switch (visual)
        {
            case "hit":
                Burst(parent, to + up, Warm, 16, 3.5f, 0.12f, 0.35f);
                SoundBank.Play (parent, "hit_flesh", to, volume: 0f, pitch: (float)GD.RandRange(0.9, 1.1));
                break;
            case "hit_heavy":
                Burst(parent, to + up, Warm, 26, 4.5f, 0.14f, 0.4f);
                SoundBank.Play (parent, "hit_heavy", to, volume: 2f, pitch: (float)GD.RandRange(0.92, 1.05));
                break;
            case "swing":
                SoundBank.Play (parent, "whoosh", from, volume: -4f);
                break;
            case "hit_player":
                Burst(parent, to + up, Anger, 12, 2.5f, 0.1f, 0.3f);
                SoundBank.Play (parent, "hit_flesh", to, volume: -3f);
                SoundBank.Play (parent, "grunt", to + up * 1.5f, volume: -2f, pitch: (float)GD.RandRange(0.9, 1.12));
                break;
            case "arrow":
                SoundBank.Play (parent, "whoosh", from, volume: -6f);
                // On arrival the arrow re-enters Play with the "hit" tag, passing to as both
                // points, so a landed arrow looks and sounds like a melee hit at the target.
                Projectile.LaunchArrow(parent, from, to + up, speed: 30f, onArrive: () => Play (parent, "hit", to, to));
                break;
            case "fire_bolt":
                SoundBank.Play (parent, "whoosh", from, volume: -3f);
                // The closure captures to by value, so the impact appears where the target stood
                // at launch, not where it is when the bolt lands.
                Projectile.Launch(parent, from, to + up, 22f, Fire, arriveSeconds: 0.3f, maxSeconds: 2f, onArrive: () =>
                {
                    Burst(parent, to + up, Fire, 22, 3f, 0.25f, 0.45f);
                    SoundBank.Play (parent, "fire", to, volume: -4f);
                });
                break;
            case "fire_ball":
                SoundBank.Play (parent, "whoosh", from, volume: 0f);
                Projectile.Launch(parent, from, to + up, 16f, Fire, arriveSeconds: 0.55f, maxSeconds: 4f, onArrive: () =>
                {
                    Burst(parent, to + up, Fire, 50, 5f, 0.4f, 0.7f);
                    // rise turns this burst into slow, upward-drifting smoke instead of falling
                    // sparks.
                    Burst(parent, to + up, new Color(0.3f, 0.25f, 0.2f), 20, 1.5f, 0.6f, 1.2f, rise: true); // smoke
                    SoundBank.Play (parent, "fire", to, volume: 3f);
                });
                break;
            case "venom":
                SoundBank.Play (parent, "spit", from);
                Burst(parent, from, Venom, 10, 1.5f, 0.1f, 0.3f);
                // Aimed only 0.1 above the ground rather than at body height, so the venom
                // splashes down as a puddle with a ring and rising fumes.
                Projectile.Launch(parent, from, to + up * 0.1f, 13f, Venom, arriveSeconds: 0.42f, maxSeconds: 3f,
                    onArrive: () =>
                    {
                        Burst(parent, to + up * 0.2f, Venom, 30, 3f, 0.2f, 0.5f);
                        Ring(parent, to + up * 0.1f, Venom, 30, 2.5f, 0.16f, 0.6f);
                        Burst(parent, to + up * 0.2f, new Color(0.3f, 0.5f, 0.15f), 14, 0.6f, 0.4f, 1.6f, rise: true);
                        SoundBank.Play (parent, "splat", to);
                    });
                break;
            case "tail_whip":
                Ring(parent, from + up * 0.4f, new Color(0.55f, 0.48f, 0.35f), 50, 7f, 0.25f, 0.45f);
                SoundBank.Play (parent, "whoosh", from, volume: 3f, pitch: 0.6f);
                break;
            case "tell":
                SoundBank.Play (parent, "grunt", from, volume: -6f,
                    pitch: (float)GD.RandRange(0.62, 0.72));
                break;
            case "tell_heavy":
                Glow(parent, from, Anger, energy: 5f, seconds: 0.9f);
                Burst(parent, from, Anger, 14, 1.2f, 0.06f, 0.6f, rise: true);
                SoundBank.Play (parent, "troll_growl", from, volume: 0f, pitch: 1.45f);
                break;
            case "parry":
            {
                // The point is 1.2 above the acting unit and 0.5 toward the target. With from
                // (0,0,0) and to (4,0,0) it is (0.5,1.2,0). If to equals from, the normalized
                // offset is zero and the point sits straight above.
                Vector3 at = from + up * 1.2f + (to - from).Normalized() * 0.5f; // at the shield
                Burst(parent, at, Gold, 34, 6f, 0.09f, 0.35f);
                Glow(parent, at, Gold, energy: 6f, seconds: 0.18f);
                SoundBank.Play (parent, "block_shield", from, volume: 3f, pitch: 1.35f); // bright parry
                SoundBank.Play (parent, "club_impact", from, volume: -2f, pitch: 1.6f);  // + deflection ringing
                break;
            }
            case "block":
            {
                Vector3 at = from + up * 1.2f + (to - from).Normalized() * 0.5f; // at the shield
                Burst(parent, at, Warm, 18, 4f, 0.08f, 0.25f);                   // impact spark
                SoundBank.Play (parent, "block_shield", from, volume: 0f, pitch: (float)GD.RandRange(0.92, 1.08));
                break;
            }
            case "cleave":
                Ring(parent, from + up * 0.9f, Warm, 36, 6f, 0.14f, 0.3f);
                SoundBank.Play (parent, "whoosh", from);
                break;
            case "fire_slam":
                // The slam is sized by the distance from the acting unit to the target, floored at
                // 0.5 so that a target standing on the user still gets a visible slam.
                FireSlam.Play(parent, from, Mathf.Max(0.5f, from.DistanceTo(to)));
                Glow(parent, from + up * 0.6f, Fire, energy: 6f, seconds: 0.4f);
                SoundBank.Play (parent, "slam_boom", from, volume: 2f, pitch: (float)GD.RandRange(0.95, 1.05));
                SoundBank.Play (parent, "slam_fire", from, volume: -2f);
                break;
            case "ice_nova":
                Ring(parent, from + up * 0.3f, Ice, 80, 8f, 0.22f, 0.6f);
                Burst(parent, from + up, Ice, 30, 2f, 0.12f, 0.9f, rise: true);
                SoundBank.Play (parent, "ice", from);
                break;
            case "snare":
                Ring(parent, to + up * 0.2f, Bind, 40, 2.5f, 0.15f, 0.6f);
                SoundBank.Play (parent, "snare", to);
                break;
            case "regen":
            case "heal":
                // regen and heal share one case. regen gets 40 particles living 1.6 s, while heal
                // gets 26 particles living 1 s.
                Burst(parent, to + up * 0.4f, Life, visual == "regen" ? 40 : 26, 1.2f, 0.14f,
                    visual == "regen" ? 1.6f : 1f, rise: true);
                SoundBank.Play (parent, "heal", to, volume: -2f);
                break;
            case "prayer":
                Ring(parent, from + up * 0.3f, Gold, 60, 5f, 0.2f, 0.8f);
                break;
            case "rune_ward":
            case "rune_might":
            {
                // The two rune tags differ only in tint, and the same tint is used for the ring,
                // the burst and the glow.
                Color tint = visual == "rune_might" ? Might : Ward;
                Ring(parent, from + up * 0.15f, tint, 70, 4f, 0.2f, 0.9f);
                Burst(parent, from + up * 0.4f, tint, 30, 1.5f, 0.16f, 1.2f, rise: true);
                Glow(parent, from + up * 0.6f, tint, energy: 3f, seconds: 1f);
                SoundBank.Play (parent, "rune", from);
                break;
            }
            case "taunt":
                Ring(parent, from + up * 0.8f, Anger, 60, 10f, 0.2f, 0.45f);
                SoundBank.Play (parent, "taunt", from);
                break;
            case "guard":
                Burst(parent, from + up, Ward, 30, 1.2f, 0.14f, 0.8f, rise: true);
                SoundBank.Play (parent, "guard", from);
                break;
        }
    }

    /// <summary>
    /// Palette shared by the cases. Each color becomes the start of a particle's color ramp, or the
    /// color of a glow light.
    /// </summary>
    static readonly Color Warm = new Color(1.0f, 0.85f, 0.55f);
    static readonly Color Fire = new Color(1.0f, 0.42f, 0.08f);
    static readonly Color Ice = new Color(0.6f, 0.85f, 1f);
    static readonly Color Life = new Color(0.45f, 1f, 0.5f);
    static readonly Color Gold = new Color(1f, 0.85f, 0.4f);
    static readonly Color Might = new Color(1f, 0.55f, 0.25f);
    static readonly Color Ward = new Color(0.45f, 0.65f, 1f);
    static readonly Color Anger = new Color(0.95f, 0.18f, 0.1f);
    static readonly Color Bind = new Color(0.55f, 0.9f, 0.4f);
    static readonly Color Venom = new Color(0.32f, 0.85f, 0.08f);

    /// <summary>Particles bursting from a point.</summary>
    public static void Burst(Node parent, Vector3 at, Color color, int amount,
        float speed, float size, float lifetime, bool rise = false)
    {
        // By default the burst sprays sparks in every direction (spread 180) from a small 0.15
        // sphere, and gravity -5 pulls them down. With rise, a wider 0.5 sphere emits in a 25°
        // upward cone with a slight upward drift. Explosiveness drops from 0.95 to 0.4 so the
        // smoke trickles out over part of its life.
        var particles = Particles(color, amount, lifetime, size);
        particles.EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere;
        particles.EmissionSphereRadius = rise ? 0.5f : 0.15f;
        particles.Direction = Vector3.Up;
        particles.Spread = rise ? 25f : 180f;
        // Each particle's speed is drawn between half and full speed: speed 4 gives 2 to 4.
        particles.InitialVelocityMin = speed * 0.5f;
        particles.InitialVelocityMax = speed;
        particles.Gravity = rise ? new Vector3(0, 0.6f, 0) : new Vector3(0, -5, 0);
        if (rise) particles.Explosiveness = 0.4f;
        Add(parent, particles, at, lifetime);
    }

    /// <summary>Particles along the ground — a wave moving outward.</summary>
    public static void Ring(Node parent, Vector3 at, Color color, int amount,
        float speed, float size, float lifetime)
    {
        // A Right direction with spread 180 and flatness 1 sends particles outward in every
        // horizontal direction around the point. With no gravity they stay in that plane.
        var particles = Particles(color, amount, lifetime, size);
        particles.Direction = Vector3.Right;
        particles.Spread = 180f;
        particles.Flatness = 1f;       // in a horizontal plane
        particles.InitialVelocityMin = speed * 0.85f;
        particles.InitialVelocityMax = speed;
        particles.Gravity = Vector3.Zero;
        // Damping scales with speed, so any ring slows at a similar relative rate. At speed 6
        // damping is 3.6 to 4.8 per second.
        particles.DampingMin = speed * 0.6f;
        particles.DampingMax = speed * 0.8f; // the wave fizzles as it goes out
        Add(parent, particles, at, lifetime);
    }

    /// <summary>A flash of light fading over a moment.</summary>
    public static void Glow(Node parent, Vector3 at, Color color, float energy, float seconds)
    {
        // The range is fixed at 7 whatever the energy, so energy only sets brightness.
        var light = new OmniLight3D { LightColor = color, LightEnergy = energy, OmniRange = 7f };
        parent.AddChild(light);
        // The global position is set after AddChild, because a node's global transform depends on
        // its parent.
        light.GlobalPosition = at;
        // The tween belongs to the light, so energy eases to zero over seconds. The following
        // callback frees the light only after the fade ends.
        Tween fade = light.CreateTween();
        fade.TweenProperty(light, "light_energy", 0.0f, seconds);
        fade.TweenCallback(Callable.From(light.QueueFree));
    }

    /// <summary>
    /// Base one-shot emitter shared by Burst and Ring. Explosiveness 0.95 releases nearly all
    /// particles at once. Each particle is an unshaded billboard quad of the given size, scaled 0.6
    /// to 1.3, tinted by the color ramp and casting no shadow.
    /// </summary>
    internal static CpuParticles3D Particles(Color color, int amount, float lifetime, float size)
    {
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            VertexColorUseAsAlbedo = true,
            VertexColorIsSrgb = true,        // authored in sRGB
            AlbedoTexture = Valhalla.World.WeatherParticles.Dot // soft round spark
        };
        // A new Gradient already has points at offsets 0 and 1, and SetColor overwrites those two.
        // AddPoint comes last because inserting it first would shift index 1 onto the 0.6 point.
        // The result keeps particles nearly opaque for 60% of their life, then fades them darker
        // to transparent.
        var ramp = new Gradient();
        ramp.SetColor(0, color);                          // bright
        ramp.SetColor(1, color.Darkened(0.2f) with { A = 0f }); // darker, fading out
        ramp.AddPoint(0.6f, color with { A = 0.85f });
        return new CpuParticles3D
        {
            Amount = amount,
            Lifetime = lifetime,
            OneShot = true,
            Explosiveness = 0.95f,
            Mesh = new QuadMesh { Size = new Vector2(size, size), Material = material },
            ColorRamp = ramp,
            ScaleAmountMin = 0.6f,
            ScaleAmountMax = 1.3f,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
        };
    }

    /// <summary>
    /// Callers must have already set up the emitter. parent must be inside the scene tree, because
    /// GetTree is called on the newly added emitter.
    /// </summary>
    static void Add(Node parent, CpuParticles3D particles, Vector3 at, float lifetime)
    {
        parent.AddChild(particles);
        particles.GlobalPosition = at;
        particles.Emitting = true;
        // The emitter is freed half a second after its lifetime so the last particles finish
        // first. For example, lifetime 0.35 frees it after 0.85 s.
        particles.GetTree().CreateTimer(lifetime + 0.5f).Timeout += particles.QueueFree;
    }
}
