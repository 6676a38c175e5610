namespace Valhalla.Core.Gameplay;

/// <summary>What the players have changed in the world: built pieces, benches and what they hold,
/// drops, felled logs and crops, plus the per-site state the world itself can't have — how many
/// times a node's been hit, which nodes are depleted, where the ground has been trodden.</summary>
public sealed class WorldChanges
{
    /// <summary>How long, in seconds, a trodden cell stays visible as a trail.</summary>
    public const double TrailSeconds = 1200d;

    /// <summary>
    /// This only holds nodes hit at least once and not yet depleted; depleting removes the entry.
    /// </summary>
    private readonly Dictionary<long, int> _hits = [];
    private readonly Dictionary<long, double> _depletedUntil = [];
    private readonly List<PlacedStation> _stations = [];
    private long _nextStationId = 1;

    private readonly Dictionary<long, PlacedPiece> _pieces = [];
    private long _nextPieceId = 1;

    /// <summary>Everything built and still standing.</summary>
    public IReadOnlyCollection<PlacedPiece> Pieces => _pieces.Values;

    /// <summary>Loose items on the ground. They keep their id once they're in <see cref="_drops"/>,
    /// so a client can tell "that's the pouch I just saw" from "that's a new one".</summary>
    private readonly Dictionary<long, GroundDrop> _drops = [];
    private long _nextDropId = 1;

    /// <summary>Everything there is to pick up.</summary>
    public IReadOnlyCollection<GroundDrop> Drops => _drops.Values;

    /// <summary>Put <paramref name="amount"/> of one item on the ground under a fresh id.</summary>
    public GroundDrop AddDrop(string item, int amount, float x, float y, float z)
    {
        var drop = new GroundDrop(_nextDropId++, item, amount, x, y, z);
        _drops[drop.Id] = drop;
        return drop;
    }

    /// <summary>Register a drop under an id it was given earlier — a server remembering its run
    /// state, or a client reacting to one. Newly given ids never collide with these.</summary>
    public void AddDrop(GroundDrop drop)
    {
        _drops[drop.Id] = drop;
        // Math.Max keeps fresh ids past every registered one: with the next id at 3, registering
        // drop 10 moves it to 11, and registering drop 2 afterwards leaves it at 11.
        _nextDropId = Math.Max(_nextDropId, drop.Id + 1);
    }

    /// <summary>Take a drop off the ground — it was picked up. Null if it was never there.</summary>
    public GroundDrop? RemoveDrop(long id) => _drops.Remove(id, out var drop) ? drop : null;

    /// <summary>Felled trees lying where they fell.</summary>
    public IReadOnlyCollection<FelledLog> Logs => _logs.Values;

    private readonly Dictionary<long, FelledLog> _logs = [];
    private long _nextLogId = 1;

    /// <summary>A fresh id for a log.</summary>
    public long NextLogId() => _nextLogId++;

    /// <summary>The log with that id, if it's still on the ground.</summary>
    public FelledLog? Log(long id) => _logs.GetValueOrDefault(id);

    /// <summary>Add a log under the id it was given; never collides with an id handed out after.</summary>
    public void SetLog(FelledLog log)
    {
        _logs[log.Id] = log;
        _nextLogId = Math.Max(_nextLogId, log.Id + 1);
    }

    /// <summary>A log is gone.</summary>
    public void RemoveLog(long id) => _logs.Remove(id);

    /// <summary>What's been planted in this world, by the bench it's growing at.</summary>
    public IReadOnlyDictionary<long, PlantedCrop> Crops => _crops;

    private readonly Dictionary<long, PlantedCrop> _crops = [];
    private readonly Dictionary<long, MillStore> _mills = [];
    private readonly Dictionary<long, Inventory> _stores = [];

    /// <summary>Set what a bench's field now holds — or nothing, when
    /// <paramref name="crop"/> is <c>null</c>.</summary>
    public void SetCrop(long stationId, PlantedCrop? crop)
    {
        if (crop is null) _crops.Remove(stationId);
        else _crops[stationId] = crop;
    }

    /// <summary>Where the ground has been trodden, and when.</summary>
    public IReadOnlyDictionary<(int X, int Z), double> Treads => _treads;

