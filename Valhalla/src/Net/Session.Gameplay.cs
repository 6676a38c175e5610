using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;
using Valhalla.World;

namespace Valhalla.Net;

/// <summary>The authority's verdicts: crafting, building, picking up spilled things, looks, travel and farming.</summary>
public partial class Session : Node
{
    void HandleCraft(long peer, string recipeId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var s)) return;
        if (!RateLimit(peer, 200)) return;
        var data = Main!.Data;
        if (!data.Recipes.TryGetValue(recipeId, out var recipe)) return;
        var at = player.GlobalPosition;
        var near = Changes.StationsNear(at.X, at.Z, StationReach);
        var result = Rules.Craft(data, recipe, s.Inventory, s.Skills, near);
        // The message goes out even on failure, so the player learns why.
        Tell(peer, result.LevelUp ? $"{result.Message} · {data.Skills[recipe.Skill].Name} {s.Skills.Level(recipe.Skill)}!" : result.Message);
        // Nothing below runs unless the craft succeeded.
        if (!result.Ok) return;
        // A crafted station does not stay in the pack: it is taken out again and set down in
        // the world in front of the crafter, for everyone to see.
        foreach (var (name, n) in recipe.Outputs.Where(o => data.Items[o.Key].Category == "station"
                                                            && !data.BuildingPieces.ContainsKey(o.Key)))
        {
            s.Inventory.Remove(new Dictionary<string, int> { [name] = n });
            var (spot, yaw) = FreeSpotAround(at, player.Yaw);
            // Clamped at zero, so the station is never set below height 0 where the ground lies
            // lower.
            var y = Mathf.Max(Main.WorldTerrain!.HeightAt(spot.X, spot.Z), 0f);
            // The yaw is the bearing out from the crafter plus half a turn.
            var placed = Changes.Place(name, spot.X, y, spot.Z, yaw + MathF.PI);
            Main.Terrain!.AddStation(placed);
            if (Networked) Rpc(MethodName.StationPlaced, placed.Id, placed.Item, new Vector3(placed.X, placed.Y, placed.Z), placed.RotationY);
        }
        SendState(peer);
    }

    /// <summary>A free spot a pace or two out in front of you, tried to either side and then further
    /// out; straight ahead if every spot is taken.</summary>
    (Vector3 spot, float yaw) FreeSpotAround(Vector3 center, float yaw)
    {
        for (int ring = 0; ring < 3; ring++)
            for (int k = 0; k < 8; k++)
            {
                // k steps out from straight ahead, alternating sides in 45° steps: k = 0, 1, 2, 3
                // … gives 0, −45°, +45°, −90° …, and k = 7 gives −180°, directly behind. Rings lie
                // at 2.2, 3.8 and 5.4 out.
                float bearing = yaw + ((k % 2 == 0) ? 1 : -1) * ((k + 1) / 2) * MathF.PI / 4;
                var spot = center + new Vector3(Mathf.Sin(bearing), 0, Mathf.Cos(bearing)) * (2.2f + ring * 1.6f);
                // A spot counts as free only with no station within 1.9 of it, so stations never
                // go closer than that here while a free spot remains.
                if (Changes.StationsNear(spot.X, spot.Z, 1.9f).Count == 0) return (spot, bearing);
            }
        // If all 24 spots are taken, the station goes 2.2 straight ahead even if another stands
        // there.
        return (center + new Vector3(Mathf.Sin(yaw), 0, Mathf.Cos(yaw)) * 2.2f, yaw);
    }

    public void Build(string item, Vector3 hit, Vector3 normal, int turn, bool free = false, int point = -1)
    {
        // Clients send the request to peer 1, the server; only the host decides.
        if (IsHost) HandleBuild(LocalId, item, hit, normal, turn, free, point);
        else RpcId(1, MethodName.RequestBuild, item, hit, normal, turn, free, point);
    }

    public void Demolish(long pieceId)
    {
        if (IsHost) HandleDemolish(LocalId, pieceId);
        else RpcId(1, MethodName.RequestDemolish, pieceId);
    }

    void HandleBuild(long peer, string item, Vector3 hit, Vector3 normal, int turn, bool free, int point)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var s)) return;
        if (!RateLimit(peer, 150)) return;
        var data = Main!.Data;
        if (!data.BuildingPieces.TryGetValue(item, out var def)) return;
        var nearby = Changes.PiecesNear(hit.X, hit.Z, 40f).ToList();
        var world = Main.WorldTerrain!;
        // With caves in the world, the ground under a piece is the floor just below where it
        // was aimed, not the surface high above.
        float refY = hit.Y + 0.5f;
        // The 0.5 lift lets an aim point on the cave floor itself still find that floor.
        Func<float, float, float> ground = world.Caves.IsEmpty ? world.HeightAt : (gx, gz) => world.GroundAt(gx, refY, gz);
        var placement = Building.Place(def, (hit.X, hit.Y, hit.Z), (normal.X, normal.Y, normal.Z), turn, nearby, data.BuildingPieces, ground, free, point);
        var builderAt = player.GlobalPosition;
        var anchored = Main.Terrain!.AnchoredAt(def, placement);
        var problem = Building.Problem(data, def, placement, s.Inventory, builderAt.X, builderAt.Z, nearby);
        // Logged only in scripted runs; the player is told why either way.
        if (problem != null && Main.Scripted)
            GD.Print($"[build] {item} at {placement.X:0.0},{placement.Y:0.0},{placement.Z:0.0}: {problem}");
        // Every refusal returns before anything is taken from the pack.
        if (problem != null) { Tell(peer, problem); return; }
        // A mill must stand with its wheel in flowing water; on dry land there is nothing to turn it.
        if (item == "water_mill")
        {
            var flow = Main.Terrain!.FlowAt(placement.X, placement.Z);
            // Refused when there is no flow here, or the flow carries no water.
            if (flow is not { Litres: > 0f })
            {
                Tell(peer, "Kvarnen måste stå med hjulet i rinnande vatten");
                return;
            }
        }
        // The placed item itself is the cost, taken only after every check has passed.
        s.Inventory.Remove(new Dictionary<string, int> { [item] = 1 });

        if (def.Shape == "station")
        {
            // A station, not a piece of the house.
            var station = Changes.Place(item, placement.X, placement.Y, placement.Z, placement.RotationY);
            Main.Terrain!.AddStation(station);
            if (Networked) Rpc(MethodName.StationPlaced, station.Id, station.Item,
                              new Vector3(station.X, station.Y, station.Z), station.RotationY);
            SendState(peer);
        }
        else
        {
            // A piece records whether it stands anchored.
            var piece = Changes.AddPiece(item, placement.X, placement.Y, placement.Z,
                                         placement.RotationY, anchored);
            // Only house pieces train building; stations placed this way give no skill.
            s.Skills.Gain("building", 2.5f);
            Main.Terrain!.AddPiece(piece);
            if (Networked) Rpc(MethodName.PiecePlaced, piece.Id, piece.Item,
                              new Vector3(piece.X, piece.Y, piece.Z), piece.RotationY, piece.Anchored);
            SendState(peer);
        }
    }

    void HandleDemolish(long peer, long pieceId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var s)) return;
        var piece = Changes.Pieces.FirstOrDefault(pc => pc.Id == pieceId);
        if (piece is null) return;
        var at = player.GlobalPosition;
        // Reach is measured across the ground only; height is ignored.
        if (new Vector2(piece.X - at.X, piece.Z - at.Z).Length() > 6f) { Tell(peer, "För långt bort"); return; }
        // The hammer must be carried but is not used up.
        if (Rules.BestTool(Main!.Data, s.Inventory, "hammer") is null)
        { Tell(peer, "Kräver byggklubba"); return; }

        // The piece must leave Changes before the neighbours are gathered below. Otherwise it
        // would still count as support and nothing would fall.
        RemovePieceEverywhere(pieceId);
        s.Inventory.Add(piece.Item);

        // Whatever the demolished piece held up, close by, comes down with it and goes back
        // into the bag as well.
        var around = Changes.PiecesNear(piece.X, piece.Z, 80f).ToList();
        // Support is worked out over an 80 radius so chains reaching past 40 are judged whole.
        // Only pieces within 40 come down here. Farther ones are left for CrumbleUnsupported,
        // which checks every piece.
        var unsupported = Support.Unsupported(Main.Data, around, Main.WorldTerrain!.HeightAt)
            .Select(id => around.First(pc => pc.Id == id))
            .Where(pc => new Vector2(pc.X - piece.X, pc.Z - piece.Z).Length() <= 40f)
            .ToList();
        foreach (var o in unsupported)
        {
            RemovePieceEverywhere(o.Id);
            s.Inventory.Add(o.Item);
        }

        Tell(peer, unsupported.Count > 0
            ? $"+1 {Main.Data.Items[piece.Item].Name} · {unsupported.Count} delar rasade"
            : "+1 " + Main.Data.Items[piece.Item].Name);
        SendState(peer);
    }

    /// <summary>Pieces with no support left, and weakly held ones under heavy snow, come down once
    /// they are due: their materials land where they fell and players nearby are told.</summary>
    void CrumbleUnsupported()
    {
        var data = Main!.Data;
        Func<float, float, float> ground = Main.WorldTerrain!.HeightAt;
        var loads = Support.Compute(data, Changes.Pieces, ground);
        // Weakly held pieces give way under heavy snow.
        var snowed = loads.Where(kv => kv.Value is >= 0.0001f and < 0.25f && Main.Terrain!.HeavySnowOn(kv.Key))
            .Select(kv => kv.Key).ToHashSet();
        var doomed = loads.Where(kv => kv.Value < 0.0001f).Select(kv => kv.Key).Concat(snowed).ToList();
        // Doomed pieces come down only once Due passes them. It is given the time in seconds since
        // engine start.
        foreach (var id in _crumbling.Due(doomed, Time.GetTicksMsec() / 1000.0))
        {
            var piece = Changes.Pieces.FirstOrDefault(pc => pc.Id == id);
            if (piece is null || !data.BuildingPieces.TryGetValue(piece.Item, out var def)) continue;
            // Removed before the landing height is found, so the falling piece cannot land on
            // itself.
            RemovePieceEverywhere(id);
            // The drop is measured from where the piece actually stood...
            var bounds = Support.BoundsOf(def, piece);
            // ...and lands on whatever stands beneath it, not just the ground.
            float landY = Support.LandingHeight(data, Changes.Pieces, bounds.CenterX,
                                                bounds.MinY, bounds.CenterZ, ground);
            // The materials scatter where it fell.
            var i = 0;
            foreach (var (name, n) in Support.Salvage(data, piece.Item))
            {
                // Each salvaged material goes 2.4 radians further round a circle of radius
                // DigDepth: 0, 2.4, 4.8 … so the heaps do not stack on one point.
                var spot = i++ * 2.4f;
                AddDropEverywhere(name, n, new Vector3(
                    bounds.CenterX + MathF.Cos(spot) * DigDepth, landY, bounds.CenterZ + MathF.Sin(spot) * DigDepth));
            }
            foreach (var (pid, p) in _players)
            {
                var at = p.GlobalPosition;
                if (new Vector2(at.X - bounds.CenterX, at.Z - bounds.CenterZ).Length() < 40f)
                    Tell(pid, snowed.Contains(id)
                        ? data.Items[piece.Item].Name + " rasade under snön"
                        : data.Items[piece.Item].Name + " saknade stöd och rasade");
            }
        }
    }

    /// <summary>Called after the host's own client changes the host's inventory directly.</summary>
    public void LocalBagChanged() => SendState(LocalId);

    /// <summary>A carried load that cannot fit goes on the ground at the player's feet — nothing
    /// is converted in secret, and nothing is lost.</summary>
    void SpillOverflow(long peer)
    {
        // Nothing to do when the pack holds no overflow.
        if (!_states.TryGetValue(peer, out var s) || s.Inventory.Overflow.Count == 0) return;
        var spilled = s.Inventory.TakeOverflow();
        if (!_players.TryGetValue(peer, out var player)) return;
        var at = player.GlobalPosition;
        var i = 0;
        foreach (var (name, n) in spilled)
        {
            var spot = i++ * 2.4f;
            AddDropEverywhere(name, n, new Vector3(at.X + MathF.Cos(spot) * 0.6f, at.Y, at.Z + MathF.Sin(spot) * 0.6f));
        }
        Tell(peer, "Packningen är full: " + string.Join(", ", spilled.Select(kv => $"{kv.Value} {Main.Data.Items[kv.Key].Name.ToLowerInvariant()}")) + " ligger på marken");
    }

    /// <summary>Walking over the small things lying there picks them up.
    /// Nothing comes away until it has settled, and only what fits.</summary>
    void PickUpDrops()
    {
        if (Changes.Drops.Count == 0) return;
        foreach (var (peer, body) in _players)
        {
            if (!_states.TryGetValue(peer, out var state)) continue;
            var at = body.GlobalPosition;
            var taken = Changes.Drops
                .Where(d => !Settling(d.Id) && new Vector2(d.X - at.X, d.Z - at.Z).Length() < 1.6f
                            && MathF.Abs(d.Y - at.Y) < 2.2f && state.Inventory.Room(d.Item) >= d.Amount)
                .ToList();
            if (taken.Count == 0) continue;
            foreach (var d in taken) { RemoveDropEverywhere(d.Id); state.Inventory.Add(d.Item, d.Amount); }
            Tell(peer, string.Join(" · ", taken.Select(d => $"+{d.Amount} {Main.Data.Items[d.Item].Name}")));
            SendState(peer);
        }
    }

    /// <summary>True while a fresh drop made here is still coming to rest — a second and a half, so
    /// it can't be picked up before it is seen to land.</summary>
    bool Settling(long id)
    {
        if (!_dropMade.TryGetValue(id, out var at)) return false;
        // Drops with no entry here, such as those already in Changes from a load, are never
        // settling. An entry is dropped once its 1.5 s have passed.
        if (Time.GetTicksMsec() - at < 1500) return true;
        _dropMade.Remove(id);
        return false;
    }

    /// <summary>One drop everywhere: in the saved changes, in the host's view and on every client.</summary>
    void AddDropEverywhere(string item, int amount, Vector3 at)
    {
        var drop = Changes.AddDrop(item, amount, at.X, at.Y, at.Z);
        _dropMade[drop.Id] = Time.GetTicksMsec();
        DropsView.Add(drop);
        if (Networked) Rpc(MethodName.DropAdded, drop.Id, item, amount, at);
    }

    void RemoveDropEverywhere(long id)
    {
        Changes.RemoveDrop(id);
        DropsView.Remove(id);
        if (Networked) Rpc(MethodName.DropRemoved, id);
    }

    void RemovePieceEverywhere(long pieceId)
    {
        Changes.RemovePiece(pieceId);
        Main!.Terrain!.RemovePiece(pieceId);
        if (Networked) Rpc(MethodName.PieceRemoved, pieceId);
    }

    /// <summary>The host's quiet switch for testing: on, everything is free and nothing is charged.</summary>
    public void SetFree(bool on)
    {
        if (!IsHost) { Tell(LocalId, "Bara värden kan slå på gratisläget"); return; }
        Settings.Free = on;
        ApplyFree();
        foreach (var peer in _players.Keys) Tell(peer, on ? "Gratis: inget kostar något" : "Gratis: av");
    }

    void ApplyFree()
    {
        if (!IsHost) return;
        foreach (var (peer, s) in _states.ToList())
        {
            s.Inventory.Free = Settings.Free;
            SendState(peer);
        }
    }

    /// <summary>
    /// Falls back to _localLook until a look has been recorded for the local player.
    /// </summary>
    public int LocalLook => _looks.GetValueOrDefault(LocalId, _localLook);

    public void ChangeLook(int look)
    {
        if (IsHost) HandleLook(LocalId, look);
        else RpcId(1, MethodName.RequestLook, look);
    }

    void HandleLook(long peer, int look)
    {
        if (!_players.ContainsKey(peer) || !RateLimit(peer, 100)) return;
        _looks[peer] = look;
        ApplyLook(peer, look);
        if (Networked) Rpc(MethodName.LookChanged, peer, look);
    }

    void ApplyLook(long peer, int look)
    {
        if (_players.TryGetValue(peer, out var player))
            player.SetAppearance(Appearance.FromLook(Main!.Data.Appearance, look));
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void RequestLook(int look)
    {
        // The sender id comes from the engine, so a peer cannot ask on another's behalf.
        if (IsHost) HandleLook(Multiplayer.GetRemoteSenderId(), look);
    }

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void LookChanged(long peer, int look)
    {
        _looks[peer] = look;
        ApplyLook(peer, look);
    }

    // --- Teleport ------------------------------------------------------------------------

    public void Teleport(Vector2 to)
    {
        if (IsHost) HandleTeleport(LocalId, to);
        else RpcId(1, MethodName.RequestTeleport, to);
    }

    void HandleTeleport(long peer, Vector2 to)
    {
        if (!_players.TryGetValue(peer, out var player) || !RateLimit(peer, 500)) return;
        var terrain = Main!.WorldTerrain!;
        // Clamped to the island, and pulled in toward the middle until the ground is land.
        var limit = terrain.Map.Size / 2f;
        var x = Mathf.Clamp(to.X, -limit, limit);
        var z = Mathf.Clamp(to.Y, -limit, limit);
        // Each step pulls 3% toward the centre. After all 60 steps a point is at about 0.16 of
        // where it started, e.g. 1000 → 161. If it is still over water then, the player is put
        // there anyway.
        for (int i = 0; i < 60 && terrain.HeightAt(x, z) < 0.5f; i++) { x *= 0.97f; z *= 0.97f; }
        // Set PieceReach above the ground.
        player.GlobalPosition = new Vector3(x, terrain.HeightAt(x, z) + PieceReach, z);
        // Cleared so any speed from before the jump does not carry over to the new spot.
        player.Velocity = Vector3.Zero;
        Tell(peer, "Du reser...");
    }

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
    void RequestTeleport(Vector2 to)
    {
        if (IsHost) HandleTeleport(Multiplayer.GetRemoteSenderId(), to);
    }

    // --- Farming ---------------------------------------------------------------------------

    /// <summary>Tend a garden plot within reach.</summary>
    public void Tend(long stationId)
    {
        if (IsHost) HandleTend(LocalId, stationId);
        else RpcId(1, MethodName.RequestTend, stationId);
    }

    void HandleTend(long peer, long stationId)
    {
        if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var s)) return;
        if (!RateLimit(peer, 400)) return;
        // Only garden plots can be tended; any other station id is ignored.
        var plot = Changes.Stations.FirstOrDefault(st => st.Id == stationId && st.Item == "garden_plot");
        if (plot is null) return;
        var at = player.GlobalPosition;
        // A plot farther away than 4.2 is quietly ignored.
        if (new Vector2(plot.X - at.X, plot.Z - at.Z).Length() > 4.2f) return;

        // Null for an empty plot.
        var crop = Changes.Crops.GetValueOrDefault(stationId);
        var result = Farming.Tend(Main!.Data, crop, s.Inventory, s.Skills,
            Main.Clock.ElapsedSeconds, Main.Clock.DayLengthSeconds, _random,
            Main.WorldTerrain?.BiomeAt(plot.X, plot.Z).Id);
        Tell(peer, result.Message);
        if (!result.Changed) return;

        Changes.SetCrop(stationId, result.Crop);
        var spot = new Vector3(plot.X, plot.Y, plot.Z);
        player.PlayAction("gather", spot);
        if (Networked)
        {
            Rpc(MethodName.PlayerAction, peer, "gather", spot);
            // An empty plot goes to the client as an empty seed name — never as missing data.
            Rpc(MethodName.CropChanged, stationId,
                result.Crop?.Seed ?? "", result.Crop?.PlantedAt ?? 0.0, result.Crop?.GrowSeconds ?? 0.0);
        }
        // Sent after tending so the player's bag reflects what was used up or harvested.
        SendState(peer);   // the harvest in the player's bag
    }

    // --- Infrastructure --------------------------------------------------------------------

    /// <summary>The host's safety net: each kind of request from a peer is refused if it comes
    /// sooner than its own interval after the last one, so a flood can't take the host down.</summary>
    bool RateLimit(long peer, ulong milliseconds, [CallerMemberName] string kind = "")
    {
        var now = Time.GetTicksMsec();
        // The kind is the calling method's name, so crafting, building, looks and the rest each
        // keep their own timer per peer. A pair never seen before reads as time 0.
        if (now - _lastAction.GetValueOrDefault((peer, kind)) < milliseconds) return false;
        _lastAction[(peer, kind)] = now;
        return true;
    }

    void Tell(long peer, string text)
    {
        if (peer == LocalId) Message?.Invoke(text);
        else RpcId(peer, MethodName.ShowMessage, text);
    }

    void SendState(long peer)
    {
        // Overflow is spilled before the state goes out, so the bag that is sent always fits.
        SpillOverflow(peer);
        UpdateHand(peer);
        // The host's own player is updated through the event, never over RPC.
        if (peer == LocalId) { StateChanged?.Invoke(); return; }

        // Callers have already found this peer in _states; the indexer throws otherwise.
        var (inv, skills) = _states[peer];
        RpcId(peer, MethodName.InventoryState,
            inv.Counts.Keys.ToArray(), inv.Counts.Values.ToArray(), inv.Free);
        RpcId(peer, MethodName.SkillState,
            skills.Experience.Keys.ToArray(), skills.Experience.Values.ToArray());
    }
}
