using System.Linq;
using Godot;
using Valhalla.Camera;
using Valhalla.Core.Characters;
using Valhalla.Core.Combat;
using Valhalla.Core.Gameplay;
using Valhalla.Net;

namespace Valhalla.Characters;

/// <summary>
/// The player's viking. A local body reads its own input; the host runs the rules for every other body
/// from the input it receives, and a client draws everyone else from the snapshots the host sends.
/// </summary>
public partial class Player : CharacterBody3D
{
    [Export] public float WalkSpeed { get; set; } = 4.0f;
    [Export] public float SprintSpeed { get; set; } = 7.0f;
    [Export] public float JumpVelocity { get; set; } = 8.0f;
    [Export] public float Gravity { get; set; } = 20.0f;
    [Export] public float Acceleration { get; set; } = 14.0f;
    [Export] public float TurnSharpness { get; set; } = 16.0f;

    private bool _dead;

    /// <summary>The heading the automated run is easing round to.</summary>
    private float? _runYaw;

    /// <summary>What this body will do this tick; locals write their own, remotes get it from the wire.</summary>
    public PlayerInput RemoteInput { get; set; } = PlayerInput.None;
    public long PeerId { get; set; }
    public bool IsLocal { get; set; }
    public IsoCameraRig? CameraRig { get; set; }
    public Session? Session { get; set; }

    /// <summary>Tipped over: the model is laid down and no input is read.</summary>
    public bool Dead
    {
        get => _dead;
        set
        {
            // Setting the same value does nothing, so the laid-down pose is not reapplied.
            if (_dead == value) return;
            _dead = value;
            if (_model != null)
                _model.RotationDegrees = new Vector3(value ? -80 : 0, _model.RotationDegrees.Y, 0);
        }
    }

    /// <summary>Run to a point on the ground by itself, as a click would. Automated testing.</summary>
    public bool AutoMove { get; set; }

    /// <summary>Pace in a small circle, so a hardware run proves the body has legs rather than that it idles.</summary>
    public bool AutoWalk { get; set; }

    /// <summary>Pace one way forever (<see cref="WalkDirection"/>), so a viewer can watch passing lands
    /// without the path curving out of frame.</summary>
    public bool WalkStraight { get; set; }

    /// <summary>Run by himself, along <see cref="RunRoute"/> when there is one.</summary>
    public bool AutoRun { get; set; }

    /// <summary>Turn the far way around every so many seconds, so the camera crosses under the viking.</summary>
    public static float TestTurnEvery { get; set; }

    /// <summary>Jump once every so often while running, so a viewer can see he clears what is underfoot.</summary>
    public bool AutoJump { get; set; }

    /// <summary>Waypoints the automated run follows.</summary>
    public Godot.Vector2[]? RunRoute { get; set; }

    /// <summary>Dodge sideways once every so often, so a viewer can judge the roll.</summary>
    public static bool TestAutoDodge { get; set; }
    /// <summary>
    /// Read from the static at construction, so changing TestAutoDodge later does not affect
    /// existing bodies.
    /// </summary>
    public bool AutoDodge { get; set; } = TestAutoDodge;
    public bool AutoSprint { get; set; }

    /// <summary>The way a straight automated walk heads.</summary>
    public Vector2 WalkDirection { get; set; } = new(0, 1);

    /// <summary>Degrees the camera keeps turning beyond him, to pull away from the body ahead of it.</summary>
    public float RunCameraTurn { get; set; }
    /// <summary>
    /// Engine milliseconds before the first scripted roll; the first scripted jump is at 2500.
    /// </summary>
    private ulong _nextDodge = 6000;
    private float _autoDodgeSide = 1;
    private ulong _nextJump = 2500;

    /// <summary>The way he is facing.</summary>
    public float Yaw => _model.Rotation.Y;
    public VikingModel? Viking => _viking;
    private const float ArriveDistance = 0.25f;
    private float _arriveDistance = ArriveDistance;

    /// <summary>Walk to a point and stop within a distance of it, for a scripted test or a guided move.</summary>
    public void MoveTo(Godot.Vector3 point, float stopDistance)
    {
        _destination = point;
        _arriveDistance = stopDistance;
    }

    public override void _Ready()
    {
        _model = GetNode<Node3D>("Model");
        // Slopes up to 52° count as floor.
        FloorMaxAngle = Mathf.DegToRad(52);
        // Snapping as far as a step is tall keeps him on the ground walking down 0.35 m steps.
        FloorSnapLength = StepHeight;
    }

    /// <summary>Build a fresh viking model with this look, carrying what he holds and wears.</summary>
    public void SetAppearance(Appearance appearance)
    {
        // The new model starts bare, so what he holds and wears is applied to it again.
        _viking?.QueueFree();
        _viking = new VikingModel();
        _model.AddChild(_viking);
        _viking.Apply(appearance);
        _viking.SetHeld(_held);
        _viking.SetWorn(_worn);
        _viking.StowShield(HoldsTwoHanded);
    }

    public bool ClickConsumed { get; set; }
    /// <summary>Tells which items are shields.</summary>
    public System.Func<string, bool> IsShield { get; set; } = _ => false;
    public System.Func<string, bool> IsTwoHanded { get; set; } = _ => false;

    /// <summary>Resolves a clip to the swing it plays, with its real length and reach.</summary>
    public System.Func<string, WeaponSwing?> SwingOfClip { get; set; } = _ => null;

    /// <summary>False while a modal owns the click — tolling a bell must not start a fight.</summary>
    public System.Func<bool> CanBlock { get; set; } = () => true;

    private Node3D? _model;
    private VikingModel? _viking;
    private string[] _worn = [];
    private Vector3? _destination;
    private bool _jumpLatched;
    private Vector3 _targetPosition, _targetVelocity;
    private float _targetYaw;
    private bool _hasSnapshot;
    private bool _rooted;

    /// <summary>Speed factor while guarding.</summary>
    public const float GuardModifier = 0.9f;
    private const ulong GuardDownMs = 900;
    private ulong _guardDownUntil;
    private ulong _swingUntil;
    private bool _guardSwinging;

    private string? _held;
    public Godot.Basis ModelBasis => _model.GlobalBasis;

