using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Valhalla.World;

/// <summary>
/// The world's airborne weather: pollen, dust, spores, snow, ash and embers, and rain with its
/// splashes and distant curtains. Everything follows the focus, each emitter's amount comes from
/// the current biome atmosphere, and the wind carries them.
/// </summary>
public partial class WeatherParticles : Node3D
{
    [Export]
    public BiomeAtmosphere? Atmosphere { get; set; }

    public Node3D? Focus { get; set; }

    /// <summary>Ground height at a world x/z, where a splash lands when nothing covers it.</summary>
    public System.Func<float, float, float>? Ground { get; set; }

    private readonly List<(string Kind, GpuParticles3D Node)> _emitters = new();
    private readonly List<(ParticleProcessMaterial Material, Vector3 Gravity, float Carried)> _carried = new();

    private ParticleProcessMaterial? _rainProcess;
    private GpuParticles3D? _rainDrops;
    private const float RainHeight = 11f;
    private float _time;
    private const int SplashCount = 420;
    private const float SplashPeriod = 0.55f;
    private readonly int[] _splashCycle = new int[SplashCount];
    /// <summary>
    /// A fixed seed gives the same run of splash positions each session.
    /// </summary>
    private readonly RandomNumberGenerator _splashRandom = new() { Seed = 11 };
    private MultiMeshInstance3D? _splashes;
    private ShaderMaterial? _splashMaterial;
    /// <summary>
    /// Where rain stops: the height of the topmost cover over each cell around the focus, handed
    /// to the rain shader as a texture. One pixel holds one 0.5-unit cell, and only 80² of it
    /// around the player.
    /// </summary>
    private const int CoverCells = 80;
    private const float CoverCell = 0.5f;
    /// <summary>Clear sky: far below anything, so any real cover reads higher.</summary>
    private const float Uncovered = -1e6f;
    private readonly float[] _cover = new float[CoverCells * CoverCells];
    /// <summary>
    /// Which spot each texel holds — the texture wraps, so every texel has to name a world
    /// position or a stale height from the far edge would come back behind the focus.
    /// </summary>
    private readonly long[] _coverKey = new long[CoverCells * CoverCells];
    private Image? _coverImage;
    private ImageTexture? _coverTexture;
    private int _coverCursor;
    private PhysicsRayQueryParameters3D? _ray;

    /// <summary>
    /// One white radial dot is shared by every emitter and tinted by each material's colour.
    /// </summary>
    internal static readonly GradientTexture2D Dot = new()
    {
        Width = 32,
        Height = 32,
        Fill = GradientTexture2D.FillEnum.Radial,
        FillFrom = new Vector2(0.5f, 0.5f),
        FillTo = new Vector2(0.5f, 0f),
        Gradient = new Gradient
        {
            Colors = new[] { Colors.White, new Color(1f, 1f, 1f, 0f) },
            Offsets = new[] { 0f, 1f },
        },
    };

    public override void _Ready()
    {
        Add("pollen", 220, 9f, new Vector3(18, 2.5f, 18), 2f, new Vector3(0f, 0.05f, 0f), 0.3f, 0.05f,
            new Color(1.00f, 0.95f, 0.75f, 0.8f), 0.6f, carried: 0.18f);
        Add("dust", 260, 10f, new Vector3(18, 3, 18), 3f, Vector3.Zero, 0.15f, 0.04f,
            new Color(0.95f, 0.92f, 0.8f, 0.5f), 0.4f, carried: 0.18f);
        Add("spores", 300, 8f, new Vector3(18, 1.2f, 18), 1.2f, new Vector3(0f, 0.12f, 0f), 0.2f, 0.06f,
            new Color(0.7f, 1.00f, 0.45f, 0.9f), 2.5f, carried: 0.18f);
        Add("snow", 900, 7f, new Vector3(22, 0.5f, 22), 12f, new Vector3(0f, -1.6f, 0f), 0.6f, 0.10f,
            new Color(1f, 1f, 1f, 0.9f), 0.2f, carried: 0.7f);
        Add("ash", 700, 9f, new Vector3(22, 0.5f, 22), 12f, new Vector3(0f, -0.7f, 0f), 0.5f, 0.10f,
            new Color(0.35f, 0.32f, 0.30f, 0.9f), 0f, carried: 0.5f);
        AddRain();
        Add("ash_embers", 120, 5f, new Vector3(18, 2, 18), 1f, new Vector3(0f, 0.6f, 0f), 0.4f, 0.05f,
            new Color(1.0f, 0.45f, 0.15f, 1f), 6f, carried: 0.18f);
    }

