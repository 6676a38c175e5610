using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Combat;
using Valhalla.Core.Data;
using Valhalla.Effects;
using Valhalla.World;
using Valhalla.Characters;

namespace Valhalla.Creatures;

/// <summary>
/// One of the world's animals. On the host its brain steers it; elsewhere its position is
/// eased toward the snapshots it is sent. Damage is shown as a bar above it.
/// </summary>
public partial class Creature : CharacterBody3D
{
	private const float ModelScale = 0.9f;
	private const double GuardPose = 0.45;
	private const float TurnRate = 3.4906585f;	// 200 degrees a second

	private static readonly Dictionary<string, PackedScene> Scenes = new();
	private static readonly Dictionary<ulong, BaseMaterial3D> Glowing = new();

	public long Id { get; set; }
	public long GroupId { get; set; }
	public CreatureDef Def { get; private set; }
	public CreatureBrain Brain { get; private set; }

	public float Health { get; set; }
	public float MaxHealth { get; set; }

	/// <summary>Until when a fresh stagger is ignored, so one isn't chained into the next.</summary>
	private double _staggerImmuneUntil;
	public bool Dead { get; private set; }
	public long LastAttacker { get; set; }
	public StunState Stun { get; } = new();
	public double StaggerUntil { get; private set; }

	/// <summary>Interrupted mid-swing and pushed back away from the blow.</summary>
	public void Stagger(double now, float seconds, Vector3? from)
	{
		Flinch(from);     // Flinches even while immune to the stagger itself.
		if (seconds <= 0 || now < _staggerImmuneUntil) return;
		StaggerUntil = now + seconds;
		// Immunity runs 1.2 s past the stagger's end. For example, a 0.5 s stagger at 10.0 holds
		// until 10.5 and blocks a fresh one until 11.7. The flinch above still plays every time.
		_staggerImmuneUntil = StaggerUntil + 1.2f;
		if (from is Vector3 a)
		{
			var away = GlobalPosition - a;
			away.Y = 0f;
			// Within about 0.1 m horizontally there is no usable direction, so no push is given.
			// Otherwise the push is 2 + 4 × seconds, so a 0.5 s stagger gives 4 m/s.
			if (away.LengthSquared() > 0.01f) _knockback = away.Normalized() * (2f + 4f * seconds);
		}
	}

	/// <summary>Dealt by a heavy or critical blow: whatever it was doing stops being understood.</summary>
	public bool StunBy(double now, Stun stun, Vector3 from, bool always = false, string clip = "stunned")
	{
		// A refused stun (dead, or the StunState declines it) returns before any knockback or
		// daze, so the caller can tell the blow didn't take.
		if (Dead || !Stun.TryStun(now, stun.Seconds, always)) return false;
		var away = GlobalPosition - from;
		away.Y = 0f;
		if (away.LengthSquared() > 0.01f)
			_knockback = away.Normalized() * CombatRules.KnockbackSpeed(stun.Knockback);
		Daze(stun.Seconds, clip);
		return true;
	}

	/// <summary>Knocked down for a while, playing the given clip if the rig has it.</summary>
	public void Daze(float seconds, string clip = "stunned")
	{
		// A rig without the requested clip falls back to "stunned". If it has neither, Animate
		// skips the daze branch and moves on normally.
		_dazeClip = _animations?.HasAnimation(clip) == true ? clip : "stunned";
		if (_animations?.HasAnimation(_dazeClip) == true && Def.Gait != null)
			seconds = Mathf.Max(seconds, _animations.GetAnimation(_dazeClip).Length);     // One full fall, whatever the stun lasted
		// This is measured on the engine tick clock, the same clock Dazed reads, not the caller's
		// `now`.
		_dazedUntil = Time.GetTicksMsec() / 1000.0 + seconds;
		// Clearing the current clip makes the next Play restart the daze clip even if it was
		// already playing.
		_current = "";
		Animate();
	}
	private double _dazedUntil;
	private string _dazeClip = "stunned";
	private bool Dazed => Time.GetTicksMsec() / 1000.0 < _dazedUntil;