    /// <summary>The way the model faces, flat on the ground.</summary>
    public Vector3 Facing
    {
        get
        {
            Vector3 f = _model.GlobalBasis.Z; f.Y = 0;
            return f.Normalized();
        }
    }

    /// <summary>Where an arrow leaves the bow.</summary>
    public Vector3 BowPoint() => _viking?.BowPoint() ?? GlobalPosition + Facing * 0.4f + Vector3.Up * 1.45f;

    /// <summary>Where the guarded blade stands.</summary>
    public Vector3 BladePoint() => _viking?.BladePoint() ?? GlobalPosition + _model.GlobalBasis.Z * 0.8f + Vector3.Up * 0.9f;

    /// <summary>True while a two-handed weapon is in both hands, so guarding falls back to the body.</summary>
    public bool HoldsTwoHanded => _held != null && IsTwoHanded(_held);

    /// <summary>Rises when a new swing is called, so a watcher can wait for a blow that is actually coming.</summary>
    public int SwingSerial { get; private set; }

    /// <summary>
    /// Rooted lasts only as long as the blow does: the feet are free again the moment the steel has fallen.
    /// </summary>
    private bool Rooted => _rooted && Swinging;

    /// <summary>True while a committed blow is spending him — it interrupts what he is doing.</summary>
    public bool HeavySwinging => Rooted;

    /// <summary>Seconds of the current blow still to run, so a test judges it rather than guessing.</summary>
    public double SwingLeft => Swinging ? (_swingUntil - Time.GetTicksMsec()) / 1000.0 : 0;

    /// <summary>Drop the guard for a beat: a lesser blow knocks it aside.</summary>
    public void BreakGuard(ulong ms = GuardDownMs)
    {
        _guardDownUntil = Time.GetTicksMsec() + ms;
        if (Blocking) ShowBlocking(false);
    }

    /// <summary>True while a bow is drawn, so a crouch has something to mean.</summary>
    public bool AimingBow { get; private set; }

    /// <summary>True while guarding, aiming or drawing the bow.</summary>
    public bool Steady => Blocking || AimingBow || DrawingBow;

    /// <summary>Hold the bow out, or put it back at his side; the string covers its own standing time.</summary>
    public void ShowAiming(bool aiming)
    {
        AimingBow = aiming;
        _viking?.AimBow(aiming);
    }

    /// <summary>True while the shield is raised, so the view can show the arms rising into the cover.</summary>
    public bool Blocking { get; private set; }

    /// <summary>When the guard rose — a swing landing while it did is parried.</summary>
    public ulong RaisedAtMs { get; private set; }

    public void ShowBlocking(bool blocking)
    {
        // Only the rising edge stamps the time, so holding the guard keeps its first moment.
        if (blocking && !Blocking) RaisedAtMs = Time.GetTicksMsec();
        Blocking = blocking;
        UpdateGuard();
    }

    public bool Swinging => Time.GetTicksMsec() < _swingUntil;

    private void UpdateGuard()
    {
        _guardSwinging = Swinging;
        // No buckler: nothing to throw up, so the swing simply runs and the body never faces it.
        var shield = _worn.Any(IsShield) && !HoldsTwoHanded;
        // Guard pose: full while blocking, 0.45 mid-swing, none without a usable shield.
        _viking?.SetGuard(!shield ? 0 : Blocking ? 1 : _guardSwinging ? 0.45f : 0);
    }

    public void SetWorn(System.Collections.Generic.IEnumerable<string> items)
    {
        _worn = items.ToArray();
        _viking?.SetWorn(_worn);
        _viking?.StowShield(HoldsTwoHanded);
    }

    public void SetHeld(string item)
    {
        _held = item;
        _viking?.SetHeld(item);
        _viking?.StowShield(HoldsTwoHanded);
        // Two hands on one weapon cannot hold a shield up.
        if (HoldsTwoHanded && Blocking) ShowBlocking(false);
        UpdateGuard();
    }

    /// <summary>True while the bow is at full draw.</summary>
    public bool DrawingBow => Time.GetTicksMsec() <= _drawingUntil;

    /// <summary>True while he is swimming and moving.</summary>
    public bool Stroking { get; private set; }

    public const string PickClip = "maul_slam";

    public const float PickSpeed = 1.6f;
    public const float ChopTurn = 0.76f;
    private ulong _faceLockedUntil;
    private ulong _drawingUntil;
    private float? _actionYaw;
    private ulong _lungeUntil;
    private Vector3 _lungeDirection;

    /// <summary>Share of the roll's distance covered over its length.</summary>
    private static readonly float[] DodgeCurve =
    {
        0f, 0.037f, 0.098f, 0.173f, 0.251f, 0.338f, 0.428f, 0.508f, 0.581f, 0.654f,
        0.732f, 0.804f, 0.861f, 0.908f, 0.948f, 0.980f, 1f,
    };

    private static float DodgeAt(float u)
    {
        // The 17 samples split the roll into 16 even steps; u is scaled onto them and the two
        // neighbours are blended. For example, u = 0.53125 gives 8.5, halfway between 0.581 and
        // 0.654, so about 0.618 of the distance.
        u = Mathf.Clamp(u, 0, 1) * (DodgeCurve.Length - 1);
        // Capped at the second-to-last sample so u = 1 reads samples 15 and 16 with weight 1 and
        // returns 1, never one past the end.
        int i = Mathf.Min((int)u, DodgeCurve.Length - 2);
        return Mathf.Lerp(DodgeCurve[i], DodgeCurve[i + 1], u - i);
    }

    public const float StaminaMax = 100;
    public const float StaminaRegen = 26;
    public const float StaminaDelay = 0.8f;
    public const float SwingCost = 12;
    public const float DodgeCost = 20;
    public const float SprintCostPerSecond = 11;
    public const float SwimCostPerSecond = 5.5f;
    public const float DodgeSeconds = 0.88f;
    public const float DodgeDistance = 3.6f;
    public const float DodgeImmune = 0.41f;
    public const float SwimSpeed = 2.0f;
    private ulong _dodgeQueuedUntil;
    private Vector2 _queuedMove;

    public float Stamina { get; private set; } = StaminaMax;

