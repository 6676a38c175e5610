/*
 * Routes water from sources (stream springs, or arbitrary supplies) over the terrain: it follows
 * stream segments, turns aside wherever dug ground lies below a stream's surface or raised ground
 * blocks its bed, drains lakes through dug outlets, and ends each supply at the sea, a lake, a
 * drain, a pond or bare ground. Compute is the entry point; it builds a Solver that first scans
 * the ground for breaches, blocks and lake outlets, then sends each supply, then lays the
 * resulting water into cells. The Solver writes straight into the map's private collections:
 * per-segment litres, overlaid cells, diversions, mouths and lowered lake levels. All cell lookups
 * go through one memoised Look, so every decision sees the ground as it stood before any water was
 * laid. The public queries At, InBed, Litres and LakeLevel read those results afterwards.
 */
namespace Valhalla.Core.World;

/// <summary>Where the water goes once dug: breaches and blocks, diversions and pools.</summary>
public sealed class FlowMap
{
    /// <summary>Longest diversion, cells.</summary>
    public const int MaxLength = 1600;

    /// <summary>Most cells a standing pond covers.</summary>
    public const int MaxPond = 4000;

    /// <summary>Furthest an outlet dug from a lake may lower it.</summary>
    public const float MaxLakeFall = 1.5f;

    /// <summary>
    /// Null only for the Empty map; At and InBed then return null without touching any stream.
    /// </summary>
    readonly TerrainGenerator? terrain;
    /// <summary>
    /// Keyed by cell coordinates rounded at a spacing of one world unit. Filled by Wet and Widen,
    /// and read before the stream bed in At.
    /// </summary>
    readonly Dictionary<(int X, int Z), Flow> cells = [];
    /// <summary>
    /// Per stream id, one litres total per segment, so the length is the point count minus one
    /// (zero for a one-point stream). Send adds each supply's litres to the segments it runs along.
    /// </summary>
    readonly Dictionary<int, float[]> segments = [];
    readonly List<Diversion> diversions = [];
    readonly List<Mouth> mouths = [];
    /// <summary>
    /// Holds only lakes given an outlet by FindLakeOutlets; any other lake reports its own Level.
    /// </summary>
    readonly Dictionary<Lake, float> lakeLevels = [];

    /// <summary>
    /// Private, so maps come only from Compute or Empty.
    /// </summary>
    FlowMap(TerrainGenerator? terrain) => this.terrain = terrain;

    /// <summary>The level a lake stands at, lowered if an outlet was dug from it.</summary>
    public float LakeLevel(Lake lake) =>
        lakeLevels.TryGetValue(lake, out var level) ? level : lake.Level;

    /// <summary>Every lake an outlet has lowered.</summary>
    public IReadOnlyCollection<Lake> Lowered => lakeLevels.Keys;

    /// <summary>The cells of a region a dam could sit in, each with the level it holds.</summary>
    public static IEnumerable<((int X, int Z), float Level)> Dammed(
        TerrainGenerator terrain, float minX, float minY, float minZ,
        float maxX, float maxY, float maxZ)
    {
        // A spacing of one makes cell indices equal world coordinates rounded to whole units.
        var spacing = 1f;
        for (var z = (int)MathF.Round(minZ / spacing);
             z <= (int)MathF.Round(maxZ / spacing);
             z++)
        {
            for (var x = (int)MathF.Round(minX / spacing);
                 x <= (int)MathF.Round(maxX / spacing);
                 x++)
            {
                // A cell counts when the region's bottom is at most 0.25 above the ground and its
                // top is above it. With ground 10, minY 10.2 and maxY 12, the cell is kept at
                // level 12; with minY 10.3 it is skipped.
                if (minY <= terrain.HeightAt(x * spacing, z * spacing) + 0.25f &&
                    maxY > terrain.HeightAt(x * spacing, z * spacing))
                    yield return ((x, z), maxY);
            }
        }
    }

    /// <summary>What sits above or in each overlaid cell.</summary>
    public IReadOnlyDictionary<(int X, int Z), Flow> Cells => cells;

    /// <summary>Every diversion that carries water.</summary>
    public IReadOnlyList<Diversion> Diversions => diversions;

    /// <summary>Every place the diverted water leaves the map.</summary>
    public IReadOnlyList<Mouth> Mouths => mouths;

    /// <summary>How many litres per second a stream segment carries.</summary>
    public float Litres(int stream, int segment) =>
        segments.TryGetValue(stream, out var per) && segment >= 0 && segment < per.Length
            ? per[segment]
            : 0f;

    /// <summary>How wide a channel carrying this stream is, metres.</summary>
    public static float Width(float litres) =>
        0.9f + 1.9f * MathF.Sqrt(Math.Clamp(litres / 200f, 0f, 1f));

    /// <summary>How deep water lies in a channel carrying this stream, metres.</summary>
    public static float Depth(float litres) =>
        0.12f + 0.13f * Math.Clamp(litres / 200f, 0f, 1f);

    /// <summary>The water above a position, dug or standing, or none.</summary>
    public Flow? At(float x, float z)
    {
        // A map made without terrain has nothing to look up.
        if (terrain is null) return null;
        var spacing = 1f;
        // Water laid in a cell by a diversion, pool or spread takes precedence over the stream bed
        // at the same place.
        if (cells.TryGetValue((
                (int)MathF.Round(x / spacing),
                (int)MathF.Round(z / spacing)),
            out var flow)) return flow;
        // Falls back to the plain stream bed when no cell was overlaid.
        return InBed(x, z);
    }

    /// <summary>The water in a stream's own bed at a position, or none.</summary>
    public Flow? InBed(float x, float z)
    {
        if (terrain is null) return null;
        // Locate gives the nearest stream leg, the fraction t along it, the interpolated point and
        // the distance to it.
        if (terrain.Streams.Locate(x, z) is not { } located) return null;
        var (stream, index, t, point, distance) = located;
        // Only the inner 90% of the channel width counts as wet, the same test used when
        // classifying cells and placing sinks.
        if (distance > point.Width * 0.9f) return null;
        var litres = Litres(stream.Id, index);
        var bed = terrain.OpenHeightAt(x, z);
        // A segment that no supply reached, or ground raised to or above the water surface, yields
        // no water.
        if (litres <= 0f || bed >= point.Surface) return null;
        var here = stream.Points[index];
        var next = stream.Points[index + 1];
        var dx = next.X - here.X;
        var dz = next.Z - here.Z;
        // The tiny addend keeps the division finite when two consecutive points coincide.
        var length = MathF.Sqrt(dx * dx + dz * dz) + 0.000001f;
        // Steps grows two per point along the stream from its Run value: with Run 10, leg 3 and t
        // 0.5 it is 10 + 3.5 * 2 = 17.
        return new Flow(point.Surface, point.Surface - bed, litres, dx / length, dz / length,
            (int)(stream.Run + (index + t) * 2f));
    }

