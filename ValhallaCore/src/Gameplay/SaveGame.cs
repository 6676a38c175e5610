using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using Valhalla.Core.Combat;
using Valhalla.Core.Data;
using Valhalla.Core.World;

namespace Valhalla.Core.Gameplay;

/// <summary>
/// The world that outlives a restart: its seed, its clock, what has been changed, and who was carrying what.
/// </summary>
public sealed record SaveGame(
    int Version,
    int Seed,
    float Hours,
    double ElapsedSeconds,
    List<SavedNode> Depleted,
    List<PlacedStation> Stations,
    List<PlacedPiece> Pieces,
    List<SavedCrop> Crops,
    Dictionary<string, SavedPlayer> Players,
    List<GroundDrop> Drops = null,
    List<FelledLog> Logs = null,
    List<SavedGround> Ground = null,
    List<SavedCave> Caves = null,
    List<SavedPaint> Paint = null,
    bool Streams = false,
    bool Ledges = false,
    List<SavedMill> Mills = null,
    List<RockSolid> Rocks = null,
    List<SavedStore> Stores = null,
    List<SavedTread> Treads = null,
    List<SavedDeposit> Deposits = null
)
{
    /// <summary>
    /// Raising this number makes FromJson reject every save written under the old one.
    /// </summary>
    public const int CurrentVersion = 1;

    // Every item renamed since a save was made, old name to new — so a world saved before a rename loads with the names there are now.
    public static readonly IReadOnlyDictionary<string, string> Replaced = new Dictionary<string, string> { ["plank_wall"] = "wood_wall" };

    /// <summary>
    /// A null ground leaves Ground and Paint null, and a null caves leaves Caves and Rocks null, so
    /// RestoreInto skips them. Mill and store counts are copied into new dictionaries so later
    /// changes to the world do not alter the snapshot; the players dictionary is kept as passed.
    /// </summary>
    public static SaveGame Capture(int seed, WorldClock clock, WorldChanges changes, Dictionary<string, SavedPlayer> players, TerrainEdits ground = null, CaveGround caves = null, bool streams = false, bool ledges = false, IEnumerable<SavedDeposit> deposits = null)
        => new(
            Version: CurrentVersion,
            Seed: seed,
            Hours: clock.Hours,
            ElapsedSeconds: clock.ElapsedSeconds,
            Depleted: changes.Depleted.Select(d => new SavedNode(d.Key, d.Value)).ToList(),
            Stations: changes.Stations.ToList(),
            Pieces: changes.Pieces.ToList(),
            Crops: changes.Crops.Select(c => new SavedCrop(c.Key, c.Value.Seed, c.Value.PlantedAt, c.Value.GrowSeconds)).ToList(),
            Players: players,
            Drops: changes.Drops.ToList(),
            Logs: changes.Logs.ToList(),
            Ground: ground == null ? null : ground.Offsets.Select(o => new SavedGround(o.Key.X, o.Key.Z, o.Value)).ToList(),
            Caves: caves == null ? null : caves.Changes.Select(c => new SavedCave(c.Key.X, c.Key.Y, c.Key.Z, c.Value)).ToList(),
            Paint: ground == null ? null : ground.Paint.Select(p => new SavedPaint(p.Key.X, p.Key.Z, p.Value)).ToList(),
            Streams: streams,
            Ledges: ledges,
            Mills: changes.Mills.Select(m => new SavedMill(m.Key, new Dictionary<string, int>(m.Value.Grain), new Dictionary<string, int>(m.Value.Flour), m.Value.Progress)).ToList(),
            Rocks: caves == null ? null : caves.Solids.ToList(),
            Stores: changes.Stores.Select(s => new SavedStore(s.Key, new Dictionary<string, int>(s.Value.Counts))).ToList(),
            Treads: changes.Treads.Select(t => new SavedTread(t.Key.X, t.Key.Z, t.Value)).ToList(),
            Deposits: deposits == null ? null : deposits.ToList());

    /// <summary>
    /// Puts the changes back: spent nodes stay spent until their time, a felled log still lies where it fell, every crop is in the ground and every station and piece where somebody built it. Rocks, carved caves, ground edits and paint come back too when there is somewhere to put them.
    /// </summary>
    public void RestoreInto(WorldChanges changes, TerrainEdits ground = null, CaveGround caves = null)
    {
        // The rocks come back first, before the carved caves are put back.
        if (caves != null)
            foreach (var rock in Rocks ?? new List<RockSolid>()) caves.AddSolid(rock);
        // Then the carved cave cells.
        if (caves != null && Caves != null && Caves.Count > 0)
            caves.Restore(Caves.Select(c => (c.X, c.Y, c.Z, c.Density)));
        // The ground edits go back before anything builds on them — then the paint, so a place that was levelled and painted comes back as it looked.
        if (ground != null && Ground != null && Ground.Count > 0)
            ground.Restore(Ground.Select(g => (g.X, g.Z, g.Offset)));
        if (ground != null && Paint != null && Paint.Count > 0)
            ground.RestorePaint(Paint.Select(p => (p.X, p.Z, p.Kind)));
        // These four lists are read without a null check, so a save must carry them; the later
        // lists fall back to empty.
        foreach (var node in Depleted) changes.Deplete(node.Id, node.Until);
        foreach (var station in Stations) changes.AddStation(station);
        foreach (var piece in Pieces) changes.AddPiece(piece);
        foreach (var crop in Crops) changes.SetCrop(crop.StationId, new PlantedCrop(crop.Seed, crop.PlantedAt, crop.GrowSeconds));
        foreach (var drop in Drops ?? new List<GroundDrop>()) changes.AddDrop(drop);
        foreach (var log in Logs ?? new List<FelledLog>()) changes.SetLog(log);
        // Worn paths come back where they were walked, with the time they were worn.
        foreach (var t in Treads ?? new List<SavedTread>()) changes.Tread((t.X + 0.5f) * 0.5f, (t.Z + 0.5f) * 0.5f, t.When);
        // The stores get back what was put in them.
        foreach (var store in Stores ?? new List<SavedStore>()) foreach (var (item, taken) in store.Items) changes.Store(store.StationId).Add(item, taken);
        // The mills keep what went in and what it made: grain to one side, flour to the other, and how far the grinding had come.
        foreach (var mill in Mills ?? new List<SavedMill>())
        {
            var m = changes.Mill(mill.StationId);
            // Mill counts are set per item, overwriting what the mill already holds, while store
            // contents above are added on top of what is already there.
            foreach (var (item, n) in mill.Grain) m.Grain[item] = n;
            foreach (var (item, n) in mill.Flour) m.Flour[item] = n;
            m.Progress = mill.Progress;
        }
    }

    public string ToJson() => Json.Serialize(this);

    public static SaveGame FromJson(string json)
    {
        var save = Json.Deserialize<SaveGame>(json);
        // Any version other than CurrentVersion is refused outright and the caller gets null, as
        // it does for JSON that deserializes to null; there is no migration between versions.
        if (save == null || save.Version != CurrentVersion) return null;
        return save.WithReplacements();
    }

    /// <summary>What an item is called now, if it has been renamed since this save was made.</summary>
    private static string Now(string item) => Replaced.TryGetValue(item, out var now) ? now : item;

    /// <summary>The same items under the names they have now; counts that end up under one name are added together.</summary>
    private static Dictionary<string, int> Now(Dictionary<string, int> items)
    {
        var renamed = new Dictionary<string, int>();
        // Names are looked up one step only, and counts that meet under one name add up:
        // {"plank_wall": 3, "wood_wall": 2} becomes {"wood_wall": 5}.
        foreach (var (item, n) in items) renamed[Now(item)] = renamed.GetValueOrDefault(Now(item)) + n;
        return renamed;
    }

    /// <summary>
    /// Only piece items, player inventories, drops and store contents are renamed. Pieces and
    /// Players must be present; Drops and Stores may be null and stay null.
    /// </summary>
    private SaveGame WithReplacements() => this with
    {
        Pieces = Pieces.Select(p => p with { Item = Now(p.Item) }).ToList(),
        Players = Players.ToDictionary(kv => kv.Key, kv => kv.Value with { Inventory = Now(kv.Value.Inventory) }),
        Drops = Drops?.Select(d => d with { Item = Now(d.Item) }).ToList(),
        Stores = Stores?.Select(st => st with { Items = Now(st.Items) }).ToList(),
    };

    /// <summary>
    /// Counts and experience are copied into new dictionaries, and the position is stored as [x, y,
    /// z]. With no classes, Main and Second are null.
    /// </summary>
    public static SavedPlayer CapturePlayer(Inventory inventory, SkillSet skills, float x, float y, float z, int look, ClassChoice classes = null, string hand = null, IReadOnlyDictionary<string, string> worn = null)
        => new(
            inventory.Counts.ToDictionary(kv => kv.Key, kv => kv.Value),
            skills.Experience.ToDictionary(kv => kv.Key, kv => kv.Value),
            new[] { x, y, z },
            look,
            classes?.Main,
            classes?.Second,
            hand,
            worn == null ? null : worn.ToDictionary(kv => kv.Key, kv => kv.Value));
}
