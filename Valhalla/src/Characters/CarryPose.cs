using System;
using System.Collections.Generic;
using Godot;

namespace Valhalla.Characters;

/// <summary>
/// Skeleton modifier that blends the first-frame rotations of a carry
/// <see cref="Animation"/> into the right arm (shoulder to hand, plus the right
/// fingers and thumb) on top of whatever pose the skeleton already has. The blend
/// weight moves toward 1 while <see cref="Carried"/> is set and back toward 0
/// otherwise. Bones outside the arm keep their existing motion.
/// </summary>
public partial class CarryPose : SkeletonModifier3D
{
    static readonly string[] RightArm = ["DEF-shoulder.R", "DEF-upper_arm.R", "DEF-forearm.R", "DEF-hand.R"];

    readonly List<(int Track, int Bone)> _tracks = [];

    private Animation _clip;
    private float _weight;
    public bool Carried { get; set; }

    public void Use(Skeleton3D skeleton, Animation clip)
    {
        if (clip == _clip)
        {
            return;
        }

        _clip = clip;
        _tracks.Clear();
        for (int i = 0; i < clip.GetTrackCount(); i++)
        {
            if (clip.TrackGetType(i) != Animation.TrackType.Rotation3D)
            {
                continue;
            }

            string path = clip.TrackGetPath(i).ToString();
            // Keeps the text after the last ':' of the track path. A path with no ':' is used
            // whole, since LastIndexOf gives -1.
            string bone = path[(path.LastIndexOf(':') + 1)..];
            int index = skeleton.FindBone(bone);
            if (index < 0)
            {
                // Second lookup with underscores turned into dots, for clips that name bones that
                // way.
                index = skeleton.FindBone(bone.Replace('_', '.'));
            }

            if (index >= 0)
            {
                // Only the right arm chain and its fingers/thumb take the carry pose;
                // other bones the clip tracks keep their existing motion.
                string name = skeleton.GetBoneName(index);
                if ((RightArm.Contains(name) || (name.EndsWith(".R")
                     && (name.StartsWith("DEF-f_") || name.StartsWith("DEF-thumb")))))
                {
                    _tracks.Add((i, index));
                }
            }
        }
    }

    public override void _ProcessModificationWithDelta(double delta)
    {
        // Ease toward full weight while carried, back toward zero otherwise.
        _weight = Mathf.MoveToward(_weight, Carried && _clip != null ? 1f : 0f, (float)delta * 5f);

        var skeleton = GetSkeleton();
        if (skeleton == null || _clip == null || _weight <= 0.001f)
        {
            return;
        }

        foreach ((int track, int bone) in _tracks)
        {
            // Time 0 samples only the clip's first frame, so the carry pose is static.
            Quaternion target = _clip.RotationTrackInterpolate(track, 0f).Normalized();
            Quaternion keep = skeleton.GetBonePoseRotation(bone).Normalized();
            // Slerp from the existing pose toward the carry pose; a weight of 0.5 lands halfway.
            skeleton.SetBonePoseRotation(bone, keep.Slerp(target, _weight).Normalized());
        }
    }
}
