using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>
/// The storage window: the station's contents in a grid on top and your own pack in a grid below it.
/// Clicking a stack in either asks the session to move that stack to the other side; a press is only a
/// request, and the next refresh shows what actually moved.
///
/// Both grids are built the same way. What differs is only which inventory the slots read from: the
/// station's on top, your pack's underneath, with the worn bag itself left out of the pack. The pack
/// sits in a scroll area because it can hold more rows than fit on screen.
/// </summary>
public partial class StoragePanel : PanelContainer
{
    const int Pixel = 3;     // same pixel scale as the rest of the interface
    const int Columns = 8;   // the size of a Valheim bag, and a row each already divides
    const int SlotSize = 72; // 24 px drawn at three times

    Texture2D _slot;
    Label _heading;
    Label _bagHeading;
    GridContainer _store;
    GridContainer _bag;
    ScrollContainer _scroll;

    public Session Session { get; set; }
    public PlacedStation Station { get; private set; }

    public override void _Ready()
    {
        Visible = false;
        // The panel is centred horizontally and sits a little above the vertical middle, growing
        // outward in every direction.
        AnchorLeft = AnchorRight = 0.5f; AnchorTop = AnchorBottom = 0.44f;
        GrowHorizontal = GrowDirection.Both; GrowVertical = GrowDirection.Both;
        _slot = InventoryPanel.Scaled("res://assets/ui/slot.png");
        AddThemeStyleboxOverride("panel", InventoryPanel.FrameFor(null));

        var column = new VBoxContainer();
        column.AddThemeConstantOverride("separation", 10);

        var head = new HBoxContainer();
        _heading = InventoryPanel.Text("", 24, dim: false);
        _heading.AddThemeFontOverride("font", InventoryPanel.Heading);
        _heading.AddThemeColorOverride("font_color", new Color(0.86f, 0.72f, 0.42f));
        _heading.AutowrapMode = TextServer.AutowrapMode.Off;
        head.AddChild(_heading);
        var hint = InventoryPanel.Text("klicka för att lägga i eller ta ut · E stänger", 13, dim: true);
        hint.AutowrapMode = TextServer.AutowrapMode.Off;
        hint.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        hint.HorizontalAlignment = HorizontalAlignment.Right;
        hint.VerticalAlignment = VerticalAlignment.Center;
        head.AddChild(hint);
        column.AddChild(head);

        _store = Grid();
        column.AddChild(_store);
        column.AddChild(new HSeparator());

        _bagHeading = InventoryPanel.Text("Packning", 15, dim: true);
        column.AddChild(_bagHeading);
        _bag = Grid();
        _scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _scroll.AddChild(_bag);
        column.AddChild(_scroll);

        AddChild(column);
    }

    static GridContainer Grid()
    {
        var grid = new GridContainer { Columns = Columns };
        grid.AddThemeConstantOverride("h_separation", 4);
        grid.AddThemeConstantOverride("v_separation", 4);
        return grid;
    }

    public void Open(PlacedStation station)
    {
        Station = station;
        Visible = true;
        Refresh();
    }

    public void Close()
    {
        Station = null;
        Visible = false;
    }

    public void Refresh()
    {
        // Does nothing while the panel is closed or before the session has Main.
        if (!Visible || Station == null || Session?.Main == null) return;
        GameData data = Session.Main.Data;
        Inventory store = Session.StoreOf(Station);
        int slots = Session.SlotsOf(Station.Item);

        var storeList = Stacks(store, bag: null);
        _heading.Text = $"{data.Items[Station.Item].Name}   {storeList.Count} / {slots}";
        // QueueFree removes the old slots at the end of the frame, so for the rest of this one the
        // grid holds old and new children together.
        foreach (var c in _store.GetChildren()) c.QueueFree();
        // Goes past the slot count when there are more stacks than slots, so every stack stays
        // visible and clickable.
        for (int i = 0; i < Mathf.Max(slots, storeList.Count); i++)
        {
            _store.AddChild(i < storeList.Count
                ? Slot(storeList[i].item, storeList[i].count, false)
                : Slot(null, 0, false));
        }

        string worn = Session.LocalWorn.GetValueOrDefault("bag");
        int capacity = Rules.BagSlots(data, Session.LocalWorn);
        var packList = Stacks(Session.LocalInventory, worn);
        _bagHeading.Text = $"Packning   {packList.Count} / {capacity}";
        foreach (var c in _bag.GetChildren()) c.QueueFree();
        // Empty slots are shown rather than collapsed, a row with nothing in it is the whole point,
        // it is space you have left rather than a grid that forgot its shape.
        int shown = Mathf.Max(capacity, (packList.Count + Columns - 1) / Columns * Columns);
        for (int i = 0; i < shown; i++)
        {
            _bag.AddChild(i < packList.Count
                ? Slot(packList[i].item, packList[i].count, true)
                : Slot(null, 0, true));
        }
        const int rows = 4, width = 622, heightOfCell = 76;
        // At most four rows set the scroll area's height; more rows scroll. 76 is one 72 px slot
        // plus the 4 px row gap.
        int rowsShown = Mathf.Min(rows, (shown + Columns - 1) / Columns);
        _scroll.CustomMinimumSize = new Vector2(width, rowsShown * heightOfCell);
    }