    /// <summary>True once it hits zero: no dodging, no sprinting, until a good part is back.</summary>
    private bool _winded;

    /// <summary>Tests, leaders showing a move: nothing is ever spent.</summary>
    public bool Tireless { get; set; }

    public void RefillStamina()
    {
        Stamina = StaminaMax;
        _winded = false;
    }

    public void SpendStamina(float cost)
    {
        if (Tireless) return;
        // Never goes below zero; reaching zero leaves him winded.
        Stamina = Mathf.Max(0, Stamina - cost);
        _staminaSpentAt = Time.GetTicksMsec() / 1000.0;
        if (Stamina <= 0) _winded = true;
    }

    /// <summary>A swing needs a good part of its cost in hand, or there is nothing in it to speak of.</summary>
    public bool HasStamina(float cost) => Stamina >= cost * 0.5f && !_winded;

    private ulong _dodgeUntil, _immuneUntil;
    private Vector3 _dodgeDirection;
    private bool _dodgeLatched;

    /// <summary>True while the roll lasts.</summary>
    public bool Dodging => Time.GetTicksMsec() < _dodgeUntil;

    /// <summary>Untouchable while tucked: the iframes that make the roll a real dodge.</summary>
    public bool Invulnerable => Time.GetTicksMsec() < _immuneUntil;

    private void StartDodge(PlayerInput input)
    {
        var along = new Vector3(input.Move.X, 0, input.Move.Y);
        // A stick under 0.2 of full travel counts as no direction, and he rolls backward from
        // where he faces.
        if (along.LengthSquared() < 0.04f)
            along = -new Vector3(Mathf.Sin(_model.Rotation.Y), 0, Mathf.Cos(_model.Rotation.Y));
        _dodgeDirection = along.Normalized();
        ulong now = Time.GetTicksMsec();
        // The roll lasts 880 ms; only its first 410 ms are untouchable.
        _dodgeUntil = now + (ulong)(DodgeSeconds * 1000);
        _immuneUntil = now + (ulong)(DodgeImmune * 1000);
        SpendStamina(DodgeCost);
        // A roll cancels any blow, face lock and lunge in progress, so the feet are free at once.
        _swingUntil = 0; _faceLockedUntil = 0; _lungeUntil = 0;
        _actionYaw = null;
        _rooted = false;
        if (Blocking) ShowBlocking(false);
        // The model is turned to face the roll, so a backward roll turns him round.
        _model.Rotation = new Vector3(0, Mathf.Atan2(_dodgeDirection.X, _dodgeDirection.Z), 0);
        _viking?.PlayRoll(DodgeSeconds);
        Valhalla.Effects.SoundBank.Play(this, "roll", GlobalPosition, -2, (float)GD.RandRange(0.92, 1.08));
        UpdateGuard();
        Dodged?.Invoke();
    }

    public event System.Action? Dodged;

    /// <summary>Put the tuck on him for a body that was never dodging here — the host's copy under a client's roll.</summary>
    public void ShowDodge()
    {
        _viking?.PlayRoll(DodgeSeconds);
        Valhalla.Effects.SoundBank.Play(this, "roll", GlobalPosition, -2, 1);
    }

    private void TickStamina(PlayerInput input, float dt, bool sprinting)
    {
        double now = Time.GetTicksMsec() / 1000.0;
        Stroking = Swimming && input.Move.LengthSquared() > 0.04f;
        bool spent = Stroking;
        if (spent) _swimRests.Stroke();
        else if (!Swimming) _swimRests.Ashore();
        // Sprinting takes precedence over swimming; with Tireless nothing drains.
        float drain = Tireless ? 0 : sprinting ? SprintCostPerSecond : spent ? SwimCostPerSecond : 0;
        if (drain > 0)
        {
            Stamina = Mathf.Max(0, Stamina - drain * dt);
            _staminaSpentAt = now;
            if (Stamina <= 0) _winded = true;
        }
        else if (now - _staminaSpentAt > StaminaDelay && !Dodging)
        {
            Stamina = Swimming
                ? Stamina + _swimRests.Rest(Stamina, StaminaMax, StaminaRegen * dt)
                : Mathf.Min(StaminaMax, Stamina + StaminaRegen * dt);
        }
        // Winded lasts until more than a quarter of the bar (25) is back.
        if (_winded && Stamina > 25) _winded = false;
    }

    private readonly SwimRests _swimRests = new();
    /// <summary>
    /// Far in the past, so stamina regains from the first tick.
    /// </summary>
    private double _staminaSpentAt = -10;