    /// <summary>Every spring of the world as a water source.</summary>
    public static IReadOnlyList<WaterSource> Springs(TerrainGenerator terrain) =>
        terrain.Streams.Springs.Select(Source).ToList();

    /// <summary>
    /// A spring that feeds a stream starts at the stream's first point at that point's surface. A
    /// spring without a stream starts at its own position at the level of the lake it feeds, or at
    /// 0 when there is none.
    /// </summary>
    static WaterSource Source(Spring spring)
    {
        var stream = spring.Stream;
        return stream is not null
            ? new WaterSource(stream.Points[0].X, stream.Points[0].Z, spring.Litres,
                stream.Points[0].Surface)
            : new WaterSource(spring.X, spring.Z, spring.Litres, spring.Into?.Level ?? 0f);
    }

    /// <summary>Carries every source down to the sea, a lake, a drain or the ground.</summary>
    public static FlowMap Compute(TerrainGenerator terrain,
        IReadOnlyList<WaterSource>? sources = null,
        IReadOnlyList<WaterSink>? sinks = null,
        IReadOnlyDictionary<(int X, int Z), float>? dams = null)
    {
        // Without explicit sources, supplies default to the springs, so a world with no streams
        // has nothing to route and gets an empty map that still keeps its terrain.
        if (sources is null && terrain.Streams.All.Count == 0) return new FlowMap(terrain);
        var map = new FlowMap(terrain);
        // The solver writes straight into the new map; missing sinks become an empty list.
        new Solver(terrain, map, sinks ?? Array.Empty<WaterSink>(), dams)
            .Run(sources ?? Springs(terrain));
        return map;
    }

    /// <summary>
    /// The four edge neighbours. Every walk, fill and spread in this class moves only along these.
    /// </summary>
    static readonly (int X, int Z)[] Around = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>A map with no water.</summary>
    public static FlowMap Empty { get; } = new(null);

    /// <summary>What stands in a cell before anything is diverted.</summary>
    readonly record struct Spot(
        Kind Kind, float Height, float Surface, Stream? Stream, int Index, float T, Lake? Lake,
        bool Blocks = false);

    /// <summary>A dug cell beside a stream that lies below the stream's surface.</summary>
    sealed record Breach((int X, int Z) Cell, Stream Stream, float Station, float Level)
    {
        /// <summary>Index of the stream point the breach opens at, clamped to its range.</summary>
        public int Index => Math.Clamp((int)MathF.Round(Station), 0, Stream.Points.Count - 1);
    }

    /// <summary>A hollow the water fills on its way.</summary>
    sealed record Pond(List<(int X, int Z)> Cells, float Level, bool OverRim, int Entry);

    /// <summary>The way one supply takes across the ground.</summary>
    sealed class Trench
    {
        /// <summary>
        /// Cells in walking order, from the start cell to the last dry cell reached; pond cells are
        /// kept separately.
        /// </summary>
        public List<(int X, int Z)> Path = [];
        /// <summary>
        /// How the trench ends: "ground", "drain", "pond", "bed" (back into its own stream),
        /// "stream", "lake" or "sea". Follow and Send switch on these strings.
        /// </summary>
        public string Ends = "ground";
        public Stream? Into;
        /// <summary>
        /// Point on Into where the water rejoins, clamped so it always starts a segment.
        /// </summary>
        public int IntoIndex;
        public Lake? Lake;
        /// <summary>
        /// The cell where the water finally goes: the last cell walked, or the wet cell it arrived
        /// in.
        /// </summary>
        public (int X, int Z) End;
        /// <summary>
        /// Point index of the spill cell when the trench leads round a block; -1 for every other
        /// trench.
        /// </summary>
        public int DamAt = -1;
        public List<Pond> Ponds = [];
        /// <summary>
        /// Set when the trench rejoins its own stream within NearBy points. Next skips such
        /// trenches, and Settle lays them as standing water at PoolLevel instead of as a diversion.
        /// </summary>
        public bool Pool;
        public float PoolLevel;
        /// <summary>
        /// Summed over every supply Follow sends along the trench, since traced trenches are shared
        /// between supplies.
        /// </summary>
        public float Litres;
        /// <summary>
        /// Guards against adding the trench to the dug list twice.
        /// </summary>
        public bool Used;
        public Stream? Own;
        /// <summary>
        /// Point on Own where the diversion leaves the stream; for a dam bypass this is moved
        /// upstream to where the held water reaches.
        /// </summary>
        public int Index;
        /// <summary>
        /// Highest water surface allowed along the trench; Settle caps every laid surface at it.
        /// </summary>
        public float Level;
        /// <summary>
        /// The lake this trench drains, set only for the outlet chosen by FindLakeOutlets.
        /// </summary>
        public Lake? Source;
        /// <summary>
        /// Path index of the highest ground on an outlet trench; the lowered lake water is laid up
        /// to and including this cell.
        /// </summary>
        public int Sill;
    }

    /// <summary>Carries each supply downstream and lays the resulting water in the terrain.</summary>
    sealed class Solver
    {
        const float Spacing = 1f;
        /// <summary>
        /// The least drop to a neighbour that counts as downhill in Trace, and the margin by which
        /// spread water must stand above the ground in Widen.
        /// </summary>
        const float Fall = 0.01f;
        /// <summary>
        /// Raised edits above this height count as possible blocks; in a fill, a cell lower than
        /// the rim by more than this means the water spills over.
        /// </summary>
        const float Slack = 0.02f;
        /// <summary>
        /// A trench that re-enters its own stream fewer than this many points downstream counts as
        /// a pool rather than a diversion.
        /// </summary>
        const int NearBy = 6;
        /// <summary>
        /// A dug cell must lie this far below a lake's surface to seed an outlet; also the depth
        /// assumed under a ground supply's start.
        /// </summary>
        const float DugBed = 0.05f;
        /// <summary>
        /// Offset in stations either side of a block used to tell bed cells above it from those
        /// below it.
        /// </summary>
        const float Past = 0.25f;
        /// <summary>
        /// How far above its outlet's crest a lowered lake stands.
        /// </summary>
        const float OverSill = 0.06f;