    /// <summary>
    /// Every item in one inventory split into stacks of at most its stack size, because that is what
    /// one click moves. Ordered by category and then by name so the same thing stays put between
    /// refreshes, an inventory is a map so the raw order of a grid built straight off it moves about
    /// with the rest of it.
    /// </summary>
    List<(string item, int count)> Stacks(Inventory inventory, string bag)
    {
        GameData data = Session.Main.Data;
        var list = new List<(string item, int count)>();
        foreach (var (item, count) in inventory.Counts
                     .OrderBy(kv => data.Items[kv.Key].Category).ThenBy(kv => data.Items[kv.Key].Name))
        {
            int left = count - (item == bag ? 1 : 0); // the worn bag is not something you pack
            // At least 1, so an item with a zero or negative stack size still advances the loop
            // instead of spinning forever.
            int pile = Mathf.Max(1, data.Items[item].Stack);
            // Splits a count into full stacks plus a remainder: 25 with a stack size of 10 gives
            // 10, 10 and 5.
            while (left > 0) { list.Add((item, Mathf.Min(pile, left))); left -= pile; }
        }
        return list;
    }

    Control Slot(string item, int count, bool into)
    {
        // No slot takes keyboard focus.
        var button = new Button { CustomMinimumSize = new Vector2(SlotSize, SlotSize), FocusMode = Control.FocusModeEnum.None };
        button.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
        var styleBox = new StyleBoxTexture { Texture = _slot };
        button.AddThemeStyleboxOverride("normal", styleBox);
        button.AddThemeStyleboxOverride("pressed", styleBox);
        button.AddThemeStyleboxOverride("hover", new StyleBoxTexture
            { Texture = _slot, ModulateColor = new Color(1.35f, 1.30f, 1.20f) });
        // An empty slot gets no press handler, so clicking it does nothing.
        if (item == null) return button;

        ItemDef def = Session.Main.Data.Items[item];
        button.TooltipText = $"{def.Name}\n{(into ? "Klicka för att lägga i tunnan" : "Klicka för att ta ut")}";

        var icon = InventoryPanel.Icon(item);
        if (icon != null)
        {
            var art = new TextureRect { Texture = icon, Position = new Vector2(4, 4), Size = new Vector2(64, 64),
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered };
            art.TextureFilter = CanvasItem.TextureFilterEnum.Nearest;
            // Ignored so the click passes through to the button underneath. The same applies to
            // the name and count labels.
            art.MouseFilter = Control.MouseFilterEnum.Ignore;
            button.AddChild(art);
        }
        else
        {
            var label = InventoryPanel.Text(def.Name, 11, dim: false);
            // Three times the 2 px inset is 6 px.
            label.Position = new Vector2(2, 2) * Pixel;
            label.Size = new Vector2(60, 52);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            button.AddChild(label);
        }
        if (count > 1)
        {
            var number = InventoryPanel.Text(count.ToString(), 13, dim: false);
            number.AutowrapMode = TextServer.AutowrapMode.Off;
            number.HorizontalAlignment = HorizontalAlignment.Right;
            number.Position = new Vector2(4, 48);
            number.Size = new Vector2(62, 20);
            number.MouseFilter = Control.MouseFilterEnum.Ignore;
            button.AddChild(number);
        }
        // Copied now so the press handler never reads Station, which Close sets to null while
        // slots may still be on screen.
        long id = Station.Id;
        // into is true only for pack slots, so a pack press moves into the store and a store press
        // moves out. The count sent is the shown stack.
        button.Pressed += () => Session.MoveStore(id, item, count, into);
        return button;
    }
}
