/*
 * Decides, on each Think call, how one creature moves and whether it strikes, and returns a
 * BrainCommand holding a direction, a speed, a strike target, a facing target and an optional
 * attack id. State moves among Idle, Wander, Engage, Flee and Return. Damage, assists and Think's
 * own sensing push it into Engage or Flee, and the leash, lost contact or a lost target send it
 * home through GiveUp. In Engage, Think runs the reaction delay, pack reporting, courage and
 * circling, then hands off to Choose when the creature has an attack list, or to a single-bite
 * path when it has none. Choose, Hold, InFront, Around, Sidestep and Cover share timers stored as
 * absolute times on the same clock as now, and share one seeded Random. Callers read the Just
 * flags right after each Think, because the next call clears them.
 */
using System.Numerics;
using Valhalla.Core.Data;

namespace Valhalla.Core.Combat;

public sealed class CreatureBrain
{
    /// <summary>
    /// Seconds the top target may be outside twice SenseRadius before Engage counts as having no
    /// contact, which is what lets the leash apply.
    /// </summary>
    public const float LostSeconds = 1f;
    /// <summary>
    /// Seconds without contact after which the creature gives up even inside its leash.
    /// </summary>
    public const float ForgetSeconds = 30f;
    public const float ContactReach = 2f;
    /// <summary>
    /// Minimum seconds between re-picks of the point Around moves to.
    /// </summary>
    public const float AroundInterval = 2f;
    /// <summary>
    /// Seconds spent backing off once health drops below Courage.
    /// </summary>
    public const double BackOff = 3d;
    /// <summary>
    /// Seconds before another back-off may start: a back-off at time 10 lasts until 13 and cannot
    /// start again before 22.
    /// </summary>
    public const double BraveAgain = 12d;
    /// <summary>
    /// Fraction of CircleDistance used as the waiting ring, so a CircleDistance of 4 gives a ring
    /// of 2.8.
    /// </summary>
    public const float WaitRing = 0.7f;
    /// <summary>
    /// Fraction of Keep under which the creature retreats: a Keep of 6 gives 3.3. Cover also uses
    /// it for its inner limit.
    /// </summary>
    public const float TooClose = 0.55f;
    /// <summary>
    /// Seconds of blocked shot spent sidestepping before the creature walks straight in.
    /// </summary>
    public const double BlockedFor = 1.5;

    /// <summary>
    /// Lower and upper bounds of the uniform reaction delay after joining through Assist.
    /// </summary>
    public static readonly (double, double) ReactJoined = (0.15, 0.9);

    /// <summary>
    /// Upper bound of the random pause before a blow, applied only when Tactics exists.
    /// </summary>
    private const double Hesitation = 0.35;
    /// <summary>
    /// In Cover, weights the creature's own distance to a candidate spot against how closely that
    /// spot's line of fire skims the obstacle.
    /// </summary>
    private const float CooldownJitter = 0.15f;
    /// <summary>
    /// Gap after a blow's hit moment before its follow-up fires.
    /// </summary>
    private const double FollowAfter = 0.2;
    private const float StepBackPace = 0.8f;
    /// <summary>
    /// Seconds after BreakGuard during which InFront will not raise a held guard again.
    /// </summary>
    private const double GuardDown = 1.5;
    /// <summary>
    /// Half-width in degrees of the arc in front of the target, so the allowed range is -70 to 70.
    /// </summary>
    private const float FrontArc = 70f;
    /// <summary>
    /// Largest random offset, in degrees, added to the creature's spot inside the front arc.
    /// </summary>
    private const float FrontDrift = 18f;
    /// <summary>
    /// Distance past the ring at which the creature runs instead of walking.
    /// </summary>
    private const float CatchUp = 2f;
    /// <summary>
    /// Arrival radius for Return, and the distance under which a flanker stops short of its spot.
    /// </summary>
    private const float FlankReach = 1.5f;
    /// <summary>
    /// Cap on busy time after the single bite used by creatures without an attack list.
    /// </summary>
    private const float BiteSeconds = 0.7f;
    /// <summary>
    /// Base seconds for holding a sidestep direction. It also stretches the drift hold for
    /// guard-waiting creatures.
    /// </summary>
    private const double SideFor = 2.5;
    private const float CoverSearch = 10f;
    private const float CoverGap = 0.7f;
    private const float CoverReached = 0.5f;
    private const float CoverRun = 4f;
    /// <summary>
    /// Seconds a chosen cover spot is kept while the target stays within 2 units of where it was.
    /// </summary>
    private const double CoverEvery = 1d;
    /// <summary>
    /// Distance at which a patrol point counts as reached.
    /// </summary>
    private const float PatrolReached = 0.8f;

