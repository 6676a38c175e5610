using System;
using System.Collections.Generic;
using Godot;
using Valhalla.Characters;
using Valhalla.Core.World;
using Valhalla.Effects;
using Valhalla.World;

namespace Valhalla.Audio;

/// <summary>
/// Environmental sound drawn from the same truth the sky is drawn from: the BiomeAtmosphere.
///
/// Wind is filtered noise, a separate channel for each ear, riding a slowly wandering gust
/// level. Rain is a bright hiss with a louder tick now and then. Birdsong is short sine
/// arcs, panned, heard in bursts. Thunder is a swelling low rumble with a bright crack
/// for near strikes.
///
/// Footsteps are sampled sounds, played from the two feet of the rig the player is
/// walking with, at the moment the animation puts them down.
/// </summary>
public partial class AmbientSound : Node
{
    public CharacterBody3D Focus { get; set; }
    public BiomeAtmosphere Atmosphere { get; set; }
    public Func<WorldClock> Clock { get; set; }
    public TerrainWorld World { get; set; }

    private const float Rate = 22050;
    private GeneratorFeed _feed;
    private LowPass _windL, _windR, _windL2, _windR2, _gust, _rain;
    private Noise _noise = new(1234);
    private float _wind, _rainAmount;
    private float _birds, _gustTarget, _gustTimer, _songTimer = 2;
    private float _noteTime = -1, _noteLength, _noteFrom, _noteTo, _notePan, _notePhase;
    private int _notesLeft;
    private float _noteGap;

    // Thunder arrives after the sound's travel time. Nearer strikes are louder, shorter
    // and brighter; the rumble's cutoff rises as the distance falls.
    const float LightningReach = 2000f;

    public void Thunder(float distance, float pan)
    {
        // Near is 1 at the strike and falls to 0 at 900 m or more; at 450 m it is 0.5.
        var near = 1 - Mathf.Clamp(distance / 900, 0, 1);
        _thunder.Add(new Roll
        {
            Time = -distance / 343,
            Length = Mathf.Lerp(5.5f, 3.0f, near) * (0.85f + 0.3f * _noise.Unit()),
            Gain = Mathf.Lerp(0.28f, 1f, Mathf.Pow(1 - Mathf.Clamp(distance / LightningReach, 0, 1), 1.6f)),
            Pan = Mathf.Clamp(pan, -1, 1) * 0.6f,
            Near = near,
            Cut = Mathf.Lerp(0.034f, 0.08f, near),
        });
        // Keeps at most six rolls; the oldest is dropped first.
        if (_thunder.Count > 6) _thunder.RemoveAt(0);
    }

    public override void _Ready()
    {
        var player = new AudioStreamPlayer { VolumeDb = -4 };
        AddChild(player);
        _feed = new GeneratorFeed(player);
    }

    public override void _Process(double delta)
    {
        var dt = (float)delta;
        var a = Atmosphere?.Current ?? default;
        var sun = Clock?.Invoke().Daylight ?? 1;
        var rain = a.Particles?.GetValueOrDefault("rain") ?? 0;

        // Smoothing with a one-second time constant, the same at any frame rate.
        _wind = Mathf.Lerp(_wind, a.Wind, 1 - Mathf.Exp(-dt));
        _rainAmount = Mathf.Lerp(_rainAmount, Mathf.Clamp(rain * 1.5f + a.Wetness * 0.3f, 0, 1), 1 - Mathf.Exp(-dt));
        // Birds need daylight and fall silent once rain × 1.5 + storm reaches 1 or wind reaches
        // 2.2; a wind of 1.7 halves them.
        _birds = sun * (1 - Mathf.Clamp(_rainAmount * 1.5f + a.Storm, 0, 1)) * (1 - Mathf.Clamp(_wind - 1.2f, 0, 1));

        UpdateSteps(dt);
        _feed.Fill(NextFrame);
    }

    // === footsteps ================================================================
    // The two feet of the rig the player is walking with, heard as they land. Without a
    // rig, a step per 0.75m of travel (1.15m when running), alternating feet.
    private VikingModel _feet;
    private bool _left;
    private float _stride;
    private float _speed;
    private Vector3 _lastPosition;