        readonly TerrainGenerator terrain;
        readonly FlowMap map;
        readonly IReadOnlyDictionary<(int X, int Z), float>? dams;
        /// <summary>
        /// Sink positions rounded to cells; Look classifies these as drains before anything else.
        /// </summary>
        readonly HashSet<(int X, int Z)> sinks = [];
        /// <summary>
        /// Memo for Look, so each cell is classified once from the unwatered ground.
        /// </summary>
        readonly Dictionary<(int X, int Z), Spot> looked = [];
        /// <summary>
        /// Per stream id, the breaches sorted by station, then by cell, so Next can take the
        /// earliest one downstream of a point.
        /// </summary>
        readonly Dictionary<int, List<Breach>> breaches = [];
        /// <summary>
        /// Trenches by start cell, shared by every supply or breach starting there so their litres
        /// add up.
        /// </summary>
        readonly Dictionary<(int X, int Z), Trench> traced = [];
        /// <summary>
        /// Per stream id, the point indices where a sink sits in the bed; sorted so Send can take
        /// the first one at or after its position.
        /// </summary>
        readonly Dictionary<int, SortedSet<int>> drains = [];
        readonly Dictionary<int, int> joined = [];
        /// <summary>
        /// Trenches Settle lays into cells: every followed trench plus each lake outlet.
        /// </summary>
        readonly List<Trench> dug = [];
        /// <summary>
        /// Per stream id, the sorted stations of blocks in its bed.
        /// </summary>
        readonly Dictionary<int, List<float>> firm = [];
        /// <summary>
        /// Memo of the bypass trenches Dams builds per stream.
        /// </summary>
        readonly Dictionary<int, List<Trench>> stops = [];
        /// <summary>
        /// The one outlet chosen for each lake; Send follows it instead of the lake's own outlet
        /// stream.
        /// </summary>
        readonly Dictionary<Lake, Trench> outlets = [];

        public Solver(TerrainGenerator terrain, FlowMap map,
            IReadOnlyList<WaterSink> sinks, IReadOnlyDictionary<(int X, int Z), float>? dams)
        {
            this.terrain = terrain;
            this.map = map;
            this.dams = dams;
            foreach (var sink in sinks)
            {
                // Every sink marks its cell as a drain, whether or not it lies in a stream.
                this.sinks.Add(((int)MathF.Round(sink.X / Spacing), (int)MathF.Round(sink.Z / Spacing)));
                if (terrain.Streams.Locate(sink.X, sink.Z) is not { } located) continue;
                var (stream, index, t, point, distance) = located;
                // A sink beyond 90% of the channel width does not cut the stream.
                if (distance > point.Width * 0.9f) continue;
                if (!drains.TryGetValue(stream.Id, out var stations))
                    drains[stream.Id] = stations = [];
                // The sink's station rounds to the nearest point: leg 4 at t 0.6 becomes point 5,
                // clamped to the stream's range.
                stations.Add(Math.Clamp((int)MathF.Round(index + t), 0, stream.Points.Count - 1));
            }
        }

        /// <summary>Traces every supply down to the sea, a lake, a drain or the ground.</summary>
        public void Run(IReadOnlyList<WaterSource> sources)
        {
            // Fresh zeroed totals for every stream before any supply is sent.
            foreach (var stream in terrain.Streams.All)
                map.segments[stream.Id] = new float[Math.Max(stream.Points.Count - 1, 0)];
            // Breaches, blocks and lake outlets must all be known before the first Send, since
            // Next, Dams and the lake branch of Send read them.
            FindBreaches();
            FindBlocks();
            FindLakeOutlets();

            // Maps each spring's start position to the spring, so a source placed exactly there
            // runs down the spring's own stream from its first point.
            var springs = new Dictionary<(float X, float Z), Spring>();
            foreach (var spring in terrain.Streams.Springs)
            {
                var source = Source(spring);
                springs[(source.X, source.Z)] = spring;
            }

            foreach (var source in sources)
            {
                // Empty or negative supplies are dropped.
                if (source.Litres <= 0f) continue;
                if (springs.TryGetValue((source.X, source.Z), out var spring))
                {
                    // A spring without a stream goes straight to its lake, because Send treats a
                    // null stream as a lake.
                    Send(source.Litres, spring.Stream, 0, spring.Into);
                    continue;
                }

                var cell = ((int)MathF.Round(source.X / Spacing), (int)MathF.Round(source.Z / Spacing));
                var spot = Look(cell);
                switch (spot.Kind)
                {
                    case Kind.Stream:
                        // A supply in a stream bed joins the stream at the point nearest its
                        // station.
                        Send(source.Litres, spot.Stream, PointOf(spot), null);
                        break;
                    case Kind.Lake:
                        Send(source.Litres, null, 0, spot.Lake);
                        break;
                    // Supplies landing in the sea or on a drain leave at once without touching any
                    // stream.
                    case Kind.Sea:
                        map.mouths.Add(new Mouth("sea", source.X, source.Z, source.Litres));
                        break;
                    case Kind.Drain:
                        map.mouths.Add(new Mouth("drain", source.X, source.Z, source.Litres));
                        break;
                    default:
                        // A ground supply is traced once per cell at the higher of its own level
                        // and the ground plus DugBed; later supplies at the same cell reuse that
                        // trench and add their litres.
                        if (!traced.TryGetValue(cell, out var route))
                            traced[cell] = route = Trace(cell, MathF.Max(source.Level, spot.Height + DugBed), null, 0);
                        Follow(source.Litres, route);
                        break;
                }
            }

            // Water is laid into cells only once every supply has been counted, so shared trenches
            // see their full litres.
            Settle();
        }

        /// <summary>The stream point nearest a spot's station.</summary>
        static int PointOf(Spot spot) =>
            Math.Clamp((int)MathF.Round(spot.Index + spot.T), 0, spot.Stream!.Points.Count - 1);

        /// <summary>What stands in a cell, the ground there before anything is diverted.</summary>
        Spot Look((int X, int Z) cell)
        {
            // Cached results mean later calls never see water the solver has laid.
            if (looked.TryGetValue(cell, out var known)) return known;
            var x = cell.X * Spacing;
            var z = cell.Z * Spacing;
            // Without caves the ground is the generated height plus the edit offset for the cell;
            // with caves the open height is used.
            var generated = terrain.GeneratedHeightAt(x, z);
            var height = terrain.Caves.IsEmpty
                ? generated + terrain.Edits.Offset(cell.X, cell.Z)
                : terrain.OpenHeightAt(x, z);
            // Negative where the ground was dug below what was generated.
            var cut = height - generated;
            // A dam only ever raises a cell, never lowers it.
            if (dams is not null && dams.TryGetValue(cell, out var dam) && dam > height) height = dam;
            var located = terrain.Streams.Locate(x, z);
            // The stream is ignored here when the cell is outside 90% of its width, or when the
            // generated ground already reaches the stream's surface.
            if (located is { } near &&
                (near.Distance > near.Point.Width * 0.9f || generated >= near.Point.Surface))
                located = null;

            // The order of tests decides the kind: drain, then sea, then stream, then lake, then
            // ground.
            Spot spot;
            // A sink cell is a drain whatever lies there.
            if (sinks.Contains(cell))
                spot = new Spot(Kind.Drain, height, height, null, 0, 0f, null);
            else if (generated < 0f && height < 0f)
                spot = new Spot(Kind.Sea, height, 0f, null, 0, 0f, null);
            else if (located is { } bed && height < bed.Point.Surface && cut > -0.05f)
                spot = new Spot(Kind.Stream, height, bed.Point.Surface, bed.Stream, bed.Leg, bed.T, null);
            else if (terrain.Lakes.At(x, z) is { } lake && generated < lake.Level && height < lake.Level)
                spot = new Spot(Kind.Lake, height, lake.Level, null, 0, 0f, lake);
            else
                spot = new Spot(Kind.Ground, height, height, located?.Stream, located?.Leg ?? 0,
                    located?.T ?? 0f, null, located is { } over && height >= over.Point.Surface);
            looked[cell] = spot;
            return spot;
        }

