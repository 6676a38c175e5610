using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Combat;
using Valhalla.Core.Data;
using Valhalla.Effects;
using Valhalla.Net;
using Valhalla.World;

namespace Valhalla.Creatures;

/// Hosts the creatures. Every peer holds the same set so every view and
/// animation matches; only the host decides anything. Each group owns a
/// pack coordinator of its own, so nothing leaks between groups.
/// The decisions are the tested core's; this places them in the world.
public partial class CreatureManager : Node3D
{
	public Main Main { get; set; }
	public Session Session { get; set; }

	/// Every creature that is still standing.
	public IEnumerable<Creature> Alive => _creatures.Values.Where(c => !c.Dead);

	private double _populateTimer;
	private double _snapshotTimer;
	private readonly PackCoordinator _campPack = new();

	public Creature Get(long id) =>
		_creatures.GetValueOrDefault(id) is { Dead: false } c ? c : null;

	/// The living creature drawn nearest a point on screen, within maxPixels.
	public Creature FindOnScreen(Camera3D camera, Vector2 screen, float maxPixels)
	{
		Creature best = null;
		float nearest = maxPixels;
		foreach (var creature in Alive)
		{
			var chest = creature.GlobalPosition + Vector3.Up * 0.8f;
			// The behind test comes first, because a point behind the camera still unprojects to a
			// mirrored place on screen.
			if (camera.IsPositionBehind(chest))
				continue;
			float d = camera.UnprojectPosition(chest).DistanceTo(screen);
			if (d < nearest) { nearest = d; best = creature; }
		}
		return best;
	}

	/// The closest living creature within radius, or null.
	public Creature Nearest(Vector3 position, float radius) =>
		Alive.Where(c => c.GlobalPosition.DistanceTo(position) <= radius)
			.OrderBy(c => c.GlobalPosition.DistanceTo(position))
			.FirstOrDefault();

	private readonly Dictionary<long, Creature> _creatures = new();
	private readonly Dictionary<long, GroupState> _groups = new();
	private readonly Dictionary<Vector2I, List<SpawnGroup>> _chunkSpawns = new();

	private const float EyeHeight = 1.5f;

	/// Shooting is from chest height to chest height, and a bowman who cannot
	/// see it never shoots.
	private const float ShotFrom = 1.5f;
	private const float ShotAt = 1.1f;

	private const int ActiveChunkRadius = 3;
	private const float SleepDistance = 200;

	private long _shown;

	/// How far off a creature turns its head toward a player.
	private const float LookReach = 12f;

	/// How near a guarding creature has to be to see a swing coming.
	private const float SeeSwingReach = 3.5f;

	private const float Room = 0.6f;
	private const float PushSpeed = 3;
	private const float ChunkSize = 32;
	private const double SnapshotInterval = 0.1;

	private sealed class GroupState
	{
		public required SpawnGroup Spawn;
		public readonly List<long> Members = new();
		public double RespawnAt;
		public bool Awake;
		public PackCoordinator Pack { get; } = new();
	}

	private readonly PackCoordinator _showPack = new();

	/// Hands a creature its senses: a bowman is blocked by a wall between him
	/// and his shot, just as a player is by one between them and theirs.
	private void Wire(Creature creature)
	{
		if (creature.Brain == null)
			return;
		if (creature.Def.Attacks?.Any(a => a.Projectile != null) == true)
			creature.Brain.ClearShot = (a, b) =>
				Clear(creature, Ground(a, ShotFrom), PlayerAt(b, ShotAt));
		if (creature.Def.Tactics is { Cover: true })
			creature.Brain.Obstacles = ObstaclesNear;
	}

	/// A place on the terrain, raised by `up`.
	private Vector3 Ground(System.Numerics.Vector2 at, float up) =>
		new(at.X, Main.WorldTerrain.HeightAt(at.X, at.Y) + up, at.Y);

	/// A living player standing at a place, raised by `up`; else the ground there.
	private Vector3 PlayerAt(System.Numerics.Vector2 at, float up)
	{
		// The shot aims at a living player within 0.6 m, so it uses their real height rather than
		// the terrain height, for example when they stand on a roof.
		foreach (var (_, pos, alive) in Session.CombatTargets())
			if (alive && new Vector2(
					pos.X - at.X, pos.Z - at.Y).Length() < Room)
				return pos + Vector3.Up * up;
		return Ground(at, up);
	}

