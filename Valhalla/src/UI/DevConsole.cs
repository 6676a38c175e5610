/*
 * A Godot canvas layer that builds an in-game developer panel in code. The panel holds rows of
 * buttons, drop-downs and spin boxes, a filterable item list, a short output log and a command
 * line. Every click, selection and typed line becomes a text command that Run passes to
 * Session.RunDev, and Session's DevOutput event feeds Print, which keeps the log and resyncs the
 * three toggle buttons. The Å or section key shows or hides the panel, and while it is open the
 * game's own action bindings are taken out of the InputMap and parked until it closes. Session and
 * Data must be set before _Ready, because Data is read there.
 */
using Godot;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Dev;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>Utvecklarläget som fel och prov behöver: öppnas med Å genom hela spelet, gör
/// allt med klick och med kommandon — godläge, sak, väder, djur, platser och klockan.</summary>
public partial class DevConsole : CanvasLayer
{
    /// <summary>
    /// May be null: commands are then echoed but not run, and the place lists stay empty.
    /// </summary>
    public Session Session { get; set; }
    /// <summary>
    /// Dereferenced without null checks in _Ready, FillItems and Complete, so it must be assigned
    /// before the node enters the tree.
    /// </summary>
    public Valhalla.Core.Data.GameData Data { get; set; }

    Control _panel;
    LineEdit _line;
    LineEdit _itemFilter;
    ItemList _items;
    SpinBox _itemAmount, _creatureCount;
    OptionButton _weather, _creature, _place;
    Label _output;
    Button _god, _free, _fast;
    /// <summary>
    /// Every submitted line in order, duplicates included; _historyAt is the browsing position,
    /// where Count means "past the newest entry".
    /// </summary>
    readonly List<string> _history = new();
    /// <summary>
    /// Keeps at most 40 output lines, of which only the last five are shown.
    /// </summary>
    readonly List<string> _log = new();
    int _historyAt;

    /// <summary>
    /// Usable only after _Ready, since _panel is created there.
    /// </summary>
    public bool Open => _panel.Visible;

    // Spelets egna knappar bort medan konsolen har ordet; när den stängs får spelet dom tillbaka.
    readonly Dictionary<string, Godot.Collections.Array<InputEvent>> _parked = new();