        /// <summary>Every cell the work on the ground has dug down, once each.</summary>
        IEnumerable<(int X, int Z)> Worked()
        {
            var seen = new HashSet<(int X, int Z)>();
            // An offset counts as digging from -0.001 downwards; the set keeps a cell from being
            // listed twice.
            foreach (var (cell, offset) in terrain.Edits.Offsets)
                if (offset <= -0.001f && seen.Add(cell))
                    yield return cell;
            foreach (var sample in terrain.Caves.Changes.Keys)
            {
                // Cave change keys are scaled by the voxel size to give cell coordinates.
                var cell = ((int)MathF.Round(sample.X * CaveGround.Voxel / Spacing),
                    (int)MathF.Round(sample.Z * CaveGround.Voxel / Spacing));
                if (seen.Add(cell)) yield return cell;
            }
        }

        /// <summary>Where dug ground beside a stream lies below its surface, in station order.</summary>
        void FindBreaches()
        {
            // Only dug cells can become breaches.
            foreach (var cell in Worked())
            {
                // Cells beyond the stream's reach plus two units are too far to breach it.
                if (terrain.Streams.Locate(cell.X * Spacing, cell.Z * Spacing) is not { } located ||
                    located.Distance > located.Point.Reach + 2f)
                    continue;
                var here = Look(cell);
                // Only a dry cell can breach; a cell still classed as stream already carries its
                // water.
                if (here.Kind != Kind.Ground) continue;
                Breach? best = null;
                foreach (var (dx, dz) in Around)
                {
                    var next = Look((cell.X + dx, cell.Z + dz));
                    // The neighbour must be bed whose surface stands more than 0.001 above the dug
                    // ground.
                    if (next.Kind != Kind.Stream || here.Height >= next.Surface - 0.001f) continue;
                    var station = next.Index + next.T;
                    // With several bed neighbours, the higher water surface wins and a tie goes to
                    // the upstream station.
                    if (best is null || next.Surface > best.Level ||
                        next.Surface == best.Level && station < best.Station)
                        best = new Breach(cell, next.Stream!, station, next.Surface);
                }

                if (best is null) continue;
                if (!breaches.TryGetValue(best.Stream.Id, out var list))
                    breaches[best.Stream.Id] = list = [];
                list.Add(best);
            }

            // Sorting by station, then cell, gives Next a deterministic upstream-first order.
            foreach (var list in breaches.Values)
                list.Sort((a, b) =>
                    a.Station != b.Station ? a.Station.CompareTo(b.Station)
                    : a.Cell.X != b.Cell.X ? a.Cell.X.CompareTo(b.Cell.X)
                    : a.Cell.Z.CompareTo(b.Cell.Z));
        }

        /// <summary>Where raised ground or a dam stands in a stream's bed, as stations.</summary>
        void FindBlocks()
        {
            // Edits raised by more than Slack, plus every dam cell, are candidates.
            var raised = terrain.Edits.Offsets.Where(o => o.Value > Slack).Select(o => o.Key);
            if (dams is not null) raised = raised.Concat(dams.Keys);
            foreach (var cell in raised)
            {
                // Candidates outside the full channel width cannot block it.
                if (terrain.Streams.Locate(cell.X * Spacing, cell.Z * Spacing) is not { } located ||
                    located.Distance > located.Point.Width)
                    continue;
                var spot = Look(cell);
                // Look decides whether the raised ground reaches the water surface; lower raises
                // leave the bed open.
                if (!spot.Blocks) continue;
                if (!firm.TryGetValue(spot.Stream!.Id, out var list))
                    firm[spot.Stream.Id] = list = [];
                list.Add(spot.Index + spot.T);
            }

            foreach (var list in firm.Values) list.Sort();
        }

        /// <summary>The bed cell just above a block the held water spills from, or none if the bed runs past it.</summary>
        (int X, int Z)? Shut(Stream stream, float station)
        {
            // Point nearest the block; the search square around it spans 90% of its width plus
            // five cells.
            var point = stream.Points[Math.Clamp((int)MathF.Round(station), 0, stream.Points.Count - 1)];
            var reach = (int)MathF.Ceiling(point.Width * 0.9f) + 5;
            var stations = new Dictionary<(int X, int Z), float>();
            for (var z = (int)MathF.Round(point.Z) - reach; z <= (int)MathF.Round(point.Z) + reach; z++)
            for (var x = (int)MathF.Round(point.X) - reach; x <= (int)MathF.Round(point.X) + reach; x++)
            {
                var spot = Look((x, z));
                if (spot.Kind != Kind.Stream || spot.Stream != stream) continue;
                var at = spot.Index + spot.T;
                // Only bed cells of this stream within two stations of the block are collected.
                if (at >= station - 2f && at <= station + 2f) stations[(x, z)] = at;
            }

            // The search starts from every collected cell at least Past upstream of the block, in
            // cell order.
            var work = new Queue<(int X, int Z)>(stations
                .Where(o => o.Value <= station - Past)
                .Select(o => o.Key)
                .OrderBy(c => c));
            // No bed cell above the block means there is nowhere for held water to gather.
            if (work.Count == 0) return null;
            var seen = new HashSet<(int X, int Z)>(work);
            var best = work.Peek();
            while (work.Count > 0)
            {
                var cell = work.Dequeue();
                // Reaching a cell at least Past downstream through connected bed means the channel
                // runs round the block, so nothing is held back.
                if (stations[cell] >= station + Past) return null;
                // The highest-station cell reached is the spill cell, ties going to the smaller
                // cell. With a block at 10 and connected cells up to 9.7 only, the result is the
                // 9.7 cell.
                if (stations[cell] > stations[best] ||
                    stations[cell] == stations[best] && cell.CompareTo(best) < 0)
                    best = cell;
                foreach (var (dx, dz) in Around)
                {
                    var next = (cell.X + dx, cell.Z + dz);
                    if (stations.ContainsKey(next) && seen.Add(next)) work.Enqueue(next);
                }
            }

            return best;
        }

