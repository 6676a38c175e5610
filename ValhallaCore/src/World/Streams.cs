using System.Runtime.CompilerServices;

namespace Valhalla.Core.World;

/// <summary>
/// Streams that rise at springs on high ground and run downhill until they reach the sea, a lake, a pond or another stream, cutting through
/// low rises where they must. Every stream is traced once, lazily, smoothed into evenly spaced points, and indexed by cell so that lookups
/// only read the streams nearby.
/// </summary>
public sealed class Streams
{
    public const float Step = 2;
    const float TraceStep = 4;
    const float MaxCut = 0.8f;

    /// <summary>The longest a trace may run, and the shortest a stream from a spring may be.</summary>
    const float MaxLength = 1600, MinLength = 60;

    public const float MinLitres = 20, MaxLitres = 60;

    /// <summary>True on the thread <see cref="Build"/> is running on.</summary>
    [ThreadStatic] internal static bool Building;

    readonly TerrainGenerator _terrain;
    readonly bool _enabled;
    readonly Lazy<(List<Stream> Streams, Dictionary<(int X, int Z), List<(Stream Stream, int Leg)>> Index)> _world;

    readonly List<Spring> _springs = new();
    readonly Dictionary<Lake, Stream> _outlets = new();
    readonly Dictionary<Lake, Lake> _through = new();

