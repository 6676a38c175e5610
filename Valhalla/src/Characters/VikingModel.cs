using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.Core.Characters;
using Valhalla.Creatures;

namespace Valhalla.Characters;

/// <summary>
/// The rig of a viking: the player, a villager or the menu's figure. It loads the character model, dresses it
/// from an <see cref="Appearance"/>, hangs what is held and worn on its bones, and plays the locomotion, the
/// actions and the procedural poses (guard, bow aim, carry, head turn, cloth) on its skeleton.
/// </summary>
/// <remarks>
/// The model's conventions: nodes named after an appearance part or a body are shown only when chosen,
/// materials named after a colour role take that colour, bones carry the DEF- names the pose helpers use, and
/// the front faces +Z.
/// </remarks>
public partial class VikingModel : Node3D
{
    /// <summary>The character model every rig loads.</summary>
    public static string ScenePath { get; set; } = "res://assets/characters/viking.glb";

    /// <summary>The clips of weapon swings: these play on the whole body, every other action on the upper body
    /// only, so the legs keep walking under it.</summary>
    public static HashSet<string> WeaponClips { get; set; } = new();

    /// <summary>The carry clip of an item, or null when it has none.</summary>
    public static Func<string, string> CarryOf { get; set; } = _ => null;

    /// <summary>Gear every character wears on top of its own, for a shot.</summary>
    public static string[] EveryoneWears { get; set; } = [];

    /// <summary>An item every character holds instead of its own, for a shot; null leaves each its own.</summary>
    public static string EveryoneHolds { get; set; }

    /// <summary>Where a held item sits in the space of the hand bone that holds it.</summary>
    public static Transform3D HeldOffset { get; set; } = Transform3D.Identity;

    /// <summary>Whether the cloth is simulated.</summary>
    public static bool Cloth { get; set; } = true;

    /// <summary>A grip from the item's X and Y axes as seen from the hand bone (made orthonormal, X first) and
    /// the point where the item's origin sits.</summary>
    public static Transform3D Grip(Vector3 x, Vector3 y, Vector3 origin) =>
        new(new Basis(x, y, x.Cross(y)).Orthonormalized(), origin);

    /// <summary>A villager: it stands idle and is never driven.</summary>
    public bool Villager { get; set; }

    /// <summary>A foot planted by the walk: 0 the left, 1 the right.</summary>
    public event Action<int> FootDown;

    /// <summary>Standing on something; off the floor the rig shows the jump.</summary>
    public bool OnFloor { get; set; }

    /// <summary>Swimming: the rig swims or treads water.</summary>
    public bool Swimming { get; set; }

    /// <summary>Guarding or aiming: moving, the rig steps sideways and backwards instead of turning.</summary>
    public bool Guarding { get; set; }

    /// <summary>Height of the neck above the feet, measured on the rig.</summary>
    public float NeckHeight { get; private set; } = 1.5f;

    /// <summary>Height above the feet the water stands at while treading: the shoulders.</summary>
    public float TreadLine { get; private set; } = 0.92f * 1.5f;

    /// <summary>Height above the feet the water stands at while swimming: the waist, which the stroke lays
    /// the back along.</summary>
    public float SwimLine { get; private set; } = 0.69f * 1.5f;

    // Speeds (m/s) at which the walk, run and swim clips play at their own pace.
    const float WalkPace = 4f, RunPace = 7f, SwimPace = 2f, RunFrom = 5.5f;
    static readonly string[] Looped = ["idle", "walk", "run", "swim", "tread",
        "aim_walk_forward", "aim_walk_back", "aim_walk_left", "aim_walk_right"];

    Node3D _model;
    Skeleton3D _skeleton;
    AnimationPlayer _animations;
    ActionOverlay _overlay;
    CarryPose _carry;
    BlockPose _block;
    BowAimPose _bowAim;
    HeadLook _head;
    Animation _bowClip;
    int _handL = -1, _handR = -1;
    int[] _feet;
    float[] _footRest;
    readonly bool[] _lifted = new bool[2];
    float _lift, _plant;
    Transform3D _stowed;

    string _current = "";
    string _action;
    float _pace = 1f;
    float _speed;
    ulong _stoppedUntil;
    bool _aiming;
    bool _carrying;
    Vector3? _look;

