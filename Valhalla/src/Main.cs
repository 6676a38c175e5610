/*
 * Starts the game from the command line, then builds the world and the local player's tooling.
 * _Ready first loads input, settings and game data, then reads every user argument into fields
 * here or into static switches on other classes. It then takes one path: run a one-off tool and
 * quit, start a dedicated server, show the welcome screen, or call Begin to start the session at
 * once. StartWorld sets up the terrain generator, clock, spawn point, atmosphere and mist.
 * SpawnPlayer relies on that state, and for the local player it also connects the camera, weather,
 * build mode, combat, interaction, UI and the scripted test helpers. Each frame, _Process handles
 * the global toggles, advances the clock, runs the screenshot, dig, tunnel, strike and craft
 * scripts, and writes the HUD.
 */
using System.Collections.Generic;
using System.Linq;

namespace Valhalla;

using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using Godot;
using Valhalla.Audio;
using Valhalla.Camera;
using Valhalla.Characters;
using Valhalla.Core.Data;
using Valhalla.Core.World;
using Valhalla.Creatures;
using Valhalla.Effects;
using Valhalla.Net;
using Valhalla.UI;
using Valhalla.World;

/// <summary>Boots the game: reads the command line, starts the session, builds the world and spawns the players with their tooling.</summary>
public partial class Main : Node3D
{
    /// <summary>
    /// Game data loaded once in _Ready; the item lookups in SpawnPlayer and the weapon hooks on
    /// VikingModel read it through closures.
    /// </summary>
    private GameData _data;
    private TerrainGenerator _terrain;
    private MistLayer _mist;
    private (float, float)? _strike;
    private Player _localPlayer;
    private Interaction _interaction;
    private BuildMode _buildMode;
    private GameUi _ui;
    private Label _hud;
    private Vector3 _spawn;
    private string _place;
    private string _piece;
    /// <summary>
    /// Spawn override in world X/Z, taken from --at= or from the demo run route; when set,
    /// StartWorld uses it instead of the generator's spawn point.
    /// </summary>
    private Vector2? _at;
    /// <summary>
    /// Exact spawn height from the three-number --at=x,y,z form; without it the spawn sits one unit
    /// above the ground, with the ground height clamped to at least 0.
    /// </summary>
    private float? _atY;
    private bool _autoWalk;
    private bool _walkStraight;
    private bool _autoRun;
    private bool _autoSprint;
    private bool _autoJump;
    private float _scale3d;
    /// <summary>
    /// Fixed walking direction from --walkdir=x,z; SpawnPlayer normalises it and turns on straight
    /// auto-walk.
    /// </summary>
    private Vector2? _walkDir;
    private string _msaa;
    /// <summary>
    /// Points of the world's first path, filled by StartWorld only for --autorun runs without
    /// --at=, and handed to the local player as its route.
    /// </summary>
    private Vector2[] _runRoute;
    private bool _autoGather;
    private bool _autoDig;
    private bool _autoLevel;
    /// <summary>
    /// Zero-based hoe mode index, cast to Session.HoeMode when Interaction is created.
    /// </summary>
    private int _hoeMode;
    private bool _autoFight;
    private float _zoom;
    private float? _tilt;
    private float? _yaw;
    private string _showTree;
    private string _classArg;
    private string _fxArg;
    private bool _bakeImpostors;
    private bool _catalog;
    private string _hold;
    private string _showCreature;
    private float? _camp;
    private string _action;
    private string _saveName;
    private bool _fresh;
    /// <summary>
    /// Seconds between periodic screenshots; zero or less turns SaveShotIfDue off. The --action=
    /// and --fx= handlers move _shotTimer close to this value so that the next frame is captured a
    /// chosen time later.
    /// </summary>
    private float _shotInterval;
    private double _shotTimer;
    private bool _quitAfterShot;
    /// <summary>
    /// Number of extra frames taken after a periodic shot (_burst), and how many are done so far
    /// (_burstTaken), spaced _burstGap seconds apart.
    /// </summary>
    private int _burst;
    private int _burstTaken;
    private float _burstGap;
    private bool _menuOpen;
    /// <summary>
    /// Set only by --server; a non-null value makes IsServer true and sends _Ready down the
    /// dedicated-server path.
    /// </summary>
    private int? _serverPort;
    private bool _openConsole;
    private string _devLines;
    /// <summary>
    /// Separate clocks for the dig, strike and tunnel scripts. Each one only moves while its script
    /// has entries and this peer hosts a built world, so step times count from that point.
    /// </summary>
    private double _digClock;
    private double _strikeClock;
    private double _tunnelClock;
    /// <summary>
    /// Queue of --shots= steps, the clock they run on, the step now waiting to settle, the seconds
    /// to wait before the first step, and the clock time when the current step's frame is due (NaN
    /// until a step is set up).
    /// </summary>
    private Queue<ShotStep> _shotSteps;
    private double _shotsClock;
    private ShotStep _shotNow;
    private float _shotsFrom = 8;
    private double _shotDue = double.NaN;

    /// <summary>
    /// Loaded once when the class is first used and instantiated by SpawnPlayer for every peer.
    /// </summary>
    private static readonly PackedScene PlayerScene = GD.Load<PackedScene>("res://scenes/player.tscn");

    [Export] public int Seed { get; set; } = 1337;
    [Export] public int PlayerLook { get; set; } = 7;
    [Export] public float StartHour { get; set; } = 10;
    /// <summary>
    /// True only when --hour= was given, so code elsewhere can tell a chosen start hour from the
    /// default.
    /// </summary>
    public bool HourGiven { get; private set; }
    [Export] public TerrainWorld Terrain { get; set; } = null!;
    [Export] public DayNight DayNight { get; set; } = null!;
    [Export] public IsoCameraRig CameraRig { get; set; } = null!;
    [Export] public BiomeAtmosphere Atmosphere { get; set; } = null!;
    [Export] public WeatherParticles Weather { get; set; } = null!;
    [Export] public Session Session { get; set; } = null!;
    /// <summary>
    /// Created and added as a child in _Ready before any argument handling, so the creature and
    /// camp helpers in SpawnPlayer can use it.
    /// </summary>
    public CreatureManager Creatures { get; private set; } = null!;

    /// <summary>A weather by name instead of rolling dice.</summary>
    public string WeatherOverride { get; set; }

    /// <summary>Wind direction override in radians.</summary>
    public float? WindOverride { get; set; }
    public GameData Data => _data;

    /// <summary>True on a dedicated server (--server), which has no local player.</summary>
    public bool IsServer => _serverPort != null;
    /// <summary>
    /// Provisional clock until StartWorld replaces it with one starting at the world's hour.
    /// </summary>
    public WorldClock Clock { get; private set; } = new(8, 1200);
    private IReadOnlyDictionary<string, Core.Combat.WeaponSwing> _swingClips = new Dictionary<string, Core.Combat.WeaponSwing>();

    private string SavePath => $"user://saves/{_saveName ?? $"world-{Seed}"}.json";

    /// <returns><c>null</c> when there's nothing saved yet (or <c>--fresh</c> was given).</returns>
    public Core.Gameplay.SaveGame LoadSave()
    {
        // --fresh makes every load act as if nothing were saved, so the world starts anew; the
        // next write then replaces the old file at the same path.
        if (_fresh || !Godot.FileAccess.FileExists(SavePath)) return null;
        using var file = Godot.FileAccess.Open(SavePath, Godot.FileAccess.ModeFlags.Read);
        return Core.Gameplay.SaveGame.FromJson(file.GetAsText());
    }

    public void WriteSave(Core.Gameplay.SaveGame save)
    {
        // Creates the saves folder on every write, so the first save has a folder to create its
        // file in.
        DirAccess.MakeDirRecursiveAbsolute("user://saves");
        using var file = Godot.FileAccess.Open(SavePath, Godot.FileAccess.ModeFlags.Write);
        file.StoreString(save.ToJson());
    }

    public override void _Notification(int what)
    {
        // Closing the window asks the session to save first, on servers and on players alike.
        if (what == NotificationWMCloseRequest)
        {
            Session?.SaveNow();
            if (IsServer)
                GD.Print("[server] saved, closing");
        }
    }