        /// <summary>The ways around each block on a stream, upstream first.</summary>
        List<Trench> Dams(Stream stream)
        {
            // Bypasses are built once per stream; the list is stored before tracing so later calls
            // reuse it.
            if (stops.TryGetValue(stream.Id, out var known)) return known;
            var list = new List<Trench>();
            stops[stream.Id] = list;
            if (!firm.TryGetValue(stream.Id, out var stations)) return list;
            var last = float.MinValue;
            foreach (var station in stations)
            {
                // A block within one station of the previous accepted one is skipped, as is one
                // the bed flows round.
                if (station < last + 1f || Shut(stream, station) is not { } cell) continue;
                last = station;
                // Traced from the spill cell with the stream's head surface as level; bed cells
                // upstream of the block count as dry, so the water may fill the held reach before
                // finding a way out.
                var route = Trace(cell, stream.Points[0].Surface, stream, 0, station + Past);
                var above = Look(cell);
                // DamAt is the spill cell's point, clamped to a segment start.
                route.DamAt = Math.Clamp((int)MathF.Round(above.Index + above.T), 0,
                    Math.Max(stream.Points.Count - 2, 0));
                // A bypass is never a pool, so Next always considers it.
                route.Pool = false;
                // Water rejoining its own bed at or above the block is moved to the point after
                // it, so Send does not loop back into the held reach.
                if (route.Ends == "bed" && route.IntoIndex <= route.DamAt)
                    route.IntoIndex = Math.Min(route.DamAt + 1, Math.Max(stream.Points.Count - 2, 0));
                // The highest pond along the bypass that stands above the spill cell's ground;
                // float.MinValue when there is none.
                var pooled = route.Ponds
                    .Where(pond => pond.Level > above.Height)
                    .Select(pond => pond.Level)
                    .DefaultIfEmpty(float.MinValue)
                    .Max();
                route.Index = route.DamAt;
                // The diversion starts at the most upstream point the pond backs up to. With DamAt
                // 12 and a pond at 6.0, point 11 with surface 6.05 is under 6.12 and is taken;
                // point 10 at 6.3 stops the walk.
                while (route.Index > 0 && stream.Points[route.Index - 1].Surface < pooled + FlowMap.Depth(0f))
                    route.Index--;
                list.Add(route);
            }

            return list;
        }

        /// <summary>The next diversion a stream carries the supply onward into, earliest first.</summary>
        (Trench Route, int Station)? Next(Stream stream, int from)
        {
            Trench? breach = null;
            if (breaches.TryGetValue(stream.Id, out var list))
                foreach (var candidate in list)
                {
                    // Breaches upstream of the supply's position are out of reach.
                    if (candidate.Index < from) continue;
                    // Breach trenches are traced only when a supply first reaches them.
                    if (!traced.TryGetValue(candidate.Cell, out var route))
                        traced[candidate.Cell] = route =
                            Trace(candidate.Cell, candidate.Level, stream, candidate.Index);
                    // A breach that soon returns to its own bed does not divert the flow; a later
                    // breach is tried.
                    if (route.Pool) continue;
                    breach = route;
                    break;
                }

            var dam = Dams(stream).FirstOrDefault(d => d.DamAt >= from);
            // A bypass wins over a breach that leaves at or after it. The station is at least
            // from, since a bypass may start upstream of where the supply stands.
            if (dam is not null && (breach is null || breach.Index >= dam.Index))
                return (dam, Math.Max(from, dam.Index));
            return breach is not null ? (breach, breach.Index) : null;
        }

        /// <summary>The lowest outlet dug from each lake, lowering the lake to it.</summary>
        void FindLakeOutlets()
        {
            var seeds = new Dictionary<Lake, List<(int X, int Z)>>();
            foreach (var cell in Worked())
            {
                var x = cell.X * Spacing;
                var z = cell.Z * Spacing;
                // Only dug cells with a lake in the small box around them are considered.
                if (!terrain.Lakes.Near(x - 1f, z - 1f, x + 1f, z + 1f).Any()) continue;
                var here = Look(cell);
                if (here.Kind != Kind.Ground) continue;
                foreach (var (dx, dz) in Around)
                {
                    var to = Look((cell.X + dx, cell.Z + dz));
                    // A seed is a dry dug cell beside lake water whose surface stands DugBed or
                    // more above it; each cell seeds at most one lake.
                    if (to.Kind != Kind.Lake || here.Height >= to.Surface - DugBed) continue;
                    if (!seeds.TryGetValue(to.Lake!, out var list)) seeds[to.Lake!] = list = [];
                    list.Add(cell);
                    break;
                }
            }

            // Lakes are handled in order of their sink position so the result does not depend on
            // dictionary order.
            foreach (var (lake, list) in
                     seeds.OrderBy(pair => pair.Key.SinkX).ThenBy(pair => pair.Key.SinkZ))
            {
                Trench? best = null;
                var bestLevel = lake.Level - DugBed;
                var covered = new HashSet<(int X, int Z)>();
                foreach (var cell in list.OrderBy(c => c))
                {
                    // Seeds already walked or flooded by an earlier trench from the same lake are
                    // skipped.
                    if (covered.Contains(cell)) continue;
                    // Tracing with the lake as source keeps the trench from stepping back into
                    // that lake.
                    var trench = Trace(cell, lake.Level, null, 0, float.NaN, lake);
                    foreach (var covers in trench.Path.Concat(
                                 trench.Ponds.SelectMany(pond => pond.Cells)))
                        covered.Add(covers);
                    // A trench that ends in a pond never leaves the area and cannot drain the
                    // lake.
                    if (trench.Ends == "pond") continue;
                    var crest = float.MinValue;
                    // Crest is the highest ground along the path and Sill the first index at that
                    // height.
                    for (var j = 0; j < trench.Path.Count; j++)
                        if (Look(trench.Path[j]).Height > crest)
                        {
                            crest = Look(trench.Path[j]).Height;
                            trench.Sill = j;
                        }

                    // Only a crest below the lake level minus DugBed counts, and each later trench
                    // must have a lower crest than the best so far.
                    if (crest >= bestLevel) continue;
                    bestLevel = crest;
                    best = trench;
                }

                if (best is null) continue;
                best.Source = lake;
                // The lake sinks to its crest plus OverSill, but by at most MaxLakeFall. A lake at
                // 10 with a crest of 9.2 stands at 9.26; with a crest of 8.0 it stands at 8.5.
                best.Level = MathF.Max(bestLevel + OverSill, lake.Level - MaxLakeFall);
                // Outlets are marked used and laid even if no supply reaches them, so the lowered
                // water still appears.
                best.Used = true;
                dug.Add(best);
                outlets[lake] = best;
                map.lakeLevels[lake] = best.Level;
            }
        }