    public override void _Process(double delta)
    {
        if (Focus != null)
            GlobalPosition = Focus.GlobalPosition;
        // With no atmosphere or particle table, every emitter keeps whatever state it last had.
        var particles = Atmosphere?.Current.Particles;
        if (particles == null)
            return;
        foreach (var (kind, node) in _emitters)
        {
            // Embers have no amount of their own. They follow ash.
            var amount = particles.GetValueOrDefault(kind == "ash_embers" ? "ash" : kind);
            node.AmountRatio = amount;
            // Below 0.01 an emitter is switched off rather than left running at a near-zero ratio.
            node.Emitting = amount > 0.01f;
        }
        var rain = particles.GetValueOrDefault("rain");
        _time += (float)delta;
        // Slant is only updated while it rains, so rain resumes with the slant it last had.
        if (_rainProcess != null && _rainDrops != null && rain > 0.01f)
        {
            var slant = Wind.Direction * Wind.RainSlant;
            _rainProcess.Direction = (Vector3.Down + slant).Normalized();
            _rainProcess.Gravity = new Vector3(slant.X, -1f, slant.Z) * 9f;
            // The emitter sits upwind by the same slant it falls with, so slanted drops still come
            // down around the focus. A slant of (0.3, 0, 0) moves it to x = -3.3.
            _rainDrops.Position = new Vector3(0f, RainHeight, 0f) - slant * RainHeight;
        }
        // Air moves, the terrain doesn't — every airborne emitter, not just the rain, or
        // pollen and embers freeze mid-scene while everything else drifts.
        foreach (var (material, gravity, carried) in _carried)
            material.Gravity = gravity + Wind.Direction * carried * (0.4f + Wind.Strength);
        UpdateCover();
        UpdateSplashes(rain);
    }

    /// <summary>
    /// C# % keeps the sign of the dividend, so the second add and mod bring negative cells into
    /// range. Wrap(-1) is 79 and Wrap(80) is 0.
    /// </summary>
    private static int Wrap(int i) => ((i % CoverCells) + CoverCells) % CoverCells;

    /// <summary>The cell a grid index names. Indices carry no period: a caster wraps when it
    /// writes a texel, so the key has to tell which lap of the world it belongs to.</summary>
    private static long CellKey(int cx, int cz) => (long)cx << 32 ^ (uint)cz;

    /// <summary>
    /// Keeps every cell the rain texture covers naming where it's currently raining. Casting
    /// all 6,400 before a frame draws is more rays than that's worth, and one a frame leaves
    /// the far corner a whole sweep behind — so: every cell whose address changed since the
    /// last frame (up to a budget), plus a sliver of the old texture swept by a cursor, which
    /// is what a roof that's just appeared depends on until its turn comes round.
    /// </summary>
    private void UpdateCover()
    {
        if (Focus == null || _coverImage == null)
            return;
        var space = GetWorld3D()?.DirectSpaceState;
        if (space == null)
            return;
        var pos = Focus.GlobalPosition;
        // The window's first cell, set so the focus sits in the middle. With 80 cells of 0.5 the
        // window reaches 20 units each way.
        var x0 = Mathf.FloorToInt(pos.X / CoverCell) - CoverCells / 2;
        var z0 = Mathf.FloorToInt(pos.Z / CoverCell) - CoverCells / 2;
        // Cells beyond the budget keep their stale key, so after a long jump the rest are caught
        // up over the following frames.
        var budget = 600;
        var changed = false;
        for (var z = 0; z < CoverCells && budget > 0; z++)
            for (var x = 0; x < CoverCells && budget > 0; x++)
            {
                var cx = x0 + x;
                var cz = z0 + z;
                var ix = Wrap(cx);
                var iz = Wrap(cz);
                var index = ix + iz * CoverCells;
                var key = CellKey(cx, cz);
                if (_coverKey[index] == key)
                    continue;
                SetCover(ix, iz, key, Cast(space, (cx + 0.5f) * CoverCell, (cz + 0.5f) * CoverCell, pos.Y));
                budget--;
                changed = true;
            }
        // Each frame re-casts 110 texels whatever their key, so a full sweep of 6,400 takes about
        // 58 frames.
        for (var i = 0; i < 110; i++)
        {
            // The cursor advances before it is used and wraps at 6,400.
            var index = _coverCursor = (_coverCursor + 1) % _cover.Length;
            var ix = index % CoverCells;
            var iz = index / CoverCells;
            // The world cell inside the current window that lands on texel ix. With x0 = -45 and
            // ix = 0, Wrap(45) = 45, so cx = 0, which wraps back to texel 0.
            var cx = x0 + Wrap(ix - x0);
            var cz = z0 + Wrap(iz - z0);
            SetCover(ix, iz, CellKey(cx, cz), Cast(space, (cx + 0.5f) * CoverCell, (cz + 0.5f) * CoverCell, pos.Y));
            changed = true;
        }
        if (changed)
            _coverTexture!.Update(_coverImage);
    }

