/*
 * Push adds up a separation vector away from others closer than room and caps it at unit length.
 * Steer bends a move sideways around the nearest other in its path and keeps the move's length.
 */
using System.Numerics;

namespace Valhalla.Core.Combat;

public readonly record struct Obstacle(Vector2 At, float Radius);

public static class Spacing
{
    public static Vector2 Push(Vector2 self, IEnumerable<Vector2> others, float room)
    {
        var push = Vector2.Zero;
        int k = 0;
        foreach (var o in others)
        {
            var d = self - o;
            var len = d.Length();
            if (len >= room) continue;
            // Points less than 1e-3 apart get a direction from k in steps of 2.4 radians, so
            // stacked entities spread out instead of getting a zero vector.
            d = len > 1e-3f ? d / len : new Vector2(MathF.Cos(k * 2.4f + 0.7f), MathF.Sin(k * 2.4f + 0.7f));
            // The weight is 1 up to room/2 and falls linearly to 0 at room; with room 2 and len
            // 1.5 it is 0.5.
            push += d * MathF.Min(1f, 2f * (1f - len / room));
            k++;
        }
        return push.Length() > 1f ? Vector2.Normalize(push) : push;
    }

    public static Vector2 Steer(Vector2 self, Vector2 way, IEnumerable<Vector2> others, float room)
    {
        var length = way.Length();
        if (length < 1e-4f) return way;
        var heading = way / length;
        float nearest = float.MaxValue, lat = 0;
        foreach (var o in others)
        {
            var rel = o - self;
            var along = Vector2.Dot(rel, heading);
            var across = heading.X * rel.Y - heading.Y * rel.X;
            // Only others ahead count, at most 2*room along the heading and under room across it;
            // the nearest along the heading wins.
            if (along <= 0 || along > room * 2 || MathF.Abs(across) >= room || along >= nearest) continue;
            nearest = along;
            lat = across;
        }
        if (nearest == float.MaxValue) return way;
        // Turns away from the side the blocker is on; the sideways weight is 1.5 when it is dead
        // ahead and fades to 0 at room.
        var side = lat > 0 ? -1f : 1f;
        var normal = new Vector2(-heading.Y, heading.X) * side;
        return Vector2.Normalize(heading + normal * 1.5f * (1f - MathF.Abs(lat) / room)) * length;
    }
}
