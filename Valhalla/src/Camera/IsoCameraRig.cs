using Godot;
using Valhalla.Characters;

namespace Valhalla.Camera;

/// <summary>
/// Isometric camera rig: the classic RuneScape viewpoint – an orthographic lens pitched ~52° above the floor,
/// fixed at 45° yaw, following the player. The mouse wheel zooms (steps), holding the mouse wheel and dragging
/// rotates/tilts freely, and there are rotate-left / rotate-right bindings for keyboard users. Positioned
/// explicitly every frame (not parented) so it can be restored easily.
/// </summary>
public partial class IsoCameraRig : Node3D
{
    [Export] public Node3D Target { get; set; }

    [Export] public float PitchDegrees { get; set; } = 52f;
    [Export] public float Distance { get; set; } = 24f;
    [Export] public float MinDistance { get; set; } = 3.5f;
    [Export] public float MaxDistance { get; set; } = 50f;
    [Export] public float FieldOfView { get; set; } = 32f;            // orthographic lens size
    [Export] public float FollowSharpness { get; set; } = 8f;

    public float Yaw { get; private set; } = Mathf.DegToRad(45f);

    /// <summary>Which heading the player should walk relative to (third person). Free, so middle-drags in a
    /// steered-away camera don't yank it, but still settles into the actual view after the user stops.</summary>
    public float SteerYaw => _freeLook ? _steerYaw : Yaw;

    /// <summary>Set by Main while a menu or shop is open; the camera stops taking those clicks.</summary>
    public static bool UiWantsMouse { get; set; }
    /// <summary>Build mode needs both wheel directions (move/rotate the piece), so zoom steps back off.</summary>
    public static bool BuildActive { get; set; }
    /// <summary>The height-stats screen: the camera stands in front of the character and looks at it.</summary>
    public static bool Portrait { get; set; }
    /// <summary>The over-the-shoulder follow view, as chosen in the settings.</summary>
    public bool ThirdPerson => Settings.ThirdPerson;

    public static bool Aiming { get; set; }     // the talent panel zooms like the skills panel
    public static bool AimTest { get; set; }    // the debug tilt — the same squeeze, held with A
    private static bool AimHeld => Aiming || AimTest;

    /// <summary>The view follows the mouse, and no menu has let go of it.</summary>
    public bool MouseLook =>
        ThirdPerson && Input.MouseMode == Input.MouseModeEnum.Captured;

    public override void _Ready()
    {
        // The rig needs a child node named "Camera3D".
        _camera = GetNode<Godot.Camera3D>("Camera3D");
        _targetDistance = Distance;
    }

    // ---- Debug console ----

    public void SetDistance(float distance)
    {
        // The follow view has its own 1–8 range, the same as TpMin/TpMax. Both current and target
        // values are set, so the change shows at once without easing.
        _tpDistance = _tpTargetDistance = Mathf.Clamp(distance, TpMin, TpMax);
        Distance = _targetDistance = Mathf.Clamp(distance, MinDistance, MaxDistance);
    }

    /// <summary>Yaw, pitch and distance — what the console lets you steer by hand.</summary>
    public (float Yaw, float Pitch, float Distance) View => (
        Mathf.RadToDeg(Yaw),
        ThirdPerson ? _tpPitch : PitchDegrees,
        ThirdPerson ? _tpDistance : Distance);

    public void SetPitch(float degrees)
    {
        if (ThirdPerson)
            _tpPitch = _tpTargetPitch = Mathf.Clamp(degrees, TpMinPitch, TpMaxPitch);
        else
            PitchDegrees = _targetPitch = Mathf.Clamp(degrees, MinPitch, MaxPitch);
    }

    public void SetYaw(float degrees) => Yaw = _targetYaw = Mathf.DegToRad(degrees);

    /// <summary>Swing round to face straight at the character (⌫).</summary>
    public void ViewFront()
    {
        if (!ThirdPerson) return;
        // Only the first entry into free look records the walking heading. Further presses keep
        // the one already stored.
        if (!_freeLook) _steerYaw = Yaw;       // the steered frame must track the view being left
        _freeLook = true;                      // stay, so the free look will tilt with the wheel
        // Half a turn from the walking heading, so the camera faces the character's front.
        _targetYaw = _steerYaw + Mathf.Pi;
        _tpTargetPitch = 8f;                   // just over the horizon, a touch above their eye
    }