    /// <summary>
    /// Keys are half-metre cell indices from Floor(coord / 0.5), so negative coordinates get their
    /// own cells: x = -0.2 falls in cell -1, whose centre is -0.25, not in cell 0.
    /// </summary>
    private readonly Dictionary<(int, int), double> _treads = [];

    /// <summary>Mark the half-metre cell under (<paramref name="x"/>, <paramref name="z"/>) as trodden at <paramref name="now"/>.</summary>
    public void Tread(float x, float z, double now) =>
        _treads[((int)MathF.Floor(x / 0.5f), (int)MathF.Floor(z / 0.5f))] = now;

    /// <summary>Trodden cells whose centre lies within <paramref name="radius"/>: centre x, centre z and when.</summary>
    public IEnumerable<(float X, float Z, double When)> TreadsNear(float x, float z, float radius) =>
        _treads
            .Select(kv => ((kv.Key.Item1 + 0.5f) * 0.5f, (kv.Key.Item2 + 0.5f) * 0.5f, kv.Value))
            .Where(t => (t.Item1 - x) * (t.Item1 - x) + (t.Item2 - z) * (t.Item2 - z) <= radius * radius);

    /// <summary>How much of a trail is left, from 1 just trodden to 0 after <see cref="TrailSeconds"/>.</summary>
    public static float TrailLeft(double trodden, double now) =>
        (float)Math.Clamp(1d - (now - trodden) / TrailSeconds, 0d, 1d);

    /// <summary>Drop cells trodden longer ago than <see cref="TrailSeconds"/>.</summary>
    public void ForgetOldTreads(double now)
    {
        // The keys are copied to a list first because removing from a dictionary while enumerating
        // it throws. A cell exactly TrailSeconds old is kept, with TrailLeft at 0.
        foreach (var cell in _treads.Where(kv => now - kv.Value > TrailSeconds).Select(kv => kv.Key).ToList())
            _treads.Remove(cell);
    }

    /// <summary>Each bench's storage, by bench id.</summary>
    public IReadOnlyDictionary<long, Inventory> Stores => _stores;

    /// <summary>The storage of a bench, made on first use; a positive <paramref name="slots"/> sets its capacity.</summary>
    public Inventory Store(long stationId, int slots = 0)
    {
        // A read also creates an empty store, which Stores then lists. A slots of 0 or less leaves
        // the capacity as it is.
        if (!_stores.TryGetValue(stationId, out var store)) _stores[stationId] = store = new Inventory();
        if (slots > 0) store.Capacity = slots;
        return store;
    }

    /// <summary>Each mill's contents, by bench id.</summary>
    public IReadOnlyDictionary<long, MillStore> Mills => _mills;

    /// <summary>The contents of a mill, made on first use.</summary>
    public MillStore Mill(long stationId)
    {
        // Like Store, a read creates an entry that Mills then lists.
        if (!_mills.TryGetValue(stationId, out var mill)) _mills[stationId] = mill = new MillStore();
        return mill;
    }

    /// <summary>Build a piece under a fresh id.</summary>
    public PlacedPiece AddPiece(string item, float x, float y, float z, float rotationY, bool anchored = false)
    {
        var piece = new PlacedPiece(_nextPieceId++, item, x, y, z, rotationY, anchored);
        _pieces[piece.Id] = piece;
        return piece;
    }

    /// <summary>Register a piece under the id it was given earlier.</summary>
    public void AddPiece(PlacedPiece piece)
    {
        _pieces[piece.Id] = piece;
        _nextPieceId = Math.Max(_nextPieceId, piece.Id + 1);
    }

    /// <summary>Take a piece down. Null if it was never there.</summary>
    public PlacedPiece? RemovePiece(long id) => _pieces.Remove(id, out var piece) ? piece : null;

    /// <summary>Change whether a piece is anchored; false if it doesn't exist or already is so.</summary>
    public bool SetAnchored(long id, bool anchored)
    {
        if (!_pieces.TryGetValue(id, out var piece) || piece.Anchored == anchored) return false;
        // The piece is a record, so the changed copy made by with has to be written back.
        _pieces[id] = piece with { Anchored = anchored };
        return true;
    }

