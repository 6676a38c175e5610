using System.Numerics;

namespace Valhalla.Core.World;

// Turns a change of the water field into per-cell motions, so water rises and falls over time instead of jumping.
// Cells that end (or start) at the same level move together as one body; bodies are timed outward along the flow.
public sealed class MovingWater
{
    // Bounds on how long a body takes to move; the whole plan is also squeezed into `Longest` seconds.
    public const float Shortest = 3;
    public const float Longest = 45;
    // How long a body too small to move as one takes.
    private const float Brief = 1;
    // Volume moved per second.
    private const float Rate = 4;
    // How far below the ground a dry cell's surface is put.
    private const float Under = 0.05f;
    // Bodies with fewer cells than this move cell by cell.
    private const int Few = 8;

    private static readonly (int X, int Z)[] Eight = [(1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1)];

    private readonly Dictionary<(int X, int Z), Motion> _motions = new();
    // The water a cell held before it went dry, so a motion draining it can still show it.
    private readonly Dictionary<(int X, int Z), Water> _was = new();

    private MovingWater(WaterField target) => Target = target;

    public WaterField Target { get; }

    public IReadOnlyDictionary<(int X, int Z), Motion> Motions => _motions;

    public static MovingWater Still(WaterField field) => new(field);

    public bool Moving(double now) => _motions.Values.Any(m => !m.Done(now));

    // The water there *now*: the target's, overridden by any motion still in progress.
    public Water? At(float x, float z, double now)
    {
        var standing = Target.At(x, z);
        const float cell = 1f;
        if (!_motions.TryGetValue((Cell.X(x, cell), Cell.Z(z, cell)), out var motion) || motion.Done(now)) return standing;

        var surface = motion.At(now);
        var ground = Target.Terrain.OpenHeightAt(x, z);
        // Dry ends are put just under the ground, so a draining cell stops showing water once its
        // surface passes the ground.
        if (surface <= ground) return null;     // the surface is below the ground here, so there is no water

        var water = standing ?? (_was.TryGetValue((Cell.X(x, cell), Cell.Z(z, cell)), out var was) ? was : new Water(WaterKind.Led, surface, 0, 0, 0, 0));
        return water with { Surface = surface, Depth = surface - ground };
    }

    // Plans the motions from the water shown now to `target`: every changed cell, grouped into connected parts,
    // each part planned on its own.
    public MovingWater Next(WaterField target, double now)
    {
        var plan = new MovingWater(target);
        var cells = new Dictionary<(int X, int Z), Point>();
        foreach (var cell in Changed(target, now))
        {
            // Changed can yield a cell more than once; only the first is planned.
            if (cells.ContainsKey(cell)) continue;
            var before = At(cell.X, cell.Z, now);
            var after = target.At(cell.X, cell.Z);
            float? from = before is { } b && b.Kind != WaterKind.Dry ? b.Surface : null;
            float? to = after is { } a && a.Kind != WaterKind.Dry ? a.Surface : null;
            // Changes under a millimetre are ignored.
            if ((from == null && to == null) || (from is { } f && to is { } t && MathF.Abs(t - f) < 0.001f)) continue;    // the level hasn't changed, so there's nothing to plan
            cells[cell] = new Point
            {
                Cell = cell, Before = from, After = to,
                Ground = target.Terrain.OpenHeightAt(cell.X, cell.Z),
                StepsBefore = Steps(Target, cell), StepsAfter = Steps(target, cell),
                Litres = MathF.Max(before?.Litres ?? 0, after?.Litres ?? 0),
            };
            // The cell goes dry, so its old water is kept to give the drain something to show.
            if (to == null && before is { } was) plan._was[cell] = was;
        }
        if (cells.Count == 0) return plan;

        var done = new HashSet<(int X, int Z)>();
        // Parts are built from cells in sorted order, so the same change always gives the same
        // plan.
        foreach (var start in cells.Keys.OrderBy(c => c))
        {
            if (!done.Add(start)) continue;
            var part = new List<Point>();
            var queue = new Queue<(int X, int Z)>();
            queue.Enqueue(start);
            while (queue.Count > 0)
            {
                var cell = queue.Dequeue();
                part.Add(cells[cell]);
                foreach (var (dx, dz) in Eight)
                {
                    var next = (cell.X + dx, cell.Z + dz);
                    // Diagonal neighbours count, so cells touching only at a corner join one part.
                    // Cells are marked when queued, so none is queued twice.
                    if (cells.ContainsKey(next) && done.Add(next)) queue.Enqueue(next);
                }
            }
            Plan(part, now, plan._motions);
        }
        return plan;
    }

    /// <summary>
    /// Depth of water above the ground, 0 when there is none or it sits below.
    /// </summary>
    internal static float DepthAbove(float? surface, float ground) => MathF.Max((surface ?? ground) - ground, 0);

