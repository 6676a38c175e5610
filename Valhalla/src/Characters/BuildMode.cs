using System.Linq;
using Godot;
using Valhalla.Camera;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Net;
using Valhalla.World;

namespace Valhalla.Characters;

/// <summary>
/// "Du är Byggare": everything the builder does with their own hands. Every
/// piece has named connection points to the ones around it, and clicks snap to
/// the nearest of them unless Shift asks for free placement. A preview shows
/// where the piece goes and is tinted when it cannot be built there.
/// The hammer takes down the piece or station that is aimed at.
/// </summary>
public partial class BuildMode : Node
{
    public Player? Player { get; set; }
    public IsoCameraRig? CameraRig { get; set; }
    public TerrainWorld? Terrain { get; set; }
    public Session? Session { get; set; }
    public bool Active { get; private set; }
    public string? Selected { get; set; }
    public bool MenuOpen { get; set; }
    public string Hint { get; private set; } = "";
    private int _steps, _level, _wheel, _turn;
    /// <summary>Picks a piece from the build menu and closes the menu.</summary>
    public void Choose(string item) { Selected = item; MenuOpen = false; }
    public const string Hammer = "hammer";

    /// <summary>Pieces queued to be built one after another around the player.</summary>
    public System.Collections.Generic.Queue<(string, Vector3, int, int)> Script { get; } = new();
    private double _scriptTimer = 3.0; // Delay placement to simulate player action
    private static readonly Color Blocked = new(0.45f, 0.06f, 0.05f, 0.7f);
    private bool _middleWasDown;
    private int _snapPoint = -1;
    private string? _snapItem;
    private MeshInstance3D? _marker;
    private const float AimReach = 6f;
    private double _hoverTimer;
    private long? _hovered;

    private MeshInstance3D? _ghost;
    private string? _ghostItem;
    private ShaderMaterial? _plain;

    private Vector3? _scriptOrigin;

    public override void _Ready()
    {
        // Material for preview meshes that bring no shader of their own.
        _plain = new ShaderMaterial { Shader = GD.Load<Shader>("res://shaders/structure.gdshader") };
    }

    public void Toggle()
    {
        Active = !Active;
        // The menu opens on entering build mode only when no pieces are queued.
        MenuOpen = Active && Script.Count == 0;
        if (!Active)
        {
            Selected = null;
            MenuOpen = false;
            Terrain?.ShowSupport(null);
            _hovered = null;
        }
        IsoCameraRig.BuildActive = Active;
        UpdateGhost(null);
        ShowMarker(null);
    }

