/*
 * Sums threat per id and picks the available id with the most threat, though an active taunt
 * overrides that choice until it expires.
 */
namespace Valhalla.Core.Combat;

public sealed class ThreatTable
{
    private readonly Dictionary<long, float> _threat = new();
    private long _tauntedBy;
    private double _tauntUntil;

    public IReadOnlyDictionary<long, float> Entries => _threat;
    public bool IsEmpty => _threat.Count == 0;

    public void Add(long id, float amount) => _threat[id] = _threat.GetValueOrDefault(id) + amount;

    public void Taunt(long id, float bonus, double until)
    {
        // Puts the taunter above the current maximum; with a max of 40 and a bonus of 10, its
        // threat becomes 50.
        _threat[id] = (_threat.Count == 0 ? 0f : _threat.Values.Max()) + bonus;
        _tauntedBy = id;
        _tauntUntil = until;
    }

    public void Forget(long id) => _threat.Remove(id);
    public void Clear() { _threat.Clear(); _tauntUntil = 0; }

    public long? Target(double now, Func<long, bool> available)
    {
        // The taunt holds only while the taunter still has an entry and is available. Otherwise
        // the strict > keeps the first id in enumeration order when scores tie.
        if (now < _tauntUntil && _threat.ContainsKey(_tauntedBy) && available(_tauntedBy)) return _tauntedBy;
        long? best = null;
        float score = float.MinValue;
        foreach (var (id, s) in _threat)
            if (s > score && available(id)) { best = id; score = s; }
        return best;
    }
}
