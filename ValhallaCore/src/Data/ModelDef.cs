using System.Collections.Generic;

namespace Valhalla.Core.Data;

/// <summary>A pickable piece, maps 1:1 to the web content packs.</summary>
public sealed record ModelDef(
    string Id,
    string Name,
    string Category,   // structure | terrain | nature | container
    string Prop,       // model key in the AssetPack
    string Folder,     // asset grouping
    int Variants,
    float Weight,      // selection weight
    float[] Size,      // base footprint [x, y, z]
    string Collider = "none",
    float Moss = 0f,
    string Description = "",
    bool Smooth = true,
    List<string> Biomes = null);
