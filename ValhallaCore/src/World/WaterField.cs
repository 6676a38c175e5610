namespace Valhalla.Core.World;

/// <summary>
/// What the world's water is at a point — the answer the render, the wade test and
/// the compass all read, so they cannot disagree.
/// </summary>
public sealed class WaterField
{
    private readonly TerrainGenerator _terrain;
    private readonly FlowMap _flow;
    private readonly WaterMap _pits;

    public WaterField(TerrainGenerator terrain, FlowMap flow, WaterMap pits)
    {
        _terrain = terrain;
        _flow = flow;
        _pits = pits;
    }

    public TerrainGenerator Terrain => _terrain;

    /// <summary>The channels' own carving — the bed the water is over.</summary>
    public FlowMap Flow => _flow;

    /// <summary>The edited cells the sea has flooded and the lakes have filled.</summary>
    public WaterMap Pits => _pits;

    /// <summary>
    /// The water's <i>surface</i> at a point — a stream's own where one runs there, else
    /// the mean of the water standing on the grid points around it — or <c>null</c> where
    /// that surface is not above the ground.
    /// </summary>
    public float? SurfaceAt(float x, float z)
    {
        // Grid points lie one unit apart, and the loop visits those around the point: four for
        // x=2.5, z=3.5, two for x=2.5, z=3, and one where both are whole.
        var cell = 1f;
        float sum = 0f;
        var ponds = 0;
        var first = (int)System.MathF.Floor(z / cell);
        var last = (int)System.MathF.Ceiling(z / cell);
        var left = (int)System.MathF.Floor(x / cell);
        var right = (int)System.MathF.Ceiling(x / cell);
        for (var sz = first; sz <= last; sz++)
        {
            for (var sx = left; sx <= right; sx++)
            {
                var s = At(sx * cell, sz * cell);
                // Points with no water or with sea are skipped, so only lake, stream and led water
                // enter the mean.
                if (s is not { Kind: not WaterKind.Sea })
                {
                    continue;
                }
                sum += s.Value.Surface;
                ponds++;
            }
        }

        var centre = At(x, z);
        // A stream at the point itself wins over the neighbours' mean, so a channel keeps its own
        // level.
        var surface = centre is { Kind: WaterKind.Stream } c ? c.Surface : ponds > 0 ? sum / ponds : (float?)null;
        if (surface is not { } level) return null;

        // Where the surface does not stand above the land, there is no water.
        return level <= _terrain.OpenHeightAt(x, z) ? null : level;
    }

    /// <summary>
    /// The water at a point carrying its <i>kind</i> and flow, or <c>null</c> where there
    /// is none. What wading reads off it, and what the terminal's compass points along.
    /// </summary>
    public Water? At(float x, float z)
    {
        var spacing = 1f;
        // MathF.Round rounds halves to even, so x=2.5 falls in cell 2 and x=3.5 in cell 4.
        var cell = ((int)System.MathF.Round(x / spacing), (int)System.MathF.Round(z / spacing));

        // The ground is read once: every water below is measured against this bed.
        var bed = _terrain.OpenHeightAt(x, z);

        // The generated height marks the coastline: below 0 the sea is open there.
        var generatedHeight = _terrain.GeneratedHeightAt(x, z);
        var best = (Water?)null;
        void consider(WaterKind kind, float surface, float litres = 0f, float dirX = 0f, float dirZ = 0f)
        {
            // Only water strictly above the bed counts, and the highest surface wins. On a tie the
            // one considered first is kept, so the order of the checks below decides the kind.
            if (surface > bed && (best is not { } b || surface > b.Surface))
                best = new Water(kind, surface, surface - bed, litres, dirX, dirZ);
        }

        // The sea: the open ocean, or a basin the sea got into, at the one level.
        if (bed < 0f && (generatedHeight < 0f || _pits.Wet.ContainsKey(cell))) consider(WaterKind.Sea, 0f);

        // Lakes, which the flow map does not carve — only those near here, and only where
        // the generated ground lies below their level.
        foreach (var l in _terrain.Lakes.Near(x, z, x, z))
            if (l.Touches(x, z) && generatedHeight < l.Level) consider(WaterKind.Lake, _flow.LakeLevel(l));

        // Edited basins a lake has filled.
        if (_pits.FromLakes.TryGetValue(cell, out var fromLake)) consider(WaterKind.Lake, fromLake);

        // Below a channel is a river.
        if (_flow.InBed(x, z) is { } stream)
            consider(WaterKind.Stream, stream.Surface, stream.Litres, stream.DirX, stream.DirZ);

        // A spring too small to have cut its channel yet is water led over bare ground.
        if (_flow.Cells.TryGetValue(cell, out var led))
            consider(WaterKind.Led, led.Surface, led.Litres, led.DirX, led.DirZ);

        // Null when no candidate stood above the bed.
        return best;
    }
}
