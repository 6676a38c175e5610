using Godot;
namespace Valhalla.Creatures;

/// <summary>
/// Cosmetic head tracking: turns the head (and a share of the neck) toward a world target after every
/// pose is applied, so it overrides whatever animation is playing without touching the weight rigs.
/// </summary>
public partial class HeadLook : SkeletonModifier3D {
    public Vector3 Forward { get; set; } = new(0, 0, -1);   // body's -Z is the face side
    public float Weight { get; init; } = 0.55f;
    public float MaxYaw { get; init; } = Mathf.DegToRad(60f);
    public float MaxPitch { get; init; } = Mathf.DegToRad(32f);
    /// <summary>Beyond this angle off the facing the target is behind - the head eases back to straight ahead so it never snaps around.</summary>
    public float Behind { get; init; } = Mathf.DegToRad(125f);
    /// <summary>Ease rate in 1/s: how quickly the gaze settles, and is abandoned, as target or facing changes.</summary>
    public float Ease { get; init; } = 6f;

    /// <summary>Target in world space; null looks straight ahead.</summary>
    public Vector3? Target { get; set; }
    /// <summary>Fraction of the turn the neck shares, so the head leads into the look.</summary>
    public float NeckShare { get; init; }

    private int _head = -1, _neck = -1;
    private float _yaw, _pitch;

    /// <summary>Adds and returns a HeadLook to the skeleton, or null if the bone doesn't exist.</summary>
    public static HeadLook Add(Skeleton3D skeleton, string bone = "head", HeadLook settings = null, string neck = null) {
        int h = skeleton.FindBone(bone);
        if (h < 0) return null;
        var look = settings ?? new HeadLook();
        look.Name = "head_look";
        look._head = h;
        look._neck = neck == null ? -1 : skeleton.FindBone(neck);
        skeleton.AddChild(look);
        return look;
    }

    public override void _ProcessModificationWithDelta(double delta) {
        var sk = GetSkeleton();
        if (sk == null || _head < 0) return;

        var pose = sk.GetBoneGlobalPose(_head);
        var facing = Forward with { Y = 0 };
        if (facing.LengthSquared() < 1e-6f) return;
        facing = facing.Normalized();

        float yaw = 0, pitch = 0;
        if (Target is Vector3 t) {
            // Bone global poses are in skeleton space, so the target is brought there before
            // taking its offset from the head.
            var toTarget = sk.GlobalTransform.AffineInverse() * t - pose.Origin;
            // A target within 0.1 units of the head is ignored, and the gaze eases back to
            // straight ahead.
            if (toTarget.LengthSquared() > 0.01f) {
                toTarget = toTarget.Normalized();
                var flat = toTarget with { Y = 0 };
                // Signed angle in the horizontal plane; positive is to the left of the facing,
                // matching a positive rotation about Up.
                float signed = Mathf.Atan2(facing.Cross(flat).Y, facing.Dot(flat));
                // Only track while the target is in front; behind, the head eases back to straight ahead.
                if (Mathf.Abs(signed) < Behind) {
                    // Clamped before weighting: a target 90° off gives 60° × 0.55 = 33° of yaw.
                    yaw = Mathf.Clamp(signed, -MaxYaw, MaxYaw) * Weight;
                    // Y of the unit vector is the sine of elevation; the clamp keeps Asin from
                    // returning NaN on rounding.
                    pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(toTarget.Y, -1f, 1f)), -MaxPitch, MaxPitch) * Weight;
                }
            }
        }

        // Ease toward the goal; at rest that settles to zero, so there is no steady offset to drift from.
        float k = 1f - Mathf.Exp(-Ease * (float)delta);
        // Frame-rate independent smoothing: at 60 fps with Ease 6, k ≈ 0.095 per frame.
        _yaw = Mathf.Lerp(_yaw, yaw, k);
        _pitch = Mathf.Lerp(_pitch, pitch, k);
        if (Mathf.Abs(_yaw) + Mathf.Abs(_pitch) < 1e-4f) return;

        var side = facing.Cross(Vector3.Up).Normalized();
        if (_neck >= 0 && NeckShare > 0) {
            // Neck first, so the head's turn starts from the neck's new pose; the two shares sum
            // to the full angle.
            Turn(sk, _neck, _yaw * NeckShare, _pitch * NeckShare, side);
            Turn(sk, _head, _yaw * (1f - NeckShare), _pitch * (1f - NeckShare), side);
        } else {
            Turn(sk, _head, _yaw, _pitch, side);
        }
    }

    private static void Turn(Skeleton3D skeleton, int bone, float yaw, float pitch, Vector3 side) {
        var pose = skeleton.GetBoneGlobalPose(bone);
        // Pitch about the level side axis, then yaw about Up, both in skeleton space.
        var turned = new Transform3D(new Basis(Vector3.Up, yaw) * new Basis(side, pitch) * pose.Basis, pose.Origin);
        int parent = skeleton.GetBoneParent(bone);
        var local = parent < 0 ? turned : skeleton.GetBoneGlobalPose(parent).AffineInverse() * turned;
        // Write the bone's pose rotation, in the parent's space.
        skeleton.SetBonePoseRotation(bone, local.Basis.GetRotationQuaternion());
    }
}