	/// Every obstacle body near a place: the trees, walls and houses a mob can
	/// be pinned behind. Footprints are found from the collision shapes, so an
	/// obstacle is never described twice.
	private List<Obstacle> ObstaclesNear(System.Numerics.Vector2 at, float radius)
	{
		var found = new List<Obstacle>();
		var space = GetWorld3D().DirectSpaceState;
		var there = Ground(at, 1);
		// At most 64 shapes are reported. Further ones in a crowded area are not seen.
		foreach (var hit in space.IntersectShape(new PhysicsShapeQueryParameters3D
				 {
					 Shape = new SphereShape3D { Radius = radius },
					 Transform = new Transform3D(Basis.Identity, there),
				 }, 64))
		{
			if (hit["collider"].AsGodotObject() is not CollisionObject3D body
				|| body is CharacterBody3D)
				continue;    // not us, not each other
			// The shape hit is traced back to its CollisionShape3D to read its transform and size.
			// Disabled shapes are ignored.
			var owner = body.ShapeOwnerGetOwner(
				body.ShapeFindOwner((int)hit["shape"])) as CollisionShape3D;
			if (owner is not { Disabled: false })
				continue;
			var to = owner.GlobalTransform;
			float ground = Main.WorldTerrain.HeightAt(to.Origin.X, to.Origin.Z);
			switch (owner.Shape)
			{
				case CylinderShape3D cyl:
					// The radius is scaled by X alone, so the cylinder is taken as evenly scaled
					// across X and Z.
					found.Add(new Obstacle(
						new(to.Origin.X, to.Origin.Z),
						cyl.Radius * to.Basis.Scale.X));
					break;
				case ConvexPolygonShape3D hull when hull.Points.Length > 0:
					// The hull points are moved to world space. The footprint is the farthest
					// point from the centroid, shrunk to 85%. A 4 m square gives a reach of about
					// 2.83 m and a radius of about 2.40 m.
					var pts = hull.Points.Select(p => to * p).ToArray();
					if (pts.Max(p => p.Y) - ground < 1f)
						break;  // a kerb, not a wall
					var mid = new System.Numerics.Vector2(
						pts.Average(p => p.X), pts.Average(p => p.Z));
					float far = pts.Max(p => System.Numerics.Vector2.Distance(
						mid, new System.Numerics.Vector2(p.X, p.Z)));
					if (far is >= 0.3f and <= 6f)   // not dust, not a town
						found.Add(new Obstacle(mid, far * 0.85f));
					break;
				case BoxShape3D box:
					// The box's top is its origin plus half its height. The footprint is half its
					// longer side, so a 2 × 3 m box gives 1.5 m.
					var s = box.Size * to.Basis.Scale;
					if (to.Origin.Y + s.Y / 2 - ground < 1f)
						break;
					float f = Mathf.Max(s.X, s.Z) / 2;
					if (f is >= 0.3f and <= 6f)
						found.Add(new Obstacle(
							new(to.Origin.X, to.Origin.Z), f));
					break;
			}
		}
		return found;
	}

	/// One line of sight: first the terrain along it, then walls, looking
	/// through any bodies on the way. Stops at its first reason.
	private bool Clear(Creature self, Vector3 from, Vector3 to)
	{
		float length = from.DistanceTo(to);
		// The terrain is sampled every metre, skipping both ends, which sit on the ground by
		// design. A 10 m line is tested at d = 1 through 9.
		for (float d = 1; d < length - 0.5f; d++)
		{
			var step = from.Lerp(to, d / length);
			if (step.Y < Main.WorldTerrain.HeightAt(step.X, step.Z))
				return false;
		}
		var space = self.GetWorld3D().DirectSpaceState;
		var query = PhysicsRayQueryParameters3D.Create(from, to);
		var exclude = new Godot.Collections.Array<Rid> { self.GetRid() };
		// Each body hit is excluded and the ray is cast again. After six bodies in a row the line
		// counts as clear.
		for (int step = 0; step < 6; step++)
		{
			query.Exclude = exclude;
			var hit = space.IntersectRay(query);
			if (hit.Count == 0)
				return true;
			var body = hit["collider"].AsGodotObject();
			// Creatures and players never block sight. Only static world geometry ends the line.
			if (body is Creature or CharacterBody3D)
			{
				exclude.Add(hit["rid"].AsRid());
				continue;
			}
			return false;
		}
		return true;
	}

	/// Call-for-help and assist, both worked out where the defender, the victim
	/// and the candidates are all known.
	private void Social(Creature creature, double now)
	{
		var brain = creature.Brain;
		if (brain == null || creature.Def.Faction is not { } faction)
			return;
		// This runs only on the step where the brain reports a fresh engage or call, not on every
		// frame of the fight.
		if (!brain.JustEngaged && !brain.JustCalled)
			return;
		// The creature's own id and any fighting creature are skipped as targets. With no target
		// left, neither the call nor the assist happens.
		if (brain.Threat.Target(now, id => id != creature.Id
			&& Get(id)?.Brain is { State: BrainState.Engage }) is not { } target)
			return;
		var position = new System.Numerics.Vector2(
			creature.GlobalPosition.X, creature.GlobalPosition.Z);
		var living = Alive.Where(c => c != creature && c.Brain != null).ToList();
		if (brain.JustCalled && creature.Def.CallForHelp is { } call)
		{
			creature.PlayAttack(call.Animation);
			if (Session.Networked)
				Rpc(MethodName.CreatureAttacked, creature.Id, call.Animation);
			SoundBank.Play(creature, "troll_growl", creature.GlobalPosition + Vector3.Up * 1.6f, 2f, 1.7f);
			// The call reaches the whole faction in its radius with no sight test. Assist below
			// needs a clear line between heads, 1.5 m up at both ends.
			AnswerCall(living.Where(c => c.Def.Faction == faction
				&& c.GlobalPosition.DistanceTo(creature.GlobalPosition) <= call.Radius));
		}
		if (brain.JustEngaged && creature.Def.AssistRadius > 0)
		{
			var others = living.Select(c => new SocialAggro.Other(c.Id,
				new System.Numerics.Vector2(
					c.GlobalPosition.X, c.GlobalPosition.Z),
				c.Def.Faction, c.Brain.State == BrainState.Engage));
			AnswerCall(SocialAggro.Joiners(position, faction, creature.Def.AssistRadius, others,
				(a, b) => Clear(creature,
					Ground(a, 1.5f), Ground(b, 1.5f))).Select(Get).OfType<Creature>());
		}

		void AnswerCall(IEnumerable<Creature> joiners)
		{
			foreach (var joiner in joiners)
			{
				joiner.Brain.Assist(target);
				joiner.ShowLabel(4);
			}
		}
	}