    public override void _Ready()
    {
        Layer = 30;
        var data = Data;
        // Stretched across the top of the screen as a 560-pixel strip, hidden until toggled.
        _panel = new PanelContainer { AnchorRight = 1, AnchorBottom = 0, OffsetBottom = 560, Visible = false };
        _panel.AddThemeStyleboxOverride("panel", StartScreen.Frame());
        AddChild(_panel);
        var v = new VBoxContainer();
        v.AddThemeConstantOverride("separation", 8);
        _panel.AddChild(v);
        v.AddChild(StartScreen.MakeLabel("Utvecklarläge  ·  Å stänger  ·  help visar alla kommandon", 18, StartScreen.Gold));

        var world = Row(v);
        _god = Toggle(world, "Godläge", "god");
        _free = Toggle(world, "Bygg gratis", "free");
        _fast = Toggle(world, "Snabb tid", "fast");
        Act(world, "Läk", "heal");
        world.AddChild(Small("Klockan"));
        // Each hour button sends for example "hour 18"; {h:00} pads 6 to "06" on the label and in
        // the command.
        foreach (var h in new[] { 6, 12, 18, 22 })
            Act(world, $"{h:00}", $"hour {h}");
        world.AddChild(Small("Väder"));
        // "auto" comes first, then the weather keys; picking one sends "weather <name>".
        _weather = Options(world, new[] { "auto" }.Concat(data.Weather.Keys));
        _weather.ItemSelected += i => Run("weather " + _weather.GetItemText((int)i));

        var beings = Row(v);
        beings.AddChild(Small("Djur"));
        _creature = Options(beings, data.Creatures.Keys.OrderBy(k => k));
        _creatureCount = Spin(beings, 1, 12);
        // The lambda is evaluated at click time, so it uses the current selection and count, e.g.
        // goblin and 3 give "spawn goblin:3".
        Act(beings, "Kalla fram", () => $"spawn {_creature.GetItemText(_creature.Selected)}:{(int)_creatureCount.Value}");
        beings.AddChild(Small("Plats"));
        // Places are read only once, here; without a session or map the list stays empty.
        _place = Options(beings, Session?.Main?.WorldTerrain?.Map.Places.Select(p => p.Place.Id) ?? Enumerable.Empty<string>());
        Act(beings, "Flytta dit", () => "tp " + _place.GetItemText(_place.Selected));

        var give = Row(v);
        give.AddChild(Small("Ge"));
        _itemFilter = Field(give, "Sök sak (namn eller id)");
        // Every keystroke rebuilds the whole item list.
        _itemFilter.TextChanged += _ => FillItems();
        _itemAmount = Spin(give, 1, 999);
        _items = new ItemList { CustomMinimumSize = new Vector2(0, 120), SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MaxColumns = 8, SameColumnWidth = true };
        _items.AddThemeFontSizeOverride("font_size", 15);
        _items.ItemActivated += Give;
        // A single click only selects; giving needs activation (double click or Enter), which goes
        // to Give.
        _items.ItemClicked += (i, _, __) => _items.Select((int)i);
        v.AddChild(_items);
        FillItems();

        _output = new Label { CustomMinimumSize = new Vector2(0, 96), VerticalAlignment = VerticalAlignment.Bottom, ClipText = true };
        _output.AddThemeFontSizeOverride("font_size", 15);
        _output.AddThemeColorOverride("font_color", StartScreen.Text);
        v.AddChild(_output);

        _line = Field(v, "Kommando, t.ex. give iron_sword:1, tp 120,-40, spawn goblin:3 (Tab fyller i, ↑ förra)");
        _line.TextSubmitted += text =>
        {
            Run(text);
            _line.Clear();
        };
        _line.GuiInput += LineKeys;
        // Subscribed only if Session exists at this point; _ExitTree unsubscribes under the same
        // condition.
        if (Session != null) Session.DevOutput += Print;
    }

