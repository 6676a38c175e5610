using System;
using System.Collections.Generic;
using Godot;
using Valhalla.Audio;
using Valhalla.Core.World;


namespace Valhalla.World;

/// <summary>Storm lightning from Core's <see cref="Lightning"/>: strikes within sight of the
/// camera, where the weather allows them, drawn as a bolt with its flash, light and thunder.</summary>
public partial class LightningStorm : Node3D
{
    public Node3D? Focus { get; set; }
    public BiomeAtmosphere? Atmosphere { get; set; }
    public AmbientSound? Sound { get; set; }
    public TerrainWorld? World { get; set; }
    public TerrainGenerator? Terrain { get; set; }
    public WeatherSystem? Weather { get; set; }
    public Func<double>? Now { get; set; }

    /// <summary>Test hook: told of the strike forced by <see cref="Test"/>, since <see cref="Now"/>
    /// arrives through the game's clock and nothing here could otherwise be forced to a known
    /// moment.</summary>
    public Action<LightningStrike>? Forced { get; set; }

    /// <summary>Test hook: a strike at this distance ahead of the camera once the storm has
    /// run this many seconds (Core's events are reproducible, not wished for), since the
    /// camera's line of sight rarely passes where one would be.</summary>
    public (float Distance, float In)? Test { get; set; }
    public const float Sight = 2000;
    public const float CloudHeight = 420;
    public const float Shows = 0.42f;
    const float DrawWithin = 340;

    DirectionalLight3D? _light;
    static Shader? _shader;
    /// <summary>
    /// NaN until the first frame that reaches the game clock.
    /// </summary>
    double _seen = double.NaN;

    readonly List<Stroke> _strokes = new();
    float _age;

    sealed class Stroke
    {
        public required Node3D Node;
        public required ShaderMaterial Bolt;
        public required StandardMaterial3D Halo, Flare;
        public float Age, Hold, Bright, Light, Sky;
        public Vector3 From, Toward;
        public uint Seed;
    }

    /// <summary>Where <paramref name="p"/> is drawn: beyond <see cref="DrawWithin"/> it is
    /// pulled in toward the eye onto that distance, returned with the factor it shrank by,
    /// so a figure drawn there can be scaled to keep its apparent size.</summary>
    static (Vector3 At, float Grow) Near(Vector3 p, Vector3 eye)
    {
        float distance = p.DistanceTo(eye);
        // Example: a point 680 away is drawn at 340 with Grow 0.5.
        return distance <= DrawWithin
            ? (p, 1)
            : (eye + (p - eye) * (DrawWithin / distance), DrawWithin / distance);
    }

