namespace Valhalla.Core.World;

using System.Collections.Concurrent;

/// <summary>
/// A body of water: level, outlet and the cells it covers, with the bounds of
/// those cells for quick rejection.
/// </summary>
public sealed class Lake
{
    public Lake(float level, float sinkX, float sinkZ,
        HashSet<(int X, int Z)> cells, (float X, float Z)? outlet = null)
    {
        Outlet = outlet;
        Level = level;
        SinkX = sinkX;
        SinkZ = sinkZ;
        Cells = cells;
        // Cell indices count two-metre steps, so doubling them gives metres. Min throws on an
        // empty set, so a lake needs at least one cell.
        MinX = cells.Min(c => c.X) * 2f;
        MaxX = cells.Max(c => c.X) * 2f;
        MinZ = cells.Min(c => c.Z) * 2f;
        MaxZ = cells.Max(c => c.Z) * 2f;
    }

    public (float X, float Z)? Outlet { get; }
    public float Level { get; }
    public float SinkX { get; }
    public float SinkZ { get; }
    public IReadOnlyCollection<(int X, int Z)> Cells { get; }

    public float MinX { get; }
    public float MinZ { get; }
    public float MaxX { get; }
    public float MaxZ { get; }

    /// <summary>True if any corner of the cell holding X, Z is covered by the
    /// water, with two metres of slack on the bounds.</summary>
    public bool Touches(float x, float z)
    {
        if (x < MinX - 2f || x > MaxX + 2f || z < MinZ - 2f || z > MaxZ + 2f) return false;
        // Cells always holds the set passed to the constructor, so this cast succeeds and lookups
        // stay hashed.
        var s = (HashSet<(int X, int Z)>)Cells;
        // Floor picks the grid point at or below the point, and checking it with its three upper
        // neighbours catches water at any corner. For example, x = 5.3 tests columns 2 and 3,
        // which are 4 m and 6 m.
        var cx = (int)MathF.Floor(x / Lakes.Step);
        var cz = (int)MathF.Floor(z / Lakes.Step);
        return s.Contains((cx, cz)) || s.Contains((cx + 1, cz))
            || s.Contains((cx, cz + 1)) || s.Contains((cx + 1, cz + 1));
    }

    /// <summary>Inside the body: within one cell of its bounds, and the nearest
    /// cell is covered.</summary>
    public bool Covers(float x, float z) =>
        x >= MinX - Lakes.Step && x <= MaxX + Lakes.Step && z >= MinZ - Lakes.Step && z <= MaxZ + Lakes.Step
        && ((HashSet<(int X, int Z)>)Cells).Contains(((int)MathF.Round(x / Lakes.Step), (int)MathF.Round(z / Lakes.Step)));
}

/// <summary>
/// Still water collecting in the world's own depressions. A <see cref="Region"/>
/// metre block is wet when its seed says so and something inside it sits low
/// enough; the basin is then flooded out from its lowest point until the water
/// would spill, and kept if it is at least <see cref="MinDepth"/> deep.
/// <para>
/// Everything here is a pure function of position and the world seed, with
/// <see cref="Streams"/> as the only input from the rest of the world: regions
/// are decided from terrain alone, and a basin that runs under a path or a
/// graded site simply misses its lake. That keeps <see cref="At"/> and
/// <see cref="Near"/> safe to call from several threads.
/// </para>
/// </summary>
public sealed class Lakes
{
    /// <summary>Metres between decisions on the grid.</summary>
    public const float Region = 256f;
    /// <summary>
    /// Grid spacing in metres. Lake multiplies its bounds by 2f directly, so the two agree only
    /// while this stays 2.
    /// </summary>
    public const float Step = 2f;
    /// <summary>How far a neighbour's basin may spill into this one.</summary>
    public const float Reach = 72f;

    /// <summary>The outlet holds the level at least this far below the rim, so a
    /// low point on the ridge can stop the flood without ever being under it.</summary>
    const float Freeboard = 0.15f;
    /// <summary>Water thinner than this is a puddle.</summary>
    const float MinDepth = 0.8f;
    /// <summary>The deepest the water may stand over its lowest point.</summary>
    const float MaxDepth = 5f;
    /// <summary>
    /// At two-metre steps, 100 cells is roughly 400 square metres of water.
    /// </summary>
    const int MinCells = 100;

    readonly TerrainGenerator _terrain;
    /// <summary>
    /// Dry regions are cached as null too, so they are never filled again. Under contention
    /// GetOrAdd may run Make twice for one key but keeps only one result.
    /// </summary>
    readonly ConcurrentDictionary<(int, int), Lake?> _regions = new();

