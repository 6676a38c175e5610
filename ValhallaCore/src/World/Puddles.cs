/*
 * Raises low ground to a fixed water level where it lies in a small closed basin. Fill snaps a
 * point onto a 2 m grid and asks Small about nearby grid points. Small finds the 64 m tile holding
 * a point and builds that tile's basin set once through Find, caching it per tile. Find samples
 * the ground callback over the tile plus a margin and flood-fills connected low points to pick the
 * basins kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Valhalla.Core.World;

/// <summary>A low place in dry ground holds its own water. Only a small one.</summary>
public sealed class Puddles
{
    /// <summary>A grid square's area is 2 x 2 = 4 m².</summary>
    public const float MaxArea = 400f;
    /// <summary>
    /// Filled is the water level: ground below it counts as low, and a puddle lifts ground up to
    /// it.
    /// </summary>
    const float Tile = 64f, Margin = 32f, Step = 2f, Filled = 0.4f;

    readonly Func<float, float, float> _ground;
    readonly ConcurrentDictionary<(int, int), HashSet<(int, int)>?> _tiles = new();

    public Puddles(Func<float, float, float> ground) => _ground = ground;

    public float Fill(float x, float z, float h)
    {
        // Ground already at or above the water level is returned unchanged, and so is ground more
        // than 1.5 below zero.
        if (h >= Filled || h < -1.5f) return h;
        int gx = (int)MathF.Floor(x / Step), gz = (int)MathF.Floor(z / Step);
        // The grid point at or below (x, z) and its three neighbours further along x and z are
        // checked, so a point between grid points is water if any corner is.
        for (int dz = 0; dz <= 1; dz++)
            for (int dx = 0; dx <= 1; dx++)
                if (Small(gx + dx, gz + dz)) return MathF.Max(h, Filled);
        return h;
    }

    bool Small(int gx, int gz)
    {
        float x = gx * Step, z = gz * Step;
        var tile = ((int)MathF.Floor(x / Tile), (int)MathF.Floor(z / Tile));
        return _tiles.GetOrAdd(tile, Find)!.Contains((gx, gz));
    }

    HashSet<(int, int)>? Find((int, int) tile)
    {
        var found = new HashSet<(int, int)>();
        // Sampling starts one margin before the tile: for tile (1, 0), x0 = (64 - 32) / 2 = 16 and
        // z0 = -16, with n = 128 / 2 = 64 points per side.
        int x0 = (int)MathF.Floor((tile.Item1 * Tile - Margin) / Step);
        int z0 = (int)MathF.Floor((tile.Item2 * Tile - Margin) / Step);
        int n = (int)((Tile + Margin * 2) / Step);
        var heights = new float[n, n];
        var dry = new bool[n, n];
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                heights[x, z] = _ground((x0 + x) * Step, (z0 + z) * Step);
                dry[x, z] = heights[x, z] < Filled;
            }

        var seen = new bool[n, n];
        // The cap is counted in grid points: 400 / 4 = 100.
        int cap = (int)(MaxArea / (Step * Step));
        for (int z = 0; z < n; z++)
            for (int x = 0; x < n; x++)
            {
                if (!dry[x, z] || seen[x, z]) continue;
                var cells = new List<(int, int)>();
                var queue = new Queue<(int, int)>();
                queue.Enqueue((x, z));
                seen[x, z] = true;
                bool edge = false;
                while (queue.Count > 0)
                {
                    (int cx, int cz) = queue.Dequeue();
                    cells.Add((cx, cz));
                    if (cx == 0 || cz == 0 || cx == n - 1 || cz == n - 1) edge = true;
                    foreach ((int dx, int dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                    {
                        int nx = cx + dx, nz = cz + dz;
                        if (nx >= 0 && nz >= 0 && nx < n && nz < n && dry[nx, nz] && !seen[nx, nz]) { seen[nx, nz] = true; queue.Enqueue((nx, nz)); }
                    }
                }
                // A basin reaching the sampled border is not closed, and one with too much ground below sea level is left to the sea.
                int wet = cells.Count(c => heights[c.Item1, c.Item2] < 0f);
                // Only points below zero count against the cap, so a basin of 150 low points with
                // 80 below zero is kept.
                if (edge || wet > cap) continue;
                // Points are stored in world grid coordinates and may lie in the margin outside
                // this tile.
                foreach ((int cx, int cz) in cells) found.Add((x0 + cx, z0 + cz));
            }
        return found;
    }
}
