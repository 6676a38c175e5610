using System.Numerics;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.World;

/// <summary>
/// The world's ground and everything laid on it: the master map's biomes and places, the trails between them, the
/// structures and villagers at the places, the hand edits and caves, the lakes and streams. The landform is a pure
/// function of (x, z) and the seed, computed from each biome's <see cref="TerrainProfile"/> with
/// <see cref="TerrainNoise"/>, so the same seed gives the same world on every machine. Every member may be called
/// from several threads at once.
/// </summary>
public sealed class TerrainGenerator
{
    /// <summary>Where the ground sinks to beyond the coast.</summary>
    const float SeaFloor = -12f;

    /// <summary>Height of one ledge, and the share of it its face takes up.</summary>
    const float LedgeStep = 3f, LedgeFace = 0.3f;

    /// <summary>Footstep classes: sand below this height, snow above the other, rock below this upness.</summary>
    const float BeachHeight = 0.6f, SnowHeight = 27f, SteepUpness = 0.74f;

    // Noise salts, clear of the map's (+31, +37), the game's colours (+71, +73) and props, lakes and streams (+1000 up).
    const uint SwellSalt = 401, HillSalt = 409, RidgeSalt = 419, PoolSalt = 421, KnollSalt = 431, LedgeSalt = 433;

    readonly uint _seed;
    readonly Puddles _puddles;
    /// <summary>Each place's centre, its radius and the level its site is graded to.</summary>
    readonly (Vector2 At, float Radius, float Level)[] _sites;
    /// <summary>Each house's centre, the cosine and sine of its Blueprints turn, its plan and how far that reaches.</summary>
    readonly (Vector2 At, float Cos, float Sin, (float MinX, float MinZ, float MaxX, float MaxZ) Plan, float Reach)[] _houses;

    TerrainGenerator(GameData data, uint seed, bool streams, bool ledges)
    {
        _seed = seed;
        HasStreams = streams;
        HasLedges = ledges;
        Map = new WorldMap(data, seed);
        Paths = new PathNetwork(Map, data.MasterMap.Paths);
        Structures = World.Structures.Layout(data, Map, Paths);
        Villagers = World.Villagers.Layout(Map, Structures);
        _sites = Map.Places.Select(p => (p.Position, World.Structures.Radius(data.MasterMap, p.Place.Kind), 0f)).ToArray();
        for (int i = 0; i < _sites.Length; i++) _sites[i].Level = SiteLevel(_sites[i].At, _sites[i].Radius);
        _houses = Structures.Where(s => s.Kind is StructureKind.Hut or StructureKind.Longhouse).Select(s =>
        {
            float turn = World.Structures.HouseRotation(s);
            var plan = World.Structures.Footprint(data, s.Kind);
            // Half a metre round the foundations for the eaves and walls.
            plan = (plan.MinX - 0.5f, plan.MinZ - 0.5f, plan.MaxX + 0.5f, plan.MaxZ + 0.5f);
            return (new Vector2(s.X, s.Z), MathF.Cos(turn), MathF.Sin(turn), plan, World.Structures.Reach(plan));
        }).ToArray();
        Edits = new TerrainEdits();
        Caves = new CaveGround(HeightAt);
        Lakes = new Lakes(this);
        Streams = new Streams(this, streams);
        _puddles = new Puddles(Unfilled);
    }

    /// <summary>Builds the world of a seed from the game data. <paramref name="streams"/> and <paramref name="ledges"/> are the save's flags.</summary>
    public static TerrainGenerator Create(GameData data, uint seed, bool streams, bool ledges) => new(data, seed, streams, ledges);

    /// <summary>The world seed.</summary>
    public uint Seed => _seed;
    /// <summary>Whether streams run (and cut their channels).</summary>
    public bool HasStreams { get; }
    /// <summary>Whether the hillsides break into ledges.</summary>
    public bool HasLedges { get; }
    /// <summary>The biome regions, the size and the places.</summary>
    public WorldMap Map { get; }
    /// <summary>The trails between the places.</summary>
    public PathNetwork Paths { get; }
    /// <summary>The huts, longhouses, fire pits, stones and barrows at the places.</summary>
    public IReadOnlyList<StructurePlacement> Structures { get; }
    /// <summary>The villagers round the fire pits.</summary>
    public IReadOnlyList<VillagerPlacement> Villagers { get; }
    /// <summary>Digging, shaping and painting by hand.</summary>
    public TerrainEdits Edits { get; }
    /// <summary>The ground as a volume, over <see cref="HeightAt"/>.</summary>
    public CaveGround Caves { get; }
    /// <summary>Still water in the landform's hollows.</summary>
    public Lakes Lakes { get; }
    /// <summary>Running water from the springs down.</summary>
    public Streams Streams { get; }