    /// <summary>Small water from <see cref="Pond"/>, kept apart from the region
    /// basins and only touched under <see cref="_pondLock"/>.</summary>
    readonly List<Lake> _ponds = new();
    readonly object _pondLock = new();

    public Lakes(TerrainGenerator terrain) => _terrain = terrain;

    public Lake? Of(int regionX, int regionZ) =>
        _regions.GetOrAdd((regionX, regionZ), r => Make(r.Item1, r.Item2));

    /// <summary>Every pond and region lake whose bounds reach the given
    /// rectangle.</summary>
    public IEnumerable<Lake> Near(float minX, float minZ, float maxX, float maxZ)
    {
        // Streams.All is what decides the seeps in the first place, so it has
        // to have run before _ponds is read.
        if (!Streams.Building) _ = _terrain.Streams.All;
        Lake[] ponds;
        // Copied under the lock so the yields below run without holding it. A pond added after
        // this point is missed by this enumeration.
        lock (_pondLock) ponds = _ponds.ToArray();
        foreach (var p in ponds)
            if (p.MaxX >= minX - Step && p.MinX <= maxX + Step
                && p.MaxZ >= minZ - Step && p.MinZ <= maxZ + Step) yield return p;
        // Fill's window reaches 36 steps of 2 m, which is 72 m, from its sink, so blocks are
        // scanned Reach beyond the rectangle. A query at x = 10 covers rx -1 to 0.
        for (int rz = (int)MathF.Floor((minZ - Reach) / Region);
            rz <= (int)MathF.Floor((maxZ + Reach) / Region); rz++)
        for (int rx = (int)MathF.Floor((minX - Reach) / Region);
            rx <= (int)MathF.Floor((maxX + Reach) / Region); rx++)
        {
            // Creates and caches the region on first use, so a query can trigger fills.
            var lake = Of(rx, rz);
            if (lake == null) continue;
            if (lake.MaxX >= minX - Step && lake.MinX <= maxX + Step
                && lake.MaxZ >= minZ - Step && lake.MinZ <= maxZ + Step) yield return lake;
        }
    }

    public Lake? At(float x, float z)
    {
        // Near yields ponds first, so a pond wins over a region lake at the same spot.
        foreach (var lake in Near(x, z, x, z)) if (lake.Covers(x, z)) return lake;
        return null;
    }

    /// <summary>The deepest spot of the land in one block, flooded out from
    /// there, or null when the block is dry, the spot is too low or too high,
    /// or the fill finds no lake.</summary>
    Lake Make(int rx, int rz)
    {
        // Offset so this hash differs from any keyed on the bare seed.
        var seed = _terrain.Seed + 7000u;
        float ox = rx * Region, oz = rz * Region;
        // The biome at the block centre sets how often its hash lets the block be wet.
        if (TerrainNoise.Hash01(rx, rz, seed) >= _terrain.BiomeAt(ox + Region / 2, oz + Region / 2).Lakes)
            return null;

        float deep = float.MaxValue;
        float deepX = 0f, deepZ = 0f;
        // A 4 m sample grid inset 24 m from each side, 53 by 53 points, keeps the sink well inside
        // the block.
        for (float z = oz + 24f; z <= oz + Region - 24f; z += Step * 2f)
        for (float x = ox + 24f; x <= ox + Region - 24f; x += Step * 2f)
        {
            var h = _terrain.BaseHeightAt(x, z);
            // On equal heights the first sample found is kept: lowest z, then lowest x.
            if (h >= deep) continue;
            deep = h;
            (deepX, deepZ) = (x, z);
        }
        if (deep < MinDepth || deep > 25f) return null;
        return Fill(deepX, deepZ, MinDepth, MinCells);
    }

    /// <summary>
    /// A small pond filled out from a given point, registered so
    /// <see cref="Near"/> and <see cref="At"/> find it.
    /// </summary>
    internal Lake? Pond(float x, float z)
    {
        // Much looser than a region lake: a quarter metre deep and six cells, about 24 square
        // metres.
        var lake = Fill(x, z, 0.25f, 6);
        if (lake == null) return null;
        // Each successful call adds a pond, and nothing here checks for one already at that spot.
        lock (_pondLock) _ponds.Add(lake);
        return lake;
    }

    /// <summary>The spot where the fill over a point would pour out, or null
    /// when there is none.</summary>
    internal (float X, float Z)? WayOver(float x, float z) =>
        Fill(x, z, 0f, 1)?.Outlet;

