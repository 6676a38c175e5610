using Godot;
using Valhalla.Effects;

namespace Valhalla.Characters;

/// <summary>
/// Turns the chest towards the aim point while the bow is drawn, so the arrow follows
/// the aim rather than the body's own facing. The owner sets the aim point and the drawn
/// check; the modifier blends itself in and out.
/// </summary>
public partial class BowAimPose : SkeletonModifier3D
{
    /// <summary>World-space point the bow should be pointing at, or null when not drawing.</summary>
    public System.Nullable<Vector3> Target { get; set; }

    /// <summary>Whether the bow is drawn; the pose blends out when it is not.</summary>
    public System.Func<bool> Drawn { get; set; } = () => false;

    float _weight;
    /// <summary>
    /// -2 means the bones are not looked up yet. FindBone returns -1 for a missing bone, so the
    /// lookup runs only once.
    /// </summary>
    int _chest = -2;
    int _bowHand;
    int _drawHand;

    /// <summary>
    /// Largest turn, in radians, the chest is given towards the aim.
    /// </summary>
    const float MaxTurn = 1.1f;

    /// <summary>
    /// Degrees the aim direction is lifted above the straight line to the target.
    /// </summary>
    const float Raise = 6f;

    /// <summary>
    /// Turns the chest bone so the line from the draw hand to the bow hand points along the aim.
    /// </summary>
    public override void _ProcessModificationWithDelta(double delta)
    {
        var skeleton = GetSkeleton();
        if (skeleton is null) return;

        var drawn = Target is { } aim && Drawn();
        // Exponential smoothing that does not depend on frame rate. At 60 fps each frame closes
        // about 18% of the gap.
        _weight = Mathf.Lerp(_weight, drawn ? 1f : 0f, 1f - Mathf.Exp(-12f * (float)delta));
        if (_weight < 0.01f || Target is not { } target) return;

        if (_chest == -2)
        {
            _chest = skeleton.FindBone("DEF-spine.003");
            _bowHand = skeleton.FindBone("DEF-hand.L");
            _drawHand = skeleton.FindBone("DEF-hand.R");
        }
        if (_chest < 0 || _bowHand < 0 || _drawHand < 0) return;

        var to = skeleton.GlobalTransform;
        // Points 5 and 6 cm along each hand bone's Y axis, taken into world space.
        var bow = to * (skeleton.GetBoneGlobalPose(_bowHand) * new Vector3(0, 0.05f, 0));
        var draw = to * (skeleton.GetBoneGlobalPose(_drawHand) * new Vector3(0, 0.06f, 0));
        var axis = bow - draw;
        // Skipped when the hands overlap or the target is within half a metre of the bow.
        if (axis.LengthSquared() < 0.0001f || (target - bow).LengthSquared() < 0.25f) return;

        var aimDirection = Effects.Arrow.Aim(bow, target).Normalized();
        // Horizontal axis across the aim. It is zero when aiming straight up or down, and the lift
        // is then skipped.
        var liftAxis = aimDirection.Cross(Vector3.Up);
        if (liftAxis.LengthSquared() > 0.0001f) aimDirection = aimDirection.Rotated(liftAxis.Normalized(), Mathf.DegToRad(Raise));
        var atPoint = new Quaternion(axis.Normalized(), aimDirection);
        // Capped at MaxTurn, then blended by the weight.
        var angle = atPoint.GetAngle();
        // Scales the angle down, so 2.2 rad gives 1.1 rad.
        if (angle > MaxTurn) atPoint = Quaternion.Identity.Slerp(atPoint, MaxTurn / angle);
        atPoint = Quaternion.Identity.Slerp(atPoint, _weight);

        // World to skeleton space.
        var toSkeleton = to.Basis.Orthonormalized().GetRotationQuaternion();
        var turn = toSkeleton.Inverse() * atPoint * toSkeleton;

        // Set on top of the current rotation rather than replacing it, so whatever spine motion
        // the clip already poses is kept.
        var pose = skeleton.GetBoneGlobalPose(_chest);
        var chestRotation = pose.Basis.Orthonormalized().GetRotationQuaternion();
        var parent = skeleton.GetBoneParent(_chest);
        var parentRotation = parent < 0 ? Quaternion.Identity : skeleton.GetBoneGlobalPose(parent).Basis.Orthonormalized().GetRotationQuaternion();
        // The turn is applied to the chest's skeleton-space rotation, then taken into parent
        // space. Only rotation is set, so position and scale keep the clip's values.
        skeleton.SetBonePoseRotation(_chest, (parentRotation.Inverse() * turn * chestRotation).Normalized());
    }
}
