using System.Numerics;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>
/// One prop, fully laid out. <see cref="Id"/> is where it stands on the terrain's uniform prop
/// grid, so a prop's world cell is just its id and neighbourhoods need no lookup. Positions,
/// sizes and headings all come out of the seeded generator, so everyone ends up with identical worlds.
/// </summary>
public readonly record struct PropPlacement(
    long Id,
    PropKind Kind,
    float X,
    float Y,
    float Z,
    float Scale,
    float RotationY)
{
    /// <summary>World cell <c>(gx,gz)</c> → <see cref="Id"/>. The same pair in any chunk names
    /// the same cell.</summary>
    public static long CellId(int gx, int gz) => ((long)gx << 32) | (uint)gz;

    /// <summary>
    /// Inverse of CellId. The low half is cast back through int, so a negative gz returns intact:
    /// -1 is stored as 0xFFFFFFFF and reads back as -1.
    /// </summary>
    public static (int Gx, int Gz) CellOf(long id) => ((int)(id >> 32), (int)id);
}

/// <summary>
/// A ground-cover placement. Unlike props, these hug the landform (<see cref="Y"/> is the surface
/// at the placement's centre).
/// </summary>
public readonly record struct GroundCoverPlacement(string Biome, float X, float Y, float Z, float Scale, float RotationY, float Open = 0f);

/// <summary>
/// A villager placement: one of a settlement's people, by the settlement's id, with the seed
/// their appearance is regenerated from.
/// </summary>
public readonly record struct VillagerPlacement(
    string PlaceId,
    float X,
    float Z,
    float RotationY,
    uint AppearanceSeed
);

/// <summary>
/// The layout algorithm for props and ground cover: seeded scatter keyed on the world grid,
/// suppressed near structures. Deterministic for a given seed.
/// </summary>
public static class VegetationScatter
{
    /// <summary>The uniform prop grid the scatter lives on, in metres.</summary>
    public const float CellSize = 2.5f;

    /// <summary>Vegetation data names kinds in snake case (<c>giant_rock</c>, <c>copper_ore</c>);
    /// strip the underscores and read the rest as the enum it is.</summary>
    public static PropKind ParseKind(string kind) =>
        Enum.Parse<PropKind>(kind.Replace("_", ""), ignoreCase: true);

