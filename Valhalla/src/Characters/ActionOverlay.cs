using System.Collections.Generic;
using System.Linq;
using Godot;
namespace Valhalla.Characters;

/// <summary>
/// Plays a full-body clip on top of the locomotion blend, but only writes the upper body's bones,
/// so the jump, strafe and slide curves underneath are untouched and the overlay cannot misplace a foot.
/// </summary>
public partial class ActionOverlay : SkeletonModifier3D {
    public float Speed { get; set; } = 1f;

    private Animation _clip;
    private double _time;
    private float _weight;
    private double _fadeOut = -1;
    private double _age;
    private bool _fadingIn = true;
    private readonly List<(int Track, int Bone)> _tracks = new();
    /// <summary>
    /// Prefixes, matched with StartsWith against the skeleton's bone names.
    /// </summary>
    private static readonly string[] UpperBody = { "DEF-spine.001", "DEF-spine.002", "DEF-spine.003",
        "DEF-neck", "DEF-head", "DEF-shoulder", "DEF-upper_arm", "DEF-forearm", "DEF-hand", "DEF-f_", "DEF-thumb" };

    public Animation Clip => _clip;
    public double Time => _time;
    public bool Playing => _clip != null && _time < _clip.Length;
    /// <summary>Holds the clip at its current time.</summary>
    public bool Paused { get; set; }

    public void Stop() { if (_clip != null) _fadeOut = 0.1; }
    /// <summary>Pins the clip at this time; the clip runs toward it, rewinding at double speed, and never passes it.</summary>
    public double? HoldAt { get; set; }

    public void Play(Skeleton3D skeleton, Animation clip, float speed = 1f, double start = 0) {
        _fadeOut = -1;
        HoldAt = null;
        // Replaying the clip while it is already mostly faded in keeps full weight instead of
        // fading in again.
        bool resume = ReferenceEquals(clip, _clip) && _weight > 0.5f;
        _clip = clip;
        _time = start;
        _age = 0;
        _fadingIn = !resume;
        Speed = speed;
        _tracks.Clear();
        for (int t = 0; t < clip.GetTrackCount(); t++) {
            if (clip.TrackGetType(t) != Animation.TrackType.Rotation3D) continue;
            var path = clip.TrackGetPath(t).ToString();
            // The bone name is the text after the last colon of the track path, or the whole path
            // if it has none.
            var name = path[(path.LastIndexOf(':') + 1)..];
            int bone = skeleton.FindBone(name);
            // Retries with dots for underscores, e.g. "DEF-spine_001" becomes "DEF-spine.001".
            if (bone < 0) bone = skeleton.FindBone(name.Replace('_', '.'));
            if (bone < 0) continue;
            var bn = skeleton.GetBoneName(bone);
            if (UpperBody.Any(bn.StartsWith)) _tracks.Add((t, bone));
        }
    }

    public override void _ProcessModificationWithDelta(double delta) {
        var skeleton = GetSkeleton();
        if (skeleton == null || _clip == null) return;
        double length = _clip.Length;
        _age += delta;

        if (HoldAt is double hold) {
            // Advance toward the target but never pass it.
            double step = delta * Speed;
            _time = _time < hold ? Mathf.Min(_time + step, hold) : Mathf.Max(_time - step * 2, hold);
        } else if (!Paused) {
            _time += delta * Speed;
        }

        // Fades in over 0.08 s from Play.
        double weightIn = _fadingIn ? _age / 0.08 : 1;
        // Fades over the last 0.25 s: with 0.1 s left the weight is 0.4; a held clip never fades
        // out.
        double weightOut = HoldAt != null ? 1 : (length - _time) / 0.25;
        _weight = (float)Mathf.Clamp(Mathf.Min(weightIn, weightOut), 0, 1);
        if (_fadeOut >= 0) {
            _fadeOut -= delta;
            // Stop's 0.1 s fade multiplies the weight, then the clip is dropped.
            _weight *= (float)Mathf.Clamp(_fadeOut / 0.1, 0, 1);
            if (_fadeOut <= 0) { _clip = null; return; }
        }
        if (_time >= length) { _clip = null; return; }

        foreach (var (track, bone) in _tracks) {
            var to = _clip.RotationTrackInterpolate(track, _time).Normalized();
            // Blends from the bone's current pose, so a weight of 0 leaves it unchanged.
            var from = skeleton.GetBonePoseRotation(bone).Normalized();
            skeleton.SetBonePoseRotation(bone, from.Slerp(to, _weight).Normalized());
        }
    }
}