    private bool _wasEngaged;
    private bool _joined;
    private bool _called;
    /// <summary>
    /// Until this time the joined creature stands facing its target without acting.
    /// </summary>
    private double _reactUntil;
    private int _patrolIndex;
    private readonly Random _random;
    private Vector2 _wanderTarget;
    /// <summary>
    /// Time of the next random wander decision. It starts at 0, so the first Wander call decides at
    /// once.
    /// </summary>
    private double _nextDecision;
    private double _nextAttack;
    /// <summary>
    /// Per attack id, the time it is ready again. A missing id reads as 0, which means ready.
    /// </summary>
    private readonly Dictionary<string, double> _ready;
    /// <summary>
    /// Time until which the creature is committed to a blow, a guard or a call, and starts nothing
    /// new.
    /// </summary>
    private double _busyUntil;
    private double _fleeUntil;
    private long _fleeFrom;
    /// <summary>
    /// Fraction of the target's velocity used to lead it. It is fixed per creature.
    /// </summary>
    private readonly float _lead;
    /// <summary>
    /// Phase within the circling cycle. It advances by dt only while Tactics.CircleEvery is
    /// positive and the creature is not busy.
    /// </summary>
    private double _circleClock;
    /// <summary>
    /// NaN until the first Think. BreakGuard also reads it as the current time.
    /// </summary>
    private double _lastThink;
    /// <summary>
    /// Last direction passed through Go. It is the fallback direction when no offset is usable.
    /// </summary>
    private Vector2 _heading;
    private Vector2 _aroundPoint;
    private double _aroundPicked;
    /// <summary>
    /// Id whose positions feed the velocity estimate. -1 means none yet.
    /// </summary>
    private long _trackedId;
    private Vector2 _trackedAt;
    private Vector2 _targetVelocity;
    private double _trackedTime;
    /// <summary>
    /// Time of the last contact with the top target. It is NaN outside Engage and after GiveUp.
    /// </summary>
    private double _lastContact;
    private double _guardUntil;
    private double _guardReady;
    private double _windupUntil;
    /// <summary>
    /// Set 0.25 s ahead on each tick spent on the front spot, so the held guard lapses soon after
    /// the creature moves.
    /// </summary>
    private double _holdingGuardUntil;
    /// <summary>
    /// Time the hesitation before a blow ends. NaN means no hesitation is pending.
    /// </summary>
    private double _goAt;
    /// <summary>
    /// Follow-up blow queued by Strike. It is cleared when due, whether or not it fires.
    /// </summary>
    private CreatureAttackDef? _follow;
    private double _followAt;
    private double _stepBackUntil;
    private double _guardDownUntil;
    /// <summary>
    /// Ready blow chosen by a creature without a standoff, kept until it stops being ready or is
    /// struck.
    /// </summary>
    private CreatureAttackDef? _planned;
    private double _backOffUntil;
    private double _braveAgain;
    /// <summary>
    /// True after a blow while in a pack, until Think releases the strike slot.
    /// </summary>
    private bool _struck;
    private float _drift;
    private double _driftUntil;
    private double _sideUntil;
    private float _side;
    /// <summary>
    /// Time the shot first became blocked. It is NaN while the shot is clear.
    /// </summary>
    private double _blockedSince;
    private Vector2? _coverSpot;
    private double _coverPicked;
    private Vector2 _coverTargetAt;

    public CreatureBrain(CreatureDef def, Vector2 home, int seed)
    {
        Def = def;
        Home = home;
        State = BrainState.Idle;
        Threat = new ThreatTable();
        _reactUntil = double.NegativeInfinity;
        _random = new Random(seed);
        _wanderTarget = home;
        _ready = new Dictionary<string, double>();
        // Separate Random instances with derived seeds let lead and circle phase differ per
        // creature without drawing from _random. A Lead of 0.5 gives a value in [0, 0.5).
        _lead = new Random(seed * 7919 + 1).NextSingle() * (def.Tactics?.Lead ?? 0);
        // Starts each creature at a seed-dependent point in the circling cycle.
        _circleClock = new Random(seed * 104729 + 3).NextDouble() * (def.Tactics?.CircleEvery ?? 0);
        // NaN makes the first Think use a dt of 0.
        _lastThink = double.NaN;
        _heading = Vector2.UnitX;
        _aroundPicked = double.NegativeInfinity;
        _trackedId = -1;
        _lastContact = double.NaN;
        // Negative infinity makes every now < x test false from the start.
        _guardUntil = _guardReady = _windupUntil = _holdingGuardUntil = double.NegativeInfinity;
        _goAt = double.NaN;
        _stepBackUntil = _guardDownUntil = _backOffUntil = _braveAgain = double.NegativeInfinity;
        _driftUntil = double.NegativeInfinity;
        _sideUntil = double.NegativeInfinity;
        _side = 1;
        _blockedSince = double.NaN;
        _coverPicked = double.NegativeInfinity;
    }

    public CreatureDef Def { get; }
    public Vector2 Home { get; }
    public BrainState State { get; private set; }
    public ThreatTable Threat { get; }

    public PackCoordinator? Pack { get; set; }

    /// <summary>
    /// True only on the Think call that brought the creature back home.
    /// </summary>
    public bool JustReset { get; private set; }

    /// <summary>
    /// True on the call where the creature first enters Engage on its own, not through Assist.
    /// </summary>
    public bool JustEngaged { get; private set; }

    /// <summary>
    /// True on the one call where the creature starts its call for help, at most once per
    /// engagement.
    /// </summary>
    public bool JustCalled { get; private set; }

    public IReadOnlyList<Vector2>? Patrol { get; set; }

    /// <summary>
    /// Null counts as a clear shot everywhere except Cover, which then finds no spot.
    /// </summary>
    public Func<Vector2, Vector2, bool>? ClearShot { get; set; }

    /// <summary>
    /// Given a centre and a radius, supplies obstacles for Cover. Without it, Cover returns null.
    /// </summary>
    public Func<Vector2, float, IReadOnlyList<Obstacle>>? Obstacles { get; set; }

    public void OnDamaged(long attacker, float amount, double now)
    {
        // A creature walking home ignores damage until it has reset.
        if (State == BrainState.Return)
            return;

        Threat.Add(attacker, amount);

        // Skittish creatures run from the attacker for 6 s, longer than the 4 s they run from a
        // player who merely comes near.
        if (Def.Behavior == "skittish")
        {
            State = BrainState.Flee;
            _fleeFrom = attacker;
            _fleeUntil = now + 6.0;
        }
        else
        {
            State = BrainState.Engage;
        }
    }