    /// <summary>The snake-cased data id of a kind.</summary>
    public static string KindId(PropKind kind) =>
        string.Concat(kind.ToString().Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    /// <summary>
    /// All props that fall inside <paramref name="chunkX"/>,<paramref name="chunkZ"/>.
    /// <paramref name="chunkX"/> and <paramref name="chunkZ"/> are chunk co-ordinates,
    /// <paramref name="chunkSize"/> the chunk width in metres.
    /// </summary>
    public static List<PropPlacement> Scatter(TerrainGenerator terrain, int chunkX, int chunkZ, float chunkSize)
    {
        var placements = new List<PropPlacement>();

        float x0 = chunkX * chunkSize, z0 = chunkZ * chunkSize;
        // The range includes the cell at the far edge, and Floor keeps negative chunks right. A
        // cell straddling the border is rolled by both chunks, and the half-open test below keeps
        // its prop in only one. With a 64 m chunk 1: x0 = 64, cells 25..51, and cell 25 spans
        // 62.5–65.
        int gx0 = (int)MathF.Floor(x0 / CellSize), gx1 = (int)MathF.Floor((x0 + chunkSize) / CellSize);
        int gz0 = (int)MathF.Floor(z0 / CellSize), gz1 = (int)MathF.Floor((z0 + chunkSize) / CellSize);
        for (int gz = gz0; gz <= gz1; gz++)
            for (int gx = gx0; gx <= gx1; gx++)
                if (At(terrain, gx, gz) is PropPlacement p && p.X >= x0 && p.X < x0 + chunkSize && p.Z >= z0 && p.Z < z0 + chunkSize)
                    placements.Add(p);
        return placements;
    }

    /// <summary>
    /// The one prop at world cell <paramref name="gx"/>,<paramref name="gz"/>, or null if the
    /// roll leaves it empty.
    /// </summary>
    public static PropPlacement? At(TerrainGenerator terrain, int gx, int gz)
    {
        uint seed = terrain.Seed + 1000; // constant offset so it doesn't mirror terrain generation
        // Each offset from seed (+1 … +7) is its own hash stream, so position, kind, size and
        // heading don't correlate.
        float x = (gx + TerrainNoise.Hash01(gx, gz, seed + 1)) * CellSize;
        float z = (gz + TerrainNoise.Hash01(gx, gz, seed + 2)) * CellSize;
        float baseY = terrain.GeneratedHeightAt(x, z);
        if (baseY < 0.5f || terrain.Lakes.At(x, z) is not null) return null;
        if (Carved(terrain, x, baseY + terrain.DugAt(x, z), z)) return null;
        if (terrain.Streams.Nearest(x, z) is ({ } st, var sd) && sd < st.Width * 1.5f) return null;
        // Nothing grows near a site nor on a path.
        if (terrain.IsNearSite(x, z, 0.8f) || terrain.Paths.DistanceTo(x, z) < 3.1f) return null;

        var veg = terrain.BiomeAt(x, z).Vegetation;
        // One roll serves every band. Dense takes [0, dense), edge [dense, dense+skirt), and
        // sparse kinds stack after that, so a cell gets at most one kind.
        float roll = TerrainNoise.Hash01(gx, gz, seed), upness = terrain.GeneratedUpnessAt(x, z, 1f);
        var (grove, edge) = Grove(terrain, veg, x, z);
        float dense = veg.Cover * grove;
        float skirt = veg.Edge is { Count: > 0 } ? veg.EdgeCover * edge : 0f;
        bool high = upness > 0.8f && baseY < 27f;               // dense growth stops above the treeline
        // Off high ground the dense and edge bands stay empty: Sparse still starts counting at
        // dense+skirt, so slopes don't hand that share to sparse kinds.
        PropKind? kind =
            high && roll < dense && veg.Dense.Count > 0 ? Pick(veg.Dense, TerrainNoise.Hash01(gx, gz, seed + 4))
            : high && roll < dense + skirt && veg.Edge is { Count: > 0 } ? Pick(veg.Edge, TerrainNoise.Hash01(gx, gz, seed + 7))
            : Sparse();
        PropKind? Sparse()
        {
            float at = dense + skirt;
            for (int i = 0; i < veg.Sparse.Count; i++)
            {
                var def = veg.Sparse[i];
                // Open kinds only take spots with no grove or edge presence at all.
                if (def.Open && (grove > 0.02f || skirt > 0.01f)) continue;
                // Spaced kinds only stand on every n-th cell of the grid.
                if (def.Spacing > 1 && ((gx % def.Spacing + def.Spacing) % def.Spacing != 0 || (gz % def.Spacing + def.Spacing) % def.Spacing != 0)) continue;
                // A skipped kind adds no chance, so the kinds after it move down into its band.
                at += def.Chance;
                if (roll < at) return ParseKind(def.Kind);
            }
            return null;
        }

        if (kind is null) return null;
        // A larger footprint needs more solid ground under it before the crag test passes.
        float foot = Foot(kind.Value);
        // No prop grows out of the face of a crag.
        if (terrain.HangsOverCrag(x, z, foot)) return null;
        // Scale spans 0.75–1.35; the heading is a full turn.
        float scale = 0.75f + 0.6f * TerrainNoise.Hash01(gx, gz, seed + 5), rotationY = TerrainNoise.Hash01(gx, gz, seed + 6) * (MathF.PI * 2);

        return new PropPlacement(PropPlacement.CellId(gx, gz), kind.Value, x, baseY + terrain.DugAt(x, z), z, scale, rotationY);
    }

    /// <summary>How far a prop reaches out from its centre.</summary>
    private static float Foot(PropKind kind) => kind switch
    {
        PropKind.GiantRock => 6f,
        PropKind.Boulder => 5f * 0.5f,
        PropKind.Rock or PropKind.Basalt or PropKind.CopperOre
            or PropKind.TinOre or PropKind.BogIron or PropKind.Log => 0.8f,
        _ => 0.5f,
    };

    /// <summary>
    /// How much of the grove's vegetation band this spot is in: the grove share rises from 0 to 1
    /// across the cover noise, and the edge share peaks where the noise crosses the grove threshold.
    /// </summary>
    public static (float Grove, float Edge) Grove(TerrainGenerator terrain, VegetationDef veg, float x, float z)
    {
        float f = TerrainNoise.Fbm(x / veg.CoverScale, z / veg.CoverScale, 2, terrain.Seed + 1003);
        // The edge share is a tent: 1 where f equals GroveAt, falling to 0 one EdgeWidth away.
        // With GroveAt 0.2, EdgeWidth 0.25 and f = 0.3, the edge share is 0.6.
        return (TerrainNoise.SmoothStep(veg.GroveAt, veg.GroveAt + 0.6f, f),
                MathF.Max(0f, 1f - MathF.Abs(f - veg.GroveAt) / veg.EdgeWidth));
    }

    /// <summary>
    /// How strongly the biome's floor shows here, 0..1: none where the biome has no floor,
    /// otherwise driven by the grove and edge shares.
    /// </summary>
    public static float FloorAt(TerrainGenerator terrain, BiomeDef biome, float x, float z)
    {
        if (biome.Floor is null) return 0f;
        var (grove, edge) = Grove(terrain, biome.Vegetation, x, z);
        // Grove 0.5 and edge 0.4 give 0.8 + 0.2 = 1.0, so full floor is reached well inside a
        // grove.
        return Math.Clamp(grove * 1.6f + edge * 0.5f, 0f, 1f);
    }

    /// <summary>
    /// Bare only where the cave volume covers the spot and the ground a quarter metre below is
    /// hollow.
    /// </summary>
    private static bool Carved(TerrainGenerator terrain, float x, float h, float z) =>
        !terrain.Caves.IsEmpty && terrain.Caves.Covers(x, h, z) &&
        !terrain.Caves.IsSolid(new Vector3(x, h - 0.25f, z));

    /// <summary>Weighted pick from a habitat's dense options: <paramref name="roll"/> is in 0..1,
    /// scaled by the options' total weight, and the first option whose cumulative weight covers it wins.</summary>
    private static PropKind Pick(List<DensePropDef> options, float roll)
    {
        var sum = options.Sum(o => o.Weight);
        float r = roll * sum;
        foreach (var option in options)
        {
            r -= option.Weight;
            // With weights 2, 1, 1 and roll 0.6, r = 2.4. It drops to 0.4 and then to -0.6, so the
            // second option wins.
            if (r <= 0f) return ParseKind(option.Kind);
        }
        return ParseKind(options[^1].Kind); // float dust at the boundary
    }

    /// <summary>
    /// Ground cover for one chunk, seeded on a one-metre grid, steered by biome density and
    /// suppressed on water, paths, houses, caves, crags, dug and painted ground.
    /// </summary>
    public static List<GroundCoverPlacement> ScatterGroundCover(TerrainGenerator terrain, int chunkX, int chunkZ, float chunkSize)
    {
        var placements = new List<GroundCoverPlacement>();

        // One cell per metre, so world cells line up across chunks only when chunkSize is a whole
        // number.
        int cells = (int)chunkSize;
        // A different offset from props, so ground cover doesn't repeat the prop pattern.
        uint seed = terrain.Seed + 2000;
        for (int lz = 0; lz < cells; lz++)
        {
            for (int lx = 0; lx < cells; lx++)
            {
                int gx = chunkX * cells + lx, gz = chunkZ * cells + lz;
                float x = gx + TerrainNoise.Hash01(gx, gz, seed + 1), z = gz + TerrainNoise.Hash01(gx, gz, seed + 2);
                var biome = terrain.BiomeAt(x, z);

                var cov = biome.Vegetation.GroundCover;
                if (cov is null) continue;

                float richness = 0.55f + 0.45f * TerrainNoise.SmoothStep(-0.3f, 0.3f, TerrainNoise.Fbm(x / cov.PatchScale, z / cov.PatchScale, 2, seed + 3));
                // Where the floor shows fully, richness falls to 15% of its value.
                richness *= 1f - 0.85f * FloorAt(terrain, biome, x, z); // thinner where the biome's floor shows
                if (TerrainNoise.Hash01(gx, gz, seed) > cov.Density * richness) continue;

                // Uses the generated height, not the dug one.
                float y = terrain.GeneratedHeightAt(x, z);
                if (y >= 0.7f && y <= 26f && terrain.Lakes.At(x, z) is null) // (waterline up to the treeline) and no lake either
                {
                    if (terrain.Streams.Nearest(x, z) is ({ } stream, var sd) && sd < stream.Width * 0.7f) continue; // nor in a stream
                    if (Carved(terrain, x, y, z)) continue; // nor the inside of a cave
                    if (terrain.IsOnPath(x, z) || terrain.IsUnderHouse(x, z)) continue; // nor on a path or under a house
                    float u = terrain.GeneratedUpnessAt(x, z, 0.5f);
                    // Below 0.9 upness nothing grows; from 0.9 to 0.955 the odds ramp up to
                    // certain.
                    if (u < 0.9f || TerrainNoise.Hash01(gx, gz, seed + 6) > TerrainNoise.SmoothStep(0.9f, 0.955f, u)) continue; // thinning out on slopes
                    if (terrain.HangsOverCrag(x, z, 0.3f)) continue; // nor on the lip of a crag
                    float dy0 = terrain.DugAt(x, z);
                    if (MathF.Abs(dy0) > 0.12f) continue; // nor where the ground was dug or raised
                    if (terrain.Edits.PaintAt(x, z, Gameplay.TerrainEdits.Earth) + terrain.Edits.PaintAt(x, z, Gameplay.TerrainEdits.Paved) > 0.3f) continue; // nor where the ground has been painted
                    // The dug offset is added only after the checks, which read the generated
                    // height.
                    y += dy0;
                    float scale = 0.7f + 0.6f * TerrainNoise.Hash01(gx, gz, seed + 4), rot = TerrainNoise.Hash01(gx, gz, seed + 5) * (MathF.PI * 2);
                    // Openness: full away from the groves, falling off inside them and along their edges.
                    var (grove, edge) = Grove(terrain, biome.Vegetation, x, z);
                    // Zero once grove reaches a third. Grove 0.2 and edge 0.3 leave 0.1.
                    float canopy = MathF.Max(0f, 1f - grove * 3f - edge);
                    placements.Add(new GroundCoverPlacement(biome.Id, x, y, z, scale, rot, canopy));
                }
            }
        }

        return placements;
    }
}
