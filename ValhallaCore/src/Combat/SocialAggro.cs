/*
 * Collects the ids of creatures that are not fighting, share the faction, stand within radius of
 * the point and pass the caller's clear check between the two positions; a null check lets every
 * candidate through.
 */
using System.Numerics;

namespace Valhalla.Core.Combat;

public static class SocialAggro
{
    public readonly record struct Other(long Id, Vector2 Position, string Faction, bool Fighting);

    public static List<long> Joiners(Vector2 at, string faction, float radius,
        IEnumerable<Other> others, Func<Vector2, Vector2, bool> clear)
    {
        var joiners = new List<long>();
        foreach (var o in others)
            if (!o.Fighting && o.Faction == faction
                && Vector2.Distance(at, o.Position) <= radius && (clear?.Invoke(at, o.Position) ?? true))
                joiners.Add(o.Id);
        return joiners;
    }
}