    public override void _Process(double delta)
    {
        if (Player is null || CameraRig is null || Terrain is null) return;
        var world = Session?.Main?.WorldTerrain;
        if (world is null) return;

        RunScript(delta);

        var middleDown = Input.IsMouseButtonPressed(MouseButton.Middle);
        // This is true only on the frame the middle button goes down, so holding it demolishes
        // once. The previous state is stored every frame for this to work.
        bool wheelBreak = middleDown && !_middleWasDown;
        _middleWasDown = middleDown;

        if (Input.IsActionJustPressed("toggle_build"))
            Toggle();
        if (Active && Input.IsActionJustPressed("ui_cancel"))
        {
            // Escape closes the menu when a piece is already chosen before it
            // gives up the whole mode.
            if (MenuOpen && Selected is not null)
                MenuOpen = false;
            else
                Toggle();
        }
        if (Active && !MenuOpen && Input.IsActionJustPressed("secondary"))
            MenuOpen = true;

        // While build mode is active, clicks are marked consumed so the player does not act on
        // them.
        Player.ClickConsumed = Active || Player.ClickConsumed;

        if (Active)
            ShowAimedSupport(world.HeightAt, delta);

        // Hammer demolition: a click with the hammer in hand, or the middle button.
        bool handHammer = Selected == Hammer && !MenuOpen && Input.IsActionJustPressed("move_to_cursor");

        // The middle button demolishes here only when no piece is in hand. With a piece chosen and
        // the menu closed, it demolishes at the aim point further down instead.
        if (Active && (handHammer || (wheelBreak && (MenuOpen || Selected is null || Selected == Hammer))) && !OverUi && CameraRig?.CursorWorldPoint() is Vector3 target)
        {
            TakeDown(target);
        }

        if (Active && !MenuOpen && Selected is not null && Session.Main.Data.BuildingPieces.TryGetValue(Selected, out var def))
        {
            if (Input.IsActionJustPressed("rotate_piece"))
                _turn = (_turn + 4) % 16;
            // _turn counts sixteenths of a turn, 22.5° each. Adding 16 after the first modulo
            // keeps negative wheel sums in range: _turn 0 with one wheel-down gives (-1 % 16 + 16)
            // % 16 = 15.
            _turn = ((_turn + _wheel) % 16 + 16) % 16;
            // Wheel clicks gathered in _Input are applied once here and then cleared.
            _wheel = 0;
            _steps = _turn / 4;

            bool free = Input.IsPhysicalKeyPressed(Key.Shift);
            var data = Session.Main.Data;
            var snaps = Building.SnapPoints(def);
            // A snap index belongs to one piece's list, so it resets to automatic when the piece
            // changes.
            if (_snapItem != def.Item) { _snapPoint = -1; _snapItem = def.Item; }
            if (Input.IsActionJustPressed("cycle_snap"))
                _snapPoint = _snapPoint + 1 >= snaps.Count ? -1 : _snapPoint + 1;
            if (OverUi)
            {
                UpdateGhost(null);
                ShowMarker(null);
                Hint = data.Items[Selected].Name + " · högerklick delar";
                return;
            }

            // The cursor's hit is used when it lies within reach of the eyes;
            // otherwise the view ray is cut off at that reach.
            var eye = Player.GlobalPosition + Vector3.Up * 1.6f;
            var ray = CameraRig.CursorHit();
            bool inReach = ray is { } r && r.Item1.DistanceTo(eye) <= AimReach;
            var (aim, up) = inReach ? ray!.Value : AtReach(eye);
            if (inReach) ShowMarker((aim, up));
            else ShowMarker(null);

            var near = Session.Changes.PiecesNear(aim.X, aim.Z, 40f).ToList();

            // A cave has a mouth in the hillside, and a piece aimed at air
            // that is there must still be able to rest on the cave's floor.
            float refY = aim.Y + 0.5f;
            var ground = world.Caves.IsEmpty ? (System.Func<float, float, float>)world.HeightAt
                                             : (x, z) => world.GroundAt(x, refY, z);

            // The piece is placed with its rotation and snap point among the
            // pieces nearby, and the preview is tinted when it cannot be built.
            var plan = Building.Place(def, (aim.X, aim.Y, aim.Z), (up.X, up.Y, up.Z), _turn, near, data.BuildingPieces, ground, free, _snapPoint);
            var player = Player!.GlobalPosition;
            var problem = Building.Problem(data, def, plan, Session.LocalInventory, player.X, player.Z, near);
            var name = data.Items[Selected].Name;
            var fit = free ? "fritt" : _snapPoint < 0 ? "fäster själv" : "fäster med " + snaps[_snapPoint].Item1;
            Hint = problem is null
                ? $"{name} ({_turn * 22.5f:0.#}°, {fit}): vänsterklick bygg · hjulet vrider · Tab fästpunkt · Shift fritt · mittenklick riv · högerklick delar"
                : name + ": " + problem.ToLowerInvariant() + " · högerklick delar";

            UpdateGhost(def);
            // The preview is lowered by the piece's sink so it sits as deep as the placed piece.
            _ghost!.GlobalPosition = new Vector3(plan.X, plan.Y - def.Sink, plan.Z);
            _ghost.Rotation = new Vector3(0, plan.RotationY, 0);
            // A zero-alpha tint leaves a buildable preview untinted.
            _ghost.SetInstanceShaderParameter("support_tint", problem is null ? new Color(0, 0, 0, 0) : Blocked);

            if (Input.IsActionJustPressed("move_to_cursor") && problem is null)
                Session.Build(Selected, aim, up, _turn, free, _snapPoint);
            // With a piece in hand the middle button demolishes at the aim point, which may be the
            // point at reach.
            if (wheelBreak)
                TakeDown(aim);
        }
        else
        {
            Hint = !Active ? ""
                : Selected == Hammer && !MenuOpen ? "Byggklubba: klicka på en del eller station för att riva den · högerklick delar · B lämnar"
                : "Välj en byggdel · mittenklick river · B lämnar byggläget";
            UpdateGhost(null);
            ShowMarker(null);
        }
    }

