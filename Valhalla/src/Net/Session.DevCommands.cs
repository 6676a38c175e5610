/*
 * Applies the host's world changes on every client through Authority RPCs: skills, placed pieces,
 * crops, ground drops, deposits and player actions. It also holds the host's logic for breaking
 * ore deposits, a developer command interpreter, and equipment for the hand and the worn slots.
 * Clients route dev commands and equip requests to peer 1 with RunDev and Equip. The host runs Dev
 * or HandleEquip against the per-peer maps, applies the result locally and broadcasts it. The same
 * Apply and Show helpers run on the host and on clients, so Changes and Main.Terrain end up
 * showing the same world everywhere.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Dev;
using Valhalla.Creatures;
using Valhalla.UI;
using Valhalla.World;
using Material = Valhalla.Effects.Impacts.Material;

namespace Valhalla.Net;

public partial class Session : Node
{
    /// <summary>
    /// Skills and experience are paired by index; Zip stops at the shorter array, so any surplus
    /// entries are dropped before StateChanged fires.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void SkillState(string[] skills, float[] experience)
    {
        LocalSkills.Set(skills.Zip(experience, (s, e) => new KeyValuePair<string, float>(s, e)));
        StateChanged?.Invoke();
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void ShowMessage(string text)
    {
        Message?.Invoke(text);
    }

    /// <summary>
    /// Raises the same Message event as ShowMessage, but locally and without any network call.
    /// </summary>
    public void Notify(string text) => Message?.Invoke(text);

    /// <summary>
    /// The piece is recorded in Changes and added to the terrain, so the change set and the visible
    /// world agree.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PiecePlaced(long id, string item, Vector3 position, float rotationY, bool anchored)
    {
        var piece = new PlacedPiece(id, item, position.X, position.Y, position.Z, rotationY, anchored);
        Changes.AddPiece(piece);
        Main.Terrain.AddPiece(piece);
    }

    /// <summary>
    /// An empty seed string stands for "no crop", so the station's crop is set to null and cleared.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CropChanged(long stationId, string seed, double plantedAt, double growSeconds)
        => Changes.SetCrop(stationId, seed == "" ? null : new PlantedCrop(seed, plantedAt, growSeconds));

    /// <summary>
    /// Bulk version of CropChanged for parallel arrays indexed up to stationIds.Length, so the
    /// other arrays must be at least that long; this path has no empty-seed check.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void CropState(long[] stationIds, string[] seeds, double[] plantedAt, double[] growSeconds)
    {
        for (var i = 0; i < stationIds.Length; i++)
            Changes.SetCrop(stationIds[i], new PlantedCrop(seeds[i], plantedAt[i], growSeconds[i]));
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DropAdded(long id, string item, int amount, Vector3 at)
    {
        var drop = new GroundDrop(id, item, amount, at.X, at.Y, at.Z);
        Changes.AddDrop(drop);
        DropsView.Add(drop);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DropRemoved(long id)
    {
        Changes.RemoveDrop(id);
        DropsView.Remove(id);
    }

    /// <summary>
    /// Reuses DropAdded for each entry, so every drop goes into both Changes and DropsView.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DropState(long[] ids, string[] items, int[] amounts, Vector3[] positions)
    {
        for (var i = 0; i < ids.Length; i++)
            DropAdded(ids[i], items[i], amounts[i], positions[i]);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void PieceRemoved(long id)
    {
        Changes.RemovePiece(id);
        Main.Terrain.RemovePiece(id);
    }

    /// <summary>
    /// Sent unreliably; an action for an id with no player node is ignored.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
    private void PlayerAction(long id, string action, Vector3 facing)
    {
        if (_players.TryGetValue(id, out var player)) player.PlayAction(action, facing);
    }

    /// <summary>Inne i ett grottrum — grottan täcker punkten, och ingen bergvägg står strax ovanför.</summary>
    private static bool InOpenCave(TerrainGenerator ground, Vector3 at) =>
        !ground.Caves.IsEmpty && ground.Caves.Covers(at.X, at.Y, at.Z)
        && !ground.Caves.IsSolid(new System.Numerics.Vector3(at.X, at.Y + 0.9f, at.Z));

    /// <summary>
    /// Host side: the damage comes from the best pickaxe in the striking peer's inventory, and
    /// without a pickaxe the tier is 0. A peer with no state is ignored.
    /// </summary>
    private void StrikeDeposit(long peer, PropPlacement node, long nodeId, Vector3 blade)
    {
        if (!_states.TryGetValue(peer, out var state)) return;
        var pickaxe = Rules.BestTool(Main.Data, state.Inventory, "pickaxe");
        var damage = Rules.PieceDamage(pickaxe?.ToolTier ?? 0);
        StrikeDepositAt(node, nodeId, blade, damage);
    }

    /// <summary>
    /// Nothing happens if the deposit is depleted, has no fracture data, or has no piece within
    /// PieceReach of the point.
    /// </summary>
    private void StrikeDepositAt(PropPlacement node, long nodeId, Vector3 at, int damage)
    {
        var world = Main.Terrain;
        if (Changes.IsDepleted(nodeId) || world.FractureOf(node) is not { } fractured) return;
        if (world.DepositPieceAt(node, at, PieceReach) is not { } piece) return;
        // Deposit state is created lazily and kept in _deposits; when Main.Terrain.Deposits has
        // saved health for the node, that health is restored instead of starting fresh.
        if (!_deposits.TryGetValue(nodeId, out var deposit))
            deposit = _deposits[nodeId] = world.Deposits.TryGetValue(nodeId, out var saved)
                ? DepositState.Restore(fractured.Data, saved, 2)
                : new DepositState(fractured.Data, 2);
        // Strike returns the indices of the pieces that fell from this hit, possibly none.
        var fell = deposit.Strike(piece, damage);
        ApplyDepositStrike(nodeId, deposit.Health, fell.ToArray());   // värden också — alla visar bilden
        // Peers get the same health and fallen pieces, but only when the session is networked.
        if (Networked) Rpc(MethodName.DepositStruck, nodeId, deposit.Health, fell.ToArray());
        // A hit that breaks nothing triggers no anchor recheck and spawns no drops.
        if (fell.Count == 0) return;
        // Anchors are rechecked around the deposit, up to three units above its surface height.
        RecheckAnchors(new Vector3(node.X, node.Y, node.Z),
            world.Surface(node) + 3f);
        // Deposits whose kind has no gatherable definition pass an empty rock id to PieceDrops.
        var rock = world.Gatherable.TryGetValue(node.Kind, out var gatherDef) ? gatherDef.Prop : "";
        // Fynden blandas, så att flisorna får sorterna i slumpad ordning
        var ores = Rules.PieceDrops(Main.Data, rock, fell.Count, _random)
            .SelectMany(d => Enumerable.Repeat(d.Key, d.Value))
            .OrderBy(_ => _random.Next()).ToList();
        // Each fallen piece gets at most one ore, and extras on either side are skipped; for
        // example, 3 fallen pieces with drops {iron:2, stone:1} expand and shuffle into 3 single
        // drops, one per piece.
        for (var i = 0; i < fell.Count && i < ores.Count; i++)
        {
            var middle = world.DepositPieceMiddle(node, fell[i]);
            var ground = Main.WorldTerrain.GroundAt(middle.X, middle.Y, middle.Z);
            // The drop sits at ground height unless the piece's centre is lower, in which case the
            // centre height is kept.
            AddDropEverywhere(ores[i], 1, new Vector3(middle.X, Mathf.Min(ground, middle.Y), middle.Z));
        }
        // Once every piece has zero health, the in-memory state is discarded; depletion itself is
        // recorded by ApplyDepositStrike.
        if (deposit.Health.All(h => h == 0)) _deposits.Remove(nodeId);
    }

    /// <summary>Synken för ett hugg — flisorna som faller och det som kvarstår av bilden.</summary>
    private void ApplyDepositStrike(long nodeId, byte[] health, int[] fallen)
    {
        // Runs on the host and on clients. Impact effects play only if the node is loaded, but the
        // deposit's look is always updated, and full depletion is marked and hidden.
        var world = Main.Terrain;
        if (world.LoadedNode(nodeId) is { } where)
            foreach (var piece in fallen)
            {
                var middle = world.DepositPieceMiddle(where, piece);
                world.Impact(nodeId, middle, middle + Vector3.Up, Material.Stone, 0f);
            }
        world.ShowDeposit(nodeId, health);
        if (health.All(h => h == 0))
        {
            Changes.MarkDepleted(nodeId);
            world.SetNodeVisible(nodeId, false);
        }
    }

    /// <summary>
    /// Client entry point for a strike computed on the host.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DepositStruck(long nodeId, byte[] health, int[] fallen) =>
        ApplyDepositStrike(nodeId, health, fallen);

    /// <summary>Så en ny spelare ser bildgruvorna som de ser ut — flisor som brustit är borta.</summary>
    private void SendDeposits(long peer)
    {
        // Sends one DepositSync per entry in the terrain's deposit table to the joining peer only.
        foreach (var (nodeId, health) in Main.Terrain.Deposits)
            RpcId(peer, MethodName.DepositSync, nodeId, health);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DepositSync(long nodeId, byte[] health) => Main.Terrain.ShowDeposit(nodeId, health);

    /// <summary>
    /// Health arrays are cloned so that the save does not share the live arrays that later strikes
    /// change.
    /// </summary>
    private IEnumerable<SavedDeposit> SavedDeposits() =>
        Main.Terrain.Deposits.Select(d => new SavedDeposit(d.Key, (byte[])d.Value.Clone()));

    /// <summary>
    /// A save without deposits counts as empty; deposits already marked depleted are not redrawn.
    /// </summary>
    private void RestoreDeposits(SaveGame save)
    {
        foreach (var deposit in save.Deposits ?? new())
            if (!Changes.IsDepleted(deposit.NodeId)) Main.Terrain.ShowDeposit(deposit.NodeId, deposit.Health);
    }

    /// <summary>
    /// Host-only debug strike. It picks the gatherable deposit with pieces that lies closest by
    /// horizontal distance within 10 units, prints what it finds and hits with tier-2 damage.
    /// </summary>
    public void StrikeScripted(Vector3 at)
    {
        if (!IsHost || Main?.Terrain is null) { GD.Print("--strike: not the host yet"); return; }
        // Casting to the nullable type lets FirstOrDefault return null when nothing matches,
        // instead of a default placement.
        var deposit = Main.Terrain.NodesNear(at, 10f)
            .Where(n => Main.Terrain.Gatherable.TryGetValue(n.Kind, out var def) && def.Pieces)
            .OrderBy(n => new Vector2(n.X - at.X, n.Z - at.Z).Length()).Cast<PropPlacement?>().FirstOrDefault();
        if (deposit is not { } node)
        {
            GD.Print($"--strike: no deposit near {at}");
            return;
        }
        var piece = Main.Terrain.DepositPieceAt(node, at, PieceReach);
        GD.Print($"--strike at {at}: deposit {node.Id} at {node.X:0.0},{node.Y:0.0},{node.Z:0.0}, " +
            $"pieces {Main.Terrain.FractureOf(node)?.Data.Count ?? 0}, piece {piece?.ToString() ?? "none"}");
        StrikeDepositAt(node, node.Id, at, Rules.PieceDamage(2));
    }

    // ---------- Utvecklarkommandon ---------- //

    /// <summary>Svaret på ett utvecklarkommando — <c>help</c>, <c>give wood 50</c>,
    /// <c>fast</c>, <c>spawn boar 2</c>. Svaret berör bara den som skrev.</summary>
    public event Action<string>? DevOutput;
    /// <summary>
    /// Set from Answer on the host or from DevReply on clients, and mirrors whether this peer is in
    /// the god set.
    /// </summary>
    public bool LocalGod { get; private set; }

    /// <summary>Kör ett utvecklarkommando åt i den här rundan — solo och som värd inte via
    /// ett anrop.</summary>
    public void RunDev(string line)
    {
        // The host runs the command directly with its own id; a client sends it to peer 1 instead.
        if (IsHost) Dev(LocalId, line);
        else RpcId(1, MethodName.DevRequest, line);
    }

    /// <summary>
    /// Any peer may call this, but only the host acts on it, and it uses the sender's id, so a
    /// command always targets the peer that sent it.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DevRequest(string line)
    {
        if (IsHost) Dev(Multiplayer.GetRemoteSenderId(), line);
    }

    /// <summary>
    /// Every reply carries the god flag, so the local player's Tireless state follows each answer.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DevReply(string text, bool god)
    {
        LocalGod = god;
        if (_players.TryGetValue(LocalId, out var mine)) mine.Tireless = god;
        DevOutput?.Invoke(text);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    private void DevWeather(string weather) => SetWeatherHere(weather);

    /// <summary>
    /// The local peer gets the event directly, and remote peers get DevReply with their current god
    /// status.
    /// </summary>
    private void Answer(long peer, string text)
    {
        if (peer == LocalId) { LocalGod = _god.Contains(peer); DevOutput?.Invoke(text); }
        else RpcId(peer, MethodName.DevReply, text, _god.Contains(peer));
    }

    /// <summary>
    /// The server logs each command under the player's name, or the peer id if no name is known. A
    /// parse error is answered and stops there, and a command name matched by no case gets no
    /// answer.
    /// </summary>
    private void Dev(long peer, string line)
    {
        if (Main.IsServer) GD.Print($"[server] dev {_playerIds.GetValueOrDefault(peer, peer.ToString())}: {line}");
        var cmd = DevCommand.Parse(line);
        if (cmd.Error is { } error) { Answer(peer, error); return; }
        _players.TryGetValue(peer, out var player);
        var data = Main.Data;
        switch (cmd.Name)
        {
            case "help":
                Answer(peer, string.Join("\n", DevCommand.Help.Values));
                break;
            case "god":
                // Add reports whether the peer was newly added; if the peer was already present it
                // is removed, so the command toggles.
                var god = _god.Add(peer);
                if (!god) _god.Remove(peer);
                if (player is not null) player.Tireless = god;
                if (god) Heal(peer, player);
                Answer(peer, god ? "Godläge: på" : "Godläge: av");
                break;
            case "heal":
                Heal(peer, player);
                Answer(peer, "Full hälsa och ork");
                break;
            case "free":
                // Free is a global setting, so every player is told when it changes, not just the
                // one who asked.
                Settings.Free = !Settings.Free;
                ApplyFree();
                foreach (var id in _players.Keys) Tell(id, Settings.Free ? "Gratis: inget kostar något" : "Gratis: av");
                Answer(peer, Settings.Free ? "Gratis: på (för alla)" : "Gratis: av");
                break;
            case "fast":
                Main.ToggleFastTime();
                Rpc(MethodName.SyncClock, Main.Clock.Hours, Main.Clock.ElapsedSeconds, Main.Clock.TimeScale);
                Answer(peer, Main.Clock.TimeScale > 1 ? "Snabb tid: på" : "Snabb tid: av");
                break;
            case "hour":
                // The hour wraps with modulo 24, so 26 becomes 2, while elapsed time and scale are
                // kept.
                Main.Clock.Sync(cmd.Number!.Value % 24, Main.Clock.ElapsedSeconds, Main.Clock.TimeScale);
                if (Networked) Rpc(MethodName.SyncClock, Main.Clock.Hours, Main.Clock.ElapsedSeconds, Main.Clock.TimeScale);
                Answer(peer, $"Klockan är {cmd.Number:0.#}");
                break;
            case "weather":
                // "auto" maps to the empty string, which SetWeatherHere turns into no override.
                var weather = cmd.Text == "auto" ? "" : cmd.Text!;
                if (weather != "" && !data.Weather.ContainsKey(weather))
                {
                    Answer(peer, "Okänt väder. Finns: auto, " + string.Join(", ", data.Weather.Keys));
                    break;
                }
                SetWeatherHere(weather);
                if (Networked) Rpc(MethodName.DevWeather, weather);
                Answer(peer, weather == "" ? "Vädret går sin gång" : "Väder: " + weather);
                break;
            case "give":
                if (!_states.TryGetValue(peer, out var give)) { Answer(peer, "Ingen spelare att ge till"); break; }
                // Matches the text against item ids and names, first exactly and then by a single
                // unique prefix.
                var itemId = FindId(data.Items.Keys, data.Items.Values.Select(i => (i.Id, i.Name)), cmd.Text!);
                if (itemId is null) { Answer(peer, $"Ingen sak heter {cmd.Text}"); break; }
                give.Item1.Add(itemId, cmd.Amount);
                // The updated state is sent to the peer, and the host's own UI is refreshed
                // through StateChanged.
                SendState(peer);
                if (peer == LocalId) StateChanged?.Invoke();
                Answer(peer, $"+{cmd.Amount} {data.Items[itemId].Name}");
                break;
            case "tp":
                if (player is null) { Answer(peer, "Ingen spelare att flytta"); break; }
                var ground = Main.WorldTerrain;
                Vector3 destination;
                // With explicit coordinates the height is clamped to at least 0 and raised by one;
                // ground at -4 gives y = 1.
                if (cmd.Point is { } coordinates)
                    destination = new Vector3(coordinates.X, Mathf.Max(ground.HeightAt(coordinates.X, coordinates.Z), 0f) + 1, coordinates.Z);
                else if (ground.Map.Places.FirstOrDefault(p => p.Place.Id == cmd.Text || p.Place.Name.Equals(cmd.Text, System.StringComparison.OrdinalIgnoreCase)) is { } place)
                {
                    var spawn = ground.FindSpawnPoint(place.Place.Id);
                    destination = new Vector3(spawn.X, spawn.Y + 1, spawn.Z);
                }
                else
                {
                    Answer(peer, $"Ingen plats heter {cmd.Text}. Finns: " + string.Join(", ", ground.Map.Places.Select(p => p.Place.Id)));
                    break;
                }
                // Terrain around the destination is loaded before the player is moved there, and
                // velocity is zeroed so the move carries no old momentum.
                Main.Terrain.LoadAround(destination);
                player.GlobalPosition = destination;
                player.Velocity = Vector3.Zero;
                Answer(peer, $"Flyttad till {destination.X:0}, {destination.Z:0}");
                break;
            case "spawn":
                if (player is null) { Answer(peer, "Ingen spelare att ställa djuren framför"); break; }
                var creatureId = FindId(data.Creatures.Keys, data.Creatures.Values.Select(d => (d.Id, d.Name)), cmd.Text!);
                if (creatureId is null) { Answer(peer, $"Inget djur heter {cmd.Text}. Finns: " + string.Join(", ", data.Creatures.Keys)); break; }
                // The facing is flattened to the ground plane and falls back to Vector3.Forward
                // when the player looks nearly straight up or down (squared length ≤ 0.01). The
                // pack is placed 8 units ahead, and each spawn gets a new _devSpawns number.
                var ahead = -player.GlobalBasis.Z;
                ahead.Y = 0;
                var forward = ahead.LengthSquared() > 0.01f ? ahead.Normalized() : Vector3.Forward;
                var target = player.GlobalPosition + forward * 8f;
                Main.Creatures.SpawnPack(creatureId, cmd.Amount, target, ++_devSpawns);
                Answer(peer, $"{cmd.Amount} {data.Creatures[creatureId].Name}");
                break;
        }
    }

    /// <summary>
    /// Health is restored only for peers with state, and stamina only when a player node exists.
    /// </summary>
    private void Heal(long peer, Player? player)
    {
        if (_states.ContainsKey(peer)) CombatOf(peer).Health = MaxHealthOf(peer);
        player?.RefillStamina();
    }

    /// <summary>
    /// The override is stored on Main and pushed to the live weather system if one exists; an empty
    /// string clears it.
    /// </summary>
    private void SetWeatherHere(string weather)
    {
        Main.WeatherOverride = weather == "" ? null : weather;
        if (Main.Atmosphere?.Weather is { } system) system.Override = Main.WeatherOverride;
    }

    /// <summary>
    /// An exact match wins: the id compared case-sensitively or the name case-insensitively.
    /// Otherwise the match must be a single prefix, so "wo" finds "wood" only when nothing else
    /// starts with it, and a default tuple's null Id means no exact match.
    /// </summary>
    private static string? FindId(IEnumerable<string> ids, IEnumerable<(string Id, string Name)> named, string text)
    {
        var named2 = named.ToList();
        var exact = named2.FirstOrDefault(n => n.Id == text || n.Name.Equals(text, System.StringComparison.OrdinalIgnoreCase));
        if (exact.Id is not null) return exact.Id;
        var prefix = named2.Where(n => n.Id.StartsWith(text, System.StringComparison.Ordinal) || n.Name.StartsWith(text, System.StringComparison.OrdinalIgnoreCase)).ToList();
        return prefix.Count == 1 ? prefix[0].Id : null;
    }

    // ---------- Utrustningen ---------- //

    public string? LocalHand { get; private set; }

    /// <summary>
    /// Yields the items in the peer's worn slots, or nothing when the peer has no worn map.
    /// </summary>
    private IEnumerable<string> WornBy(long peer) =>
        _worn.TryGetValue(peer, out var worn) ? worn.Values : System.Linq.Enumerable.Empty<string>();

    /// <summary>
    /// A client encodes null as "" for the request to the host.
    /// </summary>
    public void Equip(string? item)
    {
        if (IsHost) HandleEquip(LocalId, item);
        else RpcId(1, MethodName.RequestEquip, item ?? "");
    }

    /// <summary>Värden tar emot anropet och drar.</summary>
    private void HandleEquip(long peer, string? item)
    {
        // Requests from peers without state, for unknown items or for items not in the inventory
        // are ignored; a null item empties the hand.
        if (!_states.TryGetValue(peer, out var state)) return;
        if (item is null) { SetHand(peer, null); return; }
        if (!Main.Data.Items.TryGetValue(item, out var def) || state.Inventory.Count(item) == 0) return;
        // Wearables go through Rules.Wear with the current worn map or a new empty one. Holdables
        // toggle, so equipping the item already in hand puts it away.
        if (Rules.WornSlot(def) is not null)
            SetWorn(peer, Rules.Wear(Main.Data, state.Inventory, _worn.GetValueOrDefault(peer) ?? new(), item));
        else if (Rules.CanHold(def))
            SetHand(peer, _hands.GetValueOrDefault(peer) == item ? null : item);
    }

    /// <summary>
    /// Rechecks the hand and the worn slots against the inventory and sends updates only when
    /// something changed, which avoids redundant broadcasts.
    /// </summary>
    private void UpdateHand(long peer, string? usedTool = null)
    {
        if (!_states.TryGetValue(peer, out var state)) return;
        var current = _hands.GetValueOrDefault(peer);
        var hand = Rules.Hand(Main.Data, state.Inventory, current, usedTool);
        if (hand != current) SetHand(peer, hand);
        if (_worn.TryGetValue(peer, out var worn))
        {
            var stillWorn = Rules.StillWorn(state.Inventory, worn);
            if (stillWorn.Count != worn.Count) SetWorn(peer, stillWorn);
        }
    }

    /// <summary>
    /// The hand map, the local view and all peers are updated together, and null is sent as "".
    /// </summary>
    private void SetHand(long peer, string? item)
    {
        if (item is null) _hands.Remove(peer); else _hands[peer] = item;
        ShowHand(peer, item);
        if (Networked) Rpc(MethodName.HandChanged, peer, item ?? "");
    }

    /// <summary>
    /// After the slots change, the inventory is refitted to the worn gear before it is shown and
    /// broadcast.
    /// </summary>
    private void SetWorn(long peer, Dictionary<string, string> worn)
    {
        _worn[peer] = worn;
        if (_states.TryGetValue(peer, out var state)) Rules.FitBag(Main.Data, state.Inventory, worn);
        ShowWorn(peer, worn);
        if (Networked) Rpc(MethodName.WornChanged, peer, worn.Values.ToArray());
    }

    /// <summary>
    /// Any peer's player model shows the held item, but only the local peer updates LocalHand and
    /// raises StateChanged.
    /// </summary>
    private void ShowHand(long peer, string? item)
    {
        if (_players.TryGetValue(peer, out var player)) player.SetHeld(item);
        if (peer != LocalId) return;
        LocalHand = item;
        StateChanged?.Invoke();
    }

    private void ShowWorn(long peer, Dictionary<string, string> worn)
    {
        if (_players.TryGetValue(peer, out var player)) player.SetWorn(worn.Values);
        if (peer != LocalId) return;
        LocalWorn = worn;
        StateChanged?.Invoke();
    }

    /// <summary>
    /// Saved equipment is checked against the inventory first; a null hand or an empty worn set is
    /// not applied, so nothing is broadcast for it.
    /// </summary>
    private void RestoreEquipment(long peer, Inventory inventory, string? hand, Dictionary<string, string>? worn)
    {
        var handChecked = Rules.Hand(Main.Data, inventory, hand, null);
        if (handChecked is not null) SetHand(peer, handChecked);
        if (worn is not null)
        {
            var wornChecked = Rules.StillWorn(inventory, worn);
            if (wornChecked is not null && wornChecked.Count > 0) SetWorn(peer, wornChecked);
        }
    }
}