    public override void _ExitTree()
    {
        if (Session != null) Session.DevOutput -= Print;
        // Without this, leaving the tree while open would leave every game action with no bound
        // events.
        if (Open) ReleaseGameInput();
    }

    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            // Either the typed character å/Å or the section key, by logical or physical code,
            // toggles the panel; echo repeats are ignored so holding the key does not flicker.
            if (key.Unicode is 'å' or 'Å' || key.Keycode == Key.Section || key.PhysicalKeycode == Key.Section)
            {
                Toggle();
                // _Input runs before GUI input, so marking the key handled keeps it from being
                // typed into the command line.
                GetViewport().SetInputAsHandled();
            }
            else if (Open && key.Keycode == Key.Escape)
            {
                Toggle();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public void ShowNow()
    {
        // Opens but never closes, unlike Toggle.
        if (!Open) Toggle();
    }

    void Toggle()
    {
        _panel.Visible = !_panel.Visible;
        if (_panel.Visible)
        {
            HoldGameInput();
            _line.GrabFocus();
            ShowStates();
        }
        else
        {
            ReleaseGameInput();
            _line.ReleaseFocus();
        }
    }

    void HoldGameInput()
    {
        foreach (var name in InputMap.GetActions())
        {
            // Built-in "ui_" actions are kept so text fields, lists and buttons still react to
            // navigation and editing keys.
            if (name.ToString().StartsWith("ui_")) continue;
            _parked[name] = InputMap.ActionGetEvents(name);
            InputMap.ActionEraseEvents(name);
            // A key held while the panel opens would otherwise stay pressed, since its release no
            // longer maps to the action.
            Input.ActionRelease(name);
        }
    }

    void ReleaseGameInput()
    {
        foreach (var (name, events) in _parked)
            foreach (var ev in events) InputMap.ActionAddEvent(name, ev);
        // Emptied so the next open starts from scratch.
        _parked.Clear();
    }

    void Run(string line)
    {
        // Blank lines are neither echoed nor stored.
        if (string.IsNullOrWhiteSpace(line)) return;
        Print("> " + line);
        _history.Add(line);
        // Resets browsing so that Up fetches this line first.
        _historyAt = _history.Count;
        Session?.RunDev(line);
    }

    void Print(string text)
    {
        // Multi-line output is split so each line counts toward the 40-line cap.
        foreach (var line in text.Split('\n')) _log.Add(line);
        if (_log.Count > 40) _log.RemoveRange(0, _log.Count - 40);
        _output.Text = string.Join("\n", _log.TakeLast(5));
        // A command may have changed god mode, free building or time speed, so the toggles are
        // refreshed after every output.
        ShowStates();
    }

    void ShowStates()
    {
        // Sets the buttons from the game's real state without emitting their signals, overriding
        // whatever look the click itself gave them.
        _god.SetPressedNoSignal(Session?.LocalGod == true);
        _free.SetPressedNoSignal(Settings.Free);
        // A null session makes the comparison false, so the button shows unpressed.
        _fast.SetPressedNoSignal(Session?.Main?.Clock.TimeScale > 1);
    }

    void LineKeys(InputEvent @event)
    {
        // Echoes are accepted here so that holding Up or Down keeps stepping.
        if (@event is not InputEventKey { Pressed: true } key) return;
        if (key.Keycode == Key.Up && _history.Count > 0)
        {
            // Clamped at the oldest entry; with three entries and _historyAt at 3, Up shows index
            // 2, the newest.
            _historyAt = Mathf.Max(0, _historyAt - 1);
            _line.Text = _history[_historyAt];
            _line.CaretColumn = _line.Text.Length;
            // Consumes the key so the LineEdit does not also move the caret.
            _line.AcceptEvent();
        }
        else if (key.Keycode == Key.Down && _history.Count > 0)
        {
            // Stepping past the newest entry yields an empty line at position Count.
            _historyAt = Mathf.Min(_history.Count, _historyAt + 1);
            _line.Text = _historyAt < _history.Count ? _history[_historyAt] : "";
            _line.CaretColumn = _line.Text.Length;
            _line.AcceptEvent();
        }
        else if (key.Keycode == Key.Tab)
        {
            Complete();
            // Consumed so Tab does not move focus away from the command line.
            _line.AcceptEvent();
        }
    }

    /// <summary>Fyller i så långt som alla förslag delar, lägger till ett mellanslag när
    /// kommandots namn blir helt, och listar förslagen när det finns fler än ett.</summary>
    void Complete()
    {
        var text = _line.Text;
        // The first space separates the command word from its argument.
        var space = text.IndexOf(' ');
        string prefix;
        string typed;
        IEnumerable<string> words;
        if (space < 0)
        {
            words = DevCommand.Names;
            prefix = "";
            typed = text;
        }
        else
        {
            prefix = text[..(space + 1)];
            typed = text[(space + 1)..];
            // The suggestion list depends on the command word; other commands get no suggestions.
            words = text[..space] switch
            {
                "give" => Data.Items.Keys,
                "spawn" => Data.Creatures.Keys,
                "weather" => Data.Weather.Keys.Append("auto"),
                "tp" => Session?.Main?.WorldTerrain?.Map.Places.Select(p => p.Place.Id) ?? Enumerable.Empty<string>(),
                _ => Enumerable.Empty<string>()
            };
        }
        var hits = words.Where(p => p.StartsWith(typed, System.StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p).ToList();
        if (hits.Count == 0) return;
        // Folds the sorted hits pairwise into their common start, e.g. "goblin" and "golem" give
        // "go".
        var shared = hits.Aggregate((a, b) => new string(a.TakeWhile((ch, i) => i < b.Length && b[i] == ch).ToArray()));
        // A single hit is written in full, with a trailing space only when it completes a command
        // name, e.g. "sp" becomes "spawn ".
        _line.Text = prefix + (hits.Count == 1 ? hits[0] + (space < 0 ? " " : "") : shared);
        _line.CaretColumn = _line.Text.Length;
        // Shows at most 30 suggestions, with an ellipsis when there are more.
        if (hits.Count > 1) Print(string.Join("  ", hits.Take(30)) + (hits.Count > 30 ? " …" : ""));
    }

    void FillItems()
    {
        _items.Clear();
        var filter = _itemFilter.Text.Trim();
        foreach (var item in Data.Items.Values.OrderBy(i => i.Name))
        {
            // An empty filter shows everything; otherwise the filter must appear in the name or
            // the id, ignoring case.
            if (filter != "" && !item.Name.Contains(filter, System.StringComparison.OrdinalIgnoreCase)
                && !item.Id.Contains(filter, System.StringComparison.OrdinalIgnoreCase))
                continue;
            var i = _items.AddItem(item.Name);
            // The id is stored as metadata so that Give sends the id rather than the display name.
            _items.SetItemMetadata(i, item.Id);
            _items.SetItemTooltip(i, item.Id);
        }
    }

    /// <summary>
    /// For example, id iron_sword with amount 5 runs "give iron_sword:5".
    /// </summary>
    void Give(long index) => Run($"give {_items.GetItemMetadata((int)index).AsString()}:{(int)_itemAmount.Value}");

    // ---- byggkloss ----

    static HBoxContainer Row(Control parent)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 8);
        parent.AddChild(row);
        return row;
    }

