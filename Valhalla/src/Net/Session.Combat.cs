/*
 * Runs the host side of combat for a server-authoritative session. It starts solo, hosted or
 * dedicated play. It resolves arrows, melee swings, sweeps and fire shockwaves against living
 * creatures, and applies armor, guarding, drowning, death and respawn to players. State changes
 * happen on the host, which plays effects and feedback locally and sends the results to clients
 * through authority RPCs. Per-peer data lives in dictionaries keyed by peer id, so a peer missing
 * from _players or _states drops out of these checks. Delayed blows re-check the player and swing
 * serial before landing, and TickCombat advances respawn, drowning and regeneration by the elapsed
 * delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Combat;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Creatures;
using Valhalla.Effects;
using Valhalla.World;
using static Valhalla.Core.Combat.CombatRules;

namespace Valhalla.Net;

/// <summary>
/// Multiplayer, server-authoritative.
///
/// The host simulates everything: creatures, combat, inventory. Players send their
/// intent (actions) and the host sends them back the truth.
/// </summary>
public partial class Session : Node
{
	/// <summary>The host is the game.</summary>
	public bool IsHost => Multiplayer.MultiplayerPeer is OfflineMultiplayerPeer || Multiplayer.IsServer();
	[Export] public Main? Main { get; set; }

	public event Action<string>? Message;
	public event Action? StateChanged;
	public int PlayerCount => _players.Count;

	public IEnumerable<Player> AllPlayers => _players.Values;

	/// <summary>
	/// When offline the local player is keyed as 1, the id Godot gives the server, so LocalId
	/// lookups work the same whether or not the session is networked.
	/// </summary>
	public long LocalId => Networked ? Multiplayer.GetUniqueId() : 1;

	public bool Networked => Multiplayer.MultiplayerPeer is not OfflineMultiplayerPeer;

	GroundDrops DropsView
	{
		get
		{
			// Created lazily on first access and added as a child node. NameOf falls back to the
			// raw id for unknown items, and Players reads the live dictionary, so joins and leaves
			// show up without rebuilding.
			if (_dropsView is null)
			{
				_dropsView = new GroundDrops { Name = "GroundDrops",
					NameOf = id => Main!.Data.Items.TryGetValue(id, out var item) ? item.Name : id,
					Players = () => _players.Values };
				AddChild(_dropsView);
			}
			return _dropsView;
		}
	}

	// ---- starting -----------------------------------------------------------
	public void StartSolo(int look)
	{
		_localLook = look;
		Status = "Solo";
		BeginAsHost(integrated: true);
	}

	public void StartHost(int port, int look)
	{
		_localLook = look;
		var peer  = new ENetMultiplayerPeer();
		var error = peer.CreateServer(port, maxClients: 5);
		// A port that cannot be opened does not abort hosting: the game continues solo on the
		// offline peer, with the error shown in Status.
		if (error != Error.Ok) { Status = $"Kunde inte öppna port {port} ({error}), kör solo"; BeginAsHost(integrated: true); return; }
		Multiplayer.MultiplayerPeer = peer;
		Multiplayer.PeerDisconnected += OnPeerDisconnected;
		Status = $"Värd på port {port}";
		BeginAsHost(integrated: true);
	}

	/// <summary>
	/// Dedicated server: no local player. VALHALLA_PASSWORD in the environment locks it.
	/// </summary>
	public void StartServer(int port)
	{
		// The password is read once when the server starts.
		_password = OS.GetEnvironment("VALHALLA_PASSWORD");
		var peer  = new ENetMultiplayerPeer();
		var error = peer.CreateServer(port, maxClients: 6);
		// With no local player there is nothing to fall back to, so a dedicated server that cannot
		// bind exits with code 1.
		if (error != Error.Ok) { GD.PrintErr($"[server] could not open UDP {port}: {error}"); Main!.GetTree().Quit(1); return; }
		Multiplayer.MultiplayerPeer  = peer;
		Multiplayer.PeerConnected   += id => GD.Print($"[server] peer {id} connected");
		// The leaving peer is subtracted while it is still listed, so the logged count is of the
		// players who remain.
		Multiplayer.PeerDisconnected+= id => GD.Print($"[server] peer {id} left ({_players.Count - (_players.ContainsKey(id) ? 1 : 0)} playing)");
		Multiplayer.PeerDisconnected += OnPeerDisconnected;
		Status = $"Server på port {port}";
		BeginAsHost(integrated: false);
		GD.Print($"[server] UDP {port}, protocol 2, seed {Main!.Seed}, " +
			(_password.Length > 0 ? "password set" : "no password"));
	}

	// ---- arrows -------------------------------------------------------------
	void Loose(long peer, Player player, SkillSet skills, AbilityDef ability, float dealt, Vector3 aim)
	{
		// The shot fires after a delay, so the shooter may have been freed or killed in the
		// meantime; either case cancels the arrow.
		if (!IsInstanceValid(player) || CombatOf(peer).Dead) return;
		var creatures = Main!.Creatures;
		// Arrow.Ground is static and shared by every arrow, so it is set only the first time.
		Arrow.Ground ??= (x, z) => Main!.WorldTerrain.HeightAt(x, z);

		var facing = player.Facing;
		var from   = player.BowPoint() + facing * 0.15f;
		var flat   = new Vector3(aim.X - from.X, 0f, aim.Z - from.Z);
		// The aim is used only when it is more than 2.5 m away horizontally and in front of the
		// shooter. For example, an aim 1 m away, or one behind, sends the arrow at a point 30 m
		// straight ahead.
		var target = flat.Length() > 2.5f && flat.Normalized().Dot(facing) > 0f ? aim : from + facing * 30f;

		// The id is shared with clients so that ArrowStopped can find the same arrow they
		// launched.
		int id       = ++_arrows;
		var velocity = Arrow.Aim(from, target);
		var arrow    = Arrow.Launch(Main, id, from, velocity, player.GetRid());
		float stagger = StaggerSeconds(ability.Power);

		// Hit is called with the flight segment a→b. It returns the nearest creature struck along
		// it, else the world stop point, else null when nothing was hit.
		arrow.Hit = (a, b) =>
		{
			(Creature Creature, Vector3 At, float Distance, Node3D Part)? best = null;
			// This is a cheap prefilter: only creatures whose origin lies within the segment
			// length plus 6 of its start get the exact StruckBy test.
			float reach = a.DistanceTo(b) + 6f;
			foreach (var creature in creatures.Alive)
			{
				if (!(creature.GlobalPosition.DistanceTo(a) < reach)) continue;
				if (creature.StruckBy(a, b) is not { } struck) continue;
				var (at, distance, part) = struck;
				// Keeping the smallest distance along the segment makes the first body reached win
				// when several overlap the flight path.
				if (best is null || distance < best.Value.Distance)
					best = (creature, at, distance, part);
			}

			if (best is { } hit)
			{
				Effect("hit", hit.At, hit.Creature.GlobalPosition);
				creatures.DamageCreature(hit.Creature.Id, peer, dealt, ability.Threat, stagger, false);
				Feel(peer, "hit", hit.Creature.Id);
				Gain(peer, skills, ability.Skill, 1.5f);
				if (Networked)
					Rpc(MethodName.ArrowStopped, id, hit.At, hit.Creature.Id, hit.Part.Name.ToString());
				return (hit.At, hit.Part);
			}

			if (arrow.World(a, b) is not { } stop) return null;
			if (Networked)
				Rpc(MethodName.ArrowStopped, id, stop, -1L, "");
			return (stop, null);
		};

		// Clients get only the start point and velocity and fly the arrow themselves; where it
		// stops comes from the host through ArrowStopped.
		if (Networked)
			Rpc(MethodName.ArrowLaunched, id, from, velocity);
	}

	/// <summary>
	/// The drawn arrow leaves the bow, with the damage fixed when the shot was called, at the shooter's
	/// live aim when one came after the call, else at the called aim. A shooter who has left the game in
	/// the meantime shoots nothing.
	/// </summary>
	void LooseArrow(long peer, AbilityDef ability, Vector3 at, Vector3 aim, float dealt, double called)
	{
		if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
		// Item2 is compared with the call time, so only an aim reported after the shot was called
		// replaces the called aim.
		if (_liveAims.TryGetValue(peer, out var live) && live.Item2 > called) aim = live.Item1;
		Loose(peer, player, state.Skills, ability, dealt, aim);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	void ArrowLaunched(int id, Vector3 from, Vector3 velocity)
	{
		Arrow.Ground ??= (x, z) => Main!.WorldTerrain.HeightAt(x, z);
		// The client's copy gets no owner RID and no Hit callback, so it decides no hits itself.
		Arrow.Launch(Main!, id, from, velocity, default);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	void ArrowStopped(int id, Vector3 at, long creature, string part)
	{
		// The creature may not be found, for example on a world stop with id -1. The
		// null-conditional call then passes a null part to StopAt.
		var struck = Main!.Creatures.Get(creature);
		Arrow.StopAt(id, at, struck?.PartNamed(part));
	}

	// ---- melee --------------------------------------------------------------
	void MeleeBlow(long peer, Player player, SkillSet skills, AbilityDef ability, float dealt, string swing, ItemDef? weapon = null)
	{
		var creatures = Main!.Creatures;
		float stagger = StaggerSeconds(ability.Power);
		// The weapon's own swing timing applies only when its clip is the one being played; any
		// other clip uses the generic tables.
		WeaponSwing? own = weapon is not null && WeaponRules.Swing(weapon) is { } mine && mine.Clip == swing ? mine : null;
		// The serial is captured now so the delayed blow can tell whether a newer swing replaced
		// this one.
		int serial = player.SwingSerial;
		bool heavy = swing == "sword_c" || own is not null;

		float lands;
		if (own is null)
		{
			// A clip missing from Swings yields a default tuple with 0, which falls back to
			// SwingLands.
			float listed = Swings.GetValueOrDefault(swing).Item1;
			lands = listed > 0f ? listed : SwingLands;
		}
		else lands = own.Lands;

		// Creatures are told about the swing when it starts, before the blow resolves.
		creatures.SwungAt(peer, player.GlobalPosition, player.Facing);
		bool breaks = weapon is not null && WeaponRules.StunOf(weapon) is not null;

		// The blow resolves lands seconds later, using the blade position at that moment rather
		// than at the start of the swing.
		Later(lands, () =>
		{
			if (!IsInstanceValid(player) || CombatOf(peer).Dead) return;
			// Only weapon-specific swings are cancelled by a newer swing or an ended swing;
			// generic swings always resolve.
			if (own is not null && (player.SwingSerial != serial || !player.Swinging)) return;

			var blade  = player.BladePoint();
			var struck = BladeIn(creatures, blade);
			// The shockwave goes off on every weapon-specific swing that has one, whether or not
			// the blade struck anything.
			int waved  = own is not null && weapon is not null && WeaponRules.ShockwaveOf(weapon) is { } wave
				? SendShockwave(peer, skills, ability, weapon, wave, blade, struck)
				: 0;

			if (struck is null)
			{
				// A swing whose shockwave caught anything is not reported as a miss.
				if (waved == 0) Miss(peer, blade);
				return;
			}

			Effect(heavy ? "hit_heavy" : (ability.Visual ?? "hit"), blade, struck.GlobalPosition);
			// The stun is applied only when DamageCreature returns false, with the player's
			// position passed as its origin.
			if (!creatures.DamageCreature(struck.Id, peer, dealt, ability.Threat, stagger, breaks)
				&& weapon is not null && WeaponRules.StunOf(weapon) is { } stun)
				creatures.StunCreature(struck.Id, stun, player.GlobalPosition);
			Feel(peer, heavy ? "hit_heavy" : "hit", struck.Id);
			Gain(peer, skills, ability.Skill, 1.5f);
		});
	}

	/// <summary>
	/// True when the creature is caught by a sweep from <paramref name="at"/>: all round within a nova's
	/// reach, or within a cleave's reach in the arc ahead toward the aim.
	/// </summary>
	static bool InSweep(AbilityDef ability, Vector3 at, Vector3 aim, Creature creature)
	{
		// A positive Radius takes precedence over Range as the sweep reach.
		float reach = ability.Radius > 0f ? ability.Radius : ability.Range;
		if (creature.GapTo(at) > reach) return false;
		if (ability.Kind == "nova") return true;
		// A dot product above 0.5 means within 60° either side of the aim. For example, a creature
		// 45° off (cos ≈ 0.71) is caught, and one 90° off (cos 0) is not.
		var ahead  = new Vector2(aim.X - at.X, aim.Z - at.Z);
		var toward = new Vector2(creature.GlobalPosition.X - at.X, creature.GlobalPosition.Z - at.Z);
		// An aim on the caster, or a creature right on top of him, leaves no side to judge: it is caught.
		// Otherwise the arc is 120° wide.
		return ahead.Length() < 0.5f || toward.Length() < 0.1f || ahead.Normalized().Dot(toward.Normalized()) > 0.5f;
	}

	/// <summary>
	/// A cleave or nova lands: everything in the sweep takes the blow, unless the swing it belonged to was
	/// cut short or followed by another.
	/// </summary>
	void LandSweep(long peer, Player player, AbilityDef ability, Vector3 at, Vector3 aim, float dealt, int serial, bool heavy)
	{
		// The same serial and swinging checks as delayed melee apply, so an interrupted cleave or
		// nova deals nothing.
		if (!IsInstanceValid(player) || CombatOf(peer).Dead || player.SwingSerial != serial || !player.Swinging
			|| !_states.TryGetValue(peer, out var state)) return;
		var creatures = Main!.Creatures;
		Effect(ability.Visual, at, at);
		float stagger = StaggerSeconds(ability.Power);
		// The list is taken before any damage is dealt, so each creature in the sweep at landing
		// takes exactly one blow.
		var struck = creatures.Alive.Where(creature => InSweep(ability, at, aim, creature)).ToList();
		foreach (var creature in struck)
			creatures.DamageCreature(creature.Id, peer, dealt, ability.Threat, stagger, heavy);
		if (struck.Count == 0) return;
		// Feedback and skill gain happen once per sweep, not per creature; the feedback names the
		// first creature caught.
		Feel(peer, heavy ? "hit_heavy" : "hit", struck[0].Id);
		Gain(peer, state.Skills, ability.Skill, 1.5f);
	}

	/// <summary>True when the player stands within <paramref name="r"/> of the point.</summary>
	static bool InReach(Player player, Vector3 at, float r) => player.GlobalPosition.DistanceTo(at) <= r;

	int SendShockwave(long peer, SkillSet skills, AbilityDef ability, ItemDef weapon, Shockwave wave, Vector3 blade, Creature? struck)
	{
		var creatures = Main!.Creatures;
		var at = blade;
		// A blade less than WaveAboveGround above the terrain, and no more than 0.5 below it, is
		// snapped to ground height. Otherwise the wave starts at the blade's own height.
		if (Main.WorldTerrain?.HeightAt(blade.X, blade.Z) is float ground
			&& blade.Y - ground < WaveAboveGround && blade.Y > ground - 0.5f)
			at.Y = ground;

		Effect("fire_slam", at, at + Vector3.Right * wave.Radius);
		FeelNear(at, 8f, "slam");

		// The wave's damage is computed separately from the swing's dealt damage, using the
		// weapon's fire power and the peer's current combat state.
		float damage = Dealt(CombatOf(peer), Main.Clock.ElapsedSeconds, Power(ability, wave.Fire, skills));
		var caught = WeaponRules.ShockwaveTargets(creatures.Alive.ToList(),
			c => (new System.Numerics.Vector3(c.GlobalPosition.X, c.GlobalPosition.Y, c.GlobalPosition.Z), c.Def.Radius),
			new System.Numerics.Vector3(at.X, at.Y, at.Z), wave.Radius, struck).ToList();

		var stun  = WeaponRules.StunOf(weapon);
		var dazed = stun is not null ? WeaponRules.WaveStun(stun) : null;
		foreach (var creature in caught)
		{
			// Wave hits carry half the ability's threat and no stagger.
			if (!creatures.DamageCreature(creature.Id, peer, damage, ability.Threat * 0.5f, 0f, false) && dazed is not null)
				creatures.StunCreature(creature.Id, dazed, at);
		}

		if (caught.Count > 0)
			Gain(peer, skills, ability.Skill, 0.5f * caught.Count);
		// The count lets MeleeBlow hold back the miss feedback when the wave hit something.
		return caught.Count;
	}

	ItemDef? HeldWeapon(long peer)
	{
		var held = _hands.GetValueOrDefault(peer);
		// The held id must name a known item that carries weapon data; anything else counts as no
		// weapon.
		if (held is null || !Main!.Data.Items.TryGetValue(held, out var item) || item.Weapon is null) return null;
		return item;
	}

	static Creature? BladeIn(CreatureManager creatures, Vector3 blade) => CreatureAt(creatures, blade, CreatureSlack);

	/// <summary>
	/// The body height is at least 1.2. For example, a creature of radius 1 stands 2.4 tall.
	/// </summary>
	static float BodyHeight(Creature c) => Mathf.Max(1.2f, c.Def.Radius * 2.4f);

	static Creature? CreatureAt(CreatureManager creatures, Vector3 blade, float slack)
	{
		Creature? nearest = null;
		float best = float.MaxValue;
		foreach (var creature in creatures.Alive)
		{
			var at = creature.GlobalPosition;
			// The vertical window runs from BladeSlack below the creature's origin to 0.4 above
			// its body height.
			if (blade.Y < at.Y - BladeSlack || blade.Y > at.Y + BodyHeight(creature) + 0.4f) continue;
			float gap = creature.GapTo(blade);
			// Among creatures within slack of the blade, the one with the smallest gap wins.
			if (gap <= slack && gap < best)
			{
				nearest = creature;
				best = gap;
			}
		}
		return nearest;
	}

	// ---- feedback -----------------------------------------------------------
	void Feel(long peer, string kind, long creature)
	{
		// The host's own player gets feedback directly; every other peer is sent a BlowFelt RPC.
		if (peer == LocalId)
		{
			Main!.FeelBlow(kind, creature);
			return;
		}
		RpcId(peer, MethodName.BlowFelt, kind, creature);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	void BlowFelt(string kind, long creature) => Main!.FeelBlow(kind, creature);

	public void FeelNear(Vector3 at, float radius, string kind)
	{
		foreach (var (peer, player) in _players)
		{
			if (player.GlobalPosition.DistanceTo(at) <= radius)
				Feel(peer, kind, NoCreature);
		}
	}

	void Effect(string? visual, Vector3 from, Vector3 to)
	{
		// A null visual plays nothing, so callers can pass ability.Visual unchecked.
		if (visual is null) return;
		AbilityEffects.Play(Main!, visual, from, to);
		if (Networked)
			Rpc(MethodName.EffectPlayed, visual, from, to);
	}

	/// <summary>
	/// Effects are cosmetic, so they are sent unreliable and ordered.
	/// </summary>
	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
	void EffectPlayed(string visual, Vector3 from, Vector3 to) => AbilityEffects.Play(Main!, visual, from, to);

	// ---- targeting ----------------------------------------------------------
	static Creature? Aimed(CreatureManager creatures, long marked, Vector3 at, Vector3 aim, float range, bool melee)
	{
		var chosen = creatures.Get(marked);
		// A marked target is kept up to range + 0.8, looser than the range + 0.4 used for a fresh
		// pick. With range 2, a held mark stays valid to 2.8, while a new pick reaches only 2.4.
		if (chosen is not null && chosen.GlobalPosition.DistanceTo(at) <= range + 0.8f)
			return chosen;

		var picked = PickTarget(
			creatures.Alive.Select(c => (c.Id, new System.Numerics.Vector2(c.GlobalPosition.X, c.GlobalPosition.Z))),
			new System.Numerics.Vector2(at.X, at.Z), new System.Numerics.Vector2(aim.X, aim.Z), range + 0.4f, melee);
		return picked is { } id ? creatures.Get(id) : null;
	}

	Vector3 Landing(Vector3 at, Vector3 aim, float range)
	{
		var flat = new Vector3(aim.X - at.X, 0f, aim.Z - at.Z);
		// An aim within 0.5 of the caster lands at most 2 along Vector3.Forward, a fixed world
		// direction. Otherwise the offset is clipped to range, so an aim 20 away with range 10
		// lands 10 away. Y is then set to the terrain height.
		var spot = flat.Length() < 0.5f ? at + Vector3.Forward * Mathf.Min(range, 2f) : at + flat.LimitLength(range);
		spot.Y = Main!.WorldTerrain.HeightAt(spot.X, spot.Z);
		return spot;
	}

	long AllyOrSelf(long peer, long ally, float range)
	{
		// The caster is chosen whenever the ally or the caster is unknown, or the two are farther
		// apart than range.
		if (!_players.TryGetValue(ally, out var friend) || !_players.TryGetValue(peer, out var self)
			|| !(friend.GlobalPosition.DistanceTo(self.GlobalPosition) <= range))
			return peer;
		return ally;
	}

	void Gain(long peer, SkillSet skills, string skill, float amount)
	{
		// A message is sent only when Gain returns true, and it carries the skill's new level.
		if (skills.Gain(skill, amount))
			Tell(peer, $"{Main!.Data.Skills[skill].Name} {skills.Level(skill)}!");
	}

	// ---- player health ------------------------------------------------------
	public void DamagePlayer(long peer, float raw, string source, Vector3? from = null, bool heavy = false, long creature = NoCreature)
	{
		// Unknown, dead and god-mode peers take nothing, and these checks come before any feedback
		// is shown.
		if (!_players.TryGetValue(peer, out var player) || !_states.TryGetValue(peer, out var state)) return;
		var combat = CombatOf(peer);
		if (combat.Dead) return;
		if (_god.Contains(peer)) return;

		double now = Main!.Clock.ElapsedSeconds;
		if (player.Invulnerable)
		{
			Main.Creatures.ShowEverywhere(player.GlobalPosition + Vector3.Up * 2f, "Undvek", new Color(0.8f, 0.9f, 1f, 1f));
			return;
		}

		// Armor reduces the raw damage first, so guarding works on the mitigated amount.
		float damage = Mitigate(raw, Armor(Main.Data, WornBy(peer)));
		// Guarding needs an attacker position and at least 8 stamina. It counts while blocking, or
		// while mid-swing with a one-handed weapon.
		if ((player.Blocking || player.Swinging && !player.HoldsTwoHanded) && player.HasStamina(8f) && from is { } attacker)
		{
			var at      = player.GlobalPosition;
			var facing  = new System.Numerics.Vector2(Mathf.Sin(player.Yaw), Mathf.Cos(player.Yaw));
			var toward  = new System.Numerics.Vector2(attacker.X - at.X, attacker.Z - at.Z);
			// Guarding with a swing uses half the shield value.
			float shield = ShieldBlock(Main.Data, WornBy(peer)) * (player.Blocking ? 1f : 0.5f);
			// The raise time is measured in engine milliseconds since the guard went up, not on
			// the game clock.
			double raisedFor = (Time.GetTicksMsec() - player.RaisedAtMs) / 1000d;
			var (left, guarded) = Guard(damage, shield, player.Blocking, raisedFor, heavy, facing, toward);

			if (guarded == Guarded.Parried)
			{
				player.SpendStamina(5f);
				Feel(peer, "parry", creature);
				Effect("parry", at, attacker);
				state.Skills.Gain("defense", 1.5f);
				Main.Creatures.ShowEverywhere(at + Vector3.Up * 2f, "Parerat!", new Color(1f, 0.85f, 0.4f, 1f));
				if (creature != NoCreature)
					Main.Creatures.Parried(creature, at, heavy);
				return;
			}

			if (guarded is Guarded.Blocked or Guarded.Broken)
			{
				bool broken = guarded == Guarded.Broken;
				// A block costs 60% of the damage, clamped to 6–40: 20 damage costs 12 and 5 costs
				// 6. A broken guard always costs 40.
				player.SpendStamina(broken ? 40f : Mathf.Clamp(damage * 0.6f, 6f, 40f));
				Feel(peer, broken ? "guard_break" : "block", NoCreature);
				Effect("block", at, attacker);
				state.Skills.Gain("defense", 0.8f);
				if (broken)
				{
					player.BreakGuard(900);
					Main.Creatures.ShowEverywhere(at + Vector3.Up * 2.3f, "Garden bröts", new Color(1f, 0.55f, 0.3f, 1f));
				}
				if (left <= 0f)
				{
					if (!broken)
						Main.Creatures.ShowEverywhere(at + Vector3.Up * 2f, "Blockerat", new Color(0.85f, 0.9f, 1f, 1f));
					return;
				}
				// Damage left over after a block or break carries on into the ordinary damage
				// path.
				damage = left;
			}
		}

		// Guard and ward multipliers apply after blocking, and both stack while active.
		if (now < combat.GuardUntil) damage *= combat.GuardFactor;
		if (now < combat.WardUntil)  damage *= combat.WardFactor;
		combat.Health  -= damage;
		combat.LastHurt = now;
		// Hits above 25 get the heavy feedback.
		Feel(peer, damage > 25f ? "hurt_heavy" : "hurt", NoCreature);
		Effect("hit_player", player.GlobalPosition, player.GlobalPosition);
		state.Skills.Gain("defense", 0.5f);
		Main.Creatures.ShowEverywhere(player.GlobalPosition + Vector3.Up * 2f, $"-{damage:0}", new Color(1f, 0.35f, 0.3f, 1f));
		if (combat.Health > 0f) return;
		Fall(peer, player, combat, now, source + " fällde dig. Du vaknar vid starten.");
	}

	void Fall(long peer, Player player, PlayerCombat combat, double now, string told)
	{
		combat.Health    = 0f;
		combat.Dead      = true;
		// Clients see the death through player.Dead; TickCombat revives the player once RespawnAt
		// passes.
		combat.RespawnAt = now + RespawnSeconds;
		player.Dead      = true;
		Tell(peer, told);
	}

	void Drown(long peer, Player player, PlayerCombat combat, float max, double now)
	{
		float damage = DrownDamage(max);
		combat.Health  -= damage;
		combat.LastHurt = now;
		Feel(peer, "hurt", NoCreature);
		Main!.Creatures?.ShowEverywhere(player.GlobalPosition + Vector3.Up * 2f, $"-{damage:0}", new Color(0.45f, 0.7f, 1f, 1f));
		// Drowning uses the same death path as combat, only with a different message.
		if (combat.Health <= 0f)
			Fall(peer, player, combat, now, "Du drunknade. Du vaknar vid starten.");
	}

	public void GiveLoot(long peer, CreatureDef def)
	{
		if (!_states.TryGetValue(peer, out var state)) return;
		var gained = new List<string>();
		foreach (var drop in def.Drops)
		{
			// A roll above Chance skips the drop, so a Chance of 1 always drops.
			if (_random.NextSingle() > drop.Chance) continue;
			// Random.Next excludes its upper bound, so Max + 1 makes Max reachable. Min 1 and Max
			// 3 give 1 to 3.
			int count = _random.Next(drop.Min, drop.Max + 1);
			if (count <= 0) continue;
			state.Inventory.Add(drop.Item, count);
			gained.Add($"+{count} {Main!.Data.Items[drop.Item].Name}");
		}
		state.Skills.Gain(def.Skill, 4f);
		Tell(peer, def.Name + " fälld" + (gained.Count > 0 ? ": " + string.Join(", ", gained) : ""));
		// The state is sent after all the drops and the skill gain are applied, so one send
		// carries the whole change.
		SendState(peer);
	}

	void TickCombat(double delta)
	{
		double now = Main!.Clock.ElapsedSeconds;
		foreach (var (peer, player) in _players)
		{
			var combat = CombatOf(peer);
			float max  = MaxHealthOf(peer);
			if (combat.Dead)
			{
				// Dead players wait until RespawnAt, then return at full health at spawn position
				// 0 with no velocity.
				if (now < combat.RespawnAt) continue;
				combat.Dead   = false;
				combat.Health = max;
				player.Dead   = false;
				player.GlobalPosition = Main.SpawnPositionFor(0);
				player.Velocity = Vector3.Zero;
				continue;
			}

			// The drowning timer resets on leaving the water or having stamina. It grows only
			// while stroking, and a pause in stroking keeps the time already gathered.
			if (!player.Swimming || player.Stamina > 0f) combat.Drowning = 0d;
			else if (player.Stroking) combat.Drowning += delta;
			// Every full second gathered deals one drowning hit and restarts the count.
			if (combat.Drowning >= 1d)
			{
				combat.Drowning = 0d;
				Drown(peer, player, combat, max, now);
				// A player who drowned this tick skips regeneration.
				if (combat.Dead) continue;
			}

			// Passive regeneration starts RegenDelay after the last hurt; timed regeneration below
			// adds to it, both capped at max.
			if (now - combat.LastHurt > RegenDelay)
				combat.Health = Mathf.Min(max, combat.Health + RegenPerSecond * (float)delta);
			if (now < combat.RegenUntil)
				combat.Health = Mathf.Min(max, combat.Health + combat.RegenRate * (float)delta);
		}

		// A dedicated server has no entry for LocalId, so it leaves LocalHealthFraction untouched.
		if (_combat.TryGetValue(LocalId, out var local))
			LocalHealthFraction = local.Health / MaxHealthOf(LocalId);
	}

	float[] HealthFractions(Player[] players) =>
		players.Select(p => CombatOf(p.PeerId).Health / MaxHealthOf(p.PeerId)).ToArray();

	// ---- abilities ----------------------------------------------------------
	[Rpc(MultiplayerApi.RpcMode.AnyPeer, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	void RequestAbility(string ability, long creatureTarget, long playerTarget, Vector3 aim)
	{
		// The sender id comes from the multiplayer API rather than the arguments, and non-host
		// peers ignore the request.
		if (IsHost)
			HandleAbility(Multiplayer.GetRemoteSenderId(), ability, creatureTarget, playerTarget, aim);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	void AbilityCooldown(string ability, double until) => LocalCooldowns[ability] = until;
}
