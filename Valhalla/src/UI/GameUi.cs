/*
 * Builds a game HUD entirely in code and keeps it in step with a Session. _Ready creates every
 * label and panel, hands the Session to the sub-panels and subscribes to the session's events.
 * After that, _Process polls input actions and the request flags on Interaction and BuildMode each
 * frame to open and close panels, and places the hover label, crosshair and location line. The
 * Refresh methods clear a container and rebuild its buttons from session data. They run on session
 * events, when a panel opens, or on a half-second timer that crafting and building share. Session,
 * Interaction, Player, BuildMode and OpenAtStart are read in _Ready, so they have to be assigned
 * before the node enters the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Camera;
using Valhalla.Characters;
using Valhalla.Core.Gameplay;
using Valhalla.Core.Combat;
using Valhalla.Core.World;
using Valhalla.Net;

namespace Valhalla.UI;

/// <summary>
/// The HUD: a message log, a hover label, a crafting panel toggled with
/// C and a class panel toggled with K. Everything is rebuilt from the
/// session so the rules behind it stay in Valhalla.Core.
/// </summary>
public partial class GameUi : CanvasLayer
{
    /// <summary>
    /// Read once in _Ready to wire the sub-panels and event handlers. If it is still null at that
    /// point, nothing is subscribed and most refresh methods return early.
    /// </summary>
    public Session? Session { get; set; }
    public Interaction? Interaction { get; set; }

    /// <summary>
    /// Used for the location readout, the store reach check, nearby crafting stations and stamina.
    /// Stamina only shows when this node is a Valhalla.Characters.Player.
    /// </summary>
    public Node3D? Player { get; set; }
    public BuildMode? BuildMode { get; set; }

    /// <summary>
    /// A message is fully opaque for its first three seconds, fades over the fourth, and is freed
    /// once its age passes this value.
    /// </summary>
    const float MessageSeconds = 4;
    VBoxContainer _messageBox = null!;
    /// <summary>
    /// Each entry pairs a message label with its age in seconds; the oldest sits at index 0.
    /// _Process ages and removes entries, and ShowMessage trims the list to six.
    /// </summary>
    readonly List<(Label Label, double Age)> _messages = new();
    Label _hover = null!;
    Control _crosshair = null!;

    InventoryPanel _inventoryPanel = null!;
    PanelContainer _craftingPanel = null!;
    StoragePanel _storagePanel = null!;
    VBoxContainer _craftingList = null!;
    Label _craftingHeader = null!;
    /// <summary>
    /// Counts down every frame. RefreshCrafting and RefreshBuild both reset it to 0.5, so it paces
    /// both panels.
    /// </summary>
    double _refreshTimer;

    PanelContainer _classPanel = null!;
    MapPanel _map = null!;
    CharacterCreator _creator = null!;
    /// <summary>
    /// Set the first time the start-up request is honoured, so a panel opened at start-up is not
    /// opened again on later frames.
    /// </summary>
    bool _creatorOpenedAtStart, _mapOpenedAtStart;
    VBoxContainer _classList = null!;
    PanelContainer _buildPanel = null!;
    VBoxContainer _buildList = null!;
    PieceIcons _icons = null!;
    /// <summary>
    /// The menu state from the previous frame. Comparing against it finds the frame the build menu
    /// opens, when it is rebuilt at once.
    /// </summary>
    bool _menuWasOpen;
    Label _buildHint = null!;
    bool _buildWasActive;
    // The build panel's category tabs and the piece shapes each one holds.
    static readonly (string Name, string[] Shapes)[] BuildGroups =
    {
        ("Golv och grund", new[] { "floor", "stairs" }),
        ("Väggar", new[] { "wall", "door", "window", "gable", "panel" }),
        ("Tak", new[] { "roof", "ridge" }),
        ("Stomme", new[] { "pole", "beam", "rafter" }),
        ("Ljus och eld", new[] { "prop" }),
        ("Stationer", new[] { "station" })
    };
    // Which category tab is open. Null until the panel has been built once,
    // so the first open picks the tab holding the selected piece, or else
    // the first one that has pieces.
    string? _buildCategory;

    ProgressBar _health = null!, _stamina = null!;
    Label _healthText = null!;
    HBoxContainer _abilityBar = null!;
    /// <summary>
    /// Keyed by ability id. RebuildAbilityBar fills it and UpdateCombatBar reads it every frame to
    /// show recharge times.
    /// </summary>
    readonly Dictionary<string, (Label Name, Label Recharge)> _abilitySlots = new();

    /// <summary>
    /// The frame the storage panel was last closed on. The key that closed
    /// it is still down for a frame, and must not open it again right away.
    /// </summary>
    ulong _storeClosed;

    Label _location = null!;
    bool _storeOpenedAtStart;
    /// <summary>
    /// Names of panels to open at start-up: "inventory", "crafting", "classes", "store", "map" and
    /// "character". The first three are applied in _Ready; the others are checked in _Process until
    /// their data exists.
    /// </summary>
    public string[] OpenAtStart { get; set; } = Array.Empty<string>();


    public override void _Ready()
    {
        // Anchored to the bottom edge and growing upward, so each new message appears at the
        // bottom and pushes older ones up.
        _messageBox = new VBoxContainer
        {
            AnchorTop = 1f, AnchorBottom = 1f,
            OffsetLeft = 16, OffsetRight = 640, OffsetTop = -190, OffsetBottom = -16,
            GrowVertical = Control.GrowDirection.Begin
        };
        AddChild(_messageBox);

        // Small and dim in the bottom-left corner, out of the way.
        _location = MakeLabel("", 11, dim: true);
        _location.AutowrapMode = TextServer.AutowrapMode.Off;
        // Both anchors on the bottom edge make the offsets measure upward from it: the label spans
        // from 20 to 4 pixels above the bottom.
        _location.AnchorTop = _location.AnchorBottom = 1f;
        _location.OffsetLeft = 10;
        _location.OffsetTop = -20;
        _location.OffsetBottom = -4;
        _location.MouseFilter = Control.MouseFilterEnum.Ignore;
        AddChild(_location);

        // Its position is not anchored; _Process moves it next to the pointer every frame.
        _hover = MakeLabel("", 15);
        _hover.AutowrapMode = TextServer.AutowrapMode.Off;
        AddChild(_hover);

        // A small dot marking where a click will land. Drawn rather than an
        // image, because it has to be visible against meadow, rock and snow.
        _crosshair = new Control
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0.5f, AnchorBottom = 0.5f,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        _crosshair.Draw += () =>
        {
            // The dark shadow underneath is what keeps it visible against
            // snow and bright meadow, which a single light dot is not.
            _crosshair.DrawArc(Vector2.Zero, 7f, 0, Mathf.Tau, 24,
                new Color(0, 0, 0, 0.45f), 3f, true);
            _crosshair.DrawArc(Vector2.Zero, 7f, 0, Mathf.Tau, 24,
                new Color(1f, 0.97f, 0.9f, 0.85f), 1.5f, true);
            _crosshair.DrawCircle(Vector2.Zero, 1.6f, new Color(1f, 0.97f, 0.9f, 0.9f));
        };
        AddChild(_crosshair);

        // The session is passed here only once. A Session assigned after _Ready does not reach the
        // inventory, storage, map or creator panels.
        _inventoryPanel = new InventoryPanel { Session = Session };
        AddChild(_inventoryPanel);

        _storagePanel = new StoragePanel { Session = Session };
        AddChild(_storagePanel);

        (_craftingPanel, _craftingList, _craftingHeader) =
            MakePanel("Tillverka  (C)", new Vector2(16, 120), fromRight: false);

        // Centred on screen, 840 by 540 pixels, and hidden until the build menu opens.
        _buildPanel = new PanelContainer
        {
            Visible = false,
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            AnchorTop = 0.5f, AnchorBottom = 0.5f,
            OffsetLeft = -420, OffsetRight = 420,
            OffsetTop = -270, OffsetBottom = 270
        };
        _buildPanel.AddThemeStyleboxOverride("panel",
            new StyleBoxFlat { BgColor = new Color(0.07f, 0.07f, 0.06f, 0.90f), ContentMarginLeft = 18, ContentMarginRight = 18, ContentMarginTop = 14, ContentMarginBottom = 14, CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6 });
        var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _buildList = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _buildList.AddThemeConstantOverride("separation", 10);
        scroll.AddChild(_buildList);
        _buildPanel.AddChild(scroll);
        AddChild(_buildPanel);

        _icons = new PieceIcons();
        AddChild(_icons);

        (_classPanel, _classList, _) = MakePanel("Klasser  (K)", new Vector2(16, 120), fromRight: false);

        // Bottom centre, not by the corner with the other panels:
        // that's where you're looking while placing a piece.
        _buildHint = MakeLabel("", 17);
        _buildHint.AnchorTop = 1f;
        _buildHint.AnchorBottom = 1f;
        _buildHint.AnchorLeft = 0.5f;
        _buildHint.AnchorRight = 0.5f;
        _buildHint.OffsetLeft = -300;
        _buildHint.OffsetRight = 300;
        _buildHint.OffsetTop = -60;
        _buildHint.HorizontalAlignment = HorizontalAlignment.Center;
        AddChild(_buildHint);

        BuildCombatBar();
        // The world terrain may not exist yet. _Process fills it in before the map is first
        // toggled.
        _map = new MapPanel { Session = Session, Terrain = Session?.Main?.WorldTerrain };
        AddChild(_map);

        _creator = new CharacterCreator { Session = Session };
        AddChild(_creator);

        // The inventory goes through Toggle while the other two panels just set Visible, since
        // InventoryPanel manages its own open state.
        if (OpenAtStart.Contains("inventory")) { _inventoryPanel.Toggle(); }
        _craftingPanel.Visible = OpenAtStart.Contains("crafting");
        _classPanel.Visible = OpenAtStart.Contains("classes");

        // Deferred: the class definitions arrive with the session, which
        // can be after this panel has already been added to the scene.
        Callable.From(Refresh).CallDeferred();
        if (Session is not null)
        {
            Session.Message += ShowMessage;
            Session.StateChanged += Refresh;
            // Only a change to the store that is open causes a redraw; changes to other stations'
            // stores are ignored.
            Session.StoreChanged += id =>
            {
                if (_storagePanel.Station?.Id == id) { _storagePanel.Refresh(); }
            };
            // A change of class alters the loadout, so the ability slots and the class list are
            // both rebuilt.
            Session.ClassesChanged += () => { RebuildAbilityBar(); RefreshClasses(); };
        }
    }

    public override void _Process(double delta)
    {
        UpdateLocation();
        // While building, the inventory_tab action is left to building, and only toggle_inventory
        // opens the inventory.
        var building = BuildMode?.Active ?? false;
        // ui_cancel closes the inventory only while it is visible; when it is hidden, the same key
        // can close the other panels below.
        if (Input.IsActionJustPressed("toggle_inventory")
            || (Input.IsActionJustPressed("inventory_tab") && !building)
            || (_inventoryPanel.Visible && Input.IsActionJustPressed("ui_cancel")))
        {
            _inventoryPanel.Toggle();
        }

        // One way that shuts it for everything: Esc, E again, walking out of
        // reach.
        if (_storagePanel.Visible
            && (Input.IsActionJustPressed("ui_cancel")
                || Input.IsActionJustPressed("interact")
                || StoreOutOfReach()))
        {
            _storagePanel.Close();
            // Remembered so that the store request check below can ignore a request made on the
            // very next frame.
            _storeClosed = Engine.GetProcessFrames();
            if (Interaction is not null) { Interaction.WantsStore = null; }
        }
        // The interaction, not a key, asks for the store.
        var wants = Interaction?.WantsStore;
        if (wants is not null)
        {
            // The request is cleared before the frame check. A request that falls on the frame
            // after closing is dropped, not delayed.
            Interaction!.WantsStore = null;
            // The E that closed the panel is still down for a frame
            // and would open it again straight away. The inventory is
            // hidden so the two windows don't share the mouse.
            if (Engine.GetProcessFrames() - _storeClosed > 1)
            {
                _inventoryPanel.Visible = false;
                _storagePanel.Open(wants);
            }
        }
        // An interaction request only ever opens crafting, never closes it. Crafting and the class
        // panel share the left side, so the class panel is hidden.
        if (Interaction?.WantsCrafting == true)
        {
            Interaction.WantsCrafting = false;
            if (!_craftingPanel.Visible)
            {
                _craftingPanel.Visible = true;
                _classPanel.Visible = false;
                Refresh();
            }
        }
        if (Input.IsActionJustPressed("toggle_crafting"))
        {
            _craftingPanel.Visible = !_craftingPanel.Visible;
            if (_craftingPanel.Visible) { _classPanel.Visible = false; }
            Refresh();
        }
        // Opened at boot so the storage window can be looked at directly:
        // the first station that has storage slots.
        if (OpenAtStart.Contains("store") && !_storeOpenedAtStart
            && Session?.Changes.Stations.FirstOrDefault(s => Session.SlotsOf(s.Item) > 0) is { } opened)
        {
            _storeOpenedAtStart = true;
            _storagePanel.Open(opened);
        }
        // Opened at boot so the map and the character window can be looked at
        // directly.
        if ((OpenAtStart.Contains("map") && !_mapOpenedAtStart && Session?.Main?.WorldTerrain is not null)
            && (_mapOpenedAtStart = true)
            || Input.IsActionJustPressed("toggle_map")
            || (_map.Visible && Input.IsActionJustPressed("ui_cancel")))
        {
            // Fills in the terrain if the map was created before the world existed.
            _map.Terrain ??= Session?.Main?.WorldTerrain;
            _map.Toggle();
        }
        // Open until somebody chooses what they are and who they are. A
        // scripted run and one passed on the command line say who instead,
        // so they only stop to ask when told to.
        if ((!_creatorOpenedAtStart && Session?.Main?.WorldTerrain is not null
            && (!(Settings.Look.HasValue || Session.Main.Scripted)
                || OpenAtStart.Contains("character"))
            && (_creatorOpenedAtStart = true))
            || Input.IsActionJustPressed("toggle_character"))
        {
            _creator.Toggle();
        }
        if (Input.IsActionJustPressed("toggle_classes"))
        {
            // The class and crafting panels are mutually exclusive, like the crafting toggle
            // above.
            _classPanel.Visible = !_classPanel.Visible;
            if (_classPanel.Visible) { _craftingPanel.Visible = false; }
            RefreshClasses();
        }

        _refreshTimer -= delta;
        if (_craftingPanel.Visible && _refreshTimer <= 0)
        {
            // While crafting is visible, its list is rebuilt twice a second so it follows
            // inventory changes and walking between stations.
            _refreshTimer = 0.5;
            RefreshCrafting();
        }
        UpdateCombatBar();

        // Only while the menu is open: rebuilt when it opens.
        var open = building && BuildMode!.MenuOpen;
        _buildPanel.Visible = open;
        if (open && !_menuWasOpen) { RefreshBuild(); }
        _menuWasOpen = open;
        // While it stays open the counts are brought up to date every
        // half second.
        _buildHint.Text = BuildMode?.Hint ?? "";
        // RefreshBuild sets the timer back to 0.5 each time it runs, so an open menu is rebuilt
        // about every half second.
        if (open && _refreshTimer <= 0) { RefreshBuild(); }
        _buildWasActive = building;
        if (building)
        {
            // Applied every frame while building, so these panels cannot be reopened during it.
            _craftingPanel.Visible = _classPanel.Visible = _inventoryPanel.Visible = false;
        }

        var text = Interaction?.HoverText ?? "";
        if (_hover.Text != text)
        {
            _hover.Text = text;
            // Resetting the size lets the label shrink to fit shorter text; otherwise it would
            // keep the width of the longest text shown.
            _hover.Size = Vector2.Zero;
        }
        _hover.Visible = text != "";

        // The tooltip sits next to the camera rig's pointer and is kept on
        // screen.
        var rig = Session?.Main?.CameraRig;
        // A static flag the camera rig reads. Any open window, the build menu, or holding Alt
        // releases the mouse to the UI.
        IsoCameraRig.UiWantsMouse = _map.Visible || _creator.Visible
            || _inventoryPanel.Visible || _storagePanel.Visible || _craftingPanel.Visible
            || _classPanel.Visible
            || (building && BuildMode?.MenuOpen == true)
            || (Input.IsKeyPressed(Key.Alt));
        _crosshair.Visible = rig?.MouseLook == true;
        // Without a camera rig, the plain viewport mouse position is used.
        var at = rig?.PointerPosition() ?? GetViewport().GetMousePosition();
        var windowSize = GetViewport().GetVisibleRect().Size;
        var size = _hover.GetCombinedMinimumSize();
        // Flips the tooltip to the left of the pointer when it would overflow. Example: window
        // width 1280, pointer at 1200, label width 150: 1200 + 18 + 150 = 1368 > 1280, so x = 1200
        // - 12 - 150 = 1038.
        var x = at.X + 18 + size.X > windowSize.X ? at.X - 12 - size.X : at.X + 18;
        // Keeps at least 4 pixels from the left edge, and keeps the bottom of the label 4 pixels
        // above the bottom edge.
        _hover.Position = new Vector2(Mathf.Max(x, 4), Mathf.Min(at.Y + 10, windowSize.Y - size.Y - 4));

        // Runs backwards so that RemoveAt does not shift entries that are still to be visited.
        for (var i = _messages.Count - 1; i >= 0; i--)
        {
            var (label, age) = _messages[i];
            age += delta;
            _messages[i] = (label, age);
            // Alpha is 4 minus the age, clamped to 0..1. At age 2 it is 1, at 3.5 it is 0.5, and
            // from 4 on it is 0.
            label.Modulate = new Color(1, 1, 1, Mathf.Clamp((float)(MessageSeconds - age), 0, 1));
            if (age > MessageSeconds) { label.QueueFree(); _messages.RemoveAt(i); }
        }
    }

    void ShowMessage(string text)
    {
        var label = MakeLabel(text, 17);
        _messageBox.AddChild(label);
        _messages.Add((label, 0));
        // At most six messages are kept; a seventh frees the oldest label at once, whatever its
        // age.
        if (_messages.Count > 6) { _messages[0].Label.QueueFree(); _messages.RemoveAt(0); }
    }

    /// <summary>
    /// Writes the seed, position, camera and hour in the form of command-line options. Invariant
    /// culture keeps the decimal point a dot regardless of locale, so the text can be copied back
    /// unchanged.
    /// </summary>
    void UpdateLocation()
    {
        // Shown until toggled off, so a still can be taken without it.
        if (Input.IsActionJustPressed("toggle_location"))
        {
            _location.Visible = !_location.Visible;
        }
        // The toggle is checked first, so the location line can be shown again even while there is
        // no player or world.
        if (!_location.Visible || Player is not { } player || Session?.Main is not { } main)
        {
            return;
        }
        var at = player.GlobalPosition;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Distance is shown with at most one decimal, and yaw and tilt as whole numbers.
        var view = main.CameraRig is { } rig
            ? string.Create(ci, $" --yaw={rig.View.Yaw:0} --tilt={rig.View.Pitch:0} --zoom={rig.View.Distance:0.#} --view={(rig.ThirdPerson ? "third" : "iso")}")
            : "";
        // A still has to say when as well as where: the hour, and the
        // weather when one is forced.
        var weather = main.Atmosphere?.WeatherId is { Length: > 0 } forced ? " --weather=" + forced : "";
        _location.Text = string.Create(ci,
            $"--seed={main.Seed} --at={at.X:0.0},{at.Z:0.0}{view} --hour={main.Clock.Hours:0.0}{weather}   (y {at.Y:0.0})");
    }

    /// <summary>Closed when walked away instead of being asked to close.</summary>
    bool StoreOutOfReach()
    {
        // With no station, no player or no session there is nothing to stand near, so the answer
        // is true and the panel closes.
        if (_storagePanel.Station is not { } station || Player is not { } player || Session is null)
        {
            return true;
        }
        // A station that has been removed from the session's changes counts as out of reach.
        if (!Session.Changes.Stations.Any(s => s.Id == station.Id)) { return true; }
        // Only horizontal distance counts, and height is ignored. Example: station at (10, 0),
        // player at (14, 5) gives √(16 + 25) ≈ 6.4 > 6, so the panel closes.
        return new Vector2(station.X - player.GlobalPosition.X,
            station.Z - player.GlobalPosition.Z).Length() > 6;
    }

    /// <summary>
    /// Runs deferred after _Ready and on each StateChanged. RefreshClasses returns by itself while
    /// its panel is hidden.
    /// </summary>
    void Refresh()
    {
        _inventoryPanel.Refresh();
        _storagePanel.Refresh();
        if (_craftingPanel.Visible) { RefreshCrafting(); }
        RefreshClasses();
    }

    void RefreshCrafting()
    {
        // Stations are looked up around the player, so without a player or world there is nothing
        // to list.
        if (Session?.Main is not { } main || Player is null) { return; }
        var data = main.Data;
        var stations = Session.Changes.StationsNear(
            Player.GlobalPosition.X, Player.GlobalPosition.Z, Session.StationReach);

        // The header names the nearby stations, lower-cased, or says that crafting is by hand when
        // none are in reach.
        _craftingHeader.Text = stations.Count == 0
            ? "Tillverka  (C) · för hand"
            : "Tillverka  (C) · " + string.Join(", ",
                stations.Select(s => data.Items[s].Name.ToLowerInvariant()));

        // Clear frees the old buttons at the end of the frame, so for the rest of this frame they
        // sit next to the new ones.
        Clear(_craftingList);
        // Only the first tiers are listed: what can be made first, then what
        // the nearby stations allow, then by name.
        var listed = (from recipe in data.Recipes.Values
                      where data.Items[recipe.Outputs.Keys.First()].Tier <= 1
                      select (recipe, missing: Rules.Missing(
                          data, recipe, Session.LocalInventory, stations)))
            .OrderBy(x => x.missing.Count > 0)
            .ThenBy(x => x.recipe.Station is not null && !stations.Contains(x.recipe.Station))
            .ThenBy(x => data.Items[x.recipe.Outputs.Keys.First()].Name);

        foreach (var (recipe, missing) in listed)
        {
            var output = string.Join(", ", recipe.Outputs
                .Select(o => (o.Value > 1 ? $"{o.Value} " : "") + data.Items[o.Key].Name));
            var input = string.Join(", ", recipe.Inputs
                .Select(i => $"{i.Value} {data.Items[i.Key].Name.ToLowerInvariant()}"));

            var button = new Button { Text = $"{output}   ← {input}" };
            // A recipe with anything missing is shown but disabled, and its tooltip lists what is
            // missing.
            button.Disabled = missing.Count > 0;
            button.TooltipText = missing.Count > 0
                ? "Saknar " + string.Join(", ", missing)
                : "";
            button.Alignment = HorizontalAlignment.Left;
            button.FocusMode = Control.FocusModeEnum.None;
            // Copied into a local so each button's handler crafts its own recipe.
            var id = recipe.Id;
            button.Pressed += () => Session.Craft(id);
            _craftingList.AddChild(button);
        }
    }

    /// <summary>
    /// Built once from _Ready. Health and stamina both use a 0..1 range with a 0.001 step because
    /// they are fed fractions, not points.
    /// </summary>
    void BuildCombatBar()
    {
        var bar = new VBoxContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f,
            AnchorTop = 1f, AnchorBottom = 1f,
            OffsetLeft = -230, OffsetRight = 230, OffsetTop = -118, OffsetBottom = -12
        };

        // A plain Control sized 460 by 22 holds the health bar and its text, both anchored to fill
        // it, so the text is drawn over the bar.
        var healthFrame = new Control { CustomMinimumSize = new Vector2(460, 22) };
        _health = new ProgressBar
        {
            MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false,
            AnchorRight = 1, AnchorBottom = 1
        };
        _health.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color(0.62f, 0.12f, 0.10f) });
        _health.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.08f, 0.06f, 0.05f, 0.85f) });
        healthFrame.AddChild(_health);
        _healthText = MakeLabel("", 14);
        _healthText.AnchorRight = 1;
        _healthText.AnchorBottom = 1;
        _healthText.HorizontalAlignment = HorizontalAlignment.Center;
        _healthText.VerticalAlignment = VerticalAlignment.Center;
        healthFrame.AddChild(_healthText);
        bar.AddChild(healthFrame);

        _stamina = new ProgressBar
        {
            MinValue = 0, MaxValue = 1, Step = 0.001, ShowPercentage = false,
            CustomMinimumSize = new Vector2(460, 8)
        };
        _stamina.AddThemeStyleboxOverride("fill", new StyleBoxFlat { BgColor = new Color(0.86f, 0.70f, 0.22f) });
        _stamina.AddThemeStyleboxOverride("background", new StyleBoxFlat { BgColor = new Color(0.08f, 0.06f, 0.05f, 0.85f) });
        bar.AddChild(_stamina);

        _abilityBar = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        _abilityBar.AddThemeConstantOverride("separation", 6);
        bar.AddChild(_abilityBar);

        AddChild(bar);
        // Returns without building anything if the world is not ready yet; ClassesChanged rebuilds
        // the bar later.
        RebuildAbilityBar();
    }

    void RebuildAbilityBar()
    {
        if (Session?.Main is not { } main) { return; }
        // Both the slot controls and the lookup are emptied so that UpdateCombatBar never writes
        // to labels that are being freed.
        Clear(_abilityBar);
        _abilitySlots.Clear();
        // Loadout pairs a key name with the ability bound to it. The "lmb" key is shown with a
        // word instead of its raw name.
        foreach (var (key, ability) in Classes.Loadout(main.Data, Session.LocalClasses))
        {
            var slot = new PanelContainer { CustomMinimumSize = new Vector2(86, 62) };
            slot.AddThemeStyleboxOverride("panel", new StyleBoxFlat
            {
                BgColor = new Color(0.10f, 0.09f, 0.08f, 0.85f),
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4, CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4
            });
            var column = new VBoxContainer();
            column.AddChild(MakeLabel(key == "lmb" ? "Vänster" : key, 13, true));
            var name = MakeLabel(ability.Name, 14);
            column.AddChild(name);
            var recharge = MakeLabel("", 13);
            column.AddChild(recharge);
            slot.AddChild(column);
            _abilityBar.AddChild(slot);
            _abilitySlots[ability.Id] = (name, recharge);
        }
    }

    void RefreshClasses()
    {
        // Returns while hidden, so the list is only rebuilt when the panel is visible; toggling it
        // open rebuilds it.
        if (Session?.Main is not { } main || !_classPanel.Visible) { return; }
        var data = main.Data;
        var chosen = Session.LocalClasses;
        Clear(_classList);

        _classList.AddChild(MakeLabel("Huvudklass ger Q, R och T:", 15, dim: true));
        // Each main-class button shows the class name and all its abilities, and is pressed when
        // that class is the current main.
        foreach (var cls in data.Classes.Values)
        {
            var abilities = string.Join(", ", cls.Abilities.Select(a => data.Abilities[a].Name));
            var button = new Button
            {
                Text = $"{cls.Name}: {abilities}",
                TooltipText = cls.Description,
                ToggleMode = true,
                ButtonPressed = chosen.Main == cls.Id,
                Alignment = HorizontalAlignment.Left,
                FocusMode = Control.FocusModeEnum.None
            };
            var id = cls.Id;
            // Choosing the second class as the main one clears the second slot.
            button.Pressed += () => Session.ChooseClass(id,
                chosen.Second == id ? null : chosen.Second);
            _classList.AddChild(button);
        }

        _classList.AddChild(MakeLabel("Andraklass lånar ut en förmåga på G:", 15, dim: true));
        var noneButton = new Button
        {
            Text = "Ingen", ToggleMode = true,
            ButtonPressed = chosen.Second is null, Alignment = HorizontalAlignment.Left,
            FocusMode = Control.FocusModeEnum.None
        };
        // Keeps the main class and clears the second slot.
        noneButton.Pressed += () => Session.ChooseClass(chosen.Main, null);
        _classList.AddChild(noneButton);
        // The current main class is left out, so it cannot also be picked as the second class.
        foreach (var cls in data.Classes.Values.Where(c => c.Id != chosen.Main))
        {
            var button = new Button
            {
                Text = $"{cls.Name}: {data.Abilities[cls.Signature].Name}",
                TooltipText = cls.Description,
                ToggleMode = true,
                ButtonPressed = chosen.Second == cls.Id,
                Alignment = HorizontalAlignment.Left,
                FocusMode = Control.FocusModeEnum.None
            };
            var id = cls.Id;
            button.Pressed += () => Session.ChooseClass(chosen.Main, id);
            _classList.AddChild(button);
        }
    }

    /// <summary>
    /// Updated every frame. Health comes from the session as a fraction and is shown in points from
    /// the computed maximum.
    /// </summary>
    void UpdateCombatBar()
    {
        if (Session?.Main is not { } main) { return; }
        var fraction = Session.LocalHealthFraction;
        _health.Value = fraction;
        var maximum = CombatRules.PlayerMaxHealth(Session.LocalSkills,
            Classes.HealthBonus(main.Data, Session.LocalClasses));
        // Example: fraction 0.5 with a maximum of 120 shows "60 / 120"; a fraction of zero or less
        // shows a fixed word instead of numbers.
        _healthText.Text = fraction <= 0
            ? "Fallen"
            : $"{fraction * maximum:0} / {maximum:0}";
        if (Player is Valhalla.Characters.Player actor)
        {
            var share = actor.Stamina / Valhalla.Characters.Player.StaminaMax;
            _stamina.Value = share;
            // The bar fades in while stamina is below 99.5% and fades out once it is nearly full,
            // moving alpha 3 per second, so a full fade takes about a third of a second.
            var spent = share < 0.995f ? 1f : 0f;
            // Unless HasStamina(1) holds, the green and blue channels are dimmed, tinting the bar
            // red.
            _stamina.Modulate = new Color(1, actor.HasStamina(1) ? 1f : 0.45f,
                actor.HasStamina(1) ? 1f : 0.40f,
                Mathf.MoveToward(_stamina.Modulate.A, spent, (float)GetProcessDeltaTime() * 3f));
        }

        var time = main.Clock.ElapsedSeconds;
        foreach (var (ability, slot) in _abilitySlots)
        {
            // Cooldowns hold the clock time at which an ability is ready again. An ability with no
            // entry gives 0 - time, which is negative, so it shows as ready. Example: ready at
            // 12.3 with the clock at 10 shows "2.3 s".
            var remaining = Session.LocalCooldowns.GetValueOrDefault(ability) - time;
            slot.Recharge.Text = remaining > 0.05 ? $"{remaining:0.0} s" : "";
            slot.Name.Modulate = remaining > 0.05 ? new Color(1, 1, 1, 0.45f) : Colors.White;
        }
    }

    /// <summary>
    /// Rebuilds the whole build panel. It runs when the menu opens, about every half second while
    /// it stays open, and at once when a tab is pressed.
    /// </summary>
    void RefreshBuild()
    {
        if (Session?.Main is not { } main || BuildMode is null) { return; }
        var data = main.Data;
        Clear(_buildList);
        _buildList.AddChild(MakeLabel(
            "Bygga  ·  välj en del  ·  hjulet vrider, högerklick tar fram menyn igen, B lämnar", 15, dim: true));

        // One category at a time, chosen from the tabs on the left.
        var groups = BuildGroups
            .Select(g => (g.Name, Pieces: data.BuildingPieces.Values
                .Where(p => g.Shapes.Contains(p.Shape)).ToList()))
            .Where(g => g.Pieces.Count > 0)
            .ToList();
        // With no pieces at all, only the instruction line is shown.
        if (groups.Count == 0) { return; }

        // FirstOrDefault on a tuple gives a default tuple whose Name is null when no group holds
        // the selected piece, so the fallback picks the first group.
        _buildCategory ??= groups
            .FirstOrDefault(g => g.Pieces.Any(p => p.Item == BuildMode.Selected)).Name
            ?? groups[0].Name;

        var columns = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        columns.AddThemeConstantOverride("separation", 14);

        var sidebar = new VBoxContainer { CustomMinimumSize = new Vector2(150, 0) };
        sidebar.AddThemeConstantOverride("separation", 6);
        foreach (var (name, _) in groups)
        {
            var label = name;
            var tab = new Button
            {
                Text = label, ToggleMode = true, ButtonPressed = label == _buildCategory,
                FocusMode = Control.FocusModeEnum.None,
                Alignment = HorizontalAlignment.Left,
                CustomMinimumSize = new Vector2(150, 40)
            };
            // Switching tabs rebuilds straight away instead of waiting for the timer.
            tab.Pressed += () => { _buildCategory = label; RefreshBuild(); };
            sidebar.AddChild(tab);
        }
        columns.AddChild(sidebar);

        var grid = new HFlowContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill
        };
        grid.AddThemeConstantOverride("h_separation", 8);
        grid.AddThemeConstantOverride("v_separation", 8);
        // The hammer for tearing down comes first in every category.
        var hammerButton = new Button { CustomMinimumSize = new Vector2(112, 132) };
        hammerButton.ToggleMode = true;
        hammerButton.ButtonPressed = BuildMode.Selected == "hammer";
        hammerButton.FocusMode = Control.FocusModeEnum.None;
        hammerButton.TooltipText = "Byggklubba: klicka på det du vill riva";
        var hammerColumn = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
            AnchorRight = 1, AnchorBottom = 1 };
        var hammerIcon = new TextureRect
        {
            Texture = InventoryPanel.Icon("hammer"), CustomMinimumSize = new Vector2(96, 96),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        hammerColumn.AddChild(hammerIcon);
        var hammerLabel = MakeLabel("Byggklubba\nriva", 12, dim: false);
        hammerLabel.HorizontalAlignment = HorizontalAlignment.Center;
        hammerLabel.MouseFilter = Control.MouseFilterEnum.Ignore;
        hammerColumn.AddChild(hammerLabel);
        hammerButton.AddChild(hammerColumn);
        hammerButton.Pressed += () => BuildMode.Choose("hammer");
        grid.AddChild(hammerButton);

        // Only the chosen category's pieces get buttons after the hammer.
        var pieces = groups.First(g => g.Name == _buildCategory).Pieces;

        foreach (var piece in pieces)
        {
            // The button shows how many of this piece the player carries.
            var count = Session.LocalInventory.Count(piece.Item);
            var button = new Button { CustomMinimumSize = new Vector2(112, 132) };
            button.ToggleMode = true;
            button.ButtonPressed = BuildMode.Selected == piece.Item;
            // A piece with none in the inventory is disabled unless the inventory's Free flag is
            // set. It is still shown, dimmed, with a tooltip pointing to crafting.
            button.Disabled = count == 0 && !Session.LocalInventory.Free;
            button.FocusMode = Control.FocusModeEnum.None;
            button.TooltipText = count == 0 ? "Tillverka den först (C)" : data.Items[piece.Item].Name;
            var column = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore,
                AnchorRight = 1, AnchorBottom = 1 };
            var icon = new TextureRect
            {
                Texture = _icons.Get(piece), CustomMinimumSize = new Vector2(96, 96),
                TextureFilter = CanvasItem.TextureFilterEnum.Nearest,
                ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                MouseFilter = Control.MouseFilterEnum.Ignore,
                Modulate = count == 0 ? new Color(1, 1, 1, 0.35f) : Colors.White
            };
            column.AddChild(icon);
            var label = MakeLabel($"{data.Items[piece.Item].Name}\n×{count}", 12, dim: count == 0);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.MouseFilter = Control.MouseFilterEnum.Ignore;
            column.AddChild(label);
            button.AddChild(column);
            // Copied into a local so each handler chooses its own piece.
            var id = piece.Item;
            button.Pressed += () => BuildMode.Choose(id);
            grid.AddChild(button);
        }
        columns.AddChild(grid);
        _buildList.AddChild(columns);
        // Resets the shared timer that _Process checks before rebuilding.
        _refreshTimer = 0.5;   // built again in half a second while the menu stays open
    }

    (PanelContainer Panel, VBoxContainer List, Label Header) MakePanel(string title, Vector2 offset, bool fromRight)
    {
        var panel = new PanelContainer
        {
            Visible = false,
            AnchorLeft = fromRight ? 1f : 0f, AnchorRight = fromRight ? 1f : 0f,
            OffsetLeft = offset.X, OffsetRight = offset.X + 420, OffsetTop = offset.Y,
            CustomMinimumSize = new Vector2(420, 0)
        };
        panel.AddThemeStyleboxOverride("panel",
            new StyleBoxFlat { BgColor = new Color(0.08f, 0.08f, 0.07f, 0.85f), ContentMarginLeft = 12, ContentMarginRight = 12, ContentMarginTop = 10, ContentMarginBottom = 10,
                CornerRadiusTopLeft = 4, CornerRadiusTopRight = 4,
                CornerRadiusBottomLeft = 4, CornerRadiusBottomRight = 4 });

        var column = new VBoxContainer();
        var header = MakeLabel(title, 17);
        column.AddChild(header);
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(400, 420), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        scroll.AddChild(list);
        column.AddChild(scroll);
        panel.AddChild(column);
        AddChild(panel);
        return (panel, list, header);
    }

    /// <summary>
    /// Wraps at word boundaries by default; single-line labels such as the hover and location text
    /// turn wrapping off after creation.
    /// </summary>
    static Label MakeLabel(string text, int size, bool dim = false)
    {
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color",
            dim ? new Color(0.7f, 0.68f, 0.62f) : new Color(0.94f, 0.91f, 0.84f));
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.75f));
        return label;
    }

    /// <summary>
    /// QueueFree frees children at the end of the frame, not immediately, so callers can add new
    /// children to the same container straight afterwards.
    /// </summary>
    static void Clear(Node node)
    {
        foreach (var child in node.GetChildren()) { child.QueueFree(); }
    }
}