    /// <summary>Snap straight to the target, ignoring easing — used when the board reloads.</summary>
    public void SnapToTarget()
    {
        // Focus() reads Target, so it is only called when a target exists.
        if (Target != null) GlobalPosition = Focus();
        UpdateCamera();
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        // The follow view gets all input here, so the orbit bindings below never run in it.
        if (ThirdPerson) { ThirdPersonInput(@event); return; }

        // The build bench takes the middle button for itself, so the camera doesn't start a drag there.
        if (BuildActive && @event is InputEventMouseButton b && b.ButtonIndex == MouseButton.Middle)
            return;

        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Middle)
        {
            _dragging = mb.Pressed;
            // Only the angles reset. The zoom distance stays as it is.
            if (mb.Pressed && mb.DoubleClick)   // double middle-click: snap back to the default RuneScape view
            {
                _targetYaw = Mathf.DegToRad(45f);
                _targetPitch = 52f;
            }
        }

        if (@event is InputEventMouseMotion motion && _dragging)
        {
            // At the default sensitivity, 10 px of drag turns 3° and tilts 1.8°.
            _targetYaw -= Mathf.DegToRad(motion.Relative.X * DragSensitivity);
            _targetPitch = Mathf.Clamp(_targetPitch + motion.Relative.Y * DragSensitivity * 0.6f, MinPitch, MaxPitch);
        }

        if (@event is InputEventMouseButton zoom && zoom.Pressed && !BuildActive)
        {
            // One step in and then one out leaves 0.968 of the start distance. Example: 24 → 21.12
            // → 23.23.
            if (zoom.ButtonIndex == MouseButton.WheelUp) _targetDistance = Mathf.Max(MinDistance, _targetDistance * 0.88f);
            if (zoom.ButtonIndex == MouseButton.WheelDown) _targetDistance = Mathf.Min(MaxDistance, _targetDistance * 1.1f);
        }

        // Keyboard rotation (RuneScape-style bumped turns of 90°).
        if (Settings.CameraRotation)
        {
            if (@event.IsActionPressed("camera_rotate_left")) _targetYaw -= Mathf.Pi / 2f;
            if (@event.IsActionPressed("camera_rotate_right")) _targetYaw += Mathf.Pi / 2f;
        }