    BoneAttachment3D _held;
    Vector3? _tip;
    bool _bowHeld;
    BoneAttachment3D _shield;
    bool _stow;
    readonly List<Node> _worn = new();

    /// <summary>Loads the model and dresses it: body, hair, beard, headwear, cloak, tunic and colours.</summary>
    public void Apply(Appearance look)
    {
        _model?.QueueFree();
        _model = GD.Load<PackedScene>(ScenePath).Instantiate<Node3D>();
        AddChild(_model);

        var parts = look.VisibleParts().ToHashSet();
        foreach (var node in _model.FindChildren("*", "Node3D", true, false).OfType<Node3D>())
        {
            string name = node.Name;
            if (Appearance.AllParts.Contains(name)) node.Visible = parts.Contains(name);
            else if (Appearance.Bodies.Contains(name)) node.Visible = name == look.Body;
        }
        // Each coloured material is copied once per figure, so figures never share a colour.
        var tinted = new Dictionary<Material, Material>();
        foreach (var mesh in _model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
                if ((mesh.GetSurfaceOverrideMaterial(i) ?? mesh.Mesh.SurfaceGetMaterial(i)) is BaseMaterial3D face
                    && look.Colors.TryGetValue(face.ResourceName, out var hex))
                {
                    if (!tinted.TryGetValue(face, out var copy))
                    {
                        var colour = (BaseMaterial3D)face.Duplicate();
                        colour.AlbedoColor = Color.FromHtml(hex);
                        tinted[face] = copy = colour;
                    }
                    mesh.SetSurfaceOverrideMaterial(i, copy);
                }

        _skeleton = _model.FindChildren("*", "Skeleton3D", true, false).OfType<Skeleton3D>().FirstOrDefault();
        _animations = _model.FindChildren("*", "AnimationPlayer", true, false).OfType<AnimationPlayer>().FirstOrDefault();
        if (_skeleton != null) Rig(_skeleton);
        if (_animations != null)
        {
            foreach (var name in Looped)
                if (_animations.HasAnimation(name)) _animations.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
            _bowClip = _animations.HasAnimation("bow_shoot") ? _animations.GetAnimation("bow_shoot") : null;
            Loop(First("idle"), 1f);
            // A crowd does not breathe as one.
            if (Villager && _animations.IsPlaying()) _animations.Seek(GD.Randf() * _animations.CurrentAnimationLength, true);
        }
        // What everyone holds and wears in a shot reaches figures nobody dresses.
        SetHeld(null);
        SetWorn([]);
    }

    /// <summary>Measures the rig and adds the pose helpers to its skeleton, in the order they pose: the action,
    /// the carry, the guard, the bow's aim, the head, and the cloth over all of them.</summary>
    void Rig(Skeleton3D skeleton)
    {
        var toRig = BowString.Relative(skeleton, this);
        float Height(string bone, float fallback) =>
            skeleton.FindBone(bone) is var b and >= 0 ? (toRig * skeleton.GetBoneGlobalRest(b).Origin).Y : fallback;
        NeckHeight = Height("DEF-neck", 1.5f);
        TreadLine = Height("DEF-upper_arm.L", 0.92f * NeckHeight);
        SwimLine = Height("DEF-spine.001", 0.69f * NeckHeight);
        // The rig's front and its size in the skeleton's own space.
        var forward = (toRig.Basis.Inverse() * Vector3.Back) with { Y = 0 };
        forward = forward.LengthSquared() > 1e-6f ? forward.Normalized() : Vector3.Back;
        int neck = skeleton.FindBone("DEF-neck");
        float size = neck >= 0 ? skeleton.GetBoneGlobalRest(neck).Origin.Y : 1.5f;

        _handL = skeleton.FindBone("DEF-hand.L");
        _handR = skeleton.FindBone("DEF-hand.R");
        int left = skeleton.FindBone("DEF-foot.L"), right = skeleton.FindBone("DEF-foot.R");
        if (left >= 0 && right >= 0)
        {
            _feet = [left, right];
            _footRest = [skeleton.GetBoneGlobalRest(left).Origin.Y, skeleton.GetBoneGlobalRest(right).Origin.Y];
            // A foot is up 4 % of the neck's height over its rest, and down again under 1.5 %.
            _lift = 0.04f * size;
            _plant = 0.015f * size;
        }
        // A stowed shield hangs on the back of the chest, its face turned out behind.
        int chest = skeleton.FindBone("DEF-spine.003");
        if (chest >= 0)
        {
            var at = skeleton.GetBoneGlobalRest(chest);
            _stowed = at.AffineInverse() * new Transform3D(Basis.LookingAt(forward, Vector3.Up), at.Origin - forward * 0.12f * size);
        }

        skeleton.AddChild(_overlay = new ActionOverlay { Name = "action_overlay" });
        skeleton.AddChild(_carry = new CarryPose { Name = "carry_pose" });
        _block = BlockPose.Add(skeleton);
        skeleton.AddChild(_bowAim = new BowAimPose { Name = "bow_aim_pose", Drawn = () => BowDrawTime() is double t && t < BowString.Loosed });
        _head = HeadLook.Add(skeleton, skeleton.FindBone("DEF-head") >= 0 ? "DEF-head" : "head",
            new HeadLook { Forward = forward, NeckShare = 0.3f }, "DEF-neck");
        if (Cloth) ClothSim.Hang(skeleton);
    }

    /// <summary>Puts an item in hand, or empties it for null. A bow (a model with a string) goes in the left hand
    /// and gets a drawn string; anything else goes in the right, in its carry pose if it has one.</summary>
    public void SetHeld(string item)
    {
        item = EveryoneHolds ?? item;
        _held?.QueueFree();
        _held = null;
        _tip = null;
        _bowHeld = _carrying = false;
        if (string.IsNullOrEmpty(item) || _skeleton == null || Load(item) is not { } model) return;
        _bowHeld = model.FindChild("string", true, false) is MeshInstance3D;
        _held = Attach(_bowHeld ? "DEF-hand.L" : "DEF-hand.R", model, HeldOffset);
        _tip = Tip(_held);
        if (_bowHeld) BowString.Attach(model, _skeleton, BowDrawTime, null);
        if (CarryOf?.Invoke(item) is { } clip && _animations?.HasAnimation(clip) == true)
        {
            _carry.Use(_skeleton, _animations.GetAnimation(clip));
            _carrying = true;
        }
    }

    /// <summary>Dresses the rig in its gear. A skinned model is bound to the rig's own bones; a rigid one is
    /// the off hand's, a shield on the left forearm.</summary>
    public void SetWorn(IEnumerable<string> items)
    {
        foreach (var node in _worn) node.QueueFree();
        _worn.Clear();
        _shield = null;
        if (_skeleton == null) return;
        foreach (var item in items.Concat(EveryoneWears).Distinct())
        {
            if (Load(item) is not { } model) continue;
            var skinned = model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>().Where(m => m.Skin != null).ToList();
            if (skinned.Count == 0)
            {
                _worn.Add(_shield = Attach("DEF-forearm.L", model, Transform3D.Identity));
                continue;
            }
            foreach (var mesh in skinned)
            {
                // The skin binds by bone name, so it follows this skeleton once it hangs under it.
                mesh.Owner = null;
                mesh.GetParent().RemoveChild(mesh);
                _skeleton.AddChild(mesh);
                mesh.Skeleton = "..";
                _worn.Add(mesh);
            }
            model.Free();
        }
        StowShield(_stow);
    }

    /// <summary>Hangs the shield on the back, or puts it back on the arm.</summary>
    public void StowShield(bool stow)
    {
        _stow = stow;
        if (_shield == null) return;
        _shield.BoneName = stow ? "DEF-spine.003" : "DEF-forearm.L";
        _shield.GetChild<Node3D>(0).Transform = stow ? _stowed : Transform3D.Identity;
    }

    /// <summary>Plays an action at a speed: a weapon swing on the whole body, anything else over the walk.
    /// "bow_aimed" is the shot from a held draw: the bow clip from the string on the fingers.</summary>
    public void PlayAction(string clip, float speed)
    {
        bool aimed = clip == "bow_aimed";
        if (aimed) clip = "bow_shoot";
        if (_animations?.HasAnimation(clip) != true) return;
        if (WeaponClips.Contains(clip) || _overlay == null)
        {
            _overlay?.Stop();
            PlayWhole(clip, speed);
            return;
        }
        _overlay.Play(_skeleton, _animations.GetAnimation(clip), speed, aimed ? BowString.OnFingers : 0);
    }

    /// <summary>Rolls, the clip stretched over the roll's seconds.</summary>
    public void PlayRoll(float seconds)
    {
        if (_animations?.HasAnimation("roll") != true || seconds <= 0) return;
        _overlay?.Stop();
        PlayWhole("roll", _animations.GetAnimation("roll").Length / seconds);
    }

    /// <summary>Chooses the locomotion from the body's velocity: idle, walk or run; the guarded steps; swimming
    /// or treading water; the jump off the floor. A whole-body action runs out first.</summary>
    public void SetMotion(Vector3 velocity)
    {
        _speed = new Vector2(velocity.X, velocity.Z).Length();
        if (_animations == null || Villager || WholeAction) return;
        _action = null;
        bool moving = _speed > 0.3f;
        var local = GlobalBasis.Inverse() * velocity;
        // Facing +Z, the rig's left is +X.
        string strafe = local.Z >= Mathf.Abs(local.X) ? "aim_walk_forward" : -local.Z >= Mathf.Abs(local.X) ? "aim_walk_back"
            : local.X > 0 ? "aim_walk_left" : "aim_walk_right";
        var (ground, pace) = !moving ? (First("idle"), 1f)
            : Guarding ? (First(strafe, "walk"), _speed / WalkPace)
            : _speed > RunFrom ? (First("run", "walk"), _speed / (_animations.HasAnimation("run") ? RunPace : WalkPace))
            : (First("walk"), _speed / WalkPace);
        var (clip, rate) = Swimming ? moving ? (First("swim", "walk"), _speed / SwimPace) : (First("tread", "swim", "idle"), 1f)
            : !OnFloor ? (First("jump", ground), 1f)
            : (ground, pace);
        Loop(clip, Mathf.Clamp(rate, 0.6f, 1.6f));
    }

    /// <summary>Turns the head toward a direction in the world, or straight ahead for null.</summary>
    public void LookToward(Vector3? direction)
    {
        _look = direction;
        if (_head != null) _head.Target = direction is Vector3 d ? GlobalPosition + Vector3.Up * NeckHeight * 1.1f + d * 5f : null;
    }

    /// <summary>Holds the bow drawn, or lets the draw go.</summary>
    public void AimBow(bool aiming)
    {
        _aiming = aiming;
        if (!aiming && _overlay != null && _overlay.Clip == _bowClip && _overlay.HoldAt != null) _overlay.Stop();
    }

    /// <summary>Raises the shield arm by this much, 0 to 1.</summary>
    public void SetGuard(float guard)
    {
        if (_block != null) _block.Target = guard;
    }

    /// <summary>Freezes the animation for a moment of real time: the thump of a landed blow.</summary>
    public void HitStop(float seconds)
    {
        _stoppedUntil = Math.Max(_stoppedUntil, Time.GetTicksMsec() + (ulong)(seconds * 1000));
        Pace();
    }

    /// <summary>Where an arrow leaves the bow: at the bow hand.</summary>
    public Vector3 BowPoint() => _skeleton != null && _handL >= 0
        ? _skeleton.GlobalTransform * (_skeleton.GetBoneGlobalPose(_handL) * new Vector3(0, 0.05f, 0))
        : GlobalPosition + GlobalBasis.Z * 0.4f + Vector3.Up * 1.45f;

    /// <summary>Where the blade stands: the far end of what is held, or the fist.</summary>
    public Vector3 BladePoint() =>
        _held != null && _tip is Vector3 tip ? _held.GlobalTransform * tip
        : _skeleton != null && _handR >= 0 ? _skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_handR).Origin
        : GlobalPosition + GlobalBasis.Z * 0.8f + Vector3.Up * 0.9f;

