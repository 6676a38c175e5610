/*
 * Simulates hanging cloth on a Godot skeleton with Verlet points on bone chains named cloth_*,
 * then writes the result back as bone rotations. Hang scans the bone names and groups them into
 * chains. It builds capsule bodies from named deform bones, ties neighbouring mantle strips and
 * sleeve rings into sheets, and adds the modifier as a child of the skeleton. Each frame,
 * _ProcessModificationWithDelta turns the rig's own motion and the world wind into a local air
 * vector and calls Carry on every chain. It then runs one to five substeps of Step, Tie and Layer,
 * and ends with Turn. _felt, _time, _lastOrigin and _bodiesBefore carry state from frame to frame,
 * and Carry must run before Step because Step reads the carried targets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Valhalla.World;

namespace Valhalla.Characters;

/// <summary>
/// Verlet cloth on the skeleton's cloth_* bone chains: each chain's points
/// follow the bones' rest shape, collide with capsules on the body's bones,
/// are tied to their neighbouring strips and are turned back into bone
/// rotations.
/// </summary>
public partial class ClothSim : SkeletonModifier3D
{
    /// <summary>
    /// Padding added to every capsule radius when points collide with bodies.
    /// </summary>
    private const float JointRadius = 0.03f;
    /// <summary>
    /// Cap, in m/s, on the rig speed that the cloth feels as headwind.
    /// </summary>
    private const float MovementFelt = 5f;
    /// <summary>
    /// Serves three roles: the time constant in seconds for smoothing _felt, the scale on vertical
    /// speed before it is felt, and the drag of chains that are not a mantle, ear or sleeve.
    /// </summary>
    private const float FeltSmoothing = 0.3f;
    /// <summary>
    /// Cap, in m/s, on a spring chain's per-substep displacement.
    /// </summary>
    private const float ParticleSpeed = 3f;
    /// <summary>
    /// Share of each spring snap that is also added to Previous, so only the other 20% of the snap
    /// becomes velocity.
    /// </summary>
    private const float SpringAttenuation = 0.8f;
    /// <summary>
    /// Cap on the air length that scales the flutter and the wave.
    /// </summary>
    private const float FlutterMost = 4f;
    /// <summary>The mantle's travelling wave: its push (m/s²), its speed (rad/s) and its length in points. --clothwave=reaction,speed,wavelength</summary>
    private static readonly (float Reaction, float Speed, float Wavelength) Wave = Args("--clothwave=", 12f, 9f, 3f) is [var reaction, var speed, var wavelength] ? (reaction, speed, wavelength) : default;
    /// <summary>
    /// How far an over-limit bend is pulled back toward the limit. For example, with a limit of
    /// 0.55 and a bend of 1.1 rad, the slerp fraction is Lerp(1, 0.5, 0.5) = 0.75, which leaves
    /// about 0.83 rad.
    /// </summary>
    private const float BendSoft = 0.5f;
    /// <summary>
    /// Serves as the gravity of chains of no named kind and as the base breeze before WindStrength
    /// is added.
    /// </summary>
    private const float TopBend = 1.5f;
    /// <summary>
    /// Smoothed rig velocity in the skeleton's own frame, subtracted from the air so that running
    /// reads as headwind.
    /// </summary>
    private Vector3 _felt;
    /// <summary>The share of the body's motion a mantle point takes along without gaining speed; 0 leaves it to the spring. --clothfollow=</summary>
    private static readonly float Follow = Args("--clothfollow=", 0.6f)[0];
    /// <summary>Radians a mantle link may bend against the one above before the bend is softened. --clothbend=</summary>
    private static readonly float MaxBend = Args("--clothbend=", 0.55f)[0];
    /// <summary>Scales the wind the cloth feels. --clothwind=</summary>
    private static readonly float WindFelt = Args("--clothwind=", 1f)[0];
    /// <summary>
    /// Target substep length of 1/90 s. A 0.05 s frame gives ceil(4.5) = 5 substeps.
    /// </summary>
    private const float StepSeconds = 0.011111111f;
    /// <summary>
    /// Null until the first frame, so the first velocity is zero.
    /// </summary>
    private Vector3? _lastOrigin;
    /// <summary>
    /// Sum of the clamped frame times, which drives the pressure, flutter and wave phases.
    /// </summary>
    private float _time;
    /// <summary>Mantle: pull at the root and at the hem, drag, and how fast the air reaches it. --mantle=root,hem,drag,air</summary>
    private static readonly (float, float, float, float) MantlePull = Args("--mantle=", 40f, 14f, 0.12f, 3f) is [var mRoot, var mHem, var mDrag, var mAir] ? (mRoot, mHem, mDrag, mAir) : default;
    /// <summary>Ear flaps: pull at the root and at the tip, and drag. --ear=root,tip,drag</summary>
    private static readonly (float, float, float) EarPull = Args("--ear=", 12f, 5f, 0.2f) is [var eRoot, var eTip, var eDrag] ? (eRoot, eTip, eDrag) : default;
    /// <summary>Sleeves: pull at the shoulder and at the cuff, drag, and gravity. --sleeve=shoulder,cuff,drag,gravity</summary>
    private static readonly (float, float, float, float) SleevePull = Args("--sleeve=", 14f, 7f, 0.2f, 4f) is [var sRoot, var sCuff, var sDrag, var sGravity] ? (sRoot, sCuff, sDrag, sGravity) : default;
    /// <summary>
    /// Least distance a mantle point keeps behind the body along _forward.
    /// </summary>
    private const float BehindSpine = 0.07f;
    /// <summary>
    /// Layer settings: how far beneath a point another chain's point is still pushed, how wide and
    /// how far out the push reaches, and the share this chain takes. OverGives also sets the
    /// pressure swing and the wave's offset between strips.
    /// </summary>
    private const float OverGap = 0.04f;
    private const float OverWidth = 0.16f;
    private const float OverReach = 0.32f;
    private const float OverGives = 0.35f;

    /// <summary>
    /// Rest of the first user command-line argument that starts with the prefix, or null when there
    /// is none.
    /// </summary>
    private static string? Arg(string prefix) => OS.GetCmdlineUserArgs().FirstOrDefault(a => a.StartsWith(prefix))?[prefix.Length..];

    /// <summary>The comma-separated numbers given after <paramref name="prefix"/> on the command line; each one missing or unreadable keeps its default.</summary>
    private static float[] Args(string prefix, params float[] defaults)
    {
        // With no argument, the empty array keeps every default.
        var given = Arg(prefix)?.Split(',') ?? [];
        // The result always has as many entries as defaults. For example, "--mantle=30,,0.2" with
        // defaults 40,14,0.12,3 gives 30,14,0.2,3. Parsing uses the invariant culture, so the
        // decimal mark is always a point.
        return defaults.Select((fallback, i) => i < given.Length
            && float.TryParse(given[i], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback).ToArray();
    }

    /// <summary>0..1: the wind strength added to the breeze the cloth
    /// feels.</summary>
    public static float WindStrength { get; set; }

    /// <summary>
    /// Replaces any cloth modifier on the skeleton with one simulating its
    /// cloth_* bone chains. A rig without such bones gets no modifier at all.
    /// </summary>
    public static void Hang(Skeleton3D skeleton)
    {
        // Only a body whose both ends exist on this rig.
        static bool Whole(Body body) => body.From >= 0 && body.To >= 0;

        // Old cloth modifiers are taken out of the tree at once and freed later, so the new one
        // never runs beside them.
        foreach (var old in skeleton.GetChildren(false).OfType<ClothSim>().ToList())
        {
            skeleton.RemoveChild(old);
            old.QueueFree();
        }

        // Chain name to (numeric suffix, bone index) pairs, kept sorted by name. For example,
        // "cloth_cloak_0_4" goes under "cloth_cloak_0" with index 4.
        var rows = new SortedDictionary<string, List<(int Index, int Bone)>>();
        for (var bone = 0; bone < skeleton.GetBoneCount(); bone++)
        {
            var name = skeleton.GetBoneName(bone);
            if (!name.StartsWith("cloth_")) continue;
            // Every cloth_ bone name must end in "_" and an integer, or int.Parse throws.
            var cut = name.LastIndexOf('_');
            if (!rows.TryGetValue(name[..cut], out var points)) rows[name[..cut]] = points = [];
            points.Add((int.Parse(name[(cut + 1)..]), bone));
        }
        // A rig without cloth bones ends up with no modifier, since the old ones are already
        // removed.
        if (rows.Count == 0) return;

        // Capsule between the origins of two named bones. A missing bone gives -1, which Whole
        // later filters out.
        static Body Pair(Skeleton3D skeleton, string from, string to, float radius)
            => new(skeleton.FindBone(from), skeleton.FindBone(to), radius);

        // Capsule from a bone to its first child, or -1 when the bone is missing or has no
        // children.
        static Body Bone(Skeleton3D skeleton, string bone, float radius)
        {
            var a = skeleton.FindBone(bone);
            var b = a < 0 ? -1 : skeleton.GetBoneChildren(a).FirstOrDefault(-1);
            return new Body(a, b, radius);
        }

        // Body order matters: the leg capsules come first in every list that has them, because
        // LegBodies counts how many leading bodies are treated as legs.
        var legs = new[] { Bone(skeleton, "DEF-thigh.L", 0.075f), Bone(skeleton, "DEF-thigh.R", 0.075f), Bone(skeleton, "DEF-shin.L", .07f), Bone(skeleton, "DEF-shin.R", .07f), Bone(skeleton, "DEF-foot.L", .06f), Bone(skeleton, "DEF-foot.R", .06f) };
        var spine = new[] { Bone(skeleton, "DEF-spine.001", 0.1f), Bone(skeleton, "DEF-spine.002", 0.1f), Bone(skeleton, "DEF-spine.003", 0.1f) };
        var carapace = new[] { Pair(skeleton, "DEF-thigh.L", "DEF-shin.L", 0.095f), Pair(skeleton, "DEF-thigh.R", "DEF-shin.R", 0.095f), Pair(skeleton, "DEF-shin.L", "DEF-foot.L", .08f), Pair(skeleton, "DEF-shin.R", "DEF-foot.R", .08f), Pair(skeleton, "DEF-foot.L", "DEF-toe.L", .06f), Pair(skeleton, "DEF-foot.R", "DEF-toe.R", .06f) };
        var thorax = new[] { Pair(skeleton, "DEF-hips", "DEF-spine.001", 0.15f), Pair(skeleton, "DEF-spine.001", "DEF-spine.002", 0.15f), Pair(skeleton, "DEF-spine.002", "DEF-spine.003", 0.16f), Pair(skeleton, "DEF-spine.003", "DEF-neck", 0.17f), Pair(skeleton, "DEF-upper_arm.L", "DEF-forearm.L", .07f), Pair(skeleton, "DEF-upper_arm.R", "DEF-forearm.R", .07f), Pair(skeleton, "DEF-forearm.L", "DEF-hand.L", .06f), Pair(skeleton, "DEF-forearm.R", "DEF-hand.R", .06f) };

        var modifier = new ClothSim { Name = "cloth" };
        var leftFoot = skeleton.FindBone("DEF-foot.L");
        var leftToe = skeleton.FindBone("DEF-toe.L");
        // Forward comes from the left foot toward the left toe in rest pose. If those bones exist
        // but lie level in the same spot, _forward keeps its field initialiser.
        if (leftFoot >= 0 && leftToe >= 0)
        {
            // The rig's forward, kept horizontal.
            var axis = (GlobalRest(skeleton, leftToe).Origin - GlobalRest(skeleton, leftFoot).Origin) with { Y = 0 };
            if (axis.LengthSquared() > 1e-6f) modifier._forward = axis.Normalized();
        }
        else modifier._forward = Vector3.Forward;
        foreach (var (name, points) in rows)
        {
            // Tuples sort by suffix first, so the lowest suffix becomes Bones[0], the root that
            // Step pins.
            points.Sort();
            var bones = points.Select(p => p.Bone).ToArray();
            // Rest positions in skeleton space, used for link lengths, sheet gaps and the Hangs
            // blend.
            var rest = bones.Select(b => GlobalRest(skeleton, b).Origin).ToArray();
            var cloak = name.StartsWith("cloth_cloak");
            var mantle = name.StartsWith("cloth_mantle");
            var ear = name.StartsWith("cloth_ear");
            var sleeve = name.StartsWith("cloth_sleeve");
            // Character 13 is the first one after "cloth_sleeve_". "cloth_sleeve_R_2" gives "R",
            // and a shorter name falls back to "L".
            var side = sleeve && name.Length > 13 ? name.Substring(13, 1) : "L";
            // A sleeve's own arm, the torso and the legs.
            Body[] sleeveBodies = sleeve ? [Pair(skeleton, $"DEF-upper_arm.{side}", $"DEF-forearm.{side}", 0.06f), Pair(skeleton, $"DEF-forearm.{side}", $"DEF-hand.{side}", 0.055f), Pair(skeleton, $"DEF-hand.{side}", $"DEF-f_middle.03.{side}", 0.05f), Pair(skeleton, "DEF-hips", "DEF-spine.001", 0.14f), Pair(skeleton, "DEF-spine.001", "DEF-spine.002", .14f), Pair(skeleton, "DEF-spine.002", "DEF-spine.003", 0.15f), .. legs]
                : [];
            // Sleeves collide with their own arm, the torso and the legs. Mantles use the carapace
            // and thorax, cloaks the legs and spine, ears nothing, and any other chain the legs.
            Body[] bodies = sleeve ? sleeveBodies :
                mantle ? [.. carapace, .. thorax] :
                cloak ? [.. legs, .. spine] :
                ear ? [] : legs;
            // Pull rises from root to tip. For a 5-point mantle at k = 2, 0.5^0.6 ≈ 0.66, so the
            // pull is 40 − 26·0.66 ≈ 22.8. Across is the integer after the chain name's last
            // underscore, so "cloth_mantle_3" gives 3. Cloaks and other plain chains get no air.
            // Side is +1 for names containing "front" and −1 otherwise. Middle is the hips bone,
            // or the root's parent when there are no hips.
            var pointCount = points.Count;
            var chain = new Chain
            {
                Name = name,
                Bones = bones,
                Rest = rest,
                Lengths = Enumerable.Range(0, pointCount - 1).Select(k => rest[k + 1].DistanceTo(rest[k])).ToArray(),
                Pull = Enumerable.Range(0, pointCount).Select(k =>
                    mantle ? Mathf.Lerp(MantlePull.Item1, MantlePull.Item2, Mathf.Pow(k / (pointCount - 1f), .6f)) : ear ? Mathf.Lerp(EarPull.Item1, EarPull.Item2, k / (pointCount - 1f)) : sleeve ? Mathf.Lerp(SleevePull.Item1, SleevePull.Item2, k / (pointCount - 1f)) : cloak ? 4f : 7f).ToArray(),
                Drag = mantle ? MantlePull.Item3 : ear ? EarPull.Item3 : sleeve ? SleevePull.Item3 : FeltSmoothing,
                Gravity = mantle ? 8f : cloak ? 2f : ear ? 1f : sleeve ? SleevePull.Item4 : TopBend,
                Air = mantle ? MantlePull.Item4 : ear ? 1f : sleeve ? 0.5f : 0,
                Spring = mantle,
                Bodies = bodies.Where(Whole).ToArray(),
                Middle = skeleton.FindBone("DEF-hips") is var root and >= 0 ? root : skeleton.GetBoneParent(bones[0]),
                Side = name.Contains("front") ? 1f : -1f,
                LegBodies = sleeve || ear ? 0 : (mantle ? carapace : legs).Count(Whole),
                Hangs = cloak || mantle,
                Radial = mantle || sleeve,
                Chest = mantle ? skeleton.FindBone("DEF-spine.003") : -1,
                Across = int.TryParse(name[(name.LastIndexOf('_') + 1)..], out var lane) ? lane : 0,
            };
            // Chains keep the sorted order of the names. _chains[0].Middle later sets the centre
            // for all chains.
            modifier._chains.Add(chain);
        }

        // Neighbouring mantle strips are tied at their rest gaps.
        var sheet = modifier._chains.Where(c => c.Name.StartsWith("cloth_mantle")).OrderBy(c => c.Across).ThenBy(c => c.Name).ToArray();
        // Gaps[i][k] is the rest distance between point k of strip i and point k of strip i + 1,
        // up to the shorter strip's length.
        if (sheet.Length > 1)
            modifier._sheets.Add(new Sheet
            {
                Chains = sheet,
                Gaps = Enumerable.Range(0, sheet.Length - 1)
                    .Select(i => Enumerable.Range(0, Math.Min(sheet[i].Bones.Length, sheet[i + 1].Bones.Length))
                        .Select(k => sheet[i].Rest[k].DistanceTo(sheet[i + 1].Rest[k])).ToArray()).ToArray(),
            });
        // Name[..^2] drops a one-digit lane and its underscore, so
        // "cloth_sleeve_L_0".."cloth_sleeve_L_3" form one ring, "cloth_sleeve_L".
        foreach (var group in modifier._chains.Where(c => c.Name.StartsWith("cloth_sleeve"))
                    .GroupBy(c => c.Name[..^2]))
        {
            var round = group.OrderBy(c => c.Name).ToArray();
            // Fewer than three strips cannot form a ring, so they are not tied.
            if (round.Length < 3) continue;
            // A ring closes on itself: its last strip is tied back to the
            // first.
            round = [.. round, round[0]];
            // A Least of 0.3 lets ring strips close to 30% of their rest gap, where a mantle sheet
            // keeps 66%.
            modifier._sheets.Add(new Sheet
            {
                Least = .3f, Chains = round,
                Gaps = Enumerable.Range(0, round.Length - 1)
                    .Select(i => Enumerable.Range(0, Math.Min(round[i].Bones.Length, round[i + 1].Bones.Length))
                        .Select(k => round[i].Rest[k].DistanceTo(round[i + 1].Rest[k])).ToArray()).ToArray(),
            });
        }
        var sleeves = modifier._chains.Where(c => c.Name.StartsWith("cloth_sleeve")).ToArray();
        // Every mantle chain is layered over all sleeves: Layer pushes mantle points outward and
        // sleeve points inward.
        if (sleeves.Length > 0)
            foreach (var chain in modifier._chains.Where(c => c.Name.StartsWith("cloth_mantle")))
                chain.Over = sleeves;

        // Body is a record struct, so Distinct merges equal capsules and each one is sampled once
        // per frame.
        modifier._allBodies = modifier._chains.SelectMany(c => c.Bodies).Distinct().ToArray();
        skeleton.AddChild(modifier);
    }

    private readonly List<Chain> _chains = [];
    private readonly List<Sheet> _sheets = [];
    private Vector3 _forward = Vector3.Back;
    /// <summary>
    /// Capsule endpoints from the previous frame, which substeps interpolate from.
    /// </summary>
    private (Vector3, Vector3)[] _bodiesBefore = [];
    /// <summary>
    /// Every distinct capsule. Constrain finds a chain's capsules in this array by index.
    /// </summary>
    private Body[] _allBodies = [];

    /// <summary>
    /// State of one strip. Points and Previous are the Verlet pair, Carried and CarriedBefore are
    /// where the bones would put the points this frame and last frame, and the remaining fields fix
    /// how the strip is pulled, blown and collided.
    /// </summary>
    private sealed class Chain
    {
        public required string Name;
        public required int[] Bones;
        /// <summary>
        /// Chest pose times the inverse of its rest pose, mapping rest-space positions to where the
        /// chest has moved them.
        /// </summary>
        public Transform3D ChestMotion = Transform3D.Identity;
        public Transform3D HipsMotion = Transform3D.Identity;
        public Vector3[] Points = [];
        public Vector3[] Previous = [];
        public Vector3[] Carried = [];
        public Vector3[] CarriedBefore = [];
        public required float[] Lengths;
        public required float[] Pull;
        public required float Drag;
        public required float Gravity;
        public int Across;
        public required float Air;
        public required bool Spring;
        public required Body[] Bodies;
        /// <summary>
        /// Bone whose posed origin is the centre used for outward pushes, and whose motion since
        /// rest drives Hangs.
        /// </summary>
        public required int Middle;
        public required float Side;
        /// <summary>
        /// Number of leading entries in Bodies treated as legs in Constrain.
        /// </summary>
        public required int LegBodies;
        /// <summary>Points lower down the chain follow the hips' motion of
        /// their baked rest rather than their bones.</summary>
        public required bool Hangs;
        /// <summary>Pushed straight away from a body it touches.</summary>
        public required bool Radial;
        /// <summary>
        /// Chains this one lies over in Layer.
        /// </summary>
        public Chain[] Over = [];
        public required int Chest;
        public required Vector3[] Rest;
    }

    /// <summary>
    /// Capsule between the origins of two bones, with the given radius.
    /// </summary>
    private readonly record struct Body(int From, int To, float Radius);

    private sealed class Sheet
    {
        public required Chain[] Chains;
        /// <summary>
        /// Least share of the rest gap that Tie lets two strips close to.
        /// </summary>
        public float Least = .66f;
        public required float[][] Gaps;
    }

    /// <summary>
    /// Skeleton-space rest transform, built by multiplying each ancestor's rest onto the left, from
    /// the bone up to the root.
    /// </summary>
    private static Transform3D GlobalRest(Skeleton3D skeleton, int bone)
    {
        var t = Transform3D.Identity;
        for (int b = bone; b >= 0; b = skeleton.GetBoneParent(b)) t = skeleton.GetBoneRest(b) * t;
        return t;
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton == null) return;

        // Frame time is capped at 0.05 s, so a hitch does not throw the points far.
        var h = Mathf.Min((float)delta, .05f);
        if (h <= 0) return;
        _time += h;

        var model = skeleton.GlobalTransform;
        // Velocity in world units per second from the skeleton's origin, or zero on the first
        // frame.
        var velocity = _lastOrigin is { } last ? (model.Origin - last) / h : Vector3.Zero;
        _lastOrigin = model.Origin;
        // A jump in position, such as a respawn, is not felt as speed.
        if (velocity.LengthSquared() > 100) velocity = Vector3.Zero;
        // Vertical speed counts at 0.3 before the 5 m/s cap, so a fall at 8 m/s feels like 2.4.
        var felt = (velocity with { Y = velocity.Y * FeltSmoothing }).LimitLength(MovementFelt);
        var target = model.Basis.Inverse() * felt;
        // Frame-rate independent smoothing: at 1/60 s, _felt moves about 5.4% toward the target.
        _felt = _felt.Lerp(target, 1 - Mathf.Exp(-h / FeltSmoothing));
        // The product of two sines lies in [-1, 1], so the pressure gusts between 0.3 and 1.0.
        var pressure = .65f + OverGives * Mathf.Sin(_time * .9f) * Mathf.Sin(_time * 2.3f + 1.7f);
        var blow = Wind.Direction * (TopBend + 6 * WindStrength) * pressure * WindFelt;
        // Wind and headwind both end up in the skeleton's frame, the space the points live in.
        var air = model.Basis.Inverse() * blow - _felt;
        var along = air.Dot(_forward);
        // Air blowing forward loses that component, so it only pushes the cloth back or sideways.
        if (along > 0) air -= _forward * along;

        var allBodies = _allBodies.Select(body => (skeleton.GetBoneGlobalPose(body.From).Origin, skeleton.GetBoneGlobalPose(body.To).Origin)).ToArray();
        // On the first frame, or when the body count changes, there is nothing to interpolate
        // from.
        if (_bodiesBefore.Length != allBodies.Length) _bodiesBefore = allBodies;
        foreach (var chain in _chains) Carry(skeleton, chain);
        // For example, a 1/60 s frame gives ceil(1.5) = 2 substeps of 1/120 s each.
        var steps = Mathf.Clamp(Mathf.CeilToInt(h / StepSeconds), 1, 5);
        var step = h / steps;
        var drawn = new (Vector3, Vector3)[allBodies.Length];
        // One shared centre for all chains, taken from the first chain's Middle.
        var middle = _chains.Count > 0 ? skeleton.GetBoneGlobalPose(_chains[0].Middle).Origin : Vector3.Zero;
        for (var substep = 1; substep <= steps; substep++)
        {
            var f = substep / (float)steps;
            // Capsules move linearly from last frame's pose to this one. f = 1 on the last
            // substep, where they reach the current pose.
            for (var i = 0; i < drawn.Length; i++)
                drawn[i] = (_bodiesBefore[i].Item1.Lerp(allBodies[i].Item1, f), _bodiesBefore[i].Item2.Lerp(allBodies[i].Item2, f));
            // Order per substep: integrate and constrain each chain, tie the sheets, then separate
            // the layers.
            foreach (var chain in _chains) Step(chain, step, f, (substep - 1) / (float)steps, air, drawn, middle);
            foreach (var sheet in _sheets) Tie(sheet);
            foreach (var chain in _chains) if (chain.Over.Length > 0) Layer(chain, middle);
        }

        _bodiesBefore = allBodies;
        // Bones are turned only after all substeps, from the final points.
        foreach (var chain in _chains) Turn(skeleton, chain);
    }

    /// <summary>Where the bones would carry each point this frame, keeping
    /// the previous frame's for interpolation.</summary>
    private static void Carry(Skeleton3D skeleton, Chain chain)
    {
        var k = chain.Bones.Length;
        var carried = new Vector3[k];
        var parent = skeleton.GetBoneParent(chain.Bones[0]);
        var up = parent >= 0 ? skeleton.GetBoneGlobalPose(parent) : Transform3D.Identity;
        // Motion of Middle since rest, which carries the rest positions of hanging points along
        // with the hips.
        var root = skeleton.GetBoneGlobalPose(chain.Middle) * skeleton.GetBoneGlobalRest(chain.Middle).AffineInverse();
        chain.HipsMotion = root;
        if (chain.Chest >= 0) chain.ChestMotion = skeleton.GetBoneGlobalPose(chain.Chest)
            * skeleton.GetBoneGlobalRest(chain.Chest).AffineInverse();
        for (var i = 0; i < k; i++)
        {
            // Each point is where the bone would sit if the chain kept its rest shape below the
            // parent's current pose.
            up = up * skeleton.GetBoneRest(chain.Bones[i]);
            carried[i] = up.Origin;
            // Hanging pieces blend from their bones at the top to the hips'
            // motion of their rest at the bottom.
            if (chain.Hangs) carried[i] = carried[i].Lerp(root * chain.Rest[i], (float)i / (k - 1));
        }

        // On the first frame or a size change, the points start on their targets with no velocity.
        if (chain.Points.Length != k)
        {
            chain.Points = [.. carried];
            chain.Previous = [.. carried];
            chain.CarriedBefore = [.. carried];
        }
        else chain.CarriedBefore = chain.Carried;
        chain.Carried = carried;
    }

    private void Step(Chain chain, float h, float f, float fBefore, Vector3 air, (Vector3 From, Vector3 To)[] allBodies, Vector3 middle)
    {
        var k = chain.Bones.Length;
        var particle = chain.Points;
        // Pinned to where the root stands in this substep.
        var pinned = chain.CarriedBefore[0].Lerp(chain.Carried[0], f);
        // The root is not simulated. It is put where the carried root stands at the end of this
        // substep.
        particle[0] = pinned;
        // Drag is given per 1/60 s. With drag 0.12 at h = 1/90, about 0.918 of the velocity is
        // kept.
        var brake = Mathf.Pow(1 - chain.Drag, h * 60);
        var deliver = 1 - Mathf.Exp(-chain.Air * h);
        for (var i = 1; i < k; i++)
        {
            var goal = chain.CarriedBefore[i].Lerp(chain.Carried[i], f);
            if (chain.Spring && Follow > 0)
            {
                // Moving both Points and Previous by the same share of the target's move over this
                // substep carries the point without adding Verlet velocity.
                var motion = (goal - chain.CarriedBefore[i].Lerp(chain.Carried[i], fBefore)) * Follow;
                particle[i] += motion;
                chain.Previous[i] += motion;
            }
            // Velocity is a displacement per substep, not per second.
            var velocity = (particle[i] - chain.Previous[i]) * brake;
            chain.Previous[i] = particle[i];
            if (chain.Air > 0)
            {
                // The breeze plus a flutter that grows toward the far end.
                var travel = Mathf.Sin(_time * 7.1f + i * 1.3f + chain.Name.Length);
                var sway = new Vector3(travel, Mathf.Sin(_time * 5.3f + i * .7f), Mathf.Sin(_time * 6.2f + i * 1.9f)) * .15f * Mathf.Min(air.Length(), FlutterMost) * (i / (float)(k - 1));
                // Blends the displacement toward the air's displacement for this substep at a rate
                // set by Air.
                velocity += ((air + sway) * h - velocity) * deliver;
            }
            if (chain.Spring && Wave.Reaction > 0 && air.LengthSquared() > 1e-6f)
            {
                // A wave travelling along and across the strips, sideways to
                // each link.
                var link = particle[i] - particle[i - 1];
                // Perpendicular both to the link and to the body's side axis, so the wave ripples
                // in and out of the cloth.
                var sideways = link.Cross(_forward.Cross(Vector3.Up));
                if (sideways.LengthSquared() > 1e-8f)
                {
                    var reach = i / (float)(k - 1);
                    // Each strip lags its lower-Across neighbour by 0.35 of a point, and
                    // Wavelength points make a full cycle down a strip.
                    var phase = _time * Wave.Speed - (i + chain.Across * OverGives) * Mathf.Tau / Wave.Wavelength;
                    // The push scales with h² because velocity is a displacement, and it fades to
                    // nothing at the root and in still air.
                    velocity += sideways.Normalized() * (Mathf.Sin(phase) * Wave.Reaction * reach * Mathf.Min(air.Length(), FlutterMost) / FlutterMost * h * h);
                }
            }
            if (chain.Spring) velocity = velocity.LimitLength(ParticleSpeed * h);
            // Gravity is added as a displacement, g·h².
            var next = particle[i] + velocity + Vector3.Down * chain.Gravity * h * h;
            if (chain.Spring)
            {
                // Pull² acts like a spring stiffness. Only 20% of the snap stays as velocity,
                // since Previous takes the other 80%.
                var snap = (goal - particle[i]) * (chain.Pull[i] * chain.Pull[i] * h * h);
                particle[i] = next + snap;
                chain.Previous[i] += snap * SpringAttenuation;
            }
            else particle[i] = next + (goal - next) * (1 - Mathf.Exp(-chain.Pull[i] * h));
        }

        Constrain(chain, allBodies, middle);
        // Only mantles have a chest bone, so only they are kept behind the body.
        if (chain.Chest >= 0) KeepBehind(chain);
    }

    /// <summary>Keeps each point behind the body: the upper half measured
    /// against the chest's motion, the lower half against the hips'.</summary>
    private void KeepBehind(Chain chain)
    {
        var particle = chain.Points;
        for (var i = 1; i < particle.Length; i++)
        {
            // Integer halving: for 6 points, points 1 and 2 follow the chest and points 3 to 5 the
            // hips.
            var motion = i < particle.Length / 2 ? chain.ChestMotion : chain.HipsMotion;
            // Tested in rest space, where _forward is the rig's forward.
            var local = motion.AffineInverse() * particle[i];
            var ahead = local.Dot(_forward);
            // A point less than BehindSpine behind is set exactly BehindSpine behind, then moved
            // back out of rest space.
            if (ahead > -BehindSpine) particle[i] = motion * (local - _forward * (ahead + BehindSpine));
        }
    }

    /// <summary>Two passes of link lengths, bend limits and collisions with
    /// the chain's bodies.</summary>
    private void Constrain(Chain chain, (Vector3 From, Vector3 To)[] allBodies, Vector3 middle)
    {
        var k = chain.Bones.Length;
        var particle = chain.Points;
        var across = _forward.Cross(Vector3.Up);
        // Each body's interpolated capsule for this substep, looked up by its place in _allBodies.
        var bodies = chain.Bodies.Select(b => (allBodies[Array.IndexOf(_allBodies, b)], b.Radius)).ToArray();
        // A second pass lets later collision pushes and link resets settle against each other.
        for (var pass = 0; pass < 2; pass++)
        {
            for (var i = 1; i < k; i++)
            {
                var segment = particle[i] - particle[i - 1];
                // Two points in the same place fall back to hanging straight down.
                var axis = segment.LengthSquared() > 1e-8f ? segment.Normalized() : Vector3.Down;
                if (chain.Spring)
                {
                    // The first link has no link above it, so it is compared with the carried
                    // direction from the root to point 1.
                    var previous = i >= 2 ? particle[i - 1] - particle[i - 2]
                        : chain.Carried[1] - chain.Carried[0];
                    if (previous.LengthSquared() > 1e-8f)
                    {
                        var before = previous.Normalized();
                        var bend = before.AngleTo(axis);
                        // The first link may bend half as much again before being softened.
                        var soft = i >= 2 ? MaxBend : MaxBend * 1.5f;
                        if (bend > soft) axis = before.Slerp(axis, Mathf.Lerp(1, soft / bend, BendSoft)).Normalized();
                    }
                }
                // Each link is reset to its exact rest length along the chosen axis, moving only
                // the lower point.
                particle[i] = particle[i - 1] + axis * chain.Lengths[i - 1];
                // Leg bodies push the point along the forward axis to its own
                // side of the leg, measured at the point's height on the bone.
                for (var j = 0; j < chain.LegBodies; j++)
                {
                    var ((from, to), radius) = bodies[j];
                    var pad = radius + JointRadius;
                    var point = particle[i];
                    // Within the leg's vertical span, the point is compared with the spot on the
                    // bone at its own height. Outside it, the closest point on the segment is
                    // used.
                    var onLine = Mathf.Abs(to.Y - from.Y) > .0001f && point.Y >= Mathf.Min(from.Y, to.Y) && point.Y <= Mathf.Max(from.Y, to.Y)
                        ? from + (to - from) * ((point.Y - from.Y) / (to.Y - from.Y))
                        : Godot.Geometry3D.GetClosestPointToSegment(point, from, to);
                    var offset = point - onLine;
                    // Points far to the side of the leg, or above or below the capsule's end, are
                    // left alone.
                    if (Mathf.Abs(offset.Dot(across)) > pad + .08f || Mathf.Abs(point.Y - onLine.Y) > pad) continue;
                    var ahead = offset.Dot(_forward);
                    // Front chains (Side +1) are pushed to at least pad ahead of the leg, and
                    // other chains to at least pad behind it.
                    if (chain.Side * (ahead - chain.Side * pad) < 0) particle[i] = point + _forward * (chain.Side * pad - ahead);
                }
                // Runs over all bodies, including the leg bodies already handled above.
                foreach (var ((from, to), radius) in bodies)
                {
                    var pad = radius + JointRadius;
                    var nearest = Godot.Geometry3D.GetClosestPointToSegment(particle[i], from, to);
                    if (nearest.DistanceSquaredTo(particle[i]) >= pad * pad) continue;
                    if (chain.Radial)
                    {
                        var away = particle[i] - nearest;
                        // Radial chains are pushed out to the capsule's surface. A point exactly
                        // on the axis goes backward.
                        particle[i] = nearest + (away.LengthSquared() > 1e-8f ? away.Normalized() : -_forward) * pad;
                    }
                    else
                    {
                        var outward = (particle[i] - middle) with { Y = 0 };
                        outward = outward.LengthSquared() > 1e-6f ? outward.Normalized() : -_forward * chain.Side;
                        // Other chains move horizontally away from the centre in 1 cm steps, up to
                        // 0.59 m, to the first spot clear of the capsule. If none is clear, the
                        // point stays where it is.
                        for (var test = .01f; test < .6f; test += .01f)
                        {
                            var candidate = particle[i] + outward * test;
                            if (Godot.Geometry3D.GetClosestPointToSegment(candidate, from, to).DistanceSquaredTo(candidate) < pad * pad) continue;
                            particle[i] = candidate;
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>Where a chain lies over another, the points close to each
    /// other outward from the middle are pushed apart: the outer chain
    /// outward, the one beneath inward.</summary>
    private static void Layer(Chain chain, Vector3 middle)
    {
        var particle = chain.Points;
        for (var i = 1; i < particle.Length; i++)
        {
            // Outward is measured level, from the shared centre.
            var outward = (particle[i] - middle) with { Y = 0 };
            if (outward.LengthSquared() < 1e-6f) continue;
            outward = outward.Normalized();
            foreach (var over in chain.Over)
            {
                for (var j = 1; j < over.Points.Length; j++)
                {
                    var gap = over.Points[j] - particle[i];
                    var depth = gap.Dot(outward);
                    // Only points from OverGap inside to OverReach outside this point count.
                    if (depth < -OverGap || depth > OverReach) continue;
                    var width = (gap - outward * depth).Length();
                    if (width >= OverWidth) continue;
                    // For example, a sideways width of 0.08 gives 0.5, and a depth of 0.27 ramps
                    // by 0.5, so the weight is 0.25. The push is then 0.31·0.25 ≈ 0.078: this
                    // point moves out 35% of it and the other point in 65%.
                    var weight = (1 - width / OverWidth) * Mathf.Clamp((OverReach - depth) / .1f, 0, 1);
                    var push = (depth + OverGap) * weight;
                    particle[i] += outward * (push * OverGives);
                    over.Points[j] -= outward * (push * .65f);
                }
            }
        }
    }

    /// <summary>Holds each pair of neighbouring strips between the sheet's
    /// least share of their rest gap and two percent over it.</summary>
    private static void Tie(Sheet sheet)
    {
        for (var s = 0; s < sheet.Chains.Length - 1; s++)
        {
            var inner = sheet.Chains[s].Points;
            var outer = sheet.Chains[s + 1].Points;
            var gaps = sheet.Gaps[s];
            // Index 0 is skipped because the roots are pinned.
            for (var k = 1; k < gaps.Length; k++)
            {
                var between = outer[k] - inner[k];
                var length = between.Length();
                if (length < 1e-5f) continue;
                // For example, a gap of 0.1 with Least 0.66 allows 0.066 to 0.102. At 0.12, each
                // point moves 0.009 toward the other.
                var held = Mathf.Clamp(length, gaps[k] * sheet.Least, gaps[k] * 1.02f);
                if (Mathf.IsEqualApprox(held, length)) continue;
                var shift = between * ((length - held) / length * .5f);
                inner[k] += shift;
                outer[k] -= shift;
            }
        }
    }

    /// <summary>Rotates each bone of the chain so it points at the next
    /// simulated point.</summary>
    private static void Turn(Skeleton3D skeleton, Chain chain)
    {
        var particle = chain.Points;
        // The last bone has no next point and keeps its pose.
        for (var i = 0; i < chain.Bones.Length - 1; i++)
        {
            var bone = chain.Bones[i];
            var pose = skeleton.GetBoneGlobalPose(bone);
            // Direction to the next bone as currently posed, which the rotation turns toward the
            // simulated point.
            var was = (skeleton.GetBoneGlobalPose(chain.Bones[i + 1]).Origin - pose.Origin).Normalized();
            var now = (particle[i + 1] - pose.Origin).Normalized();
            // A direction that is already nearly the same is skipped, avoiding an unstable
            // shortest-arc rotation.
            if (was.Dot(now) > .99999f) continue;
            var turned = new Transform3D(new Basis(new Quaternion(was, now)) * pose.Basis, pose.Origin);
            var parent = skeleton.GetBoneParent(bone);
            // Pose rotations are stored relative to the parent, so the turned global transform is
            // moved into the parent's space.
            var local = parent >= 0 ? skeleton.GetBoneGlobalPose(parent).AffineInverse() * turned : turned;
            skeleton.SetBonePoseRotation(bone, local.Basis.GetRotationQuaternion());
        }
    }
}