    /// <summary>The footstep ground class: path, beach low down, snow high up, rock on steep ground, otherwise grass or
    /// meadow by <paramref name="mix"/>.</summary>
    public static GroundType Classify(float height, float upness, float mix, bool onPath) =>
        onPath ? GroundType.Path
        : height < BeachHeight ? GroundType.Sand
        : height > SnowHeight ? GroundType.Snow
        : upness < SteepUpness ? GroundType.Rock
        : mix < 0.5f ? GroundType.Grass : GroundType.Meadow;

    /// <summary>The biome whose ground shows here (the outside past the coast).</summary>
    public BiomeDef BiomeAt(float x, float z) => Map.Sample(x, z).Visible;

    /// <summary>
    /// The raw landform: the two nearest biomes' profiles blended by the primary weight and sunk to the sea floor across
    /// the coast. No sites, channels, ledges or edits; reads nothing but the map and the seed.
    /// </summary>
    public float BaseHeightAt(float x, float z)
    {
        var sample = Map.Sample(x, z);
        float h = Profile(sample.Primary.Terrain, x, z);
        if (sample.PrimaryWeight < 1f && sample.Secondary != sample.Primary)
        {
            float other = Profile(sample.Secondary.Terrain, x, z);
            h = other + (h - other) * sample.PrimaryWeight;
        }
        return h + (SeaFloor - h) * sample.Coast;
    }

    /// <summary>
    /// One biome's ground: the base, long swells either way, hills on top (flattened into tablelands by the plateau),
    /// sharp ridges, small knolls, and basins sunk for pools. Every biome reads the same noise, so a blend across a
    /// border changes only how strongly each part shows.
    /// </summary>
    float Profile(TerrainProfile p, float x, float z)
    {
        float h = p.Base;
        if (p.Swells != 0) h += p.Swells * TerrainNoise.Fbm(x / p.SwellScale, z / p.SwellScale, 2, _seed + SwellSalt);
        if (p.Hills != 0)
        {
            float n = Math.Clamp(TerrainNoise.Fbm(x / p.HillScale, z / p.HillScale, 4, _seed + HillSalt) * 0.5f + 0.5f, 0f, 1f);
            // A plateau lifts the upper half of the hills to one level, with steep sides.
            if (p.Plateau != 0) n += (0.25f * n + 0.75f * TerrainNoise.SmoothStep(0.45f, 0.6f, n) - n) * p.Plateau;
            h += p.Hills * n;
        }
        if (p.Ridges != 0)
        {
            // Crests where the noise crosses zero.
            float r = 1f - MathF.Abs(TerrainNoise.Fbm(x / p.RidgeScale, z / p.RidgeScale, 4, _seed + RidgeSalt));
            h += p.Ridges * r * r * r * r;
        }
        if (p.Knolls != 0) h += p.Knolls * TerrainNoise.SmoothStep(0.15f, 0.55f, TerrainNoise.Fbm(x / p.KnollScale, z / p.KnollScale, 2, _seed + KnollSalt));
        if (p.Pools != 0) h -= p.Pools * TerrainNoise.SmoothStep(0.1f, 0.5f, TerrainNoise.Fbm(x / p.PoolScale, z / p.PoolScale, 3, _seed + PoolSalt));
        return h;
    }

    /// <summary>
    /// The untouched world: the landform with its ledges, the sites graded, the streams' channels cut and the small
    /// hollows by the sea filled. Below 0 is open sea.
    /// </summary>
    public float GeneratedHeightAt(float x, float z) => _puddles.Fill(x, z, Unfilled(x, z));

    /// <summary>The untouched world before the hollows are filled: what the puddles are found in.</summary>
    float Unfilled(float x, float z)
    {
        float h = BaseHeightAt(x, z);
        if (HasLedges) h = Ledged(x, z, h, out _);
        h = Graded(x, z, h, out _);
        return Streams.Cut(x, z, h);
    }