    public Streams(TerrainGenerator terrain, bool enabled = true)
    {
        _terrain = terrain;
        _enabled = enabled;
        // Built at most once across threads. As with any factory-backed Lazy, a throw from Build
        // is rethrown on every later read.
        _world = new Lazy<(List<Stream>, Dictionary<(int, int), List<(Stream, int)>>)>(Build, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public IReadOnlyList<Stream> All => _world.Value.Streams;

    /// <summary>Every place a stream starts, with how much it adds, and what they run into.</summary>
    public IReadOnlyList<Spring> Springs
    {
        get { _ = _world.Value; return _springs; }
    }

    /// <summary>The stream a lake drains by, following the lakes it runs on into, at most sixteen deep.</summary>
    public Stream? Outlet(Lake lake)
    {
        _ = _world.Value;
        // Sixteen bounds the walk along lake-to-lake links, so a cycle among them cannot loop
        // forever.
        for (var step = 0; step < 16; step++)
        {
            if (_outlets.TryGetValue(lake, out var stream)) return stream;
            if (!_through.TryGetValue(lake, out var into)) return null;
            lake = into;
        }
        return null;
    }

    /// <summary>
    /// Legs are filed only under cells within their reach plus one, so beyond that distance nothing
    /// is found, and Nearest returns null.
    /// </summary>
    IReadOnlyList<(Stream Stream, int Leg)> Around(float x, float z) =>
        _world.Value.Index.TryGetValue(((int)MathF.Floor(x / Bucket), (int)MathF.Floor(z / Bucket)), out var legs) ? legs : new List<(Stream, int)>();

    /// <summary>The size of the cells the streams' legs are indexed by.</summary>
    const float Bucket = 16;

    public (StreamPoint Point, float Distance)? Nearest(float x, float z)
    {
        var hit = Locate(x, z);
        return hit is null ? null : (hit.Value.Point, hit.Value.Distance);
    }

    /// <summary>The nearest spot on any stream - which stream, between which of its points and where along, the blended form there, and the distance.</summary>
    public (Stream Stream, int Leg, float T, StreamPoint Point, float Distance)? Locate(float x, float z)
    {
        (Stream Stream, int Leg, float T, StreamPoint Point, float Distance)? best = null;
        foreach (var (stream, i) in Around(x, z))
        {
            var a = stream.Points[i];
            var b = stream.Points[i + 1];
            var dx = b.X - a.X;
            var dz = b.Z - a.Z;
            // Projection onto the leg is clamped to its ends. The 1e-6 keeps coinciding points
            // from dividing by zero.
            var t = Math.Clamp(((x - a.X) * dx + (z - a.Z) * dz) / (dx * dx + dz * dz + 1e-6f), 0, 1);
            var px = a.X + dx * t;
            var pz = a.Z + dz * t;
            var d = MathF.Sqrt((x - px) * (x - px) + (z - pz) * (z - pz));
            // On equal distances the first leg found is kept.
            if (best is not null && best.Value.Distance <= d) continue;
            best = (stream, i, t,
                new StreamPoint(px, pz, a.Bed + (b.Bed - a.Bed) * t, a.Surface + (b.Surface - a.Surface) * t,
                    a.Width + (b.Width - a.Width) * t, a.Reach + (b.Reach - a.Reach) * t, a.Fade + (b.Fade - a.Fade) * t), d);
        }
        return best;
    }

    /// <summary>The ground where a stream has dug a channel through it, nearest blending over the reach, down to the bed.</summary>
    public float Cut(float x, float z, float ground)
    {
        if (Nearest(x, z) is not var (point, distance)) return ground;
        var width = point.Width;
        if (distance >= point.Reach || point.Bed >= ground) return ground;
        // Full bed depth holds within 0.35 widths, and the channel blends back to ground at the
        // reach. With width 2 and reach 3.2, that is bed up to 0.7 and ground from 3.2.
        var blend = SmoothStep(width * 0.35f, point.Reach, distance);
        return MathF.Min(ground, point.Bed + (ground - point.Bed) * blend);
    }

    /// <summary>True within half the nearest stream's width of it, plus the margin.</summary>
    public bool InWater(float x, float z, float margin = 0)
    {
        var nearest = Nearest(x, z);
        return nearest is not null && nearest.Value.Distance < nearest.Value.Point.Width * 0.5f + margin;
    }

    /// <summary>Every stream with a point in the rectangle - each once, whichever legs of it qualify.</summary>
    public IEnumerable<(Stream Stream, int Leg)> In(float minX, float minZ, float maxX, float maxZ)
    {
        var seen = new HashSet<(int, int)>();
        for (var bz = (int)MathF.Floor(minZ / Bucket); bz <= (int)MathF.Floor(maxZ / Bucket); bz++)
        {
            for (var bx = (int)MathF.Floor(minX / Bucket); bx <= (int)MathF.Floor(maxX / Bucket); bx++)
            {
                if (!_world.Value.Index.TryGetValue((bx, bz), out var legs)) continue;
                foreach (var (stream, i) in legs)
                {
                    // A leg is filed under many cells, so this keeps each leg to one yield.
                    if (seen.Add((stream.Id, i))) yield return (stream, i);
                }
            }
        }
    }

    /// <summary>Finds every stream once, marking the thread while it does.</summary>
    (List<Stream> Streams, Dictionary<(int X, int Z), List<(Stream Stream, int Leg)>> Index) Build()
    {
        Building = true;
        try { return Find(); } finally { Building = false; }
    }

    (List<Stream> Streams, Dictionary<(int X, int Z), List<(Stream Stream, int Leg)>> Index) Find()
    {
        var streams = new List<Stream>();
        var links = new HashSet<Lake>();
        var index = new Dictionary<(int X, int Z), List<(Stream Stream, int Leg)>>();
        var wet = new Dictionary<(int X, int Z), int>();
        if (!_enabled) return (streams, index);
        var salt = _terrain.Seed + 8000;
        // Tiles of 256 cover the map centred on the origin. A size of 4096 gives 8, so 16 by 16
        // tiles.
        var tiles = (int)(_terrain.Map.Size / 2 / 256);
        for (var cz = -tiles; cz < tiles; cz++)
        {
            for (var cx = -tiles; cx < tiles; cx++)
            {
                var x0 = cx * 256f; var z0 = cz * 256f;
                if (TerrainNoise.Hash01(cx, cz, salt) >= _terrain.BiomeAt(x0 + 128f, z0 + 128f).Streams) continue;
                // The spring is the highest of ten places in the tile that are clear of sites and lakes.
                var bestH = float.MinValue; var hx = 0f; var hz = 0f;
                for (var i = 0; i < 10; i++)
                {
                    // Samples stay 32 in from the tile's edges for a hash in 0..1.
                    var x = x0 + 32 + TerrainNoise.Hash01(cx * 31 + i, cz, salt + 1) * 192;
                    var z = z0 + 32 + TerrainNoise.Hash01(cx, cz * 31 + i, salt + 2) * 192;
                    var raw = _terrain.BaseHeightAt(x, z);
                    if (raw <= bestH || raw >= 26 || _terrain.IsNearSite(x, z, 1.2f) || _terrain.Lakes.At(x, z) is not null) continue;
                    bestH = raw; hx = x; hz = z;
                }
                // bestH is still float.MinValue when no sample qualified, so this also skips empty
                // tiles.
                if (bestH < 5) continue;
                var queue = new Queue<(float X, float Z, float Run, Lake? From)>();
                queue.Enqueue((hx, hz, 0, null));
                var spring = MinLitres + 40 * TerrainNoise.Hash01(cx, cz, salt + 3);
                while (queue.Count > 0)
                {
                    var (sx, sz, run, from) = queue.Dequeue();
                    // Id is the count so far, and Index appends at once, so a stream's Id is its
                    // place in All.
                    if (Trace(streams.Count, sx, sz, run, from, wet) is not var (stream, into, outlet)) continue;
                    // A lake it runs into flows on from its outlet, traced once per lake.
                    if (into is { Outlet: { } feed } && links.Add(into))
                        queue.Enqueue((feed.X, feed.Z, run + (stream?.Points.Count ?? 0) * Step, into));
                    // What it began from, and what it ended by running into.
                    if (from is null) { if (stream is not null || into is not null) _springs.Add(new Spring(hx, hz, spring, stream, stream is null ? into : null)); }
                    else if (stream is not null) _outlets.TryAdd(from, stream);
                    else if (into is not null && into != from) _through.TryAdd(from, into);
                    if (stream is null) continue;
                    stream.Run = run; stream.From = from; stream.Into = into; stream.Joins = outlet;
                    Index(stream, streams, index, wet);
                }
            }
        }
        return (streams, index);
    }

    /// <summary>The ground under a trace cell, softened over its neighbours, and raised high wherever a site or a house stands.</summary>
    float Ground(int x, int z)
    {
        var bx = x * TraceStep; var bz = z * TraceStep;
        const float Spread = 2.4f;
        // The centre counts twice and the four neighbours once each, so the sum is divided by 6.
        var raw = (_terrain.BaseHeightAt(bx, bz) * 2 + _terrain.BaseHeightAt(bx + Spread, bz) + _terrain.BaseHeightAt(bx - Spread, bz)
            + _terrain.BaseHeightAt(bx, bz + Spread) + _terrain.BaseHeightAt(bx, bz - Spread)) / 6;
        // The extra 40 is far beyond MaxCut, so walks never step onto or cut through sites and
        // houses.
        return raw + (_terrain.IsNearSite(bx, bz, 1.1f) || _terrain.IsUnderHouse(bx, bz) ? 40 : 0);
    }

    /// <param name="from">The lake it begins in - its shore cells count as visited, or the walk turns round at once.</param>
    (Stream? Stream, Lake? Lake, int Wet)? Trace(int id, float startX, float startZ, float run, Lake? from, Dictionary<(int X, int Z), int> wet)
    {
        Lake? into = null;
        var joins = -1;
        var (cx, cz) = ((int)MathF.Round(startX / TraceStep), (int)MathF.Round(startZ / TraceStep));
        var cells = new List<(int X, int Z)> { (cx, cz) };
        var seen = new HashSet<(int, int)> { (cx, cz) };
        string ends = "ground";

        // The lake it is coming out of, and a cell round it, count as visited so the walk does not turn back into it.
        if (from is not null)
        {
            foreach (var (bx, bz) in from.Cells)
            {
                // Lake cells are taken as two units apart.
                var (lx, lz) = ((int)MathF.Round(bx * 2f / TraceStep), (int)MathF.Round(bz * 2f / TraceStep));
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++) seen.Add((lx + dx, lz + dz));
                }
            }
        }
        seen.Remove((cx, cz)); seen.Add((cx, cz));

        float bottom;
        while (cells.Count * TraceStep < MaxLength)
        {
            var (x, z) = cells[^1];
            bottom = Ground(x, z);
            if (bottom < 0.3f) { ends = "sea"; break; }
            // The start cell is never taken as a lake, so a walk from a lake's outlet is not ended
            // by that lake.
            if (cells.Count > 1 && _terrain.Lakes.At(x * TraceStep, z * TraceStep) is { } at) { ends = "lake"; into = at; break; }
            // Within the first three cells a wet cell never ends the walk, so a walk starting on
            // or beside another stream still makes some run of its own.
            if (cells.Count > 3 && wet.TryGetValue((x, z), out var joined)) { ends = "stream"; joins = joined; break; }

            // The steepest way down to a cell not yet visited.
            (int X, int Z)? step = null;
            // A drop of 0.01 or less per unit doesn't count, so near-flat ground falls through to
            // the search for a way out. Diagonal drops are divided by their length to compare
            // fairly.
            var best = 0.01f;
            foreach (var (dx, dz) in Eight)
            {
                var cell = (X: x + dx, Z: z + dz);
                if (seen.Contains(cell)) continue;
                var drop = (bottom - Ground(cell.X, cell.Z)) / (dx != 0 && dz != 0 ? 1.414f : 1);
                if (drop <= best) continue;
                best = drop; step = cell;
            }
            if (step is { } stepped) { cells.Add(stepped); seen.Add(stepped); continue; }

            if (WayOut(x, z, bottom, seen) is { } detour)
            {
                foreach (var cell in detour) { cells.Add(cell); seen.Add(cell); }
                continue;
            }
            if (_terrain.Lakes.Pond(x * TraceStep, z * TraceStep) is { } pond) { ends = "pond"; into = pond; break; }
            // Nothing lower at all - so cross straight over to where the lakes say the water goes on, or end here.
            if (_terrain.Lakes.WayOver(x * TraceStep, z * TraceStep) is { } over)
            {
                var (ox, oz) = ((int)MathF.Round(over.X / TraceStep), (int)MathF.Round(over.Z / TraceStep));
                var steps = Math.Max(Math.Abs(ox - x), Math.Abs(oz - z));
                // The straight crossing must keep clear of sites and houses.
                var clear = Enumerable.Range(1, Math.Max(steps, 1)).All(k =>
                {
                    var (bx, bz) = ((x + (ox - x) * k / (float)steps) * TraceStep, (z + (oz - z) * k / (float)steps) * TraceStep);
                    return !_terrain.IsNearSite(bx, bz, 1.1f) && !_terrain.IsUnderHouse(bx, bz);
                });
                // A crossing is at most 20 cells (80 units), must end on an unvisited cell, and
                // may not pass sites or houses.
                if (steps is > 0 and <= 20 && clear && !seen.Contains((ox, oz)))
                {
                    for (var k = 1; k <= steps; k++)
                    {
                        var cell = ((int)MathF.Round(x + (ox - x) * k / (float)steps), (int)MathF.Round(z + (oz - z) * k / (float)steps));
                        if (seen.Add(cell)) cells.Add(cell);
                    }
                    continue;
                }
            }
            break;
        }
        // A stream from a spring must be at least 60 long (15 cells). One carried on from upstream
        // needs only 6.
        var longEnough = cells.Count * TraceStep >= (run > 0 ? 6 : MinLength);
        // The level of the water it ends in, if any.
        var level = ends == "sea" ? 0 : (float?)into?.Level;
        // The lake and joined stream are returned even when the trace is too short to keep, so
        // lakes still get linked.
        return (longEnough ? Shape(id, cells, ends, run, level) : null, into, joins);
    }