    /// <summary>A Valheim hammer: demolishes the part or station nearest the point aimed at.</summary>
    private void TakeDown(Vector3 at)
    {
        var part = Session.Changes.PiecesNear(at.X, at.Z, 1.6f)
            .OrderBy(pc => new Vector2(pc.X - at.X, pc.Z - at.Z).Length()).FirstOrDefault();
        var station = Session.Changes.Stations.Where(st => new Vector2(st.X - at.X, st.Z - at.Z).Length() <= 1.6f)
            .OrderBy(st => new Vector2(st.X - at.X, st.Z - at.Z).Length()).FirstOrDefault();
        // The station is taken only when it is strictly closer; on a tie the piece goes. Distances
        // use X and Z only, so height is ignored.
        if (station is not null && (part is null || new Vector2(station.X - at.X, station.Z - at.Z).Length() < new Vector2(part.X - at.X, part.Z - at.Z).Length()))
            Session.DemolishStation(station.Id);
        else if (part is not null)
            Session.Demolish(part.Id);
    }

    /// <summary>
    /// Shows the support of the piece under the aim: the smallest piece whose
    /// bounds hold the aimed point, checked a few times a second.
    /// </summary>
    private void ShowAimedSupport(System.Func<float, float, float> ground, double delta)
    {
        if ((_hoverTimer -= delta) > 0)
            return;
        // The timer is reset rather than added to, so checks come at most every 0.15 s however
        // long a frame is.
        _hoverTimer = 0.15;

        var data = Session.Main.Data;
        Valhalla.Core.Gameplay.PlacedPiece? hit = null;
        if (!MenuOpen && CameraRig.CursorWorldPoint() is Vector3 target && !OverUi)
        {
            var best = float.MaxValue;
            foreach (var pc in Session.Changes.PiecesNear(target.X, target.Z, 4f))
            {
                if (!data.BuildingPieces.TryGetValue(pc.Item, out var d))
                    continue;
                var box = Valhalla.Core.Gameplay.Support.BoundsOf(d, pc);
                // Bounds are widened by 0.15 on each side so aiming at a surface still counts.
                if (target.X < box.MinX - 0.15f || target.X > box.MaxX + 0.15f ||
                    target.Y < box.MinY - 0.15f || target.Y > box.MaxY + 0.15f ||
                    target.Z < box.MinZ - 0.15f || target.Z > box.MaxZ + 0.15f)
                    continue;
                // Of all boxes holding the aim, the smallest wins, so a small piece against a
                // large one is not hidden by it.
                var volume = (box.MaxX - box.MinX) * (box.MaxY - box.MinY) * (box.MaxZ - box.MinZ);
                if (volume < best)
                { best = volume; hit = pc; }
            }
        }

        if (hit is null)
        {
            if (_hovered is not null)
                Terrain!.ShowSupport(null);
            _hovered = null;
            return;
        }

        // Support is computed over all pieces within 40 units, but only the aimed piece's value is
        // shown; a piece missing from the result shows the default.
        var stresses = Valhalla.Core.Gameplay.Support.Compute(
            data, Session.Changes.PiecesNear(hit.X, hit.Z, 40f), ground);
        Terrain!.ShowSupport(new() { [hit.Id] = stresses.GetValueOrDefault(hit.Id) });
        _hovered = hit.Id;
    }

    /// <summary>
    /// A small ring where the aim ray meets a surface, laid flat against that
    /// surface.
    /// </summary>
    private void ShowMarker((Vector3 Point, Vector3 Normal)? hit)
    {
        if (hit is not var (point, normal))
        {
            if (_marker is not null)
                _marker.Visible = false;
            return;
        }
        if (_marker is null)
        {
            _marker = new MeshInstance3D
            {
                Mesh = new TorusMesh { InnerRadius = 0.07f, OuterRadius = 0.1f, Rings = 16, RingSegments = 6 },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                MaterialOverride = new StandardMaterial3D
                {
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    AlbedoColor = new Color(1.0f, 0.97f, 0.88f),
                },
            };
            AddChild(_marker);
        }
        var up = normal.Normalized();
        // When the normal is nearly vertical its cross with Up is close to zero, so a fixed axis
        // is used instead.
        var across = Mathf.Abs(up.Y) < 0.95f ? up.Cross(Vector3.Up).Normalized() : Vector3.Right;
        _marker.GlobalTransform = new Transform3D(
            new Basis(across, up, across.Cross(up)), point + up * 0.015f);
        _marker.Visible = true;
    }