    /// <summary>
    /// Seconds between autosaves, changed only by --autosave=; this class only stores it for others
    /// to read.
    /// </summary>
    public float AutosaveSeconds { get; private set; } = 30;
    /// <summary>
    /// Steps from --build=, split on ';' and queued into BuildMode when the local player spawns.
    /// </summary>
    private string[] _buildScript = [];
    /// <summary>
    /// Countdown for the --fx= effect loop; it starts at 2, so the first effect plays two seconds
    /// after the player exists.
    /// </summary>
    private double _fxTimer = 2;
    private string[] _openPanels = [];
    private string[] _give = [];
    private float _timeScale = 1;
    /// <summary>
    /// Recipe ids from --craft=. The first one is crafted after the 3-second countdown, then one
    /// more each second until the queue is empty.
    /// </summary>
    private Queue<string> _craftQueue = new();
    private double _craftTimer = 3;
    /// <summary>
    /// Names the screenshot files. It is "menu", "server", "solo", "client" or "host", depending on
    /// how the run started.
    /// </summary>
    private string _role = "solo";
    /// <summary>
    /// Holds the SIGTERM and SIGINT registrations made for a dedicated server for as long as this
    /// node exists.
    /// </summary>
    private readonly List<PosixSignalRegistration> _signals = [];
    private string _joinPassword = "";
    /// <summary>
    /// Queued --dig= and --raise= steps; raises are stored with a leading '+' so they share one
    /// list with digs.
    /// </summary>
    private readonly List<string> _digScript = [];
    private readonly List<string> _strikeScript = [];
    private readonly List<string> _tunnelScript = [];
    public Core.World.TerrainGenerator WorldTerrain => _terrain;

    /// <summary>Big windows (over 1500 px tall) render 3D at 0.75 scale with FSR and 2× MSAA, smaller ones at full scale with 4×;
    /// <c>--scale3d=</c> and <c>--msaa=</c> override. Reapplied whenever the window is resized.</summary>
    private void ApplyRenderScale()
    {
        var viewport = GetViewport();
        bool big = DisplayServer.WindowGetSize().Y > 1500;
        // A positive --scale3d= always wins; with it the FSR/bilinear choice depends only on
        // whether that value is below 1.
        float render = _scale3d > 0 ? _scale3d : big ? 0.75f : 1;
        viewport.Scaling3DMode = render < 1 ? Viewport.Scaling3DModeEnum.Fsr : Viewport.Scaling3DModeEnum.Bilinear;
        viewport.Scaling3DScale = render;
        // Any --msaa= value other than "0" or "2" ends up as 4×.
        viewport.Msaa3D = (_msaa ?? (big ? "2" : "4")) switch
        {
            "0" => Viewport.Msaa.Disabled,
            "2" => Viewport.Msaa.Msaa2X,
            _ => Viewport.Msaa.Msaa4X,
        };
    }

    /// <summary>
    /// True for any automated run; SpawnPlayer uses it to keep the camera aimed at the character's
    /// centre.
    /// </summary>
    public bool Scripted => _shotInterval > 0 || _shotSteps != null || _autoWalk || _autoRun || _autoFight || _autoGather;