    /// <summary>
    /// A swing was seen coming. Outside its own wind-up and guard cooldown the creature may raise its
    /// guard, by chance, for the guard's duration.
    /// </summary>
    public bool SeeSwing(long attacker, double now)
    {
        var guard = Def.Guard;

        // No guard while the creature is winding up its own blow or while the guard is cooling
        // down.
        if (guard is null || now < _windupUntil || now < _guardReady)
            return false;

        // Chance is a probability, so 0.3 raises the guard on about three swings in ten.
        if (_random.NextSingle() >= guard.Chance)
            return false;

        _guardUntil = now + guard.Seconds;
        _guardReady = now + guard.Cooldown;
        // Busy time stretches over the guard, so no blow starts while guarding.
        _busyUntil = Math.Max(_busyUntil, _guardUntil);

        return true;
    }

    /// <summary>Whether the creature is turning swings, from a raised or a held guard.</summary>
    public bool Guarding(double now) => now < _guardUntil || now < _holdingGuardUntil;

    /// <summary>A guard held while waiting in front of the target.</summary>
    public bool HoldingGuard(double now) => now < _holdingGuardUntil;

    /// <summary>
    /// Drops both guards, then blocks InFront from raising a held guard again for GuardDown seconds
    /// after the last Think.
    /// </summary>
    public void BreakGuard()
    {
        _holdingGuardUntil = double.NegativeInfinity;
        _guardDownUntil = _lastThink + GuardDown;
        // Without a raised guard, busy time is left alone.
        if (double.IsNegativeInfinity(_guardUntil))
            return;
        // The inner assignment clears the guard and yields negative infinity, so Math.Min ends all
        // current busy time at once.
        _busyUntil = Math.Min(_busyUntil, _guardUntil = double.NegativeInfinity);
    }

    /// <summary>
    /// One of a pack turned. Threat runs per creature, so without this a pack only turns on whoever
    /// hit each member.
    /// </summary>
    public void Assist(long attacker)
    {
        // Fleeing, returning and skittish creatures ignore a pack's call.
        if (State is BrainState.Flee or BrainState.Return || Def.Behavior == "skittish")
            return;

        // One point of threat gives it a target. Real damage soon outweighs it.
        Threat.Add(attacker, 1f);
        State = BrainState.Engage;
        // Marks the engagement as joined, so it starts with a reaction delay and without
        // JustEngaged.
        _joined = true;
    }