    public override void _Ready()
    {
        _light = new DirectionalLight3D
        {
            Name = "LightningLight",
            LightColor = new Color(0.6f, 0.8f, 1f),
            LightEnergy = 0,
            ShadowEnabled = true,
            DirectionalShadowMaxDistance = 60,
            SkyMode = DirectionalLight3D.SkyModeEnum.LightOnly,
            Visible = false,
        };
        AddChild(_light);
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;

        // One flash brightens everything that can see the sky; its light is still one
        // light, so the brightest one right now.
        Stroke? lit = null;
        float best = 0, sky = 0;
        var climb = Vector3.Up;

        // Walks backwards so RemoveAt does not skip the next stroke.
        for (int i = _strokes.Count - 1; i >= 0; i--)
        {
            Stroke s = _strokes[i];
            s.Age += dt;
            // The fade clock starts only after Hold, and Flicker(0) is 1, so a held stroke stays
            // at full brightness for Hold seconds before its 0.42 s flicker.
            float age = Mathf.Max(0, s.Age - s.Hold);
            if (age >= Shows)
            {
                s.Node.QueueFree();
                _strokes.RemoveAt(i);
                continue;
            }
            float flicker = Flicker(age, s.Seed);
            s.Bolt.SetShaderParameter("strength", flicker * s.Bright);
            s.Halo.AlbedoColor = new Color(0.45f, 0.72f, 1f, 0.22f * flicker * s.Sky);
            s.Flare.AlbedoColor = new Color(0.55f, 0.82f, 1f, 0.5f * flicker * s.Bright);
            if (flicker * s.Light > best)
            { best = flicker * s.Light; lit = s; }
            if (flicker * s.Sky > sky)
            { sky = flicker * s.Sky; climb = s.Toward; }
        }

        if (_light is not null)
        {
            _light.Visible = lit is not null && best > 0.01f;
            if (lit is not null)
            {
                _light.LightEnergy = best;
                // From is a unit vector; when it is nearly vertical, Up would be almost parallel
                // to it, so Right serves as the up hint instead.
                _light.GlobalBasis = Basis.LookingAt(lit.From, Mathf.Abs(lit.From.Y) > 0.98f ? Vector3.Right : Vector3.Up);
            }
        }

        // Set every frame, with strength 0 once no stroke shows, so the sky glow goes out with the
        // last flash.
        RenderingServer.GlobalShaderParameterSet("lightning_glow",
            new Vector4(climb.X, climb.Y, climb.Z, sky));

        // Strokes already shown keep fading even while these are missing; only new strikes need
        // them.
        if (Focus is null || Terrain is null || Weather is null || Now is null)
            return;

        Vector3 eye = Focus.GlobalPosition;

        // A test stroke waits on frame time, not the game clock: the clock races while the
        // scene idles, so a clock deadline would already have passed.
        _age += dt;
        if (Test is { } test)
        {
            // Cleared before showing, so the forced strike happens once.
            if (_age >= test.In)
            {
                Test = null;
                Camera3D? cam = GetViewport().GetCamera3D();
                // The camera looks along -Z; the view is flattened to the ground plane, and
                // looking straight down falls back to Forward.
                Vector3 flat = cam?.GlobalBasis.Z ?? Focus.GlobalBasis.Z;
                flat = -flat; flat.Y = 0;
                Vector3 ahead = flat.LengthSquared() > 0.01f ? flat.Normalized() : Vector3.Forward;
                var strike = new LightningStrike(Now(),
                    eye.X + ahead.X * test.Distance, eye.Z + ahead.Z * test.Distance, 4711);
                Show(strike, 1.5f);
                Forced?.Invoke(strike);
            }
        }

        double now = Now();
        // Without a previous time, with the clock run backwards, or after a jump of more than 2
        // seconds, this only takes the new time and draws nothing, so a skip never spills every
        // strike of the gap at once.
        if (double.IsNaN(_seen) || now < _seen || now - _seen > 2)
        {
            _seen = now;
            return;
        }
        foreach (LightningStrike strike in Lightning.Between(Terrain.Seed, _seen, now, eye.X, eye.Z, Sight))
        {
            if (!Weather.LightningAt(Terrain.BiomeAt(strike.X, strike.Z), strike.Time)) continue;
            Show(strike);
        }
        _seen = now;
    }

    static float Flicker(float age, uint seed)
    {
        float t = age / Shows;
        // The occasional strike leaves a second answer a few hundredths later.
        float redo = seed % 3 == 0 ? 0.75f * Mathf.Exp(-Mathf.Pow((t - 0.72f) / 0.07f, 2)) : 0;
        // t runs 0 to 1 over Shows: a flash at t 0, a second pulse at t 0.38 (about 0.16 s), and
        // for one seed in three a third at t 0.72 (about 0.30 s), summed and clamped to 0..1.
        return Mathf.Clamp(Mathf.Exp(-Mathf.Pow(t / 0.16f, 2)) + 0.9f * Mathf.Exp(-Mathf.Pow((t - 0.38f) / 0.1f, 2)) + redo, 0, 1);
    }

