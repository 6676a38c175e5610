namespace Valhalla.Core.World;

/// <param name="Time">World seconds the flash lands at.</param>
/// <param name="X">Where the ground is struck.</param>
/// <param name="Seed">What the bolt's jags are drawn from, so the same flash is
/// the same picture on both peers and on every frame of its own render.</param>
public readonly record struct LightningStrike(double Time, float X, float Z, uint Seed);

/// <summary>
/// When lightning strikes, as a function of the seed and the time and nothing
/// else, so every peer sees the same flash without sending it. No record of a
/// past strike is kept anywhere.
/// </summary>
public static class Lightning
{
    /// <summary>Metres across each strikeable cell.</summary>
    public const float CellSize = 800f;
    /// <summary>Seconds in each slot strikes are decided on.</summary>
    public const double SlotSeconds = 5;
    /// <summary>The odds a cell strikes in any one slot.</summary>
    public const float Chance = 0.03f;
    /// <summary>Metres inside which a peer acts on a strike rather than ignoring
    /// it.</summary>
    public const float FellRange = 180f;

    /// <summary>The strikes at world times in [<paramref name="from"/>,
    /// <paramref name="to"/>), within <paramref name="range"/> of a point.</summary>
    public static List<LightningStrike> Between(uint seed, double from, double to,
        float x, float z, float range)
    {
        var strikes = new List<LightningStrike>();
        if (to <= from) return strikes;
        // The slot holding `to` is read because a strike can fall anywhere in its slot. From 12 to
        // 17 reads slots 2 and 3, keeps a strike at 16 and drops one at 18.
        var first = (long)Math.Floor(from / SlotSeconds);
        var last = (long)Math.Floor(to / SlotSeconds);
        // A square of cells around the range, which the circle test below trims.
        int minCellX = Cell(x - range), maxCellX = Cell(x + range);
        int minCellZ = Cell(z - range), maxCellZ = Cell(z + range);
        for (long slot = first; slot <= last; slot++)
        {
            // The long is cut to 32 bits before mixing, so slots 2^32 apart, about 680 years at 5
            // s, share a salt.
            var salt = (uint)slot * 2654435761u ^ seed;
            for (int cx = minCellX; cx <= maxCellX; cx++)
            for (int cz = minCellZ; cz <= maxCellZ; cz++)
            {
                // At 3% per 5 s slot, one cell strikes about every 167 s on average.
                if (TerrainNoise.Hash01(cx, cz, salt) >= Chance) continue;
                // Salts +1 to +4 give separate draws for time, position and bolt seed.
                var time = (slot + TerrainNoise.Hash01(cx, cz, salt + 1)) * SlotSeconds;
                if (time < from || time >= to) continue;
                var strikeX = (cx + TerrainNoise.Hash01(cx, cz, salt + 2)) * CellSize;
                var strikeZ = (cz + TerrainNoise.Hash01(cx, cz, salt + 3)) * CellSize;
                var ddx = strikeX - x;
                var ddz = strikeZ - z;
                if (ddx * ddx + ddz * ddz > range * range) continue;
                // Bolt seed scaled to 24 bits and lifted by one off zero.
                strikes.Add(new LightningStrike(time, strikeX, strikeZ,
                    (uint)(TerrainNoise.Hash01(cx, cz, salt + 4) * 16777216f) + 1));
            }
        }
        // Ordered by slot, then cell, so strikes inside one slot are not sorted by time.
        return strikes;
    }

    /// <summary>Which cell holds <paramref name="v"/> on either side of zero.</summary>
    static int Cell(float v) => (int)MathF.Floor(v / CellSize);
}