        // UpdateThirdPerson sets perspective every frame, so this toggle only lasts in the orbit
        // view.
        if (@event.IsActionPressed("camera_toggle_projection"))
            _camera.Projection = _camera.Projection == Godot.Camera3D.ProjectionType.Perspective
                ? Godot.Camera3D.ProjectionType.Orthogonal
                : Godot.Camera3D.ProjectionType.Perspective;
    }

    // ---- Third-person orbit (WoW-style) ----

    private bool _freeLook;        // middle button: looking around without turning the walk
    private float _steerYaw;       // what walking lines up against while free-looking
    private bool _dragging;

    // How tilted can the free look go? 0 is dead horizon-on; 60-ish looks over the top.
    private const float TpMinPitch = -85f;
    private const float TpMaxPitch = 80f;

    private bool _released;                                      // Esc let go of the mouse; a click takes it back
    private int _skipMotion;                                    // re-centring is a motion event too

    private const float EyeHeight = 1.8f;                        // anchor the camera to the eyes
    private const float ShoulderOffset = 0.3f;                   // 22–30 % of his width, so his head keeps off the crosshair
    private const float AboveEye = 0.3f;
    private const float TpFieldOfView = 65f;                     // wider than a cutscene shot, so it reads as a game camera
    private const float TpMin = 1f;
    private const float TpMax = 8f;
    private float _targetYaw = Mathf.DegToRad(45f);
    private float _targetPitch = 52f;
    [Export] public float DragSensitivity { get; set; } = 0.3f;
    [Export] public float MinPitch { get; set; } = 4f;
    [Export] public float MaxPitch { get; set; } = 80f;
    private float _targetDistance;
    private Godot.Camera3D _camera;
    private float _aim;                                          // 0 looking at the game, 1 at the board
    private Vector3 _aimLean = Vector3.Zero; // nudged sideways while reading talents
    private bool _wasAiming;
    private const float AimNarrowing = 0.55f;
    private float _tpPitch = 12f;                               // positive looks down; +80 is over the top
    private float _tpTargetPitch = 12f;
    private float _tpDistance = 4f;
    private float _tpTargetDistance = 4f;
    private float _tpPulledIn = 4f;

    private void ThirdPersonInput(InputEvent @event)
    {
        // In build mode the wheel and the middle button steer the piece, so the camera leaves them be.
        if (BuildActive && @event is InputEventMouseButton bb && bb.ButtonIndex is MouseButton.WheelUp or MouseButton.WheelDown or MouseButton.Middle)
            return;

        if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Middle)
        {
            // Remember the heading you were walking on before the tilt starts pulling it around.
            if (mb.Pressed && !_freeLook) _steerYaw = Yaw;
            if (mb.Pressed) _freeLook = true;   // the grip stays until you walk again
        }

        if (@event is InputEventMouseMotion motion && MouseLook)
        {
            // Uses up the motion events counted at the change of mouse mode.
            if (_skipMotion > 0) { _skipMotion--; return; }     // the warp back to centre isn't a real reading
            // 0.14° of yaw and 0.11° of pitch for each pixel of mouse movement.
            _targetYaw -= Mathf.DegToRad(motion.Relative.X * 0.14f);
            _tpTargetPitch = Mathf.Clamp(_tpTargetPitch + motion.Relative.Y * 0.11f, TpMinPitch, TpMaxPitch);
        }

        // This branch takes any pressed mouse button, so the left-click case below is handled here
        // too.
        if (@event is InputEventMouseButton wheel && wheel.Pressed)
        {
            if (wheel.ButtonIndex == MouseButton.WheelUp) _tpTargetDistance = Mathf.Max(TpMin, _tpTargetDistance * 0.9f);
            if (wheel.ButtonIndex == MouseButton.WheelDown) _tpTargetDistance = Mathf.Min(TpMax, _tpTargetDistance * 1.1f);
            // A left-click after Esc let the mouse go takes it straight back, and the click itself is
            // swallowed so it doesn't also act in the scene.
            if (wheel.ButtonIndex == MouseButton.Left && _released && !UiWantsMouse)
            {
                _released = false;
                // Stops the click from reaching other handlers.
                GetViewport().SetInputAsHandled();
            }
        }

        // Esc hands the mouse back. A clean exit has to leave the cursor free on its own.
        if (@event.IsActionPressed("ui_cancel") && !BuildActive) _released = true;
    }

    private float _shake, _shakeLeft, _shakeLength;

    /// <summary>A camera kick that dies away over <paramref name="seconds"/> — trap strike, land blow, burst.</summary>
    public void Shake(float amount, float seconds)
    {
        if (amount <= 0) return;
        // Compares kicks by strength times the time the current one still has left, so a weak kick
        // cannot override a strong one that is still running. Example: 0.5 with 0.2 s left scores
        // 0.1, so a new 0.3 kick scores 0.06 and is dropped. With nothing running the right side
        // is 0, so any positive kick starts.
        if (amount * Mathf.Max(0.01f, _shakeLeft) < _shake * _shakeLeft) return;  // a gentle one doesn't cancel a bad one
        _shake = amount;
        _shakeLeft = _shakeLength = seconds;
    }

    /// <summary>Shifts the lens by the remaining shake — sideways and up a touch out of phase, dying away.</summary>
    private void ApplyShake(float dt)
    {
        // A zero-length shake leaves _shakeLeft at 0 and ends here, so the division below never
        // sees a zero length.
        if (_shakeLeft <= 0) { _camera.HOffset = 0f; _camera.VOffset = 0f; return; }
        _shakeLeft = Mathf.Max(0f, _shakeLeft - dt);
        // The kick fades linearly with the time left. Example: 0.4 over 0.5 s is 0.2 after 0.25 s.
        float amount = _shake * (_shakeLeft / _shakeLength);
        float t = Time.GetTicksMsec() / 1000f;
        _camera.HOffset = Mathf.Sin(t * 61f) * amount + Mathf.Sin(t * 37f) * amount * 0.5f;
        _camera.VOffset = Mathf.Sin(t * 53f + 1.3f) * amount * 0.8f;
    }

    public override void _Process(double delta)
    {
        ApplyShake((float)delta);

        // Walking ends the free look and brings the view back round to the way you were walking.
        if (_freeLook && !Input.IsMouseButtonPressed(MouseButton.Middle))
        {
            var move = Input.GetVector("move_left", "move_right", "move_forward", "move_back");
            if (move.LengthSquared() > 0.01f)
            {
                _freeLook = false;
                // Keep the horizon where the player had it, measured from the way they were walking; only
                // the straight-ahead line is worth re-squaring, so a held tilt isn't thrown away.
                _targetYaw = _steerYaw + Mathf.Round((Yaw - _steerYaw) / (2f * Mathf.Pi)) * (2f * Mathf.Pi);
            }
        }

        // The toggle swaps the two views outright and saves the choice.
        if (Input.IsActionJustPressed("toggle_camera_mode"))
        {
            Settings.ThirdPerson = !Settings.ThirdPerson;
            Settings.Save();
            // The orbit view goes back to its orthographic lens.
            if (!Settings.ThirdPerson) _camera.Projection = Godot.Camera3D.ProjectionType.Orthogonal;
            // A mode change also clears the Esc release, so the follow view captures the mouse
            // again.
            _released = false;          // switching styles puts you back in the game rather than on the menu bar
        }

        // Only the follow view captures the mouse; Esc, an open menu or a window without focus frees it.
        // Build mode always takes it back.
        if (BuildActive) _released = false;
        // Losing window focus frees the mouse even in the follow view.
        var wanted = ThirdPerson && !_released && !UiWantsMouse && GetWindow().HasFocus()
            ? Input.MouseModeEnum.Captured : Input.MouseModeEnum.Visible;
        if (Input.MouseMode != wanted)
        {
            Input.MouseMode = wanted;
            // Three motion events are ignored after each change of mouse mode.
            _skipMotion = 3;            // Captured drags the cursor back to centre first; don't steer on that
        }

        // 1 - e^(-k·dt) eases by the same amount per second at any frame rate. Example: k = 8 at
        // 60 fps gives about 0.125 per frame.
        float t = 1f - Mathf.Exp(-(ThirdPerson ? 6f : FollowSharpness) * (float)delta);  // a human's eye doesn't snap
        if (Target != null) GlobalPosition = GlobalPosition.Lerp(Focus(), t);

        // The grip pulls the camera around faster than it normally glides, so a turn keeps up with you
        // rather than lagging; releasing it settles the remainder.
        float pull = _dragging ? 1f - Mathf.Exp(-25f * (float)delta) : t;
        Yaw = Mathf.LerpAngle(Yaw, _targetYaw, pull);
        PitchDegrees = Mathf.Lerp(PitchDegrees, _targetPitch, pull);
        Distance = Mathf.Lerp(Distance, _targetDistance, t);

        // The aim squeeze eases in and out.
        _aim = Mathf.Lerp(_aim, AimHeld ? 1f : 0f, 1f - Mathf.Exp(-10f * (float)delta));

        if (ThirdPerson)
        {
            {
                // Free look and a nearly settled turn snap straight to the target; otherwise the yaw eases.
                float err = Mathf.AngleDifference(Yaw, _targetYaw);
                Yaw = _freeLook || Mathf.Abs(err) < 0.01f ? _targetYaw
                    : Mathf.LerpAngle(Yaw, _targetYaw, 1f - Mathf.Exp(-8f * (float)delta));
            }
            // Pitch follows the mouse directly, with no easing.
            _tpPitch = _tpTargetPitch;
            _tpDistance = Mathf.Lerp(_tpDistance, _tpTargetDistance, t);   // zooming and the pull-in simply ease
            UpdateThirdPerson();
        }
        else UpdateCamera();
    }

    /// <summary>
    /// The mouse's position, or the centre of the screen when the camera owns it — which is the same
    /// thing as aiming down the middle. Ranged skills read this rather than the cursor.
    /// </summary>
    public Vector2 PointerPosition()
    {
        // Uses the real cursor unless the mouse is captured, or the follow view aims at the
        // centre.
        if (!MouseLook && (!ThirdPerson || !AimAtCentre))
            return GetViewport().GetMousePosition();
        return GetViewport().GetVisibleRect().Size / 2f;
    }

    /// <summary>The reticle is at the centre whenever the mouse is held, so an occupied tile is under it
    /// rather than under the cursor. Only in the follow view; the orbit camera keeps its old behaviour.</summary>
    public static bool AimAtCentre { get; set; }

    /// <summary>Which way is forward on the ground: the heading the player walks relative to.</summary>
    public Vector3 Forward => new Basis(Vector3.Up, SteerYaw) * Vector3.Forward;

    private void UpdateThirdPerson()
    {
        // The stats portrait: stand in front of the character at chest height and look straight at it.
        if (Portrait && Target != null)
        {
            // The camera sits 3.6 behind the facing axis and looks along it, so it faces the
            // chest.
            var facing = new Basis(Vector3.Up, Yaw);
            Vector3 chest = Target.GlobalPosition + Vector3.Up * 0.85f;
            _camera.GlobalPosition = chest + facing * Vector3.Back * 3.6f;
            _camera.GlobalBasis = facing;
            _camera.Projection = Godot.Camera3D.ProjectionType.Perspective;
            _camera.Fov = TpFieldOfView;
            _camera.Far = 400f;
            return;
        }

        // The pitch is negated so a positive _tpPitch tips the view down.
        var basis = new Basis(Vector3.Up, Yaw) * new Basis(Vector3.Right, -Mathf.DegToRad(_tpPitch));
        // Anchored to the eye; the rig already rides one unit above the feet.
        Vector3 eye = GlobalPosition + Vector3.Up * (EyeHeight - 1f);
        // Shoulder and height offsets are taken in the camera's own frame, then the camera is
        // pushed back along its view by the zoom distance.
        Vector3 outer = eye + basis * new Vector3(ShoulderOffset, AboveEye, 0f) + basis * Vector3.Back * _tpDistance;

        // Cast from the eye out to the wanted spot, ignoring the character's own body.
        var query = PhysicsRayQueryParameters3D.Create(eye, outer);
        // The player's own collider is excluded, so the camera never pulls in against the body it
        // follows.
        if (Target is CollisionObject3D body) query.Exclude = new Godot.Collections.Array<Rid> { body.GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        // Stops at 85 % of the way to the blocker so the lens stays in front of the surface.
        // Example: a wall 3 m out puts the camera 2.55 m from the eye.
        float desired = hit.Count > 0 ? eye.DistanceTo((Vector3)hit["position"]) * 0.85f : eye.DistanceTo(outer);

        // Snap in when something is in the way — a lag there is the camera going through your head — but
        // glide back out once it clears, or the view visibly steps a yard at a time.
        float dt = (float)GetProcessDeltaTime();
        // Moving in happens in one frame and moving out eases, matching the comment above.
        _tpPulledIn = desired < _tpPulledIn ? desired
            : Mathf.Lerp(_tpPulledIn, desired, 1f - Mathf.Exp(-4f * dt));

        // Never closer than 0.4 to the eye, even when the wall is nearer.
        Vector3 pos = eye + (outer - eye).Normalized() * Mathf.Max(_tpPulledIn, 0.4f);

        _camera.GlobalPosition = pos;
        _camera.GlobalBasis = basis;
        _camera.Projection = Godot.Camera3D.ProjectionType.Perspective;
        // At full aim 65° narrows to 35.75°.
        _camera.Fov = TpFieldOfView * Mathf.Lerp(1f, AimNarrowing, _aim);
        _camera.Far = 400f;
    }

    /// <summary>The ray under the cursor — where it leaves the camera and the way it points.</summary>
    public (Vector3 Origin, Vector3 Direction) CursorRay()
    {
        var pointer = PointerPosition();
        return (_camera.ProjectRayOrigin(pointer), _camera.ProjectRayNormal(pointer));
    }

    /// <summary>First thing under the cursor — terrain or an actor — so the crosshair takes a tile's height with it.</summary>
    public (Vector3 Position, Vector3 Normal)? CursorHit()
    {
        var (origin, direction) = CursorRay();
        // Picking reaches as far as the camera's far plane, which is 400.
        var query = PhysicsRayQueryParameters3D.Create(origin, origin + direction * _camera.Far);
        if (Target is CollisionObject3D skip) query.Exclude = new Godot.Collections.Array<Rid> { skip.GetRid() };

        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        return hit.Count == 0 ? null : ((Vector3)hit["position"], (Vector3)hit["normal"]);
    }

    /// <summary>Same cast as <see cref="CursorHit"/>, but also hands back the body that was struck — the dev
    /// spawner needs that: it points its grid at what the ray actually hit, not only at the ground.</summary>
    public (Vector3 Position, Vector3 Normal, GodotObject Body)? CursorHitBody()
    {
        var (origin, direction) = CursorRay();
        var query = PhysicsRayQueryParameters3D.Create(origin, origin + direction * _camera.Far);
        if (Target is CollisionObject3D skip) query.Exclude = new Godot.Collections.Array<Rid> { skip.GetRid() };

        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        return hit.Count == 0
            ? null
            : ((Vector3)hit["position"], (Vector3)hit["normal"], (GodotObject)hit["collider"]);
    }

    /// <summary>The ground point under the cursor — nearest collider only (same idea as <see cref="CursorHit"/>), or null.</summary>
    public Vector3? CursorWorldPoint()
    {
        var pointer = PointerPosition();
        var origin = _camera.ProjectRayOrigin(pointer);
        var end = origin + _camera.ProjectRayNormal(pointer) * _camera.Far;
        var query = PhysicsRayQueryParameters3D.Create(origin, end);
        if (Target is CollisionObject3D skip) query.Exclude = new Godot.Collections.Array<Rid> { skip.GetRid() };

        var hit = GetWorld3D().DirectSpaceState.IntersectRay(query);
        return hit.Count == 0 ? null : (Vector3)hit["position"];
    }

    private Vector3 Focus()
    {
        // The follow point rides the body between logic ticks, so the camera is smooth rather than
        // stepping at the tick rate.
        var p = Target is Player pl ? pl.VisualPosition : Target.GlobalPosition;
        // UpdateThirdPerson subtracts this same unit back out when it places the eye.
        return p + Vector3.Up;      // look at his centre, not his feet
    }

    private void UpdateCamera()
    {
        float pitch = Mathf.DegToRad(PitchDegrees);
        // At 52° and distance 24, the camera sits about 18.9 up and 14.8 back from the focus.
        var offset = new Basis(Vector3.Up, Yaw) * new Vector3(0, Mathf.Sin(pitch), Mathf.Cos(pitch)) * Distance;
        Vector3 pos = GlobalPosition + offset;

        // Keep the camera above the terrain directly around it.
        var ray = PhysicsRayQueryParameters3D.Create(pos + Vector3.Up * 50f, pos + Vector3.Down * 50f);
        if (Target is CollisionObject3D skip) ray.Exclude = new Godot.Collections.Array<Rid> { skip.GetRid() };
        var hit = GetWorld3D().DirectSpaceState.IntersectRay(ray);
        if (hit.Count > 0)
            pos = pos with { Y = Mathf.Max(pos.Y, ((Vector3)hit["position"]).Y + 0.6f) };

        _camera.GlobalPosition = pos;

        // Lower the aim point as we tilt down toward the horizon to produce a more natural side-profile (1 = high tilt, 0 = horizontal)
        float heightFactor = 1f - Mathf.Clamp((PitchDegrees - 4f) / 30f, 0f, 1f);

        // When ADS begins, lean toward whatever the cursor points at - by half of it, so the board steps
        // towards the reticle without the cursor running out of screen. Sampled once at the start, so it
        // holds still instead of sliding under the hand; returning just relaxes it. RuneScape's talents page.
        if (AimHeld && !_wasAiming)
            _aimLean = CursorWorldPoint() is Vector3 hitPos ? (hitPos - GlobalPosition) * 0.5f : Vector3.Zero;
        _wasAiming = AimHeld;
        // The lean grows and shrinks with the eased aim weight.
        var lean = _aimLean * _aim;

        _camera.GlobalPosition += lean;
        _camera.LookAt(GlobalPosition + lean + Vector3.Up * (0.8f * heightFactor), Vector3.Up);
        _camera.Fov = FieldOfView * Mathf.Lerp(1f, AimNarrowing, _aim);
        // Orthographic size follows zoom. Example: distance 24 gives 13.92, and about 7.66 at full
        // aim.
        _camera.Size = Distance * 0.58f * Mathf.Lerp(1f, AimNarrowing, _aim);  // only the zoom changes
        _camera.Far = 400f;
    }
}
