namespace Valhalla.Core.Gameplay;

/// Moves between two inventories only take what the receiving side has room for, so nothing is half-moved.
public static class Storage
{
    public static int Move(Inventory from, Inventory to, string item, int amount, int keep = 0)
    {
        // The last keep units stay in the source; a source holding keep or fewer offers nothing.
        var offered = Math.Min(amount, Math.Max(0, from.Count(item) - keep));
        var moved = Math.Min(offered, to.Room(item));
        if (moved <= 0) return 0;
        from.Remove(new Dictionary<string, int> { [item] = moved });
        to.Add(item, moved);
        return moved;
    }
}