    /// <summary>The lowest way up and over from a hollow to ground lower than the highest point passed, within a cut's depth and fifteen
    /// cells; null if there is none, or if it would cross cells the walk has already visited.</summary>
    List<(int X, int Z)>? WayOut(int sx, int sz, float bottom, HashSet<(int, int)> visited)
    {
        // Cells by the height they were measured at, lowest first.
        var rise = new SortedSet<(float Height, int X, int Z)>();
        var reached = new Dictionary<(int X, int Z), (int X, int Z)>();
        rise.Add((bottom, sx, sz));
        reached[(sx, sz)] = (sx, sz);
        var summit = bottom;
        while (rise.Count > 0)
        {
            // A lowest-first flood out of the hollow. The summit is the highest ground crossed so
            // far. Ties are broken by X and then Z, so the same world always gives the same way
            // out.
            var lowest = rise.Min; rise.Remove(lowest);
            summit = MathF.Max(summit, lowest.Height);
            // If crossing would mean cutting more than MaxCut above the hollow's floor, there is
            // no way out and the walk tries ponds and crossings instead.
            if (summit - bottom > MaxCut) return null;
            // Success is the first cell more than 0.05 below the summit, or one 15 cells (60
            // units) off along either axis.
            if (lowest.Height < summit - 0.05f || Math.Abs(lowest.X - sx) == 15 || Math.Abs(lowest.Z - sz) == 15)
            {
                var path = new List<(int X, int Z)>();
                var at = (lowest.X, lowest.Z);
                while (at != (sx, sz)) { path.Add(at); at = reached[at]; }
                path.Reverse();
                // None of the way out may run over cells the walk has already visited.
                return path.Count > 0 && path.All(p => !visited.Contains(p)) ? path : null;
            }
            foreach (var (dx, dz) in Eight)
            {
                var next = (lowest.X + dx, lowest.Z + dz);
                if (reached.ContainsKey(next) || visited.Contains(next)) continue;
                reached[next] = (lowest.X, lowest.Z);
                rise.Add((Ground(next.Item1, next.Item2), next.Item1, next.Item2));
            }
        }
        return null;
    }

