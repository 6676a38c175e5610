using System.Collections.Generic;

namespace Valhalla.Core.Data;

/// <summary>Terrain colour per height band across one biome.</summary>
public sealed record BiomePalette(
    string  Grass,
    string  Meadow,
    string  Sand,
    string  Rock,
    string? Snow);

/// <summary>
/// One roster entry for the dense clusters — <c>Weight</c> is its relative share.
/// <c>Kind</c> names the thing planted.
/// </summary>
public sealed record DensePropDef(string Kind, float Weight);

/// <summary>
/// One roster entry for the individual scatter. <c>Chance</c> is its relative share.
/// A solid prop keeps <c>Spacing</c> cells clear of any other prop; <c>Open</c> ground
/// cover needs no such gap.
/// </summary>
public sealed record SparsePropDef(
    string Kind,
    float  Chance,
    bool   Open    = false,
    int    Spacing = 1);

/// <summary>
/// What a biome lays in the gaps beneath its props. <c>Density</c> sets how thickly it
/// is laid; <c>PatchScale</c> sizes the patches it forms.
/// </summary>
public sealed record GroundCoverDef(float Density, float PatchScale);

/// <summary>
/// A biome's flora.
///
/// <c>Dense</c> and <c>Sparse</c> are weighted rosters of the props planted in clusters
/// and scattered individually. <c>Cover</c> and <c>CoverScale</c> shape where the
/// clusters stand. <c>GroundCover</c> fills the gaps between them.
///
/// <c>Edge</c> is the rim: the bushes bordering a clearing, with <c>EdgeCover</c> and
/// <c>EdgeWidth</c> setting how much and how far inland. Only the biomes with an edge
/// to mark carry one.
///
/// <c>GroveAt</c> is the cover level past which bushes thin so the trees show through.
/// </summary>
public sealed record VegetationDef(
    float                 Cover,
    float                 CoverScale,
    List<DensePropDef>    Dense,
    List<SparsePropDef>   Sparse,
    GroundCoverDef?       GroundCover = null,
    List<DensePropDef>?   Edge        = null,
    float                 EdgeCover   = 0f,
    float                 EdgeWidth   = 0.15f,
    float                 GroveAt     = -0.25f);
