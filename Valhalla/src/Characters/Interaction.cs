/*
 * Each frame, works out what the pointer or the player's facing points at and turns button presses
 * into gathering, chopping, digging, levelling, crafting, storage and farming requests on the
 * session. `_Process` first ranks the hovered things (creature, felled log, node, plot or mill,
 * workbench, storehouse) to build the hover text. In keyboard mode it also finds work in front, a
 * dig point and a levelling point. It then acts on the held or pressed keys. Targets in `_target`,
 * `_logTarget` and `_plotTarget` persist between frames, and one `_cooldown` timer paces every
 * action, so a dig, hoe stroke, chop, swing or tend can never fire in the same cooldown window.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;
using Valhalla.Net;

namespace Valhalla.Characters;

/// <summary>What is under the cursor and what the interact key does about it.</summary>
public partial class Interaction : Node
{
    /// <summary>
    /// Screen radius in pixels used when picking logs and nodes under the pointer.
    /// </summary>
    const float PickPixels = 46f;
    /// <summary>
    /// Hand-picking reach; also the auto-gather node search radius and the base of the plot and
    /// mill reach.
    /// </summary>
    const float Reach = 2.7f;
    /// <summary>
    /// Reach of a tool swing and the search radius of `WorkInFront`; also the height of the
    /// fallback aim point for fractured nodes.
    /// </summary>
    const float SwingReach = 0.9f;
    /// <summary>
    /// Reach allowed when a swing has an aim point on the node instead of only its centre.
    /// </summary>
    const float AimReach = 2f;
    const double SwingSeconds = 1.15;
    const double PickSeconds = 0.9;
    /// <summary>
    /// Beyond this camera distance `Visible` reports false without casting a ray.
    /// </summary>
    const float AimDistance = 30f;
    const double LevelSeconds = 0.45;
    /// <summary>
    /// Half-angle in radians of the swing cone tested by `InArc`, before the size-based widening.
    /// </summary>
    const float SwingArc = 1.05f;

    (Vector3 Ground, Vector3 Dir)? _digPoint;
    Vector3? _levelPoint;
    /// <summary>
    /// The marker and its dashes are built on first use and then only moved and recoloured.
    /// </summary>
    Node3D _marker;
    StandardMaterial3D _markerMaterial;
    readonly List<MeshInstance3D> _dashes = new();
    /// <summary>
    /// Work found by `WorkInFront` in keyboard mode; at most one of this and `_frontLog` is set.
    /// </summary>
    PropPlacement? _frontNode;
    FelledLog _frontLog;
    PropPlacement? _hovered;
    /// <summary>
    /// Node being worked; it survives between frames while its key is held, in click mode, or with
    /// auto-gather.
    /// </summary>
    PropPlacement? _target;
    /// <summary>
    /// Chooses hand reach and `PickSeconds`, and makes the interact key rather than the move button
    /// keep the target alive.
    /// </summary>
    bool _targetByHand;
    Vector3? _aim;
    PlacedStation _hoveredPlot;
    FelledLog _hoveredLog;
    /// <summary>
    /// Id of the log being chopped; while set, node gathering is skipped for the frame.
    /// </summary>
    long? _logTarget;
    PlacedStation _plotTarget;
    /// <summary>
    /// Shared by every action; it counts down even on frames that return early, so waiting in build
    /// mode still uses it up.
    /// </summary>
    double _cooldown;
    PlacedStation _hoveredWorkplace;
    PlacedStation _hoveredStore;
    /// <summary>
    /// Station and storehouse names are cached on first use, so data loaded later is not seen.
    /// </summary>
    string[] _workplaces;
    string[] _stores;

    /// <summary>
    /// `_Process` does nothing until Player, Camera, Terrain (with its changes) and Session are
    /// set.
    /// </summary>
    public Player Player { get; set; }

    public Camera3D Camera { get; set; }

    public World.TerrainWorld Terrain { get; set; }

    public Session Session { get; set; }

    public BuildMode BuildMode { get; set; }

    public CombatInput Combat { get; set; }

    public bool AutoGather { get; set; }

    public string HoverText { get; private set; } = "";

    /// <summary>The levelling mode, chosen with the hoe mode keys.</summary>
    public Session.HoeMode HoeMode { get; set; }

    /// <summary>
    /// 16 inner dashes plus 40 outer ones, split into two arcs of 20.
    /// </summary>
    const int Dashes = 56;

    const int InnerDashes = 16;
    float _markerTurn;

    /// <summary>The flattening aim, drawn on the ground: a small turning ring and two arcs as wide as the
    /// mode reaches. Warmer when the mode costs stone.</summary>
    void UpdateLevelMarker(double delta)
    {
        // With no level point the marker is hidden, not freed.
        if (_levelPoint is not { } at || Player == null)
        {
            if (_marker != null) _marker.Visible = false;
            return;
        }
        if (_marker == null)
        {
            // `TopLevel` keeps the marker's global placement independent of this node's transform.
            _marker = new Node3D { Name = "LevelMarker", TopLevel = true };
            AddChild(_marker);
            _markerMaterial = new StandardMaterial3D
            {
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor = new Color(1f, 0.95f, 0.8f, 0.8f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            };
            // One mesh and one material are shared by all dashes, so the single colour change at
            // the top recolours them all.
            var dash = new BoxMesh { Size = new Vector3(0.14f, 0.015f, 0.025f) };
            for (int i = 0; i < Dashes; i++)
            {
                var piece = new MeshInstance3D
                {
                    Mesh = dash,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    MaterialOverride = _markerMaterial,
                };
                _marker.AddChild(piece);
                _dashes.Add(piece);
            }
        }
        _marker.Visible = true;
        bool costsStone = Session.HoeModeStone[(int)HoeMode] > 0;
        _markerMaterial.AlbedoColor = costsStone ? new Color(1f, 0.78f, 0.45f, 0.85f) : new Color(1f, 0.95f, 0.8f, 0.8f);
        // Inner ring turns at 0.4 rad/s; outer arcs turn the other way at 0.6 of that.
        _markerTurn += (float)delta * 0.4f;
        var space = GetViewport().World3D.DirectSpaceState;
        var exclude = new Godot.Collections.Array<Rid>();
        if (Player != null) exclude.Add(Player.GetRid());
        // For example, a hoe radius of 4 draws the arcs 1.4 m from the aim point.
        float radius = Session.HoeRadius(HoeMode) * 0.35f;
        for (int k = 0; k < Dashes; k++)
        {
            bool inner = k < InnerDashes;
            float ringRadius, angle;
            if (inner)
            {
                ringRadius = 0.3f;
                angle = _markerTurn + k * Mathf.Tau / InnerDashes;
            }
            else
            {
                const int PerArc = 20;
                int outer = k - InnerDashes;
                ringRadius = radius;
                // `outer / PerArc` is 0 or 1, putting the second arc half a turn away; each arc
                // spreads its 20 dashes over 0.7π. For example, outer 25 gives π + 5 × 0.035π =
                // 1.175π plus the turn.
                angle = -_markerTurn * 0.6f + outer / PerArc * Mathf.Pi + outer % PerArc * (Mathf.Pi * 0.7f / PerArc);
            }
            var ground = new Vector3(at.X + Mathf.Cos(angle) * ringRadius, at.Y, at.Z + Mathf.Sin(angle) * ringRadius);
            // Drops each dash onto whatever is below, from 1.2 m above to 2.5 m below, ignoring
            // the player; with no hit it stays at the aim height.
            var query = PhysicsRayQueryParameters3D.Create(ground + Vector3.Up * 1.2f, ground + Vector3.Down * 2.5f, uint.MaxValue, exclude);
            var hit = space.IntersectRay(query);
            var piece = _dashes[k];
            piece.GlobalPosition = (hit.Count > 0 ? (Vector3)hit["position"] : ground) + Vector3.Up * 0.03f;
            // Turning about Up by π/2 − angle lays the box's long X axis along the tangent of the
            // circle. Length scales with the radius: 0.3 / 0.55 ≈ 0.55 for the inner ring, and
            // outer dashes are 0.62 of their scale.
            piece.GlobalBasis = new Basis(Vector3.Up, -angle + Mathf.Pi / 2)
                .Scaled(new Vector3(ringRadius / 0.55f * (inner ? 1f : 0.62f), 1f, inner ? 1f : 0.8f));
        }
    }

    /// <summary>
    /// With auto-levelling, strokes need no button and fall back to the ground ahead.
    /// </summary>
    public bool AutoLevel { get; set; }

    /// <summary>Where a flattening stroke would land right now: the ground the cursor meets within eight
    /// metres, otherwise, with auto-levelling, the ground a little ahead of where the player faces.</summary>
    Vector3? LevelPoint()
    {
        // Without a camera rig or world terrain there is no level point at all.
        if (Player.CameraRig is not { } rig || Session.Main?.WorldTerrain is not { } terrain) return null;
        Vector3 eye = Player.GlobalPosition + Vector3.Up * 1.6f;
        // Accepts only ground or cave bodies, a hit direction whose Y is above 0.4, and a point
        // within 8 m of eye height.
        if (rig.CursorHitBody() is { } hit && hit.Item3 is StaticBody3D body
            && body.Name.ToString() is "GroundBody" or "CaveBody"
            && hit.Item2.Y > 0.4f && hit.Item1.DistanceTo(eye) <= 8f)
            return hit.Item1;
        if (!AutoLevel) return null;
        Vector3 foot = Player.GlobalPosition;
        Vector3 ahead = foot + Player.ModelBasis.Z * 1.8f;
        // Ground height is searched from 0.6 m above the feet at a point 1.8 m along the model's
        // facing.
        return new Vector3(ahead.X, terrain.GroundAt(ahead.X, foot.Y + 0.6f, ahead.Z), ahead.Z);
    }

    public bool AutoDig { get; set; }

    /// <summary>
    /// Set here only on interact; clearing it is left to whoever reads it.
    /// </summary>
    public bool WantsCrafting { get; set; }

    public PlacedStation WantsStore { get; set; }

    public override void _Process(double delta)
    {
        _cooldown -= delta;
        // Decrementing `_cooldown` comes first, so the timer runs even when unconfigured.
        if (Player == null || Camera == null || Terrain == null || Session == null || Terrain.Changes == null)
            return;
        // Build mode clears the hover text and the node, aim and log targets, but leaves a chosen
        // plot.
        if (BuildMode?.Active == true)
        {
            HoverText = "";
            _target = null;
            _aim = null;
            _logTarget = null;
            return;
        }
        var overUi = GetViewport().GuiGetHoveredControl() != null;
        var mouse = Player.CameraRig?.PointerPosition() ?? GetViewport().GetMousePosition();
        var overCreature = Combat?.Hovered != null;
        // Hover priority: over UI or a creature nothing is picked; a log hides nodes, and both
        // hide plots.
        _hoveredLog = overUi || overCreature ? null : Terrain.FindLogOnScreen(Camera, mouse, PickPixels, Visible)?.Item1;
        _hovered = overUi || overCreature || _hoveredLog != null ? null : Terrain.FindNodeOnScreen(Camera, mouse, PickPixels, Visible);
        // Garden plots are found within 69 px and mills, searched only if no plot is found, within
        // 138 px.
        _hoveredPlot = overUi || overCreature || _hovered != null || _hoveredLog != null ? null
            : Terrain.FindStationOnScreen(Camera, mouse, 69f, "garden_plot")
              ?? Terrain.FindStationOnScreen(Camera, mouse, 138f, "water_mill");
        // A plot hidden behind something more than 1 m from a point 0.3 m above it is not offered.
        if (_hoveredPlot is PlacedStation nearPlot && !Visible(new Vector3(nearPlot.X, nearPlot.Y + 0.3f, nearPlot.Z), 1f))
            _hoveredPlot = null;
        _hoveredWorkplace = overUi || overCreature || _hovered != null || _hoveredLog != null || _hoveredPlot != null
            ? null : Workplace(mouse);
        _hoveredStore = overUi || overCreature || _hovered != null || _hoveredLog != null || _hoveredPlot != null || _hoveredWorkplace != null
            ? null : Storehouse(mouse);
        // Hover text uses the same order; a node shows text only if it can be picked by hand.
        HoverText = overCreature ? Combat.HoverText
            : _hovered is PropPlacement hoverNode && Pickable(hoverNode) ? "E  " + Describe(hoverNode)
            : _hoveredPlot is PlacedStation hoverPlot ? "E  " + (hoverPlot.Item == "water_mill" ? Session.DescribeMill(hoverPlot) : DescribePlot(hoverPlot))
            : _hoveredWorkplace is { } bench ? "E  " + Session.Main.Data.Items[bench.Item].Name + ": tillverka"
            : _hoveredStore is { } storeHut ? "E  " + Session.DescribeStore(storeHut)
            : "";
        bool clickMode = ClickMode;
        // Work goes to the nearest resource inside the arc of the facing.
        (PropPlacement? work, FelledLog frontLog) = clickMode ? ((PropPlacement?)null, null) : WorkInFront();
        _frontNode = work;
        _frontLog = frontLog;
        // Digging is offered only when nothing in front can be worked and the pointer is free.
        _digPoint = clickMode || _frontNode != null || _frontLog != null || overCreature || overUi
            ? null : DigPoint();
        // Auto-dig strikes once per `SwingSeconds` for as long as a dig point exists.
        if (AutoDig && _digPoint is { } digSpot && _cooldown <= 0)
        {
            _cooldown = SwingSeconds;
            Session.Dig(digSpot.Ground, digSpot.Dir);
        }
        // Flags the move button as used for work, so the player is told not to treat the click as
        // a walk.
        Player.ClickConsumed = clickMode && AimingAtWork
            && Input.IsActionPressed("move_to_cursor");
        _levelPoint = clickMode || overCreature || overUi || !Session.LocalCanLevel
            ? null : LevelPoint();
        // Keys `hoe_mode_1` to `hoe_mode_4` select modes 0 to 3, only while levelling is allowed.
        for (int k = 0; k < 4; k++)
            if (Session.LocalCanLevel && Input.IsActionJustPressed($"hoe_mode_{k + 1}"))
                HoeMode = (Session.HoeMode)k;
        // Replaces other hover text with the mode list, the current one bracketed, e.g. "[2 …]",
        // and stone costs appended.
        if (_levelPoint is { } hoeSpot)
            HoverText = string.Join(" · ", Enumerable.Range(0, 4).Select(k =>
                    (k == (int)HoeMode ? $"[{k + 1} {Session.HoeModeNames[k]}]" : $"{k + 1} {Session.HoeModeNames[k]}")
                    + (Session.HoeModeStone[k] > 0 ? $" ({Session.HoeModeStone[k]} sten)" : "")))
                + " · Shift: siktets höjd";
        UpdateLevelMarker(delta);
        // Levelling wins over digging, which wins over working a resource, as the branches are
        // exclusive.
        if ((Input.IsActionPressed("move_to_cursor") || AutoLevel)
            && !overUi && _levelPoint is { } hoeAt)
        {
            if (_cooldown <= 0)
            {
                _cooldown = LevelSeconds;
                var foot = Player.GlobalPosition;
                // Holding sprint levels to the aim point's own height; otherwise to the ground
                // under the player's feet.
                float footY = Input.IsActionPressed("sprint")
                    ? hoeAt.Y : Session.Main.WorldTerrain.GroundAt(foot.X, foot.Y + 0.6f, foot.Z);
                Session.Hoe(hoeAt, footY, HoeMode);
            }
        }
        else if (Input.IsActionPressed("move_to_cursor") && !overUi && _digPoint is { } spot)
        {
            if (_cooldown <= 0)
            {
                _cooldown = SwingSeconds;
                Session.Dig(spot.Ground, spot.Dir);
            }
        }
        else if (Input.IsActionPressed("move_to_cursor") && !overUi && AimingAtWork
            && (Input.IsActionJustPressed("move_to_cursor") || !clickMode))
        {
            FelledLog aimed = clickMode ? _hoveredLog : _frontLog;
            _logTarget = aimed?.Id;
            // A log target clears the node target, so only one of them is worked.
            _target = aimed != null ? null : clickMode ? _hovered : _frontNode;
            _targetByHand = false;
            _aim = _target is { } aimedNode ? Terrain.DepositAim(Camera, mouse, aimedNode, Player.GetRid()) : null;
            // For a node with a fracture in keyboard mode, an aim more than 2 m away or none at
            // all is replaced by a point 1.2 m ahead at swing height. The direction comes from the
            // aim, the camera's forward or −Z, and defaults to `Forward` if it is near zero.
            if (!clickMode && _target is { } goal && Terrain.FractureOf(goal) != null)
            {
                Vector3 foot = Player.GlobalPosition;
                Vector3 facing = _aim is { } aimAt
                    ? new Vector3(aimAt.X - foot.X, 0, aimAt.Z - foot.Z)
                    : Player.CameraRig?.Forward ?? -Player.GlobalBasis.Z;
                facing.Y = 0;
                if (_aim is not { } near || new Vector2(near.X - foot.X, near.Z - foot.Z).Length() > 2f)
                    _aim = foot + (facing.LengthSquared() > 0.01f ? facing.Normalized() : Vector3.Forward) * 1.2f + Vector3.Up * SwingReach;
            }
            if (clickMode) WalkTo(clickMode);
        }
        // Interact priority: hand-pickable node, workbench or storehouse within 5 m horizontally,
        // then a plot or mill at any range.
        if (Input.IsActionJustPressed("interact"))
        {
            if (_hovered is PropPlacement pick && Pickable(pick))
            {
                _target = pick;
                _targetByHand = true;
                _aim = null;
                _logTarget = null;
                WalkTo(clickMode);
            }
            else if (_hoveredWorkplace is { } workbench
                     && new Vector2(workbench.X - Player.GlobalPosition.X, workbench.Z - Player.GlobalPosition.Z).Length() <= 5f)
            {
                WantsCrafting = true;
            }
            else if (_hoveredStore is { } store
                     && new Vector2(store.X - Player.GlobalPosition.X, store.Z - Player.GlobalPosition.Z).Length() <= 5f)
            {
                WantsStore = store;
            }
            else if (_hoveredPlot is PlacedStation plot)
            {
                _plotTarget = plot;
                // Click mode also walks to the plot, stopping 2.4 m short.
                if (clickMode)
                    Player.MoveTo(new Vector3(plot.X, plot.Y, plot.Z), 2.4f);
            }
        }
        // Plots are tended every frame whenever one is chosen, whatever else happened above.
        TendPlot();
        bool keyHeld = _targetByHand ? Input.IsActionPressed("interact") : Input.IsActionPressed("move_to_cursor");
        // In keyboard mode without auto-gather, releasing the key drops the targets; in click mode
        // they persist until reached.
        if (!clickMode && !AutoGather && !keyHeld)
        {
            _target = null;
            _aim = null;
            _logTarget = null;
        }
        // Auto-gather prefers a log within swing reach, then one within 15 m, but only if no node
        // is already targeted.
        if (AutoGather && _logTarget == null)
        {
            _logTarget = Terrain.FindLogNear(Player.GlobalPosition, SwingReach)?.Id;
            if (_logTarget == null && _target == null && Terrain.FindLogNear(Player.GlobalPosition, 15f) is { } felled)
                _logTarget = felled.Id;
        }
        if (AutoGather && _target == null && _logTarget == null)
        {
            _target = Terrain.FindNodeNear(Player.GlobalPosition, Reach);
            _aim = null;
            // A nearby node that no tool suits becomes a hand job.
            _targetByHand = _target is { } nearNode && !Swingable(nearNode);
        }
        if (_logTarget is long logId)
        {
            var log = Terrain.Changes.Log(logId);
            // A log gone from the world clears the target and ends the frame.
            if (log == null) { _logTarget = null; return; }
            var (nearPiece, pieceDistance) = log.Nearest(Player.GlobalPosition.X, Player.GlobalPosition.Z);
            // Auto-gather walks beside the nearest piece: perpendicular to the log, radius + 0.55
            // m out, on the nearer side. Beyond 0.72 m it walks; once inside that it stands still
            // and chops.
            if (AutoGather && nearPiece >= 0 && pieceDistance > 0.72f)
            {
                var (centerX, centerZ) = log.PieceCenter(nearPiece);
                var sideways = new Vector3(-log.DirZ, 0, log.DirX).Normalized() * (log.Radius + 0.55f);
                var left = new Vector3(centerX, Player.GlobalPosition.Y, centerZ) + sideways;
                var right = new Vector3(centerX, Player.GlobalPosition.Y, centerZ) - sideways;
                Player.AutoMove = true;
                Player.MoveTo(Player.GlobalPosition.DistanceTo(left) < Player.GlobalPosition.DistanceTo(right) ? left : right, 0.3f);
            }
            else
            {
                if (AutoGather) Player.AutoMove = false;
                if (nearPiece >= 0 && pieceDistance <= SwingReach && _cooldown <= 0)
                {
                    _cooldown = SwingSeconds;
                    if (AutoGather) GD.Print($"autogather log {logId} piece {nearPiece}");
                    Session.ChopLog(logId);
                }
            }
            // Returning here means node gathering and plot selection wait until no log is
            // targeted.
            return;
        }
        // An auto-gathered plot is dropped when the player is over 3.7 m away or the station no
        // longer exists.
        if (AutoGather && _plotTarget is { Item: "garden_plot" } chosen
            && (new Vector2(chosen.X - Player.GlobalPosition.X, chosen.Z - Player.GlobalPosition.Z).Length() > 3.7f
                || !Session.Changes.Stations.Any(s => s.Id == chosen.Id)))
            _plotTarget = null;
        // 3.7 m equals the plot tending reach, `Reach` + 1.
        if (AutoGather && _plotTarget == null)
            _plotTarget = Session.Changes.Stations.FirstOrDefault(s => s.Item == "garden_plot"
                && new Vector2(s.X - Player.GlobalPosition.X, s.Z - Player.GlobalPosition.Z).Length() <= 3.7f);
        if (_target is not { } target) return;
        if (Terrain.Changes.IsDepleted(target.Id))
        {
            _target = null;
            _aim = null;
            return;
        }
        // For an aimed swing, the horizontal distance to the aim point; otherwise the distance to
        // the node's centre less its surface. For example, 1.5 m away with surface 0.6 gives 0.9,
        // just within swing reach.
        float distance = _aim is { } at && !_targetByHand
            ? new Vector2(at.X - Player.GlobalPosition.X, at.Z - Player.GlobalPosition.Z).Length()
            : new Vector2(target.X - Player.GlobalPosition.X, target.Z - Player.GlobalPosition.Z).Length() - Terrain.Surface(target);
        // Auto-gather approaches only nodes between swing reach and 3.7 m, so farther ones are
        // left alone.
        if (AutoGather && !_targetByHand && distance > SwingReach && distance < 3.7f)
        {
            Player.AutoMove = true;
            Player.MoveTo(new Vector3(target.X, target.Y, target.Z), 0.7f + Terrain.Surface(target));
        }
        // Thresholds: 2.7 m by hand, 2 m with an aim point, 0.9 m for a plain swing.
        if (distance <= (_targetByHand ? Reach : _aim is null ? SwingReach : AimReach) && _cooldown <= 0)
        {
            _cooldown = _targetByHand ? PickSeconds : SwingSeconds;
            if (AutoGather) GD.Print($"autogather {target.Kind} {target.Id} at {distance:0.0} m");
            Session.Gather(target.Id, _targetByHand, _targetByHand ? null : _aim);
        }
    }

    /// <summary>Where the spade would dig: the ground the cursor meets within reach, otherwise the cave wall
    /// just ahead, otherwise the ground just ahead.</summary>
    (Vector3 Ground, Vector3 Dir)? DigPoint()
    {
        // Requires dig permission, a camera rig and world terrain.
        if (!Session.LocalCanDig || Player.CameraRig is not { } rig || Session.Main?.WorldTerrain is not { } terrain)
            return null;
        Vector3 foot = Player.GlobalPosition;
        if (rig.CursorHitBody() is { } hit && hit.Item3 is StaticBody3D body
            && body.Name.ToString() is "GroundBody" or "CaveBody")
        {
            Vector3 point = hit.Item1;
            // The cursor hit must be within 3.5 m horizontally and within 3.5 m of a point 1 m
            // above the feet.
            if (new Vector2(point.X - foot.X, point.Z - foot.Z).Length() <= 3.5f && Mathf.Abs(point.Y - (foot.Y + 1f)) < 3.5f)
                return (point, hit.Item2);
        }
        Vector3 facing = Player.ModelBasis.Z;
        Vector3 face = foot + facing * 1.1f + Vector3.Up * 1.1f;
        // A solid cave cell 1.1 m ahead at chest height is dug as a wall, towards the player.
        if (terrain.Caves.IsSolid(new System.Numerics.Vector3(face.X, face.Y, face.Z)))
            return (face, -facing);
        Vector3 ahead = foot + facing * 1.6f;
        // Otherwise, the ground found below a point 1.6 m ahead, searched from 0.5 m above the
        // feet, is dug straight down.
        return (new Vector3(ahead.X, terrain.Caves.GroundBelow(new System.Numerics.Vector3(ahead.X, foot.Y + 0.5f, ahead.Z)), ahead.Z), Vector3.Up);
    }

    /// <summary>The nearest resource within swing reach whose body the tool arc crosses: a felled log or a
    /// node, whichever is closer. Nothing while a creature is hovered or one stands in the arc.</summary>
    (PropPlacement? node, FelledLog log) WorkInFront()
    {
        Vector3 foot = Player.GlobalPosition;
        // A creature within 2.8 m standing in the arc blocks all work.
        if (Combat?.Hovered != null
            || Session.Main.Creatures?.Nearest(foot, 2.8f) is { } bitten && InArc(bitten.GlobalPosition, 0.6f))
            return (null, null);
        PropPlacement? node = null;
        FelledLog log = null;
        // Starting from swing reach and comparing with `<` means only things strictly closer
        // qualify. A node replaces a log only when strictly nearer, so a tie goes to the log.
        float best = SwingReach;
        foreach (var felled in Terrain.LogsNear(foot, SwingReach))
        {
            var (piece, distance) = felled.Nearest(foot.X, foot.Z);
            var (centerX, centerZ) = felled.PieceCenter(piece);
            // A log's arc size is its radius plus half a piece length, so long pieces off to one
            // side still count.
            if (distance < best && InArc(new Vector3(centerX, foot.Y, centerZ), felled.Radius + felled.PieceLength / 2))
            {
                (best, log) = (distance, felled);
            }
        }
        foreach (var placement in Terrain.NodesNear(foot, SwingReach))
        {
            float distance = new Vector2(placement.X - foot.X, placement.Z - foot.Z).Length() - Terrain.Surface(placement);
            if (distance < best && Swingable(placement) && InArc(new Vector3(placement.X, foot.Y, placement.Z), Terrain.Surface(placement)))
            {
                (best, node, log) = (distance, placement, null);
            }
        }
        return (node, log);
    }

    /// <summary>
    /// Anything within size + 0.4 m counts whatever its bearing. Otherwise the cone widens by
    /// atan2(size, distance): size 0.5 at 1 m adds about 0.46 rad to the 1.05.
    /// </summary>
    bool InArc(Vector3 point, float size)
    {
        Vector2 ahead = new(point.X - Player.GlobalPosition.X, point.Z - Player.GlobalPosition.Z);
        if (ahead.Length() <= size + 0.4f) return true;
        // Yaw 0 faces +Z.
        Vector2 facing = new(Mathf.Sin(Player.Yaw), Mathf.Cos(Player.Yaw));
        float spread = Mathf.Atan2(size, ahead.Length());
        return Mathf.Abs(facing.AngleTo(ahead)) <= SwingArc + spread;
    }

    /// <summary>
    /// Click-to-move applies only outside third-person view.
    /// </summary>
    public bool ClickMode => Settings.Controls == ControlScheme.ClickToMove && Player?.CameraRig?.ThirdPerson != true;

    /// <summary>True while the left button would work a resource: the hovered one when clicking to move, the
    /// one in front, the ground to dig or the ground to hoe otherwise. Combat stays idle meanwhile.</summary>
    public bool AimingAtWork => ClickMode ? _hovered != null || _hoveredLog != null
        : _frontNode != null || _frontLog != null || _digPoint != null || _levelPoint != null;

    /// <summary>
    /// Walks only in click mode: to the nearest log piece, to an aim point with 1.6 m slack, or to
    /// the node centre with 2.4 m (hand) or 0.7 m (swing) plus its surface.
    /// </summary>
    void WalkTo(bool clickMode)
    {
        if (!clickMode || Player == null) return;
        if (_logTarget.HasValue && _hoveredLog is { } shown)
        {
            var (piece, _) = shown.Nearest(Player.GlobalPosition.X, Player.GlobalPosition.Z);
            var (centerX, centerZ) = shown.PieceCenter(piece);
            Player.MoveTo(new Vector3(centerX, Player.GlobalPosition.Y, centerZ), 0.7f + shown.Radius);
        }
        else if (_target.HasValue && _aim is { } aim && !_targetByHand)
            Player.MoveTo(aim, 1.6f);
        else if (_target is { } node)
            Player.MoveTo(new Vector3(node.X, node.Y, node.Z), (_targetByHand ? 2.4f : 0.7f) + Terrain.Surface(node));
    }

    /// <summary>Whether the node is a job for a swung tool: it takes one, and either one is in the bag or it
    /// cannot be picked by hand.</summary>
    bool Swingable(PropPlacement node)
    {
        var kind = Terrain.Gatherable[node.Kind];
        if (kind.Tool == null) return false;
        // Felled-log nodes always take a swing once a tool is defined.
        if (kind.Log != null) return true;
        return Rules.BestTool(Session.Main.Data, Session.LocalInventory, kind.Tool) != null || kind.Hand == null;
    }

    /// <summary>Whether the node can be picked by hand.</summary>
    bool Pickable(PropPlacement node) => Terrain.Gatherable[node.Kind].Hand != null;
    /// <summary>
    /// Casts from the camera, skipping the player; the point counts as seen if nothing is hit or
    /// the hit lies within `slack` of it.
    /// </summary>
    bool Visible(Vector3 point, float slack)
    {
        var origin = Camera.GlobalPosition;
        if (origin.DistanceTo(point) > AimDistance) return false;
        var query = PhysicsRayQueryParameters3D.Create(origin, point);
        if (Player != null) query.Exclude = new Godot.Collections.Array<Rid> { Player.GetRid() };
        var hit = Camera.GetWorld3D().DirectSpaceState.IntersectRay(query);
        return hit.Count == 0 || ((Vector3)hit["position"]).DistanceTo(point) <= slack;
    }

    /// <summary>The crafting station under the pointer, if it can be seen from the camera.</summary>
    PlacedStation Workplace(Vector2 mouse)
    {
        var data = Session.Main.Data;
        // The first station name in the list with a visible match wins, not the nearest one.
        _workplaces ??= data.Recipes.Values.Select(r => r.Station).Where(s => s != null).Distinct().ToArray();
        foreach (var name in _workplaces)
            if (Terrain.FindStationOnScreen(Camera, mouse, 115f, name) is { } found
                && Visible(new Vector3(found.X, found.Y + 0.6f, found.Z), 1.2f))
                return found;
        return null;
    }

    /// <summary>A storehouse under the pointer: any building piece with slots, if it can be seen from the
    /// camera.</summary>
    PlacedStation Storehouse(Vector2 mouse)
    {
        // Any building piece with at least one slot counts as a storehouse.
        _stores ??= Session.Main.Data.BuildingPieces.Values.Where(p => p.Slots > 0).Select(p => p.Item).ToArray();
        foreach (var name in _stores)
            if (Terrain.FindStationOnScreen(Camera, mouse, 115f, name) is { } found
                && Visible(new Vector3(found.X, found.Y + 0.5f, found.Z), 1f))
                return found;
        return null;
    }

    /// <summary>Works the chosen plot or mill once it is within reach; with auto-gather a plot stays chosen.</summary>
    void TendPlot()
    {
        // Waits for the shared cooldown, so a plot is never worked faster than `PickSeconds`.
        if (_plotTarget is not { } plot || _cooldown > 0) return;
        bool mill = plot.Item == "water_mill";
        // Mills reach 5.2 m and plots 3.7 m.
        if (new Vector2(plot.X - Player.GlobalPosition.X, plot.Z - Player.GlobalPosition.Z).Length() > Reach + (mill ? 2.5f : 1)) return;
        _cooldown = PickSeconds;
        if (mill)
        {
            Session.UseMill(plot.Id);
            _plotTarget = null;
        }
        else
        {
            Session.Tend(plot.Id);
            // With auto-gather the plot stays chosen and is tended again each cooldown.
            if (!AutoGather) _plotTarget = null;
        }
    }

    /// <summary>
    /// An empty plot names the first bagged seed that grows in the plot's biome. If none grows
    /// there it names the first bagged seed, and with no seeds it says there is nothing to sow. A
    /// planted one shows harvest or its growth, e.g. 0.374 shows 37 %.
    /// </summary>
    string DescribePlot(PlacedStation plot)
    {
        var data = Session.Main.Data;
        var crop = Session.Changes.Crops.GetValueOrDefault(plot.Id);
        if (crop == null)
        {
            var biome = Session.Main.WorldTerrain?.BiomeAt(plot.X, plot.Z).Id;
            // Only the seeds in the bag.
            var seeds = data.Crops.Where(c => Session.LocalInventory.Count(c.Seed) > 0).ToList();
            var grows = seeds.FirstOrDefault(c => Farming.GrowsIn(c, biome));
            return grows != null ? "Trädgårdsland: så " + grows.Name.ToLowerInvariant()
                : seeds.Count > 0 ? "Trädgårdsland: " + seeds[0].Name.ToLowerInvariant() + " växer inte här"
                : "Trädgårdsland: inget att så";
        }
        var cropDef = data.Crops.First(c => c.Seed == crop.Seed);
        double now = Session.Main.Clock.ElapsedSeconds;
        return crop.Ripe(now) ? cropDef.Name + ": skörda" : $"{cropDef.Name}: växer, {crop.Growth(now) * 100:0} %";
    }

    string Describe(PropPlacement node)
    {
        var kind = Terrain.Gatherable[node.Kind];
        // A non-null `done` text takes precedence over the verb.
        var (_, _, verb, done) = Rules.Action(Session.Main.Data, kind, Session.LocalInventory, true);
        return done != null ? kind.Name + ": " + done.ToLowerInvariant() : kind.Name + ": " + verb;
    }
}
