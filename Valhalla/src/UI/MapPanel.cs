using System.Linq;
using System.Threading.Tasks;
using Godot;
using Valhalla.Core.World;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>
/// The world map: the whole island at once, zoomable down to the
/// block — properly, not blurred. You don’t scroll the texture, you
/// look through it: ONE image of the whole world is stretched to the
/// panel, then at close zoom the visible window is re-rendered
/// straight from the generator at screen resolution, on a thread,
/// and swapped in when ready. Holding still renders more; wheel to
/// zoom about the cursor; drag to pan; click to travel there.
/// </summary>
public partial class MapPanel : Control
{
    public Session? Session { get; set; }
    public TerrainGenerator? Terrain { get; set; }

    const int Pixels = 512;          // the whole world
    const int DetailPixels = 768;    // the window, rendered deep
    const float MaxZoom = 16f;

    ImageTexture? _whole, _detail;   // whole-world / detail render
    Control _overlay;
    Label _hint;
    float _zoom = 1;
    double _sinceChange;
    Vector2 _center = new(0.5f, 0.5f);   // the view centre, in 0..1 map coords
    Rect2 _detailArea;               // which map pixels the detail covers
    bool _rendering;
    Vector2? _pressedAt;
    bool _dragged;

    public override void _Ready()
    {
        Visible = false;
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;

        AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, .6f),
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1,
        });

        _overlay = new Control
        {
            MouseFilter = MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1,
            ClipContents = true,
        };
        _overlay.Draw += DrawMap;
        AddChild(_overlay);

        _hint = new Label
        {
            Text = "Hjulet zoomar · dra för att flytta · klicka för att resa dit · M stänger",
            AnchorLeft = .5f, AnchorRight = .5f,
            AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = -300, OffsetRight = 300, OffsetTop = -44,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        _hint.AddThemeFontSizeOverride("font_size", 17);
        AddChild(_hint);
    }

    /// <summary>Set before opening: the zoom to open at — so walking up to the edge of a zone chunk can zoom into the world.</summary>
    public static float StartZoom { get; set; }

    public void Toggle()
    {
        Visible = !Visible;
        if (Visible && StartZoom > 1 && Terrain is not null)
        {
            var me = Session?.CombatTargets().FirstOrDefault(t => t.Peer == Session.LocalId);
            if (me is { } t)
            {
                var (x, z) = WorldMapImage.ToMap(Terrain, t.Position.X, t.Position.Z);
                _zoom = StartZoom;
                _center = new(x, z);
                Clamp();
                // StartZoom is consumed only once the local player was found.
                StartZoom = 0;
            }
        }
        if (Visible && _whole is null && Terrain is not null)
        {
            // The whole-world image is rendered once, on the main thread, at the first opening
            // with terrain.
            var whole = WorldMapImage.Render(Terrain, Pixels);
            _whole = ImageTexture.CreateFromImage(Image.CreateFromData(Pixels, Pixels, false, Image.Format.Rgb8, whole));
        }
    }

    // ---- the view ------------------------------------------------

    /// <summary>The panel’s square on screen.</summary>
    Rect2 MapRect()
    {
        var size = GetViewportRect().Size;
        float s = Mathf.Min(size.X, size.Y) * .86f;
        return new Rect2((size - new Vector2(s, s)) / 2, new Vector2(s, s));
    }

    /// <summary>The visible window of the world, in map coords 0..1.</summary>
    Rect2 View()
    {
        float w = 1f / _zoom;
        return new Rect2(_center - new Vector2(w, w) / 2, new Vector2(w, w));
    }

    /// <summary>Map coords (0..1) to screen, through the view.</summary>
    Vector2 ScreenOfUv(Vector2 uv)
    {
        var mr = MapRect();
        var v = View();
        return mr.Position + (uv - v.Position) / v.Size * mr.Size;
    }

    Vector2 UvOfScreen(Vector2 at)
    {
        var mr = MapRect();
        var v = View();
        return v.Position + (at - mr.Position) / mr.Size * v.Size;
    }

    Vector2 ScreenOf(float x, float z)
    {
        var (mx, my) = WorldMapImage.ToMap(Terrain!, x, z);
        return ScreenOfUv(new Vector2(mx, my));
    }

    void Clamp()
    {
        _zoom = Mathf.Clamp(_zoom, 1, MaxZoom);
        // w is half the view width, so at zoom 1 the centre is pinned to 0.5.
        float w = .5f / _zoom;
        _center = new Vector2(
            Mathf.Clamp(_center.X, w, 1 - w),
            Mathf.Clamp(_center.Y, w, 1 - w));
        _sinceChange = 0;
    }

    public override void _Process(double delta)
    {
        if (!Visible) return;
        Position = Vector2.Zero;
        Size = GetViewportRect().Size;
        _sinceChange += delta;
        // Redrawn every frame because players move.
        _overlay.QueueRedraw();

        var v = View();
        // The detail counts as current only if it encloses the view and is at most 1.6 view-widths
        // wide. A fresh render is 1.5 wide, so one wheel step in (1.5 × 1.25 ≈ 1.88) asks for a
        // sharper one.
        bool covered = _detail is not null && _detailArea.Encloses(v) && _detailArea.Size.X <= v.Size.X * 1.6f;
        // Holding still for a quarter second is required, because Clamp resets _sinceChange on
        // every zoom or pan. _rendering keeps at most one render in flight.
        if (_zoom > 1.5f && !covered && !_rendering && _sinceChange > .25 && Terrain is { } terrain)
        {
            // Render the window plus a margin, so a little panning costs nothing.
            var area = v.Grow(v.Size.X * .25f);
            // Only the position is clamped, which keeps the window inside 0..1. The size fits
            // because zoom > 1.5 makes 1.5 / zoom < 1.
            area = new Rect2(area.Position.Clamp(Vector2.Zero, Vector2.One - area.Size), area.Size);
            _rendering = true;
            float size = terrain.Map.Size;
            // The thread uses only the captured terrain, area and size, never fields that may
            // change meanwhile.
            Task.Run(() =>
            {
                // Map coords 0..1 become world units centred on the origin, so u = 0.25 on a
                // 1000-wide map gives -250.
                var rgb = WorldMapImage.Render(terrain, DetailPixels,
                    (area.Position.X - .5f) * size, (area.Position.Y - .5f) * size,
                    area.Size.X * size);
                // The texture is built and swapped on the main thread. _detailArea records the
                // area that was actually rendered, not the view at finish time.
                Callable.From(() =>
                {
                    _detail = ImageTexture.CreateFromImage(Image.CreateFromData(DetailPixels, DetailPixels, false, Image.Format.Rgb8, rgb));
                    _detailArea = area;
                    _rendering = false;
                }).CallDeferred();
            });
        }
    }

    void DrawMap()
    {
        if (Terrain is null || _whole is null) return;
        var mr = MapRect();
        var v = View();

        // The whole world first — and when zoomed in, the re-rendered detail
        // stands where its window is; the region outside it stays coarser.
        _overlay.DrawTextureRectRegion(_whole, mr,
            new Rect2(v.Position * Pixels, v.Size * Pixels));
        if (_detail is not null && _zoom > 1.5f && _detailArea.Intersects(v))
        {
            var seen = _detailArea.Intersection(v);
            var screen = new Rect2(ScreenOfUv(seen.Position), ScreenOfUv(seen.End) - ScreenOfUv(seen.Position));
            var src = new Rect2((seen.Position - _detailArea.Position) / _detailArea.Size * DetailPixels,
                                seen.Size / _detailArea.Size * DetailPixels);
            _overlay.DrawTextureRectRegion(_detail, screen, src);
        }

        var font = ThemeDB.FallbackFont;
        foreach (var p in Terrain.Map.Places)
        {
            var at = ScreenOf(p.Position.X, p.Position.Y);
            // Places just outside the panel are still drawn so their labels can enter from the
            // edge. The overlay clips them.
            if (!mr.Grow(40).HasPoint(at)) continue;
            var col = p.Place.Kind switch
            {
                "spawn" => Colors.White,
                "village" => new Color(.98f, .82f, .35f),
                _ => new Color(.9f, .3f, .25f),
            };
            _overlay.DrawCircle(at, 6, new Color(0, 0, 0, .8f));
            _overlay.DrawCircle(at, 4.5f, col);
            _overlay.DrawString(font, at + new Vector2(9, 5), p.Place.Name,
                HorizontalAlignment.Left, -1, 15, new Color(1, .97f, .9f));
        }
        if (Session is null) return;
        foreach (var (id, pos, _) in Session.CombatTargets())
        {
            var at = ScreenOf(pos.X, pos.Z);
            if (!mr.HasPoint(at)) continue;
            bool me = id == Session.LocalId;
            _overlay.DrawCircle(at, me ? 8 : 6, new Color(0, 0, 0, .85f));
            _overlay.DrawCircle(at, me ? 6 : 4.5f, me ? new Color(.35f, .85f, 1) : new Color(.6f, 1f, .5f));
        }
    }

    // ---- navigation ---------------------------------------------

    public override void _GuiInput(InputEvent @event)
    {
        if (Terrain is null) return;
        var mr = MapRect();

        if (@event is InputEventMouseButton b && b.Pressed &&
            (b.ButtonIndex == MouseButton.WheelUp || b.ButtonIndex == MouseButton.WheelDown))
        {
            if (mr.HasPoint(b.Position))
            {
                // Zoom toward the cursor, which is the thing to look at.
                var under = UvOfScreen(b.Position);
                var anchor = (b.Position - mr.Position) / mr.Size;   // 0..1 across the panel
                _zoom *= b.ButtonIndex == MouseButton.WheelUp ? 1.25f : 1 / 1.25f;
                // Zoom is clamped before the centre is computed, since the formula needs the final
                // zoom.
                _zoom = Mathf.Clamp(_zoom, 1, MaxZoom);
                // This keeps the point under the cursor fixed. With anchor 0.75, under sits 0.25 /
                // zoom right of the new centre, which is still three quarters across the panel.
                _center = under - (anchor - new Vector2(.5f, .5f)) / _zoom;
                Clamp();
                AcceptEvent();
            }
        }
        else if (@event is InputEventMouseButton d && d.ButtonIndex == MouseButton.Left)
        {
            if (d.Pressed)
            {
                _pressedAt = d.Position;
                _dragged = false;
            }
            else
            {
                // _pressedAt is null when the press began outside this panel, so only a press and
                // release here with no drag travels.
                if (_pressedAt is not null && !_dragged && mr.HasPoint(d.Position) && Session is not null)
                {
                    var (mx, my) = UvOfScreen(d.Position);
                    var (x, z) = WorldMapImage.ToWorld(Terrain, mx, my);
                    Session.Teleport(new Vector2(x, z));
                    Visible = false;
                }
                _pressedAt = null;
            }
            AcceptEvent();
        }
        else if (_pressedAt is Vector2 press && @event is InputEventMouseMotion m)
        {
            // Moves of up to 5 pixels still count as a click.
            if (!_dragged && m.Position.DistanceTo(press) > 5) _dragged = true;
            if (_dragged)
            {
                // Pixels become map units: dividing by the panel size gives a fraction of the
                // panel, and the panel spans 1 / zoom. Subtracting makes the map follow the
                // cursor.
                _center -= m.Relative / mr.Size / _zoom;
                Clamp();
            }
            AcceptEvent();
        }
    }
}
