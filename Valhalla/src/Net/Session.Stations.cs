using Godot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;

namespace Valhalla.Net;

public partial class Session : Node
{
    //
    // The millstones turn on the host, which reports each mill to the
    // clients every half second while it has grain in it.
    //

    /// <summary>
    /// The host puts a player's grain into a mill and takes out what has been
    /// ground, in one request, because the panel is one panel.
    /// </summary>
    private void HandleMill(long peer, long stationId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
        if (!RateLimit(peer, 400, nameof(HandleMill))) return;
        var station = Changes.Stations.FirstOrDefault(s => s.Id == stationId && s.Item == "water_mill");
        if (station is null) return;

        var g = player.GlobalPosition;
        // Within 5 units across the ground; height is ignored.
        if (new Vector2(station.X - g.X, station.Z - g.Z).Length() > 5f) return;

        var data = Main.Data;
        var mill = Changes.Mill(stationId);
        // Ground flour comes out before grain goes in, so one request both empties and refills the
        // mill.
        var taken = Milling.Take(mill, state.Inventory);
        var loaded = Milling.Load(data, mill, state.Inventory);

        var lines = taken.Select(t => $"+{t.Value} {data.Items[t.Key].Name}").ToList();
        if (loaded > 0) lines.Add($"{loaded} säd i kvarnen");
        if (lines.Count == 0) lines.Add(mill.GrainCount > 0 ? $"Kvarnen {Milling.Describe(MillPower(station))}" : "Ingen säd att mala");
        Tell(peer, string.Join(", ", lines));

        // Nothing changed hands, so no gesture and nothing to send.
        if (taken.Count == 0 && loaded == 0) return;
        player.PlayAction("gather", new Vector3(station.X, station.Y, station.Z));
        if (Networked) Rpc(MethodName.PlayerAction, peer, "gather", new Vector3(station.X, station.Y, station.Z));
        SendMill(stationId);
        SendState(peer);
    }

    /// <summary>How fast that one's water is running right now.</summary>
    public float MillPower(PlacedStation station) => Main?.Terrain?.MillPower(station.X, station.Z) ?? 0f;

    /// <summary>
    /// The millstones. Half a second at a time, so the panel counts the same as
    /// the world rather than stuttering frame by frame.
    /// </summary>
    private void TickMills(double delta)
    {
        _millTimer += delta;
        if (_millTimer < MillEvery) return;
        // dt is everything gathered since the last step, not a flat 0.5, so no time is lost:
        // thirty-two frames of 0.016 give 0.512.
        var dt = (float)_millTimer;
        _millTimer = 0;

        foreach (var station in Changes.Stations)
        {
            if (station.Item != "water_mill") continue;
            // A mill without grain is neither ticked nor sent.
            if (!Changes.Mills.TryGetValue(station.Id, out var mill) || mill.GrainCount == 0) continue;
            // Only sent when the tick reports a change.
            if (Milling.Tick(Main.Data, mill, MillPower(station), dt))
                SendMill(station.Id);
        }
    }

    private void SendMill(long stationId, long to = 0)
    {
        if (!Networked || !Changes.Mills.TryGetValue(stationId, out var mill)) return;
        // One snapshot of each dictionary, so the key and value arrays below come out in the same
        // order and pair up by index.
        var grain = mill.Grain.ToArray();
        var flour = mill.Flour.ToArray();
        var gKeys = grain.Select(g => g.Key).ToArray();
        var fKeys = flour.Select(f => f.Key).ToArray();
        var gVals = grain.Select(g => g.Value).ToArray();
        var fVals = flour.Select(f => f.Value).ToArray();
        // A target of 0 sends to everyone; otherwise only that peer, as when catching up a joiner.
        if (to == 0) Rpc(MethodName.MillState, stationId, gKeys, gVals, fKeys, fVals, mill.Progress);
        else RpcId(to, MethodName.MillState, stationId, gKeys, gVals, fKeys, fVals, mill.Progress);
    }

    private void SendMills(long to)
    {
        foreach (var id in Changes.Mills.Keys) SendMill(id, to);
    }

    /// <summary>
    /// Authority only, so just the host can set a mill's state.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void MillState(long stationId, string[] grain, int[] grainCounts, string[] flour, int[] flourCounts, float progress)
    {
        // The host's state replaces the local one whole; clearing first drops kinds the host no
        // longer has.
        var mill = Changes.Mill(stationId);
        mill.Grain.Clear();
        mill.Flour.Clear();
        for (var i = 0; i < grain.Length; i++) mill.Grain[grain[i]] = grainCounts[i];
        for (var i = 0; i < flour.Length; i++) mill.Flour[flour[i]] = flourCounts[i];
        mill.Progress = progress;
    }