    public void PlayAction(string action, Vector3 toward)
    {
        float speed = 1;
        if (action == "hoe")
        {
            action = "chop";
            speed = 2.2f;
        }
        bool pick = action == "pick";
        if (pick)
        {
            action = PickClip;
            speed = PickSpeed;
        }
        // He turns toward the point only when it lies more than 0.1 m away on the ground.
        var d = toward - GlobalPosition;
        if (new Vector2(d.X, d.Z).LengthSquared() > 0.01f)
            _actionYaw = Mathf.Atan2(d.X, d.Z) - (action == "chop" ? ChopTurn : 0);
        var swung = SwingOfClip(action);
        // Counted as a blow even without swing data, so SwingSerial rises and the guard drops for
        // picks, chops and sword strikes too.
        var madeSwing = pick || action == "chop" || action == "strike" || action.StartsWith("sword_")
            || swung != null;
        // Cleared after madeSwing is decided: a pick still counts as a blow but never roots him or
        // spends swing stamina.
        if (pick) swung = null;
        _rooted = swung != null;
        if (madeSwing) SwingSerial++;
        if (swung != null)
        {
            SpendStamina(swung.Stamina);
            // The swish comes a beat before the blow lands, and only if the swing is still running.
            GetTree().CreateTimer(Mathf.Max(0.05f, swung.Lands - 0.25f), false, false, false).Timeout += () =>
            {
                // The body may be freed, or the blow cancelled by a roll, before the timer fires.
                if (!GodotObject.IsInstanceValid(this) || !Swinging) return;
                Valhalla.Effects.SoundBank.Play(this, "swish", GlobalPosition + Vector3.Up * 1.3f, 0, 0.72f * (float)GD.RandRange(0.95, 1.05));
            };
        }
        else if (action == "strike" || action.StartsWith("sword_"))
        {
            Vector3 f = new(d.X, 0, d.Z);
            _lungeDirection = f.LengthSquared() > 0.01f ? f.Normalized() : new Vector3(Mathf.Sin(_model.Rotation.Y), 0, Mathf.Cos(_model.Rotation.Y));
            // Lunge only at a target out of easy reach.
            _lungeUntil = f.Length() > 1.6f ? Time.GetTicksMsec() + 180 : 0;
            SpendStamina(SwingCost);
            // Each swing swishes at its own pitch; the third is heard later.
            float pitch = action switch { "sword_b" => 0.92f, "sword_c" => 0.8f, _ => 1.04f };
            GetTree().CreateTimer(action == "sword_c" ? 0.45 : 0.12, false, false, false).Timeout += () =>
            {
                if (!GodotObject.IsInstanceValid(this)) return;
                Valhalla.Effects.SoundBank.Play(this, "swish", GlobalPosition + Vector3.Up * 1.3f, -3, pitch * (float)GD.RandRange(0.95, 1.05));
            };
        }
        bool displaying = action is "bow_shoot" or "bow_aimed";
        // bow_aimed holds the draw for 530 ms and bow_shoot for 896 ms, each with a 30 ms margin;
        // DrawingBow is inclusive at the end.
        if (displaying) _drawingUntil = Time.GetTicksMsec()
            + (ulong)(1000f * (action == "bow_aimed" ? 0.5f : BowString.Loosed)) + 30;
        // Lock order: a pick gets 900 ms, a sped-up clip (a hoe's chop at 2.2) 450 ms, a bow
        // display 950 ms only under AutoMove and otherwise none, a known swing its own length, any
        // other blow 1100 ms, anything else 700 ms.
        _faceLockedUntil = Time.GetTicksMsec() + (ulong)(pick ? 900
            : speed > 1 ? 450 : displaying ? (AutoMove ? 950UL : 0UL) : swung != null ? (ulong)(swung.Length * 1000) : madeSwing ? 1100UL : 700UL);
        if (madeSwing)
        {
            // A blow lasts exactly as long as the face lock, so Swinging, Rooted and SwingLeft all
            // end at the same moment.
            _swingUntil = _faceLockedUntil;
            if (Blocking) ShowBlocking(false);
        }
        _viking?.PlayAction(action, speed);
        UpdateGuard();
    }

    /// <summary>
    /// Where this body is <em>drawn</em>, on a screen that refreshes faster than physics ticks: between
    /// where it stood a tick earlier and where it stands now, so the model is never ahead of the body.
    /// A jump of more than two metres is drawn where it lands.
    /// </summary>
    public Vector3 VisualPosition =>
        !_tickStarted || _tickFrom.DistanceSquaredTo(GlobalPosition) > 4
            ? GlobalPosition
            : _tickFrom.Lerp(GlobalPosition, (float)Engine.GetPhysicsInterpolationFraction());

    /// <summary>
    /// Carry the model over the step the body has not taken yet, in the rotation it is drawn under, so
    /// a moving stride stands still instead of stepping with every physics tick.
    /// </summary>
    private void DrawBetweenTicks()
    {
        if (_model == null) return;
        // The offset lives in the body's own frame, but model.Position sits under the spin — so rotate it
        // back into the body's frame and the model still presents VisualPosition exactly.
        _model.Position = GlobalBasis.Inverse() * (VisualPosition - GlobalPosition);
    }

    public override void _Process(double delta)
    {
        DrawBetweenTicks();
        // Latch presses here so the next physics tick sees them.
        if (IsLocal && Input.IsActionJustPressed("jump"))
            if (Input.IsActionPressed("secondary") && _worn.Any(IsShield) && !HoldsTwoHanded) _dodgeLatched = true;
            else _jumpLatched = true;
        if (IsLocal && Input.IsActionJustPressed("dodge")) _dodgeLatched = true;
        if (IsLocal && AutoDodge && Time.GetTicksMsec() > _nextDodge)
        {
            _dodgeLatched = true;
            // Scripted rolls come every 2 s, alternating sides; the first comes after 6 s of
            // engine time.
            _nextDodge = Time.GetTicksMsec() + 2000;
            _autoDodgeSide = -_autoDodgeSide;
        }

        if (IsLocal && AutoJump && Time.GetTicksMsec() > _nextJump)
        {
            _jumpLatched = true;
            _nextJump = Time.GetTicksMsec() + 1600;
        }
    }

    private Vector3 _tickFrom;
    private bool _tickStarted;

    public override void _PhysicsProcess(double delta)
    {
        // The start of the tick is recorded for VisualPosition, and the draw offset cleared,
        // before this tick moves him.
        _tickFrom = GlobalPosition;
        _tickStarted = true;
        if (_model != null) _model.Position = Vector3.Zero;
        float dt = (float)delta;
        // Without a session this body runs the rules itself, as a host would.
        bool host = Session?.IsHost ?? true;
        if (IsLocal)
        {
            PlayerInput input = Dead ? PlayerInput.None : ReadLocalInput();
            // A client has a Session, since host defaults to true only without one. It sends its
            // input and still simulates locally, and ApplySnapshot corrects the result.
            if (!host) Session!.SendInput(input);
            Simulate(input, dt);
            return;
        }

        // The host runs the rules for every remote body from the input it received; a one-off press
        // is spent once it has been used.
        if (host)
        {
            Simulate(Dead ? PlayerInput.None : RemoteInput, dt);
            // One-off presses are cleared, so a tick without fresh input does not jump or roll
            // again.
            RemoteInput = RemoteInput with { Jump = false, Dodge = false };
            return;
        }
        // A client draws other bodies from what the host sends.
        FollowSnapshot(dt);
    }

    /// <summary>How long a roll pressed while he cannot roll yet waits for its chance.</summary>
    private const ulong DodgeQueueMs = 300;