    public override void _Process(double delta)
    {
        Pace();
        if (_overlay == null) return;
        // Aiming, the bow is drawn to the fingers and held, and drawn again once a shot has run out.
        if (_aiming && _bowHeld && _bowClip != null && !(_overlay.Playing && _overlay.Clip == _bowClip))
        {
            _overlay.Play(_skeleton, _bowClip);
            _overlay.HoldAt = BowString.OnFingers;
        }
        var ahead = _look ?? (GlobalBasis.Z with { Y = 0 }).Normalized();
        _bowAim.Target = _bowAim.Drawn() ? GlobalPosition + Vector3.Up * NeckHeight + ahead * 20f : null;
        _carry.Carried = _carrying && !_overlay.Playing && !WholeAction;
        Steps();
    }

    /// <summary>Raises FootDown as each foot comes down after being lifted, while walking on the floor.</summary>
    void Steps()
    {
        if (Villager || _feet == null || Swimming || !OnFloor || _speed < 0.3f)
        {
            _lifted[0] = _lifted[1] = false;
            return;
        }
        for (int foot = 0; foot < 2; foot++)
        {
            float up = _skeleton.GetBoneGlobalPose(_feet[foot]).Origin.Y - _footRest[foot];
            if (up > _lift) _lifted[foot] = true;
            else if (_lifted[foot] && up < _plant)
            {
                _lifted[foot] = false;
                FootDown?.Invoke(foot);
            }
        }
    }