    void Show(LightningStrike strike, float hold = 0)
    {
        if (Focus is null || Terrain is null) return;
        // The camera's position when there is one, which can differ from Focus.
        Vector3 eye = GetViewport().GetCamera3D()?.GlobalPosition ?? Focus.GlobalPosition;
        // The ground point is never below height 0.
        var ground = new Vector3(strike.X, Mathf.Max(Terrain.HeightAt(strike.X, strike.Z), 0), strike.Z);
        float far = new Vector2(strike.X - eye.X, strike.Z - eye.Z).Length();

        // Near the camera the bolt ends at whatever it struck (Core's Lightning.Target),
        // a tree's top, rather than the ground under it.
        if (far < 600 && World?.StrikeTarget(strike.X, strike.Z) is { } target)
            ground = World.TreeTop(target);

        // Where it comes out of the cloud: a random bearing and offset from the struck
        // ground, at cloud height.
        var random = new RandomNumberGenerator { Seed = strike.Seed };
        float direction = random.RandfRange(0, Mathf.Pi * 2);
        Vector3 sky = ground
            + new Vector3(Mathf.Cos(direction), 0, Mathf.Sin(direction)) * random.RandfRange(20, 140)
            + Vector3.Up * CloudHeight;

        // Farther strikes draw a dimmer bolt, and a wider one so it stays visible.
        float fade = Mathf.Lerp(1, 0.45f, Mathf.Clamp(far / Sight, 0, 1));
        // The width never drops below 0.5; at 1000 away it is 3.4, while fade there is 0.725.
        float width = Mathf.Max(0.5f, far * 0.0034f);

        var tool = new SurfaceTool();
        tool.Begin(Mesh.PrimitiveType.Triangles);
        // Seven rounds give 2^7 + 1 = 129 points, so the strip takes points 0, 16, … 128, nine in
        // all.
        List<Vector3> path = Jag(sky, ground, 7, 0.11f, random);

        // A wide, faint strip along every sixteenth point of the channel, plus its end.
        var course = new List<Vector3>();
        for (int i = 0; i < path.Count; i += 16) course.Add(path[i]);
        if (course[^1] != path[^1]) course.Add(path[^1]);
        Strip(tool, course, width * 30, eye);

        Ribbon(tool, path, width, 1, eye);
        int branchCount = random.RandiRange(2, 4);
        for (int b = 0; b < branchCount; b++)
        {
            // With 129 points, a branch leaves between point 21 and point 96.
            int start = random.RandiRange(path.Count / 6, path.Count * 3 / 4);
            // Heading is taken over six points, clamped at the path's end, so one jag does not set
            // it.
            Vector3 heading = (path[Mathf.Min(start + 6, path.Count - 1)] - path[start]).Normalized();
            Vector3 across = heading.Cross(Vector3.Up).Normalized();
            Vector3 sideways = across.Rotated(heading, random.RandfRange(0, Mathf.Pi * 2));
            // A branch runs 25–55% of the straight distance left from its start to the ground.
            float drop = (ground - path[start]).Length() * random.RandfRange(0.25f, 0.55f);
            Vector3 end = path[start] + (heading + sideways * random.RandfRange(0.45f, 0.9f)).Normalized() * drop;
            // A branch has 33 points, is 0.55 as wide and bright as the channel, and fades to
            // nothing at its tip.
            Ribbon(tool, Jag(path[start], end, 5, 0.13f, random), width * 0.55f, 0.55f, eye, fade: true);
        }

        // Loaded once and shared by every stroke.
        _shader ??= GD.Load<Shader>("res://shaders/lightning.gdshader");
        var bolt = new ShaderMaterial { Shader = _shader };

        // Top level, so the strokes stay where they were drawn rather than following this node.
        var node = new Node3D { Name = "Lightning", TopLevel = true };
        node.AddChild(new MeshInstance3D
        {
            Mesh = tool.Commit(),
            MaterialOverride = bolt,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            ExtraCullMargin = 50,
        });

        // The clouds lit from within: a sheet up toward the cloud, fading with the flash.
        var glow = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            AlbedoTexture = WeatherParticles.Dot,
            AlbedoColor = new Color(0.62f, 0.76f, 1f, 0),
            DisableFog = true,
            DisableReceiveShadows = true,
        };
        // Glow sits 62% of the way up the bolt; its 630-unit size shrinks by the same factor as
        // its position is pulled in.
        node.AddChild(new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One * CloudHeight * 1.5f * Near(ground.Lerp(sky, 0.62f), eye).Grow, Material = glow },
            Position = Near(ground.Lerp(sky, 0.62f), eye).At,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        // The strike's own point of light where it reaches the ground.
        var flare = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,
            AlbedoTexture = WeatherParticles.Dot,
            AlbedoColor = new Color(0.8f, 0.95f, 1f, 0),
            DisableFog = true,
            DisableReceiveShadows = true,
        };
        // Lifted by the bolt's width, so the flare is not cut into the ground.
        var (flareAt, flareGrow) = Near(ground + Vector3.Up * width, eye);
        node.AddChild(new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = Vector2.One * width * 26 * flareGrow, Material = flare },
            Position = flareAt,
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        });

        // Only a strike near the camera lights its surroundings.
        if (far < 250)
        {
            node.AddChild(new OmniLight3D
            {
                Position = ground + Vector3.Up * 3,
                LightColor = new Color(0.55f, 0.8f, 1f),
                LightEnergy = 8,
                OmniRange = 60,
                ShadowEnabled = false,
            });
        }
        AddChild(node);

        Vector3 emitter = ground.Lerp(sky, 0.35f);
        // The scene light shines along From, from a point a third of the way up the bolt toward
        // Focus (not the camera), which keeps its 60-unit shadows around the focus.
        Vector3 from = Focus.GlobalPosition;
        _strokes.Add(new Stroke
        {
            Node = node,
            Bolt = bolt,
            Halo = glow,
            Flare = flare,
            Hold = hold,
            Bright = fade,
            Seed = strike.Seed,
            Light = 2.4f / (1 + Mathf.Pow(far / 450f, 2)),
            Sky = 0.22f + 0.78f / (1 + Mathf.Pow(far / 500f, 2)),
            From = (from - emitter).Normalized(),
            Toward = (ground.Lerp(sky, 0.6f) - eye).Normalized(),
        });

        // The air washes out more the nearer the strike.
        Atmosphere?.Strike(1 / (1 + Mathf.Pow(far / 260f, 2)));

        // Thunder by distance, panned by how far the strike lies to the camera's right.
        Vector3 forward = new(strike.X - eye.X, 0, strike.Z - eye.Z);
        Vector3 right = GetViewport().GetCamera3D()?.GlobalBasis.X ?? Vector3.Right;
        // Pan is the dot of the unit direction with the camera's right, -1 to 1; within 1 unit of
        // the camera the direction is not normalized and the pan is 0.
        Sound?.Thunder(far, forward.LengthSquared() > 1 ? forward.Normalized().Dot(right) : 0);
    }

    /// <summary>Midpoint displacement: each round splits every segment and pushes the new
    /// midpoint sideways, by less each round, giving the channel a stroke leaves.</summary>
    static List<Vector3> Jag(Vector3 a, Vector3 b, int rounds, float rough, RandomNumberGenerator random)
    {
        // Each round doubles the segments, so rounds r yields 2^r + 1 points.
        var points = new List<Vector3> { a, b };
        float offset = (b - a).Length() * rough;
        for (int round = 0; round < rounds; round++)
        {
            var next = new List<Vector3>(points.Count * 2) { points[0] };
            for (int i = 1; i < points.Count; i++)
            {
                Vector3 course = (points[i] - points[i - 1]).Normalized();
                // The reference axis switches near vertical, where a cross with Up would vanish.
                Vector3 across = course.Cross(Mathf.Abs(course.Y) > 0.95f ? Vector3.Right : Vector3.Up).Normalized();
                Vector3 add = across.Rotated(course, random.RandfRange(0, Mathf.Pi * 2));
                // The push is 30–100% of this round's offset, which starts at length × rough and
                // shrinks by 0.52 each round.
                next.Add((points[i - 1] + points[i]) / 2 + add * offset * random.RandfRange(0.3f, 1));
                next.Add(points[i]);
            }
            points = next;
            offset *= 0.52f;
        }
        return points;
    }

    /// <summary>A camera-facing strip through the points of <paramref name="course"/>,
    /// <paramref name="wide"/> across, each point pulled in and grown like <see cref="Near"/>
    /// does; brightest mid-course, with <c>uv.y</c> at 1 where <see cref="Ribbon"/> leaves it 0.</summary>
    static void Strip(SurfaceTool tool, List<Vector3> course, float wide, Vector3 eye)
    {
        void Corner(Vector3 p, float u, Color o)
        {
            tool.SetColor(o);
            tool.SetUV(new Vector2(u, 1));
            tool.AddVertex(p);
        }

        var lefts = new Vector3[course.Count];
        var rights = new Vector3[course.Count];
        for (int i = 0; i < course.Count; i++)
        {
            var (p, grow) = Near(course[i], eye);
            // Central difference inside, one-sided at either end.
            Vector3 tangent = course[Mathf.Min(i + 1, course.Count - 1)] - course[Mathf.Max(i - 1, 0)];
            // Crossing with the view direction turns the strip to face the camera.
            Vector3 across = tangent.Cross(eye - p);
            across = across.LengthSquared() < 1e-6f ? Vector3.Right : across.Normalized();
            lefts[i] = p - across * wide * grow / 2;
            rights[i] = p + across * wide * grow / 2;
        }

        for (int i = 1; i < course.Count; i++)
        {
            // Brightness follows a sine: 0.25 at both ends, 1 mid-course.
            float bright = Mathf.Sin(Mathf.Pi * (i - 1) / (course.Count - 1f)) * 0.75f + 0.25f;
            float bright2 = Mathf.Sin(Mathf.Pi * i / (course.Count - 1f)) * 0.75f + 0.25f;
            var a = new Color(1, 1, 1, bright);
            var b = new Color(1, 1, 1, bright2);
            Corner(lefts[i - 1], 0, a);
            Corner(rights[i - 1], 1, a);
            Corner(rights[i], 1, b);
            Corner(lefts[i - 1], 0, a);
            Corner(rights[i], 1, b);
            Corner(lefts[i], 0, b);
        }
    }

    /// <summary>A camera-facing band along a path, <paramref name="width"/> thick and grown
    /// like <see cref="Near"/> where pulled in, each piece overlapping its neighbours a little.
    /// <paramref name="fade"/> dims it toward the path's end.</summary>
    static void Ribbon(SurfaceTool tool, List<Vector3> path, float width, float bright, Vector3 eye, bool fade = false)
    {
        void Corner(Vector3 p, float u, Color o)
        {
            tool.SetColor(o);
            tool.SetUV(new Vector2(u, 0));
            tool.AddVertex(p);
        }

        for (int i = 1; i < path.Count; i++)
        {
            var (fromAt, fromGrow) = Near(path[i - 1], eye);
            var (toAt, toGrow) = Near(path[i], eye);

            // A little past each joint so the strip reads as one unbroken line
            Vector3 along = toAt - fromAt;
            // Each piece grows by 6% of its length past both joints.
            fromAt -= along * 0.06f;
            toAt += along * 0.06f;

            Vector3 across = along.Cross(eye - (fromAt + toAt) / 2);
            if (across.LengthSquared() < 1e-6f) continue; // the piece points straight at the eye
            // Half-width is width × 7 times the mean grow of its ends, so the band is 14 × width
            // across.
            across = across.Normalized() * width * 7 * (fromGrow + toGrow) / 2;
            // Alpha falls linearly from 1 at the first point to 0 at the last.
            float a = fade ? 1 - (i - 1f) / (path.Count - 1) : 1;
            float b = fade ? 1 - i / (path.Count - 1f) : 1;
            var ca = new Color(1, 1, 1, bright * a);
            var cb = new Color(1, 1, 1, bright * b);
            Corner(fromAt - across, 0, ca);
            Corner(fromAt + across, 1, ca);
            Corner(toAt + across, 1, cb);
            Corner(fromAt - across, 0, ca);
            Corner(toAt + across, 1, cb);
            Corner(toAt - across, 0, cb);
        }
    }
}
