using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>
/// A boulder turned into cave rock: a convex body bounded by flat planes, each four numbers
/// (normal x, y, z and its distance d, so that n·p = d on the plane and n·p &gt; d outside),
/// with the box around it (lower corner X, Y, Z, then upper corner).
/// </summary>
public sealed class RockSolid(long id, float[] planes, float[] box)
{
    /// <summary>The node the rock was made from.</summary>
    public long Id { get; } = id;

    /// <summary>The bounding planes, four numbers each.</summary>
    public float[] Planes { get; } = planes;

    /// <summary>Lower corner in 0..2, upper corner in 3..5.</summary>
    public float[] Box { get; } = box;

    /// <summary>Whether <paramref name="p"/> lies within the box grown by <paramref name="margin"/>.</summary>
    public bool Near(Vector3 p, float margin) =>
        p.X >= Box[0] - margin && p.Y >= Box[1] - margin && p.Z >= Box[2] - margin &&
        p.X <= Box[3] + margin && p.Y <= Box[4] + margin && p.Z <= Box[5] + margin;

    /// <summary>How far <paramref name="p"/> is outside the body, negative inside.</summary>
    public float Distance(Vector3 p)
    {
        var most = float.MinValue;
        for (var i = 0; i + 3 < Planes.Length; i += 4)
            most = MathF.Max(most, Planes[i] * p.X + Planes[i + 1] * p.Y + Planes[i + 2] * p.Z - Planes[i + 3]);
        return most;
    }
}
