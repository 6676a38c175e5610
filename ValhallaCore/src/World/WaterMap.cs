namespace Valhalla.Core.World;

/// <summary>
/// Which of the cells an edit has sunk below sea level hold water: those the open sea
/// reaches, those a lake fills, and those left dry behind a dam or the land around them.
/// </summary>
public sealed class WaterMap
{
    /// <summary>Sea level: the one plane the open sea lies at.</summary>
    public const float Level = 0f;

    /// <summary>Cells an edit sank below sea level that the sea never reached.</summary>
    public IReadOnlyCollection<(int X, int Z)> Dry => _dry;

    /// <summary>Cells the sea floods, mapped to how many cells they lie from the open sea
    /// it came in from: 0 is a cell right beside it.</summary>
    public IReadOnlyDictionary<(int X, int Z), int> Wet => _wet;

    /// <summary>
    /// Cells a lake has filled, and the level it stands at.
    /// </summary>
    public IReadOnlyDictionary<(int X, int Z), float> FromLakes => _fromLakes;

    /// <summary>Whether an edit sank this cell below sea level and the sea never reached it.</summary>
    public bool IsDry(int x, int z) => _dry.Contains((x, z));

    private readonly Dictionary<(int X, int Z), float> _fromLakes = new();
    private readonly HashSet<(int X, int Z)> _dry = new();
    private readonly Dictionary<(int X, int Z), int> _wet = new();

    private static readonly (int Dx, int Dz)[] Around = [(1, 0), (-1, 0), (0, 1), (0, -1)];

    /// <summary>
    /// <paramref name="dams"/> are cells water must not pass: the sea does not flood
    /// them, and a lake neither fills them nor leaks through them.
    /// </summary>
    public static WaterMap Compute(TerrainGenerator terrain, IReadOnlyCollection<(int X, int Z)> dams)
    {
        var result = new WaterMap();
        var spacing = 1f;

        float Height(int x, int z) => terrain.HeightAt(x * spacing, z * spacing);
        // Open sea is ground generated below sea level and still below it after edits. A dam cell
        // never counts, so the sea cannot enter through it.
        bool Sea(int x, int z) => terrain.GeneratedHeightAt(x * spacing, z * spacing) < Level
            && Height(x, z) < Level && !dams.Contains((x, z));

        // Lakes first: edited holes below a lake's level that open onto it.
        FillFromLakes(terrain, dams, result);

        // Every cell an edit has sunk below sea level on what was generated as land.
        var sunk = new HashSet<(int X, int Z)>();
        // Cells generated below sea level are open sea already; only land an edit dug under it
        // counts as sunk.
        foreach (var (x, z) in terrain.Edits.Offsets.Keys)
            if (Height(x, z) < Level && terrain.GeneratedHeightAt(x * spacing, z * spacing) >= Level) sunk.Add((x, z));
        if (sunk.Count == 0) return result;

        // The sea enters through the sunk cells that touch it.
        var flood = new Queue<(int X, int Z)>();
        foreach (var (x, z) in sunk)
        {
            // A dammed cell never seeds or receives the flood, so it ends up in Dry.
            if (dams.Contains((x, z))) continue;
            foreach (var (dx, dz) in Around)
            {
                if (Sea(x + dx, z + dz))
                {
                    result._wet[(x, z)] = 0;
                    flood.Enqueue((x, z));
                    // One sea neighbour is enough, and stopping here enqueues the seed only once.
                    break;
                }
            }
        }

        // And spreads through every sunk cell joined to those, never across a dam.
        while (flood.Count > 0)
        {
            var (x, z) = flood.Dequeue();
            // The queue is breadth-first over four neighbours, so the first count a cell gets is
            // its fewest steps from a seed: a cell two steps in from one gets 2.
            var wet = result._wet[(x, z)] + 1;
            foreach (var (dx, dz) in Around)
            {
                var n = (x + dx, z + dz);
                // Skipping cells already counted enqueues each only once, so the loop ends.
                if (!sunk.Contains(n) || dams.Contains(n) || result._wet.ContainsKey(n)) continue;
                result._wet[n] = wet;
                flood.Enqueue(n);
            }
        }

        // What the sea never reached stays dry.
        foreach (var c in sunk)
            if (!result._wet.ContainsKey(c)) result._dry.Add(c);
        return result;
    }