	/// <summary>The body wincing on the opposite side from the hit, and settling.</summary>
	public void Flinch(Vector3? from)
	{
		if (GetNodeOrNull<Node3D>("Model") is not { } body) return;
		var away = from is Vector3 f ? (GlobalPosition - f) with { Y = 0f } : -GlobalBasis.Z;
		away = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Back;
		var local = GlobalBasis.Inverse() * away;
		_flinch?.Kill();
		// The body is reset before each flinch so overlapping hits don't pile their offsets up.
		body.Position = Vector3.Zero; body.Rotation = new Vector3(0f, Mathf.Pi, 0f);          // -Z is forward, as everywhere else
		_flinch = CreateTween();
		_flinch.TweenProperty(body, "position", local * 0.12f, 0.06).SetTrans(Tween.TransitionType.Quad).SetEase(Tween.EaseType.Out);
		// The body pitches with the hit's forward part and rolls with its sideways part, 0.08 rad
		// per unit, while leaning 0.12 m away.
		_flinch.Parallel().TweenProperty(body, "rotation", new Vector3(-local.Z * 0.08f, Mathf.Pi, local.X * 0.08f), 0.06);
		_flinch.TweenProperty(body, "position", Vector3.Zero, 0.3).SetTrans(Tween.TransitionType.Sine);
		_flinch.Parallel().TweenProperty(body, "rotation", new Vector3(0f, Mathf.Pi, 0f), 0.3).SetTrans(Tween.TransitionType.Sine);
	}
	private Tween _flinch;

	/// <summary>Half the creature's body along its heading, for how close anything can get.</summary>
	public float BodyHalfLength { get; private set; }

	/// <summary>How far from its own body a point is: negative, inside it.</summary>
	public float GapTo(Vector3 point)
	{
		var z = GlobalBasis.Z; z.Y = 0;
		var facing = z.LengthSquared() > 1e-6f ? z.Normalized() : Vector3.Forward;
		var rear = GlobalPosition - facing * BodyHalfLength;
		var front = GlobalPosition + facing * BodyHalfLength;
		var p = point; p.Y = GlobalPosition.Y;
		// The body is treated as a segment of ±BodyHalfLength along the heading, widened by
		// Radius, compared at its own height. For example, half-length 1 and radius 0.5 give a
		// point 2 m straight ahead a gap of 0.5.
		return Geometry3D.GetClosestPointToSegment(p, rear, front).DistanceTo(p) - Def.Radius;
	}
	public double SlowUntil { get; set; }
	public float SlowFactor { get; set; } = 1f;
	public HeadLook Look { get; private set; }

	public string ModelFile { get; set; }	// Which glTF to show; defaults to the def id.
	private readonly float _gravity = (float)ProjectSettings.GetSetting("physics/3d/default_gravity");
	private readonly float _tempo = (float)GD.RandRange(0.92, 1.08);
	private Node3D _model;
	private AnimationPlayer _animations;
	private string _current = "";
	private Label3D _label;
	private double _labelUntil;
	private Vector3 _target;
	private float _targetYaw;
	private float _speed;
	private Vector3 _lastAt;
	private bool _hasSnapshot;

	public static Creature Create(CreatureDef def, long id, Vector3 position, float maxHealth, CreatureBrain brain = null)
	{
		var creature = new Creature
		{
			Id = id, Def = def, Brain = brain, MaxHealth = maxHealth, Health = maxHealth,
			Name = $"Creature_{id}", Position = position,
		};
		float radius = def.Radius;
		// The capsule is at least 1.2 tall and 2.4 × radius otherwise, which always covers both
		// end caps. Raising it by half its height puts its bottom at the origin. AimPoint and
		// StruckBy repeat this formula.
		float height = Mathf.Max(1.2f, radius * 2.4f);
		creature.AddChild(new CollisionShape3D
		{
			Shape = new CapsuleShape3D { Radius = radius, Height = height },
			Position = new Vector3(0f, height / 2f, 0f),
		});
		// Creatures sit on layer 2 but only collide with layer 1, so they never block each other.
		// Spacing.Steer in Step keeps them apart instead.
		creature.CollisionLayer = 2;
		creature.CollisionMask = 1;
		return creature;
	}