    /// <summary>
    /// health is a fraction, compared against Tactics.Courage. The default of 1 never falls below
    /// any courage level up to 1.
    /// </summary>
    public BrainCommand Think(Vector2 self, IReadOnlyList<Seen> players, double now, float health = 1f)
    {
        JustReset = false;
        JustEngaged = JustCalled = false;
        // dt is clamped to between 0 and 0.5, so a long gap between calls advances the circle
        // clock by at most half a second.
        var dt = double.IsNaN(_lastThink) ? 0f : (float)Math.Clamp(now - _lastThink, 0.0, 0.5);
        _lastThink = now;

        if (State == BrainState.Return)
        {
            if (Vector2.Distance(self, Home) < FlankReach)
            {
                State = BrainState.Idle;
                JustReset = true;
                // Clearing these makes the next engagement count as new, so the creature can call
                // for help again.
                _wasEngaged = _joined = _called = false;
                return new BrainCommand(Vector2.Zero, 0f, null, null);
            }

            return new BrainCommand(Vector2.Normalize(Home - self), Def.RunSpeed, null, null);
        }

        var noContact = false;

        // The lookup returns a default Seen when nothing matches, whose Alive is false, so this
        // becomes null.
        Seen? Alive(long id)
        {
            var p = players.FirstOrDefault(s => s.Id == id && s.Alive);
            return p.Alive ? p : null;
        }

        if (State == BrainState.Engage)
        {
            // A target walked out of sight doesn't end the fight; it ends when the rat also stops
            // knowing where they were.
            if (double.IsNaN(_lastContact))
                _lastContact = now;
            var t0 = Threat.Target(now, id => Alive(id) is not null);
            // Contact refreshes only while the top target is alive within twice SenseRadius, for
            // example 16 for a SenseRadius of 8.
            if (t0 is { } id0 && Alive(id0) is { } near0 && Vector2.Distance(near0.Position, self) <= Def.SenseRadius * 2)
                _lastContact = now;
            noContact = now - _lastContact > LostSeconds;

            if (now - _lastContact > ForgetSeconds)
            {
                GiveUp();
                return new BrainCommand(Vector2.Normalize(Home - self), Def.RunSpeed, null, null);
            }
        }

        // Death is not a leash: a target that dies at the range is the fight working.
        if (Vector2.Distance(self, Home) > Def.LeashRadius && (State == BrainState.Flee || (State == BrainState.Engage && noContact)))
        {
            GiveUp();
            return new BrainCommand(Vector2.Normalize(Home - self), Def.RunSpeed, null, null);
        }

        // Every living player inside SenseRadius adds 1 threat, so the first target is whichever
        // Threat ranks highest.
        if (Def.Behavior == "hostile" && State is BrainState.Idle or BrainState.Wander)
        {
            foreach (var p in players.Where(p => p.Alive && Vector2.Distance(p.Position, self) <= Def.SenseRadius))
            {
                Threat.Add(p.Id, 1f);
                State = BrainState.Engage;
            }
        }

        // Skittish: flee from the first player that comes close.
        if (Def.Behavior == "skittish" && State is BrainState.Idle or BrainState.Wander)
        {
            // Only players within 0.6 of SenseRadius scare it, and it flees from the first one in
            // list order.
            var near = players.Where(p => p.Alive && Vector2.Distance(p.Position, self) <= Def.SenseRadius * 0.6f).ToList();
            if (near.Count > 0)
            {
                State = BrainState.Flee;
                _fleeFrom = near[0].Id;
                _fleeUntil = now + 4.0;
            }
        }

        // A rat heard is a rat aware. Joining is the same moment, softer: it hasn't seen anything,
        // so it takes a beat to find out what it joined.
        if (State == BrainState.Engage && !_wasEngaged)
        {
            JustEngaged = !_joined;
            if (_joined)
                _reactUntil = now + ReactJoined.Item1 + _random.NextDouble() * (ReactJoined.Item2 - ReactJoined.Item1);

            if (Def.CallForHelp is { } call && !_called)
            {
                _called = JustCalled = true;
                // The call keeps the creature busy for its duration.
                _busyUntil = Math.Max(_busyUntil, now + call.Seconds);
            }
        }

        // Updated after the edge checks, so each entry into Engage is seen exactly once.
        _wasEngaged = State == BrainState.Engage;
        if (!_wasEngaged)
            _joined = false;

        switch (State)
        {
            // Fleeing ends when time runs out or the pursuer is gone or dead, and the creature
            // stops and idles.
            case BrainState.Flee when now > _fleeUntil || Alive(_fleeFrom) is not { } fleeFrom:
                State = BrainState.Idle;
                return new BrainCommand(Vector2.Zero, 0f, null, null);
            case BrainState.Flee:
                var away = Alive(_fleeFrom) is { } pursuer ? self - pursuer.Position : Vector2.Zero;
                // If the creature stands on the pursuer, it picks +X instead of normalising a
                // near-zero vector.
                var fleeDir = away.LengthSquared() > 0.01f ? Vector2.Normalize(away) : Vector2.UnitX;
                return new BrainCommand(fleeDir, Def.RunSpeed, null, null);

            case BrainState.Engage:
                // With no living ranked target, it gives up and stands still. It heads home from
                // the next call.
                if (Threat.Target(now, id => Alive(id) is not null) is not { } targetId || Alive(targetId) is not { } target)
                {
                    GiveUp();
                    return new BrainCommand(Vector2.Zero, 0f, null, null);
                }

                var distance = Vector2.Distance(self, target.Position);
                // Tracking runs even during the reaction delay, so the velocity estimate is warm
                // when the creature acts.
                Track(target, now);

                if (now < _reactUntil)
                    return new BrainCommand(Vector2.Zero, 0f, null, target.Id);

                Pack?.Report(this, target.Id, self, now);

                // Coming off a finished blow releases the pack's strike slot.
                if (_struck && now >= _busyUntil && _follow is null)
                {
                    Pack?.EndStrike(this, now);
                    _struck = false;
                }

                // Below its courage the rat backs off for a while.
                var tactics = Def.Tactics;
                // For example, Courage 0.3 with health 0.25 starts a back-off, unless one happened
                // within the last 12 s or the creature is mid-blow.
                if (tactics is not null && tactics.Courage > 0 && health < tactics.Courage && now >= _braveAgain && now >= _busyUntil)
                {
                    _backOffUntil = now + BackOff;
                    _braveAgain = now + BraveAgain;
                    Pack?.EndStrike(this, now);
                }

                if (now < _backOffUntil)
                    return Around(self, target, Def.Tactics!.CircleDistance * WaitRing, Def.RunSpeed, now);

                // Orbit intermittently.
                if (Def.Tactics is { CircleEvery: > 0 } tact && now >= _busyUntil)
                {
                    // With CircleEvery 6 and CircleFor 2, the creature fights from 0 to 6, circles
                    // from 6 to 8, and past 8 restarts at a random phase below 0.6.
                    _circleClock += dt;
                    if (_circleClock > tact.CircleEvery + tact.CircleFor)
                        _circleClock = _random.NextDouble() * tact.CircleEvery / 10;
                    else if (_circleClock > tact.CircleEvery)
                    {
                        Pack?.EndStrike(this, now);
                        return Around(self, target, tact.CircleDistance, Def.RunSpeed, now);
                    }
                }

                if (Def.Attacks is { Count: > 0 } attacks)
                    return Choose(attacks, self, target, distance, now);

                if (now < _busyUntil)
                    return new BrainCommand(Vector2.Zero, 0f, null, target.Id);

                // It closes to within 90% of AttackRange before biting.
                if (distance > Def.AttackRange * 0.9f)
                    return Go(Aim(self, target) - self, Def.RunSpeed);

                if (now >= _nextAttack)
                {
                    _nextAttack = now + Def.AttackSeconds;
                    // For example, an AttackSeconds of 1.2 repeats every 1.2 s but stays busy only
                    // 0.7 s.
                    _busyUntil = now + Math.Min(Def.AttackSeconds, BiteSeconds);
                    _windupUntil = _busyUntil;
                    return new BrainCommand(Vector2.Zero, 0f, target.Id, target.Id);
                }

                // Between its own blows: circulate instead of holding one spot.
                if (Def.Tactics is { Circulate: > 0 } orbit)
                    return Around(self, target, orbit.Circulate, Def.WalkSpeed, now);

                return new BrainCommand(Vector2.Zero, 0f, null, target.Id);
        }

        return Wander(self, now);
    }