        /// <summary>Carries a supply down streams, lakes and diversions until it leaves the map.</summary>
        void Send(float litres, Stream? stream, int from, Lake? lake)
        {
            // Remembers each stream and starting point already passed, so a cycle of joins and
            // diversions ends.
            var visited = new HashSet<(int, int)>();
            // Caps the hops a single supply can make.
            for (var step = 0; step < 4096; step++)
            {
                if (stream is null)
                {
                    if (lake is null) return;
                    // A dug outlet replaces the lake's own outlet stream.
                    if (outlets.TryGetValue(lake, out var outlet))
                    {
                        if (Follow(litres, outlet) is not { } onward) return;
                        (stream, from, lake) = onward;
                        continue;
                    }

                    var drain = terrain.Streams.Outlet(lake);
                    if (drain is null)
                    {
                        // A lake with no outlet keeps the water and is recorded as a mouth at its
                        // sink.
                        map.mouths.Add(new Mouth("lake", lake.SinkX, lake.SinkZ, litres));
                        return;
                    }

                    lake = null;
                    from = 0;
                    stream = drain;
                }

                if (!visited.Add((stream.Id, from))) break;
                var carried = map.segments[stream.Id];
                // The next breach or bypass at or after from, if any.
                var next = Next(stream, from);
                var route = next?.Route;
                var last = stream.Points.Count - 1;
                var end = next?.Station ?? last;
                int? drainAt = null;
                // The first drain at or after from; view.Min is the lowest point in that range.
                if (drains.TryGetValue(stream.Id, out var stations) &&
                    stations.GetViewBetween(from, last) is { Count: > 0 } view)
                    drainAt = view.Min;
                // A drain at or before the diversion takes the water first, so the diversion is
                // dropped.
                if (drainAt is { } at && at <= end)
                {
                    route = null;
                    end = at;
                }

                // Litres go on segments from up to but not including end: from 2 and end 5 load
                // segments 2, 3 and 4.
                for (var i = from; i < end && i < carried.Length; i++) carried[i] += litres;
                var point = stream.Points[end];
                if (drainAt == end && route is null)
                {
                    map.mouths.Add(new Mouth("drain", point.X, point.Z, litres));
                    return;
                }

                if (route is not null)
                {
                    if (Follow(litres, route) is not { } onward) return;
                    (stream, from, lake) = onward;
                    continue;
                }

                // With no diversion or drain, the stream's own end decides where the water goes
                // next.
                switch (stream.Ends)
                {
                    // Joins is used only when it is a valid stream index.
                    case "stream" when stream.Joins >= 0 && stream.Joins < terrain.Streams.All.Count:
                        var other = terrain.Streams.All[stream.Joins];
                        from = JoinIndex(stream, other);
                        stream = other;
                        continue;
                    case "lake" or "pond" when stream.Into is not null:
                        lake = stream.Into;
                        stream = null;
                        continue;
                    default:
                        // Anything else ends at the last point, as sea if the stream reaches the
                        // sea and as ground otherwise.
                        map.mouths.Add(new Mouth(stream.Ends == "sea" ? "sea" : "ground", point.X, point.Z, litres));
                        return;
                }
            }

            // A supply that runs out of steps or returns to a stretch it already passed leaves as
            // ground at the origin.
            map.mouths.Add(new Mouth("ground", 0f, 0f, litres));
        }

        /// <summary>Sends a supply along a diversion and says where it goes on from there, if anywhere.</summary>
        (Stream? Stream, int Index, Lake? Lake)? Follow(float litres, Trench route)
        {
            // The first supply to follow a trench queues it for laying.
            if (!route.Used) dug.Add(route);
            route.Used = true;
            route.Litres += litres;
            switch (route.Ends)
            {
                case "bed":
                case "stream":
                    // Both endings give a stream and a point to continue from; Send resumes there.
                    return (route.Into, route.IntoIndex, null);
                case "lake":
                    return (null, 0, route.Lake);
                default:
                    // Drain, pond, ground and sea endings are recorded as mouths at the end cell,
                    // using the ending as the mouth kind.
                    map.mouths.Add(new Mouth(route.Ends, route.End.X * Spacing, route.End.Z * Spacing, litres));
                    return null;
            }
        }

        /// <summary>The point on another stream nearest where this one ends.</summary>
        int JoinIndex(Stream stream, Stream other)
        {
            // The result depends only on the two streams, so it is computed once per joining
            // stream.
            if (joined.TryGetValue(stream.Id, out var known)) return known;
            var end = stream.Points[stream.Points.Count - 1];
            var nearest = 0;
            var best = float.MaxValue;
            for (var i = 0; i < other.Points.Count; i++)
            {
                var dx = other.Points[i].X - end.X;
                var dz = other.Points[i].Z - end.Z;
                // Squared distance is enough to find the nearest point.
                var distance = dx * dx + dz * dz;
                if (distance < best)
                {
                    best = distance;
                    nearest = i;
                }
            }

            // Clamped so the join starts a segment.
            return joined[stream.Id] = Math.Min(nearest, Math.Max(other.Points.Count - 2, 0));
        }