	/// Puts a creature somewhere for a scene, outside any spawn group. `kind`
	/// is a creature id or a subkind of one; a trailing "!" gives it a brain
	/// of its own in the show pack.
	public void SpawnForShow(string kind, Vector3 position, Vector3 faceToward)
	{
		bool join = kind.EndsWith('!');
		kind = kind.TrimEnd('!');
		// An exact id wins. Otherwise the longest id that prefixes kind with an underscore is
		// used, so "undead_archer_x" takes "undead_archer" over "undead".
		var def = Main?.Data.Creatures.GetValueOrDefault(kind)
			?? Main?.Data.Creatures.Values
				.Where(d => kind.StartsWith(d.Id + "_"))
				.OrderByDescending(d => d.Id.Length).FirstOrDefault();
		if (def == null)
			return;
		// Show and camp creatures share this counter, so their ids run -1, -2, -3 and so on. The
		// brain seed is the id negated, so the first gets seed 1 and the second seed 2.
		var id = -1 - _shown++;  // negative: the clock never spawns these out
		var brain = join ? new CreatureBrain(
			def, new System.Numerics.Vector2(position.X, position.Z), (int)-id)
			{ Pack = _showPack } : null;
		var creature = Creature.Create(def, id, position, def.Health, brain);
		if (kind != def.Id)
			creature.ModelFile = kind;    // a subkind: the kind's brain, its look
		AddChild(creature);
		_creatures[creature.Id] = creature;
		creature.Face(faceToward, 0);
		Wire(creature);
	}

