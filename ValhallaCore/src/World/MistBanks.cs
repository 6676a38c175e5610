namespace Valhalla.Core.World;

public readonly record struct MistBank(float X, float Z, float Ground, float Radius,
    float Threshold, uint Seed)
{
    /// <summary>The fraction of this bank showing at a cloudiness, sliding in
    /// over the first fifth above its threshold rather than stepping on.</summary>
    public float Opacity(float amount) =>
        TerrainNoise.SmoothStep(Threshold, Threshold + 0.2f, amount);
}

public readonly record struct MistPuff(float X, float Y, float Z, float Size, float Phase);

/// <summary>
/// Valleys and hollows holding mist of their own once it turns cloudy: a
/// <see cref="MistBank"/> sits at each <see cref="CellSize"/>-metre block's own
/// deepest spot, and whether that block shows one depends only on how cloudy
/// it is, against its own threshold.
/// <para>
/// Deterministic in position and seed, so every peer agrees on the same banks
/// without sending them.
/// </para>
/// </summary>
public static class MistBanks
{
    public const float CellSize = 56f;

    /// <summary>
    /// Nine samples at 0.2, 0.5 and 0.8 of the block, each jittered by up to a tenth, so all lie
    /// inside it, about 5.6 to 50.4 m in.
    /// </summary>
    public static MistBank InCell(int cx, int cz, uint seed, Func<float, float, float> ground)
    {
        float bx = 0, bz = 0, deepest = float.MaxValue, sum = 0;
        for (int ii = 0; ii < 3; ii++)
        {
            for (int jj = 0; jj < 3; jj++)
            {
                // Jittered, not a pure 3x3 grid: a cell-aligned grid puts one
                // sample exactly on each shared edge with the block either
                // side, so their deepest points come out identical and only
                // one of the two ever draws a bank between them.
                var x = (cx + 0.2f + 0.3f * ii
                    + (TerrainNoise.Hash01(cx * 3 + ii, cz * 3 + jj, seed ^ 81u) - 0.5f) * 0.2f) * CellSize;
                var z = (cz + 0.2f + 0.3f * jj
                    + (TerrainNoise.Hash01(cz * 3 + jj, cx * 3 + ii, seed ^ 82u) - 0.5f) * 0.2f) * CellSize;
                // Ground below zero counts as zero, so a bank never sits lower than that and deep
                // drops do not inflate relief.
                var height = MathF.Max(ground(x, z), 0);
                sum += height;
                if (height < deepest) (bx, bz, deepest) = (x, z, height);
            }
        }
        // Mean minus deepest, full at 4 m: a mean of 10 with a deepest of 8 gives 0.5. The
        // threshold below then spans 0 to 0.95, so full opacity can need an amount of up to 1.15.
        var relief = Math.Clamp((sum / 9 - deepest) / 4, 0f, 1f);
        // Lowered where relief is high, so a block with a real hollow shows
        // its bank at less cloudiness than a flat block with the same seeded
        // headroom.
        var threshold = TerrainNoise.Hash01(cx, cz, seed ^ 83u) * 0.75f + (1 - relief) * 0.2f;
        // Between 12 and 28 m.
        var radius = 12 + 16 * TerrainNoise.Hash01(cz, cx, seed ^ 84u);
        // Overflow in these products wraps in the default unchecked context.
        var bankSeed = (uint)(cx * 73856093 ^ cz * 19349663) ^ seed;
        return new MistBank(bx, bz, deepest, radius, threshold, bankSeed);
    }

    public static IEnumerable<MistPuff> Puffs(MistBank bank, Func<float, float, float> ground)
    {
        // Radius 12 gives 15 puffs, and radius 28 gives 24.
        var count = 8 + (int)(bank.Radius * 0.6f);
        // A per-bank stretch and rotation, so neighbouring banks don't all
        // point the same way.
        var stretch = 0.6f + 0.8f * TerrainNoise.Hash01(1, 2, bank.Seed);
        // Half a turn is enough, since the stretched ellipse looks the same turned by π.
        var turn = TerrainNoise.Hash01(3, 4, bank.Seed) * MathF.PI;
        var (c, s) = (MathF.Cos(turn), MathF.Sin(turn));
        for (int ii = 0; ii < count; ii++)
        {
            var angle = TerrainNoise.Hash01(ii, 10, bank.Seed) * MathF.PI * 2;
            // The square root spreads puffs evenly over the disc instead of bunching them at the
            // centre.
            var r = MathF.Sqrt(TerrainNoise.Hash01(ii, 11, bank.Seed)) * bank.Radius;
            // Stretching x and squashing z by the same factor keeps the bank's area.
            float lx = MathF.Cos(angle) * r * stretch, lz = MathF.Sin(angle) * r / stretch;
            float x = bank.X + lx * c - lz * s, z = bank.Z + lx * s + lz * c;
            var floor = MathF.Max(ground(x, z), 0);
            var edge = r / bank.Radius;
            // Puffs shrink and sit lower toward the edge, so the bank reads as
            // taller in the middle than at its rim.
            var size = (7f + 7f * TerrainNoise.Hash01(ii, 12, bank.Seed)) * (1 - 0.4f * edge);
            // Never below the bank's own ground, so puffs over a drop stay level with the hollow.
            var y = MathF.Max(floor, bank.Ground) + 0.8f + 2.2f * TerrainNoise.Hash01(ii, 13, bank.Seed) * (1 - edge);
            yield return new MistPuff(x, y, z, size, TerrainNoise.Hash01(ii, 14, bank.Seed));
        }
    }
}