    public override void _Input(InputEvent @event)
    {
        // Wheel clicks are counted only while a piece is in hand.
        if (!Active || MenuOpen || Selected is null)
            return;
        if (@event is InputEventMouseButton mb && mb.Pressed)
        {
            if (mb.ButtonIndex == MouseButton.WheelUp) _wheel++;
            else if (mb.ButtonIndex == MouseButton.WheelDown) _wheel--;
        }
    }

    private void RunScript(double delta)
    {
        // The first queued piece waits the initial 3 seconds, and each later one waits 0.5 s.
        if (Script.Count == 0) return;
        _scriptTimer -= delta;
        if (_scriptTimer > 0) return;
        _scriptTimer = 0.5; // Simulated delay between actions

        var (item, offset, quarterTurns, turn) = Script.Dequeue();

        var playerPos = Player!.GlobalPosition;
        // The origin is fixed at the first scripted piece, snapped down to a 2-unit grid, and kept
        // for all later pieces: a player at (5.3, -0.4) gives (4, 0, -2).
        _scriptOrigin ??= new Vector3(Mathf.Floor(playerPos.X / 2f) * 2f, 0, Mathf.Floor(playerPos.Z / 2f) * 2f);
        var flat = offset;
        flat.Y = 0;
        var worldPos = _scriptOrigin.Value + flat;
        var world = Session.Main.WorldTerrain;
        // Offset height counts in steps of 2 above the terrain under the piece, so offset Y 1 puts
        // it 2 above the ground.
        var targetPos = new Vector3(worldPos.X, world.HeightAt(worldPos.X, worldPos.Z) + offset.Y * 2f, worldPos.Z);

        // Quarter turns and turn adds sixteenths: 1 quarter turn with turn 2 gives 6, or 135°.
        Session.Build(item, targetPos, Vector3.Up, quarterTurns * 4 + turn, false, -1);
    }

    /// <summary>
    /// Where the view ray from the camera meets the sphere of the builder's
    /// reach around the eyes, so a piece can be drawn even when the cursor
    /// points at nothing close enough.
    /// </summary>
    private (Vector3 Point, Vector3 Normal) AtReach(Vector3 eye)
    {
        var (origin, dir) = CameraRig!.CursorRay();
        // Distance along the view ray t at which the ray meets the reach
        // sphere: |origin - eye + t*dir|^2 = AimReach^2.
        var oc = origin - eye;
        var b = dir.Dot(oc);
        var c = oc.LengthSquared() - AimReach * AimReach;
        // These roots of t² + 2bt + c = 0 hold when dir has unit length. The larger root is where
        // the ray leaves the reach sphere. When the ray misses the sphere, t = -b is the ray's
        // closest point to the eyes.
        var t = b * b - c >= 0 ? -b + Mathf.Sqrt(b * b - c) : -b;
        return (origin + dir * t, Vector3.Up);
    }

    /// <summary>
    /// The pointer is over a dialog or button: its place is in the menu, and
    /// the build ray must not go through it to the ground behind.
    /// </summary>
    private bool OverUi =>
        Input.MouseMode != Input.MouseModeEnum.Captured && GetViewport().GuiGetHoveredControl() is not null;

    /// <summary>The preview of the piece about to be placed.</summary>
    private void UpdateGhost(BuildingPieceDef? def)
    {
        if (def is null)
        {
            if (_ghost is not null) _ghost.Visible = false;
            return;
        }
        if (_ghost is null)
        {
            _ghost = new MeshInstance3D { CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(_ghost);
        }
        if (_ghostItem != def.Item)
        {
            var mesh = StructureMeshes.Piece(def, 0).Item1;
            _ghost.Mesh = mesh;
            // A mesh whose first surface has a ShaderMaterial keeps it; any other gets the plain
            // structure shader, since the tint is an instance shader parameter.
            _ghost.MaterialOverride = mesh.GetSurfaceCount() > 0 && mesh.SurfaceGetMaterial(0) is ShaderMaterial
                ? null
                : _plain;
            _ghostItem = def.Item;
        }
        _ghost.Visible = true;
    }
}
