using System.Numerics;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>One authored place after its jitter has been applied.</summary>
public sealed record PlacedLocation(MapPlace Place, Vector2 Position);

/// <summary>What the world is like at one point: the biome you stand in and the nearest one of another kind.</summary>
/// <param name="Outside">The biome beyond the coast.</param>
/// <param name="Coast">0 inland, rising to 1 across a band around the coast radius.</param>
public readonly record struct BiomeSample(BiomeDef Primary, BiomeDef Secondary, float PrimaryWeight, float Coast, BiomeDef Outside)
{
    /// <summary>The biome whose ground and art read here: Outside once Coast is half way, otherwise Primary.</summary>
    public BiomeDef Visible => Coast > 0.5f ? Outside : Primary;
}

/// <summary>The whole map: a set of biome regions scattered over the landmass, blended together across their borders by warping the sampling coordinates.
/// Nothing here is stored per texel; the map is a pure function of (x, z) and the seed, and every client builds the same one from it.</summary>
public sealed class WorldMap
{
    readonly MasterMapDef _def;
    readonly (BiomeDef Biome, Vector2 At)[] _regions;
    readonly BiomeDef _outside;

    public WorldMap(GameData data, uint seed)
    {
        Seed = seed;
        _def = data.MasterMap;
        _outside = data.Biomes[_def.Outside];
        // Regions jitter with index i and places with 1000 + i, so a region and a place at the
        // same index draw different offsets.
        _regions = _def.Regions.Select((r, i) => (data.Biomes[r.Biome],
            new Vector2(r.X, r.Z) + Jitter(i, r.Jitter, seed))).ToArray();
        Places = _def.Places.Select((p, i) => new PlacedLocation(p,
            new Vector2(p.X, p.Z) + Jitter(1000 + i, p.Jitter, seed))).ToArray();
    }

    public uint Seed { get; }
    public float Size => _def.Size;
    public IReadOnlyList<PlacedLocation> Places { get; }
    /// <summary>
    /// Throws if no place has that id.
    /// </summary>
    public PlacedLocation Place(string id) => Places.First(p => p.Place.Id == id);

    public BiomeSample Sample(float x, float z)
    {
        // Sampling a warped point bends the straight nearest-region borders into ragged ones.
        var p = Warped(x, z);
        int nearest = 0;
        float nearestDistance = float.MaxValue;
        for (int i = 0; i < _regions.Length; i++)
        {
            float d = Vector2.Distance(p, _regions[i].At);
            // Strict < keeps the earlier region on a tie.
            if (d < nearestDistance) { nearestDistance = d; nearest = i; }
        }
        // The nearest region of a different biome: two regions of the same biome make no border.
        int second = -1;
        float secondDistance = float.MaxValue;
        for (int i = 0; i < _regions.Length; i++)
        {
            if (_regions[i].Biome == _regions[nearest].Biome) continue;
            float d = Vector2.Distance(p, _regions[i].At);
            if (d < secondDistance) { secondDistance = d; second = i; }
        }
        var primary = _regions[nearest].Biome;
        // If every region shares one biome, secondary falls back to primary.
        var secondary = second >= 0 ? _regions[second].Biome : primary;
        // Weight is 0.5 on a border and climbs to 1 once the point is BorderBlend closer to its
        // own region than to the other biome.
        float weight = 0.5f + 0.5f * TerrainNoise.SmoothStep(0, _def.BorderBlend,
            (float)(secondDistance - nearestDistance));
        // Measured from the origin on the warped point, so the coast wobbles with the warp. The
        // band runs 150 m either side of CoastRadius.
        float coast = TerrainNoise.SmoothStep(_def.CoastRadius - 150f, _def.CoastRadius + 150f, p.Length());
        return new(primary, secondary, weight, coast, _outside);
    }

    Vector2 Warped(float x, float z)
    {
        float s = _def.Warp.Scale;
        float u = TerrainNoise.Fbm(x / s, z / s, 3, Seed + 31) * _def.Warp.Strength;
        float v = TerrainNoise.Fbm(x / s + 17.3f, z / s - 9.1f, 3, Seed + 37) * _def.Warp.Strength;
        return new(x + u, z + v);
    }

    static Vector2 Jitter(int index, float radius, uint seed)
    {
        float angle = TerrainNoise.Hash01(index, 1, seed) * MathF.Tau;
        // unweighted radius would bunch towards the middle of the disc
        float distance = MathF.Sqrt(TerrainNoise.Hash01(index, 2, seed)) * radius;
        return new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * distance;
    }
}
