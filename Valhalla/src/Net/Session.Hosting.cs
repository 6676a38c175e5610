/*
 * Sets up and runs the authoritative side of a session and the guest-side handlers that mirror it.
 * The host either loads a save or starts a fresh world, registers its own player, and keeps
 * per-peer dictionaries (state, ids, looks, classes, hands, worn) in step as peers join and leave.
 * A joining guest says Hello; the host checks it, then streams world, crop, drop and creature
 * state before spawning it. Guests send input and requests that only the host acts on, and the
 * host's replies arrive through the Authority RPCs below. Saving gathers every live player into
 * the per-player records before the world is written.
 */
using System.Linq;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Gameplay;
using Valhalla.Core;
using Valhalla.Core.Combat;
using Valhalla.Core.Net;
using Valhalla.Core.World;
using Valhalla.World;

namespace Valhalla.Net;

/// <summary>
/// Turns a Main into a host, a guest or a single-player game. The host is authoritative:
/// guests send their input and ask for things; the host says what happens. Single-player is
/// the same code with no network underneath.
/// </summary>
public partial class Session : Node
{
    /// <summary>
    /// With integrated false there is no local player, so the method returns once the world exists.
    /// </summary>
    private void BeginAsHost(bool integrated = true)
    {
        // Gives the terrain the same Changes object that the save is restored into below and that
        // Hello later sends to guests.
        Main.Terrain.Changes = Changes;
        SimulateLogs();
        // With no hour given, a save at 22 or 3.5 resumes at 8 and one at 14 resumes at 14; with
        // no save the configured start hour is used.
        var save = Main.LoadSave();
        // A world saved at night wakes up in the morning, unless an hour was asked for.
        var startHour = Main.HourGiven ? Main.StartHour
            : save is not null ? (save.Hours is >= 20 or < 4 ? 8 : save.Hours)
            : Main.StartHour;
        if (save is not null)
        {
            // The world is started before the restore because the restore writes into
            // Main.WorldTerrain's edits and caves.
            Main.StartWorld(save.Seed, startHour, save.ElapsedSeconds, 1, save.Streams, save.Ledges);
            save.RestoreInto(Changes, Main.WorldTerrain.Edits, Main.WorldTerrain.Caves);
            RestoreDeposits(save);
            Main.ShowRestoredChanges(Changes);
            foreach (var kv in Changes.Drops) DropsView.Add(kv);
            // Per-player records keyed by player id; Restore and SavedClasses read them,
            // CapturePlayer overwrites them.
            _saved = save.Players;
            Status += " · laddad värld";
        }
        else Main.StartWorld(Main.Seed, Main.StartHour, streams: true, ledges: true);
        // A dedicated server is just the world, with no local player.
        if (!integrated)
        {
            if (save is null) SaveNow();          // a fresh world gets a file from the start
            return;
        }
        long me = LocalId;
        // Registered before Restore and AddPlayer so CapturePlayer can find this peer's inventory,
        // skills and player id when saving.
        _states[me] = (LocalInventory, LocalSkills);
        _playerIds[me] = Settings.PlayerId;
        var (look, spot, hand, worn) = Restore(Settings.PlayerId, LocalInventory, LocalSkills, _localLook,
            Main.SpawnPositionFor(0));
        // Classes are set before the body is spawned, and equipment is restored only after it,
        // once the player exists.
        SetClasses(me, SavedClasses(Settings.PlayerId));
        AddPlayer(me, look, spot, true);
        RestoreEquipment(me, LocalInventory, hand, worn);
        ApplyFree();
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Fills the given inventory and skills from this player's saved record and returns what the
    /// caller needs to spawn and equip them.
    /// </summary>
    private (int look, Godot.Vector3 position, string? hand,
        System.Collections.Generic.Dictionary<string, string> worn) Restore(
        string playerId, Inventory inventory, SkillSet skills, int look, Godot.Vector3 position)
    {
        // No record for this player id means a newcomer: the given look and position pass through
        // unchanged.
        if (!_saved!.TryGetValue(playerId, out var save))
        {
            // Someone new to this world starts dressed with the basics.
            return (look, position, null, Rules.DressNewcomer(Main.Data, inventory));
        }

        // Whatever the save believes. A stack that'll never make it here is dropped, not clamped:
        // clamping would magic the count into something it isn't.
        inventory.Set(save.Inventory.Where(kv => kv.Value < 999));
        // Skills are replaced wholesale from the record, not merged.
        skills.Set(save.Skills);

        // Old saves didn't know about the bag.
        var worn = save.Worn;
        // Both a null worn set and one without a "bag" slot take this path: a pouch is added to
        // the inventory and then worn from it.
        if (worn?.ContainsKey("bag") != true)
        {
            inventory.Add("leather_pouch", 1);
            worn = Rules.Wear(Main.Data, inventory, worn ?? new(), "leather_pouch");
        }
        // A negative look means "use the saved one". The half-unit lift turns a saved (10, 4, -3)
        // into (10, 4.5, -3).
        return (look < 0 ? save.Look : look, new Godot.Vector3(
            save.Position[0], save.Position[1] + 0.5f, save.Position[2]), save.Hand, worn);
    }

    /// <summary>
    /// Falls back to the default classes when there is no record or the main class is unknown to
    /// the data. A second class that is unknown, or equal to the main (say A and A), is dropped to
    /// null.
    /// </summary>
    private ClassChoice SavedClasses(string playerId)
    {
        if (!_saved!.TryGetValue(playerId, out var s)) return Classes.Default;
        var m = s.MainClass; var s2 = s.SecondClass;
        if (m is null || !Main.Data.Classes.ContainsKey(m)) return Classes.Default;
        return new ClassChoice(m,
            s2 is not null && Main.Data.Classes.ContainsKey(s2) && s2 != m ? s2 : null);
    }

    /// <summary>
    /// Only the host writes, and only once a world exists. Every live player is captured first so
    /// their records reflect where they stand now, not where they last left.
    /// </summary>
    public void SaveNow()
    {
        if (!IsHost || Main?.WorldTerrain is null) return;
        foreach (var (peer, player) in _players) CapturePlayer(peer, player);
        // Tread marks older than some cutoff relative to the current clock are pruned before
        // capture.
        Changes.ForgetOldTreads(Main.Clock.ElapsedSeconds);
        Main.WriteSave(SaveGame.Capture(Main.Seed, Main.Clock, Changes, _saved,
            Main.WorldTerrain?.Edits, Main.WorldTerrain?.Caves, Main.WorldTerrain?.HasStreams ?? false,
            Main.WorldTerrain?.HasLedges ?? false, SavedDeposits()));
    }

    /// <summary>
    /// A peer without both a player id and a state entry is skipped, leaving any older record for
    /// that id as it was.
    /// </summary>
    private void CapturePlayer(long peer, Player player)
    {
        if (!_playerIds.TryGetValue(peer, out var playerId)) return;
        if (!_states.TryGetValue(peer, out var state)) return;
        var p = player.GlobalPosition;
        _saved![playerId] = SaveGame.CapturePlayer(state.Inventory, state.Skills,
            p.X, p.Y, p.Z, _looks.GetValueOrDefault(peer), ClassesOf(peer), _hands.GetValueOrDefault(peer),
            _worn.GetValueOrDefault(peer) as System.Collections.Generic.IReadOnlyDictionary<string, string>);
    }

    /// <summary>
    /// The leaving player is captured and the world saved before the per-peer entries are wiped
    /// below, otherwise their progress would be lost.
    /// </summary>
    private void OnPeerDisconnected(long id)
    {
        if (_players.TryGetValue(id, out var p)) { CapturePlayer(id, p); SaveNow(); }
        // Guests are told to remove the player; the host then does it for itself, since
        // RemovePlayer ignores the host.
        Rpc(MethodName.RemovePlayer, id);
        RemovePlayerLocal(id);
    }

    /// <summary>
    /// A second call for an id already present does nothing, so the first spawn wins.
    /// </summary>
    private void AddPlayer(long id, int look, Godot.Vector3 position, bool isLocal)
    {
        if (_players.ContainsKey(id)) return;
        _players[id] = Main.SpawnPlayer(id, look, position, isLocal);
        _looks[id] = look;
        // Only the host hooks the dodge event, and it broadcasts only when there is a network to
        // broadcast on.
        if (IsHost) _players[id].Dodged += () => { if (Networked) Rpc(MethodName.PlayerDodged, id); };
    }

    /// <summary>
    /// Clears every per-peer dictionary so a later peer reusing the id starts clean.
    /// </summary>
    private void RemovePlayerLocal(long id)
    {
        if (_players.Remove(id, out var player)) player.QueueFree();
        _looks.Remove(id);
        _combat.Remove(id);
        _classes.Remove(id);
        _hands.Remove(id);
        _worn.Remove(id);
        _states.Remove(id);
        _playerIds.Remove(id);
    }

    /// <summary>
    /// Join handshake, run only on the host. The sender id comes from the transport, not from the
    /// arguments.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void Hello(int look, string playerId, int protocol, string password)
    {
        if (!IsHost) return;
        long id = Multiplayer.GetRemoteSenderId();
        string? refusal = JoinCheck.Refusal(protocol, password, _password);
        if (refusal is not null)
        {
            GD.Print($"[server] peer {id} refused: {refusal}");
            RpcId(id, MethodName.Refused, refusal);
            // The drop is delayed by a second rather than done at once, leaving time for the
            // Refused message to go out first.
            Later(1f, () => { if (Multiplayer.MultiplayerPeer is ENetMultiplayerPeer enet) enet.DisconnectPeer((int)id); });
            return;
        }
        if (Main.IsServer) GD.Print($"[server] peer {id} joined as {playerId}");

        // The same name joining twice is two players in one save file.
        if (_playerIds.ContainsValue(playerId)) playerId = $"{playerId}-{id}";

        // With "p1" already present, peer 7 is stored as "p1-7", which becomes its key in the
        // save's player records.
        _playerIds[id] = playerId;
        var clock = Main.Clock;
        // Reliable RPCs reach the guest in the order sent, so the guest starts its world from this
        // before any players, pieces or crops are placed into it. A missing weather override goes
        // as "" and InitWorld turns it back into null.
        RpcId(id, MethodName.InitWorld, Main.Seed, clock.Hours, clock.ElapsedSeconds, clock.TimeScale, Main.WeatherOverride ?? "", Main.WorldTerrain?.HasStreams ?? false, Main.WorldTerrain?.HasLedges ?? false);

        // Everyone already there, before the newcomer shows up.
        foreach (var (pid, p) in _players) RpcId(id, MethodName.SpawnPlayer, pid, _looks[pid], p.GlobalPosition);

        // State goes as parallel arrays: index i of every array describes the same station or
        // piece.
        var st = Changes.Stations;
        var pieces = Changes.Pieces.ToArray();
        RpcId(id, MethodName.WorldState,
            Changes.Depleted.Keys.ToArray(),
            st.Select(s => s.Id).ToArray(), st.Select(s => s.Item).ToArray(),
            st.Select(s => new Godot.Vector3(s.X, s.Y, s.Z)).ToArray(), st.Select(s => s.RotationY).ToArray(),
            pieces.Select(p => p.Id).ToArray(), pieces.Select(p => p.Item).ToArray(),
            pieces.Select(p => new Godot.Vector3(p.X, p.Y, p.Z)).ToArray(),
            pieces.Select(p => p.RotationY).ToArray(),
            pieces.Select(p => (byte)(p.Anchored ? 1 : 0)).ToArray());
        var planted = Changes.Crops.ToArray();
        RpcId(id, MethodName.CropState, planted.Select(c => c.Key).ToArray(),
            planted.Select(c => c.Value.Seed).ToArray(), planted.Select(c => c.Value.PlantedAt).ToArray(),
            planted.Select(c => c.Value.GrowSeconds).ToArray());

        foreach (var log in Changes.Logs) SendLog(log, only: id);
        SendMills(id);
        SendStores(id);
        SendTreads(id);
        SendGround(id);
        SendPaint(id);
        SendCaves(id);
        SendDeposits(id);
        var drops = Changes.Drops.ToArray();
        RpcId(id, MethodName.DropState, drops.Select(d => d.Id).ToArray(),
            drops.Select(d => d.Item).ToArray(), drops.Select(d => d.Amount).ToArray(),
            drops.Select(d => new Godot.Vector3(d.X, d.Y, d.Z)).ToArray());

        // A fresh inventory and skill set are registered for the peer and then filled by Restore
        // from any saved record.
        var inv = new Inventory();
        var skl = new SkillSet();
        _states[id] = (inv, skl);
        Main.Creatures.SendAllTo(id);

        // The spawn index is the player count before this guest is added, so the host alone gives
        // index 1.
        var (look2, spot, hand, worn) = Restore(playerId, inv, skl, look, Main.SpawnPositionFor(_players.Count));
        AddPlayer(id, look2, spot, false);
        ApplyFree();
        // Sent to everyone, newcomer included; the newcomer's own copy becomes its local player.
        Rpc(MethodName.SpawnPlayer, id, look2, spot);
        SendEquipmentTo(id);
        RestoreEquipment(id, inv, hand, worn);
        SetClasses(id, SavedClasses(playerId));
        SendState(id);
    }

    /// <summary>
    /// Unreliable ordered input from a guest; senders without a player are ignored, and the move
    /// vector is capped at length 1.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
    private void ReceiveInput(Godot.Vector2 move, bool sprint, bool jump, float faceYaw,
        bool hasFace, bool block, bool dodge)
    {
        if (!IsHost || !_players.TryGetValue(Multiplayer.GetRemoteSenderId(), out var player)) return;
        // If the last packet's jump was still pending, a new packet with jump false would erase
        // it; OR-ing keeps it set until the player acts on it.
        bool wasJump = player.RemoteInput.Jump;
        bool wasDodge = player.RemoteInput.Dodge;
        // A jump or dodge not yet acted on is kept until it is.
        player.RemoteInput = new PlayerInput(move.LimitLength(), sprint,
            jump || wasJump, faceYaw, hasFace, block, dodge || wasDodge);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestGather(long nodeId, int byHand, Godot.Vector3 aim, bool hasAim)
    {
        // The byHand code maps 0 to null, 1 to true and any other value to false; the aim is
        // passed only when flagged.
        if (IsHost) HandleGather(Multiplayer.GetRemoteSenderId(), nodeId, byHand == 0 ? null : byHand == 1,
            hasAim ? aim : null);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestCraft(string recipeId)
    {
        if (IsHost) HandleCraft(Multiplayer.GetRemoteSenderId(), recipeId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestBuild(string item, Godot.Vector3 hit, Godot.Vector3 normal, int turn, bool free, int point)
    {
        if (IsHost) HandleBuild(Multiplayer.GetRemoteSenderId(), item, hit, normal, turn, free, point);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestDemolish(long pieceId)
    {
        if (IsHost) HandleDemolish(Multiplayer.GetRemoteSenderId(), pieceId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestTend(long stationId)
    {
        if (IsHost) HandleTend(Multiplayer.GetRemoteSenderId(), stationId);
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RequestFastTime()
    {
        if (IsHost) Main.ToggleFastTime();
    }

    // --- host → guests ---

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void InitWorld(int seed, float hours, double elapsed, float timeScale, string weatherOverride, bool streams, bool ledges)
    {
        Status = "Ansluten";
        Main.Terrain.Changes = Changes;
        Main.WeatherOverride = weatherOverride == "" ? null : weatherOverride;
        Main.StartWorld(seed, hours, elapsed, timeScale, streams, ledges);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SpawnPlayer(long id, int look, Godot.Vector3 position)
    {
        if (IsHost) return;     // the host spawned its own for itself
        // A guest sees its own player as local when the id matches its unique id.
        AddPlayer(id, look, position, id == Multiplayer.GetUniqueId());
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void RemovePlayer(long id)
    {
        if (!IsHost) RemovePlayerLocal(id);
    }

    /// <summary>
    /// Unreliable snapshot of every player, in parallel arrays; ids this client doesn't know are
    /// skipped.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void Snapshot(long[] ids, Godot.Vector3[] positions, Godot.Vector3[] velocities,
        float[] yaws, float[] heads, float[] health)
    {
        for (int i = 0; i < ids.Length; i++)
        {
            if (!_players.TryGetValue(ids[i], out var player)) continue;
            // A jump of more than 30 units for the local player loads terrain around the new
            // position before the player is moved there.
            if (player.IsLocal && player.GlobalPosition.DistanceTo(positions[i]) > 30f)
                Main.Terrain.LoadAround(positions[i]);
            player.ApplySnapshot(positions[i], velocities[i], yaws[i], heads[i]);
            // Zero or less health counts as dead; the guest's own health is also kept as a
            // fraction.
            player.Dead = health[i] <= 0;
            if (ids[i] == Multiplayer.GetUniqueId()) LocalHealthFraction = health[i];
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void SyncClock(float hours, double elapsed, float timeScale)
    {
        Main.Clock.Sync(hours, elapsed, timeScale);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void WorldState(long[] depleted, long[] stationIds, string[] stationItems,
        Godot.Vector3[] stationPositions, float[] stationRotations, long[] pieceIds, string[] pieceItems,
        Godot.Vector3[] piecePositions, float[] pieceRotations, byte[] pieceAnchored)
    {
        for (int i = 0; i < pieceIds.Length; i++)
        {
            var pos = piecePositions[i];
            var piece = new PlacedPiece(pieceIds[i], pieceItems[i], pos.X, pos.Y, pos.Z, pieceRotations[i],
                pieceAnchored[i] != 0);
            Changes.AddPiece(piece);
            Main.Terrain.AddPiece(piece);
        }
        foreach (var nodeId in depleted) Changes.MarkDepleted(nodeId);
        for (int i = 0; i < stationIds.Length; i++)
        {
            var pos = stationPositions[i];
            var station = new PlacedStation(stationIds[i], stationItems[i], pos.X, pos.Y, pos.Z, stationRotations[i]);
            Changes.AddStation(station);
            Main.Terrain.AddStation(station);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void NodeDepleted(long nodeId, Godot.Vector3 felledFrom, float delay)
    {
        // The node is marked depleted at once, but the felling and hiding wait for the given
        // delay.
        Changes.MarkDepleted(nodeId);
        Later(delay, () => { Main.Terrain.FellTree(nodeId, felledFrom); Main.Terrain.SetNodeVisible(nodeId, false); });
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void NodesRegrown(long[] nodeIds)
    {
        foreach (var nodeId in nodeIds)
        {
            Changes.MarkRegrown(nodeId);
            Main.Terrain.SetNodeVisible(nodeId, true);
        }
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void StationPlaced(long id, string item, Godot.Vector3 position, float rotationY)
    {
        var station = new PlacedStation(id, item, position.X, position.Y, position.Z, rotationY);
        Changes.AddStation(station);
        Main.Terrain.AddStation(station);
    }

    /// <summary>
    /// Replaces the local inventory with the host's view; items and counts are paired by index, and
    /// Zip stops at the shorter array.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void InventoryState(string[] items, int[] counts, bool free)
    {
        LocalInventory.Free = free;
        LocalInventory.Set(items.Zip(counts, (i, c) => new System.Collections.Generic.KeyValuePair<string, int>(i, c)));
        StateChanged?.Invoke();
    }
}
