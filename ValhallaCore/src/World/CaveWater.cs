using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>Water standing in caves.
/// <para>
/// Each cave column takes the level of the surface seen above it, standing on the column's
/// own ground. The levels then flood outward, highest first, through open voxels below
/// them. The solid voxels beside the water get the level too, as a skin, so the mesh
/// closes against the rock.
/// </para></summary>
public sealed class CaveWater
{
    private const float Voxel = 0.5f;
    private const int Cells = 32;

    /// <summary>The water voxel by voxel: voxel -> the top of the water at it.</summary>
    public IReadOnlyDictionary<(int, int, int), float> Levels => _levels;
    /// <summary>The cave chunk columns the water was worked out over.</summary>
    public IReadOnlyCollection<(int, int)> Columns => _columns;
    public bool Draws(int blockX, int blockZ) => _columns.Contains((blockX, blockZ));

    /// <summary>The blocks that hold any of the water or its skin, with their neighbours
    /// across a seam, so both sides of it are meshed.</summary>
    public IReadOnlyCollection<(int, int, int)> Blocks => _blocks;

    private readonly Dictionary<(int, int, int), float> _levels = new();
    // Levels on the solid voxels that border the water.
    private readonly Dictionary<(int, int, int), float> _skin = new();
    private readonly HashSet<(int, int)> _columns = new();
    private readonly HashSet<(int, int, int)> _blocks = new();

    /// <summary>The top of the water at <paramref name="p"/>'s voxel, or null if nothing there is wet.</summary>
    public float? LevelAt(Vector3 p)
    {
        // Samples sit at whole multiples of 0.5, so the nearest is taken: x 1.3 is voxel 3.
        var voxel = ((int)MathF.Round(p.X / Voxel), (int)MathF.Round(p.Y / Voxel), (int)MathF.Round(p.Z / Voxel));
        return _levels.TryGetValue(voxel, out var level) && p.Y < level ? level : null;
    }

    /// <summary>The field the water's mesh is marched over: the depth below the level in a
    /// wet voxel, just short of zero right above one, and -1 everywhere else.</summary>
    private float Field(int x, int y, int z)
    {
        if (_levels.TryGetValue((x, y, z), out var level) || _skin.TryGetValue((x, y, z), out level))
            return Math.Clamp(level - y * Voxel, -1f, 1f);
        // Kept below zero so the voxel above a wet one stays outside, and the surface falls
        // between them.
        if (_levels.TryGetValue((x, y - 1, z), out level) || _skin.TryGetValue((x, y - 1, z), out level))
            return Math.Clamp(level - y * Voxel, -1f, -1e-4f);
        return -1f;
    }

    /// <summary>The water in one block: its surface as triangles.</summary>
    public CaveMesh Surface(
        (int, int, int) block) =>
        CaveGround.Nets(block, Field, 31, 31, 31);