	/// Turns each creature's head toward the nearest living player in reach.
	public override void _Process(double delta)
	{
		if (Session == null)
			return;
		var players = Session.CombatTargets()
			.Where(p => p.Alive).Select(p => p.Position).ToList();
		foreach (var creature in _creatures.Values)
		{
			// A dead creature keeps its Look, but the target is cleared to null.
			if (creature.Look == null)
				continue;
			Vector3? sees = null;
			float best = LookReach;
			if (!creature.Dead)
				foreach (var position in players)
				{
					float d = position.DistanceTo(creature.GlobalPosition);
					if (d < best) { best = d; sees = position + Vector3.Up * EyeHeight; }
				}
			creature.Look.Target = sees;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
		if (Session == null || !Session.IsHost || Main?.WorldTerrain == null)
			return;
		double now = Main.Clock.ElapsedSeconds;
		float dt = (float)delta;

		// Populate runs once a second, not every physics frame.
		_populateTimer -= delta;
		if (_populateTimer <= 0)
		{
			_populateTimer = 1.0;
			Populate(now);
		}

		var players = Session.CombatTargets()
			.Select(t => new Seen(t.Peer, new System.Numerics.Vector2(t.Position.X, t.Position.Z), t.Alive,
				new System.Numerics.Vector2(Session.PlayerFacing(t.Peer).X,
					Session.PlayerFacing(t.Peer).Z)))
			.ToList();

		// Separation works on where a body stands. One mob leaning on a player
		// is a fight; ten of them filling his square is a scrum.
		var bodies = _creatures.Values.Where(c => !c.Dead)
			.Select(c => (Creature: c, P: new System.Numerics.Vector2(
				c.GlobalPosition.X, c.GlobalPosition.Z))).ToList();
		foreach (var (c, at) in bodies)
		{
			// A 0.5 m radius gives a room of 1.6 m. Only an X band filters neighbours here, and
			// Spacing.Push judges the true distance.
			float room = c.Def.Radius * 2 + Room;
			var push = Spacing.Push(at,
				bodies.Where(o => o.Creature != c
					&& o.P.X - at.X < room && at.X - o.P.X < room)
					.Select(o => o.P), room);
			c.Push = new Vector3(push.X, 0, push.Y) * PushSpeed;
			c.Room = room;
			// The neighbours within two rooms, for the creature's own steering.
			c.Near = bodies.Where(o => o.Creature != c
					&& System.Numerics.Vector2.DistanceSquared(o.P, at) < room * room * 4)
				.Select(o => o.P).ToList();
		}
		// A copy is walked so that creatures added or removed during a step cannot break the
		// enumeration.
		foreach (var creature in _creatures.Values.ToList())
		{
			if (creature.Dead)
				continue;
			var command = creature.Step(players, now, dt);
			Social(creature, now);

			var brain = creature.Brain;
			// A stunned creature never shows a guard. Peers hear only when the value changes.
			bool holding = (brain?.HoldingGuard(now) ?? false)
				&& !creature.Stun.Stunned(now);
			if (holding != creature.Holding)
			{
				creature.Holding = holding;
				if (Session.Networked)
					Rpc(MethodName.CreatureGuarding, creature.Id, holding);
			}

			if (command.Facing is { } faceTarget
				&& Session.PlayerPosition(faceTarget) is { } fromPos)
				creature.Face(fromPos, dt);
			if (command.Attack is { } victim)
			{
				if (command.AttackId is { } wanted
					&& creature.Def.Attacks?.FirstOrDefault(a => a.Id == wanted)
					is { } attack)
				{
					Strike(creature, attack, victim);
					// Strike deals its own damage later, so the plain hit below must not run as
					// well.
					continue;
				}
				creature.PlayAttack("attack");
				if (Session.Networked)
					Rpc(MethodName.CreatureAttacked, creature.Id, "attack");
				Session.DamagePlayer(victim, creature.Def.Damage, creature.Def.Name,
					creature.GlobalPosition, false, creature.Id);
			}
		}

		// The timer is reset rather than decremented, so the interval is never shorter than 0.1 s.
		_snapshotTimer += delta;
		if (_snapshotTimer >= SnapshotInterval && Session.Networked)
		{
			_snapshotTimer = 0;
			var live = _creatures.Values.Where(c => !c.Dead).ToArray();
			Rpc(MethodName.Snapshot,
				live.Select(c => c.Id).ToArray(),
				live.Select(c => c.GlobalPosition).ToArray(),
				live.Select(c => c.Rotation.Y).ToArray(),
				live.Select(c => c.Health / c.MaxHealth).ToArray(),
				live.Select(c => new Vector2(
					c.Velocity.X, c.Velocity.Z).Length()).ToArray());
		}
	}

	// ---- Incoming: host authority, applied on every peer -------------------

	/// How the host settles melee: the same Block the players use, from the
	/// creature's own numbers. A guard facing the attacker turns the hit down;
	/// a heavy blow breaks the guard instead.
	public bool DamageCreature(long creatureId, long attacker, float amount,
		float threatScale = 1, float stagger = 0, bool heavy = false)
	{
		// Only creatures with a brain take damage, which on this side means the host's. The result
		// is true only for the killing hit.
		if (Get(creatureId) is not { Brain: { } brain } creature)
			return false;
		double now = Main.Clock.ElapsedSeconds;

		// A guard needs the attacker's position to judge the facing. With no position known, the
		// hit lands unguarded.
		if (brain.Guarding(now) && creature.Def.Guard is { } g
			&& Session.PlayerPosition(attacker) is { } from)
		{
			if (heavy)
			{
				// A heavy is not guarded against: she breaks and staggers.
				brain.BreakGuard();
				creature.PlayAttack("");
				if (Session.Networked)
					Rpc(MethodName.CreatureAttacked, creature.Id, "");
			}
			else
			{
				var (damage, blocked) = CombatRules.Block(amount, g.Block, new System.Numerics.Vector2(
					MathF.Sin(creature.Rotation.Y), MathF.Cos(creature.Rotation.Y)),
					new System.Numerics.Vector2(
						from.X - creature.GlobalPosition.X,
						from.Z - creature.GlobalPosition.Z));
				if (blocked)
				{
					Effect("block", creature.GlobalPosition, from);
					amount = damage;
				}
			}
		}

		// The order is block, then daze, then armour. The number shown and the threat both use
		// what is left after all three.
		amount = CombatRules.OnDazed(amount, creature.Stun.Stunned(now));
		float received = CombatRules.Mitigate(amount, creature.Def.Armor);
		creature.Health -= received;
		creature.LastAttacker = attacker;
		// threatScale changes only the threat, never the health lost.
		brain.OnDamaged(attacker,
			received * threatScale, now);
		// Stagger reaches only the host's figure, never the spectators';
		// they mirror the host's announced position every packet.
		creature.Stagger(now, stagger, Session.PlayerPosition(attacker));
		if (Session.Networked
			&& Session.PlayerPosition(attacker) is { } hitFrom)
			Rpc(MethodName.CreatureFlinched, creature.Id, hitFrom);

		// Every living member of the group turns on the attacker.
		if (_groups.TryGetValue(creature.GroupId, out var stricken))
			foreach (var peer in stricken.Members)
				Get(peer)?.Brain?.Assist(attacker);

		ShowEverywhere(
			creature.GlobalPosition + Vector3.Up * 1.6f,
			$"{received:0}", new Color(1f, 0.85f, 0.4f));
		creature.ShowLabel(4);

		if (creature.Health > 0)
			return false;

		creature.Die();
		if (Session.Networked)
			Rpc(MethodName.CreatureDied, creature.Id);
		Session.GiveLoot(attacker, creature.Def);

		// A member missing from the table counts as dead. The respawn time converts game hours
		// into seconds of day: 6 hours on a 1200 s day is 300 s.
		if (_groups.TryGetValue(creature.GroupId, out var group)
			&& group.Members.All(id => _creatures.GetValueOrDefault(id)?.Dead ?? true))
		{
			group.RespawnAt = now
				+ creature.Def.RespawnHours / 24.0 * Main.Clock.DayLengthSeconds;
			group.Awake = false;
			foreach (long member in group.Members)
				_creatures.Remove(member);
			group.Members.Clear();
		}
		return true;
	}

	/// Work out when a mob sees your swing and which way it's facing.
	public void SwungAt(long attacker, Vector3 at, Vector3 facing)
	{
		double now = Main.Clock.ElapsedSeconds;
		foreach (var c in Alive)
		{
			if (c.Brain is not { } brain || c.Def.Guard == null) continue;

			var toMe = new Vector3(
				c.GlobalPosition.X - at.X, 0,
				c.GlobalPosition.Z - at.Z);
			// Only creatures within 3.5 m across the ground can see the swing.
			if (toMe.Length() > SeeSwingReach) continue;
			var dir = toMe.Normalized();
			var alongSwing = facing; alongSwing.Y = 0;
			// For a facing of unit length, this admits about 72° either side of the swing.
			if (dir.Dot(alongSwing) < 0.3f) continue;
			if (c.Stun.Stunned(now)) continue;

			if (brain.SeeSwing(attacker, now))
			{
				c.PlayAttack("block");
				if (Session.Networked)
					Rpc(MethodName.CreatureAttacked, c.Id, "block");
			}
		}
	}

	/// Taunt: force every mob within radius to focus the taunter.
	public int Taunt(long taunter, Vector3 center, float radius,
		float bonus, double until)
	{
		int taunted = 0;
		// Skittish creatures cannot be taunted.
		foreach (var c in Alive.Where(c =>
			c.GlobalPosition.DistanceTo(center) <= radius
			&& c.Brain != null && c.Def.Behavior != "skittish"))
		{
			c.Brain.Assist(taunter);
			c.Brain.Threat.Taunt(taunter, bonus, until);
			c.ShowLabel(4);
			taunted++;
		}
		return taunted;
	}

	/// Slows a creature by `factor` until the given time.
	public void Slow(long creatureId, float factor, double until)
	{
		if (Get(creatureId) is not { } creature)
			return;
		creature.SlowFactor = factor;
		creature.SlowUntil = until;
	}

	/// A heal on a player draws threat: every mob that already holds threat
	/// on the healed player adds the heal's amount to the healer.
	public void HealThreat(long healer, long healed, float amount)
	{
		foreach (var c in Alive.Where(c =>
			c.Brain?.Threat.Entries.ContainsKey(healed) ?? false))
			c.Brain.Threat.Add(healer, amount);
	}

	/// Everything a freshly joined peer needs to see the creatures as
	/// everyone else does.
	public void SendAllTo(long peer)
	{
		// Only MaxHealth is sent. Current health follows in the next snapshot.
		foreach (var c in Alive)
			RpcId(peer, MethodName.CreatureSpawned,
				c.Id, c.Def.Id, c.GlobalPosition, c.MaxHealth);
	}

	/// Floating numbers are theatre: shown locally on every peer, never stored.
	public void ShowEverywhere(Vector3 position, string text, Color color)
	{
		ShowFloating(position, text, color);
		if (Session.Networked)
			Rpc(MethodName.Floating, position, text, color);
	}

	// ---- Spawning ----------------------------------------------------------

	private void Populate(double now)
	{
		var players = Session.CombatTargets()
			.Where(p => p.Alive).Select(p => p.Position).ToList();
		if (players.Count == 0)
			return;
		var data = Main.Data;

		var chunks = new HashSet<Vector2I>();
		foreach (var player in players)
		{
			// Flooring puts x = -1 in chunk -1, not 0.
			var chunk = new Vector2I(
				Mathf.FloorToInt(player.X / ChunkSize),
				Mathf.FloorToInt(player.Z / ChunkSize));
			// A radius of 3 wakes a 7 × 7 block of 32 m chunks around each player, 224 m on a
			// side.
			for (int dz = -ActiveChunkRadius; dz <= ActiveChunkRadius; dz++)
				for (int dx = -ActiveChunkRadius; dx <= ActiveChunkRadius; dx++)
					chunks.Add(chunk + new Vector2I(dx, dz));
		}

		foreach (var chunk in chunks)
		{
			if (!_chunkSpawns.TryGetValue(chunk, out var groups))
				_chunkSpawns[chunk] = groups = CombatRules.SpawnsInChunk(
					data, Main.WorldTerrain, chunk.X, chunk.Y, ChunkSize);
			foreach (var group in groups)
			{
				if (!_groups.TryGetValue(group.Id, out var state))
					_groups[group.Id] = state = new GroupState { Spawn = group };
				// A new group has RespawnAt 0, so it wakes on first sight.
				if (!state.Awake && now >= state.RespawnAt)
					Wake(state, players, data);
			}
		}

		foreach (var state in _groups.Values.Where(g => g.Awake))
		{
			var living = state.Members.Select(id => _creatures.GetValueOrDefault(id))
				.OfType<Creature>().Where(c => !c.Dead && GodotObject.IsInstanceValid(c)).ToList();
			// A group goes to sleep only when every member is far from every
			// player, and none of them is still fighting.
			if (living.Count == 0)
				continue;
			// Sleeping removes the members without a kill, so RespawnAt is unchanged. The group
			// can wake again on the next pass if a player comes near.
			bool allFar = living.All(c => players.All(p => p.DistanceTo(c.GlobalPosition) > SleepDistance));
			if (!allFar || living.Any(c => c.Brain?.State == BrainState.Engage))
				continue;
			foreach (var creature in living)
			{
				_creatures.Remove(creature.Id);
				creature.QueueFree();
				if (Session.Networked)
					Rpc(MethodName.CreatureRemoved, creature.Id);
			}
			state.Members.Clear();
			state.Awake = false;
		}
	}

	/// A camp placed by a scene: a fire, three guards at it and one walking a
	/// round about it. `seenFrom` is where the camp is seen from; the guards
	/// face its centre.
	public void SpawnCamp(Vector3 centre, Vector3 seenFrom)
	{
		static System.Numerics.Vector2 Flat(Vector3 v) => new(v.X, v.Z);
		var data = Main.Data;
		Vector3 ahead = centre - seenFrom; ahead.Y = 0;
		// When the camp is seen from its own centre, the direction falls back to Vector3.Forward.
		ahead = ahead.LengthSquared() > 0.01f ? ahead.Normalized() : Vector3.Forward;
		var right = ahead.Cross(Vector3.Up);
		Vector3 At(float side, float forward)
		{
			var p = centre + right * side + ahead * forward;
			return new Vector3(p.X, Main.WorldTerrain.HeightAt(p.X, p.Z), p.Z);
		}

		void Put(string kind, Vector3 at, System.Numerics.Vector2[] patrol)
		{
			var def = data.Creatures[kind];
			long id = -1 - _shown++;
			var brain = new CreatureBrain(def, patrol[0], (int)-id)
			{ Pack = _campPack, Patrol = patrol };
			var creature = Creature.Create(
				def, id, at + Vector3.Up * 0.3f, def.Health, brain);
			AddChild(creature);
			_creatures[id] = creature;
			creature.Face(centre, 0);
			Wire(creature);
		}

		var lamp = new FireLight
		{
			Position = At(0, 0) + Vector3.Up * 0.4f,
		};
		AddChild(lamp);

		foreach (var (kind, side, fwd) in new[]
		{
			("undead", 1.7f, -0.6f),
			("undead", -1.6f, -0.3f),
			("undead_archer", 0.3f, 2.2f),
		})
		{
			// A single-point patrol holds a guard at its post.
			var at = At(side, fwd);
			Put(kind, at, new[] { Flat(at) });
		}
		// The walker's round is four points 12 m out, one on each side.
		var round = new[]
		{
			At(12, 0), At(0, 12f), At(-12, 0), At(0, -12f),
		}.Select(Flat).ToArray();
		Put("undead", At(12, 0), round);    // one walks the round
	}

	/// A pack called up on purpose rather than by the map: it wakes at once,
	/// sized for the players in the world.
	public void SpawnPack(string kind, int count, Vector3 at, long serial)
	{
		// Pack group ids start at 2^58. Wake multiplies by 16, so member ids become 2^62 +
		// 16·serial + i. These fit in a long only while serial stays below about 2^58.
		long id = (1L << 58) + serial;
		var group = new GroupState
		{
			Spawn = new SpawnGroup(id, kind, at.X, at.Z, count),
			Awake = true,
		};
		_groups[id] = group;
		var players = Session.AllPlayers.Where(GodotObject.IsInstanceValid)
			.Select(p => p.GlobalPosition).ToList();
		Wake(group, players, Main.Data);
	}

	private void Wake(GroupState group, List<Vector3> players, GameData data)
	{
		var def = data.Creatures[group.Spawn.Creature];
		var home = new Vector3(group.Spawn.X, 0, group.Spawn.Z);
		// Players within 60 m of home decide both the group's size and its health.
		int nearby = players.Count(p => p.DistanceTo(home) < 60);
		int count = CombatRules.GroupSize(def, group.Spawn.BaseCount, nearby);
		float healthScale = CombatRules.HealthScale(nearby);

		for (int i = 0; i < count; i++)
		{
			// Members stand evenly on a 2.2 m circle: four of them sit at 0°, 90°, 180° and 270°.
			float angle = i / (float)count * Mathf.Tau;
			float x = group.Spawn.X + Mathf.Cos(angle) * 2.2f;
			float z = group.Spawn.Z + Mathf.Sin(angle) * 2.2f;
			// Ground below 0 is treated as 0, then raised by 0.3 m.
			float y = Mathf.Max(Main.WorldTerrain.HeightAt(x, z), 0f) + 0.3f;
			// The low four bits hold the member's index. Ids stay distinct between neighbouring
			// groups only while a group has at most 16 members.
			long id = group.Spawn.Id * 16 + i;
			// The mask keeps the low 31 bits as a non-negative seed. For a pack the high bit drops
			// out: serial 3, member 2 gives seed 50.
			var brain = new CreatureBrain(
				def, new System.Numerics.Vector2(x, z), (int)(id & 0x7fffffff))
			{ Pack = group.Pack };

			var creature = Creature.Create(
				def, id, new Vector3(x, y, z), def.Health * healthScale, brain);
			creature.GroupId = group.Spawn.Id;
			AddChild(creature);
			_creatures[id] = creature;
			group.Members.Add(id);
			Wire(creature);

			if (Session.Networked)
				Rpc(MethodName.CreatureSpawned, id, def.Id, new Vector3(x, y, z), def.Health * healthScale);
		}
		group.Awake = true;
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CreatureSpawned(long id, string kind, Vector3 position, float maxHealth)
	{
		// A duplicate spawn, such as one from SendAllTo for a creature already announced, is
		// dropped.
		if (Session.IsHost || _creatures.ContainsKey(id))
			return;
		// A view is always bare: the host's brain arrives ready to follow.
		var creature = Creature.Create(Main.Data.Creatures[kind], id, position, maxHealth);
		AddChild(creature);
		_creatures[id] = creature;
	}

	// ---- Snapshots: the host's word is the word of the world ---------------

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void Snapshot(long[] ids, Vector3[] positions,
		float[] yaws, float[] health, float[] speeds)
	{
		// Ids not yet known are skipped. An unreliable snapshot can arrive before the reliable
		// spawn.
		for (int i = 0; i < ids.Length; i++)
			if (_creatures.TryGetValue(ids[i], out var creature))
				creature.ApplySnapshot(positions[i], yaws[i], health[i], speeds[i]);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void CreatureAttacked(long id, string animation)
	{
		_creatures.GetValueOrDefault(id)?.PlayAttack(animation);
	}

	/// Stuns a creature and tells every peer to show it.
	public void StunCreature(long creatureId, Stun stun, Vector3 from)
	{
		if (Get(creatureId) is not { } creature || creature.Dead)
			return;
		if (creature.StunBy(Main.Clock.ElapsedSeconds, stun, from, false, "stunned")
			&& Session.Networked)
			Rpc(MethodName.CreatureStunned, creature.Id, stun.Seconds, "stunned");
	}

	/// A parried creature is stunned: briefly for a light parry, hard for a
	/// heavy one.
	public void Parried(long creatureId, Vector3 by, bool heavy)
	{
		if (Get(creatureId) is not { } creature || creature.Dead)
			return;
		var stun = CombatRules.ParryStun(heavy);
		// A heavy parry knocks it back; a light one stuns it where it stands.
		string clip = heavy ? "knocked" : "stunned";
		if (creature.StunBy(Main.Clock.ElapsedSeconds, stun, by, true, clip)
			&& Session.Networked)
			Rpc(MethodName.CreatureStunned, creature.Id, stun.Seconds, clip);
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CreatureGuarding(long id, bool holding)
	{
		if (_creatures.GetValueOrDefault(id) is { } creature)
			creature.Holding = holding;
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CreatureStunned(long id, float seconds, string clip)
		=> _creatures.GetValueOrDefault(id)?.Daze(seconds, clip);

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void CreatureFlinched(long id, Vector3 from)
		=> _creatures.GetValueOrDefault(id)?.Flinch(from);

	/// A creature's attack has a look of its own: claw, arrow, ground fist.
	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered)]
	private void CreatureEffect(string visual, Vector3 from, Vector3 to)
		=> AbilityEffects.Play(Main, visual, from, to);

	private void Effect(string visual, Vector3 from, Vector3 to)
	{
		AbilityEffects.Play(Main, visual, from, to);
		if (Session.Networked)
			Rpc(MethodName.CreatureEffect, visual, from, to);
	}

	private void Strike(Creature creature, CreatureAttackDef attack, long victim)
	{
		creature.PlayAttack(attack.Animation);
		if (Session.Networked)
			Rpc(MethodName.CreatureAttacked, creature.Id, attack.Animation);

		// Melee shows a tell before it lands; with auto-parry on, the parry
		// is made just before the blow.
		if (attack.Projectile == null)
			Effect(attack.Heavy ? "tell_heavy" : "tell",
				creature.GlobalPosition + Vector3.Up * 1.65f,
				creature.GlobalPosition);
		// The parry is stamped 0.12 s before the blow, or at once when HitAt is shorter than that.
		if (Player.AutoParry && attack.Projectile == null)
			GetTree().CreateTimer(Mathf.Max(0, attack.HitAt - 0.12f)).Timeout += () =>
				Player.ParryAtMs = Time.GetTicksMsec();
		// The body commits a beat before the blow lands: forward then, not at
		// the touch, so clearing the distance reads as part of the strike.
		if (attack.Lunge > 0)
			GetTree().CreateTimer(attack.HitAt * 0.45f).Timeout += () =>
			{
				if (!GodotObject.IsInstanceValid(creature) || creature.Dead
					|| Session.PlayerPosition(victim) is not { } who
					|| creature.Stun.Stunned(Main.Clock.ElapsedSeconds))
					return;
				// Only over the gap left past its reach, and never beyond the
				// attack's own lunge.
				var there = new Vector3(who.X - creature.GlobalPosition.X, 0,
					who.Z - creature.GlobalPosition.Z);
				// At 3 m with Lunge 1.5, the creature moves 1.5 m. At 1.5 m it moves 0.6 m, and
				// within 0.9 m it does not move.
				creature.Lunge(there, Mathf.Clamp(there.Length() - 0.9f, 0, attack.Lunge));
			};

		GetTree().CreateTimer(attack.HitAt).Timeout += () =>
		{
			if (!GodotObject.IsInstanceValid(creature) || creature.Dead
				|| Session.PlayerPosition(victim) is not { } victimPos
				// A body dazed at the blow loses it.
				|| creature.Stun.Stunned(Main.Clock.ElapsedSeconds))
				return;

			if (attack.Projectile is { } shape)
			{
				// Shots leave from the attack's own offset, or else the mouth.
				var from = attack.From is { Length: 3 } f
					? creature.GlobalTransform * new Vector3(f[0], f[1], f[2])
					: creature.Mouth;
				var at = victimPos;
				// A target reported below the terrain is raised onto it.
				at.Y = Mathf.Max(at.Y, Main.WorldTerrain.HeightAt(at.X, at.Z));
				var space = creature.GetWorld3D().DirectSpaceState;
				// The first thing a shot meets that is not a body.
				Vector3? Ray(Vector3 start, Vector3 end)
				{
					var query = PhysicsRayQueryParameters3D.Create(start, end);
					query.Exclude = new Godot.Collections.Array<Rid> { creature.GetRid() };
					var hit = space.IntersectRay(query);
					if (hit.Count > 0
						&& hit["collider"].AsGodotObject() is not (Creature or CharacterBody3D))
						return hit["position"].AsVector3();
					return null;
				}
				bool arrow = shape == "arrow";
				// Arrows aim 1.1 m up the body. Other shots aim at the feet.
				var aim = arrow ? at + Vector3.Up * ShotAt : at;
				var wall = Ray(from, aim);
				var hitsAt = aim;
				if (wall is { } stop)
					hitsAt = stop;
				else if (arrow)
				{
					// Nothing between: the arrow flies on past the target
					// until something or the earth catches it.
					var dir = (aim - from).Normalized();
					// The arrow runs on up to 30 m. Terrain is checked every 0.5 m until the ray's
					// own hit.
					var end = aim + dir * 30;
					hitsAt = Ray(aim, end) ?? end;
					for (float t = 0; t < 30; t += 0.5f)
					{
						var p = aim + dir * t;
						if (p.Y <= Main.WorldTerrain.HeightAt(p.X, p.Z)) { hitsAt = p; break; }
						if (p.DistanceTo(aim) >= hitsAt.DistanceTo(aim)) break;
					}
				}
				Effect(shape, from, arrow ? hitsAt - Vector3.Up : hitsAt);
				// The travel is from the shooter to the wall, or to the target.
				bool reaches = wall == null;
				var landsAt = wall ?? at;
				// The flight time is distance over speed: 20 m at 40 m/s takes 0.5 s. Splash is
				// centred on the wall or on the target's ground point.
				GetTree().CreateTimer(
					from.DistanceTo(wall ?? aim) / attack.Speed).Timeout += () =>
				{
					// A walled arrow hurts nobody; other shots splash where
					// they stopped.
					foreach (var (peer, pos, alive) in Session.CombatTargets())
						if (alive && new Vector2(
								pos.X - landsAt.X, pos.Z - landsAt.Z).Length()
								<= attack.Splash
							&& (reaches || !arrow))
							Session.DamagePlayer(peer, attack.Damage,
								creature.Def.Name, from, false, long.MinValue);
				};
			}
			else
			{
				Effect(attack.Animation, creature.GlobalPosition, creature.GlobalPosition);
				// A big blow shakes the ground around it.
				var at = creature.GlobalPosition;
				// Only blows of radius 5 or more shake the ground, felt out to 2.5 times the
				// radius: 6 m reaches 15 m.
				if (attack.Radius >= 5)
					Session.FeelNear(at, attack.Radius * 2.5f, "quake");
				// An area blow hits everyone in its radius; a plain one only
				// the victim, and only in range.
				foreach (var (peer, pos, alive) in Session.CombatTargets())
				{
					float d = new Vector2(pos.X - at.X, pos.Z - at.Z).Length();
					bool inReach = attack.Radius > 0
						? d <= attack.Radius
						: peer == victim && d <= attack.Range;
					if (alive && inReach)
						Session.DamagePlayer(peer, attack.Damage, creature.Def.Name, at,
							attack.Heavy, creature.Id);
				}
			}
		};
	}

	// ---- Death and floating numbers ---------------------------------------

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CreatureDied(long id)
	{
		// The host kills its own creature directly. This reaches only the other peers.
		if (_creatures.Remove(id, out var creature))
			creature.Die();
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable)]
	private void CreatureRemoved(long id)
	{
		if (_creatures.Remove(id, out var creature))
			creature.QueueFree();
	}

	[Rpc(MultiplayerApi.RpcMode.Authority, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable)]
	private void Floating(Vector3 position, string text, Color color)
	{
		ShowFloating(position, text, color);
	}

	private void ShowFloating(Vector3 position, string text, Color color)
	{
		// A random ±0.3 m sideways offset keeps numbers from stacking exactly on top of each
		// other.
		var label = new Label3D
		{
			Text = text,
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			NoDepthTest = true,
			FontSize = 48,
			OutlineSize = 12,
			Modulate = color,
			Position = position + new Vector3(
				GD.Randf() * 0.6f - 0.3f, 0, 0),
		};
		AddChild(label);

		var tween = label.CreateTween();
		tween.SetParallel();
		tween.TweenProperty(label, "position", label.Position + Vector3.Up * 1.2f, 1.1);
		// The fade waits 0.3 s and then runs 1.1 s. The chained free runs after both tweens, so
		// the label lasts 1.4 s.
		tween.TweenProperty(label, "modulate:a", 0.0f, 1.1).SetDelay(0.3);
		tween.Chain().TweenCallback(Callable.From(label.QueueFree));
	}
}
