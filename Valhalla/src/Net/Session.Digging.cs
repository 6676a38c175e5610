using Godot;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Net;

public partial class Session : Node
{
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RequestEquip(string item)
	{
		// An RPC carries no null string, so "" stands for an empty hand.
		if (IsHost) HandleEquip(Multiplayer.GetRemoteSenderId(), item == "" ? null : item);
	}

	/// <summary>Everyone knows everyone else's gear — joiners get the lot on arrival.</summary>
	private void SendEquipmentTo(long id)
	{
		foreach (var (who, name) in _hands)
			RpcId(id, MethodName.HandChanged, who, name);
		foreach (var (who, slots) in _worn)
			RpcId(id, MethodName.WornChanged, who, slots.Values.ToArray());
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void HandChanged(long id, string item)
	{
		// "" clears the hand, matching the mapping in RequestEquip.
		if (item == "") _hands.Remove(id);
		else _hands[id] = item;
		ShowHand(id, item == "" ? null : item);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void WornChanged(long id, string[] items)
	{
		// Unknown items and items with no worn slot are dropped.
		var worn = items
			.Where(Main.Data.Items.ContainsKey)
			.Select(i => (slot: Rules.WornSlot(Main.Data.Items[i]), item: i))
			.Where(w => w.slot != null)
			.ToDictionary(w => w.slot!, w => w.item);
		// The whole worn set is replaced, not merged.
		_worn[id] = worn;
		ShowWorn(id, worn);
	}

	// Digging needs a pickaxe in the local hand.
	public bool LocalCanDig
	{
		get
		{
			var hand = LocalHand;
			// With no Main this is false.
			return hand != null && (Main?.Data.Items.TryGetValue(hand, out var item) ?? false)
				&& item.ToolType == "pickaxe";
		}
	}

	public void Dig(Vector3 point, Vector3 normal)
	{
		if (IsHost) { HandleDig(LocalId, point, normal); return; }
		// Peer 1 is always the host in Godot's high-level multiplayer.
		RpcId(1, MethodName.RequestDig, point, normal);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RequestDig(Vector3 point, Vector3 normal)
	{
		// The peer is taken from the sender id, so a client can only act for itself.
		if (IsHost) HandleDig(Multiplayer.GetRemoteSenderId(), point, normal);
	}

	private void HandleDig(long peer, Vector3 point, Vector3 normal)
	{
		// Requests from peers with no player or state are ignored.
		if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
		if (player.Swimming) return; // no digging while swimming
		// The host limits how often a peer may swing, so mashing the button
		// digs no faster.
		if (!RateLimit(peer, 450, "HandleDig")) return;
		var data = Main.Data;
		var hand = _hands.GetValueOrDefault(peer);
		if (hand == null || !data.Items.TryGetValue(hand, out var tool) || tool.ToolType != "pickaxe") return;
		var origin = player.GlobalPosition;
		// Reach is 4 m horizontally and 5 m vertically from the player's position.
		if (new Vector2(point.X - origin.X, point.Z - origin.Z).Length() > 4f || Mathf.Abs(point.Y - origin.Y) > 5f) return;

		var terrain = Main.WorldTerrain;
		// A near-zero normal becomes straight up, so it counts as open ground and not as a wall.
		normal = normal.LengthSquared() > 0.01f ? normal.Normalized() : Vector3.Up;
		// A blow above the player, against a steep wall or into already-cut
		// cave ground carves the volume; anything else digs the heightfield.
		var carve = point.Y > origin.Y + 0.5f || normal.Y < 0.6f || terrain.Caves.Covers(point.X, point.Y, point.Z);
		var radius = CarveRadius + CarveRadiusPerTier * tool.ToolTier;
		// The swing is aimed from 1.3 m above the player's position.
		var toward = point - (origin + Vector3.Up * 1.3f);
		// A point at the aim origin gives no direction, so the cut runs into the surface instead.
		toward = toward.LengthSquared() > 0.01f ? toward.Normalized() : -normal;
		// The carve centre sits back from the struck point toward the player by radius × CarveOut
		// along the swing, so every peer carves from this one point.
		var centre = point - toward * radius * CarveOut;
		// Too close to the bottom of the world to carve: dig the ground instead.
		if (carve && centre.Y < CarveFloor) carve = false;
		// Near lake level a blow scoops the ground rather than cutting rock,
		// so the lake is never drained.
		if (carve && terrain.Lakes.At(centre.X, centre.Z) is { } lake && centre.Y < lake.Level + 1f) carve = false;
		// Rock hardness follows the biome: a tool more than two tiers below
		// it cannot cut.
		if (carve)
		{
			var biome = terrain.BiomeAt(centre.X, centre.Z);
			// Example: biome tier 4 needs tool tier 2 or more. At biome tier 2 or lower, any tool
			// cuts.
			var minToolTier = Math.Max(0, biome.Tier - 2);
			if (tool.ToolTier < minToolTier)
			{
				Tell(peer, $"Berget i {biome.Name.ToLowerInvariant()} är för hårt för {tool.Name.ToLowerInvariant()}");
				return;
			}
		}
		player.PlayAction("pick", point);
		if (Networked) Rpc(MethodName.PlayerAction, peer, "pick", point);
		// The blow lands after the swing animation. carve, centre and radius were fixed when the
		// blow was accepted.
		Later(0.55f, () =>
		{
			if (carve) Hew(centre, radius, point, normal);
			else { DigHere(point.X, point.Z); if (Networked) Rpc(MethodName.GroundDug, point.X, point.Z); }
		});
		// Skill is gained at once, before the delayed blow lands.
		Gain(peer, state.Skills, "mining", CarveOut);
	}

	/// <summary>Carves a hollow where the blade struck, relays it, and drops
	/// the stone (and now and then flint) the cut yields.</summary>
	private void Hew(Vector3 centre, float radius, Vector3 point, Vector3 normal)
	{
		CarveHere(centre, radius);
		if (Networked) Rpc(MethodName.GroundCarved, centre, radius);
		// The cut may have removed what held a building piece up; re-check
		// the anchors of pieces nearby.
		RecheckAnchors(centre, radius + 3f);
		var caves = Main.WorldTerrain.Caves;
		var rockHewn = caves.LastRockHewn;
		var (lumpSize, lumpAt) = caves.LastCrumbled;
		// Example: 12 rock hewn gives (12 + 0..4) / 5, so 2 or 3 stone, and never less than 1.
		// With no rock hewn there is a 35% chance of a single stone.
		var stoneCount = rockHewn > 0 ? Math.Max(1, (rockHewn + _random.Next(5)) / 5)
			: _random.NextDouble() < 0.35 ? 1 : 0;
		var at = point + normal * CarveOut;
		// Drops from hewn rock land on the ground below the blow.
		var floor = Main.WorldTerrain.GroundAt(at.X, at.Y, at.Z);
		// Stone drops in stacks of at most two. Stepping i by 2 spreads them on a small grid: i =
		// 0 gives x −1, z −0.5; i = 2 gives x +1, z −0.5; i = 4 gives x 0, z +0.5, each times
		// DigDepth.
		for (var i = 0; i < stoneCount; i += 2)
			AddDropEverywhere("stone", Math.Min(2, stoneCount - i),
				new(at.X + (i % 3 - 1) * DigDepth, rockHewn > 0 ? floor : at.Y, at.Z + (i / 3 - 0.5f) * DigDepth));
		// Hewing rock now and then cracks a flint out of it.
		if (rockHewn > 0 && _random.NextDouble() < 0.15)
			AddDropEverywhere("flint", 1, new(at.X, floor, at.Z));
		// Where a lump crumbled loose, stone scatters on the ground there.
		if (lumpSize > 0)
		{
			var crumbledAt = new Vector3(lumpAt.X, lumpAt.Y, lumpAt.Z);
			Effect("hit", crumbledAt, crumbledAt);
			var ground = Main.WorldTerrain.GroundAt(crumbledAt.X, crumbledAt.Y, crumbledAt.Z);
			// Example: 20 crumbled gives 2 stone. Any amount from 48 up gives the cap of 6, and
			// anything under 16 still gives 1.
			AddDropEverywhere("stone", Math.Clamp(lumpSize / 8, 1, 6),
				new(crumbledAt.X, ground, crumbledAt.Z));
		}
	}

	/// <summary>Hews a boulder node: the first blow opens it into carvable
	/// rock, shared with every client; each blow then carves it like a cave
	/// wall.</summary>
	private void HewBoulder(long peer, Player player, PropPlacement node, long nodeId, Vector3 blade)
	{
		if (!_states.TryGetValue(peer, out var state)) return;
		var data = Main.Data;
		// A node is opened only once. The depleted mark stops later blows from re-adding its
		// solid.
		if (!Changes.IsDepleted(nodeId))
		{
			var rock = Main.Terrain.RockSolidOf(node);
			if (rock == null) return;
			OpenRock(nodeId, rock);
			if (Networked) Rpc(MethodName.RockOpened, rock.Id, rock.Planes, rock.Box);
		}
		// The best pickaxe carried sets the carve radius.
		var tier = Rules.BestTool(data, state.Inventory, "pickaxe")?.ToolTier ?? 0;
		var radius = CarveRadius + CarveRadiusPerTier * tier;
		var toward = blade - (player.GlobalPosition + Vector3.Up * 1.3f);
		toward = toward.LengthSquared() > 0.01f ? toward.Normalized() : Vector3.Forward;
		// The reversed swing direction is the normal, so drops land on the player's side of the
		// cut.
		Hew(blade - toward * radius * CarveOut, radius, blade, -toward);
	}

	/// <summary>After a cut, anchored building pieces nearby are re-checked
	/// once the carve has settled; a piece that nothing holds any more loses
	/// its anchor, and the change is relayed.</summary>
	public void RecheckAnchors(Vector3 at, float reach)
	{
		if (!IsHost) return;
		// The check waits BladeSlack so the carve has been applied first.
		Later(BladeSlack, () =>
		{
			var data = Main.Data;
			// A snapshot is taken because SetAnchored changes the pieces while they are walked.
			foreach (var piece in Changes.PiecesNear(at.X, at.Z, reach).Where(p => p.Anchored).ToList())
			{
				if (!data.BuildingPieces.TryGetValue(piece.Item, out var def)) continue;
				var placement = new Placement(piece.X, piece.Y, piece.Z, piece.RotationY, "");
				if (Main.Terrain.AnchoredAt(def, placement)) continue;
				// Nothing is relayed when SetAnchored returns false.
				if (!Changes.SetAnchored(piece.Id, false)) continue;
				if (Networked) Rpc(MethodName.PieceAnchored, piece.Id, false);
			}
		});
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void PieceAnchored(long id, bool anchored) => Changes.SetAnchored(id, anchored);

	private void OpenRock(long nodeId, RockSolid rock)
	{
		// Host, RockOpened and joiner catch-up all run this same sequence, so every peer's cave
		// field holds the same solid.
		Main.WorldTerrain.Caves.AddSolid(rock);
		Changes.MarkDepleted(nodeId);
		Main.Terrain.SetNodeVisible(nodeId, false);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RockOpened(long nodeId, float[] planes, float[] box) =>
		OpenRock(nodeId, new RockSolid(nodeId, planes, box));

	private void DigHere(float x, float z) => Main.WorldTerrain.Edits.Dig(x, z, DigRadius, DigDepth);

	/// <summary>Every client carves the same block from the same centre, so
	/// the shared cave field stays in step.</summary>
	private void CarveHere(Vector3 centre, float radius) =>
		Main.WorldTerrain.Caves.CarveBlock(new System.Numerics.Vector3(centre.X, centre.Y, centre.Z), radius, CarveRounding);

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void GroundDug(float x, float z) => DigHere(x, z);

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void GroundCarved(Vector3 centre, float radius) => CarveHere(centre, radius);

	private void SendGround(long peer)
	{
		// Nothing is sent when there are no edits. The key and value arrays are aligned by index.
		var edits = Main.WorldTerrain.Edits.Offsets.ToArray();
		if (edits.Length == 0) return;
		RpcId(peer, MethodName.GroundState,
			edits.Select(o => o.Key.X).ToArray(), edits.Select(o => o.Key.Z).ToArray(),
			edits.Select(o => o.Value).ToArray());
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void GroundState(int[] xs, int[] zs, float[] offsets) =>
		Main.WorldTerrain.Edits.Restore(xs.Select((x, i) => (x, zs[i], offsets[i])));

	private void SendPaint(long peer)
	{
		var paint = Main.WorldTerrain.Edits.Paint.ToArray();
		if (paint.Length == 0) return;
		RpcId(peer, MethodName.PaintState,
			paint.Select(p => p.Key.X).ToArray(), paint.Select(p => p.Key.Z).ToArray(),
			paint.Select(p => (int)p.Value).ToArray());
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void PaintState(int[] xs, int[] zs, int[] kinds) =>
		Main.WorldTerrain.Edits.RestorePaint(xs.Select((x, i) => (x, zs[i], (byte)kinds[i])));

	private void SendCaves(long peer)
	{
		// Reliable RPCs arrive in order, so a joiner opens every rock before the cave densities
		// are restored. Solids are sent even when there are no density changes.
		foreach (var rock in Main.WorldTerrain.Caves.Solids)
			RpcId(peer, MethodName.RockOpened, rock.Id, rock.Planes, rock.Box);
		var changes = Main.WorldTerrain.Caves.Changes.ToArray();
		if (changes.Length == 0) return;
		RpcId(peer, MethodName.CaveState,
			changes.Select(c => c.Key.X).ToArray(), changes.Select(c => c.Key.Y).ToArray(),
			changes.Select(c => c.Key.Z).ToArray(), changes.Select(c => c.Value).ToArray());
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CaveState(int[] xs, int[] ys, int[] zs, float[] densities) =>
		Main.WorldTerrain.Caves.Restore(xs.Select((x, i) => (x, ys[i], zs[i], densities[i])));

	/// <summary>Host-only digging for scripted events: applies the given
	/// number of blows and relays each one to the clients.</summary>
	public void DigScripted(float x, float z, int blows)
	{
		if (!IsHost) return;
		// Zero or negative blows do nothing.
		for (var i = 0; i < blows; i++)
		{
			DigHere(x, z);
			if (Networked) Rpc(MethodName.GroundDug, x, z);
		}
	}

	public void RaiseScripted(float x, float z, float by)
	{
		if (!IsHost) return;
		var height = Main.WorldTerrain.HeightAt(x, z);
		// The target height is sampled once before the loop, and every pass aims at it. Example:
		// by = 2.5 runs 4 passes.
		for (var i = 0; i < Mathf.CeilToInt(by) + 1; i++)
		{
			HoeHere(new Vector3(x, height, z), height + by, 1, false);
			if (Networked) Rpc(MethodName.GroundHoed, new Vector3(x, height, z), height + by, 1, false);
		}
	}

	public void CarveScripted(Vector3 centre, float radius)
	{
		if (!IsHost) return;
		CarveHere(centre, radius);
		if (Networked) Rpc(MethodName.GroundCarved, centre, radius);
	}

	/// <summary>The radius the hoe works over in each mode.</summary>
	public static float HoeRadius(HoeMode mode) =>
		mode == HoeMode.Level ? 3f : mode == HoeMode.Raise ? 2.5f : mode == HoeMode.Path ? 2f : 3f;

	public bool LocalCanLevel
	{
		get
		{
			var hand = LocalHand;
			return hand != null && (Main?.Data.Items.TryGetValue(hand, out var item) ?? false)
				&& item.ToolType == "hoe";
		}
	}

	/// <summary>Shapes the ground with the hoe: level, raise, path (paint
	/// only) or paved. The host applies it; clients ask the host.</summary>
	public void Hoe(Vector3 point, float height, HoeMode mode)
	{
		if (IsHost) { HandleHoe(LocalId, point, height, (int)mode); return; }
		RpcId(1, MethodName.RequestHoe, point, height, (int)mode);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RequestHoe(Vector3 point, float height, int mode)
	{
		if (IsHost) HandleHoe(Multiplayer.GetRemoteSenderId(), point, height, mode);
	}

	private void HandleHoe(long peer, Vector3 point, float height, int modeIndex)
	{
		if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
		if (player.Swimming) return;
		// The mode index is range-checked before it indexes HoeModeStone and HoeModeNames. 0–3
		// must match the HoeMode values.
		if (modeIndex is < 0 or > 3 || !RateLimit(peer, 250, "HandleHoe")) return;
		var mode = (HoeMode)modeIndex;
		var data = Main.Data;
		var hand = _hands.GetValueOrDefault(peer);
		if (hand == null || !data.Items.TryGetValue(hand, out var tool) || tool.ToolType != "hoe") return;
		var origin = player.GlobalPosition;
		// Reach is 8.5 m from 1.6 m above the player's feet. The target height must be within 9 m
		// of the feet.
		if (point.DistanceTo(origin + Vector3.Up * 1.6f) > 8.5f || Mathf.Abs(height - origin.Y) > 9f) return;
		// Some modes cost stone.
		if (HoeModeStone[modeIndex] > 0)
		{
			var cost = new Dictionary<string, int> { ["stone"] = HoeModeStone[modeIndex] };
			if (!state.Inventory.Has(cost))
			{
				Tell(peer, $"{HoeModeNames[modeIndex]} kräver {HoeModeStone[modeIndex]} sten");
				return;
			}
			// The updated inventory is pushed back to the peer.
			state.Inventory.Remove(cost);
			SendState(peer);
		}
		var terrain = Main.WorldTerrain;
		// Inside a cave or below the heightfield the floor is part of the
		// cave field: it is shaped there instead.
		var cave = terrain.Caves.InCave(new System.Numerics.Vector3(point.X, point.Y, point.Z))
			|| point.Y < terrain.HeightAt(point.X, point.Z) - 0.6f;
		// An empty cave field has no floor to shape, and a path is only
		// painted on the heightfield.
		if (cave && (terrain.Caves.IsEmpty || mode == HoeMode.Path)) return;
		player.PlayAction("hoe", point);
		if (Networked) Rpc(MethodName.PlayerAction, peer, "hoe", point);
		Later(0.25f, () =>
		{
			HoeHere(point, height, modeIndex, cave);
			if (Networked) Rpc(MethodName.GroundHoed, point, height, modeIndex, cave);
		});
		Gain(peer, state.Skills, "building", 0.2f);
	}

	private void HoeHere(Vector3 point, float height, int modeIndex, bool cave)
	{
		var terrain = Main.WorldTerrain;
		var edits = terrain.Edits;
		var mode = (HoeMode)modeIndex;
		if (cave)
		{
			var at = new System.Numerics.Vector3(point.X, point.Y, point.Z);
			// Raising builds a cave floor up by at most a metre; the other
			// modes level it to the struck height.
			if (mode == HoeMode.Raise)
				terrain.Caves.Level(at, 2f, MathF.Min(height + 1f, point.Y + 1f), 1f);
			else
				terrain.Caves.Level(at, 3f, height, 0.7f);
			return;
		}
		switch (mode)
		{
			case HoeMode.Level:
				edits.Smooth(terrain, point.X, point.Z, 3f, height, 1f, 1f, false);
				edits.PaintGround(point.X, point.Z, 3f, 1, true);
				break;
			case HoeMode.Raise:
				edits.Raise(terrain, point.X, point.Z, 2f, height, 1f, 0.1f);
				edits.PaintGround(point.X, point.Z, 2.5f, 1, false);
				break;
			case HoeMode.Path:
				edits.PaintGround(point.X, point.Z, 2f, 1, false);
				break;
			case HoeMode.Paved:
				// Scrape to the struck point's height, then lay the paving.
				edits.Smooth(terrain, point.X, point.Z, 2.2f, point.Y, 1f, CarveOut, true);
				edits.PaintGround(point.X, point.Z, 2.2f, 2, false);
				break;
		}
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void GroundHoed(Vector3 point, float height, int mode, bool cave) =>
		HoeHere(point, height, mode, cave);

	// ---------------------------------------------------------------- mills

	public void UseMill(long stationId)
	{
		if (IsHost) { HandleMill(LocalId, stationId); return; }
		RpcId(1, MethodName.RequestMill, stationId);
	}

	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void RequestMill(long stationId)
	{
		if (IsHost) HandleMill(Multiplayer.GetRemoteSenderId(), stationId);
	}
}