    /// <summary>
    /// The checks run in order. The follow-up comes first so it fires even though Strike set busy
    /// time up to its due time.
    /// </summary>
    private BrainCommand Choose(List<CreatureAttackDef> attacks, Vector2 self, Seen target, float distance, double now)
    {
        if (_follow is { } follow && now >= _followAt)
        {
            _follow = null;
            // The follow-up tolerates 10% beyond its range. Farther off, it is dropped.
            if (distance <= follow.Range * 1.1f)
            {
                // Resetting busy time lets Strike set the follow-up's own timings.
                _busyUntil = now;
                return Strike(follow, target, now);
            }
        }

        if (now < _busyUntil)
            return new BrainCommand(Vector2.Zero, 0f, null, target.Id);

        // Step-back time begins after the busy time of a blow ends.
        if (now < _stepBackUntil)
        {
            var back = self - target.Position;
            back = back.LengthSquared() > 0.0001f ? Vector2.Normalize(back) : Vector2.UnitX;
            return new BrainCommand(back, Def.WalkSpeed * StepBackPace, null, target.Id);
        }

        // When pack turns apply and no slot is granted, the creature waits its turn in Hold.
        if (Pack is { } pack && Def.Tactics is { Strikers: > 0 } turns && !pack.TryStrike(this, target.Id, turns.Strikers, now, turns.StrikeGap, BackTurned(self, target)))
            return Hold(self, target, now);

        // Too close to keep its standoff: back away.
        var tactics = Def.Tactics;
        // For example, with Keep 6 it backs away when the target is inside 3.3.
        if (tactics is { Keep: > 0 } && distance < tactics.Keep * TooClose)
        {
            var away = self - target.Position;
            away = away.LengthSquared() > 0.0001f ? Vector2.Normalize(away) : Vector2.UnitX;
            return new BrainCommand(away, Def.WalkSpeed, null, target.Id);
        }

        var clear = ClearShot?.Invoke(self, target.Position) ?? true;
        // Records when a blocked spell began, and clears it as soon as the shot is clear.
        _blockedSince = clear ? double.NaN : double.IsNaN(_blockedSince) ? now : _blockedSince;
        // A blow is usable within 90% of its range, beyond its MinRange, off cooldown, and, if it
        // is a projectile, only with a clear shot.
        var usable = attacks.Where(a => distance <= a.Range * 0.9f && distance >= a.MinRange && now >= _ready.GetValueOrDefault(a.Id) && (clear || a.Projectile is null)).ToList();

        // Without a standoff the rat plans one ready blow and closes to its range.
        if (Def.Tactics is { Keep: <= 0 })
        {
            // Ready blows here ignore maximum range, so the creature commits to one and walks into
            // its range.
            var readyBlows = attacks.Where(a => now >= _ready.GetValueOrDefault(a.Id) && distance >= a.MinRange && (clear || a.Projectile is null)).ToList();
            if (_planned is null || !readyBlows.Contains(_planned))
                _planned = readyBlows.Count > 0 ? Draw(readyBlows) : null;
            if (_planned is { } held)
            {
                if (distance > held.Range * 0.9f)
                    return Go(Aim(self, target) - self, Def.RunSpeed);
                // Only the planned blow may be struck.
                usable = [held];
            }
        }

        if (usable.Count > 0)
        {
            // One hesitation is drawn per opportunity, and cleared once the blow goes.
            if (double.IsNaN(_goAt))
                _goAt = now + (Def.Tactics is null ? 0 : _random.NextDouble() * Hesitation);
            if (now < _goAt)
                return new BrainCommand(Vector2.Zero, 0f, null, target.Id);

            _goAt = double.NaN;
            var blow = usable.Count > 1 ? Draw(usable) : usable[0];
            _planned = null;
            return Strike(blow, target, now);
        }

        var reach = attacks.Max(a => a.Range);
        // With a standoff and a blocked shot, it sidesteps for up to 1.5 s, then walks straight at
        // the target.
        if (Def.Tactics is { Keep: > 0 } holding && !clear)
            return now - _blockedSince < BlockedFor ? Sidestep(self, target, holding.Keep, now) : Go(target.Position - self, Def.WalkSpeed);

        if (Def.Tactics is { Keep: > 0, Cover: true } wall && distance <= reach * 0.9f && Cover(self, target, wall.Keep, reach, now) is { } spot)
        {
            var way = spot - self;
            // Within 0.5 of the spot it stands. Beyond 4 it runs. Otherwise it walks there while
            // facing the target.
            return way.Length() < CoverReached ? new BrainCommand(Vector2.Zero, 0f, null, target.Id) : way.Length() > CoverRun ? Go(way, Def.RunSpeed) : new BrainCommand(Vector2.Normalize(way), Def.WalkSpeed, null, target.Id);
        }

        if (Def.Tactics is { Keep: > 0 } sidestep && distance <= reach * 0.9f)
            return Sidestep(self, target, sidestep.Keep, now);

        // It circles only when every blow it is far enough away for is still cooling down.
        if (Def.Tactics is { Circulate: > 0 } loop && attacks.Where(a => distance >= a.MinRange).All(a => now < _ready.GetValueOrDefault(a.Id)))
            return Around(self, target, loop.Circulate, Def.WalkSpeed, now);

        // Every blow gone: close to within the shortest blow's range and wait there.
        var closeIn = attacks.Min(a => a.Range) * 0.8f;
        // For example, blows with ranges 2 and 5 bring it to 1.6 and hold it there.
        return distance > closeIn ? Go(Aim(self, target) - self, Def.RunSpeed) : new BrainCommand(Vector2.Zero, 0f, null, target.Id);
    }