    /// <summary>How far into the bow clip the draw is, or null when the bow is not being drawn.</summary>
    double? BowDrawTime() => _overlay != null && _bowClip != null && _overlay.Clip == _bowClip && _overlay.Playing ? _overlay.Time : null;

    bool WholeAction => _action != null && _animations.IsPlaying() && _animations.CurrentAnimation == _action;

    /// <summary>The first of these clips the model has, or null.</summary>
    string First(params string[] names) => names.FirstOrDefault(n => n != null && _animations.HasAnimation(n));

    /// <summary>Keeps a looping clip playing at this pace, blending over from the one before.</summary>
    void Loop(string clip, float pace)
    {
        if (clip == null) return;
        _pace = pace;
        if (_current != clip)
        {
            _current = clip;
            _animations.Play(clip, 0.2);
        }
        Pace();
    }

    /// <summary>Plays a clip on the whole body from its start.</summary>
    void PlayWhole(string clip, float speed)
    {
        _current = _action = clip;
        _pace = speed;
        _animations.Play(clip, 0.1);
        _animations.Seek(0, true);
        Pace();
    }

    /// <summary>The pace the animation runs at, nothing during a hit stop.</summary>
    void Pace()
    {
        bool stopped = Time.GetTicksMsec() < _stoppedUntil;
        if (_animations != null) _animations.SpeedScale = stopped ? 0 : _pace;
        if (_overlay != null) _overlay.Paused = stopped;
    }

