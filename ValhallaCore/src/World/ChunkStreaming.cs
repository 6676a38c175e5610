namespace Valhalla.Core.World;

/// <summary>Which chunk columns the world hangs on to, around where its people are.</summary>
public static class ChunkStreaming
{
    /// <summary>Every column within the radius of any centre, nearest first.</summary>
    public static IReadOnlyList<(int, int)> Wanted(
        IReadOnlyList<(int, int)> centres, int radius)
    {
        // Each column keeps its smallest squared distance to any centre. With radius 2 a centre
        // covers 13 columns. No centres gives an empty list.
        var nearest = new Dictionary<(int, int), int>();
        foreach (var (originX, originZ) in centres)
            for (var dz = -radius; dz <= radius; dz++)
            for (var dx = -radius; dx <= radius; dx++)
            {
                var squared = dx * dx + dz * dz;
                if (squared > radius * radius)
                    continue;
                var key = (originX + dx, originZ + dz);
                if (!nearest.TryGetValue(key, out var seen) || squared < seen)
                    nearest[key] = squared;
            }
        // Ties go by z, then x, so the order is always the same.
        return nearest.OrderBy(kv => kv.Value).ThenBy(kv => kv.Key.Item2).ThenBy(kv => kv.Key.Item1)
            .Select(kv => kv.Key).ToList();
    }

    /// <summary>Whether a chunk lies within the radius of any centre.</summary>
    public static bool Keep(
        (int, int) chunk, IReadOnlyList<(int, int)> centres, int radius)
    {
        foreach (var (originX, originZ) in centres)
        {
            var dx = chunk.Item1 - originX;
            var dz = chunk.Item2 - originZ;
            // This is the same circle test as Wanted, so every column Wanted returns is kept.
            if (dx * dx + dz * dz <= radius * radius)
                return true;
        }
        return false;
    }
}