    /// <summary>
    /// A zero or negative weight counts as 1.
    /// </summary>
    private static float Weight(CreatureAttackDef attack) => attack.Weight > 0 ? attack.Weight : 1f;

    private BrainCommand Strike(CreatureAttackDef attack, Seen target, double now)
    {
        // Cooldown jitters between 0.85 and 1.15 of Seconds: 2 s becomes 1.7 to 2.3 s.
        _ready[attack.Id] = now + attack.Seconds * (0.85f + 0.3f * _random.NextSingle());
        // Busy time is the shorter of Seconds and HitAt + 0.6. With Seconds 2 and HitAt 0.4, that
        // is 1.0 s.
        _busyUntil = now + Math.Min(attack.Seconds, attack.HitAt + 0.6f);
        // Until the hit moment, SeeSwing will not raise a guard.
        _windupUntil = now + attack.HitAt;

        // A blow with no pack is one it runs on, as always.
        _struck = Pack is not null;

        // Only a follow-up id found among Def.Attacks can queue, and then with probability
        // FollowChance.
        if (attack.Follow is { } id && Def.Attacks?.FirstOrDefault(a => a.Id == id) is { } follows && _random.NextSingle() < attack.FollowChance)
        {
            _follow = follows;
            _followAt = now + attack.HitAt + FollowAfter;
            _busyUntil = _followAt;
        }

        // After it lands rather than before it starts, so winding up stays put.
        if (Def.Tactics is { StepBack: > 0 } back)
            _stepBackUntil = _busyUntil + back.StepBack;

        return new BrainCommand(Vector2.Zero, 0f, target.Id, target.Id, attack.Id);
    }

    /// <summary>
    /// Whether the rat is at the target's back, more than 110 degrees off the way the target faces.
    /// </summary>
    private static bool BackTurned(Vector2 self, Seen target)
    {
        if (target.Facing.LengthSquared() < 0.0001f)
            return false;
        var towardMe = self - target.Position;
        if (towardMe.LengthSquared() < 0.0001f)
            return false;
        // cos 110° is about -0.342, so a dot product below that means the creature is more than
        // 110° off the target's facing.
        return Vector2.Dot(Vector2.Normalize(target.Facing), Vector2.Normalize(towardMe)) < MathF.Cos(110f * MathF.PI / 180f);
    }

    /// <summary>Weighted draw from the given blows.</summary>
    private CreatureAttackDef Draw(List<CreatureAttackDef> blows)
    {
        // With weights 1 and 3 and a pick of 2.5, the first blow leaves 1.5 and the second takes
        // it to -1.5, so the second is drawn.
        var pick = _random.NextSingle() * blows.Sum(Weight);
        foreach (var blow in blows)
            if ((pick -= Weight(blow)) <= 0)
                return blow;
        // Catches float rounding that leaves pick slightly above zero.
        return blows[^1];
    }

    /// <summary>
    /// Wait for a strike turn: stay in front of the target, take the flank opposite the striker, or
    /// circle the target.
    /// </summary>
    private BrainCommand Hold(Vector2 self, Seen target, double now)
    {
        var ring = Def.Tactics!.CircleDistance * WaitRing;

        // A rat knocked past its engagement range reclaims it before it keeps ground.
        if (Vector2.Distance(self, target.Position) > ring + CatchUp)
            return Go(Aim(self, target) - self, Def.RunSpeed);

        if (Def.Tactics.Front)
            return InFront(self, target, ring, now);

        // A flanker goes to the side opposite the striker.
        if (Pack is { } p && p.RoleOf(this, target.Id, Def.Tactics.Strikers, now) == PackRole.Flanker && p.StrikerPosition(target.Id, now) is { } strikerAt && Vector2.Distance(strikerAt, target.Position) > 0.3f)
        {
            // Coming around the side rather than through the target when the spot is far across.
            var through = target.Position + Vector2.Normalize(target.Position - strikerAt) * ring;
            var way = through - self;
            if (way.Length() > FlankReach)
            {
                var wayIn = self - target.Position;
                // A dot product under 0.3 means the spot is more than about 73° around the target,
                // so the creature aims at a waypoint 60° around toward that side instead.
                if (wayIn.LengthSquared() > 0.0001f && Vector2.Dot(Vector2.Normalize(wayIn), Vector2.Normalize(through - target.Position)) < 0.3f)
                {
                    var side = Cross(wayIn, through - target.Position) >= 0 ? 1f : -1f;
                    way = target.Position + Turn(Vector2.Normalize(wayIn), 60 * side) * ring - self;
                }

                return Go(way, Def.RunSpeed);
            }

            // At the flank spot it stands and faces the target.
            return new BrainCommand(Vector2.Zero, 0f, null, target.Id);
        }

        return Around(self, target, ring, Def.WalkSpeed, now);
    }