    /// <param name="terrain">What the ground is — for its heights and its caves.</param>
    /// <param name="surfaceAt">Where the world's surface is along x,z, null where none
    /// has been seen.</param>
    public static CaveWater Compute(TerrainGenerator terrain, Func<float, float, float?> surfaceAt)
    {
        var caves = terrain.Caves;
        if (caves.IsEmpty)
            return None;
        var water = new CaveWater();
        foreach (var column in caves.Columns)
            water._columns.Add(column);
        // The flood and the ground walk never go at or below this voxel, one under the lowest cave
        // block; a lowest block at y -2 gives -65.
        var lowest = caves.Blocks.Min(b => b.Item2) * Cells - 1;
        var heights = new Dictionary<(int, int), float>();
        var changes = caves.Changes;
        // The top solid voxel of each sample column, once found.
        var grounds = new Dictionary<(int, int), int>();

        var surfaces = new SortedSet<(float, int, int, int)>();
        var seenSurfaces = new Dictionary<(int, int), float>();

        // Sorted so overwrites, and so the result, do not depend on hash order.
        foreach (var (chunkX, chunkZ) in water._columns.OrderBy(c => c))
        {
            var startX = chunkX * Cells;
            // The upper edge is inclusive, giving 33 samples a side, so samples on a seam are
            // taken from both chunks. Near accepts them the same way.
            for (var z = chunkZ * Cells; z <= (chunkZ + 1) * Cells; z++)
            for (var x = startX; x <= (chunkX + 1) * Cells; x++)
            {
                if (surfaceAt(x * Voxel, z * Voxel) is not { } aboveWorld)
                    continue; // seen by nobody, so not known
                var groundY = Ground(x, z);

                // The water stands on the column's ground, up to the surface seen above it.
                seenSurfaces[(x, z)] = aboveWorld;
                var top = groundY + 1;
                // The 1e-3 keeps a voxel sitting exactly at the level dry. With ground 4 and a
                // surface at 3.2, voxels 5 (2.5) and 6 (3.0) fill and 7 (3.5) does not.
                while (top * Voxel < aboveWorld - 1e-3f)
                {
                    if (water._levels.TryGetValue((x, top, z), out var seen) && seen >= aboveWorld)
                    {
                        // Already somebody's lake at this voxel at least as high.
                        top++;
                        continue;
                    }
                    water._levels[(x, top, z)] = aboveWorld;
                    // The level is negated so the set's Min is the highest level, with ties broken
                    // by x, y, z.
                    surfaces.Add((-aboveWorld, x, top, z));
                    top++;
                }
                if (groundY * Voxel < aboveWorld)
                    water._skin[(x, groundY, z)] = aboveWorld;
            }
        }

        // The flood, highest level first, through open voxels below the level.
        (int, int, int)[] steps = { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
        while (surfaces.Count > 0)
        {
            var (negated, x, y, z) = surfaces.Min;
            surfaces.Remove((negated, x, y, z));
            var level = -negated;
            // A seed can be overwritten by a higher surface after its lower entry was queued; the
            // lower entry is then stale.
            if (water._levels[(x, y, z)] > level)
                continue; // raised since it was queued
            foreach (var (dx, dy, dz) in steps)
            {
                var nx = x + dx; var ny = y + dy; var nz = z + dz;
                // Levels come off the queue highest first, so the first level to reach a voxel is
                // the highest that can, and a voxel already wet is never raised here.
                if (ny <= lowest || ny * Voxel >= level - 1e-3f
                    || !Near(nx, nz)
                    || water._levels.ContainsKey((nx, ny, nz)))
                    continue;
                if (!Open(nx, ny, nz))
                    continue;
                // An open voxel at or above the column's ground is left dry where the surface was
                // seen there or it is within 0.05 of the terrain height. Only a dug hollow under
                // the terrain, with no surface seen over it, can fill.
                if (ny >= Ground(nx, nz)
                    && (seenSurfaces.ContainsKey((nx, nz)) || ny * Voxel >= Height(nx, nz) - 0.05f))
                    continue; // above the ground, not a hollow to fill
                water._levels[(nx, ny, nz)] = level;
                surfaces.Add((-level, nx, ny, nz));
            }
        }

        // Around each column the surface was seen over: the solid voxels at its level.
        foreach (var (column, level) in seenSurfaces.OrderBy(kv => kv.Key))
        {
            // This is the 5 by 5 samples around each seen column, but only those where no surface
            // was seen.
            for (var dz = -2; dz <= 2; dz++)
            for (var dx = -2; dx <= 2; dx++)
            {
                if (seenSurfaces.ContainsKey((column.Item1 + dx, column.Item2 + dz))
                    || !Near(column.Item1 + dx, column.Item2 + dz))
                    continue;
                // Only the two voxels under the level get skin: a level of 3.2 gives 6, then 5.
                var top = (int)MathF.Floor((level - 1e-3f) / Voxel);
                for (var y = top; y >= top - 1; y--)
                {
                    var cell = (column.Item1 + dx, y, column.Item2 + dz);
                    if (Open(cell.Item1, cell.Item2, cell.Item3))
                        continue;
                    if (!water._skin.TryGetValue(cell, out var seen) || seen < level)
                        water._skin[cell] = level;
                }
            }
        }

        // Every solid voxel touching the water takes its level.
        foreach (var (cell, level) in water._levels.OrderBy(kv => kv.Key))
        {
            var (x, y, z) = cell;
            for (var dz = -1; dz <= 1; dz++)
            for (var dy = -1; dy <= 1; dy++)
            for (var dx = -1; dx <= 1; dx++)
            {
                var around = (x + dx, y + dy, z + dz);
                if (water._levels.ContainsKey(around) || Open(around.Item1, around.Item2, around.Item3))
                    continue;
                if (!water._skin.TryGetValue(around, out var seen) || seen < level)
                    water._skin[around] = level;
            }
        }

        // Every block a wet voxel is in, and the neighbour across a seam it lies on.
        foreach (var (x, y, z) in water._levels.Keys.Concat(water._skin.Keys))
        foreach (var bx in x % Cells == 0 ? new[] { Floor(x), Floor(x) - 1 } : new[] { Floor(x) })
        foreach (var by in y % Cells == 0 ? new[] { Floor(y), Floor(y) - 1 } : new[] { Floor(y), Floor(y + 1) })
        foreach (var bz in z % Cells == 0 ? new[] { Floor(z), Floor(z) - 1 } : new[] { Floor(z) })
            water._blocks.Add((bx, by, bz));

        return water;

        // Whether a sample lies in or on the edge of a cave column.
        bool Near(int x, int z) =>
            water._columns.Contains((Floor(x), Floor(z)))
            || water._columns.Contains((Floor(x - 1), Floor(z)))
            || water._columns.Contains((Floor(x), Floor(z - 1)))
            || water._columns.Contains((Floor(x - 1), Floor(z - 1)));

        float Height(int x, int z)
        {
            if (!heights.TryGetValue((x, z), out var height))
                heights[(x, z)] = height = terrain.HeightAt(x * Voxel, z * Voxel);
            return height;
        }

        // Whether a voxel is air: dug out, or above the terrain.
        bool Open(int x, int y, int z) =>
            (changes.TryGetValue((x, y, z), out var cut) ? cut : Math.Clamp(Height(x, z) - y * Voxel, -2f, 2f)) <= 0f;

        int Ground(int x, int z)
        {
            if (grounds.TryGetValue((x, z), out var y))
                return y;
            // Starts one unit above the terrain, rounded up, so solid changes just above it are
            // found. A height of 3.2 starts at 9. A column open all the way down gives lowest.
            y = (int)MathF.Ceiling((Height(x, z) + 1f) / Voxel);
            while (y > lowest && Open(x, y, z))
                y--;
            return grounds[(x, z)] = y;
        }
    }

    /// <summary>
    /// The one shared empty result, used when there are no caves.
    /// </summary>
    public static CaveWater None { get; } = new();

    /// <summary>
    /// Maps a sample to its chunk with floor, so -1 gives -1 and 32 gives 1.
    /// </summary>
    private static int Floor(int sample) => (int)MathF.Floor(sample / (float)Cells);
}
