using Godot;
using System;

namespace Valhalla.Characters;

/// <summary>
/// Procedural draw string, posed every frame between the archer's fingers and the bow's nocks.
///
/// It is drawn as two straight segments: from the top nock down to the
/// archer's fingers, and from there to the bottom nock. The fingers are part of
/// both, so the cord bends exactly there and nowhere else. Outside the draw the
/// two segments meet halfway between the nocks, so the string hangs straight.
///
/// The hand is taken from the rig's own named bone. The string is a child of
/// the bow and is drawn in the bow's own space.
/// </summary>
public partial class BowString : Node3D
{
    /// <summary>
    /// Radius of each string segment.
    /// </summary>
    private const float Thickness = 0.005f;

    /// <summary>
    /// Draw time from which the string is held at the fingers and the arrow is shown.
    /// </summary>
    public const float OnFingers = 0.36666667f;

    // Offset from the hand bone to the point where the string is held.
    private static readonly Vector3 Nock = new(0f, 0.06f, 0f);

    /// <summary>
    /// Draw time at which the arrow leaves the string and the string returns to rest.
    /// </summary>
    public const float Loosed = 0.8666667f;

    // The rig and hand bone the draw is measured from, and the source of the
    // current draw time.
    private Skeleton3D _skeleton;
    private int _hand;
    private Func<double?> _drawTime;

    private Vector3 _top;     // nock position, upper limb, parent space
    private Vector3 _bottom;  // nock position, lower limb, parent space

    private MeshInstance3D _upper;
    private MeshInstance3D _lower;

    /// <summary>
    /// The arrow shown on the string while it is drawn.
    /// Null if the arrow scene is missing: the rest of the pose still holds.
    /// </summary>
    private Node3D _arrow;

    /// <summary>
    /// Hides the bow's modelled string and attaches a posed one in its place.
    /// Returns null if the bow has no string mesh or the rig has no right hand.
    /// A null material falls back to a plain cord-coloured one.
    /// </summary>
    public static BowString Attach(Node3D bow, Skeleton3D skeleton, Func<double?> drawTime,
        Material stringMaterial)
    {
        var original = FindMesh(bow, "string");
        if (original is null) return null;
        int hand = skeleton.FindBone("DEF-hand.R");
        if (hand < 0) return null;

        // The nocks are the top and bottom of the original string's bounds, on its centreline.
        var local = Relative(original, bow) * original.Mesh.GetAabb();
        var c = local.GetCenter();

        var self = new BowString
        {
            Name = "bow_string",
            _skeleton = skeleton,
            _hand = hand,
            _drawTime = drawTime,
            _top = new Vector3(c.X, local.End.Y, c.Z),
            _bottom = new Vector3(c.X, local.Position.Y, c.Z),
        };
        // This is hidden only after both checks pass, so a null return leaves the bow's own string
        // showing.
        original.Visible = false;

        var material = stringMaterial ?? new StandardMaterial3D
        {
            AlbedoColor = new Color(0.84f, 0.79f, 0.64f, 1f),
            Roughness = 0.9f,
        };

        self._upper = Segment(material);
        self._lower = Segment(material);
        self.AddChild(self._upper);
        self.AddChild(self._lower);

        if (ResourceLoader.Exists("res://assets/items/arrow.glb"))
        {
            var scene = GD.Load<PackedScene>("res://assets/items/arrow.glb");
            self._arrow = scene.Instantiate<Node3D>();
            ItemRelief.Apply(self._arrow, "arrow");
            self._arrow.Visible = false;
            self.AddChild(self._arrow);
        }

        bow.AddChild(self);
        skeleton.SkeletonUpdated += self.Pose;
        // This poses once now, so the first frame does not show an unposed string.
        self.Pose();
        return self;
    }

    public override void _ExitTree()
    {
        // The skeleton may be freed first, and then there is nothing left to unsubscribe from.
        if (GodotObject.IsInstanceValid(_skeleton))
            _skeleton.SkeletonUpdated -= Pose;
    }