    /// <summary>What a mill is doing, for the one looking at it.</summary>
    public string DescribeMill(PlacedStation station)
    {
        var data = Main.Data;
        var mill = Changes.Mills.GetValueOrDefault(station.Id);
        var go = Milling.Describe(MillPower(station));
        // Looks the mill up without making one, unlike Changes.Mill, so describing never adds a
        // mill.
        if (mill is null || (mill.GrainCount == 0 && mill.Flour.Count == 0)) return $"Vattenkvarn ({go}): lägg i säd";
        var grain = mill.Grain.Select(g => $"{g.Value} {data.Items[g.Key].Name.ToLowerInvariant()}");
        var flour = mill.Flour.Select(f => $"{f.Value} {data.Items[f.Key].Name.ToLowerInvariant()}");
        return $"Vattenkvarn ({go}): {string.Join(", ", grain.Concat(flour))}";
    }

    /// <summary>A building's belongings changed, here or on the host. Anything
    /// holding the open panel taps this rather than keeping its own copy to
    /// drift from the one saved.</summary>
    public event Action<long> StoreChanged;

    /// <summary>How many kinds of thing a building's own description holds.</summary>
    public int SlotsOf(string item) => Main?.Data.BuildingPieces.GetValueOrDefault(item)?.Slots ?? 0;

    /// <summary>The belongings of a building, made if they aren't already.</summary>
    public Inventory StoreOf(PlacedStation station) => Changes.Store(station.Id, SlotsOf(station.Item));

    /// <summary>Put something into, or take something out of, a building.</summary>
    public void MoveStore(long stationId, string item, int amount, bool into)
    {
        // The host handles its own request directly; a client asks peer 1, the host.
        if (IsHost) HandleStore(LocalId, stationId, item, amount, into);
        else RpcId(1, MethodName.RequestStore, stationId, item, amount, into);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestStore(long stationId, string item, int amount, bool into)
    {
        // The sender comes from the connection, not from the message, so a client can only act as
        // itself.
        if (IsHost) HandleStore(Multiplayer.GetRemoteSenderId(), stationId, item, amount, into);
    }

    private void HandleStore(long peer, long stationId, string item, int amount, bool into)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
        var station = Changes.Stations.FirstOrDefault(s => s.Id == stationId);
        if (station is null || SlotsOf(station.Item) <= 0 || !Main.Data.Items.ContainsKey(item)) return;

        var g = player.GlobalPosition;
        // Stores allow 6 across the ground, height ignored.
        if (new Vector2(station.X - g.X, station.Z - g.Z).Length() > 6) { Tell(peer, "För långt bort"); return; }

        var store = StoreOf(station);
        // A thing in the hand or worn keeps one back when putting in; taking out keeps nothing
        // back.
        var keep = _hands.GetValueOrDefault(peer) == item || WornBy(peer).Contains(item) ? 1 : 0;
        var moved = into
            ? Storage.Move(state.Inventory, store, item, amount, keep)
            : Storage.Move(store, state.Inventory, item, amount, 0);
        if (moved == 0)
        {
            // Nothing moved. If the only one is in the hand or worn, say so rather than blaming a
            // full store.
            Tell(peer, into
                ? keep > 0 && state.Inventory.Count(item) <= 1 ? "Det har du i handen eller på dig" : "Tunnan är full"
                : "Det får inte plats i packningen");
            return;
        }
        SendStore(stationId);
        SendState(peer);
    }

    private void SendStore(long stationId, long to = 0)
    {
        // Fires before the network check, so the host's own open panel updates even when nothing
        // is sent.
        StoreChanged?.Invoke(stationId);
        if (!Networked || !Changes.Stores.TryGetValue(stationId, out var store)) return;
        var rows = store.Counts.ToArray();
        var items = rows.Select(i => i.Key).ToArray();
        var counts = rows.Select(i => i.Value).ToArray();
        if (to == 0) Rpc(MethodName.StoreState, stationId, items, counts);
        else RpcId(to, MethodName.StoreState, stationId, items, counts);
    }