    /// <summary>
    /// One tick of the body under an input: the roll, the lunge or the walk, gravity and the jump or
    /// floating while swimming, the slide with its step up, then where he faces and looks, the guard and
    /// the rig.
    /// </summary>
    private void Simulate(PlayerInput input, float dt)
    {
        ulong now = Time.GetTicksMsec();
        var move = input.Move.LimitLength();
        bool moving = move.LengthSquared() > 0.04f;
        bool onFloor = IsOnFloor();
        bool supported = onFloor || Supported();
        _sinceSupport = supported ? 0 : _sinceSupport + dt;
        float? floatAt = Float(supported, moving, dt);

        // A roll pressed mid-blow, mid-roll or in the air is held a moment and taken when he is free.
        if (input.Dodge && HasStamina(DodgeCost))
        {
            _dodgeQueuedUntil = now + DodgeQueueMs;
            _queuedMove = move;
        }
        if (now < _dodgeQueuedUntil && !Rooted && !Dodging && !Swimming && _sinceSupport < CoyoteTime && HasStamina(DodgeCost))
        {
            _dodgeQueuedUntil = 0;
            StartDodge(input with { Move = _queuedMove });
        }

        // No sprint while winded, afloat, on guard or planted in a blow.
        bool sprinting = input.Sprint && moving && !_winded && Stamina > 0 && !Swimming && !Steady && !Rooted;
        TickStamina(input, dt, sprinting);

        var velocity = Velocity;
        var along = new Vector3(move.X, 0, move.Y);
        Vector3 flat;
        if (Dodging)
        {
            // This tick's share of the roll's distance along its curve, as a speed; u is where the
            // roll stands at the end of the tick.
            float u = 1 - ((_dodgeUntil - now) / 1000f - dt) / DodgeSeconds;
            flat = _dodgeDirection * (DodgeAt(u) - DodgeAt(u - dt / DodgeSeconds)) * DodgeDistance / dt;
        }
        else if (now < _lungeUntil) flat = _lungeDirection * SprintSpeed;
        else
        {
            float speed = Rooted ? 0 : Swimming ? SwimSpeed : Steady ? GuardSpeed(along) : sprinting ? SprintSpeed : WalkSpeed;
            flat = new Vector3(velocity.X, 0, velocity.Z).Lerp(along * speed, 1 - Mathf.Exp(-Acceleration * dt));
        }
        velocity.X = flat.X;
        velocity.Z = flat.Z;

        // Afloat he is eased to the float line instead of falling.
        if (floatAt is float line) velocity.Y = (line - GlobalPosition.Y) * (1 - Mathf.Exp(-Acceleration * dt)) / dt;
        else if (!onFloor) velocity.Y -= Gravity * dt;
        // A jump still counts a moment after the ground has gone from under him.
        if (input.Jump && floatAt == null && !Rooted && !Dodging && _sinceSupport < CoyoteTime)
        {
            velocity.Y = JumpVelocity;
            _sinceSupport = CoyoteTime;
        }

        Velocity = velocity;
        var step = flat * dt;
        MoveAndSlide();
        StepUp(step);
        FreeIfTrapped(dt);

        // An action turns him to its target while its face lock lasts; a roll keeps him facing the roll.
        if (now >= _faceLockedUntil) _actionYaw = null;
        float yaw = _model.Rotation.Y;
        float? want = null;
        if (!Dead && !Dodging)
        {
            if (now < _faceLockedUntil) want = _actionYaw;
            else if (input.HasFace && (Steady || !moving))
            {
                // Standing, the head looks first and the body turns only once the look is past what
                // the neck allows, then all the way round. On guard he faces it outright.
                float off = Mathf.Abs(Mathf.AngleDifference(yaw, input.FaceYaw));
                _turningToLook = off > TurnedToLook && (_turningToLook || off > FreeLook);
                if (Steady || _turningToLook) want = input.FaceYaw;
            }
            else
            {
                _turningToLook = false;
                if (moving) want = Mathf.Atan2(move.X, move.Y);
            }
        }
        if (want is float w)
            _model.Rotation = new Vector3(0, Mathf.LerpAngle(yaw, w, 1 - Mathf.Exp(-TurnSharpness * dt)), 0);
        HeadYaw = !Dodging && input.HasFace
            && Mathf.Abs(Mathf.AngleDifference(_model.Rotation.Y, input.FaceYaw)) <= FreeLook ? input.FaceYaw : float.NaN;

        // The guard is up while asked for, unless rolling, afloat, mid-blow, aiming, two-handed or
        // knocked aside.
        ShowBlocking(input.Block && !Dodging && !Swimming && !Swinging && !AimingBow && !HoldsTwoHanded
            && now >= _guardDownUntil);

        if (_viking != null)
        {
            _viking.Guarding = Blocking || AimingBow;
            if (AimingBow) _viking.AimBow(true);
            // Walking down over bumps and steps is not a fall.
            _viking.OnFloor = IsOnFloor() || Velocity.Y <= 0 && NearGround();
        }
        _viking?.SetMotion(Velocity);
        _viking?.LookToward(Dead ? null : HeadDirection(HeadYaw));
    }

    private const float CoyoteTime = 0.15f;

    /// <summary>A remote body's pose off the wire, from this client's own clock.</summary>
    /// <param name="headYaw">Where the head is turned, or NaN when it follows the body.</param>
    public void ApplySnapshot(Vector3 position, Vector3 velocity, float yaw, float headYaw = float.NaN)
    {
        // A local body's head is not driven from the wire.
        if (!IsLocal) HeadYaw = headYaw;
        if (IsLocal)
        {
            // The simulation runs here; the wire only keeps it honest. A normal correction is applied a
            // little at a time, so the viking does not step when it lands.
            float drift = position.DistanceTo(GlobalPosition);
            // Beyond 4 m he is snapped; between 0.15 m and 4 m he eases 20% toward the host per
            // snapshot; smaller drift is left alone.
            if (drift > 4.0f) GlobalPosition = position;
            else if (drift > CoyoteTime) GlobalPosition = GlobalPosition.Lerp(position, 0.2f);
            return;
        }
        _targetPosition = position;
        _targetVelocity = velocity;
        _targetYaw = yaw;
        // The first snapshot places a remote body outright, so it does not glide in from its spawn
        // point.
        if (!_hasSnapshot) GlobalPosition = position;
        _hasSnapshot = true;
    }