    static Label Small(string text)
    {
        var label = StartScreen.MakeLabel(text, 16, StartScreen.Gold);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.AutowrapMode = TextServer.AutowrapMode.Off;
        return label;
    }

    Button Toggle(Control parent, string text, string line)
    {
        var button = StartScreen.MakeButton(text, 16);
        button.ToggleMode = true;
        // The click only runs the command; the pressed look is later corrected by ShowStates
        // through Print.
        button.Pressed += () => Run(line);
        parent.AddChild(button);
        return button;
    }

    void Act(Control parent, string text, string line) => Act(parent, text, () => line);

    /// <summary>
    /// A delegate is used so the command text is built at click time, not when the button is made.
    /// </summary>
    void Act(Control parent, string text, System.Func<string> line)
    {
        var button = StartScreen.MakeButton(text, 16);
        button.Pressed += () => Run(line());
        parent.AddChild(button);
    }

    static OptionButton Options(Control parent, IEnumerable<string> items)
    {
        // FocusMode None keeps drop-downs from taking keyboard focus away from the command line.
        var option = new OptionButton { FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(150, 0) };
        option.AddThemeFontSizeOverride("font_size", 16);
        foreach (var item in items) option.AddItem(item);
        parent.AddChild(option);
        return option;
    }

    static SpinBox Spin(Control parent, int min, int max)
    {
        // The spin box starts at its minimum.
        var spin = new SpinBox { MinValue = min, MaxValue = max, Value = min, CustomMinimumSize = new Vector2(90, 0) };
        parent.AddChild(spin);
        return spin;
    }

    static LineEdit Field(Control parent, string placeholder)
    {
        var edit = new LineEdit
        {
            PlaceholderText = placeholder,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 36)
        };
        edit.AddThemeFontSizeOverride("font_size", 16);
        edit.AddThemeStyleboxOverride("normal", StartScreen.Painted(6));
        edit.AddThemeStyleboxOverride("focus", StartScreen.Painted(6, focus: true));
        edit.AddThemeColorOverride("font_color", StartScreen.Text);
        // The placeholder uses the text colour at 40% opacity.
        edit.AddThemeColorOverride("font_placeholder_color", new Color(StartScreen.Text, 0.4f));
        parent.AddChild(edit);
        return edit;
    }
}