    private void SetCover(int ix, int iz, long key, float height)
    {
        var index = ix + iz * CoverCells;
        _coverKey[index] = key;
        _cover[index] = height;
        // The format is Rf, so red holds the raw world height unscaled for the shader.
        _coverImage!.SetPixel(ix, iz, new Color(height, 0f, 0f, 1f));
    }

    /// <summary>
    /// The topmost thing hit at a point: its height, or <see cref="Uncovered"/>. Up to four
    /// hits deep, so the player's own capsule and the trunks are skipped as cover.
    /// </summary>
    private float Cast(PhysicsDirectSpaceState3D space, float x, float z, float y)
    {
        _ray ??= new PhysicsRayQueryParameters3D { CollisionMask = 1, HitBackFaces = true };
        // Only cover up to 30 above the focus and down to 40 below it is seen.
        _ray.From = new Vector3(x, y + 30f, z);
        _ray.To = new Vector3(x, y - 40f, z);
        // Exclusions are cleared on every cast, so a skip never carries over to the next point.
        _ray.Exclude = new Godot.Collections.Array<Rid>();
        for (var hit = 0; hit < 4; hit++)
        {
            var result = space.IntersectRay(_ray);
            if (result.Count == 0)
                return Uncovered;
            var collider = result["collider"].AsGodotObject();
            if (collider is CharacterBody3D || (collider is Node node && node.Name == "Trunks"))
            {
                var exclude = _ray.Exclude;
                exclude.Add(result["rid"].AsRid());
                _ray.Exclude = exclude;
                continue;
            }
            // The hit point's height, not the collider's origin — its origin can be a metre
            // up a wall, or the middle of a room.
            return result["position"].AsVector3().Y;
        }
        // Four skipped hits in a row count as open sky.
        return Uncovered;
    }

    private void UpdateSplashes(float rain)
    {
        if (_splashes == null || Focus == null || Ground == null)
            return;
        // Rain is clamped to 0..1 before scaling, so half rain shows 210 splashes and any amount
        // above 1 still shows at most 420.
        var visible = (int)(SplashCount * Mathf.Clamp(rain, 0f, 1f));
        _splashes.Visible = visible > 0;
        if (visible == 0)
            return;
        var multimesh = _splashes.Multimesh!;
        multimesh.VisibleInstanceCount = visible;
        _splashMaterial!.SetShaderParameter("splash_time", _time);
        var focus = Focus.GlobalPosition;
        for (var i = 0; i < visible; i++)
        {
            // Phases spread evenly, so a steady rain never settles into one beat — the
            // animation reads each instance's own phase out of its custom data.
            float phase = i / (float)SplashCount * SplashPeriod;
            // This is the cycle count for this instance. The instance is re-placed only when the
            // count changes, so each splash moves once per period at its own offset. With 420
            // splashes, instance 210 is offset by 0.275 s.
            var n = Mathf.Floor((_time + phase) / SplashPeriod);
            if ((int)n == _splashCycle[i])
                continue;
            _splashCycle[i] = (int)n;
            // A disc, not a square: the shader fades the ring out by radius, and the corners
            // of a rectangle would all land at the same distance and stay brightest
            // diagonally.
            var angle = _splashRandom.Randf() * Mathf.Tau;
            // The square root spreads points evenly over the disc's area. Without it they would
            // bunch toward the centre.
            var radius = 14f * Mathf.Sqrt(_splashRandom.Randf());
            var sx = focus.X + Mathf.Cos(angle) * radius;
            var sz = focus.Z + Mathf.Sin(angle) * radius;
            // Land on the cover above the spot, so a roof takes the splash instead of the
            // floor under it; the ground where nothing is above.
            float coverHeight;
            var space = GetWorld3D()?.DirectSpaceState;
            coverHeight = space != null ? Cast(space, sx, sz, focus.Y) : Uncovered;
            // A splash never sits below height 0, whatever the cover or ground reads.
            var sy = Mathf.Max(coverHeight > Uncovered ? coverHeight : Ground(sx, sz), 0f);
            multimesh.SetInstanceTransform(i, new Transform3D(Basis.Identity, new Vector3(sx, sy, sz)));
            multimesh.SetInstanceCustomData(i, new Color(phase, _splashRandom.Randf(), 0f, 0f));
        }
    }