    private void FollowSnapshot(float dt)
    {
        if (!_hasSnapshot) return;
        // Aim a little ahead of the received spot, along the received velocity.
        Vector3 target = _targetPosition + _targetVelocity * 0.05f;
        // Frame-rate independent easing: at 60 Hz this moves about 22% of the way each tick.
        float weight = 1 - Mathf.Exp(-15f * dt);
        GlobalPosition = GlobalPosition.Lerp(target, weight);
        _model.Rotation = new Vector3(0, Mathf.LerpAngle(_model.Rotation.Y, _targetYaw, 1 - Mathf.Exp(-TurnSharpness * dt)), 0);
        // A remote body only has what was sent, so swimming and standing are decided from this client's
        // own view of the water and the received velocity.
        if (_viking != null)
        {
            _viking.Guarding = Blocking || AimingBow;
            if (AimingBow) _viking.AimBow(true);
            // Counted on the floor after 0.12 s of vertical speed under 0.5.
            _settled = Mathf.Abs(_targetVelocity.Y) < 0.5f ? _settled + dt : 0;
            _viking.OnFloor = _settled > 0.12f;
            float neck = _viking.NeckHeight;
            // Hysteresis: swimming starts above 0.86 of neck height and ends below 0.66, so he
            // does not flicker at one depth.
            Swimming = !Dead && Immersion() is float under && under > (Swimming ? SwimUntil : SwimFrom) * neck;
            _viking.Swimming = Swimming;
        }
        _viking?.SetMotion(_targetVelocity);
        _viking?.LookToward(Dead ? null : HeadDirection(HeadYaw));
    }

    public const float FreeLook = 1.5707964f;
    private const float TurnedToLook = 0.06981317f;
    private bool _turningToLook;

    /// <summary>Where the head is turned, or NaN when it follows the body.</summary>
    public float HeadYaw { get; private set; } = float.NaN;

    /// <summary>True while swimming rather than standing or wading.</summary>
    public bool Swimming { get; private set; }

    /// <summary>How deep the water stands above this body's feet, or null when there is none.</summary>
    private float? Immersion()
    {
        if (Session?.Main?.Terrain?.WaterAt(GlobalPosition) is not { } water) return null;
        return water.Surface - GlobalPosition.Y;
    }

    // Depths, as shares of neck height, at which swimming starts and ends.
    private const float SwimFrom = 0.86f, SwimUntil = 0.66f;

    // Where the float line sits, as a share of neck height, treading and swimming.
    private const float FloatStill = 0.92f, FloatSwimming = 0.69f;
    /// <summary>
    /// Replaced by the treading line whenever he is not swimming.
    /// </summary>
    private float _floatLine = 1.4f;

    /// <summary>
    /// The height the body should float at while swimming, or null when it is not swimming. The float
    /// line eases between treading and swimming, read off the model when it has one.
    /// </summary>
    private float? Float(bool supported, bool moving, float dt)
    {
        float neck = _viking?.NeckHeight ?? 1.5f;
        float treading = _viking?.TreadLine ?? FloatStill * neck;
        float swimming = _viking?.SwimLine ?? FloatSwimming * neck;
        float? depth = Dead ? null : Immersion();
        if (depth is not float under)
        {
            Swimming = false;
        }
        else if (!Swimming)
        {
            // Deep enough, and either moving or with nothing underfoot.
            Swimming = under > SwimFrom * neck && (moving || !supported);
        }
        else if (under < Mathf.Min(SwimUntil * neck, swimming - 0.05f)
            || (supported && !moving && under < treading))
        {
            // Shallow enough to wade, or standing still on the bottom.
            Swimming = false;
        }
        if (_viking != null) _viking.Swimming = Swimming;
        if (!Swimming)
        {
            _floatLine = treading;
            return null;
        }
        // The float line eases at rate 4 per second, so starting and stopping a stroke does not
        // bob him.
        _floatLine = Mathf.Lerp(_floatLine, moving ? swimming : treading, 1 - Mathf.Exp(-4 * dt));
        // The body floats with the surface this far above it: surface 10 with a float line of 1.0
        // gives a target of 9.
        return GlobalPosition.Y + depth.Value - _floatLine;
    }

    private float _settled = 1;

    private bool Supported()
    {
        var hit = new KinematicCollision3D();
        // A hit counts as support if it is not facing down, or if it came after almost no travel
        // (under 4 cm).
        return TestMove(GlobalTransform, Vector3.Down * 0.08f, hit, safeMargin: 0.001f)
            && (hit.GetNormal().Y > 0.05f || hit.GetTravel().Length() < 0.04f);
    }

    /// <summary>Ground within half a metre below, while not falling fast.</summary>
    private bool NearGround() =>
        Velocity.Y > -5 &&
        TestMove(GlobalTransform, Vector3.Down * 0.5f);

    private float _sinceSupport, _trapped, _sinceCheck;
    private CapsuleShape3D? _slim;

    private const float StepHeight = 0.35f;

    private void FreeIfTrapped(float dt)
    {
        // Checked every 0.25 s. Three stuck checks in a row (0.75 s) trigger a rescue, and any
        // free check resets the count.
        _sinceCheck += dt;
        if (_sinceCheck < 0.25f) return;
        bool stuck = Embedded() || Boxed();
        _trapped = stuck ? _trapped + _sinceCheck : 0;
        _sinceCheck = 0;
        if (_trapped < 0.75f) return;
        _trapped = 0;
        // With no free spot he stays put; the count is already reset, so the next attempt is 0.75
        // s later.
        if (FreeSpot(GlobalPosition) is not Vector3 spot) return;
        GD.Print($"Player: stuck at {GlobalPosition}, set free at {spot}");
        GlobalPosition = spot;
        Velocity = Vector3.Zero;
    }