    Stream Shape(int id, List<(int X, int Z)> cells, string ends, float run0, float? mouth)
    {
        var pts = cells.Select(c => (X: c.X * TraceStep, Z: c.Z * TraceStep)).ToList();
        // Each pass cuts every corner at a quarter and three quarters and keeps both ends, so n
        // points become 2n. After three passes, 15 cells become 120 points.
        for (var pass = 0; pass < 3; pass++)
        {
            var smooth = new List<(float X, float Z)> { pts[0] };
            for (var i = 0; i < pts.Count - 1; i++)
            {
                var a = pts[i]; var b = pts[i + 1];
                smooth.Add((a.X * 0.75f + b.X * 0.25f, a.Z * 0.75f + b.Z * 0.25f));
                smooth.Add((a.X * 0.25f + b.X * 0.75f, a.Z * 0.25f + b.Z * 0.75f));
            }
            smooth.Add(pts[^1]); pts = smooth;
        }
        var walk = new List<(float X, float Z)> { pts[0] };
        var carry = 0f;
        for (var i = 0; i < pts.Count - 1; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            var d = MathF.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Z - a.Z) * (b.Z - a.Z));
            // Carry is the distance left over past the last emitted point, always from 0 up to
            // Step, so spacing stays even across segments. Because s starts above zero, a
            // zero-length segment emits nothing and never divides by zero.
            var s = Step - carry;
            for (; s <= d; s += Step) walk.Add((a.X + (b.X - a.X) * s / d, a.Z + (b.Z - a.Z) * s / d));
            carry = d - (s - Step);
        }
        var points = new List<StreamPoint>(walk.Count);
        float bed = float.MaxValue;
        for (var i = 0; i < walk.Count; i++)
        {
            // Size grows with the distance run from the spring, including upstream streams, up to
            // 800. At run 200, t is 0.25, width is 1.85 and depth is 0.475.
            var t = MathF.Min((run0 + i * Step) / 800, 1);
            var width = 0.9f + 1.9f * MathF.Sqrt(t);
            var depth = 0.35f + 0.5f * t;
            var w = walk[i];
            var raw = _terrain.BaseHeightAt(w.X, w.Z);
            // The bed never rises: each point sits at least 0.004 below the one before, even where
            // the ground climbs, so water along the bed always runs downhill and a low rise gets
            // cut through.
            bed = MathF.Min(bed - 0.004f, raw - depth);
            var level = 0.12f + 0.13f * t;
            // Banks reach at least 1.6 widths, and farther where the bed is cut deep below the
            // ground.
            var reach = MathF.Max(width * 1.6f, width * 0.35f + (raw - bed) * 2.2f);
            points.Add(new StreamPoint(w.X, w.Z, bed, bed + level, width, reach, 1));
        }
        // Into still water: the last points ease down to the surface it meets.
        if (mouth is { } surface && points.Count > 1)
        {
            var fold = Math.Min(6, points.Count);
            for (var k = 1; k <= fold; k++)
            {
                // This touches the last fold points. Fade falls to 0 at the final point over its
                // last four, and the squared blend brings the surface to the still water only near
                // the end.
                var i = points.Count - fold - 1 + k;
                var p = points[i];
                var blend = (float)k / fold;
                var fade = Math.Clamp((points.Count - 1 - i) / 4f, 0, 1);
                points[i] = p with { Surface = p.Surface + (surface - p.Surface) * blend * blend, Bed = MathF.Min(p.Bed, surface - 0.2f * blend - 0.01f * k), Fade = fade };
            }
        }
        // Where it runs out on dry ground, it narrows and sinks into it.
        if (ends == "ground")
        {
            for (var i = 0; i < Math.Min(6, points.Count); i++)
            {
                var idx = points.Count - 1 - i;
                var p = points[idx]; var f = i / 6f;
                // At the last point f is 0, so the surface sits 0.05 under the bed and no water
                // shows; width narrows to 0.4 there.
                points[idx] = p with { Surface = p.Bed + (p.Surface - p.Bed) * f - 0.05f * (1 - f), Width = p.Width * (0.4f + 0.6f * f) };
            }
        }
        return new Stream(id, points, ends);
    }

    static readonly (int X, int Z)[] Eight = { (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1) };

    /// <summary>Adds a stream, and files each of its legs under every cell its reach touches, so finding one reads nothing else in the world.</summary>
    static void Index(Stream stream, List<Stream> streams, Dictionary<(int X, int Z), List<(Stream Stream, int Leg)>> index, Dictionary<(int X, int Z), int> wet)
    {
        streams.Add(stream);
        for (var leg = 0; leg < stream.Points.Count - 1; leg++)
        {
            var a = stream.Points[leg]; var b = stream.Points[leg + 1];
            // One unit beyond the reach is added, so a query near the edge of the reach still
            // finds this leg.
            var reach = MathF.Max(a.Reach, b.Reach) + 1;
            for (var bz = (int)MathF.Floor((MathF.Min(a.Z, b.Z) - reach) / Bucket); bz <= (int)MathF.Floor((MathF.Max(a.Z, b.Z) + reach) / Bucket); bz++)
            {
                for (var bx = (int)MathF.Floor((MathF.Min(a.X, b.X) - reach) / Bucket); bx <= (int)MathF.Floor((MathF.Max(a.X, b.X) + reach) / Bucket); bx++)
                {
                    if (!index.TryGetValue((bx, bz), out var legs)) index[(bx, bz)] = legs = new List<(Stream, int)>();
                    legs.Add((stream, leg));
                }
            }
        }
        // The trace cells it runs through, so later walks that reach them join it.
        foreach (var p in stream.Points) wet.TryAdd(((int)MathF.Round(p.X / TraceStep), (int)MathF.Round(p.Z / TraceStep)), stream.Id);
    }

    static float SmoothStep(float edge0, float edge1, float x)
    {
        var t = Math.Clamp((x - edge0) / (edge1 - edge0), 0, 1);
        return t * t * (3 - 2 * t);
    }
}