    private static void FillFromLakes(TerrainGenerator terrain, IReadOnlyCollection<(int X, int Z)> dams, WaterMap map)
    {
        var edited = terrain.Edits.Offsets.Keys.ToList();
        if (edited.Count == 0) return;
        var spacing = 1f;

        float Height(int x, int z) => terrain.HeightAt(x * spacing, z * spacing);

        // Only the lakes near the region any edit touches, not the lakes in the world.
        var minX = edited.Min(p => p.X) * spacing;
        var maxX = edited.Max(p => p.X) * spacing;
        var minZ = edited.Min(p => p.Z) * spacing;
        var maxZ = edited.Max(p => p.Z) * spacing;
        // The search box is the edits' bounds grown by 2 on each side: edits from x=5 to 9 search
        // 3 to 11.
        foreach (var lake in terrain.Lakes.Near(minX - 2f, minZ - 2f, maxX + 2f, maxZ + 2f))
        {
            var level = lake.Level;

            // Inside the lake and generated below its level, so the lake already stands there.
            bool Covers(int x, int z) => lake.Touches(x * spacing, z * spacing) && terrain.GeneratedHeightAt(x * spacing, z * spacing) < level;

            // Below its level and not covered by the lake: an edited hole it could fill.
            bool Hole((int X, int Z) p) => Height(p.X, p.Z) < level && !Covers(p.X, p.Z)
                && !dams.Contains(p);

            var cells = new HashSet<(int X, int Z)>(edited.Where(Hole));
            var seen = new HashSet<(int X, int Z)>();
            foreach (var c in cells)
            {
                if (seen.Contains(c)) continue;

                var piece = new List<(int X, int Z)> { c };
                // This set marks cells already in the piece. The list grows while the loop below
                // walks it, gathering the piece over four neighbours.
                var inPiece = new HashSet<(int X, int Z)> { c };
                var reachesLake = false;
                var leaks = false;

                // A piece is judged by what lies around it: it fills only where it opens
                // onto the lake and nowhere else lower than the lake's level.
                for (var i = 0; i < piece.Count; i++)
                {
                    var (x, z) = piece[i];
                    foreach (var (dx, dz) in Around)
                    {
                        var n = (X: x + dx, Z: z + dz);
                        if (cells.Contains(n))
                        {
                            if (inPiece.Add(n)) piece.Add(n);
                            continue;
                        }
                        if (dams.Contains(n)) continue;

                        // A lake cell opens onto the piece only while still below the level, since
                        // an edit may have raised it. Any other lower ground beside the piece lets
                        // the water out.
                        if (Covers(n.X, n.Z))
                            reachesLake |= Height(n.X, n.Z) < level;
                        else if (Height(n.X, n.Z) < level)
                            leaks = true;
                    }
                }

                foreach (var p in piece) seen.Add(p);
                // A piece fills whole or not at all. Where lakes overlap, the later lake's level
                // overwrites.
                if (reachesLake && !leaks)
                {
                    foreach (var p in piece) map._fromLakes[p] = level;
                }
            }
        }
    }

    /// <summary>Every cell under a block whose bottom reaches below sea level; none where it does not.</summary>
    public static IEnumerable<(int X, int Z)> Dammed(float minX, float minY, float minZ, float maxX, float maxZ)
    {
        // A block resting at or above sea level dams nothing.
        if (minY >= Level) yield break;

        var spacing = 1f;
        // Bounds are rounded to cells and included at both ends: x from 0.4 to 2.6 covers cells 0
        // to 3.
        for (var z = (int)MathF.Round(minZ / spacing); z <= (int)MathF.Round(maxZ / spacing); z++)
        for (var x = (int)MathF.Round(minX / spacing); x <= (int)MathF.Round(maxX / spacing); x++)
            yield return (x, z);
    }
}