    /// <summary>An item's model, with its relief, and a light of its own on every glowing part; null when the
    /// item has no model.</summary>
    static Node3D Load(string item)
    {
        var path = $"res://assets/items/{item}.glb";
        if (!ResourceLoader.Exists(path)) return null;
        var model = GD.Load<PackedScene>(path).Instantiate<Node3D>();
        ItemRelief.Apply(model, item);
        foreach (var mesh in model.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
            if (Enumerable.Range(0, mesh.Mesh.GetSurfaceCount()).Any(i => mesh.Mesh.SurfaceGetMaterial(i)?.ResourceName == "glow"))
            {
                // The part keeps to the lamp's own layer, which the lamp leaves unlit.
                mesh.Layers = ItemGlow.OwnLayer;
                mesh.AddChild(new ItemGlow { Position = mesh.Mesh.GetAabb().GetCenter() });
            }
        return model;
    }

    /// <summary>Hangs a model on a bone at an offset.</summary>
    BoneAttachment3D Attach(string bone, Node3D model, Transform3D offset)
    {
        var holder = new Node3D { Transform = offset };
        holder.AddChild(model);
        var at = new BoneAttachment3D { BoneName = bone };
        at.AddChild(holder);
        _skeleton.AddChild(at);
        return at;
    }

    /// <summary>The far end of what hangs on a bone, in the bone's space: the middle of the end of its bounds'
    /// longest side that lies farther from the hand.</summary>
    static Vector3? Tip(Node3D at)
    {
        Aabb? bounds = null;
        foreach (var mesh in at.FindChildren("*", "MeshInstance3D", true, false).OfType<MeshInstance3D>())
        {
            var box = BowString.Relative(mesh, at) * mesh.Mesh.GetAabb();
            bounds = bounds is Aabb merged ? merged.Merge(box) : box;
        }
        if (bounds is not Aabb b) return null;
        int axis = (int)b.Size.MaxAxisIndex();
        Vector3 near = b.GetCenter(), far = near;
        near[axis] = b.Position[axis];
        far[axis] = b.End[axis];
        return far.LengthSquared() >= near.LengthSquared() ? far : near;
    }
}