    // How many flow steps a cell lies from its source, if the flow reaches it at all.
    private static int? Steps(WaterField field, (int X, int Z) cell)
    {
        return field.Flow.Cells.TryGetValue(cell, out var flow)
            ? flow.Steps
            : field.Flow.InBed(cell.X, cell.Z) is { } bed ? bed.Steps : null;
    }

    // Every cell whose water may differ between the current field and `target`.
    private IEnumerable<(int X, int Z)> Changed(WaterField target, double now)
    {
        // Motions still running must be replanned.
        foreach (var (cell, motion) in _motions)
            if (!motion.Done(now)) yield return cell;
        var was = Target;
        // Fields are compared by reference. A shared flow means only running motions and pits are
        // replanned.
        if (!ReferenceEquals(was.Flow, target.Flow))
        {
            foreach (var (cell, water) in was.Flow.Cells)
            {
                if (target.Flow.Cells.TryGetValue(cell, out var same) && same == water) continue;
                yield return cell;
            }
            foreach (var cell in target.Flow.Cells.Keys)
                if (!was.Flow.Cells.ContainsKey(cell)) yield return cell;

            // Stream segments that started or stopped carrying water.
            foreach (var stream in target.Terrain.Streams.All)
            {
                for (var i = 0; i < stream.Points.Count - 1; i++)
                {
                    if ((was.Flow.Litres(stream.Id, i) > 0) == (target.Flow.Litres(stream.Id, i) > 0)) continue;
                    var a = stream.Points[i];
                    var b = stream.Points[i + 1];
                    // The cells scanned reach 0.9 of the wider end's width plus one cell past the
                    // segment.
                    var reach = MathF.Max(a.Width, b.Width) * 0.9f + 1;
                    for (var z = (int)MathF.Floor(MathF.Min(a.Z, b.Z) - reach); z <= (int)MathF.Ceiling(MathF.Max(a.Z, b.Z) + reach); z++)
                    for (var x = (int)MathF.Floor(MathF.Min(a.X, b.X) - reach); x <= (int)MathF.Ceiling(MathF.Max(a.X, b.X) + reach); x++)
                        yield return (x, z);
                }
            }
            // Lakes whose level changed.
            foreach (var lake in was.Flow.Lowered.Union(target.Flow.Lowered))
            {
                if (was.Flow.LakeLevel(lake) == target.Flow.LakeLevel(lake)) continue;
                // The lake's bounds are widened by two cells, and only cells the lake touches are
                // kept.
                for (var z = (int)MathF.Floor(lake.MinZ - 2); z <= (int)MathF.Ceiling(lake.MaxZ + 2); z++)
                for (var x = (int)MathF.Floor(lake.MinX - 2); x <= (int)MathF.Ceiling(lake.MaxX + 2); x++)
                    if (lake.Touches(x, z)) yield return (x, z);
            }
        }
        if (!ReferenceEquals(was.Pits, target.Pits))
        {
            foreach (var cell in was.Pits.FromLakes.Keys) yield return cell;
            foreach (var cell in target.Pits.FromLakes.Keys) yield return cell;
        }
    }

