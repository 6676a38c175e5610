using System.Collections.Generic;
using Godot;

namespace Valhalla.World;

/// <summary>
/// Applies the softness layer to pixel art. Every textured surface gets a shader material that
/// blends a crisp and a smooth sampling of its albedo texture by a softness value, and lowers
/// contrast as softness rises. Materials are cached per source material and softness.
/// </summary>
public static class SoftPixels
{
    public static float Creatures { get; set; } = 0.5f;

    private static readonly Shader Shader = GD.Load<Shader>("res://shaders/soft_pixels.gdshader");
    private static readonly Dictionary<(ulong Tex, float Soft), ShaderMaterial> Made = new();

    /// <summary>Walks a node's children and re-textures every mesh that carries pixel art.</summary>
    public static void Apply(Node node, float softness)
    {
        // A negative softness leaves every material untouched.
        if (softness < 0f)
            return;
        foreach (var child in node.GetChildren())
        {
            if (child is MeshInstance3D mi)
                for (int s = 0; s < mi.Mesh.GetSurfaceCount(); s++)
                {
                    // This also skips surfaces an earlier Apply already overrode, so calling again
                    // with another softness changes nothing.
                    if (mi.GetSurfaceOverrideMaterial(s) is not null)
                        continue;                                    // data-driven tinting survives
                    if (mi.Mesh.SurfaceGetMaterial(s) is not BaseMaterial3D m || m.AlbedoTexture is null)
                        continue;
                    // Keyed by source material, so surfaces sharing a material and softness share
                    // one shader material.
                    var key = (m.GetInstanceId(), softness);
                    if (!Made.TryGetValue(key, out var mat))
                    {
                        mat = new ShaderMaterial { Shader = Shader };
                        mat.SetShaderParameter("albedo_smooth", m.AlbedoTexture);
                        mat.SetShaderParameter("albedo_crisp", m.AlbedoTexture);
                        mat.SetShaderParameter("softness", softness);
                        // Softness 0 gives contrast 1, 0.5 gives 0.725, 1 gives 0.45.
                        mat.SetShaderParameter("contrast", Mathf.Lerp(1f, 0.45f, softness));
                        Made[key] = mat;
                    }
                    mi.SetSurfaceOverrideMaterial(s, mat);
                }
            // Recurses into every child, so meshes nested at any depth are reached.
            Apply(child, softness);
        }
    }
}
