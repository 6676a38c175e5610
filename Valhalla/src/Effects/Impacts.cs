/*
 * Spawns a burst of CPU particle chips at a hit point, thrown back toward where the blow came
 * from, and plays a matching sound. The material decides the chip count, chip shape, shared chip
 * material and sound name, and the chip node frees itself on a timer.
 */
using System.Collections.Generic;

using Godot;

namespace Valhalla.Effects;

/// <summary>Chips, sparks and a click when a blow lands — what a weapon meeting wood or stone
/// looks and sounds like, not the whiff it is against air.</summary>
public static class Impacts
{
    /// <summary>
    /// Each kind has one material that every burst reuses. Vertex colour is on so the initial ramp
    /// can vary each chip's shade.
    /// </summary>
    static readonly Dictionary<Material, StandardMaterial3D> ChipMaterials = new()
    {
        [Material.Wood] = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.78f, 0.62f, 0.40f), VertexColorUseAsAlbedo = true,
        },
        [Material.Stone] = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.62f, 0.62f, 0.6f), VertexColorUseAsAlbedo = true,
        },
    };

    public enum Material { Wood, Stone }

    public static void Play(Node parent, Vector3 at, Vector3 from, Material material)
    {
        // Only the horizontal direction from the hit toward the source counts. When the two are
        // under 0.1 m apart there is no usable direction, so the chips go along Vector3.Back.
        Vector3 away = new Vector3(from.X - at.X, 0f, from.Z - at.Z);
        away = away.LengthSquared() > 0.01f ? away.Normalized() : Vector3.Back;

        // Adding 0.8 of up to the away direction throws chips back and upward; away (1,0,0)
        // becomes about (0.78, 0.62, 0).
        CpuParticles3D chips = new()
        {
            Emitting = false, OneShot = true, Explosiveness = 1f,
            Amount = material == Material.Wood ? 26 : 16,
            Lifetime = 0.9,
            Mesh = new BoxMesh
            {
                Size = material == Material.Wood ? new Vector3(0.09f, 0.020f, 0.045f) : new Vector3(0.05f, 0.040f, 0.05f),
                Material = ChipMaterials[material],
            },
            Direction = (away + Vector3.Up * 0.8f).Normalized(), Spread = 38f,
            InitialVelocityMin = 2f, InitialVelocityMax = 4.5f,
            Gravity = new Vector3(0f, -12f, 0f),
            AngularVelocityMin = -720f, AngularVelocityMax = 720f,
            ScaleAmountMin = 0.5f, ScaleAmountMax = 1.2f,
            ColorInitialRamp = new Gradient { Colors = new[] { new Color(0.75f, 0.75f, 0.75f), new Color(1.15f, 1.12f, 1.05f) } },
        };
        chips.SetParticleFlag(CpuParticles3D.ParticleFlags.RotateY, true);
        parent.AddChild(chips);
        chips.GlobalPosition = at;
        chips.Restart();
        // The node is freed 1.4 s later, after the 0.9 s lifetime has run out, and the check
        // covers a node that is already gone.
        parent.GetTree().CreateTimer(1.4, true).Timeout += () =>
        {
            if (GodotObject.IsInstanceValid(chips)) chips.QueueFree();
        };

        SoundBank.Play(parent, material == Material.Wood ? "chop_wood" : "chip_stone",
            at, -2f, (float)GD.RandRange(0.88, 1.12));
    }
}