    /// <summary>The ground with the hand edits: what the chunks are built from. Caves are not in it.</summary>
    public float HeightAt(float x, float z) => Edits.HeightAt(this, x, z);

    /// <summary>How far the hand edits have moved the ground here: negative dug, positive raised.</summary>
    public float DugAt(float x, float z) => Edits.OffsetAt(x, z);

    /// <summary>The top open surface, with caves: <see cref="HeightAt"/> where nothing is carved.</summary>
    public float OpenHeightAt(float x, float z) => Caves.TopAt(x, z);

    /// <summary>The first solid ground at or below the point.</summary>
    public float GroundAt(float x, float y, float z) => Caves.GroundBelow(new Vector3(x, y, z));

    /// <summary>The up component of the ground's normal (the cosine of its slope), over <paramref name="step"/> metres either side.</summary>
    public float UpnessAt(float x, float z, float step = 1f) => Upness(HeightAt, x, z, step);

    /// <summary>The same as <see cref="UpnessAt"/> on the untouched world.</summary>
    public float GeneratedUpnessAt(float x, float z, float step = 1f) => Upness(GeneratedHeightAt, x, z, step);

    static float Upness(Func<float, float, float> height, float x, float z, float step)
    {
        float dx = height(x - step, z) - height(x + step, z), dz = height(x, z - step) - height(x, z + step);
        return 2f * step / MathF.Sqrt(dx * dx + dz * dz + 4f * step * step);
    }

    /// <summary>
    /// How much of a ledge's face this is, 0..1: where the ledges stand, on the steep front of a step and not on its tread.
    /// 0 without ledges.
    /// </summary>
    public float LedgeAt(float x, float z)
    {
        if (!HasLedges) return 0f;
        float h = BaseHeightAt(x, z);
        Ledged(x, z, h, out var steepen);
        if (steepen <= 1f) return 0f;
        Graded(x, z, h, out var graded);
        // The face's slope is the landform's times how much the step steepens it.
        float gx = BaseHeightAt(x + 1f, z) - h, gz = BaseHeightAt(x, z + 1f) - h;
        float slope = MathF.Sqrt(gx * gx + gz * gz) * steepen;
        return TerrainNoise.SmoothStep(0.8f, 1.5f, slope) * (1f - graded);
    }

    /// <summary>
    /// The landform broken into steps <see cref="LedgeStep"/> high where the ledge noise says so: each step rises in the
    /// lowest <see cref="LedgeFace"/> of its height and runs flat above, so the ground is only ever raised. Kept off the
    /// shore and the trails. <paramref name="steepen"/> is how many times steeper than the landform it is here.
    /// </summary>
    float Ledged(float x, float z, float h, out float steepen)
    {
        steepen = 1f;
        float where = TerrainNoise.SmoothStep(0.05f, 0.35f, TerrainNoise.Fbm(x / 160f, z / 160f, 2, _seed + LedgeSalt))
            * TerrainNoise.SmoothStep(3f, 6f, h);
        if (where <= 0f) return h;
        where *= TerrainNoise.SmoothStep(2f, 6f, Paths.DistanceTo(x, z));
        if (where <= 0f) return h;
        float t = h / LedgeStep, low = MathF.Floor(t), f = t - low;
        float rise = TerrainNoise.SmoothStep(0f, LedgeFace, f);
        float g = MathF.Max(f, rise);
        // The step's slope against the landform's: the Hermite rise is 6u(1-u)/LedgeFace steep, the tread flat.
        float u = f / LedgeFace;
        float gain = rise > f ? (f < LedgeFace ? 6f * u * (1f - u) / LedgeFace : 0f) : 1f;
        steepen = 1f - where + where * gain;
        return h + ((low + g) * LedgeStep - h) * where;
    }