    // Speed is measured from how far the body actually moved between frames.
    private void UpdateSteps(float dt)
    {
        if (Focus == null) return;
        var position = Focus.GlobalPosition;
        var moved = new Vector2(position.X - _lastPosition.X, position.Z - _lastPosition.Z).Length();
        // Stored before the teleport check, so the frame after a jump measures from the new spot.
        _lastPosition = position;
        if (moved > 2 || dt <= 0) return;                 // teleports are not walking
        _speed = Mathf.Lerp(_speed, moved / dt, 1 - Mathf.Exp(-10 * dt));

        var viking = Focus is Player player ? player.Viking : null;
        if (viking != _feet)
        {
            // The old rig may already be freed; it is only unsubscribed while still valid.
            if (_feet != null && GodotObject.IsInstanceValid(_feet)) _feet.FootDown -= OnFootDown;
            _feet = viking;
            if (_feet != null) _feet.FootDown += OnFootDown;
        }
        // With a rig, FootDown events drive the steps, so distance counting is skipped.
        if (_feet != null) return;

        // Resetting to 0.4 puts the first step after starting to walk 0.35 m away.
        if (!Focus.IsOnFloor() || _speed < 0.4f) { _stride = 0.4f; return; }
        _stride += moved;
        var interval = _speed > 5f ? 1.15f : 0.75f;
        if (_stride >= interval)
        {
            _stride -= interval;
            OnFootDown((_left = !_left) ? 0 : 1);
        }
    }

    private void OnFootDown(int foot)
    {
        // A lower speed limit than the stride counter's 0.4, so steps from the rig still play
        // while slowing down.
        if (Focus == null || !Focus.IsOnFloor() || _speed < 0.3f) return;
        var ramp = Mathf.Clamp(_speed / 7f, 0, 1);
        var surface = Surface();
        // At 3.5 m/s, ramp is 0.5, giving -11 dB, or -12 dB on grass.
        var db = Mathf.Lerp(-15f, -7f, ramp) + (surface is "grass" or "sand" or "snow" ? -1f : 0f);
        // Foot 0 sits 0.12 m toward the body's -X and foot 1 toward +X.
        var at = Focus.GlobalPosition + Focus.GlobalBasis.X * (foot == 0 ? -0.12f : 0.12f);
        SoundBank.Play(this, "step_" + surface, at, db, Mathf.Lerp(0.96f, 1.05f, ramp));
    }

    // A collider underfoot may name its own step sound; a cave floor is not part of the
    // terrain, so it sounds as stone; otherwise the terrain decides.
    private string Surface()
    {
        var from = Focus.GlobalPosition + Vector3.Up * 0.3f;
        // Reaches 0.6 m below the feet and ignores the player's own body.
        var hit = Focus.GetWorld3D().DirectSpaceState.IntersectRay(PhysicsRayQueryParameters3D.Create(
            from, from + Vector3.Down * 0.9f, uint.MaxValue, new Godot.Collections.Array<Rid> { Focus.GetRid() }));
        if (hit.Count > 0 && hit["collider"].AsGodotObject() is Node node)
        {
            if (node.HasMeta("step")) return node.GetMeta("step").AsString();
            if (node.Name == "CaveBody") return "stone";
        }
        var position = Focus.GlobalPosition;
        return World?.StepSurface(position.X, position.Z) ?? "grass";
    }