    private BrainCommand InFront(Vector2 self, Seen target, float ring, double now)
    {
        var towardMe = self - target.Position;
        // Standing exactly on the target, it uses the reverse of its last heading.
        if (towardMe.LengthSquared() < 0.0001f)
            towardMe = -_heading;

        var face = target.Facing.LengthSquared() > 0.0001f ? Vector2.Normalize(target.Facing) : Vector2.Normalize(towardMe);

        if (now >= _driftUntil)
        {
            // The drift is a uniform value between -18° and 18°.
            _drift = (_random.NextSingle() * 2f - 1f) * FrontDrift;
            // The drift is held for 1.4 to 2.6 s, or 2.5 times longer when the creature waits on
            // guard.
            _driftUntil = now + 2.0 * (0.7 + 0.6 * _random.NextDouble()) * (Def.Tactics is { GuardWaiting: true } ? SideFor : 1.0);
        }

        // Signed angle of the creature around the target, measured from the target's facing.
        var signed = MathF.Atan2(Cross(face, towardMe), Vector2.Dot(face, towardMe)) * 180f / MathF.PI;
        var angle = Math.Clamp(signed + _drift, -FrontArc, FrontArc);
        // For example, signed 100 with drift 10 clamps to 70, so it turns -30° back toward the
        // front. Each step turns at most 60°.
        var turn = Math.Clamp(angle - signed, -60f, 60f);
        var way = target.Position + Turn(Vector2.Normalize(towardMe), turn) * ring;
        var to = way - self;

        if (to.Length() < 0.4f)
        {
            // Reaching the spot raises a held guard for creatures set to guard while waiting,
            // unless BreakGuard has just lowered it.
            if (Def.Tactics is { GuardWaiting: true } && Def.Guard is not null && now >= _guardDownUntil)
                _holdingGuardUntil = now + 0.25;
            return new BrainCommand(Vector2.Zero, 0f, null, target.Id);
        }

        return new BrainCommand(Vector2.Normalize(to), to.Length() > CatchUp ? Def.RunSpeed : Def.WalkSpeed, null, target.Id);
    }

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    private static float AngleFrom(Vector2 from, Vector2 to) => MathF.Atan2(Cross(from, to), Vector2.Dot(from, to)) * 180f / MathF.PI;

    private BrainCommand Go(Vector2 way, float speed)
    {
        // A near-zero way stops the creature without a facing target, and keeps the old heading.
        if (way.LengthSquared() < 0.0001f)
            return new BrainCommand(Vector2.Zero, 0f, null, null);

        _heading = Vector2.Normalize(way);
        return new BrainCommand(_heading, speed, null, null);
    }

    /// <summary>
    /// What the rat knows about where the target is going, taken from its observed displacement.
    /// </summary>
    private void Track(Seen target, double now)
    {
        if (target.Id != _trackedId)
            _targetVelocity = Vector2.Zero;
        else if (now - _trackedTime > 0.001)
            _targetVelocity = Vector2.Lerp(_targetVelocity, (target.Position - _trackedAt) / (float)(now - _trackedTime), 0.5f);
        (_trackedId, _trackedAt, _trackedTime) = (target.Id, target.Position, now);
    }

    /// <summary>
    /// Aim where the target will be rather than where it is, at the fraction of that future the rat was
    /// bred with; leading collapses when the rat is nearly on it.
    /// </summary>
    private Vector2 Aim(Vector2 self, Seen target)
    {
        var ahead = _targetVelocity * _lead;
        // With a speed of 4 and a lead of 0.5, it aims 2 ahead, unless the creature is within 0.5
        // of the target.
        return Vector2.Distance(self, target.Position) > ahead.Length() / 4 ? target.Position + ahead : target.Position;
    }

    /// <summary>
    /// Take a point abreast of the target and move there, re-picked on an interval.
    /// </summary>
    private BrainCommand Around(Vector2 self, Seen target, float distance, float speed, double now)
    {
        // Base it on where the player points, not where it is.
        if (Def.Tactics is { Front: true } && target.Facing.LengthSquared() > 0.0001f)
        {
            var face = Vector2.Normalize(target.Facing);
            var towardMe = self - target.Position;
            // More than 85° off the target's facing, the Front tactic moves the creature back in
            // front through InFront.
            if (towardMe.LengthSquared() > 0.0001f && MathF.Abs(AngleFrom(face, towardMe)) > 85f)
                return InFront(self, target, distance, now);
        }

        if (now - _aroundPicked > AroundInterval)
        {
            _aroundPicked = now;
            var outward = self - target.Position;
            outward = outward.LengthSquared() > 0.0001f ? Vector2.Normalize(outward) : -_heading;
            var sign = _random.NextSingle() < 0.5f ? 1f : -1f;
            // Inside half the distance, it swings 90° around to get out. Otherwise it swings 40°.
            var turn = (Vector2.Distance(self, target.Position) < distance / 2 ? 90f : 40f) * sign;
            _aroundPoint = target.Position + Turn(outward, turn) * distance;

            // The other side when this one is behind the way it is already moving.
            if (Vector2.Dot(_heading, _aroundPoint - self) < 0f)
                _aroundPoint = target.Position + Turn(outward, -turn) * distance;
        }

        // Keep the point within the arc in front of the player.
        if (Def.Tactics is { Front: true } && target.Facing.LengthSquared() > 0.0001f)
        {
            var face = Vector2.Normalize(target.Facing);
            var offDegrees = AngleFrom(face, _aroundPoint - target.Position);
            var clamped = Math.Clamp(offDegrees, -FrontArc, FrontArc);
            // A point outside the front arc is moved onto its edge.
            if (clamped != offDegrees)
                _aroundPoint = target.Position + Turn(face, clamped) * distance;
        }

        var to = _aroundPoint - self;
        if (to.Length() < 0.4f)
        {
            // Reaching the point at running speed forces a new pick at once.
            if (speed >= Def.RunSpeed)
                _aroundPicked = double.NegativeInfinity;
            return new BrainCommand(Vector2.Zero, 0f, null, target.Id);
        }

        return Go(to, speed);
    }

