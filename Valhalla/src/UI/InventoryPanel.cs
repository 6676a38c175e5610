/*
 * Builds and redraws a Godot inventory panel showing the worn gear and held item, learned skills,
 * and a grid of bag stacks, with the panel's backdrop chosen by the worn bag. _Ready builds the
 * fixed control tree once. Refresh then clears and rebuilds the equipment cells, the stack grid
 * and the skill list from the Session's local hand, worn map, inventory counts and skills. Slot
 * makes each cell and routes clicks on holdable or wearable items to Session.Equip. Static helpers
 * scale art by Pixel with nearest-neighbour filtering, cache item icons and style labels for reuse
 * by other UI code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>
/// The player's pack and worn gear. Equipment slots and skills on the left, the bag's
/// own grid on the right. The carried bag is also the background that the list is drawn on.
/// Clicking holds an item, puts a garment on or takes it off, as the rules allow.
/// </summary>
public partial class InventoryPanel : PanelContainer
{
    /// <summary>
    /// Pixel is the integer upscale for all UI art, so SlotSize is a 24-pixel source slot drawn at
    /// 72 screen pixels; Columns fixes the bag grid's width.
    /// </summary>
    private const int Pixel = 3, Columns = 8, SlotSize = 24 * Pixel;

    public Session? Session { get; set; }

    /// <summary>
    /// Shared by every panel; it stores null for items with no icon file, so each item id is
    /// checked against the resources only once.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Icons = new();
    private Texture2D? _slot, _slotHand;
    private GridContainer _grid = null!, _equipment = null!;
    private Label _heading = null!;
    private ScrollContainer _scroll = null!;
    private VBoxContainer _skills = null!;

    /// <summary>
    /// The order here is the order of the two-column equipment grid: hand and bag, then head and
    /// chest, back and legs, then feet. The second value is the label shown above each cell.
    /// </summary>
    private static readonly (string Place, string Swedish)[] Places =
    {
        ("hand", "Handen"), ("bag", "Väska"),
        ("head", "Huvud"), ("chest", "Kropp"), ("back", "Rygg"), ("legs", "Ben"), ("feet", "Fötter"),
    };

    // Knapsacks, least to most: their sprites are on one strip in that order.
    private static readonly string[] Bags = { "leather_pouch", "satchel", "backpack", "travel_pack" };
    /// <summary>
    /// Loaded lazily by FrameFor the first time a known bag is drawn.
    /// </summary>
    private static Texture2D? _bags;

    /// <summary>
    /// Loaded once, when the class's static fields are initialised.
    /// </summary>
    internal static readonly FontFile Heading = GD.Load<FontFile>("res://assets/fonts/Metamorphous-Regular.ttf");

    public override void _Ready()
    {
        // The panel starts hidden until Toggle. Its anchors pin a point at half the width and 44%
        // of the height, and growing both ways keeps it centred on that point as its content
        // changes size.
        Visible = false;
        AnchorLeft = AnchorRight = 0.5f;
        AnchorTop = AnchorBottom = 0.44f;
        GrowHorizontal = GrowVertical = GrowDirection.Both;
        // Both slot frames are scaled once here, and every Slot call reuses them.
        _slot = Scaled("res://assets/ui/slot.png");
        _slotHand = Scaled("res://assets/ui/slot_hand.png");

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);

        var head = new HBoxContainer();
        _heading = Text("Packning", 24);
        _heading.AddThemeFontOverride("font", Heading);
        _heading.AddThemeColorOverride("font_color", new Color(0.86f, 0.72f, 0.42f));
        _heading.AutowrapMode = TextServer.AutowrapMode.Off;
        head.AddChild(_heading);
        var hint = Text("Tab · klicka på verktyg och vapen för att hålla dem, på kläder för att ta på dem", 13, dim: true);
        hint.AutowrapMode = TextServer.AutowrapMode.Off;
        hint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        hint.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(hint);
        column.AddChild(head);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 22);

        var leftColumn = new VBoxContainer { CustomMinimumSize = new Vector2(152, 0) };
        leftColumn.AddThemeConstantOverride("separation", 6);
        _equipment = new GridContainer { Columns = 2 };
        _equipment.AddThemeConstantOverride("h_separation", 8);
        _equipment.AddThemeConstantOverride("v_separation", 2);
        leftColumn.AddChild(_equipment);
        leftColumn.AddChild(new HSeparator());
        leftColumn.AddChild(Text("Färdigheter", 15, dim: true));
        _skills = new VBoxContainer();
        leftColumn.AddChild(_skills);
        row.AddChild(leftColumn);

        _grid = new GridContainer { Columns = Columns };
        _grid.AddThemeConstantOverride("h_separation", 4);
        _grid.AddThemeConstantOverride("v_separation", 4);
        // Only vertical scrolling is allowed; Refresh sets the width so that exactly Columns slots
        // fit.
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _scroll.AddChild(_grid);
        row.AddChild(_scroll);

        column.AddChild(row);
        AddChild(column);
    }

    /// <summary>Show or hide the panel; refreshes it when shown.</summary>
    public void Toggle() { Visible = !Visible; if (Visible) Refresh(); }

    // The bag, remembered so the background only repaints when it really changes.
    private string? _frameFor = "";

    /// <summary>Redraw from the player's own account of things.</summary>
    public void Refresh()
    {
        // Nothing is rebuilt while hidden, because Toggle calls Refresh right after showing the
        // panel.
        if (!Visible || Session?.Main == null)
            return;
        var data = Session.Main.Data;
        string? held = Session.LocalHand;
        var worn = Session.LocalWorn;

        foreach (Node child in _equipment.GetChildren())
            child.QueueFree();
        foreach ((string place, string name) in Places)
        {
            var cell = new VBoxContainer();
            cell.AddThemeConstantOverride("separation", 0);
            cell.AddChild(Text(name, 12, dim: true));
            // The hand cell reads LocalHand, and every other place looks itself up in the worn
            // map, where a missing key gives an empty cell. Passing true gives every equipment
            // cell the hand frame.
            cell.AddChild(Slot(place == "hand" ? held : worn.GetValueOrDefault(place), 0, true));
            _equipment.AddChild(cell);
        }

        string? wornBag = worn.GetValueOrDefault("bag");
        int capacity = Rules.BagSlots(data, worn);
        // _frameFor starts as an empty string, not null, so even a first Refresh with no bag
        // installs the plain frame.
        if (wornBag != _frameFor)
        {
            _frameFor = wornBag;
            AddThemeStyleboxOverride("panel", FrameFor(wornBag));
        }

        // Split each count into stacks of at most the item's stack size.
        var stacks = new List<(string Item, int Count)>();
        // Stacks are ordered by item category, then by name, and every key must exist in
        // data.Items.
        foreach ((string item, int many) in Session.LocalInventory.Counts
                     .OrderBy(kv => data.Items[kv.Key].Category).ThenBy(kv => data.Items[kv.Key].Name))
        {
            // The worn bag's own unit is left out because it shows in the bag slot. A stack size
            // below 1 counts as 1. For example, 50 items with a stack size of 20 give stacks of
            // 20, 20 and 10.
            int left = many - (item == wornBag ? 1 : 0), per = Math.Max(1, data.Items[item].Stack);
            while (left > 0)
            {
                stacks.Add((item, Math.Min(per, left)));
                left -= per;
            }
        }
        // The count can exceed capacity, since the grid below still shows every stack.
        _heading.Text = $"{(wornBag != null ? data.Items[wornBag].Name : "Utan väska")}   {stacks.Count} / {capacity}";

        foreach (Node child in _grid.GetChildren())
            child.QueueFree();

        // The grid has at least capacity cells, and overflow is rounded up to whole rows. With
        // capacity 12, 19 stacks give (19+7)/8*8 = 24 cells, while 5 stacks give 12.
        int cells = Math.Max(capacity, (stacks.Count + Columns - 1) / Columns * Columns);
        for (int i = 0; i < cells; i++)
            _grid.AddChild(i < stacks.Count
                ? Slot(stacks[i].Item, stacks[i].Count, stacks[i].Item == held || worn.Values.Contains(stacks[i].Item))
                : Slot(null, 0, false));

        // At most five rows are visible before scrolling. The width is 8 × 76 − 4 = 604 for slots
        // and gaps, plus 18, which gives 622. Three rows give a height of 228.
        int rows = Math.Min(5, (cells + Columns - 1) / Columns);
        _scroll.CustomMinimumSize = new Vector2(Columns * (SlotSize + 4) - 4 + 18, rows * (SlotSize + 4));

        foreach (Node child in _skills.GetChildren())
            child.QueueFree();
        // A skill is listed once it has a level above zero or any experience entry, even at level
        // 0.
        foreach (SkillDef skill in data.Skills.Values)
        {
            int level = Session.LocalSkills.Level(skill.Id);
            if (level > 0 || Session.LocalSkills.Experience.ContainsKey(skill.Id))
                _skills.AddChild(Text($"{skill.Name}  {level}", 14));
        }
    }

    /// <summary>One slot: the framed cell, the item in it, its count. Uses the hand frame when the item is held or worn.</summary>
    private Control Slot(string? item, int count, bool held)
    {
        // This is only reached from Refresh, after its check that Session.Main is set.
        GameData data = Session!.Main!.Data;
        var cell = new Button
        {
            CustomMinimumSize = new Vector2(SlotSize, SlotSize),
            FocusMode = Control.FocusModeEnum.None,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
        };
        // Normal and pressed share one stylebox. Hover brightens the same frame with a modulate
        // above 1.
        var frame = new StyleBoxTexture { Texture = held ? _slotHand : _slot };
        cell.AddThemeStyleboxOverride("normal", frame);
        cell.AddThemeStyleboxOverride("pressed", frame);
        cell.AddThemeStyleboxOverride("hover", new StyleBoxTexture { Texture = held ? _slotHand : _slot, ModulateColor = new Color(1.35f, 1.3f, 1.2f) });
        // Empty cells get no tooltip and no click handler.
        if (item == null)
            return cell;

        ItemDef def = data.Items[item];
        // Wearing takes precedence, so an item that could be both worn and held is treated only as
        // a garment. The held flag picks between the take-off and put-on wording.
        bool wearable = Rules.WornSlot(def) != null;
        bool grabbable = !wearable && Rules.CanHold(def);
        cell.TooltipText = wearable
            ? $"{def.Name}\n{(held ? "Klicka för att ta av" : "Klicka för att ta på")}"
            : grabbable ? $"{def.Name}\n{(held ? "Klicka för att lägga undan" : "Klicka för att hålla")}" : def.Name;
        // The icon is inset Pixel+1 = 4 pixels on each side, filling a 64×64 area. Items without
        // an icon show their name instead. Both ignore the mouse so clicks reach the button.
        if (Icon(item) is { } icon)
        {
            var img = new TextureRect
            {
                Texture = icon,
                Position = new Vector2(Pixel + 1, Pixel + 1),
                Size = new Vector2(SlotSize - 2 * (Pixel + 1), SlotSize - 2 * (Pixel + 1)),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            cell.AddChild(img);
        }
        else
        {
            Label name = Text(def.Name, 11);
            name.Position = new Vector2(Pixel * 2, Pixel * 2);
            name.Size = new Vector2(SlotSize - Pixel * 4, SlotSize - Pixel * 6 - 2);
            name.HorizontalAlignment = HorizontalAlignment.Center;
            name.MouseFilter = Control.MouseFilterEnum.Ignore;
            cell.AddChild(name);
        }
        // The count shows only for more than one item, and equipment cells pass 0.
        if (count > 1)
        {
            Label number = Text(count.ToString(), 13);
            number.AutowrapMode = TextServer.AutowrapMode.Off;
            number.HorizontalAlignment = HorizontalAlignment.Right;
            number.Position = new Vector2(Pixel + 1, SlotSize - Pixel * 8);
            number.Size = new Vector2(SlotSize - Pixel * 2 - 4, 20);
            number.MouseFilter = Control.MouseFilterEnum.Ignore;
            cell.AddChild(number);
        }

        // Both wearing and holding go through the same Session.Equip call with the captured item
        // id.
        if (grabbable || wearable)
            cell.Pressed += () => Session.Equip(item);
        return cell;
    }

    /// <summary>
    /// How the bag is drawn: the board it is carried as, with one of the four knapsacks on it,
    /// scaled like every other UI art.
    /// </summary>
    internal static StyleBox FrameFor(string? bag)
    {
        // A null or unlisted bag gives index -1 and falls back to the plain StartScreen frame,
        // with 42-pixel top and bottom content margins.
        int i = Array.IndexOf(Bags, bag);
        if (i < 0)
        {
            var plain = StartScreen.Frame();
            plain.ContentMarginTop = plain.ContentMarginBottom = 42;
            return plain;
        }
        // On the scaled strip each knapsack fills a 192-pixel square at x = i × 192, so "backpack"
        // (index 2) starts at 384. Its 42-pixel borders stay fixed, and the middle tiles to fit
        // the panel.
        _bags ??= Scaled("res://assets/ui/bags.png");
        const int cell = 64 * Pixel, art = cell, border = 42;
        var style = new StyleBoxTexture
        {
            Texture = _bags,
            RegionRect = new Rect2(i * cell, 0, art, art),
            TextureMarginLeft = border, TextureMarginRight = border, TextureMarginTop = border, TextureMarginBottom = border,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile,
            AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Tile,
            ContentMarginLeft = 39, ContentMarginRight = 39, ContentMarginTop = 36, ContentMarginBottom = 36,
        };
        return style;
    }

    /// <summary>The item's icon, cached; null when there is none.</summary>
    internal static Texture2D? Icon(string item)
    {
        // A lookup that finds nothing stores null, so missing icons are not searched for again.
        if (!Icons.TryGetValue(item, out Texture2D? texture))
            Icons[item] = texture = ResourceLoader.Exists($"res://assets/icons/{item}.png")
                ? GD.Load<Texture2D>($"res://assets/icons/{item}.png")
                : null;
        return texture;
    }

    internal static Texture2D Scaled(string path)
    {
        // Resize needs an uncompressed image. Nearest filtering keeps hard pixel edges, so a 24×24
        // source becomes 72×72.
        Image image = GD.Load<Texture2D>(path).GetImage();
        image.Decompress();
        image.Resize(image.GetWidth() * Pixel, image.GetHeight() * Pixel, Image.Interpolation.Nearest);
        return ImageTexture.CreateFromImage(image);
    }

    internal static Label Text(string text, int size, bool dim = false)
    {
        // Labels wrap by default, and callers turn wrapping off where the text must stay on one
        // line.
        var l = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        l.AddThemeFontSizeOverride("font_size", size);
        l.AddThemeColorOverride("font_color", dim ? new Color(0.72f, 0.66f, 0.56f) : new Color(0.95f, 0.9f, 0.8f));
        l.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.8f));
        return l;
    }
}