    /// <summary>
    /// Flood outward from a low point until the water finds the place it would
    /// pour out, hold the level just under that, and keep the cells below it.
    /// Null when the water would be shallower than <paramref name="minDepth"/>,
    /// covers fewer than <paramref name="minCells"/> cells, or touches a path,
    /// a site or a house.
    /// </summary>
    Lake Fill(float sinkX, float sinkZ, float minDepth, int minCells)
    {
        var floor = _terrain.BaseHeightAt(sinkX, sinkZ);
        int sx = (int)MathF.Round(sinkX / Step), sz = (int)MathF.Round(sinkZ / Step);
        // 73 by 73 grid points, 144 m across, centred on the sink's grid point.
        int n = 36, side = 2 * n + 1;
        var heights = new float[side * side];
        // NaN marks a height not yet sampled, and H fills it on first use.
        for (int i = 0; i < heights.Length; i++) heights[i] = float.NaN;

        float H(int ix, int iz)
        {
            int k = (iz + n) * side + ix + n;
            return float.IsNaN(heights[k]) ? heights[k] = _terrain.BaseHeightAt((sx + ix) * Step, (sz + iz) * Step) : heights[k];
        }

        // The key makes each entry unique, so points of equal height all stay in the set and pop
        // in index order.
        var frontier = new SortedSet<(float H, int Key)>();
        var seen = new HashSet<int>();
        void Enter(int ix, int iz)
        {
            int k = (iz + n) * side + ix + n;
            if (seen.Add(k)) frontier.Add((H(ix, iz), k));
        }

        Enter(0, 0);
        float water = float.MinValue, rimLevel = float.NaN;
        var outlet = (X: 0, Z: 0);
        while (frontier.Count > 0)
        {
            var (h, k) = frontier.Min;
            frontier.Remove((h, k));
            int ix = k % side - n, iz = k / side - n;
            // The highest height popped so far is the level the water must reach to get this far.
            water = MathF.Max(water, h);
            // Checked before neighbours are entered, so the edge row is never expanded and indices
            // never leave the array. Ground under 0.3 also ends the flood.
            if (Math.Abs(ix) == n || Math.Abs(iz) == n || h < 0.3f) { rimLevel = water; outlet = (ix, iz); break; }
            // A point more than 0.25 m below the water means the flood has crossed a rim and is
            // running downhill. The 5 cm guard keeps this from firing while still at the sink.
            if (h < water - Freeboard - 0.1f && water > floor + 0.05f)
            { rimLevel = water; outlet = (ix, iz); break; }
            Enter(ix + 1, iz); Enter(ix - 1, iz); Enter(ix, iz + 1); Enter(ix, iz - 1);
        }
        if (float.IsNaN(rimLevel)) return null;

        // Rim 12.0 over floor 10.0 gives level 11.85. Rim 20 gives 15, the five-metre cap.
        float level = MathF.Min(rimLevel - Freeboard, floor + MaxDepth);
        if (level - floor < minDepth) return null;

        var cells = new HashSet<(int, int)>();
        var open = new Queue<(int, int)>();
        cells.Add((sx, sz)); open.Enqueue((0, 0));
        while (open.Count > 0)
        {
            var (ix, iz) = open.Dequeue();
            foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int mx = ix + dx, mz = iz + dz;
                // Bounds are tested before H so it never reads outside the array, and the edge row
                // stays dry.
                if (Math.Abs(mx) >= n || Math.Abs(mz) >= n || H(mx, mz) >= level || !cells.Add((sx + mx, sz + mz))) continue;
                open.Enqueue((mx, mz));
            }
        }
        if (cells.Count < minCells) return null;

        // A basin that touches a path or a footprint is one the streams or the
        // graded shelf have claimed already, and giving it a surface too would
        // leave two different levels drawn on the same column.
        foreach (var (cx, cz) in cells)
        {
            var x = cx * Step; var z = cz * Step;
            if (_terrain.IsOnPath(x, z) || _terrain.IsNearSite(x, z, 1.1f)
                || _terrain.IsUnderHouse(x, z)) return null;
        }
        // The outlet is kept only when the rim set the level, not the depth cap, so WayOver gets
        // null in that case. The 0.001 absorbs float rounding.
        return new Lake(level, sx * Step, sz * Step, cells,
            level >= rimLevel - Freeboard - 0.001f
                ? ((sx + outlet.X) * Step, (sz + outlet.Z) * Step) : null);
    }
}
