using System;
using System.Collections.Generic;
using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>Dirt trails between settlements, one wandering route per linked pair of places.</summary>
public sealed class PathNetwork
{
    /// <summary>
    /// Insert pads each segment's box by twice this width. That makes DistanceTo exact up to 3.2 m.
    /// Farther out, a nearer segment filed only in another cell can be missed.
    /// </summary>
    public const float Width = 1.6f;
    const float CellSize = 32f, SegmentLength = 12f;
    readonly Dictionary<(int, int), List<(Vector2 A, Vector2 B)>> _cells = new();
    public List<Vector2[]> Routes { get; } = new();

    /// <param name="links">Place-name pairs, one per trail.</param>
    public PathNetwork(WorldMap map, IEnumerable<IReadOnlyList<string>> links)
    {
        int n = 0;
        foreach (IReadOnlyList<string> link in links)
        {
            // The seed follows each link's position in the sequence, so reordering the links
            // changes the shape of every later trail.
            Vector2[] route = Route(map.Place(link[0]).Position, map.Place(link[1]).Position, map.Seed + (uint)n++);
            Routes.Add(route);
            for (int i = 0; i + 1 < route.Length; i++) Insert(route[i], route[i + 1]);
        }
    }

    /// <summary>Distance from the nearest trail segment filed in this point's cell; <see cref="float.MaxValue"/> where there is none.</summary>
    public float DistanceTo(float x, float z)
    {
        Vector2 at = new(x, z);
        if (!_cells.TryGetValue(Cell(at), out List<(Vector2 A, Vector2 B)>? bucket)) return float.MaxValue;
        float d = float.MaxValue;
        foreach ((Vector2 a, Vector2 b) in bucket) d = MathF.Min(d, DistanceToSegment(at, a, b));
        return d;
    }

    /// <summary>Real trails wander between their two ends. The wander is fixed rather than random, so a settlement's routes never differ between loads.</summary>
    static Vector2[] Route(Vector2 from, Vector2 to, uint seed)
    {
        float length = Vector2.Distance(from, to);
        // At least two segments, so even a short trail gets a bend. A 100 m trail gets (int)(100 /
        // 12) = 8 segments of 12.5 m.
        int segments = Math.Max(2, (int)(length / SegmentLength));
        Vector2 normal = Vector2.Normalize(new Vector2(-(to.Y - from.Y), to.X - from.X));
        var route = new Vector2[segments + 1];
        for (int i = 0; i <= segments; i++)
        {
            float t = (float)i / segments;
            // The bend fades out at both ends so the track meets each settlement exactly.
            float bend = TerrainNoise.Fbm(t * length / 140f, 3.7f, 3, seed) * MathF.Min(60f, length * 0.12f) * MathF.Sin(t * MathF.PI);
            route[i] = Vector2.Lerp(from, to, t) + normal * bend;
        }
        return route;
    }

    void Insert(Vector2 a, Vector2 b)
    {
        // Padding the box files the segment in every cell a nearby point could fall in.
        Vector2 lo = Vector2.Min(a, b) - new Vector2(Width * 2);
        Vector2 hi = Vector2.Max(a, b) + new Vector2(Width * 2);
        for (int cz = (int)MathF.Floor(lo.Y / CellSize); cz <= (int)MathF.Floor(hi.Y / CellSize); cz++)
        for (int cx = (int)MathF.Floor(lo.X / CellSize); cx <= (int)MathF.Floor(hi.X / CellSize); cx++)
        {
            if (!_cells.TryGetValue((cx, cz), out List<(Vector2 A, Vector2 B)>? bucket)) _cells[(cx, cz)] = bucket = new();
            bucket.Add((a, b));
        }
    }

    static (int, int) Cell(Vector2 p) => ((int)MathF.Floor(p.X / CellSize), (int)MathF.Floor(p.Y / CellSize));

    static float DistanceToSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 ab = b - a;
        // Clamping keeps the nearest point on the segment itself rather than on the infinite line.
        float t = float.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }
}
