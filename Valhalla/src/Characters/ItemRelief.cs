using System.Collections.Generic;
using System.Linq;
using Godot;

namespace Valhalla.Characters;

/// Per-item normal maps: loaded once from the item's "_n.png" texture, cached,
/// and applied to copies of a model's materials.
public static class ItemRelief
{
    /// <summary>
    /// Misses are cached as null, so a missing file is looked up only once per item name.
    /// </summary>
    private static readonly Dictionary<string, Texture2D?> Maps = [];

    public static Texture2D? Of(string item)
    {
        if (!Maps.TryGetValue(item, out var map))
        {
            var path = "res://assets/items/" + item + "_n.png";
            Maps[item] = map = ResourceLoader.Exists(path) ? GD.Load<Texture2D>(path) : null;
        }

        return map;
    }

    public static void Apply(Node3D model, string item)
    {
        var map = Of(item);
        if (map == null) return;

        foreach (var mesh in model.FindChildren("*", "MeshInstance3D")
                     .OfType<MeshInstance3D>())
        {
            for (int i = 0; i < mesh.Mesh.GetSurfaceCount(); i++)
            {
                // Use the override if one is set, otherwise the mesh's own
                // surface material; glow materials and ones that already have
                // a normal map are left alone.
                if ((mesh.GetSurfaceOverrideMaterial(i) ?? mesh.Mesh.SurfaceGetMaterial(i)) is not BaseMaterial3D face
                    || face.ResourceName == "glow"
                    || face.NormalEnabled)
                    continue;
                // A copy, because the surface material may be shared with other models; editing it
                // in place would give them this item's map too.
                var dup = (BaseMaterial3D)face.Duplicate();
                dup.NormalEnabled = true;
                dup.NormalTexture = map;
                // The override affects only this instance.
                mesh.SetSurfaceOverrideMaterial(i, dup);
            }
        }
    }
}
