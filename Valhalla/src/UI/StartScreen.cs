/*
 * Builds the start menu: a left column that switches between a page listing saved characters and a
 * page for making a new one, beside a 3D preview of the selected or pending character turning on a
 * small lit floor. _Ready builds the preview first, then both pages, and opens the create page
 * when the roster is empty. Actions on the choose page work on _selected, the id of the
 * highlighted character, and each roster change is saved through Settings before the screen
 * redraws or raises Chosen or ChosenForServer. The static helpers give labels, buttons and fields
 * the scaled pixel-art look and are internal, so other code in the assembly can call them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla;
using Valhalla.Core.Characters;
using Valhalla.Core.Gameplay;

namespace Valhalla.UI;

/// <summary>Several characters per computer, and you can see them before you play.</summary>
public partial class StartScreen : Control
{
    /// <summary>
    /// Must be set before the node enters the tree, because _Ready already calls ShowChoose or
    /// ShowCreate, and both build appearances from it.
    /// </summary>
    public required AppearanceDef Appearance { get; init; }
    /// <summary>
    /// Raised by Play after the roster has saved this character as the last one played.
    /// </summary>
    public event Action<CharacterProfile>? Chosen;
    /// <summary>
    /// Raised by PlayOnServer, and only after the address and password have been written to
    /// Settings, so a handler can read them from there.
    /// </summary>
    public event Action<CharacterProfile>? ChosenForServer;

    /// <summary>An empty text hides the update row; otherwise the message is shown, with the
    /// update button only when an update can be fetched.</summary>
    public void ShowUpdate(string text, bool canFetch)
    {
        _updateRow.Visible = text != "";
        _updateText.Text = text;
        // The button's visibility does not depend on the text. Pressing it hides it, and a later
        // call with canFetch true shows it again.
        _update.Visible = canFetch;
    }

    /// <summary>Fires when the player presses Update; the button hides itself first.</summary>
    public event Action? UpdateRequested;
    /// <summary>
    /// Shared by the other static helpers and internal to the assembly, so labels and buttons made
    /// elsewhere get the same palette.
    /// </summary>
    internal static readonly Color Gold = new(0.86f, 0.72f, 0.42f);
    internal static readonly Color Text = new(0.9f, 0.87f, 0.8f);
    static readonly Color Dim = new(0.62f, 0.6f, 0.55f);
    /// <summary>
    /// Loaded once, when the class is first used, and shared by every heading label and every
    /// button.
    /// </summary>
    internal static readonly FontFile Heading =
        GD.Load<FontFile>("res://assets/fonts/Metamorphous-Regular.ttf");

    private Label _updateText = null!;
    private Button _update = null!;
    private HBoxContainer _updateRow = null!;
    VBoxContainer _choose = null!, _create = null!, _list = null!;
    Button _play = null!, _delete = null!, _man = null!, _woman = null!, _back = null!;
    LineEdit _name = null!, _address = null!, _password = null!;
    Button _server = null!;
    Label _problem = null!, _previewName = null!;
    /// <summary>
    /// Id of the highlighted character. It can name a character that is no longer in the roster, so
    /// each use checks it again with Roster.Find.
    /// </summary>
    string? _selected;
    /// <summary>
    /// Arms the two-click delete. ShowChoose clears it, so choosing another character disarms it.
    /// </summary>
    bool _confirmDelete;

    /// <summary>
    /// Body and seed of the character being made. ShowNew previews exactly this pair and Create
    /// hands the same pair to the roster, so the saved character looks like the preview.
    /// </summary>
    string _newBody = "man";
    uint _newSeed;
    /// <summary>
    /// Parent of the preview figure. _Process turns it, so a new figure starts at whatever angle
    /// the stage has reached.
    /// </summary>
    Node3D _stage = null!;
    Valhalla.Characters.VikingModel? _figure;

    /// <summary>
    /// Read from Settings on each access, not kept in a field.
    /// </summary>
    CharacterRoster Roster => Settings.Roster;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Stop;
        Input.MouseMode = Input.MouseModeEnum.Visible;

        // Drawn first, so every later child lies above it. It ignores the mouse, so clicks reach
        // the menu.
        var background = new TextureRect
        {
            Texture = new GradientTexture2D
            {
                Width = 4, Height = 256, FillFrom = new Vector2(0, 0), FillTo = new Vector2(0, 1),
                Gradient = new Gradient
                {
                    Colors = new[] { new Color(0.06f, 0.08f, 0.12f), new Color(0.09f, 0.075f, 0.06f), new Color(0.035f, 0.03f, 0.025f) },
                    Offsets = new float[] { 0, 0.6f, 1 },
                },
            },
            StretchMode = TextureRect.StretchModeEnum.Scale, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            AnchorRight = 1, AnchorBottom = 1, MouseFilter = MouseFilterEnum.Ignore,
        };
        AddChild(background);

        // Must run before the pages are shown, because ShowFigure needs the _stage and
        // _previewName that Preview assigns. It is added before the column, so the menu draws over
        // it.
        AddChild(Preview());

        // The left side is the menu. The right half is the view.
        var column = new VBoxContainer { AnchorLeft = 0.07f, AnchorRight = 0.45f, AnchorTop = 0.06f, AnchorBottom = 0.95f };
        column.AddThemeConstantOverride("separation", 10);
        AddChild(column);

        var logo = Scaled("res://assets/ui/logo.png", 2);
        column.AddChild(new TextureRect { Texture = logo, StretchMode = TextureRect.StretchModeEnum.KeepCentered, CustomMinimumSize = logo.GetSize() });
        var tagline = MakeLabel("Bygg, odla och slåss tillsammans", 22, Dim);
        tagline.HorizontalAlignment = HorizontalAlignment.Center;
        column.AddChild(tagline);

        var panel = new PanelContainer { SizeFlagsVertical = SizeFlags.ExpandFill };
        panel.AddThemeStyleboxOverride("panel", Frame());
        column.AddChild(panel);

        var pages = new Control();
        panel.AddChild(pages);
        pages.AddChild(_choose = ChoosePage());
        // Both pages are built before either is shown: ShowCreate needs _name from CreatePage, and
        // ShowChoose needs _list from ChoosePage.
        pages.AddChild(_create = CreatePage());

        // Starts on the last character played, else the first in the roster, else on nothing,
        // which leaves Play, server play and delete disabled.
        _selected = Roster.LastPlayed?.Id ?? Roster.Characters.FirstOrDefault()?.Id;
        if (Roster.Characters.Count == 0) ShowCreate(); else ShowChoose();
    }

    // --- choosing ---

    VBoxContainer ChoosePage()
    {
        var box = new VBoxContainer { AnchorRight = 1, AnchorBottom = 1 };
        box.AddThemeConstantOverride("separation", 10);
        box.AddChild(MakeLabel("Välj karaktär", 32, Gold, heading: true));

        // Hidden until there is an update to tell about.
        _updateRow = new HBoxContainer { Visible = false };
        _updateRow.AddThemeConstantOverride("separation", 10);
        _updateText = MakeLabel("", 18, Text);
        _updateText.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _update = MakeButton("Uppdatera", 18, primary: true);
        // The button hides itself before the event is raised, so a second press cannot follow
        // while the update runs.
        _update.Pressed += () => { _update.Visible = false; UpdateRequested?.Invoke(); };
        _updateRow.AddChild(_updateText);
        _updateRow.AddChild(_update);
        box.AddChild(_updateRow);

        var scroll = new ScrollContainer { SizeFlagsVertical = SizeFlags.ExpandFill, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        _list = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 8);
        scroll.AddChild(_list);
        box.AddChild(scroll);

        _play = MakeButton("Spela", 26, primary: true);
        _play.Pressed += Play;
        box.AddChild(_play);

        var server = new HBoxContainer();
        server.AddThemeConstantOverride("separation", 10);
        _address = Field("Serverns adress", Settings.ServerAddress, false);
        _address.SizeFlagsStretchRatio = 2;
        _password = Field("Lösenord", Settings.ServerPassword, secret: true);
        server.AddChild(_address);
        server.AddChild(_password);
        box.AddChild(server);

        _server = MakeButton("Spela på server", 18);
        _server.Pressed += PlayOnServer;
        box.AddChild(_server);

        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 10);
        var create = MakeButton("Ny karaktär", 18);
        create.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        create.Pressed += ShowCreate;
        _delete = MakeButton("Ta bort", 18);
        _delete.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        _delete.Pressed += Delete;
        row.AddChild(create);
        row.AddChild(_delete);
        box.AddChild(row);
        return box;
    }

    void ShowChoose()
    {
        _create.Visible = false;
        _choose.Visible = true;
        _confirmDelete = false;
        _delete.Text = "Ta bort";
        // The list is rebuilt on every call. QueueFree removes the old buttons at the end of the
        // frame, and the new ones are added after them.
        foreach (var child in _list.GetChildren()) child.QueueFree();

        foreach (var who in Roster.Characters)
        {
            // The list label takes its body from the appearance made from the stored look: "woman"
            // shows as Kvinna, and any other body shows as Man.
            var body = Valhalla.Core.Characters.Appearance.FromLook(Appearance, who.Look).Body;
            var button = MakeButton($"{who.Name}   ·   {(body == "woman" ? "Kvinna" : "Man")}", 20);
            button.ToggleMode = true;
            // The toggles have no ButtonGroup. Only one shows pressed because each press sets
            // _selected and rebuilds the whole list from it.
            button.ButtonPressed = who.Id == _selected;
            button.Alignment = HorizontalAlignment.Left;
            // Copied to a local so each lambda keeps the id of its own row.
            var id = who.Id;
            button.Pressed += () => { _selected = id; ShowChoose(); };
            // A double click selects the row and plays it at once, without waiting for the
            // rebuild.
            button.GuiInput += e => { if (e is InputEventMouseButton m && m.DoubleClick) { _selected = id; Play(); } };
            _list.AddChild(button);
        }

        // True only when the id still resolves in the roster. After a delete, a missing id
        // disables all three buttons and leaves the old figure and name in the preview.
        var chosen = _selected != null && Roster.Find(_selected) != null;
        _play.Disabled = !chosen;
        _server.Disabled = !chosen;
        _delete.Disabled = !chosen;
        if (chosen)
        {
            // The chosen check above has already shown that _selected is not null and is found in
            // the roster.
            var who = Roster.Find(_selected!)!;
            ShowFigure(who.Name, Valhalla.Core.Characters.Appearance.FromLook(Appearance, who.Look));
        }
    }

    void Play()
    {
        // Does nothing if the selection is gone from the roster. Saving comes before the event, so
        // the choice is stored whatever the handler does next.
        if (_selected == null || Roster.Find(_selected) is not { } who) return;
        Roster.Last = who.Id;                                   // the last one played starts next time
        Settings.SaveRoster();
        Chosen?.Invoke(who);
    }

    /// <summary>Plays this character on the server in the address field, and remembers the
    /// address and password for next time.</summary>
    void PlayOnServer()
    {
        if (_selected == null || Roster.Find(_selected) is not { } who) return;
        // A blank or whitespace-only address returns silently and saves nothing. The address is
        // stored trimmed, the password exactly as typed.
        if (_address.Text.Trim() == "") return;

        Roster.Last = who.Id;                                   // it is remembered as played either way
        Settings.SaveRoster();
        Settings.ServerAddress = _address.Text.Trim();          // and the connection with it
        Settings.ServerPassword = _password.Text;
        Settings.Save();
        ChosenForServer?.Invoke(who);
    }

    LineEdit Field(string placeholder, string text, bool secret)
    {
        var field = new LineEdit
        {
            PlaceholderText = placeholder, Text = text, Secret = secret,
            CustomMinimumSize = new Vector2(0, 40), SizeFlagsHorizontal = SizeFlags.ExpandFill,
        };
        field.AddThemeFontSizeOverride("font_size", 18);
        // Fields use row 6 of the button art, so the strip is taken at y = 6 * 16 * 3 = 288.
        field.AddThemeStyleboxOverride("normal", Painted(6));
        field.AddThemeStyleboxOverride("focus", Painted(6, focus: true));
        field.AddThemeColorOverride("font_color", Text);
        field.AddThemeColorOverride("font_placeholder_color", new Color(Text, 0.4f));
        return field;
    }

    void Delete()
    {
        if (_selected == null) return;
        // The first click only arms the button and changes its text. The second click deletes.
        if (!_confirmDelete) { _confirmDelete = true; _delete.Text = "Säker? Klicka igen"; return; }
        Roster.Remove(_selected);
        Settings.SaveRoster();
        // Falls back to the roster's last-played id. If that id is no longer found, ShowChoose
        // disables the actions.
        _selected = Roster.Last;
        if (Roster.Characters.Count == 0) ShowCreate(); else ShowChoose();
    }

    // --- making a new one ---

    VBoxContainer CreatePage()
    {
        var box = new VBoxContainer { AnchorRight = 1, AnchorBottom = 1 };
        box.AddThemeConstantOverride("separation", 10);
        box.AddChild(MakeLabel("Ny karaktär", 32, Gold, heading: true));

        box.AddChild(MakeLabel("Namn", 18, Dim));
        _name = new LineEdit
        {
            PlaceholderText = "Vad heter du?", MaxLength = 20,
            CustomMinimumSize = new Vector2(0, 48),
        };
        _name.AddThemeFontSizeOverride("font_size", 22);
        _name.AddThemeStyleboxOverride("normal", Painted(6));
        _name.AddThemeStyleboxOverride("focus", Painted(6, focus: true));
        _name.AddThemeColorOverride("font_color", Text);
        _name.AddThemeColorOverride("font_placeholder_color", new Color(Text, 0.4f));
        // Typing only clears the error and renames the preview. The figure is rebuilt only by the
        // body buttons and reroll.
        _name.TextChanged += _ => { _problem.Text = ""; _previewName.Text = _name.Text.Trim(); };
        _name.TextSubmitted += _ => Create();
        box.AddChild(_name);

        box.AddChild(MakeLabel("Kropp", 18, Dim));
        var bodies = new HBoxContainer();
        bodies.AddThemeConstantOverride("separation", 10);
        var group = new ButtonGroup();
        _man = MakeButton("Man", 20);
        _woman = MakeButton("Kvinna", 20);
        // The tuple gives each button its own body string, so each Pressed handler sets the body
        // that belongs to its button.
        foreach (var (button, body) in new[] { (_man, "man"), (_woman, "woman") })
        {
            button.ToggleMode = true;
            button.ButtonGroup = group;
            button.SizeFlagsHorizontal = SizeFlags.ExpandFill;
            button.Pressed += () => { _newBody = body; ShowNew(); };
            bodies.AddChild(button);
        }
        box.AddChild(bodies);

        var reroll = MakeButton("Slumpa utseende", 16);
        // A new seed gives a new random look for the same body.
        reroll.Pressed += () => { _newSeed = GD.Randi(); ShowNew(); };
        box.AddChild(reroll);
        box.AddChild(MakeLabel("Utseendet ändrar du i spelet med P.", 15, Dim));

        _problem = MakeLabel("", 16, new Color(0.95f, 0.5f, 0.4f));
        box.AddChild(_problem);
        // Spacer that takes the free height and pushes the buttons to the bottom of the page.
        box.AddChild(new Control { SizeFlagsVertical = SizeFlags.ExpandFill });

        var buttons = new HBoxContainer();
        buttons.AddThemeConstantOverride("separation", 10);
        _back = MakeButton("Tillbaka", 20, primary: true);
        // With no characters, Back is hidden and does nothing, so the create page cannot be left
        // for an empty list.
        _back.Pressed += () => { if (Roster.Characters.Count > 0) ShowChoose(); };
        _back.Visible = Roster.Characters.Count > 0;
        var go = MakeButton("Skapa", 26, primary: true);
        go.Pressed += Create;
        go.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        buttons.AddChild(_back);
        buttons.AddChild(go);
        box.AddChild(buttons);
        return box;
    }

    void ShowCreate()
    {
        _choose.Visible = false;
        _create.Visible = true;
        _name.Text = "";
        _problem.Text = "";
        // Each visit rolls a new look. The body is kept from the previous visit, and pressing its
        // button in the group releases the other one.
        _newSeed = GD.Randi();
        _back.Visible = Roster.Characters.Count > 0;
        (_newBody == "woman" ? _woman : _man).ButtonPressed = true;
        ShowNew();
        // Deferred to idle time, so the name field takes focus after the page switch has been
        // applied.
        _name.CallDeferred(Control.MethodName.GrabFocus);
    }

    void ShowNew() => ShowFigure(_name.Text.Trim(), Valhalla.Core.Characters.Appearance.NewCharacter(Appearance, _newBody, _newSeed));

    void Create()
    {
        // Problem returns a message to show, or null when the name is accepted. The untrimmed text
        // goes to both calls.
        var problem = Roster.Problem(_name.Text);
        if (problem != null) { _problem.Text = problem; return; }
        var made = Roster.Create(_name.Text, _newBody, Appearance, _newSeed, Settings.MachineId);
        Settings.SaveRoster();
        _selected = made.Id;
        // The new character is selected, so the rebuilt list highlights it and the preview shows
        // it.
        ShowChoose();
    }

    // --- the room they will walk into ---

    Control Preview()
    {
        // Starts where the menu column ends, at 45% of the width. Stretch keeps the viewport the
        // size of the container, and Ignore lets clicks fall through.
        var frame = new SubViewportContainer
        {
            AnchorLeft = 0.45f, AnchorRight = 1, AnchorTop = 0, AnchorBottom = 1,
            Stretch = true, MouseFilter = MouseFilterEnum.Ignore,
        };
        // Its own world keeps the preview scene apart from any game world. The transparent
        // background lets the gradient show behind the figure.
        var viewport = new SubViewport { OwnWorld3D = true, TransparentBg = true, Msaa3D = Viewport.Msaa.Msaa4X };
        frame.AddChild(viewport);

        var scene = new Node3D();
        viewport.AddChild(scene);
        scene.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.ClearColor,
                AmbientLightSource = Godot.Environment.AmbientSource.Color, AmbientLightColor = new Color(0.55f, 0.6f, 0.75f),
                AmbientLightEnergy = 0.7f, TonemapMode = Godot.Environment.ToneMapper.Filmic,
            },
        });

        var sun = new DirectionalLight3D { RotationDegrees = new Vector3(-35, -35, 0), LightColor = new Color(1f, 0.85f, 0.65f), LightEnergy = 1.6f, ShadowEnabled = true };
        scene.AddChild(sun);
        var fill = new DirectionalLight3D { RotationDegrees = new Vector3(-20, 160, 0), LightColor = new Color(0.55f, 0.7f, 1f), LightEnergy = 1.1f };
        scene.AddChild(fill);

        var floor = new MeshInstance3D
        {
            Mesh = new CylinderMesh { TopRadius = 0.75f, BottomRadius = 0.8f, Height = 0.08f, RadialSegments = 48 },
            Position = new Vector3(0, -0.04f, 0),
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.16f, 0.13f, 0.1f), Roughness = 0.95f },
        };
        scene.AddChild(floor);

        // A warm light from the side, like a hearth.
        var hearth = new OmniLight3D { Position = new Vector3(0.9f, 0.4f, 1.2f), LightColor = new Color(1f, 0.55f, 0.25f), LightEnergy = 1.4f, OmniRange = 3.5f };
        scene.AddChild(hearth);

        // The figure goes under this node, not under the scene, so only the figure turns while the
        // lights and camera stay still.
        _stage = new Node3D();
        scene.AddChild(_stage);

        // The only camera in the preview's world, made current for that viewport.
        scene.AddChild(new Camera3D { Position = new Vector3(0, 1.25f, 5.2f), RotationDegrees = new Vector3(-5, 0, 0), Fov = 34, Current = true });

        // Drawn over the 3D view, 86% to 92% of the way down.
        _previewName = MakeLabel("", 36, Gold, heading: true);
        _previewName.HorizontalAlignment = HorizontalAlignment.Center;
        _previewName.AnchorLeft = 0; _previewName.AnchorRight = 1;
        _previewName.AnchorTop = 0.86f; _previewName.AnchorBottom = 0.92f;
        frame.AddChild(_previewName);
        return frame;
    }

    void ShowFigure(string name, Appearance look)
    {
        _previewName.Text = name;
        // The old figure is freed at the end of the frame and a new model is built for each
        // change, not restyled in place.
        _figure?.QueueFree();
        _figure = new Valhalla.Characters.VikingModel();
        _stage.AddChild(_figure);
        _figure.Apply(look);
        _figure.SetWorn(Rules.StartingClothes);
        _figure.OnFloor = true;
    }

    public override void _Process(double delta)
    {
        // 0.35 radians a second makes a full turn in about 2π / 0.35 ≈ 18 seconds.
        _stage.RotateY((float)delta * 0.35f);
        // Gives the figure zero motion each frame, so it turns with the stage but does not walk.
        _figure?.SetMotion(Vector3.Zero);
    }

    // --- looks ---

    /// <summary>Scales pixel art up by whole steps with nearest-neighbour filtering, so it stays
    /// sharp.</summary>
    static Texture2D Scaled(string path, int scale = Pixel)
    {
        var image = GD.Load<Texture2D>(path).GetImage();
        // Godot cannot resize a compressed image, so the image is decompressed first. Nearest
        // filtering then turns a 100×50 image at scale 2 into 200×100 with hard edges.
        image.Decompress();
        image.Resize(image.GetWidth() * scale, image.GetHeight() * scale, Image.Interpolation.Nearest);
        return ImageTexture.CreateFromImage(image);
    }

    internal const int Pixel = 3;
    /// <summary>
    /// Loaded once on first use and shared by every style box the helpers make.
    /// </summary>
    static Texture2D? _frame, _buttons;

    /// <summary>The frame around the screen, sliced 48px from each edge.</summary>
    public static StyleBoxTexture Frame() => new()
    {
        Texture = _frame ??= Scaled("res://assets/ui/frame.png"),
        TextureMarginLeft = 48, TextureMarginRight = 48, TextureMarginTop = 48, TextureMarginBottom = 48,
        AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile,
        AxisStretchVertical = StyleBoxTexture.AxisStretchMode.Tile,
        ContentMarginLeft = 54, ContentMarginRight = 54, ContentMarginTop = 48, ContentMarginBottom = 48,
    };

    /// <summary>One row of buttons.png: frame, hover, pressed, disabled, primary, primary hover.</summary>
    internal static StyleBoxTexture Painted(int row, bool focus = false)
    {
        // The art is scaled by Pixel, so each source row is 16 × 3 = 48 pixels tall. Row 2
        // (pressed) starts at y = 96, and the 144×48 region is 48×16 in source pixels.
        var box = new StyleBoxTexture
        {
            Texture = _buttons ??= Scaled("res://assets/ui/buttons.png"),
            RegionRect = new Rect2(0, row * 16 * Pixel, 144, 48),
            TextureMarginLeft = 18, TextureMarginRight = 18, TextureMarginTop = 12, TextureMarginBottom = 12,
            AxisStretchHorizontal = StyleBoxTexture.AxisStretchMode.Tile,
            ContentMarginLeft = 24, ContentMarginRight = 24, ContentMarginTop = 6, ContentMarginBottom = 6,
        };
        // Fields share the button art; focus is the art lifted, not the art replaced.
        box.ModulateColor = focus ? new Color(1.25f, 1.15f, 1.0f) : Colors.White;
        return box;
    }

    internal static Label MakeLabel(string text, int size, Color color, bool heading = false)
    {
        // WordSmart wrapping lets long text break inside the narrow menu column.
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart };
        if (heading) label.AddThemeFontOverride("font", Heading);
        label.AddThemeFontSizeOverride("font_size", size);
        label.AddThemeColorOverride("font_color", color);
        // Metamorphous is a display face. Without this it dissolves into its own strokes.
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.7f));
        label.AddThemeConstantOverride("shadow_offset_y", 2);
        return label;
    }

    internal static Button MakeButton(string text, int size, bool primary = false)
    {
        // With FocusMode None, clicking a button does not take focus, for example away from the
        // name field on the create page.
        var button = new Button { Text = text, CustomMinimumSize = new Vector2(0, 48), FocusMode = FocusModeEnum.None };
        button.AddThemeFontOverride("font", Heading);
        button.AddThemeFontSizeOverride("font_size", size);
        // Primary buttons use rows 4 and 5 for normal and hover. Every button shares row 2 for
        // pressed and row 3 for disabled.
        button.AddThemeStyleboxOverride("normal", Painted(primary ? 4 : 0));
        button.AddThemeStyleboxOverride("hover", Painted(primary ? 5 : 1));
        button.AddThemeStyleboxOverride("pressed", Painted(2));
        button.AddThemeStyleboxOverride("hover_pressed", Painted(2));
        button.AddThemeStyleboxOverride("disabled", Painted(3));
        button.AddThemeColorOverride("font_color", Text);
        button.AddThemeColorOverride("font_pressed_color", Gold);
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_hover_pressed_color", Gold);
        // Disabled text is the normal text colour at 35% opacity.
        button.AddThemeColorOverride("font_disabled_color", new Color(Text, 0.35f));
        button.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.75f));
        button.AddThemeConstantOverride("shadow_offset_y", 2);
        return button;
    }
}
