namespace Valhalla.Core.Gameplay;

/// A piece that has lost its support does not fall the moment the last neighbour goes: it has to stay unsupported for Delay first.
public sealed class Crumbling
{
    public const double Delay = 1;
    private readonly Dictionary<long, double> _since = [];

    /// One tick's verdict: the ones whose time is up, dropped from watch. A piece that has been patched is dropped from watch without having been taken.
    public List<long> Due(IEnumerable<long> unsupported, double now)
    {
        var current = unsupported.ToHashSet();
        // Forgotten rather than carried over: a mended piece starts its wait over if it loses support again.
        foreach (var id in _since.Keys.Where(id => !current.Contains(id)).ToList()) _since.Remove(id);

        var due = new List<long>();
        foreach (var id in current)
        {
            // The clock starts on the first tick a piece is reported; with Delay 1, first seen at
            // 10.0 it is due from 11.0.
            if (!_since.TryGetValue(id, out var began)) _since[id] = began = now;
            if (now - began >= Delay) due.Add(id);
        }
        // Dropped once due; if still reported on a later tick its wait starts again.
        foreach (var id in due) _since.Remove(id);
        return due;
    }
}