	// Set dressing (darkwood's trees, ivy's meadow parts) keep their own materials: glow-up is
	// only for the creatures, whose glowing features are the game.
	public override void _Ready()
	{
		var file = ModelFile ?? Def.Id;
		if (!Scenes.TryGetValue(file, out var scene))
			Scenes[file] = scene = GD.Load<PackedScene>($"res://assets/creatures/{file}.glb");	// Many spawn at once; load each once.
		_model = scene.Instantiate<Node3D>();
		_model.Scale = Vector3.One * ModelScale;
		var holder = new Node3D { Name = "Model", RotationDegrees = new Vector3(0f, 180f, 0f) };
		holder.AddChild(_model);
		AddChild(holder);
		Glow(_model);
		// The head turns on its neck, so what the animals do with theirs -- watching
		// what they see -- uses the same bone the villagers do.
		if (_model.FindChildren("*", "Skeleton3D", true, false).OfType<Skeleton3D>().FirstOrDefault() is { } skeleton)
		{
			Look = HeadLook.Add(skeleton);
			ClothSim.Hang(skeleton);    // bone-level tails swaying over the walk
		}
		if (!Def.OwnMaterials) SoftPixels.Apply(_model, SoftPixels.Creatures);
		// How far its body reaches from its middle, for how close anything may get to it.
		Aabb? merged = null;
		foreach (var mesh in _model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
		{
			// Each mesh box is brought into the model's own unscaled space before merging, which
			// is why ModelScale is applied below.
			var b = _model.GlobalTransform.AffineInverse() * mesh.GlobalTransform * mesh.Mesh.GetAabb();
			merged = merged is Aabb m ? m.Merge(b) : b;
		}
		if (merged is Aabb box)
			BodyHalfLength = Mathf.Max(0f, box.Size.Z * ModelScale / 2f - Def.Radius);
		// Only meshes visible at this point ever take hits.
		_parts.AddRange(_model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().Where(m => m.Visible));
		// The body to strike: where its weight is.
		_trunk = _parts.OrderByDescending(m => m.Mesh.GetAabb().Volume).FirstOrDefault();
		_animations = FindAnimations(_model);
		if (_animations != null)
		{
			foreach (var name in Def.Gait == null
				? new[] { "idle", "walk", "stunned" }
				: new[] { "idle", "walk", "run", "aim_walk_forward", "aim_walk_back", "aim_walk_left", "aim_walk_right" })
				if (_animations.HasAnimation(name)) _animations.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
			Play("idle", 1f);
			// Each creature starts at a random point up to 2 s into its idle clip.
			_animations.Seek(GD.Randf() * 2f, true);	// So a herd doesn't breathe as one
		}
		// Above everything else, including its own models.
		AddChild(_label = new Label3D
		{
			Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
			Position = new Vector3(0f, Mathf.Max(1.9f, Def.Radius * 2.4f + 0.7f), 0f),
			FontSize = 40, OutlineSize = 10, NoDepthTest = true, Visible = false,
		});
	}

	public Vector3 AimPoint => _trunk == null || !GodotObject.IsInstanceValid(_trunk)
		? GlobalPosition + Vector3.Up * Mathf.Max(1.2f, Def.Radius * 2.4f) * 0.5f
		: _trunk.GlobalTransform * _trunk.Mesh.GetAabb().GetCenter();

	// Where a segment first enters a visible part of the body, how far along it, and which part.
	public (Vector3 point, float along, Node3D part)? StruckBy(Vector3 a, Vector3 b)
	{
		(Vector3 point, float along, Node3D part)? hit = null;
		foreach (var mesh in _parts)
		{
			if (!GodotObject.IsInstanceValid(mesh) || !mesh.IsVisibleInTree()) continue;
			var inverse = mesh.GlobalTransform.AffineInverse();
			var box = mesh.Mesh.GetAabb();
			// The segment is tested in the mesh's local space. Its parameter survives an affine
			// transform, so `along` locates the point back in world space. Growing the box by 0.01
			// lets grazing strokes count.
			if (Enters(box.Grow(0.01f), inverse * a, inverse * b) is not float along) continue;
			if (hit is null || along < hit.Value.along) hit = (a.Lerp(b, along), along, mesh);
		}
		// No meshes drawn for it: its body column.
		if (_parts.Count == 0)
		{
			float height = Mathf.Max(1.2f, Def.Radius * 2.4f);
			for (int i = 1; i <= 4; i++)
			{
				var p = a.Lerp(b, i / 4f);
				if (p.Y >= GlobalPosition.Y && p.Y <= GlobalPosition.Y + height && GapTo(p) <= 0f)
					return (p, i / 4f, this);
			}
		}
		return hit;
	}

	/// <summary>
	/// This is a slab test. It returns the segment parameter where the box is entered: 0 if `a`
	/// starts inside, null if the segment misses or lies along an axis outside that slab.
	/// </summary>
	private static float? Enters(Aabb box, Vector3 a, Vector3 b)
	{
		var d = b - a;
		float enter = 0f, exit = 1f;
		for (int axis = 0; axis < 3; axis++)
		{
			float lo = box.Position[axis], hi = box.End[axis];
			if (Mathf.Abs(d[axis]) < 1e-6f)
			{
				if (a[axis] < lo || a[axis] > hi) return null;
				continue;
			}
			float t0 = (lo - a[axis]) / d[axis], t1 = (hi - a[axis]) / d[axis];
			if (t0 > t1) (t0, t1) = (t1, t0);
			enter = Mathf.Max(enter, t0);
			exit = Mathf.Min(exit, t1);
			if (enter > exit) return null;
		}
		return enter;
	}

	// A named part, or this creature if there is no such part.
	public Node3D PartNamed(string name)
	{
		return _parts.FirstOrDefault(p => p.Name.ToString() == name) ?? (Node3D)this;
	}
	/// <summary>An extra shove added to its movement.</summary>
	public Vector3 Push { get; set; }
	/// <summary>Guarding: standing still, it holds the block pose.</summary>
	public bool Holding { get; set; }
	/// <summary>Where its neighbours stand, to keep clear of.</summary>
	public IReadOnlyList<System.Numerics.Vector2> Near { get; set; } = Array.Empty<System.Numerics.Vector2>();
	/// <summary>How close anyone gets.</summary>
	public float Room { get; set; } = 1f;
	private readonly List<MeshInstance3D> _parts = new();
	private MeshInstance3D _trunk;

	/// <summary>Where the brain wants to go. Host only.</summary>
	public BrainCommand Step(IReadOnlyList<Seen> players, double now, float dt)
	{
		if (Dead || Brain == null) return default;
		// With MaxHealth at 0 the brain is told full health instead of dividing by zero.
		var command = Brain.Think(new System.Numerics.Vector2(GlobalPosition.X, GlobalPosition.Z), players, now, MaxHealth > 0 ? Health / MaxHealth : 1);
		// Resting idle, it regains 0.5% of max health a second, so 100 max gives 0.5 a
		// second.
		if (Brain.State == BrainState.Idle) Health = Mathf.Min(MaxHealth, Health + MaxHealth * 0.005f * dt);
		// Recovering from a blow, or laid flat by it: no moves of its own.
		if (now < StaggerUntil || Stun.Stunned(now))
			command = new BrainCommand(System.Numerics.Vector2.Zero, 0f);
		var v = Velocity;
		v.Y = IsOnFloor() ? -0.5f : v.Y - _gravity * dt;	// Enough, not so much that walking downhill kicks
		float speed = now < SlowUntil ? command.Speed * SlowFactor : command.Speed;
		var want = new Vector2(command.Move.X, command.Move.Y) * speed;
		// Nobody stands on anybody; what the brain decided, less anyone in the way.
		if (Near.Count > 0 && want.LengthSquared() > 0.01f)
		{
			var kept = Spacing.Steer(new System.Numerics.Vector2(GlobalPosition.X, GlobalPosition.Z), new System.Numerics.Vector2(want.X, want.Y), Near, Room);
			want = new Vector2(kept.X, kept.Y);
		}
		// A creature that can't turn on the spot can only walk the way its nose points.
		if (Def.Gait is { } gait && command.Facing == null && want.LengthSquared() > 0.01f)
		{
			TurnToward(Mathf.Atan2(want.X, want.Y), dt);
			var kept = gait.AlongFacing(new System.Numerics.Vector2(want.X, want.Y), Rotation.Y);
			want = new Vector2(kept.X, kept.Y);
		}
		var target = new Vector3(want.X, 0f, want.Y) + _knockback + Push;
		// The knockback joins this frame's target in full, then decays at rate 8: about 13%
		// remains after 0.25 s.
		_knockback = _knockback.Lerp(Vector3.Zero, 1f - Mathf.Exp(-8f * dt));
		// Velocity eases toward the target independent of frame rate, which is why pushes and
		// knockback ramp in and out instead of snapping.
		v.X = Mathf.Lerp(v.X, target.X, 1f - Mathf.Exp(-10f * dt));
		v.Z = Mathf.Lerp(v.Z, target.Z, 1f - Mathf.Exp(-10f * dt));
		Velocity = v; MoveAndSlide();
		// Turning and the animation's speed follow the brain's intent, not the spacing-adjusted
		// move.
		var moved = new Vector2(command.Move.X, command.Move.Y) * speed;
		if (moved.LengthSquared() > 0.1f && command.Facing == null && Def.Gait == null)
			TurnToward(Mathf.Atan2(moved.X, moved.Y), dt);
		// The animation speed is capped at the intended speed + 0.1, so a shove or knockback never
		// makes the legs race.
		_speed = Mathf.Min(new Vector2(Velocity.X, Velocity.Z).Length(), moved.Length() + 0.1f);
		Animate();
		return command;
	}

	private Vector3 _knockback;

	/// <summary>Carried along the given way, so many metres' worth.</summary>
	public void Lunge(Vector3 way, float metres)
	{
		way.Y = 0f;
		if (way.LengthSquared() > 0.01f && metres > 0f) _knockback = way.Normalized() * CombatRules.KnockbackSpeed(metres);
	}

	/// <summary>Looking at what it just attacked.</summary>
	public void Face(Vector3 point, float dt = 0f)
	{
		var to = point - GlobalPosition;
		// Within 0.1 m horizontally the heading is left alone. A dt of 0 snaps the turn.
		if (new Vector2(to.X, to.Z).LengthSquared() <= 0.01f) return;
		if (dt <= 0f)
		{
			Rotation = new Vector3(0f, Mathf.Atan2(to.X, to.Z), 0f);
			return;
		}
		TurnToward(Mathf.Atan2(to.X, to.Z), dt);
	}

	private void TurnToward(float yaw, float dt)
		=> Rotation = new Vector3(0f, Mathf.RotateToward(Rotation.Y, yaw, TurnRate * dt), 0f);

	public void ApplySnapshot(Vector3 position, float yaw, float healthFraction, float speed)
	{
		_target = position;
		_targetYaw = yaw;
		_speed = speed;
		Health = healthFraction * MaxHealth;
		// The first snapshot places it outright, so a remote copy doesn't glide in from where it
		// spawned.
		if (!_hasSnapshot) GlobalPosition = position;
		_hasSnapshot = true;
	}

	public override void _Process(double delta)
	{
		// No brain means this is a remote copy, eased toward the last snapshot at rate 12.
		if (Brain == null && _hasSnapshot && !Dead)
		{
			float t = 1f - Mathf.Exp(-12f * (float)delta);
			GlobalPosition = GlobalPosition.Lerp(_target, t);
			Rotation = new Vector3(0f, Mathf.LerpAngle(Rotation.Y, _targetYaw, t), 0f);
			Animate();
		}
		Steps();
		_label.Visible = Time.GetTicksMsec() / 1000.0 < _labelUntil && !Dead;
		if (_label.Visible) _label.Text = $"{Def.Name}\n{HealthBar()}";
	}

	public void ShowLabel(double seconds = 4.0)
	{
		// A shorter request never cuts short a longer showing already under way.
		_labelUntil = Math.Max(_labelUntil, Time.GetTicksMsec() / 1000.0 + seconds);
		_label.Modulate = Def.Behavior == "hostile" || Brain?.State == BrainState.Flee
			? new Color(1f, 0.6f, 0.5f) : new Color(1f, 0.95f, 0.85f);
	}

	/// <summary>The clip of the swing in progress.</summary>
	private string _attacking = "attack";

	public void PlayAttack(string animation = "attack")
	{
		if (animation == "") { _current = ""; return; }		// Rise again under _speed's control
		_attacking = animation;
		Play(animation, 1f);
		// Where a creature's attack has a sound in it, it's played here: heard wherever it is,
		// in sight or not.
		if (Def.Attacks?.FirstOrDefault(a => a.Animation == animation)?.Sounds is { } cues)
			foreach (var cue in cues)
				GetTree().CreateTimer(cue.At, false).Timeout += () =>
				{
					if (GodotObject.IsInstanceValid(this) && !Dead)
						SoundBank.Play(this, cue.Sound, GlobalPosition + Vector3.Up * 1.5f, cue.Volume, (float)GD.RandRange(0.95, 1.05));
				};
	}

	// Footfalls: two a stride, from the same clip every walk plays.
	private double _lastWalkPos;
	private void Steps()
	{
		if (Def.StepSound == null || _animations is null || Dead) return;
		if (_animations.CurrentAnimation != "walk" || !_animations.IsPlaying()) { _lastWalkPos = 0; return; }
		double length = _animations.CurrentAnimationLength, position = _animations.CurrentAnimationPosition;
		bool back = _animations.SpeedScale < 0f;
		foreach (double beat in new[] { 0.02, length * 0.5 + 0.02 })
			if (back
				? (_lastWalkPos > beat && position <= beat) || (position > _lastWalkPos && beat >= position)
				: (_lastWalkPos < beat && position >= beat) || (position < _lastWalkPos && beat <= position))
				SoundBank.Play(this, Def.StepSound, GlobalPosition, 0f, (float)GD.RandRange(0.9, 1.1));
		_lastWalkPos = position;
	}

	/// <summary>A point up and ahead of its body.</summary>
	public Vector3 Mouth => GlobalTransform * new Vector3(0, 0.85f, 2);

	public void Die()
	{
		if (Dead) return;
		Dead = true;
		Play("die", 1f);
		if (Def.DeathSound is { } cry)
			SoundBank.Play(this, cry, GlobalPosition + Vector3.Up, 2f, 1f);
		// With layer 0, nothing collides with or detects it. It lies 6 s, shrinks for 1 s, then is
		// freed.
		CollisionLayer = 0;
		var tween = CreateTween();
		tween.TweenInterval(6.0);
		tween.TweenProperty(this, "scale", new Vector3(0.01f, 0.01f, 0.01f), 1.0);
		tween.TweenCallback(Callable.From(QueueFree));
	}

	private string HealthBar()
	{
		// For example, 37 of 100 health rounds 3.7 up to 4 filled cells.
		int filled = Mathf.Clamp(Mathf.RoundToInt(Health / MaxHealth * 10f), 0, 10);
		return new string('█', filled) + new string('░', 10 - filled);
	}

	// The sideways walk is each mammal's own way of going backwards: an aim animation, read in
	// body coordinates, fast enough to keep up with walking back. Nothing offered, walking backwards.
	private void Animate()
	{
		if (Dead) return;
		if (Dazed && _animations?.HasAnimation(_dazeClip) == true) { Play(_dazeClip, 1f); return; }
		// A running swing is never replaced. A finished one lets the normal choice resume.
		if (_current == _attacking && (_animations?.IsPlaying() ?? false)) return;   // The swing runs out first
		if (Holding && _speed < 0.5f && _animations?.HasAnimation("block") == true)
		{
			if (_current != "block")
			{
				_current = "block";
				_animations.SpeedScale = 1f;
				_animations.Play("block", 0.2f, 1f);
			}
			else if (_animations.CurrentAnimationPosition >= _animations.CurrentAnimationLength * GuardPose)
				_animations.SpeedScale = 0f;	// Held there: turning away from what's hitting it isn't in the rig
			return;
		}
		// The heading comes from how far it moved since the last time Animate got this far.
		var heading = GlobalPosition - _lastAt;
		_lastAt = GlobalPosition;
		heading.Y = 0f;
		if (_speed > 0.5f && heading.LengthSquared() > 1e-6f &&
			(_animations?.HasAnimation("aim_walk_back") ?? false))
		{
			var local = GlobalBasis.Inverse() * heading.Normalized();
			float z = local.Z, x = local.X;
			// Body +Z is forward here, so z < 0.7 means more than about 45° off the nose.
			if (z < 0.7f)	// The back-half: sideways or backwards, depending on how far round it's pointing
			{
				var sideways = Mathf.Abs(z) >= Mathf.Abs(x) ? "aim_walk_back" : (x > 0 ? "aim_walk_left" : "aim_walk_right");
				if (!_animations.HasAnimation(sideways)) sideways = "aim_walk_left";	// Whatever it has
				Play(sideways, Mathf.Clamp(_speed / 1.2f, 0.6f, 1.8f));
				return;
			}
		}
		// A gaited animal with no backing clip: pushed backwards, its walk plays in reverse.
		if (Def.Gait is { } animalGait && _speed > 0.3f && heading.LengthSquared() > 1e-6f &&
			(_animations?.HasAnimation("aim_walk_back") != true) &&	// A rig that backs has its own way
			GlobalBasis.Inverse() * heading.Normalized() is var localHeading && localHeading.Z < -0.5f)
		{
			// The negative speed reverses the clip. Play still applies the tempo to it.
			Play("walk", -Mathf.Clamp(_speed / animalGait.Walk, 0.5f, 2f));     // Its stride, going back
			return;
		}
		if (Def.Gait is { } gait)
		{
			var (clip, pace) = gait.Choose(_speed);
			// No running clip: walking faster, which looks wrong but moves right.
			if (clip == "run" && _animations?.HasAnimation("run") != true)
			{
				// For example, 4 m/s against a 2 m/s walk plays the walk at 2×.
				pace = Mathf.Clamp(_speed / gait.Walk, 0.5f, 2.6f);
				clip = "walk";
			}
			Play(clip, pace);
		}
		else if (_speed > 0.5f) Play("walk", Mathf.Clamp(_speed / 3f, 0.7f, 2.6f));
		else Play("idle", 1f);
	}

	private void Play(string name, float speed)
	{
		if (_animations == null || !_animations.HasAnimation(name)) return;
		// Every animation goes through here, so this is where the creature's tempo
		// reaches them all.
		// The attack runs at its own pace: its swing is time in the rig, not
		// something the creature's tempo should stretch.
		bool attack = name == _attacking;
		// Each creature's tempo, 0.92 to 1.08, is fixed at creation.
		_animations.SpeedScale = attack ? speed : speed * _tempo;
		// The same clip only has its speed updated. An attack restarts from its first frame every
		// call.
		if (_current == name && !attack) return;
		_current = name;
		_animations.Play(name, 0.15f);
		if (attack) _animations.Seek(0, true);
	}

	/// <summary>Freezes the animation for a moment -- the thump of a landed blow.</summary>
	public void HitStop(float seconds)
	{
		if (_animations == null) return;
		float speed = _animations.SpeedScale;
		// SpeedScale is also 0 while the block pose is held, so a stop then does nothing.
		if (speed == 0f) return;    // Already mid-stop
		_animations.SpeedScale = 0f;
		// Ignoring time scale keeps the stop in real seconds. The speed captured before the stop
		// is what gets restored.
		GetTree().CreateTimer(seconds, processInPhysics: false, ignoreTimeScale: true).Timeout +=
			() => { if (GodotObject.IsInstanceValid(this) && _animations != null) _animations.SpeedScale = speed; };
	}

	/// <summary>Venom and eye materials under the node glow with their own colour texture;
	/// each material is copied once and shared.</summary>
	private static void Glow(Node node)
	{
		foreach (var child in node.GetChildren())
		{
			if (child is MeshInstance3D mesh)
				for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
					if (mesh.Mesh.SurfaceGetMaterial(i) is BaseMaterial3D m && (m.ResourceName == "venom" || m.ResourceName == "eyes"))
					{
						// Copies are keyed by the source material and kept statically, so every
						// creature using it shares one glowing copy.
						if (!Glowing.TryGetValue(m.GetInstanceId(), out var glow))
						{
							Glowing[m.GetInstanceId()] = glow = (BaseMaterial3D)m.Duplicate();
							glow.EmissionEnabled = true;
							glow.EmissionTexture = m.AlbedoTexture;
							glow.EmissionEnergyMultiplier = m.ResourceName == "venom" ? 1.6f : 1f;
						}
						mesh.SetSurfaceOverrideMaterial(i, glow);
					}
			Glow(child);
		}
	}

	private static AnimationPlayer FindAnimations(Node node)
	{
		foreach (var child in node.GetChildren())
		{
			// The search is depth-first in child order, and the first player found wins.
			if (child is AnimationPlayer direct) return direct;
			if (FindAnimations(child) is { } found) return found;
		}
		return null;
	}
}