    /// <summary>Pieces within <paramref name="radius"/> on the ground plane.</summary>
    public IEnumerable<PlacedPiece> PiecesNear(float x, float z, float radius) =>
        _pieces.Values.Where(p => (p.X - x) * (p.X - x) + (p.Z - z) * (p.Z - z) <= radius * radius);

    /// <summary>Depleted nodes and when each grows back.</summary>
    public IReadOnlyDictionary<long, double> Depleted => _depletedUntil;

    /// <summary>Every bench that has been placed and not removed.</summary>
    public IReadOnlyList<PlacedStation> Stations => _stations;

    public bool IsDepleted(long nodeId) => _depletedUntil.ContainsKey(nodeId);

    /// <summary>How many times a node has been hit since it last depleted.</summary>
    public int HitsOn(long nodeId) => _hits.GetValueOrDefault(nodeId);

    /// <summary>Hit a node once; true when that hit depletes it until <paramref name="now"/> + <paramref name="respawnSeconds"/>.</summary>
    public bool Hit(long nodeId, int hitsToDeplete, double now, double respawnSeconds)
    {
        var hits = _hits.GetValueOrDefault(nodeId) + 1;
        if (hits < hitsToDeplete)
        {
            _hits[nodeId] = hits;
            return false;
        }
        // The counter is dropped on depletion so the next cycle starts from zero. A hitsToDeplete
        // of 1 or less depletes on the first hit.
        _hits.Remove(nodeId);
        _depletedUntil[nodeId] = now + respawnSeconds;
        return true;
    }

    /// <summary>Nodes whose time is up: no longer depleted, returned so they can be shown again.</summary>
    public List<long> Regrow(double now)
    {
        // The ids are listed before removal for the same reason as ForgetOldTreads. A node regrows
        // when its time equals now.
        var regrown = _depletedUntil.Where(kv => kv.Value <= now).Select(kv => kv.Key).ToList();
        foreach (var nodeId in regrown) _depletedUntil.Remove(nodeId);
        return regrown;
    }

    /// <summary>Place a bench under a fresh id.</summary>
    public PlacedStation Place(string item, float x, float y, float z, float rotationY)
    {
        var station = new PlacedStation(_nextStationId++, item, x, y, z, rotationY);
        _stations.Add(station);
        return station;
    }

    public void Deplete(long nodeId, double until) => _depletedUntil[nodeId] = until;

    /// <summary>
    /// No finite clock reaches double.MaxValue, so Regrow never returns such a node; only
    /// MarkRegrown or a later Deplete clears it.
    /// </summary>
    public void MarkDepleted(long nodeId) => _depletedUntil[nodeId] = double.MaxValue;

    public void MarkRegrown(long nodeId) => _depletedUntil.Remove(nodeId);

    /// <summary>Register a bench under the id it was given earlier; an id already known isn't added twice.</summary>
    public void AddStation(PlacedStation station)
    {
        // This is a linear scan over the benches. The next id still advances even when the bench
        // was already known.
        if (_stations.All(s => s.Id != station.Id)) _stations.Add(station);
        _nextStationId = Math.Max(_nextStationId, station.Id + 1);
    }

    /// <summary>Remove a bench with its storage, mill and crop; returns what it held, by item.</summary>
    public Dictionary<string, int> RemoveStation(long stationId)
    {
        var spilled = new Dictionary<string, int>();
        // An unknown bench returns an empty result and leaves any store, mill or crop under that
        // id in place.
        if (_stations.RemoveAll(s => s.Id == stationId) == 0) return spilled;
        if (_stores.Remove(stationId, out var store)) Spill(store.Counts);
        if (_mills.Remove(stationId, out var mill))
        {
            Spill(mill.Grain);
            Spill(mill.Flour);
        }
        _crops.Remove(stationId);
        return spilled;

        void Spill(IEnumerable<KeyValuePair<string, int>> items)
        {
            foreach (var (item, count) in items)
                if (count > 0) spilled[item] = spilled.GetValueOrDefault(item) + count;
        }
    }

    /// <summary>The kinds of bench within <paramref name="radius"/> on the ground plane.</summary>
    public HashSet<string> StationsNear(float x, float z, float radius) =>
        _stations.Where(s => (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) <= radius * radius)
            .Select(s => s.Item)
            .ToHashSet();
}