    public override void _Ready()
    {
        // Settings are loaded before the arguments are read, so values set on the command line
        // (view, player id, free mode) override the saved ones.
        InputSetup.Register();
        Settings.Load();
        // In exported builds the data sits next to the executable, or in the bundle's Resources
        // folder on macOS: going two folders up from …/Contents/MacOS/Game gives …/Contents.
        // Editor runs use the project folder.
        string root = OS.HasFeature("template")
            ? OS.GetName() == "macOS" ? OS.GetExecutablePath().GetBaseDir().GetBaseDir().PathJoin("Resources") : OS.GetExecutablePath().GetBaseDir()
            : ProjectSettings.GlobalizePath("res://");
        _data = GameData.Load(GameData.FindDataDirectory(root));
        // Swing clips come from the game data, and VikingModel gets the clip names and a carry
        // lookup, so character models never read game data themselves.
        _swingClips = Core.Combat.WeaponRules.SwingClips(_data);
        VikingModel.WeaponClips = _swingClips.Keys.ToHashSet();
        VikingModel.CarryOf = id => _data.Items.TryGetValue(id, out var item) ? Core.Combat.WeaponRules.Carry(item) : null;
        Creatures = new CreatureManager { Name = "Creatures", Main = this, Session = Session };
        AddChild(Creatures);

        // A plain label on its own CanvasLayer serves as the HUD text, filled every frame by
        // _Process.
        var hudLayer = new CanvasLayer();
        _hud = new Label { Position = new Vector2(16, 12) };
        _hud.AddThemeColorOverride("font_color", new Color(0.92f, 0.9f, 0.84f));
        _hud.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, 0.7f));
        hudLayer.AddChild(_hud);
        AddChild(hudLayer);

        // The host port and join address stay local to _Ready and reach the session only through
        // Begin, either directly or from the welcome screen's callbacks.
        int? hostPort = null;
        string join = null;
        var globalInvariant = CultureInfo.InvariantCulture;
        // Each user argument is checked against the chain below, and the first branch that matches
        // wins; anything unmatched is ignored. Numbers use the invariant culture, so "0.5" reads
        // the same in every locale. Branches that use TryParse let a malformed value fall through
        // unmatched, while branches that use float.Parse throw on it.
        foreach (string arg in OS.GetCmdlineUserArgs())
        {
            // Some examples: --host and --server with no value use Session.DefaultPort. --hoemode=
            // is 1-based and clamped, so 3 becomes index 2 and 9 becomes 3. --at=x,z puts the
            // spawn on the ground, while --at=x,y,z also fixes the height. --volume= is 0–100 and
            // converted to decibels on the master bus.
            if (arg == "--host") hostPort = Session.DefaultPort;
            else if (arg == "--server") _serverPort = Session.DefaultPort;
            else if (arg.StartsWith("--server=") && int.TryParse(arg[9..], out int p)) _serverPort = p;
            else if (arg.StartsWith("--password=")) _joinPassword = arg[11..];
            else if (arg == "--console") _openConsole = true;
            else if (arg.StartsWith("--dev=")) _devLines = arg[6..];
            else if (arg.StartsWith("--host=") && int.TryParse(arg[7..], out int port)) hostPort = port;
            else if (arg.StartsWith("--join=")) join = arg[7..];
            else if (arg == "--autowalk") _autoWalk = true;
            else if (arg == "--autowalk=straight") { _autoWalk = true; _walkStraight = true; }
            else if (arg == "--autojump") _autoJump = true;
            else if (arg == "--autododge") Player.TestAutoDodge = true;
            else if (arg.StartsWith("--turnevery=") && float.TryParse(arg[12..], globalInvariant, out float e)) Player.TestTurnEvery = e;
            else if (arg is "--autorun" or "--autorun=sprint") { _autoRun = true; _autoSprint = arg.EndsWith("sprint"); }
            else if (arg == "--autogather") _autoGather = true;
            else if (arg == "--autodig") _autoDig = true;
            else if (arg == "--autolevel") _autoLevel = true;
            else if (arg.StartsWith("--hoemode=") && int.TryParse(arg[10..], out int h)) _hoeMode = Math.Clamp(h - 1, 0, 3); // 1–4, 1-based
            else if (arg.StartsWith("--mapzoom=")) MapPanel.StartZoom = float.Parse(arg[10..], globalInvariant);
            else if (arg.StartsWith("--scale3d=")) _scale3d = float.Parse(arg[10..], System.Globalization.CultureInfo.InvariantCulture);
            else if (arg.StartsWith("--viking="))
            {
                string who = arg[9..];
                VikingModel.ScenePath = who switch
                {
                    "hero" => "res://assets/characters/hero.glb",
                    "herobody" => "res://assets/characters/hero_body.glb",
                    "heroine" => "res://assets/characters/heroine.glb",
                    "man" => "res://assets/characters/man.glb",
                    "woman" => "res://assets/characters/woman.glb",
                    "sorceress" => "res://assets/characters/sorceress.glb",
                    "sorceress_valheim" => "res://assets/characters/sorceress_valheim.glb",
                    "dwarf" => "res://assets/characters/dwarf.glb",
                    _ when who.StartsWith("res://") => who,
                    _ => who == "v2" ? "res://assets/characters/viking.glb" : $"res://assets/characters/viking_{who}.glb",
                };
            }
            else if (arg.StartsWith("--zoom=") && float.TryParse(arg[7..], globalInvariant, out float z)) _zoom = z;
            else if (arg.StartsWith("--tilt=") && float.TryParse(arg[7..], globalInvariant, out float t)) _tilt = t;
            else if (arg.StartsWith("--class=")) _classArg = arg[8..];
            else if (arg.StartsWith("--view=")) Settings.ThirdPerson = arg[7..] == "third";
            else if (arg == "--portrait") { Settings.ThirdPerson = true; IsoCameraRig.Portrait = true; }
            else if (arg == "--bake-impostors") _bakeImpostors = true;
            else if (arg == "--catalog") _catalog = true;
            else if (arg.StartsWith("--fx=")) _fxArg = arg[5..];
            else if (arg.StartsWith("--yaw=") && float.TryParse(arg[6..], globalInvariant, out float y)) _yaw = y;
            else if (arg == "--autofight") _autoFight = true;
            else if (arg == "--aim") IsoCameraRig.AimTest = true;
            else if (arg.StartsWith("--aimpitch=")) CombatInput.AimPitchTest = float.Parse(arg[11..], globalInvariant);
            else if (arg.StartsWith("--open=")) _openPanels = arg[7..].Split(',');
            else if (arg.StartsWith("--give=")) _give = arg[7..].Split(',');
            else if (arg.StartsWith("--wear=")) VikingModel.EveryoneWears = arg[7..].Split(',', System.StringSplitOptions.RemoveEmptyEntries); // comma-separated gear ids, worn by every character in a shot
            else if (arg == "--free") Settings.Free = true;
            else if (arg.StartsWith("--soft=") && float.TryParse(arg[7..], globalInvariant, out float s)) SoftPixels.Creatures = s;
            else if (arg.StartsWith("--volume=") && float.TryParse(arg[9..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float volume))
                AudioServer.SetBusVolumeDb(0, Mathf.LinearToDb(Mathf.Clamp(volume, 0, 100) / 100f)); // 0–100, on the master bus every sound runs through
            else if (arg.StartsWith("--creature=")) _showCreature = arg[11..];
            else if (arg == "--camp") _camp = 30;
            else if (arg.StartsWith("--camp=") && float.TryParse(arg[7..], globalInvariant, out float cd)) _camp = cd;
            else if (arg.StartsWith("--tree=")) _showTree = arg[7..];
            else if (arg.StartsWith("--hold=")) Valhalla.Characters.VikingModel.EveryoneHolds = (_hold = arg[7..]).Split(',')[0]; // every character in a shot holds this item, not just the local one
            else if (arg.StartsWith("--grip=") && (arg[7..].Split(',', StringSplitOptions.None).Select(v => float.Parse(v, globalInvariant)).ToArray() is { Length: >= 6 } grip))
                VikingModel.HeldOffset = VikingModel.Grip(new(grip[0], grip[1], grip[2]), new(grip[3], grip[4], grip[5]), grip.Length >= 9 ? new(grip[6], grip[7], grip[8]) : VikingModel.HeldOffset.Origin);
            else if (arg.StartsWith("--action=")) _action = arg[9..];
            else if (arg.StartsWith("--save=")) _saveName = arg[7..];
            else if (arg == "--fresh") _fresh = true;
            else if (arg.StartsWith("--autosave=") && float.TryParse(arg[11..], globalInvariant, out float sv)) AutosaveSeconds = sv;
            else if (arg.StartsWith("--player=")) Settings.PlayerId = arg[9..];
            else if (arg.StartsWith("--timescale=") && float.TryParse(arg[12..], globalInvariant, out float ts)) _timeScale = ts;
            else if (arg.StartsWith("--build=")) _buildScript = arg[8..].Split(';');
            else if (arg.StartsWith("--dig=")) _digScript.Add(arg[6..]);
            else if (arg.StartsWith("--raise=")) _digScript.Add("+" + arg[8..]);
            else if (arg.StartsWith("--tunnel=")) _tunnelScript.Add(arg[9..]);
            else if (arg.StartsWith("--strike=")) { _strikeScript.AddRange(arg[9..].Split(';')); DepositNode.Report = true; }
            else if (arg.StartsWith("--walkdir=") && arg[10..].Split(',') is [var dx, var dz]) _walkDir = new(float.Parse(dx, globalInvariant), float.Parse(dz, globalInvariant));
            else if (arg.StartsWith("--craft=")) _craftQueue = new(arg[8..].Split(','));
            else if (arg.StartsWith("--shot=") && float.TryParse(arg[7..], globalInvariant, out float shot)) _shotInterval = shot;
            else if (arg == "--once") _quitAfterShot = true;
            else if (arg.StartsWith("--shots=")) _shotSteps = ParseShots(arg[8..]);
            else if (arg.StartsWith("--shotsfrom=") && float.TryParse(arg[12..], globalInvariant, out float wait)) _shotsFrom = wait;
            else if (arg.StartsWith("--burst=") && arg[8..].Split('@') is [var n, var gap] && int.TryParse(n, out int burst) && float.TryParse(gap, globalInvariant, out float spacing)) (_burst, _burstGap) = (burst, spacing);
            else if (arg == "--cloth=off") VikingModel.Cloth = false;
            else if (arg == "--block") Player.AlwaysBlock = true;
            else if (arg == "--autoparry") Player.AutoParry = true;
            else if (arg.StartsWith("--lookoff=") && float.TryParse(arg[10..], globalInvariant, out float lo)) Player.LookOff = Mathf.DegToRad(lo);
            else if (arg == "--grass=off") TerrainWorld.Grass = false;
            else if (arg.StartsWith("--snow=") && float.TryParse(arg[7..], globalInvariant, out float snow)) TerrainWorld.SnowOverride = snow;
            else if (arg == "--trees=off") TerrainWorld.Trees = false;
            else if (arg.StartsWith("--paved=")) TerrainWorld.PavedFile = arg[8..];
            else if (arg.StartsWith("--rock=")) TerrainWorld.RockFolder = arg[7..];
            else if (arg == "--moss=off") TerrainWorld.NoMoss = true;
            else if (arg.StartsWith("--groundpx=") && float.TryParse(arg[11..], globalInvariant, out float groundpx)) TerrainWorld.GroundPx = groundpx;
            else if (arg.StartsWith("--hour=") && float.TryParse(arg[7..], globalInvariant, out float hour)) { StartHour = hour; HourGiven = true; }
            else if (arg.StartsWith("--seed=") && int.TryParse(arg[7..], out int sd)) Seed = sd;
            else if (arg.StartsWith("--look=") && int.TryParse(arg[7..], out int look)) PlayerLook = look;
            else if (arg.StartsWith("--weather=")) WeatherOverride = arg[10..];
            else if (arg.StartsWith("--wind=") && float.TryParse(arg[7..], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float wind)) WindOverride = Mathf.DegToRad(wind);
            else if (arg.StartsWith("--shafts=") && float.TryParse(arg[9..], globalInvariant, out float shafts) && DayNight != null) DayNight.ShaftIntensity = shafts;
            else if (arg.StartsWith("--place=")) _place = arg[8..];
            else if (arg.StartsWith("--piece=")) _piece = arg[8..];
            else if (arg.StartsWith("--at=") && arg[5..].Split(',') is [var ax, var az]) _at = new(float.Parse(ax, globalInvariant), float.Parse(az, globalInvariant));
            else if (arg.StartsWith("--at=") && arg[5..].Split(',') is [var gx, var gy, var gz]) { _at = new(float.Parse(gx, globalInvariant), float.Parse(gz, globalInvariant)); _atY = float.Parse(gy, globalInvariant); }
            else if (arg.StartsWith("--msaa=")) _msaa = arg[7..];
        }
        // Render settings are applied now and again on every viewport resize, because the choice
        // depends on the window height.
        ApplyRenderScale();
        GetViewport().SizeChanged += ApplyRenderScale;
        // The one-off tools (impostor baking, update check, sound listing, model catalog) each
        // return before any session or world exists, and each ends by quitting.
        if (_bakeImpostors)
        {
            Impostors.Bake(this, () => GetTree().Quit());
            return;
        }
        string updateArg = OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith("--update="));
        // Update checks run only where Updater knows the platform. A found update is applied only
        // with --update=apply and when it can be; otherwise the game quits after printing it.
        if (updateArg != null && Updater.Platform != null)
        {
            var checkUpdate = new Updater { Name = "Updater" };
            AddChild(checkUpdate);
            checkUpdate.Progress += text => GD.Print($"[update] {text}");
            checkUpdate.Found += (text, can) =>
            {
                GD.Print($"[update] found: '{text}'");
                if (can && updateArg == "--update=apply") checkUpdate.Apply(); else GetTree().Quit();
            };
            checkUpdate.Check();
            return;
        }

        if (OS.GetCmdlineUserArgs().Contains("--sounds"))
        {
            // Writes the sound listing into build/sounds, one folder above the project folder.
            SoundBank.WriteListening(Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "build", "sounds")));
            GetTree().Quit();
            return;
        }
        if (_catalog)
        {
            ModelCatalog.Bake(this, _data, () => GetTree().Quit());
            return;
        }
        // A dedicated server mutes the master bus, starts the server session and stays headless:
        // no welcome screen, and no local player is set up here.
        if (_serverPort is { } dedicated)
        {
            _role = "server";
            AudioServer.SetBusVolumeDb(0, -80); // a dedicated server plays nothing, but the singletons and sound players stay in the tree
            Session.StartServer(dedicated);
            // SIGTERM or Ctrl-C means "save and close".
            foreach (PosixSignal posix in new[] { PosixSignal.SIGTERM, PosixSignal.SIGINT })
                _signals.Add(PosixSignalRegistration.Create(posix, context =>
                {
                    context.Cancel = true; // the runtime would otherwise terminate now; the callback arrives off the main thread
                    // Deferring moves the save and the quit onto the main thread at the next idle
                    // point, where the session and scene tree can be used.
                    Callable.From(() => { Session?.SaveNow(); GD.Print($"[server] {context.Signal}: saved, closing"); GetTree().Quit(); }).CallDeferred();
                }));
            return;
        }
        // `--character=<name>` stands in for the welcome screen: wear that character and start.
        string[] user = OS.GetCmdlineUserArgs();
        // The name after --character= is matched against the roster ignoring case. If no character
        // matches, start-up falls through to the welcome-screen check below.
        if (user.FirstOrDefault(a => a.StartsWith("--character=")) is { } named
            && Settings.Roster.Characters.FirstOrDefault(c => string.Equals(c.Name, named["--character=".Length..], StringComparison.OrdinalIgnoreCase)) is { } character)
        {
            PlayAs(character);
            Begin(hostPort, join);
            return;
        }
        // A shot script or a look would land on the welcome screen instead of the view it asked for.
        bool scripted = user.Any(a => a.StartsWith("--viking=") || a.StartsWith("--look=") || a.StartsWith("--shot=")
            || a.StartsWith("--shots=") || a.StartsWith("--player=") || a == "--portrait");
        // --menu forces the welcome screen even for scripted runs.
        if (user.Contains("--menu") || !scripted)
        {
            // The welcome screen sits on a raised CanvasLayer; choosing a character starts the session.
            _role = "menu";
            // Layer 20 draws the welcome screen above the HUD layer and the other default layers.
            var menuLayer = new CanvasLayer { Layer = 20 };
            var menu = new StartScreen { Appearance = _data.Appearance };
            // A normal choice starts solo, hosting or joining, following the command line's
            // --host/--join.
            menu.Chosen += chosen =>
            {
                menuLayer.QueueFree();
                _role = "solo";
                PlayAs(chosen);
                Begin(hostPort, join);
            };
            // Choosing to play on a server ignores --host/--join and joins the saved server
            // address with the saved password.
            menu.ChosenForServer += chosen =>
            {
                menuLayer.QueueFree();
                PlayAs(chosen);
                _joinPassword = Settings.ServerPassword;
                Begin(null, Settings.ServerAddress);
            };
            menuLayer.AddChild(menu);
            // The welcome screen shows update progress and offers to apply an update, where the
            // platform supports it.
            if (Updater.Platform != null)
            {
                var menuUpdate = new Updater { Name = "Updater" };
                AddChild(menuUpdate);
                menuUpdate.Found += (text, can) => menu.ShowUpdate(text, can);
                menuUpdate.Progress += text => menu.ShowUpdate(text, false);
                menu.UpdateRequested += menuUpdate.Apply;
                menuUpdate.Check();
            }
            AddChild(menuLayer);
            // While this is set, _Process only clears the HUD and takes periodic shots.
            _menuOpen = true;
            return;
        }
        // Scripted runs start the session at once with the arguments' host/join choice.
        Begin(hostPort, join);
    }

    /// <summary>Puts the chosen character's look on and remembers who is playing; used by the welcome screen and the
    /// <c>--character=</c> shortcut alike.</summary>
    private void PlayAs(Core.Characters.CharacterProfile character)
    {
        // Clearing _menuOpen here lets _Process resume normal work on the next frame.
        _menuOpen = false;
        Settings.Character = character;
        Settings.PlayerId = character.Id;
        PlayerLook = character.Look;
    }

    /// <summary>Names the role in the window title and starts the session: joining, hosting or solo.</summary>
    private void Begin(int? hostPort, string join)
    {
        // A saved look applies only without a roster character, and never over an explicit --look=.
        if (Settings.Character == null && Settings.Look is { } look
            && !System.Linq.Enumerable.Any<string>(Godot.OS.GetCmdlineUserArgs(), a => a.StartsWith("--look=")))
            PlayerLook = look;
        // role is the localised text for the window title, while _role keeps the English name used
        // in screenshot file names.
        string role = join != null ? "klient" : hostPort != null ? "värd" : "solo";
        _role = join != null ? "client" : hostPort != null ? "host" : "solo";
        Callable.From(() => GetWindow().Title = $"Valhalla – {role}").CallDeferred();
        if (join != null)
        {
            // A join value without ":port" uses Session.DefaultPort; with one, the part after the
            // first colon must be an integer, or int.Parse throws.
            string[] parts = join.Split(':');
            Session.Join(parts[0], parts.Length > 1 ? int.Parse(parts[1]) : Session.DefaultPort, PlayerLook, _joinPassword);
        }
        else if (hostPort is int port)
        {
            Session.StartHost(port, PlayerLook);
        }
        else
        {
            Session.StartSolo(PlayerLook);
        }
    }

    /// <summary>
    /// Replaces Seed, the terrain generator and the clock. It must run before SpawnPlayer, which
    /// reads _terrain, _spawn, the atmosphere and the mist set up here.
    /// </summary>
    public void StartWorld(int seed, float hours, double elapsedSeconds = 0, float timeScale = 1, bool streams = false, bool ledges = false)
    {
        Seed = seed;
        _terrain = TerrainGenerator.Create(_data, (uint)seed, streams, ledges);
        Clock = new WorldClock(hours, 1200);
        // The host applies its own --timescale= value, while other peers use the timeScale passed
        // in.
        Clock.Sync(hours, elapsedSeconds, Session.IsHost ? _timeScale : timeScale);
        // Spawns at the --place= spot, or at "start" by default.
        var spawn = _terrain.FindSpawnPoint(_place ?? "start");
        // Only routes with more than 8 points are used. A 40-point route starts the run at point
        // 10.
        if (_autoRun && _at == null && _terrain.Paths.Routes.FirstOrDefault() is { Length: > 8 } route)
        {
            // The demo run follows the world's first path, starting a quarter of the way in.
            _runRoute = route.Select(p => new Vector2(p.X, p.Y)).ToArray();
            _at = _runRoute[route.Length / 4];
        }
        // For example, with --at=5,7 over ground at -3 the spawn is (5, 1, 7), because the ground
        // height is clamped to 0 before adding one; with --at=5,12,7 it is (5, 12, 7) whatever the
        // ground.
        _spawn = (_at is Vector2 at) ? new Vector3(at.X, _atY ?? Mathf.Max(_terrain.HeightAt(at.X, at.Y), 0) + 1, at.Y) : new Vector3(spawn.X, spawn.Y + 1f, spawn.Z);
        // These hooks give shared gameplay code and the terrain node the ground lookup and the
        // world clock.
        Core.Gameplay.Support.GroundBelow = _terrain.GroundAt;
        Terrain.Now = () => Clock.ElapsedSeconds;
        Terrain.Initialize(_terrain, _data, _spawn);
        // Only the host gives the terrain every live player's position; other peers keep whatever
        // default the terrain node has.
        if (Session.IsHost)
            Terrain.Centres = () => Session.AllPlayers.Where(GodotObject.IsInstanceValid).Select(p => p.GlobalPosition);
        DayNight.Clock = Clock;
        // The weather system is seeded like the terrain, and takes the --weather= and --wind=
        // overrides.
        Atmosphere.Initialize(_terrain, _data, new WeatherSystem(_data, (uint)seed) { Override = WeatherOverride, WindOverride = WindOverride }, Clock);
        // The mist is created per world, and SpawnPlayer later points its Focus at the local
        // player.
        _mist = new() { Name = "Mist", Atmosphere = Atmosphere };
        _mist.Initialize(_terrain, (uint)seed);
        AddChild(_mist);
    }

    /// <summary>
    /// Spread players out so they don't spawn stacked inside one another.
    /// Alternates either side of the spawn point, stepping outwards every second player.
    /// </summary>
    public Vector3 SpawnPositionFor(int index)
    {
        // Index 0 stays on the spawn point. After that, players alternate sides and move 1.6 units
        // further out every second index: 1 goes to -1.6, 2 to +1.6, 3 to -3.2, 4 to +3.2 on X.
        float side = index % 2 == 0 ? 1f : -1f;
        float step = ((index + 1) / 2) * 1.6f;
        float x = _spawn.X + side * step;
        // The height is measured again at the shifted X, so players on a slope aren't placed in or
        // above the ground.
        float height = Mathf.Max(_terrain.HeightAt(x, _spawn.Z), 0) + 1f;
        return new Vector3(x, height, _spawn.Z);
    }

    /// <summary>Shows the stations, pieces and felled logs that were already in the world when this peer joined.</summary>
    public void ShowRestoredChanges(Core.Gameplay.WorldChanges changes)
    {
        foreach (var station in changes.Stations) Terrain.AddStation(station);
        foreach (var piece in changes.Pieces) Terrain.AddPiece(piece);
        // Restored logs are added with falling off, so they appear already lying instead of
        // replaying the fall.
        foreach (var log in changes.Logs) Terrain.AddLog(log, falling: false);
    }

    /// <summary>Spawns a player for any connected peer. <paramref name="isLocal"/> is true for the one you're controlling.</summary>
    public Player SpawnPlayer(long peerId, int look, Vector3 position, bool isLocal)
    {
        // Every peer, local or remote, gets the same scene. Only the isLocal block below adds
        // camera, input, UI and the scripted helpers.
        var player = PlayerScene.Instantiate<Player>();
        player.Name = $"Player_{peerId}";
        player.PeerId = peerId;
        player.IsLocal = isLocal;
        player.Session = Session;
        // Item rules are looked up here, so Player needs no game data.
        bool IsShield(string id) => _data.Items.TryGetValue(id, out var item) && Core.Gameplay.Rules.IsShield(item);
        bool IsTwoHanded(string id) => _data.Items.TryGetValue(id, out var item) && Core.Combat.WeaponRules.TwoHanded(item);
        player.IsShield = IsShield;
        player.IsTwoHanded = IsTwoHanded;
        // Unknown clips give the dictionary's default (null for a reference type).
        player.SwingOfClip = clip => _swingClips.GetValueOrDefault(clip);
        player.CanBlock = () => _buildMode?.Active != true; // no guarding while building
        // The player joins the tree first, then gets its global position and appearance.
        AddChild(player);
        player.GlobalPosition = position;
        player.SetAppearance(Core.Characters.Appearance.FromLook(_data.Appearance, look));

        if (isLocal)
        {
            _localPlayer = player;
            player.CameraRig = CameraRig;
            player.AutoWalk = _autoWalk;
            player.WalkStraight = _walkStraight;
            player.AutoRun = _autoRun;
            player.AutoJump = _autoJump;
            // --walkdir= overrides the auto-walk flags with straight walking in the normalised
            // direction.
            if (_walkDir is Vector2 d) { player.AutoWalk = true; player.WalkStraight = true; player.WalkDirection = d.Normalized(); }
            player.AutoSprint = _autoSprint;
            player.RunRoute = _runRoute;
            player.RunCameraTurn = _autoRun ? _yaw ?? 0 : 0;
            Terrain.Focus = player;
            CameraRig.Target = player;
            if (_zoom > 0) CameraRig.SetDistance(_zoom);
            if (_tilt is float pitch) CameraRig.SetPitch(pitch);
            if (_yaw is float turn && !_autoRun) CameraRig.SetYaw(turn);
            // The camera and atmosphere snap to the player at once instead of easing in from where
            // they were.
            CameraRig.SnapToTarget();
            Atmosphere.Focus = player;
            Atmosphere.SnapToFocus();
            Weather.Focus = player;
            Weather.Ground = _terrain.HeightAt;
            // The snow cover on the ground reads this weather system.
            if (Atmosphere.Weather is { } snowWeather) Terrain.Snow = new(snowWeather.At);
            Terrain.Atmosphere = Atmosphere;
            // Every live player, not just the local one, is passed to the terrain as a treader.
            Terrain.Treaders = () => Session.AllPlayers.Where(GodotObject.IsInstanceValid).Select(pl => (Node3D)pl);
            // The mist exists only if StartWorld ran first.
            if (_mist != null) _mist.Focus = player;

            var sound = new AmbientSound { Focus = player, Atmosphere = Atmosphere, Clock = () => Clock, World = Terrain };
            AddChild(sound);
            // Forced strikes from the storm go to the session to be considered; Test passes the
            // preset _strike value on.
            AddChild(new LightningStorm { Name = "LightningStorm", Focus = player, Atmosphere = Atmosphere, Sound = sound, World = Terrain, Terrain = _terrain, Weather = Atmosphere.Weather, Now = () => Clock.ElapsedSeconds, Test = _strike, Forced = strike => Session?.ConsiderStrike(strike) });

            _buildMode = new BuildMode { Player = player, CameraRig = CameraRig, Terrain = Terrain, Session = Session };
            AddChild(_buildMode);
            var globalInvariant = CultureInfo.InvariantCulture;
            // Each step is Name@x,y,z with two optional integers after ':' that default to 0; for
            // example "wall@2,0,5:1" queues wall at (2,0,5) with 1 and 0. A step without exactly
            // one '@' is skipped.
            foreach (string step in _buildScript) // "Piece@x,y,z:n:n;…", both numbers optional
            {
                if (step.Split('@') is not [var name, var pose]) continue;
                string[] p = pose.Split(':');
                var xyz = p[0].Split(',').Select(v => float.Parse(v, globalInvariant)).ToArray();
                _buildMode.Script.Enqueue((name,
                    new Vector3(xyz[0], xyz[1], xyz[2]),
                    p.Length > 1 ? int.Parse(p[1]) : 0,
                    p.Length > 2 ? int.Parse(p[2]) : 0));
            }
            // Build mode is switched on first, so the following Choose picks the --piece= in an
            // active build mode.
            if (_openPanels.Contains("build") || _piece != null) _buildMode.Toggle();
            // Scripted runs keep the character in the middle of the shot.
            IsoCameraRig.AimAtCentre = Scripted;
            if (_piece != null) _buildMode.Choose(_piece);
            // --class=id picks a class; a second comma-separated value, if present, is passed
            // along, and null otherwise.
            if (_classArg?.Split(',') is [{ } classId, ..] cl) Session.ChooseClass(classId, cl.Length > 1 ? cl[1] : null);
            var camera = CameraRig.GetNode<Camera3D>("Camera3D");
            var combatInput = new CombatInput
            {
                Player = player, Camera = camera, Creatures = Creatures, Session = Session,
                BuildMode = _buildMode, AutoFight = _autoFight,
            };
            AddChild(combatInput);
            // Auto-fight also makes the player walk into hitting range.
            player.AutoMove = _autoFight; // walks into hitting range
            _interaction = new Interaction
            {
                Player = player, Camera = camera, Terrain = Terrain, Session = Session,
                AutoGather = _autoGather, AutoDig = _autoDig, AutoLevel = _autoLevel, HoeMode = (Net.Session.HoeMode)_hoeMode, BuildMode = _buildMode,
                Combat = combatInput,
            };
            // Combat and interaction hold references to each other, so the second link is set
            // after both exist.
            combatInput.Interaction = _interaction;
            AddChild(_interaction);
            // Items land in the bag half a second in.
            if (Session.IsHost && _give.Length != 0)
                GetTree().CreateTimer(0.5).Timeout += () =>
                {
                    // Each spec sets the stack to the given count by adding the difference:
                    // holding 1 and giving item:3 adds 2. Unknown ids and specs without a count
                    // are skipped.
                    foreach (string spec in _give) // "item.dye_red:3"
                        if (spec.Split(':') is [var item, var n] && _data.Items.ContainsKey(item))
                            Session.LocalInventory.Add(item, int.Parse(n) - Session.LocalInventory.Count(item));
                    Session.LocalBagChanged();
                };
            // Equips the --hold items, after any --give items have landed.
            if (_hold != null)
                GetTree().CreateTimer(_give.Length == 0 ? 0.05 : 0.7).Timeout += () =>
                {
                    // Items already in the hand or worn are skipped, so a repeat equip doesn't act
                    // on them again.
                    foreach (string item in _hold.Split(','))
                        if (Session.LocalHand != item && !Session.LocalWorn.Values.Contains(item))
                            Session.Equip(item);
                };
            // Deferred so the camera has settled on the player before its facing is read.
            if (_showTree != null) // a felled tree model in front of the camera: "--tree=kind:mesh@dist"
                Callable.From(() =>
                {
                    string[] q = _showTree.Split('@');
                    string[] kind = q[0].Split(':');
                    // The kind name is parsed as PropKind ignoring case; an unknown kind shows
                    // nothing.
                    if (!Enum.TryParse<PropKind>(kind[0], true, out var prop)) return;
                    int mesh = kind.Length > 1 && int.TryParse(kind[1], out int m) ? m : 0;
                    float ahead = q.Length > 1 && float.TryParse(q[1], globalInvariant, out float dist) ? dist : 8;
                    var forward = -camera.GlobalBasis.Z;
                    forward.Y = 0;
                    var spot = player.GlobalPosition + forward.Normalized() * ahead;
                    // For example, "--tree=kind:7@10" builds mesh 7 % 6 = 1, ten units ahead on
                    // the flattened camera forward, sunk 0.1 below the ground.
                    spot.Y = WorldTerrain.HeightAt(spot.X, spot.Z) - 0.1f;
                    var felled = TreeMeshes.Build(prop, mesh % 6);
                    if (felled != null)
                    {
                        var body = new MeshInstance3D { Mesh = felled };
                        body.Position = spot;
                        AddChild(body);
                    }
                }).CallDeferred();
            // Camps are spawned in front of the camera, 30 units ahead for a bare --camp.
            if (_camp is float campAhead) // a small camp of settlers in front of the camera (--camp[=dist])
                Callable.From(() =>
                {
                    var forwardXZ = -camera.GlobalBasis.Z;
                    forwardXZ.Y = 0;
                    Creatures.SpawnCamp(player.GlobalPosition + forwardXZ.Normalized() * campAhead, player.GlobalPosition);
                }).CallDeferred();
            // For example, "deer,elk,bear@14/25" places the centre 14 units straight ahead, spaces
            // the three creatures 7 apart along the camera's right axis at offsets -1, 0 and +1,
            // and converts 25° to radians for the facing point.
            if (_showCreature != null) // stand creatures in front of the camera: "--creature=deer,settler@14/25"
                Callable.From(() =>
                {
                    string[] parts = _showCreature.Split('@');
                    string[] arc = parts.Length > 1 ? parts[1].Split('/') : null; // distance ahead, and the arc's full angle in degrees
                    float ahead = arc != null && float.TryParse(arc[0], globalInvariant, out float dist) ? dist : 8;
                    float arcDeg = arc != null && arc.Length > 1 && float.TryParse(arc[1], globalInvariant, out float dg) ? Mathf.DegToRad(dg) : 0;
                    var forwardXZ = -camera.GlobalBasis.Z;
                    forwardXZ.Y = 0;
                    // Without an '@' part the centre is turned by -0.6 radians away from straight
                    // ahead and the spacing is 4.
                    var centre = player.GlobalPosition + forwardXZ.Normalized().Rotated(Vector3.Up, arc == null ? -0.6f : 0) * ahead;
                    centre.Y = WorldTerrain.HeightAt(centre.X, centre.Z);
                    var names = parts[0].Split(',');
                    float spacing = arc == null ? 4 : ahead * 0.5f; // side by side, so several creatures don't stack in a screenshot
                    for (int i = 0; i < names.Length; i++)
                    {
                        var spot = centre + camera.GlobalBasis.X * (i - (names.Length - 1) / 2f) * spacing;
                        spot.Y = WorldTerrain.HeightAt(spot.X, spot.Z);
                        // The third argument is built from the spot and the camera's right axis
                        // turned by the arc angle.
                        Creatures.SpawnForShow(names[i], spot, spot - camera.GlobalBasis.X.Rotated(Vector3.Up, arcDeg));
                    }
                }).CallDeferred();
            if (_action != null) // perform an action every 1.6 s: "blow:front@4.2" (":front" turns it towards the camera, "@t" times the shot)
            {
                // The timer is a child of the player, so it repeats every 1.6 s for as long as
                // that player exists.
                var script = new Timer { WaitTime = 1.6, Autostart = true }; // gives the equip anims time to start first
                string[] parts = _action.Split('@');
                script.Timeout += () =>
                {
                    string[] a = parts[0].Split(':');
                    var toward = camera.GlobalBasis.X;
                    // ":front" uses the camera's +Z axis, which points back toward the camera;
                    // otherwise the action aims along the camera's right axis.
                    if (a.Length > 1 && a[1] == "front") { toward = camera.GlobalBasis.Z; toward.Y = 0; }
                    player.PlayAction(a[0], player.GlobalPosition + toward);
                    // With "@t" the next periodic shot comes t seconds after the action: with
                    // --shot=5 and @4.2 the timer becomes 0.8 and fills up 4.2 s later.
                    if (parts.Length > 1) _shotTimer = _shotInterval - float.Parse(parts[1], globalInvariant);
                };
                player.AddChild(script);
            }

            _ui = new GameUi { Session = Session, Interaction = _interaction, Player = player, OpenAtStart = _openPanels, BuildMode = _buildMode };
            AddChild(_ui);

            var devConsole = new DevConsole { Session = Session, Data = _data };
            AddChild(devConsole);
            // The console is shown deferred, after the whole spawn has finished.
            if (_openConsole) devConsole.CallDeferred(DevConsole.MethodName.ShowNow);
            // Dev lines from --dev= run one second after spawn, split on ';' and sent through the
            // session in order.
            if (_devLines != null)
                GetTree().CreateTimer(1).Timeout += () =>
                {
                    foreach (string line in _devLines.Split(';')) Session.RunDev(line);
                };

        }
        return player;
    }

    private void SaveShotIfDue(double delta)
    {
        // Runs only with --shot=; _Process calls it while the menu is open too, so the welcome
        // screen can be captured.
        if (_shotInterval <= 0) return;
        _shotTimer += delta;
        bool bursting = _burstTaken > 0 && _burstTaken <= _burst;
        if (_shotTimer < (bursting ? _burstGap : _shotInterval)) return;
        _shotTimer = 0;
        // Shots go to build/shots, one folder above the project folder.
        string dir = Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "build", "shots"));
        Directory.CreateDirectory(dir);
        string name = bursting ? $"{_role}_{_burstTaken}.png" : $"{_role}.png";
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, name));
        // Name the exact spot the frame was taken at.
        if (_localPlayer is { } here) GD.Print(string.Create(CultureInfo.InvariantCulture, $"[shot] {name} --at={here.GlobalPosition.X:0.0},{here.GlobalPosition.Z:0.0}"));
        // During a burst the method returns before the --once quit, so the quit comes only after
        // the last burst frame.
        if (_burst > 0 && _burstTaken++ < _burst) return; // keep going until the burst is taken
        if (_quitAfterShot)
            GetTree().Quit();
    }

    /// <summary>Hit pause and shake are the player's cue that the swing connected or was taken — so they fire for the
    /// local player's swing on a monster and for incoming hits to the local player, and nowhere else.</summary>
    public void FeelBlow(string kind, long creature)
    {
        // Each kind maps to a camera shake amount, a shake length and a hit-stop length; unknown
        // kinds do nothing.
        var (shake, shakeSeconds, stopDuration) = kind switch
        {
            "hit" => (0.05f, 0.14f, 0.06f),
            "hit_heavy" => (0.11f, 0.20f, 0.09f),
            "block" => (0.07f, 0.15f, 0.05f),
            "parry" => (0.10f, 0.18f, 0.13f), // the longer pause rewards the good timing
            "guard_break" => (0.20f, 0.30f, 0.06f),
            "hurt" => (0.13f, 0.22f, 0f),
            "hurt_heavy" => (0.28f, 0.35f, 0f),
            "quake" => (0.22f, 0.60f, 0f),
            "slam" => (0.14f, 0.30f, 0f),
            _ => (0f, 0f, 0f),
        };
        // Unknown kinds give zero shake and no hit-stop.
        CameraRig?.Shake(shake, shakeSeconds);
        // The struck creature pauses 1.4 times as long as the player: a parry's 0.13 s becomes
        // 0.182 s on the creature.
        if (stopDuration > 0)
        {
            _localPlayer?.Viking?.HitStop(stopDuration);
            Creatures?.Get(creature)?.HitStop(stopDuration * 1.4f);
        }
        // Both hurt kinds play the hit reaction, but only when the player isn't swinging or
        // dodging, so attacks and dodges aren't interrupted.
        if (kind.StartsWith("hurt") && _localPlayer is { Swinging: false, Dodging: false })
            _localPlayer.Viking?.PlayAction("hit", 1.4f);
    }

    /// <summary>Toggles between normal time and sixty times as fast.</summary>
    public void ToggleFastTime() => Clock.TimeScale = Clock.TimeScale > 1 ? 1 : 60;

    public override void _Process(double delta)
    {
        // Engine-level switching, handled before the menu treatment so it also works from inside the start screen.
        if (Input.IsActionJustPressed("toggle_controls")) { Settings.Controls = (ControlScheme)((int)Settings.Controls ^ 1); Settings.Save(); }
        if (Input.IsActionJustPressed("toggle_camera_rotation")) { Settings.CameraRotation = !Settings.CameraRotation; Settings.Save(); }
        // Free mode and fast time go through the session, unlike the other toggles, which change
        // Settings directly.
        if (Input.IsActionJustPressed("toggle_free")) Session.SetFree(!Settings.Free);
        if (Input.IsActionJustPressed("toggle_help")) { Settings.ShowHelp = !Settings.ShowHelp; Settings.Save(); }
        if (Input.IsActionJustPressed("toggle_fast_time")) Session.ToggleFastTime();

        if (_menuOpen)
        {
            _hud.Text = "";
            SaveShotIfDue(delta);
            return;
        }

        // A dedicated server only keeps time, and only once StartWorld has built a world.
        if (IsServer)
        {
            if (_terrain != null) Clock.Advance((float)delta);
            return;
        }

        // Until the world and the local player exist, the HUD shows the session status instead of
        // game info.
        if (_terrain == null || _localPlayer == null)
        {
            _hud.Text = Session.Status;
            return;
        }

        // Every cycle replays the --fx= effect in front of the player; "name@seconds" gives how
        // long it lasts.
        if (_fxArg is { } fx && (_fxTimer -= delta) <= 0)
        {
            _fxTimer = 1.2;
            string[] parts = fx.Split('@');
            var from = _localPlayer.GlobalPosition;
            // Projectile effects are aimed at a point 6 units along +X and 3 along -Z from the
            // player, so they have somewhere to fly.
            bool toFoe = parts[0] is "arrow" or "fire_bolt" or "fire_ball"; // projectiles are ranged — there must be something in front of the player to fly at
            if (parts[0] is "chop_wood" or "chip_stone") // a hit on wood or stone in front of the player
            {
                var camBasis = GetViewport().GetCamera3D().GlobalBasis;
                var forward = -camBasis.Z; forward.Y = 0;
                var at = from + forward.Normalized() * 1.5f + Vector3.Up * 0.8f;
                Impacts.Play(this, at, at + forward.Normalized().Rotated(Vector3.Up, 1.2f) * 3,
                    parts[0] == "chop_wood" ? Impacts.Material.Wood : Impacts.Material.Stone);
            }
            else if (parts[0] == "fire_slam")
            {
                var camBasis = GetViewport().GetCamera3D().GlobalBasis;
                var forward = -camBasis.Z; forward.Y = 0;
                var foot = from + forward.Normalized() * 1.2f;
                foot.Y = WorldTerrain?.HeightAt(foot.X, foot.Z) ?? from.Y;
                AbilityEffects.Play(this, "fire_slam", foot, foot + Vector3.Right * 2.5f);
            }
            else AbilityEffects.Play(this, parts[0], from + Vector3.Up * 1.3f, toFoe ? from + new Vector3(6, 0, -3) : from);
            // The effect length defaults to 0.25 s. The shot timer is set so the frame is taken
            // after that many seconds, and the next effect waits max(1.2, length + 0.8): a 2 s
            // effect repeats every 2.8 s.
            float dur = parts.Length > 1 ? float.Parse(parts[1], CultureInfo.InvariantCulture) : 0.25f;
            _shotTimer = _shotInterval - dur; // grab the frame while it's still going
            _fxTimer = Math.Max(1.2, dur + 0.8);
        }

        // The clock moves before the scripts run, so scheduled steps see this frame's time.
        Clock.Advance((float)delta);
        SaveShotIfDue(delta);
        RunShotSteps(delta);
        RunDigScript(delta);
        RunTunnelScript(delta);
        RunStrikeScript(delta);

        if (_craftQueue.Count > 0 && (_craftTimer -= delta) <= 0)
        {
            // After the first craft, queued crafts happen one per second.
            _craftTimer = 1.0;
            Session.Craft(_craftQueue.Dequeue());
        }

        // Hours hold a fraction of the hour: 13.75 shows as 13:45.
        int hours = (int)Clock.Hours;
        int minutes = (int)((Clock.Hours - hours) * 60);
        string speed = Clock.TimeScale > 1 ? $"  ×{Clock.TimeScale:0}" : "";
        string controls = Settings.Controls == ControlScheme.Wasd
            ? "WASD gå, figuren tittar mot musen"
            : "Håll/klicka vänster musknapp för att gå";
        string rotate = Settings.CameraRotation ? " · Z/X rotera" : "";
        var position = _localPlayer.GlobalPosition;
        var biome = _terrain.BiomeAt(position.X, position.Z).Name;
        // With help hidden, the HUD shows only the short hint and skips building the full text.
        if (!Settings.ShowHelp)
        {
            _hud.Text = "H hjälp";
            return;
        }
        // The full HUD holds the time and speed, biome, weather, position, session status, player
        // count and frame rate, then three lines of controls showing the current toggle states.
        _hud.Text = $"{hours:00}:{minutes:00}{speed} · {biome} · {Atmosphere.WeatherName} ({position.X:0}, {position.Z:0}) · {Session.Status} · {Session.PlayerCount} spelare · {Engine.GetFramesPerSecond():0} fps"
            + $"\n{controls} · Shift spring · Space hopp · Ctrl rulla (eller Space med skölden uppe) · hjul zoom · mittenknapp dra: vrid kameran (dubbelklick: tillbaka){rotate}"
            + "\nVänsterklick hugg (träd, sten, djur) · E plocka och använd · Tab packning · C tillverka · B bygga · Q/R/T/G förmågor"
            + $"\nF1 styrning ({(Settings.Controls == ControlScheme.Wasd ? "WASD" : "klicka")}) · F2 snabb tid · F3 projektion · F4 kamerarotation ({(Settings.CameraRotation ? "på" : "av")}) · M karta · P figur · F6 gratis ({(Settings.Free ? "på" : "av")}) · F5 {(Settings.ThirdPerson ? "vy uppifrån" : "tredjeperson")} · H dölj hjälpen";
    }

    /// <summary>Scripted digging: "x,z>x,z@t" digs (or, with a leading "+", raises) along that line once t seconds have passed.</summary>
    private void RunDigScript(double delta)
    {
        // Only a host with a built world digs; until then the clock doesn't move and no step runs.
        if (_digScript.Count == 0 || Session?.IsHost != true || WorldTerrain == null) return;
        _digClock += delta;
        var globalInvariant = CultureInfo.InvariantCulture;
        // Looping over a copy allows finished steps to be removed from the list during the loop.
        foreach (string step in _digScript.ToList())
        {
            string what; double at;
            // A step without "@t" is due at once.
            if (step.Split('@') is [var cut, var from]) { what = cut; at = double.Parse(from, globalInvariant); } else { what = step; at = 0; }
            if (_digClock < at) continue;
            _digScript.Remove(step);
            bool raise = what.StartsWith('+'); // a rise instead of a hole
            var pts = what.TrimStart('+').Split('>').Select(p => p.Split(',').Select(v => float.Parse(v, globalInvariant)).ToArray()).ToArray();
            var a = new Vector2(pts[0][0], pts[0][1]);
            var b = pts.Length > 1 ? new Vector2(pts[1][0], pts[1][1]) : a;
            // One point per unit of length: from (0,0) to (3,4) the length is 5, so n is 5 and six
            // points are dug. A single point gives n = 1 and two passes on the same spot.
            int n = Mathf.Max(1, Mathf.CeilToInt(a.DistanceTo(b)));
            for (int i = 0; i <= n; i++)
            {
                var p = a.Lerp(b, (float)i / n);
                // Raises use amount 2 and digs use 10 at each point.
                if (raise) Session.RaiseScripted(p.X, p.Y, 2); else Session.DigScripted(p.X, p.Y, 10);
            }
        }
    }

    /// <summary>Scripted strikes: "x,y,z@t" sends the world's own lightning down there once t seconds have passed.</summary>
    private void RunStrikeScript(double delta)
    {
        if (_strikeScript.Count == 0 || Session?.IsHost != true || WorldTerrain == null) return;
        _strikeClock += delta;
        var globalInvariant = CultureInfo.InvariantCulture;
        foreach (string step in _strikeScript.ToList())
        {
            string what; double at;
            // A step without "@t" strikes at once.
            if (step.Split('@') is [var w, var from]) { what = w; at = double.Parse(from, globalInvariant); } else { what = step; at = 0; }
            if (_strikeClock < at) continue;
            _strikeScript.Remove(step);
            var p = what.Split(',').Select(v => float.Parse(v, globalInvariant)).ToArray();
            // The middle number is a height above the ground, so "10,5,20" strikes 5 units above
            // the ground at (10, 20).
            Session.StrikeScripted(new Vector3(p[0], WorldTerrain.HeightAt(p[0], p[2]) + p[1], p[2])); // "y" is metres above the ground
        }
    }

    /// <summary>Scripted tunnels: "8,0,40>8,0,20@t" carves along that line once t seconds have passed
    /// (<see cref="Session.CarveScripted"/>).</summary>
    private void RunTunnelScript(double delta)
    {
        // Like the other scripts, tunnels run only on a host with a built world.
        if (_tunnelScript.Count == 0 || WorldTerrain == null || Session?.IsHost != true) return;
        _tunnelClock += delta;
        var globalInvariant = CultureInfo.InvariantCulture;
        foreach (string step in _tunnelScript.ToList())
        {
            string what; double at;
            if (step.Split('@') is [var cut, var from]) { what = cut; at = double.Parse(from, globalInvariant); } else { what = step; at = 0; }
            if (_tunnelClock < at) continue;
            _tunnelScript.Remove(step);
            var pts = what.Split('>').Select(p => p.Split(',').Select(v => float.Parse(v, globalInvariant)).ToArray()).ToArray();
            var a = new System.Numerics.Vector3(pts[0][0], pts[0][1], pts[0][2]);
            var b = new System.Numerics.Vector3(pts[1][0], pts[1][1], pts[1][2]);
            // Carves every half unit: "8,0,40>8,0,20" is 20 units long, so n is 40 and the loop
            // makes 41 carves.
            int n = Mathf.Max(1, Mathf.CeilToInt(System.Numerics.Vector3.Distance(a, b) / 0.5f));
            for (int i = 0; i <= n; i++)
            {
                var p = System.Numerics.Vector3.Lerp(a, b, (float)i / n);
                Session?.CarveScripted(new Vector3(p.X, p.Y, p.Z), 1.3f);
            }
        }
    }

    /// <summary>Reads "name:key=value,key=value;name2:…" into shot steps, each with its own settings.</summary>
    private static Queue<ShotStep> ParseShots(string spec)
    {
        var steps = new Queue<ShotStep>();
        // "hill:zoom=30,hour=18;cave" gives step "hill" with zoom and hour set, and step "cave"
        // with no settings. Pairs without '=' are dropped, and a key may appear only once per
        // step, because ToDictionary throws on a repeated key.
        foreach (string entry in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, rest) = entry.Split(':', 2) is [var head, var tail] ? (head.Trim(), tail) : (entry.Trim(), "");
            var settings = rest.Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(kv => kv.Split('=', 2))
                .Where(kv => kv.Length == 2)
                .ToDictionary(kv => kv[0].Trim(), kv => kv[1].Trim());
            steps.Enqueue(new ShotStep(name, settings));
        }
        return steps;
    }

    /// <summary>Works through the <c>--shots=</c> list: sets each step up, waits for it to settle, then saves it under its name.</summary>
    private void RunShotSteps(double delta)
    {
        // Shots wait for the local player and camera rig, and _shotsClock starts only once they
        // exist.
        if (_shotSteps == null || _localPlayer == null || CameraRig == null) return;
        _shotsClock += delta;
        // Nothing is set up until _shotsFrom seconds have passed, 8 by default, so the world can
        // load in first.
        if (_shotsClock < _shotsFrom) return;
        if (_shotNow == null)
        {
            // Once the queue is empty the steps are cleared, so later frames return early, and
            // --once quits.
            if (_shotSteps.Count == 0)
            {
                _shotSteps = null;
                if (_quitAfterShot) GetTree().Quit();
                return;
            }
            _shotNow = _shotSteps.Dequeue();
            // A step is set up on one frame and saved on the first frame after it settles: with 8
            // s before the first step and the default 1.5 s settle, the first frame is saved at
            // about 9.5 s.
            _shotDue = _shotsClock + SetUpShot(_shotNow.Set);
            return;
        }
        if (_shotsClock < _shotDue) return;
        string dir = Path.GetFullPath(Path.Combine(ProjectSettings.GlobalizePath("res://"), "..", "build", "shots"));
        Directory.CreateDirectory(dir);
        GetViewport().GetTexture().GetImage().SavePng(Path.Combine(dir, _shotNow.Name + ".png"));
        var here = _localPlayer.GlobalPosition;
        GD.Print(string.Create(CultureInfo.InvariantCulture, $"[shot] {_shotNow.Name}.png --at={here.X:0.0},{here.Z:0.0}"));
        // Clearing the current step lets the next frame set up the next one.
        _shotNow = null;
    }

    /// <returns>How many seconds the step needs to settle before the frame is taken.</returns>
    private double SetUpShot(Dictionary<string, string> settings)
    {
        var invariant = CultureInfo.InvariantCulture;
        // Number throws if a value isn't a number in the invariant culture.
        float Number(string key) => float.Parse(settings[key], invariant);
        // Later keys replace the settle time: weather sets 3, at sets 6, strike sets 0.3, and an
        // explicit wait overrides them all. For example, "zoom=20,at=100/50" waits 6 s.
        double settle = 1.5;
        if (settings.ContainsKey("zoom")) CameraRig.SetDistance(Number("zoom"));
        if (settings.ContainsKey("tilt")) CameraRig.SetPitch(Number("tilt"));
        if (settings.ContainsKey("yaw")) CameraRig.SetYaw(Number("yaw"));
        if (settings.ContainsKey("hour")) Clock.Set(Number("hour"));
        if (settings.TryGetValue("weather", out string weather) && Atmosphere?.Weather is { } system)
        {
            system.Override = weather;
            settle = 3;
        }
        // "at" separates x and z with '/', because commas already separate the settings.
        if (settings.TryGetValue("at", out string at) && at.Split('/') is [var x, var z])
        {
            Session.Teleport(new Vector2(float.Parse(x, invariant), float.Parse(z, invariant)));
            settle = 6;
        }
        if (settings.ContainsKey("strike") && GetNodeOrNull<LightningStorm>("LightningStorm") is { } storm)
        {
            // Giving the storm a test strike and a short settle catches the flash in the frame.
            storm.Test = (Number("strike"), 0);
            settle = 0.3;
        }
        if (settings.ContainsKey("wait")) settle = Number("wait");
        // The camera snaps after all changes, including a teleport, so the frame doesn't catch it
        // still easing.
        CameraRig.SnapToTarget();
        return settle;
    }

    /// <summary>
    /// One --shots= step: the file name (without .png) and its key=value settings, read by
    /// SetUpShot.
    /// </summary>
    private sealed record ShotStep(string Name, Dictionary<string, string> Set);
}
