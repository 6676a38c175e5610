using Godot;

namespace Valhalla.Characters;

/// A sigil's own warm light source.
///
/// Layer 19 (OwnLayer) is left out of the light's cull mask, so the lamp
/// lights every layer except the one it reserves for itself.
public partial class ItemGlow : OmniLight3D
{
    const float Low = 0.35f, High = 0.7f, Breath = 3f;
    public const uint OwnLayer = 1u << 19;

    float _time;

    public override void _Ready()
    {
        LightColor = new Color(1f, 0.45f, 0.12f, 1f);
        OmniRange = 2.5f;
        OmniAttenuation = 1.4f;
        ShadowEnabled = false;
        LightCullMask = ~OwnLayer;
        LightEnergy = Low;
        // One cycle lasts Breath seconds, so any start in [0, Breath] covers every phase.
        _time = (float)GD.RandRange(0, Breath);
    }

    public override void _Process(double delta)
    {
        // A smooth breath between Low and High, with a random starting phase
        // so two lamps side by side don't pulse as one.
        _time += (float)delta;
        // t is 0 at each cycle start, 1 halfway: energy peaks at 0.7 after 1.5 s.
        float t = 0.5f - 0.5f * Mathf.Cos(_time / Breath * 2f * Mathf.Pi);
        LightEnergy = Mathf.Lerp(Low, High, t);
    }
}