        /// <summary>Follows the lowest ground from a cell, filling hollows on the way, until the water arrives somewhere.</summary>
        Trench Trace((int X, int Z) start, float level, Stream? own, int index,
            float dam = float.NaN, Lake? source = null)
        {
            // Level caps how high water along the trench may stand; End moves with each cell
            // reached.
            var route = new Trench { Own = own, Index = index, Level = level, End = start };
            // Dry cells flooded by an earlier hollow in this trace, with the pond level; later
            // steps treat them as water at that level.
            var ponded = new Dictionary<(int X, int Z), float>();
            var dammed = !float.IsNaN(dam);

            // For a bypass, bed of the own stream upstream of the block counts as dry ground.
            bool BelowDam(Spot look) =>
                dammed && look.Kind == Kind.Stream && look.Stream == own && look.Index + look.T < dam;

            bool Dry(Spot look) => look.Kind == Kind.Ground || BelowDam(look);

            float Surface(Spot look, (int X, int Z) place)
            {
                // Dry bed behind a block is taken at its ground height, other cells at their water
                // surface, raised to any pond laid over them.
                var height = BelowDam(look) ? look.Height : look.Surface;
                return Dry(look) && ponded.TryGetValue(place, out var pond) ? MathF.Max(height, pond) : height;
            }

            // An outlet may not step back into its source lake. A breach may not step into its own
            // bed where that bed stands above the trench level.
            bool Barred(Spot look) =>
                source is not null
                    ? look.Kind == Kind.Lake && look.Lake == source
                    : !dammed && own is not null && look.Kind == Kind.Stream && look.Stream == own &&
                      look.Surface > level + 0.0001f;

            var cell = start;
            while (true)
            {
                route.Path.Add(cell);
                route.End = cell;
                var here = Look(cell);
                // A drain is the end of the walk.
                if (here.Kind == Kind.Drain)
                {
                    route.Ends = "drain";
                    break;
                }

                // A trench longer than MaxLength cells ends on the ground.
                if (route.Path.Count >= MaxLength)
                {
                    route.Ends = "ground";
                    break;
                }

                (int X, int Z)? lower = null;
                // Downhill means lower than the current ground by more than Fall; the lowest such
                // neighbour is taken.
                var lowest = here.Height - Fall;
                foreach (var (dx, dz) in Around)
                {
                    var next = (X: cell.X + dx, Z: cell.Z + dz);
                    var spot = Look(next);
                    if (Barred(spot)) continue;
                    var surface = Surface(spot, next);
                    if (surface < lowest)
                    {
                        lowest = surface;
                        lower = next;
                    }
                }

                if (lower is { } down)
                {
                    // Reaching water ends the trench; a drain is not an arrival, so the walk steps
                    // onto it and stops on the next pass.
                    if (!Dry(Look(down)) && Arrive(route, Look(down), down)) break;
                    cell = down;
                    continue;
                }

                // No downhill neighbour: the hollow is filled lowest-first from this cell, like
                // rising water.
                var open = new SortedSet<(float Height, int X, int Z)> { (here.Height, cell.X, cell.Z) };
                var cameFrom = new Dictionary<(int X, int Z), (int X, int Z)> { [cell] = cell };
                var pool = new List<(int X, int Z)>();
                var rim = float.MinValue;
                (int X, int Z)? spill = null;
                var over = false;
                while (open.Count > 0)
                {
                    var top = open.Min;
                    open.Remove(top);
                    var at = (X: top.X, Z: top.Z);
                    var spot = Look(at);
                    // The rim is the highest cell taken so far. Popping a cell more than Slack
                    // below it means the water has topped the rim and runs down: with cells at
                    // 5.0, 5.2 and then 5.1, the 5.1 cell is the spill.
                    over = top.Height < rim - Slack;
                    if (!over) rim = MathF.Max(rim, top.Height);
                    // Once the fill would rise above the trench level, the pond stops at that
                    // level and there is no spill.
                    if (rim > level + 0.0001f)
                    {
                        rim = level;
                        break;
                    }

                    // Reaching water other than the start cell also gives a way out.
                    if (over || !Dry(spot) && at != cell)
                    {
                        spill = at;
                        break;
                    }

                    pool.Add(at);
                    // A pond of MaxPond cells stops filling and ends the trench.
                    if (pool.Count >= MaxPond) break;
                    foreach (var (dx, dz) in Around)
                    {
                        var next = (X: at.X + dx, Z: at.Z + dz);
                        if (cameFrom.ContainsKey(next)) continue;
                        var look = Look(next);
                        if (Barred(look)) continue;
                        cameFrom[next] = at;
                        // Neighbours are queued by surface, so a dry cell already under an earlier
                        // pond enters at that pond's level.
                        open.Add((Surface(look, next), next.X, next.Z));
                    }
                }

                // Path index of the cell where the water entered this hollow.
                var entry = route.Path.Count - 1;
                if (spill is not { } outlet)
                {
                    // No way out: the trench ends in this pond.
                    route.Ponds.Add(new Pond(pool, rim, false, entry));
                    route.Ends = "pond";
                    break;
                }

                var back = new List<(int X, int Z)>();
                // The walk from the hollow's low point to the spill, excluding both ends, joins
                // the path; the spill cell is added on the next pass.
                for (var step = cameFrom[outlet]; step != cell; step = cameFrom[step]) back.Add(step);
                back.Reverse();
                route.Path.AddRange(back);
                route.Ponds.Add(new Pond(pool, rim, over, entry));
                // Pond cells below the rim are remembered at the rim level, keeping the highest
                // where ponds overlap.
                foreach (var covered in pool)
                    if (Look(covered).Height < rim)
                        ponded[covered] = ponded.TryGetValue(covered, out var was) ? MathF.Max(was, rim) : rim;
                if (!Dry(Look(outlet)) && Arrive(route, Look(outlet), outlet)) break;
                cell = outlet;
            }

            return route;
        }

        /// <summary>Ends a route where it meets a stream, a lake or the sea.</summary>
        static bool Arrive(Trench route, Spot spot, (int X, int Z) cell)
        {
            switch (spot.Kind)
            {
                case Kind.Stream:
                    route.Into = spot.Stream;
                    // The join is clamped to a segment start.
                    route.IntoIndex = Math.Min(PointOf(spot), Math.Max(spot.Stream!.Points.Count - 2, 0));
                    route.Ends = spot.Stream == route.Own ? "bed" : "stream";
                    // Re-entering its own stream within NearBy points makes the trench a pool
                    // rather than a diversion.
                    route.Pool = spot.Stream == route.Own && route.IntoIndex < route.Index + NearBy;
                    // The pool's level is the stream surface, capped at the trench's level.
                    route.PoolLevel = MathF.Min(spot.Surface, route.Level);
                    break;
                case Kind.Lake:
                    route.Lake = spot.Lake;
                    route.Ends = "lake";
                    break;
                case Kind.Sea:
                    route.Ends = "sea";
                    break;
                default:
                    // Ground and drain cells are not arrivals; the caller keeps walking.
                    return false;
            }

            route.End = cell;
            return true;
        }