    /// <summary>
    /// Rain: a box of falling drops above the focus that the cover texture stops, the splashes
    /// where they land, and a ring of distant curtains.
    /// </summary>
    private void AddRain()
    {
        _rainProcess = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(16, 0.5f, 16),
            Direction = Vector3.Down,
            Spread = 2f,
            InitialVelocityMin = 15f,
            InitialVelocityMax = 20f,
            Gravity = new Vector3(0, -9f, 0),
            ScaleMin = 0.8f,
            ScaleMax = 1.2f,
            ParticleFlagAlignY = true,
            Color = new Color(1, 1, 1, 1),
            ColorInitialRamp = Ramp(new Color(1, 1, 1, 0.55f), new Color(1, 1, 1, 1)),
        };
        var dropMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/rain.gdshader") };
        dropMaterial.SetShaderParameter("streaks", Streaks());
        _coverImage = Image.CreateEmpty(CoverCells, CoverCells, false, Image.Format.Rf);
        // Every texel starts as open sky, so rain falls everywhere until the casts arrive.
        _coverImage.Fill(new Color(Uncovered, 0f, 0f, 1f));
        _coverTexture = ImageTexture.CreateFromImage(_coverImage);
        // No key yet, so the first sweep rewrites all of them instead of trusting the
        // default 0 every cell also sits at when the camera is sitting on surface zero.
        System.Array.Fill(_coverKey, long.MinValue);
        dropMaterial.SetShaderParameter("cover", _coverTexture);
        // The shader is told the texture spans 40 units: 80 cells of 0.5.
        dropMaterial.SetShaderParameter("cover_span", CoverCells * CoverCell);
        // World coordinates keep drops already in the air in place as the node follows the focus.
        // Preprocess equal to Lifetime makes the rain start already filled.
        var drops = new GpuParticles3D
        {
            Name = "rain",
            Amount = 2600,
            Lifetime = 1,
            Preprocess = 1,
            LocalCoords = false,
            Position = new Vector3(0, RainHeight, 0),
            ProcessMaterial = _rainProcess,
            DrawPass1 = new QuadMesh { Size = Vector2.One, Material = dropMaterial },
            VisibilityAabb = new Aabb(new Vector3(-30, -40, -30), new Vector3(60, 60, 60)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Emitting = false,
        };
        _rainDrops = drops;
        AddChild(drops);

        _splashMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/rain_splash.gdshader") };
        _splashMaterial.SetShaderParameter("period", SplashPeriod);
        _splashes = new MultiMeshInstance3D
        {
            Name = "rain_splashes",
            Multimesh = new MultiMesh
            {
                TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
                UseCustomData = true,
                InstanceCount = SplashCount,
                Mesh = new QuadMesh { Size = Vector2.One, Material = _splashMaterial },
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            CustomAabb = new Aabb(new Vector3(-100000, -1000, -100000), new Vector3(200000, 2000, 200000)),
            TopLevel = true,
            Visible = false,
        };
        // No cycle can equal int.MinValue, so the first frame of rain places every visible splash.
        for (var i = 0; i < SplashCount; i++)
            _splashCycle[i] = int.MinValue;
        AddChild(_splashes);

        var curtainMaterial = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/rain_curtain.gdshader") };
        var curtains = new GpuParticles3D
        {
            Name = "rain_curtains",
            Amount = 70,
            Lifetime = 7,
            Preprocess = 7,
            LocalCoords = false,
            Position = new Vector3(0, 9f, 0),
            ProcessMaterial = new ParticleProcessMaterial
            {
                EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Ring,
                EmissionRingAxis = Vector3.Up,
                EmissionRingRadius = 75f,
                EmissionRingInnerRadius = 22f,
                EmissionRingHeight = 4f,
                Gravity = Vector3.Zero,
                InitialVelocityMin = 0f,
                InitialVelocityMax = 1.5f,
                Direction = Vector3.Right,
                Spread = 180f,
                ScaleMin = 0.7f,
                ScaleMax = 1.3f,
                ColorRamp = Ramp(new Color(1f, 1f, 1f, 0f), new Color(1f, 1f, 1f, 1f), new Color(1f, 1f, 1f, 0f)),
            },
            DrawPass1 = new QuadMesh { Size = Vector2.One, Material = curtainMaterial },
            VisibilityAabb = new Aabb(new Vector3(-100, -40, -100), new Vector3(200, 80, 200)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Emitting = false,
        };
        AddChild(curtains);
        // Both rain nodes are keyed "rain", so the loop in _Process drives their amount and
        // emitting. Splashes follow the rain value directly instead.
        _emitters.Add(("rain", drops));
        _emitters.Add(("rain", curtains));
    }

    private static GradientTexture1D Ramp(params Color[] colors)
    {
        // Offsets are spaced evenly: three colours get 0, 0.5 and 1, and a single colour gets 0.
        var offsets = colors.Select((_, i) => colors.Length == 1 ? 0f : (float)i / (colors.Length - 1)).ToArray();
        return new GradientTexture1D
        {
            Gradient = new Gradient { Colors = colors, Offsets = offsets },
            Width = 64,
        };
    }

    /// <summary>Vertical streaks fading out downward on a clear texture, each with its own
    /// length, position and strength, for the rain drops to draw.</summary>
    private static ImageTexture Streaks()
    {
        var image = Image.CreateEmpty(64, 128, false, Image.Format.Rgba8);
        image.Fill(new Color(1, 1, 1, 0));
        // A fixed seed gives the same streak texture on every run.
        var rng = new RandomNumberGenerator { Seed = 7 };
        const int streaks = 5;
        for (var i = 0; i < streaks; i++)
        {
            // Clear of both edges.
            var x = 4 + i * 12 + rng.RandiRange(0, 6);
            var length = rng.RandiRange(34, 62);
            // The highest start is 128 - length - 1, so a streak ends by row 126 at the latest.
            var top = rng.RandiRange(0, 128 - length - 1);
            var alpha = rng.RandfRange(0.45f, 1f);
            for (var d = 0; d < length; d++)
            {
                // The first two rows are full strength, then the streak fades toward its lower
                // end.
                var t = d < 2 ? 1f : 0.85f * Mathf.Pow(1f - d / (float)length, 1.4f);
                image.SetPixel(x, top + d, new Color(1, 1, 1, t * alpha));
            }
        }
        image.GenerateMipmaps();
        return ImageTexture.CreateFromImage(image);
    }

    private void Add(string kind, int amount, float lifetime, Vector3 extents, float height,
        Vector3 gravity, float randomVelocity, float size, Color color, float glow, float carried = 0.18f)
    {
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = extents,
            Gravity = gravity,
            Direction = Vector3.Up,
            Spread = 180f,
            InitialVelocityMin = 0f,
            InitialVelocityMax = randomVelocity,
            TurbulenceEnabled = true,
            TurbulenceNoiseStrength = 0.6f,
            TurbulenceNoiseScale = 4f,
            ScaleMin = 0.6f,
            ScaleMax = 1.4f,
        };
        // The wind-free gravity is kept so _Process can add wind on top of it every frame.
        _carried.Add((process, gravity, carried));
        var material = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            AlbedoColor = color,
            AlbedoTexture = Dot,
            EmissionEnabled = glow > 0f,
            Emission = color,
            EmissionEnergyMultiplier = glow,
            DisableReceiveShadows = true,
        };

        // Preprocess equal to lifetime makes each kind appear already spread through the air
        // instead of building up.
        var emitter = new GpuParticles3D
        {
            Name = kind,
            Amount = amount,
            Lifetime = lifetime,
            Preprocess = lifetime,
            LocalCoords = false,
            Position = new Vector3(0, height, 0),
            ProcessMaterial = process,
            DrawPass1 = new QuadMesh { Size = new Vector2(size, size), Material = material },
            VisibilityAabb = new Aabb(new Vector3(-30, -20, -30), new Vector3(60, 40, 60)),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            Emitting = false,
        };
        AddChild(emitter);
        _emitters.Add((kind, emitter));
    }
}