    /// <summary>
    /// Inside a wall outright. A slimmer shape is tested, so resting on the ground or against a wall is
    /// never mistaken for being inside one; other characters do not count.
    /// </summary>
    private bool Embedded()
    {
        var collider = GetNode<CollisionShape3D>("CollisionShape3D");
        if (collider.Shape is not CapsuleShape3D capsule) return false;
        // Built once on first use, 6 cm thinner and 20 cm shorter than the capsule at that time.
        _slim ??= new CapsuleShape3D { Radius = capsule.Radius - 0.06f, Height = capsule.Height - 0.2f };
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = _slim,
            CollisionMask = CollisionMask,
            Exclude = new Godot.Collections.Array<Rid> { GetRid() },
            Transform = new Transform3D(Basis.Identity, GlobalPosition + collider.Position + Vector3.Up * 0.05f),
        };
        // At most four overlaps are read, and other characters are skipped.
        foreach (var hit in GetWorld3D().DirectSpaceState.IntersectShape(query, 4))
            if (hit["collider"].AsGodotObject() is not CharacterBody3D) return true;
        return false;
    }

    /// <summary>
    /// Walled in on every side: no step of 0.4 m is free, neither on the ground, nor a step higher,
    /// nor overhead when there is room above him.
    /// </summary>
    private bool Boxed()
    {
        var up = GlobalTransform.Translated(Vector3.Up * StepHeight);
        // True when he can rise 1.2 m freely, so the overhead test only applies with room above.
        bool roomAbove = !TestMove(GlobalTransform, Vector3.Up * 1.2f, safeMargin: 0.001f);
        for (int i = 0; i < 8; i++)
        {
            float angle = i * Mathf.Tau / 8;
            var step = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * 0.4f;
            // A free step on the ground: not boxed.
            if (!TestMove(GlobalTransform, step, safeMargin: 0.001f))
                return false;

            // A free step once raised onto a ledge.
            if (!TestMove(GlobalTransform, Vector3.Up * StepHeight, safeMargin: 0.001f)
                && !TestMove(up, step, safeMargin: 0.001f))
                return false;

            // A free step overhead, when there is room above him.
            var overhead = GlobalTransform.Translated(Vector3.Up * 1.2f);
            if (roomAbove && !TestMove(overhead, step, safeMargin: 0.001f))
                return false;
        }
        return true;
    }

    private Vector3? FreeSpot(Vector3 near)
    {
        var space = GetWorld3D().DirectSpaceState;
        var collider = GetNode<CollisionShape3D>("CollisionShape3D");
        var query = new PhysicsShapeQueryParameters3D
        {
            Shape = collider.Shape,
            CollisionMask = CollisionMask,
            Exclude = new Godot.Collections.Array<Rid> { GetRid() },
        };
        // Rings widening out to 12 m, nearest first.
        for (float radius = 0.5f; radius <= 12f; radius += 0.5f)
        {
            // Spokes about 0.5 m apart on each ring, at least 8: 8 at 0.5 m, 150 at 12 m.
            int spokes = Mathf.Max(8, (int)(Mathf.Tau * radius / 0.5f));
            for (int i = 0; i < spokes; i++)
            {
                float angle = i * Mathf.Tau / spokes;
                // The ray starts 1.6 m up and runs 8 m down, so ground from 1.6 m above to 6.4 m
                // below is found.
                var above = near + new Vector3(Mathf.Sin(angle) * radius, 1.6f, Mathf.Cos(angle) * radius);
                // Only ground answers: a steep hit (wall, prop side) confirms nothing.
                var hit = space.IntersectRay(PhysicsRayQueryParameters3D.Create(
                    above, above + Vector3.Down * 8, CollisionMask,
                    new Godot.Collections.Array<Rid> { GetRid() }));
                // Slopes steeper than about 53° are rejected.
                if (hit.Count == 0 || ((Vector3)hit["normal"]).Y < 0.6f) continue;
                var spot = (Vector3)hit["position"] + Vector3.Up * 0.05f;
                query.Transform = new Transform3D(Basis.Identity, spot + collider.Position);
                // Nearest ring first, and the first spot where the full shape overlaps nothing
                // wins.
                if (space.IntersectShape(query, 1).Count == 0) return spot;
            }
        }
        return null;
    }

    /// <summary>Lift him onto a ledge no taller than <see cref="StepHeight"/> that the slide ran him into.</summary>
    private void StepUp(Vector3 move)
    {
        // Only while standing on a floor, pressing a wall and actually moving.
        if (!IsOnFloor() || !IsOnWall() || move.LengthSquared() < 1e-6f) return;
        // At least 8 cm along, so a slow walk into a step still finds the top of it.
        var along = move.Normalized() * Mathf.Max(move.Length(), 0.08f);
        // Only a steep face met head-on this frame counts.
        bool blocked = false;
        for (int i = 0; i < GetSlideCollisionCount(); i++)
        {
            var normal = GetSlideCollision(i).GetNormal();
            // A steep face (normal.Y under 0.3) met within about 60° of head-on.
            if (normal.Y < 0.3f && normal.Dot(along.Normalized()) < -0.5f) blocked = true;
        }
        // TestMove reports a collision, so this continues only when the way ahead at ground level
        // is blocked.
        if (!blocked || !TestMove(GlobalTransform, along, safeMargin: 0.001f)) return;
        var up = Vector3.Up * StepHeight;
        // He gives up if rising by StepHeight, or moving ahead at that height, would also collide.
        if (TestMove(GlobalTransform, up, safeMargin: 0.001f)
            || TestMove(GlobalTransform.Translated(up), along, safeMargin: 0.001f)) return;
        GlobalPosition += up + along;
        // Settle onto the ledge he stepped on.
        ApplyFloorSnap();
    }

    private static Vector3? HeadDirection(float yaw)
    {
        if (float.IsNaN(yaw)) return null;
        return new Vector3(Mathf.Sin(yaw), 0f, Mathf.Cos(yaw));
    }

    /// <summary>Speed while guarding, scaled by <see cref="GuardModifier"/>.</summary>
    private float GuardSpeed(Vector3 direction)
    {
        if (direction.LengthSquared() < 0.01f) return DodgeDistance;
        return 4f * GuardModifier;
    }

    /// <summary>Hold the guard whenever a parry window could be called.</summary>
    private bool WantsBlock() => AlwaysBlock || Time.GetTicksMsec() - ParryAtMs < 400
        || (Input.IsActionPressed("secondary") && CanBlock() && GetViewport().GuiGetHoveredControl() == null);

    public static bool AlwaysBlock { get; set; }
    public static bool AutoParry { get; set; }

    /// <summary>The moment of the last raised guard, which a parry is timed against.</summary>
    public static ulong ParryAtMs { get; set; }

    /// <summary>Radians off wherever he was facing when the look began — makes him look aside.</summary>
    public static float? LookOff { get; set; }
    private float? _lookFrom;

    private PlayerInput ReadLocalInput()
    {
        bool jump = _jumpLatched;
        _jumpLatched = false;
        bool dodge = _dodgeLatched;
        _dodgeLatched = false;
        bool sprint = Input.IsActionPressed("sprint");

        // Automated run: along the route when there is one, with the camera easing round behind him.
        if (AutoRun)
        {
            Vector2 aim = new(0, 1);
            if (RunRoute is { Length: > 1 } route)
            {
                var here = new Vector2(GlobalPosition.X, GlobalPosition.Z);
                int nearest = 0;
                // Nearest waypoint first, then the first waypoint at least 8 m past it, stopping
                // at the last.
                for (int i = 1; i < route.Length; i++)
                    if (route[i].DistanceSquaredTo(here) < route[nearest].DistanceSquaredTo(here)) nearest = i;
                // Aim at the first waypoint at least 8 m on from the nearest one.
                int ahead = nearest;
                while (ahead < route.Length - 1 && route[ahead].DistanceTo(route[nearest]) < 8f) ahead++;
                // Within 0.5 m of that waypoint he keeps the default heading.
                if (route[ahead].DistanceTo(here) > 0.5f) aim = (route[ahead] - here).Normalized();
            }
            float want = Mathf.Atan2(aim.X, aim.Y);
            // Eases the heading at rate 2 per second; the first frame takes it outright.
            _runYaw = _runYaw is { } from ? Mathf.LerpAngle(from, want, 1 - Mathf.Exp(-2 * (float)GetProcessDeltaTime())) : want;
            CameraRig?.SetYaw(Mathf.RadToDeg(_runYaw.Value) + RunCameraTurn);
            // After the first 2 s, every other TestTurnEvery-second period is reversed: with 5, he
            // runs 2–7 s forward and 7–12 s back.
            if (TestTurnEvery > 0 && (int)Mathf.Max(0, (Time.GetTicksMsec() / 1000f - 2) / TestTurnEvery) % 2 == 1)
            {
                aim = -aim;
                want = Mathf.Atan2(aim.X, aim.Y);
            }
            // He stands for the first 2 s of engine time; the camera already follows the
            // unreversed heading.
            return new PlayerInput(Time.GetTicksMsec() > 2000 ? aim : Vector2.Zero, AutoSprint, jump,
                want, true, AlwaysBlock, false);
        }

        if (AutoWalk && WalkStraight)
            return new PlayerInput(Time.GetTicksMsec() > 7000 ? WalkDirection : Vector2.Zero, false, false,
                AlwaysBlock ? 0 : Mathf.Atan2(WalkDirection.X, WalkDirection.Y), true, AlwaysBlock, false);

        if (AutoWalk)
        {
            // At 0.6 rad per second, one circle takes about 10.5 s.
            float a = Time.GetTicksMsec() / 1000f * 0.6f;
            var pace = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
            return new PlayerInput(pace, false, false,
                Mathf.Atan2(pace.X, pace.Y), true, AlwaysBlock, false);
        }
        Vector3? cursor = CameraRig?.CursorWorldPoint();

        // Key movement under control scheme 0 or in third person; otherwise he moves by clicking.
        if (Settings.Controls == ControlScheme.Wasd || (CameraRig?.ThirdPerson ?? false))
        {
            // The movement keys walk him relative to the camera's steering heading.
            if (!AutoMove)
            {
                _destination = null;
                // A negative deadzone uses the actions' own deadzones.
                var keys = Input.GetVector("move_left", "move_right", "move_forward", "move_back", -1);
                var along = new Basis(Vector3.Up, CameraRig?.SteerYaw ?? 0) * new Vector3(keys.X, 0, keys.Y);

                // In third person he faces the camera's way; otherwise he faces the cursor.
                Vector3 aim = (CameraRig?.ThirdPerson ?? false) ? CameraRig.Forward
                    : cursor.HasValue ? cursor.Value - GlobalPosition : Vector3.Zero;
                Vector2 want = new(aim.X, aim.Z);
                bool steering = want.LengthSquared() > 0.01f;
                // Scripted dodges alternate sideways.
                if (dodge && AutoDodge) along = new Vector3(_autoDodgeSide, 0, 0);
                float yaw = Mathf.Atan2(aim.X, aim.Z);
                if (LookOff is float off)
                {
                    // Captured on the first frame of the look and kept after it.
                    _lookFrom ??= _model.Rotation.Y;
                    yaw = _lookFrom.Value + off;
                    steering = true;
                }
                return new PlayerInput(new Vector2(along.X, along.Z), sprint, jump,
                    yaw, steering, WantsBlock(), dodge);
            }
        }

        bool overUi = GetViewport().GuiGetHoveredControl() != null;
        if (Input.IsActionPressed("move_to_cursor") && cursor.HasValue)
        {
            var p = cursor.Value;
            // A click taken by something else, or made over the UI, sets no destination; while
            // held, the destination follows the cursor.
            if (!ClickConsumed && !overUi)
            {
                _destination = p;
                _arriveDistance = ArriveDistance;
            }
        }

        var move = Vector2.Zero;
        if (_destination is Vector3 dest)
        {
            var to = dest - GlobalPosition;
            to.Y = 0;
            // Arrived, or let go against a wall with no headway: the walk is given up.
            bool willed = Input.IsActionPressed("move_to_cursor");
            // He stops when within the arrive distance, or when he has let go and is against a
            // wall with under 0.5 m/s of ground speed.
            if (to.Length() < _arriveDistance || (!willed && IsOnWall() && new Vector2(Velocity.X, Velocity.Z).Length() < 0.5f))
                _destination = null;
            else
                move = new Vector2(to.X, to.Z).Normalized();
        }
        // He steers only while moving, so standing still keeps his last facing.
        return new PlayerInput(move, sprint, jump, Mathf.Atan2(move.X, move.Y), move != Vector2.Zero, WantsBlock(), dodge);
    }

}