        /// <summary>Lays the water of every pool and used diversion in the cells.</summary>
        void Settle()
        {
            // Pools are laid first, in order of stream, point and start cell so overlaps resolve
            // the same way each run.
            foreach (var route in traced.Values.Where(r => r.Pool)
                         .OrderBy(r => r.Own!.Id).ThenBy(r => r.Index).ThenBy(r => r.Path[0]))
            {
                var carried = map.segments[route.Own!.Id];
                // A pool is laid only when the segment just above its point carries water.
                if (carried.Length == 0 || carried[Math.Clamp(route.Index - 1, 0, carried.Length - 1)] <= 0f)
                    continue;
                var steps = (int)(route.Own.Run + route.Index * 2f);
                // Cells lying in a stream that already carries water are left to the stream.
                foreach (var cell in route.Path.Concat(route.Ponds.SelectMany(pond => pond.Cells)))
                    if (!UnderStream(Look(cell)))
                        Wet(cell, route.PoolLevel, 0f, 0f, 0f, steps);
            }

            foreach (var route in dug
                         .OrderBy(r => r.Own?.Id ?? -1).ThenBy(r => r.Index).ThenBy(r => r.Path[0]))
            {
                // An unused trench is laid only if it is a lake outlet.
                if (route.Litres <= 0f)
                {
                    if (route.Source is null) continue;
                    // The lowered lake covers the path up to the sill and any pond entered before
                    // it.
                    foreach (var covers in
                             route.Path.Take(route.Sill + 1)
                                 .Concat(route.Ponds.Where(pond => pond.Entry <= route.Sill)
                                     .SelectMany(pond => pond.Cells)))
                        Wet(covers, route.Level, 0f, 0f, 0f, 0);
                    continue;
                }

                // Depth grows with litres: 100 l/s gives 0.12 + 0.13 * 0.5 = 0.185.
                var depth = FlowMap.Depth(route.Litres);
                var steps = route.Own is { } own ? (int)(own.Run + route.Index * 2f) : 0;
                var pondLevels = new Dictionary<(int X, int Z), float>();
                foreach (var pond in route.Ponds)
                {
                    // A pond that overflowed stands one flow depth above its rim; every pond is
                    // capped at the trench level.
                    var level = MathF.Min(pond.OverRim ? pond.Level + depth : pond.Level, route.Level);
                    var into = route.Path[pond.Entry];
                    foreach (var covers in pond.Cells)
                    {
                        if (Look(covers).Height >= level) continue;
                        pondLevels[covers] = pondLevels.TryGetValue(covers, out var met)
                            ? MathF.Max(met, level)
                            : level;
                        // Steps count from the pond's entry along the path, plus the grid distance
                        // from the entry cell.
                        if (!UnderStream(Look(covers)))
                            Wet(covers, level, 0f, 0f, 0f,
                                steps + pond.Entry + Math.Abs(covers.X - into.X) +
                                Math.Abs(covers.Z - into.Z));
                    }
                }

                var ceiling = route.Level;
                for (var i = 0; i < route.Path.Count; i++)
                {
                    var cell = route.Path[i];
                    // The surface is the ground plus depth, or the pond level where higher, but
                    // never above the cell before it, so water along the path does not rise.
                    var limit = MathF.Min(ceiling,
                        MathF.Max(Look(cell).Height + depth, pondLevels.TryGetValue(cell, out var ahead) ? ahead : float.MinValue));
                    ceiling = limit;
                    // Direction points at the next path cell or the end; where the last cell is
                    // the end itself, it carries on the way the previous step went.
                    var toward = i + 1 < route.Path.Count ? route.Path[i + 1] : route.End;
                    if (toward == cell && i > 0)
                        toward = (2 * cell.X - route.Path[i - 1].X, 2 * cell.Z - route.Path[i - 1].Z);
                    Wet(cell, limit, route.Litres, toward.X - cell.X, toward.Z - cell.Z, steps + i);
                }

                map.diversions.Add(new Diversion(route.Own?.Id ?? -1, route.Index, route.Level, route.Litres,
                    route.Ends, route.Into?.Id ?? -1, route.IntoIndex, route.Path.ToArray()));
            }

            // Spreading runs once everything has been laid, so it works from the final surfaces.
            Widen();
        }

        /// <summary>Whether a spot lies in a stream that already carries water there.</summary>
        bool UnderStream(Spot spot) =>
            spot.Stream is { } stream && map.Litres(stream.Id, spot.Index) > 0f;

        /// <summary>Raises the water over a cell to a surface, adding to what flows there.</summary>
        void Wet((int X, int Z) cell, float surface, float litres, float dirX, float dirZ, int steps)
        {
            // The ground comes from Look, the unwatered height.
            var ground = Look(cell).Height;
            // Water at or below the ground is not laid.
            if (surface <= ground) return;
            if (map.cells.TryGetValue(cell, out var flow))
            {
                // Where water meets, the higher surface and the smaller step count win and litres
                // add; a cell that already flows keeps its direction.
                var flowing = flow.Litres > 0f;
                var top = MathF.Max(flow.Surface, surface);
                map.cells[cell] = new Flow(top, top - ground, flow.Litres + litres,
                    flowing ? flow.DirX : dirX, flowing ? flow.DirZ : dirZ, Math.Min(flow.Steps, steps));
            }
            else
                map.cells[cell] = new Flow(surface, surface - ground, litres, dirX, dirZ, steps);
        }

        /// <summary>Spreads standing water one or two cells beyond the wet cells onto lower ground.</summary>
        void Widen()
        {
            // Sorted by cell so the spread is the same each run. Flows of about 67 l/s or more
            // give a channel at least 2 wide and spread two cells; others spread one.
            var front = map.cells
                .OrderBy(c => c.Key)
                .Select(c => (Cell: c.Key, Surface: c.Value.Surface, Steps: c.Value.Steps,
                    Reach: FlowMap.Width(c.Value.Litres) >= 2f ? 2 : 1))
                .ToList();
            // Each round moves the front one cell outward; only cells with reach left carry on.
            while (front.Count > 0)
            {
                var next = new List<((int X, int Z) Cell, float Surface, int Steps, int Reach)>();
                foreach (var (cell, surface, steps, reach) in front)
                {
                    // Water does not spread outward from a dam cell.
                    if (dams is not null && dams.ContainsKey(cell)) continue;
                    foreach (var (dx, dz) in Around)
                    {
                        var beside = (X: cell.X + dx, Z: cell.Z + dz);
                        // A cell is claimed by the first front that reaches it.
                        if (map.cells.ContainsKey(beside)) continue;
                        var spot = Look(beside);
                        // Spreading covers only ground or non-carrying bed cells that lie more
                        // than Fall below the water surface.
                        if (spot.Kind is not (Kind.Ground or Kind.Stream) || UnderStream(spot) ||
                            spot.Height >= surface - Fall)
                            continue;
                        // Spread water stands still at the source's surface, one step later.
                        map.cells[beside] = new Flow(surface, surface - spot.Height, 0f, 0f, 0f, steps + 1);
                        if (reach > 1) next.Add((beside, surface, steps + 1, reach - 1));
                    }
                }

                front = next;
            }
        }
    }

    /// <summary>
    /// The kind Look gives a cell, chosen in the order drain, sea, stream, lake, then ground.
    /// </summary>
    enum Kind
    {
        /// <summary>
        /// Dry land, including dug bed and raised ground in a stream.
        /// </summary>
        Ground,
        /// <summary>
        /// Bed below its stream's surface and not dug deeper than 0.05.
        /// </summary>
        Stream,
        /// <summary>
        /// Below the lake's level on both the generated and the current ground.
        /// </summary>
        Lake,
        /// <summary>
        /// Both the generated and the current ground below zero.
        /// </summary>
        Sea,
        /// <summary>
        /// A sink's cell, whatever lies beneath it.
        /// </summary>
        Drain
    }
}