    // Plans one connected part: cells are grouped into bodies by the level they end at (or, when they go dry, the
    // level they start from), each body is timed by its volume, and bodies start as the flow reaches them.
    private static void Plan(List<Point> part, double now, Dictionary<(int X, int Z), Motion> motions)
    {
        var bodies = new List<Body>();
        var byLevel = new Dictionary<(bool, int), Body>();
        foreach (var point in part.OrderBy(p => p.Cell))
        {
            // Levels are keyed to the millimetre, so 2.0004 and 1.9996 both give 2000 and share a
            // body. The flag keeps a body ending at a level apart from one drying from that same
            // level.
            var key = point.After is { } rise ? (true, (int)MathF.Round(rise * 1000)) : (false, (int)MathF.Round(point.Before!.Value * 1000));
            if (!byLevel.TryGetValue(key, out var body))
            {
                byLevel[key] = body = new Body();
                bodies.Add(body);
            }
            body.Points.Add(point);
        }
        foreach (var body in bodies)
        {
            if (body.Points.Count < Few)
            {
                body.Duration = Brief;
            }
            else
            {
                // Volume is the change in depth above ground, summed over the body. Ground 1, dry
                // before and 3 after adds 2. A volume of 20 gives 5 seconds at Rate 4.
                var volume = body.Points.Sum(p => MathF.Abs(MathF.Max((p.After ?? p.Ground) - p.Ground, 0) - MathF.Max((p.Before ?? p.Ground) - p.Ground, 0)));
                body.Duration = Math.Clamp(volume / Rate, Shortest, Longest);
            }
        }
        var bodyOf = bodies.SelectMany(b => b.Points.Select(p => (Point: p, Body: b))).ToDictionary(x => x.Point, x => x.Body);

        // Times the points a pass takes in order of their distance along the flow; each larger body reached
        // delays the ones after it.
        void Walk(Func<Point, int?> steps, Func<Point, bool> takes)
        {
            // Points with no step count are left out of this pass, so their arrival stays 0.
            var order = part.Where(p => takes(p) && steps(p) != null).OrderBy(p => steps(p)!.Value).ThenBy(p => p.Cell).ToList();
            if (order.Count == 0) return;
            var first = steps(order[0])!.Value;
            var span = steps(order[order.Count - 1])!.Value - first;
            // Speed is in flow steps per second: 2.5 plus the largest litres over 25, held to
            // 2.5–7. It is raised so the front never spans more than 22.5 seconds. With 100 litres
            // it is 6.5; with a span of 300 steps it rises to 13.3.
            var speed = MathF.Max(Math.Clamp(2.5f + order.Max(p => p.Litres) / 25f, 2.5f, 7f), span / 22.5f);
            double delay = 0;
            var reached = new HashSet<Body>();
            foreach (var point in order)
            {
                point.Arrival = (steps(point)!.Value - first) / speed + delay;
                var body = bodyOf[point];
                if (!reached.Add(body)) continue;
                // A body reached in both passes keeps its earlier start.
                body.Start = Math.Min(body.Start, point.Arrival);
                // Each larger body reached holds back everything after it by 80% of its duration,
                // so it has mostly filled before the next begins.
                if (body.Points.Count >= Few) delay += body.Duration * 0.8;
            }
        }

        // Newly wet cells along the new flow, then drying cells along the old one.
        Walk(p => p.StepsAfter, p => p.Before == null);
        Walk(p => p.StepsBefore, p => p.After == null);
        // Bodies that neither pass reaches still hold MaxValue and start at once.
        foreach (var body in bodies)
            if (body.Start == double.MaxValue) body.Start = 0;

        var end = bodies.Max(b => b.Start + b.Duration);
        // Start times and durations are scaled alike. A plan ending at 90 seconds gets scale 0.5
        // and ends at 45.
        var scale = end > Longest ? (float)(Longest / end) : 1f;

        foreach (var body in bodies)
        {
            if (body.Points.Count < Few)
            {
                foreach (var point in body.Points)
                    motions[point.Cell] = new Motion(point.Before ?? point.Ground - Under, point.After ?? point.Ground - Under, now + point.Arrival * scale, body.Duration * scale, float.MinValue);
                continue;
            }

            // The body counts as rising when its total depth afterwards is at least its total
            // depth before.
            var rising = body.Points.Sum(p => DepthAbove(p.After, p.Ground)) >= body.Points.Sum(p => DepthAbove(p.Before, p.Ground));
            // Cells that are dry at one end move from or to just under the body's lowest ground.
            var floor = body.Points.Min(p => p.Ground) - Under;
            // The level the body moves from (rising) or to (falling).
            var level = rising
                ? body.Points.Any(p => p.Before == null) ? floor : body.Points.Min(p => p.Before!.Value)
                : body.Points.Any(p => p.After == null) ? floor : body.Points.Min(p => p.After!.Value);
            var start = now + body.Start * scale;
            var duration = body.Duration * scale;

            // A body that drains away entirely falls along with a larger body dropping from the same level.
            if (!rising && body.Points.All(p => p.After == null)
                && bodies.FirstOrDefault(b => b != body && b.Points.Count >= Few
                    && b.Points.Any(p => p.After is { } after && p.Before is { } before
                        && MathF.Abs(before - body.Points[0].Before!.Value) < 0.002f && after < before)) is { } into)
            {
                // The draining body takes the larger body's target level and timing, so both
                // surfaces drop as one.
                level = into.Points.First(p => p.After != null).After!.Value;
                start = now + into.Start * scale;
                duration = into.Duration * scale;
            }

            foreach (var point in body.Points)
            {
                var dry = point.Ground - Under;
                motions[point.Cell] = rising
                    ? point.After is { } after
                        ? new Motion(level, after, start, duration, point.Before ?? float.MinValue)
                        : new Motion(point.Before ?? dry, dry, start, duration, float.MinValue)
                    : point.Before is { } before
                        ? new Motion(before, level, start, duration, point.After ?? float.MinValue)
                        : new Motion(dry, point.After ?? dry, start, duration, float.MinValue);
            }
        }
    }

    private sealed class Point
    {
        public (int X, int Z) Cell;
        public float? Before;
        public float? After;
        public float Ground;
        public int? StepsBefore;
        public int? StepsAfter;
        public float Litres;
        public double Arrival;
    }

    private sealed class Body
    {
        public float Duration;
        public readonly List<Point> Points = new();
        public double Start = double.MaxValue;
    }
}