    private static MeshInstance3D Segment(Material material)
    {
        var mi = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = Thickness, BottomRadius = Thickness,
                Height = 1f, RadialSegments = 4, Rings = 1,
                Material = material,
            },
        };
        mi.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return mi;
    }

    private void Pose()
    {
        // GlobalTransform needs the node in the tree, and skeleton updates can arrive outside it.
        if (!IsInsideTree()) return;

        var mid = (_top + _bottom) * 0.5f;

        var t = _drawTime();
        // A null draw time counts as not drawn. The end is exclusive, so at Loosed the string is
        // back at rest.
        bool loaded = t is >= OnFingers and < Loosed;
        if (loaded)
        {
            // The point the fingers hold, brought from the rig into this node's space.
            var grip = (_skeleton.GlobalTransform * _skeleton.GetBoneGlobalPose(_hand)) * Nock;
            // AffineInverse also handles a scaled bow, which a plain inverse does not.
            mid = GlobalTransform.AffineInverse() * grip;
        }
        Span(_upper, _top, mid);
        Span(_lower, mid, _bottom);

        // On the fingers and nowhere else, pointing from the string toward the bow.
        if (_arrow is not null)
        {
            _arrow.Visible = loaded;
            // This node keeps its default transform under the bow, so its origin is the bow's
            // origin and -mid points from the grip toward the bow.
            var away = -mid;
            // Near the origin the direction is unstable, so the arrow keeps its last placement.
            if (loaded && away.LengthSquared() > 0.0001f)
            {
                var axis = away.Normalized();
                var reference = Math.Abs(axis.Dot(Vector3.Up)) > 0.95f ? Vector3.Right : Vector3.Up;
                var side = axis.Cross(reference).Normalized();
                // The arrow's X axis points toward the bow, and side becomes Z, keeping the basis
                // right-handed.
                _arrow.Transform = new Transform3D(new Basis(axis, side.Cross(axis), side), mid);
            }
        }
    }

    private static void Span(MeshInstance3D segment, Vector3 a, Vector3 b)
    {
        var delta = b - a;
        // The fingers can land on a nock. The floor keeps the division below finite and leaves a
        // near-invisible stub.
        var length = Mathf.Max(delta.Length(), 0.0001f);
        var y = delta / length;
        // The helper axis must not be parallel to the segment, or the cross product collapses to
        // zero.
        var side = Math.Abs(y.Dot(Vector3.Forward)) > 0.95f ? Vector3.Right : Vector3.Forward;
        var x = y.Cross(side).Normalized();
        var z = x.Cross(y);
        // The cylinder is 1 unit tall along its own Y and centred on its origin. Scaling the Y
        // column by the length and placing it at the midpoint makes it run exactly from a to b.
        // For example, ends at Y 0.5 and -0.5 give length 1, centred at the origin.
        segment.Transform = new Transform3D(new Basis(x, y * length, z), (a + b) * 0.5f);
    }

    /// <summary>
    /// The first mesh of this name anywhere under node - at any depth, searched depth-first.
    /// </summary>
    private static MeshInstance3D FindMesh(Node node, string name)
    {
        if (node is MeshInstance3D mi && node.Name.ToString() == name)
            return mi;

        foreach (var child in node.GetChildren())
            if (FindMesh(child, name) is { } found)
                return found;

        return null;
    }

    /// <summary>
    /// The transform of node relative to root, composed from the local
    /// transforms of every 3D node in between.
    /// </summary>
    internal static Transform3D Relative(Node3D node, Node3D root)
    {
        var accumulated = Transform3D.Identity;
        // The root's own transform is not included.
        for (Node n = node; n is not null && n != root; n = n.GetParent())
            if (n is Node3D placed)
                accumulated = placed.Transform * accumulated;
        return accumulated;
    }
}
