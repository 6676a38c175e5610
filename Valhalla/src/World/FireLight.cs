using Godot;

namespace Valhalla.World;

/// <summary>
/// An inn fire: a warm, flickering orange light over a shader flame column, with drifting sparks and smoke
/// above it. Built in code like the other props, and a member of the <c>fires</c> group.
/// </summary>
public partial class FireLight : Node3D
{
    /// <summary>How large the fire is: flame, light and heat all scale with it.</summary>
    public float Size { get; set; } = 1f;
    public float Energy { get; set; } = 3f;
    public float Range { get; set; } = 14f;
    public bool Shadows { get; set; } = true;

    /// <summary>The flame's height above the origin: negative sinks it onto the embers of a hearth.</summary>
    public float FlameOffset { get; set; } = -0.4f;

    /// <summary>Where above the fire the smoke rises from (the flue), instead of the same height.</summary>
    public Vector3? SmokeAt { get; set; }

    private OmniLight3D _light;
    private float _time;

    private static ShaderMaterial _flame, _glow;
    private static StandardMaterial3D _spark, _smoke;
    private static GradientTexture1D _flameColors, _tongueColors, _sparkColors, _smokeColors;

    public override void _Ready()
    {
        AddToGroup("fires");
        // A random start phase so that fires lit in the same frame do not flicker in step.
        _time = (float)GD.RandRange(0.0, 10.0);
        Prepare();

        _light = new OmniLight3D
        {
            LightColor = new Color(1f, 0.6f, 0.3f),
            LightEnergy = Energy,
            OmniRange = Range,
            ShadowEnabled = Shadows,
            // Caught by the fog's shafts, so the fire reads visually in whatever air it fills.
            LightVolumetricFogEnergy = 2f,
            Position = new Vector3(0f, FlameOffset + 0.4f * Size, 0f),
        };
        AddChild(_light);

        // Amounts grow with Size. Flame particles come to 36 at Size 1 and 21 at Size 0.5. Quad
        // sizes never drop below 0.45 of their base, so small fires keep visible flames.
        float k = Size;
        var flame = new Vector3(0f, FlameOffset, 0f);

        // The body of the flame: an upward column that widens and fades as it rises.
        AddChild(Particles(flame, (int)(30 * k) + 6, 1.5f, new Vector2(0.32f, 0.5f) * Mathf.Max(0.45f, k),
            _flame, _flameColors, 0.32f * k, (0.3f * k, 0.65f * k), 0.25f * k, (0.7f, 1.15f)));
        // The tongues: a few short, fast, narrow flames licking out of the heart.
        AddChild(Particles(flame, (int)(8 * k) + 3, 0.65f, new Vector2(0.45f, 0.95f) * Mathf.Max(0.45f, k),
            _flame, _tongueColors, 0.20f * k, (0.9f * k, 2f * k), 0.4f * k, (0.8f, 1.2f)));
        // And a glow at the foot of it, where the fire meets what's burning.
        AddChild(Particles(flame, (int)(10 * k) + 3, 1.3f, new Vector2(0.3f, 0.36f) * Mathf.Max(0.45f, k),
            _flame, _flameColors, 0.36f * k, (0f, 0.08f), 0f, (0.8f, 1.2f)));
        // The sparks: tiny, hot, each on its own way and each age, so some are always fresh.
        AddChild(Particles(flame + Vector3.Up * 0.2f * k, (int)(18 * k) + 3, 4f, new Vector2(0.035f, 0.035f),
            _spark, _sparkColors, 0.3f * k, (0.3f, 0.9f), 0.15f, (0.5f, 1.3f),
            turbulence: true));
        // The smoke: above the flue when the fire has a chimney, else only at a good size, and caught by the wind.
        if (SmokeAt is { } flue)
        {
            // SmokeAt is in the same space as Position, so subtracting Position gives the flue's
            // offset from the fire. The fire's own rotation and scale are not taken out.
            var emitter = Particles(flue - Position, 16, 4f, new Vector2(0.75f, 0.75f), _smoke, _smokeColors,
                radius: 0.08f, speed: (0.35f, 0.6f), rise: SmokeRise, scale: (0.9f, 1.8f), grow: true);
            // The process material is kept so that _Process can steer its gravity with the wind.
            // Only the smoke emitter is steered this way.
            _smokeProcess = (ParticleProcessMaterial)emitter.ProcessMaterial;
            AddChild(emitter);
        }
        else if (k >= 0.5f)
        {
            // The smoke amount is (int)(8 * k). At the smallest size that reaches this branch,
            // 0.5, that gives 4.
            var emitter = Particles(flame + Vector3.Up * 0.6f * k, (int)(8 * k), 2.8f, new Vector2(0.9f, 0.9f) * k,
                _smoke, _smokeColors, 0.25f * k, (0.4f, 0.7f), SmokeRise, (0.8f, 1.6f), grow: true);
            _smokeProcess = (ParticleProcessMaterial)emitter.ProcessMaterial;
            AddChild(emitter);
        }

        // And a glow over the whole of the fire.
        var glow = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One * 3.2f * k },
            MaterialOverride = _glow,
            Position = flame + Vector3.Up * 0.35f * k,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(glow);
    }

    /// <summary>
    /// Range and Shadows are read only in _Ready, but Energy is read every frame. The two sines
    /// keep the energy within ±19% of Energy: at 3, between 2.43 and 3.57.
    /// </summary>
    public override void _Process(double delta)
    {
        _time += (float)delta;
        // The flicker is two sines off of each other's rhythm, not one.
        _light.LightEnergy = Energy * (1f + Mathf.Sin(_time * 11f) * 0.12f + Mathf.Sin(_time * 23f + 1.3f) * 0.07f);

        // The wind takes the smoke.
        if (_smokeProcess is not null)
            _smokeProcess.Gravity = new Vector3(0f, SmokeRise, 0f) + Wind.Direction * (0.2f + 0.45f * Wind.Strength);
    }

    /// <summary>
    /// Also the smoke's starting gravity, so the wind-free value in _Process matches the one it was
    /// created with. At a Wind.Strength of 1 the wind adds 0.65 × Direction to it.
    /// </summary>
    private const float SmokeRise = 0.1f;
    private ParticleProcessMaterial _smokeProcess;

    /// <summary>How far out from the fire its heat reaches: a bigger fire, a wider circle.</summary>
    public float MeltRadius => 1.2f + Size * 1.3f;

    // -- Particles --------------------------------------------------------------------------

    /// <summary>One emitter, ready to be added as a child of the fire.</summary>
    private static GpuParticles3D Particles(Vector3 at, int amount, float lifetime, Vector2 size, Material material,
        GradientTexture1D colors, float radius, (float, float) speed, float rise, (float, float) scale,
        bool turbulence = false, bool grow = false)
    {
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = Mathf.Max(radius, 0.01f),
            Direction = Vector3.Up, Spread = 12f,
            InitialVelocityMin = speed.Item1, InitialVelocityMax = speed.Item2,
            Gravity = new Vector3(0, rise, 0),
            ScaleMin = scale.Item1, ScaleMax = scale.Item2,
            ColorRamp = colors,
            // Each one of them, its own age: never all dying together.
            LifetimeRandomness = 0.35,
            // A sphere squashed low, so the fire rises from a bed rather than from a ball.
            EmissionShapeScale = new Vector3(1f, 0.25f, 1f),
            // Smoke grows as it rises; flame and sparks swell and then shrink away.
            ScaleCurve = Curve(start: grow ? 0.6f : 0.75f, middle: 1f, end: grow ? 1.6f : 0.45f),
        };
        if (turbulence)
        {
            process.TurbulenceEnabled = true;
            process.TurbulenceNoiseStrength = 1.5f;
            process.TurbulenceNoiseScale = 2.0f;
            process.TurbulenceInfluenceMin = 0.05f;
            process.TurbulenceInfluenceMax = 0.15f;
        }

        // At least one particle, since a small Size can round an amount down to 0. The culling box
        // is fixed in the fire's local space and does not grow with Size.
        return new GpuParticles3D
        {
            Amount = Mathf.Max(amount, 1), Lifetime = lifetime,
            Position = at, Randomness = 0.5f,
            ProcessMaterial = process,
            DrawPass1 = new QuadMesh { Size = size, Material = material },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            VisibilityAabb = new Aabb(new Vector3(-2, -1, -2), new Vector3(4, 6, 4)),
        };
    }

    /// <summary>A three-point scale curve over a particle's life.</summary>
    private static CurveTexture Curve(float start, float middle, float end)
    {
        // The default curve maximum of 1 would clamp the smoke's end scale of 1.6.
        var curve = new Curve { MaxValue = 2 };
        curve.AddPoint(new Vector2(0, start));
        curve.AddPoint(new Vector2(0.3f, middle));
        curve.AddPoint(new Vector2(1, end));
        return new CurveTexture { Curve = curve };
    }

    /// <summary>
    /// Offsets and colours are taken in the order given, so stops must be passed in ascending order
    /// of At.
    /// </summary>
    private static GradientTexture1D Ramp(params (float At, Color Col)[] stops) => new()
    {
        Gradient = new Gradient
        {
            Offsets = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(stops, s => s.At)),
            Colors = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(stops, s => s.Col)),
        },
    };

    /// <summary>One material for all the fires: each emitter keeps its own amount and rhythm, not its own look.</summary>
    private static void Prepare()
    {
        // All the static materials are built together on the first fire's _Ready, so a non-null
        // _flame means the rest exist too. Every later fire reuses the same instances, so changing
        // a parameter on one changes it for every fire.
        if (_flame is not null)
            return;

        var noise = new NoiseTexture2D
        {
            Width = 128, Height = 128, Seamless = true,
            Noise = new FastNoiseLite { NoiseType = FastNoiseLite.NoiseTypeEnum.Simplex, Frequency = 0.04f, FractalOctaves = 3 },
        };
        _flame = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/flame.gdshader") };
        _flame.SetShaderParameter("noise_texture", noise);
        _glow = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/glow.gdshader") };

        // The colours fade to transparent rather than black, or every particle ends on top of the fire.
        _flameColors = Ramp((0f, new Color(1f, 0.92f, 0.62f, 0f)), (0.18f, new Color(1f, 0.66f, 0.18f, 0.7f)),
            (0.45f, new Color(1f, 0.28f, 0.05f, 0.55f)), (1f, new Color(0.7f, 0.12f, 0.03f, 0f)));
        _tongueColors = Ramp((0f, new Color(1f, 0.85f, 0.5f, 0f)), (0.12f, new Color(1f, 0.58f, 0.14f, 0.6f)),
            (0.35f, new Color(1f, 0.32f, 0.06f, 0.4f)), (1f, new Color(0.6f, 0.1f, 0.02f, 0f)));
        _sparkColors = Ramp((0f, new Color(1f, 0.95f, 0.7f, 0f)), (0.05f, new Color(1f, 0.8f, 0.3f, 1f)),
            (0.5f, new Color(1f, 0.35f, 0.05f, 0.9f)), (1f, new Color(1f, 0.2f, 0.02f, 0f)));
        _smokeColors = Ramp((0f, new Color(0.2f, 0.18f, 0.17f, 0f)), (0.25f, new Color(0.22f, 0.21f, 0.2f, 0.28f)),
            (1f, new Color(0.3f, 0.3f, 0.3f, 0f)));

        // Unshaded and additive: a bright spark stays bright in a dim room.
        _spark = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            VertexColorUseAsAlbedo = true,
            AlbedoTexture = WeatherParticles.Dot,
        };
        // Left shaded, unlike the sparks, so the smoke takes the room's light instead of glowing.
        _smoke = new StandardMaterial3D
        {
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, VertexColorUseAsAlbedo = true,
            AlbedoTexture = WeatherParticles.Dot, Roughness = 1f,
        };
    }
}
