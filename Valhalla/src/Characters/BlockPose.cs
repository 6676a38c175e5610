using System.Linq;
using Godot;

namespace Valhalla.Characters;

/// <summary>
/// Raises the left arm into a block each frame the shield is up. Added to the skeleton by
/// code, not by a scene.
/// </summary>
public partial class BlockPose : SkeletonModifier3D
{
    /// <summary>
    /// Weight the guard blends towards. At 7 per second, going from 0 to 1 takes about 0.14 s.
    /// </summary>
    public float Target { get; set; }

    /// <summary>
    /// Sign of the outward direction the arm folds towards.
    /// </summary>
    public static float Flip { get; set; } = 1f;

    float _weight;
    /// <summary>
    /// Stays -1 unless Add found every bone, so a pose built any other way never moves the arm.
    /// </summary>
    int _upper = -1;
    int _forearm;
    int _hand;
    int _rightArm;
    int _chest;
    int _neck;

    /// <summary>
    /// Adds the modifier to the player's skeleton. Null if the rig is missing any of the bones.
    /// </summary>
    public static BlockPose? Add(Skeleton3D skeleton)
    {
        var pose = new BlockPose { Name = "block_pose" };
        pose._upper = skeleton.FindBone("DEF-upper_arm.L");
        pose._forearm = skeleton.FindBone("DEF-forearm.L");
        pose._hand = skeleton.FindBone("DEF-hand.L");
        pose._rightArm = skeleton.FindBone("DEF-upper_arm.R");
        pose._chest = skeleton.FindBone("DEF-spine.003");
        pose._neck = skeleton.FindBone("DEF-neck");
        // FindBone gives -1 for a missing name. The pose is then never added to the skeleton.
        if (new[] { pose._upper, pose._forearm, pose._hand, pose._rightArm, pose._chest, pose._neck }.Any(b => b < 0))
            return null;
        skeleton.AddChild(pose);
        return pose;
    }

    /// <summary>
    /// Moves the weight towards the target and turns the upper arm and forearm towards a
    /// raised guard in front of the chest.
    /// </summary>
    public override void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton is null || _upper < 0) return;

        _weight = Mathf.MoveToward(_weight, Target, (float)delta * 7f);
        // Near zero weight the clip's arm pose is left as it is.
        if (_weight <= 0.001f) return;

        var shoulder = skeleton.GetBoneGlobalPose(_upper).Origin;
        // Axes taken from the posed shoulders and chest, so they follow the torso.
        var across = (skeleton.GetBoneGlobalPose(_rightArm).Origin - shoulder).Normalized();
        var up = (skeleton.GetBoneGlobalPose(_neck).Origin - skeleton.GetBoneGlobalPose(_chest).Origin).Normalized();
        // Flip is static, so one value is shared by every BlockPose.
        var outward = up.Cross(across).Normalized() * Flip;

        // The forearm's rest offset gives the length the guard is scaled by.
        var rest = skeleton.GetBoneRest(_forearm);
        var length = rest.Origin.Length();
        // With a forearm rest length of 0.25, the elbow sits 0.125 out, 0.15 below and 0.0375
        // across from the shoulder.
        var elbow = shoulder + outward * length * 0.5f - up * length * 0.6f - across * length * 0.15f;
        var hand = elbow + across * length * 0.55f + up * length * 0.35f + outward * length * 0.55f;
        // Upper arm first, so the forearm is aimed from where the elbow ends up.
        Aim(skeleton, _upper, _forearm, elbow);
        Aim(skeleton, _forearm, _hand, hand);
    }

    /// <summary>
    /// Turns a bone so its child points at the target, blended towards by the current weight.
    /// Skipped when the child already points there.
    /// </summary>
    void Aim(Skeleton3D skeleton, int bone, int child, Vector3 target)
    {
        var pose = skeleton.GetBoneGlobalPose(bone);
        var current = (skeleton.GetBoneGlobalPose(child).Origin - pose.Origin).Normalized();
        var wanted = (target - pose.Origin).Normalized();
        if (current.Dot(wanted) > 0.99999f) return;

        // A slerp from identity by the weight gives a partial turn while blending, so weight 0.5
        // gives half the angle.
        var turned = Quaternion.Identity.Slerp(new Quaternion(current, wanted), _weight);
        var newPose = new Transform3D(new Basis(turned) * pose.Basis, pose.Origin);
        var parent = skeleton.GetBoneParent(bone);
        // SetBonePoseRotation takes a rotation relative to the parent, so the skeleton-space pose
        // is taken back through the parent's pose first.
        var local = parent >= 0 ? skeleton.GetBoneGlobalPose(parent).AffineInverse() * newPose : newPose;
        skeleton.SetBonePoseRotation(bone, local.Basis.GetRotationQuaternion());
    }
}
