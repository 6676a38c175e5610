/*
 * Holds the state of a Session node across partial class files. Tables keyed by long cover
 * classes, combat, combo progress, aims, players, saved inventories and skills, worn items and
 * more, next to properties for the local side. Static tables give a pair of floats per swing name,
 * the combo order, and the hoe mode labels with an int per mode.
 */
using System.Collections.Generic;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.Combat;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Net;

public partial class Session : Node
{
    private readonly Dictionary<long, ClassChoice> _classes = new();

    public ClassChoice LocalClasses { get; private set; } = Classes.Default;

    private readonly Dictionary<long, PlayerCombat> _combat = new();

    public float LocalHealthFraction { get; private set; } = 1f;

    public Dictionary<string, double> LocalCooldowns { get; } = new();

    private readonly Dictionary<long, (int, double)> _combo = new();

    private readonly Dictionary<long, (Vector3, double)> _liveAims = new();

    public Inventory LocalInventory { get; } = new();

    public SkillSet LocalSkills { get; } = new();

    public WorldChanges Changes { get; } = new();

    public string Status { get; private set; } = "";

    private readonly Dictionary<long, Player> _players = new();
    private readonly Dictionary<long, int> _looks = new();
    private readonly Dictionary<long, (Inventory Inventory, SkillSet Skills)> _states = new();
    private readonly Dictionary<(long, string), ulong> _lastAction = new();
    private readonly System.Random _random = new();
    private readonly Dictionary<long, string> _playerIds = new();
    /// <summary>
    /// Unlike its neighbours this field is not readonly, so the whole table can be replaced rather
    /// than only edited in place.
    /// </summary>
    private Dictionary<string, SavedPlayer> _saved = new();
    private readonly Crumbling _crumbling = new();
    private string _password = "";
    private readonly Dictionary<long, bool> _shownBlocking = new();
    private readonly Dictionary<long, bool> _shownAiming = new();
    /// <summary>
    /// NaN compares false against every number, so any comparison with it fails until a real value
    /// is stored.
    /// </summary>
    private double _strikesSeen = double.NaN;
    private readonly Dictionary<long, ulong> _dropMade = new();
    private readonly Dictionary<long, DepositState> _deposits = new();
    private readonly HashSet<long> _god = new();
    private readonly Dictionary<long, string> _hands = new();
    private readonly Dictionary<long, Dictionary<string, string>> _worn = new();

    public IReadOnlyDictionary<string, string> LocalWorn { get; private set; } = new Dictionary<string, string>();

    private static readonly Dictionary<string, (float, float)> Swings = new()
    {
        ["sword_a"] = (0.27f, 1.47f),
        ["sword_b"] = (0.27f, 1.63f),
        ["sword_c"] = (0.66f, 2.03f),
    };

    /// <summary>
    /// Every name here has an entry in Swings, so a lookup by combo step always finds its pair of
    /// floats.
    /// </summary>
    private static readonly string[] Combo = { "sword_a", "sword_b", "sword_c" };

    public static readonly string[] HoeModeNames = { "Jämna mark", "Höj mark", "Anlägg stig", "Anlägg stenplattor" };

    /// <summary>
    /// Holds four entries like HoeModeNames; keep both arrays the same length when adding a mode.
    /// </summary>
    public static readonly int[] HoeModeStone = { 0, 2, 0, 1 };

    /// <summary>
    /// Per-key combat record: each Until timer starts at zero, Health at 100 and every factor at 1.
    /// </summary>
    private sealed class PlayerCombat
    {
        public double GuardUntil;
        public double MightUntil;
        public double WardUntil;
        public double RegenUntil;
        public float RegenRate;
        public bool Dead;
        public double RespawnAt;
        public double LastHurt;
        public double Drowning;
        public float Health = 100f;
        public float GuardFactor = 1f;
        public float MightFactor = 1f;
        public float WardFactor = 1f;
        public readonly Dictionary<string, double> Cooldowns = new();
    }
}