    private void SendStores(long to)
    {
        foreach (var id in Changes.Stores.Keys) SendStore(id, to);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StoreState(long stationId, string[] items, int[] counts)
    {
        Changes.Store(stationId, 0).Set(items.Select((item, i) => new KeyValuePair<string, int>(item, counts[i])));
        StoreChanged?.Invoke(stationId);
    }

    /// <summary>What a wooden building will say when it's asked, apart from the
    /// outside of it: how full its belongings are.</summary>
    public string DescribeStore(PlacedStation station)
    {
        var data = Main.Data;
        var store = StoreOf(station);
        return $"{data.Items[station.Item].Name}: öppna ({store.SlotsUsed}/{SlotsOf(station.Item)})";
    }

    /// <summary>Tear a placed piece down: the piece goes back into the inventory
    /// and what it held falls to the ground. The host decides, since the pieces are its.</summary>
    public void DemolishStation(long stationId)
    {
        if (IsHost) HandleDemolishStation(LocalId, stationId);
        else RpcId(1, MethodName.RequestDemolishStation, stationId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestDemolishStation(long stationId)
    {
        if (IsHost) HandleDemolishStation(Multiplayer.GetRemoteSenderId(), stationId);
    }

    private void HandleDemolishStation(long peer, long stationId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
        var station = Changes.Stations.FirstOrDefault(s => s.Id == stationId);
        if (station is null) return;

        var g = player.GlobalPosition;
        if (new Vector2(station.X - g.X, station.Z - g.Z).Length() > 6) { Tell(peer, "För långt bort"); return; }
        // A hammer anywhere in the inventory is enough.
        if (Rules.BestTool(Main.Data, state.Inventory, "hammer") is null) { Tell(peer, "Kräver byggklubba"); return; }

        // The station and what it held go first, and the clients are told, before anything is
        // dropped or handed back.
        var contents = Changes.RemoveStation(stationId);
        Main.Terrain.RemoveStation(stationId);
        if (Networked) Rpc(MethodName.StationRemoved, stationId);
        // An open panel on this building hears that it is gone.
        StoreChanged?.Invoke(stationId);

        // Back into the inventory if there's room; what there isn't falls to the ground.
        state.Inventory.Add(station.Item, 1);

        // What it was holding too, which is most of what people build for.
        var data = Main.Data;
        var stacks = new List<(string, int)>();
        foreach (var (item, amount) in contents)
        {
            // Splits a building's contents into piles of the item's stack size: 45 with a stack of
            // 20 drops as 20, 20 and 5. The floor of 1 keeps a stack size of zero from looping
            // forever.
            var step = Math.Max(1, data.Items[item].Stack);
            for (var n = amount; n > 0; n -= step) stacks.Add((item, Math.Min(step, n)));
        }
        for (var i = 0; i < stacks.Count; i++)
        {
            // Piles sit evenly round a circle of radius 0.7, turned by CarveOut; four piles lie a
            // quarter turn apart.
            var bearing = i * MathF.Tau / Math.Max(stacks.Count, 1) + CarveOut;
            var x = station.X + MathF.Cos(bearing) * 0.7f;
            var z = station.Z + MathF.Sin(bearing) * 0.7f;
            // Ground height is looked for from half a unit above the station.
            AddDropEverywhere(stacks[i].Item1, stacks[i].Item2, new Vector3(x, Main.WorldTerrain.GroundAt(x, station.Y + 0.5f, z), z));
        }
        Tell(peer, contents.Count > 0 ? $"+1 {data.Items[station.Item].Name} · det som låg i den ligger på marken"
                                      : $"+1 {data.Items[station.Item].Name}");
        // Runs after the piece has been added, so the piece itself can spill if the pack is full.
        SpillOverflow(peer);
        SendState(peer);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StationRemoved(long stationId)
    {
        Changes.RemoveStation(stationId);
        Main.Terrain.RemoveStation(stationId);
        StoreChanged?.Invoke(stationId);
    }

    //
    // Where people have walked. The host decides — one trampled path, seen the
    // same by everyone — and a joiner is caught up from it in one place, so
    // nothing sends a trail message for a piece that isn't placed yet.
    //

    private void SendTreads(long to)
    {
        // Expired treads are dropped before a joiner is caught up, so none are sent.
        Changes.ForgetOldTreads(Main.Clock.ElapsedSeconds);
        var rows = Changes.Treads.ToArray();
        if (rows.Length == 0) return;
        RpcId(to, MethodName.TreadState,
            rows.Select(t => t.Key.X).ToArray(), rows.Select(t => t.Key.Z).ToArray(),
            rows.Select(t => t.Value).ToArray());
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void TreadState(int[] xs, int[] zs, double[] when)
    {
        // Turns a cell index back into the world position of that cell's centre, for half-unit
        // cells: cell 3 becomes (3 + 0.5) * 0.5 = 1.75.
        for (var i = 0; i < xs.Length; i++) Changes.Tread((xs[i] + 0.5f) * 0.5f, (zs[i] + 0.5f) * 0.5f, when[i]);
        // Restamped once after every tread is in, not once per tread.
        Main?.Terrain?.RestampTreads();
    }
}