    private Vector2 NextFrame()
    {
        var dt = 1 / Rate;

        // Wind: a gust level that wanders to a new target every few seconds, driving two
        // independently filtered noise channels, one for each ear.
        _gustTimer -= dt;
        if (_gustTimer <= 0) { _gustTimer = 1.5f + _noise.Unit() * 4; _gustTarget = _noise.Unit(); }
        var gust = _gust.Run(_gustTarget, 3e-5f);
        var airMotion = (0.03f + 0.16f * _wind) * (0.55f + 0.6f * gust);
        var air = 0.012f + 0.03f * gust + 0.015f * _wind;

        var l = _windL2.Run(_windL.Run(_noise.Next(), air), air * 2) * airMotion * 7;
        var r = _windR2.Run(_windR.Run(_noise.Next(), air), air * 2) * airMotion * 7;

        // Rain: high-passed noise that grows with the rain, with a louder tick now and then.
        if (_rainAmount > 0.01f)
        {
            var x = _noise.Next();
            // Noise minus its low-passed copy leaves only the high part.
            var rain = (x - _rain.Run(x, 0.25f)) * 0.07f * _rainAmount;
            // Chance per sample, so ticks come more often as rain grows.
            if (_noise.Unit() < 6e-4f * _rainAmount) rain += 0.15f * _rainAmount;
            l += rain; r += rain * (0.8f + 0.2f * _noise.Unit());
        }

        // Birdsong: scheduled in bursts, each a handful of notes gliding up or down, panned
        // to one side.
        var (sl, sr) = Birdsong(dt);
        l += sl; r += sr;

        // Thunder: each roll waits out its travel time, then swells and fades.
        for (var i = _thunder.Count - 1; i >= 0; i--)
        {
            var roll = _thunder[i];
            var t0 = roll.Time;
            roll.Time += dt;
            // The time before this sample's step decides the roll's state: below zero it is still
            // travelling and stays silent.
            if (t0 < 0) continue;
            if (t0 > roll.Length) { _thunder.RemoveAt(i); continue; }

            roll.Swell = roll.Slow.Run(Mathf.Abs(_noise.Next()), 6e-4f);
            // Rises over the first 0.12 s, then decays to zero exactly at Length.
            var envelope = Mathf.Clamp(t0 / 0.12f, 0, 1) * Mathf.Pow(1 - t0 / roll.Length, 1.5f);
            var rumble = roll.B.Run(roll.A.Run(_noise.Next(), roll.Cut), roll.Cut * 1.6f) * envelope * (0.35f + 1.6f * roll.Swell) * 3.8f;

            // The crack is high-passed noise under a few stacked decays, loudest for near
            // strikes.
            var noise = _noise.Next();
            // Three decays begin at 0, 0.13 and 0.31 s, heard as a crack with echoes.
            var brightEnvelope = Mathf.Exp(-t0 * 16) + 0.7f * (t0 > 0.13f ? Mathf.Exp(-(t0 - 0.13f) * 13) : 0) + 0.5f * (t0 > 0.31f ? Mathf.Exp(-(t0 - 0.31f) * 10) : 0);
            // Near is squared, so strikes 900 m or farther have no crack at all.
            var crack = (noise - roll.Bright.Run(noise, 0.12f)) * brightEnvelope * roll.Near * roll.Near * 0.5f;
            var mono = (rumble + crack) * roll.Gain;
            // Pan is limited to ±0.6, so at 0.6 the left gets 0.4 of the sound and the right 1.6.
            l += mono * (1 - roll.Pan);
            r += mono * (1 + roll.Pan);
        }

        // The layers are summed freely, so each channel is clamped to [-1, 1] here.
        return new Vector2(Mathf.Clamp(l, -1, 1), Mathf.Clamp(r, -1, 1));
    }

    private (float, float) Birdsong(float dt)
    {
        // One note glides from one pitch to another; a burst is a few notes; bursts are
        // rarer in rain, storms, strong wind and darkness.
        if (_noteTime < 0)
        {
            if (_notesLeft > 0)
            {
                _noteGap -= dt;
                if (_noteGap <= 0) StartNote();
                return (0, 0);
            }
            _songTimer -= dt;
            if (_songTimer <= 0)
            {
                _songTimer = 1.2f + _noise.Unit() * 4;
                if (_noise.Unit() < _birds)
                {
                    _notesLeft = 2 + (int)(_noise.Unit() * 5);
                    _notePan = _noise.Next() * 0.8f;
                    _noteFrom = 2400 + _noise.Unit() * 2400;
                    StartNote();
                }
            }
            return (0, 0);
        }
        var t = _noteTime / _noteLength;
        var freq = Mathf.Lerp(_noteFrom, _noteTo, t);
        _notePhase += freq * dt * Mathf.Tau;
        var envelope = Mathf.Sin(Mathf.Pi * t);                 // a note swells in and fades
        var partial = Mathf.Sin(_notePhase + Mathf.Sin(_notePhase * 0.5f) * 0.4f) * envelope * envelope * 0.07f;
        _noteTime += dt;
        // A note time of -1 means no note is playing.
        if (_noteTime >= _noteLength) _noteTime = -1;
        return (partial * (1 - _notePan) * 0.7f, partial * (1 + _notePan) * 0.7f);
    }

    private void StartNote()
    {
        _notesLeft--;
        _noteTime = 0;
        _noteLength = 0.05f + _noise.Unit() * 0.12f;
        // Every note in a burst glides from the same starting pitch to a new end pitch.
        _noteTo = _noteFrom * (0.75f + _noise.Unit() * 0.6f);
        _noteGap = 0.04f + _noise.Unit() * 0.12f;
    }

    private sealed class Roll
    {
        public float Time, Length, Gain, Pan, Near, Cut, Swell;
        public LowPass A, B, Slow, Bright;
    }

    private readonly List<Roll> _thunder = new();
}