    /// <summary>
    /// Arc beside the target, closing toward `distance` from outside it and backing off inside it,
    /// the radial share clamped to half the step.
    /// </summary>
    private BrainCommand Sidestep(Vector2 self, Seen target, float distance, double now)
    {
        // Direction is held for 1.5 to 3.5 s.
        if (now >= _sideUntil)
        {
            (_side, _sideUntil) = (_random.NextSingle() < 0.5f ? -1f : 1f, now + SideFor * (0.6 + 0.8 * _random.NextDouble()));
        }

        var away = self - target.Position;
        var currentDistance = away.Length();
        away = currentDistance > 0.001f ? away / currentDistance : Vector2.UnitX;

        // With distance 6, a current distance of 3 adds the most outward share, 0.5, and a current
        // distance of 9 adds -0.5, pulling inward.
        var tangent = new Vector2(-away.Y, away.X) * _side + away * Math.Clamp((distance - currentDistance) / distance, -0.5f, 0.5f);
        return new BrainCommand(Vector2.Normalize(tangent), Def.WalkSpeed, null, target.Id);
    }

    /// <summary>
    /// A spot beside a nearby obstacle, on the rat's side of it, within range of the target and with a
    /// clear shot at it.
    /// </summary>
    private Vector2? Cover(Vector2 self, Seen target, float keep, float range, double now)
    {
        if (Obstacles is null || ClearShot is null)
            return null;

        // Re-chosen on a slow clock and when the target moves, so the rat holds one stone rather than
        // the nearest each tick.
        if (now - _coverPicked < CoverEvery && Vector2.Distance(_coverTargetAt, target.Position) < 2f)
            return _coverSpot;

        _coverPicked = now;
        _coverTargetAt = target.Position;
        _coverSpot = null;

        var score = float.MaxValue;
        foreach (var stone in Obstacles(self, CoverSearch))
        {
            // Behind from the target's side, since that is where the threat stands.
            var behind = stone.At - target.Position;
            // An obstacle centred on the target has no behind side.
            if (behind.LengthSquared() < 0.0001f)
                continue;
            behind = Vector2.Normalize(behind);

            // Sixteen candidate points every 22.5°, 0.7 beyond the obstacle's edge.
            for (var step = 0; step < 16; step++)
            {
                var point = stone.At + Turn(Vector2.UnitX, step * (360f / 16)) * (stone.Radius + CoverGap);
                var reach = Vector2.Distance(point, target.Position);
                // For example, Keep 6 and range 10 accept points between 3.8 and 8.5 from the
                // target.
                if (reach < keep * TooClose + 0.5f || reach > range * 0.85f)
                    continue;

                // Points on the target's side of the obstacle, beyond 0.3 of its radius, are
                // skipped.
                if (Vector2.Dot(point - stone.At, behind) < -0.3f * stone.Radius)
                    continue;

                if (!ClearShot(point, target.Position))
                    continue;

                // The gap between the obstacle and the line of fire. A smaller gap means the line
                // hugs the obstacle. Adding a weighted walk distance gives the lowest-cost spot.
                var skim = Segment(stone.At, point, target.Position) - stone.Radius;
                var cost = skim + CooldownJitter * Vector2.Distance(self, point);
                if (cost < score)
                    (score, _coverSpot) = (cost, point);
            }
        }

        return _coverSpot;
    }

    /// <summary>How close a point comes to the segment between two others.</summary>
    private static float Segment(Vector2 p, Vector2 a, Vector2 b)
    {
        var ab = b - a;
        // For p (1,1), a (0,0) and b (2,0), t is 0.5, so the distance is 1.
        var t = ab.LengthSquared() < 0.000001f ? 0f : Math.Clamp(Vector2.Dot(p - a, ab) / ab.LengthSquared(), 0f, 1f);
        return Vector2.Distance(p, a + ab * t);
    }

    private static Vector2 Turn(Vector2 v, float degrees)
    {
        var radians = degrees * MathF.PI / 180f;
        var (cos, sin) = (MathF.Cos(radians), MathF.Sin(radians));
        // A positive angle rotates counterclockwise in the usual X-right, Y-up frame.
        return new Vector2(v.X * cos - v.Y * sin, v.X * sin + v.Y * cos);
    }

    private void GiveUp()
    {
        Threat.Clear();
        // Resetting contact makes the next engagement start its contact clock fresh.
        _lastContact = double.NaN;
        State = BrainState.Return;
    }

    private BrainCommand Wander(Vector2 self, double now)
    {
        // A patrol has no dice: walk the points in order.
        if (Patrol is { Count: > 0 } route)
        {
            State = BrainState.Wander;
            // The modulo keeps the index valid if the route list shrank.
            if (Vector2.Distance(self, route[_patrolIndex % route.Count]) < PatrolReached)
            {
                // A single-point patrol stands on its point.
                if (route.Count == 1)
                    return new BrainCommand(Vector2.Zero, 0f, null, null);
                _patrolIndex = (_patrolIndex + 1) % route.Count;
            }

            return Go(route[_patrolIndex % route.Count] - self, Def.WalkSpeed);
        }

        if (now >= _nextDecision)
        {
            // A new decision comes every 3 to 8 s: a point within 6 units of Home, with a 40%
            // chance of idling instead.
            _nextDecision = now + 3 + _random.NextDouble() * 5;
            var angle = _random.NextSingle() * MathF.PI * 2;
            _wanderTarget = Home + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * _random.NextSingle() * 6f;
            State = _random.NextSingle() < 0.4f ? BrainState.Idle : BrainState.Wander;
        }

        if (State == BrainState.Idle || Vector2.Distance(self, _wanderTarget) < 0.6f)
            return new BrainCommand(Vector2.Zero, 0f, null, null);

        return new BrainCommand(Vector2.Normalize(_wanderTarget - self), Def.WalkSpeed, null, null);
    }
}