    /// <summary>The ground levelled to the sites' levels: flat within 0.8 of a place's radius, easing back to the land by 1.1.
    /// <paramref name="weight"/> is how much of the level shows.</summary>
    float Graded(float x, float z, float h, out float weight)
    {
        weight = 0f;
        foreach (var (at, radius, level) in _sites)
        {
            float dx = x - at.X, dz = z - at.Y, reach = radius * 1.1f;
            if (dx * dx + dz * dz >= reach * reach) continue;
            float w = 1f - TerrainNoise.SmoothStep(radius * 0.8f, reach, MathF.Sqrt(dx * dx + dz * dz));
            h += (level - h) * w;
            weight = MathF.Max(weight, w);
        }
        return h;
    }

    /// <summary>The level a site is graded to: the mean of the landform at its centre and eight points half its radius
    /// out, and never lower than 1.5 m, so the site stands dry.</summary>
    float SiteLevel(Vector2 at, float radius)
    {
        float sum = BaseHeightAt(at.X, at.Y);
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.Tau / 8;
            sum += BaseHeightAt(at.X + MathF.Cos(a) * radius * 0.5f, at.Y + MathF.Sin(a) * radius * 0.5f);
        }
        return MathF.Max(sum / 9f, 1.5f);
    }

    /// <summary>Within <paramref name="margin"/> times a place's radius of it.</summary>
    public bool IsNearSite(float x, float z, float margin)
    {
        foreach (var (at, radius, _) in _sites)
        {
            float dx = x - at.X, dz = z - at.Y, reach = radius * margin;
            if (dx * dx + dz * dz < reach * reach) return true;
        }
        return false;
    }

    /// <summary>Inside a hut's or a longhouse's plan, with half a metre round it.</summary>
    public bool IsUnderHouse(float x, float z)
    {
        foreach (var (at, cos, sin, plan, reach) in _houses)
        {
            float dx = x - at.X, dz = z - at.Y;
            if (dx * dx + dz * dz > reach * reach) continue;
            // Back into the blueprint's frame: the inverse of Blueprints.Expand's spot mapping.
            float lx = dx * cos - dz * sin, lz = dx * sin + dz * cos;
            if (lx >= plan.MinX && lx <= plan.MaxX && lz >= plan.MinZ && lz <= plan.MaxZ) return true;
        }
        return false;
    }

    /// <summary>On a trail.</summary>
    public bool IsOnPath(float x, float z) => Paths.DistanceTo(x, z) < PathNetwork.Width;

    /// <summary>True when the untouched ground falls away steeply within <paramref name="foot"/> metres: a drop of more than
    /// the foot plus 0.3 m on any of eight sides, so nothing stands on a crag's face or hangs over its lip.</summary>
    public bool HangsOverCrag(float x, float z, float foot)
    {
        float h = GeneratedHeightAt(x, z), drop = foot + 0.3f;
        for (int k = 0; k < 8; k++)
        {
            float a = k * MathF.Tau / 8;
            if (h - GeneratedHeightAt(x + MathF.Cos(a) * foot, z + MathF.Sin(a) * foot) > drop) return true;
        }
        return false;
    }

    /// <summary>
    /// Dry, open, walkable ground at the place: its centre, or else the nearest such spot on rings two metres apart out
    /// to 120 m. Y is the ground; the caller lifts the body above it. Throws if no place has that id.
    /// </summary>
    public Vector3 FindSpawnPoint(string placeId)
    {
        var at = Map.Place(placeId).Position;
        for (float r = 0f; r <= 120f; r += 2f)
        {
            // One spot at the centre, then one every two metres round each ring.
            int spots = r == 0f ? 1 : (int)MathF.Ceiling(MathF.Tau * r / 2f);
            for (int k = 0; k < spots; k++)
            {
                float a = k * MathF.Tau / spots;
                float x = at.X + MathF.Cos(a) * r, z = at.Y + MathF.Sin(a) * r;
                if (Open(x, z)) return new Vector3(x, HeightAt(x, z), z);
            }
        }
        return new Vector3(at.X, MathF.Max(HeightAt(at.X, at.Y), 0f), at.Y);
    }

    /// <summary>Somewhere to stand: above the shore, out of lakes and streams, off houses and 2.5 m from any other
    /// structure, and not steep.</summary>
    bool Open(float x, float z) =>
        HeightAt(x, z) > BeachHeight && Lakes.At(x, z) is null && !Streams.InWater(x, z, 1f) && !IsUnderHouse(x, z)
        && !Structures.Any(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) < 2.5f * 2.5f)
        && UpnessAt(x, z) > 0.85f;
}
