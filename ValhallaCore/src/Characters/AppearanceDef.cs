using System.Collections.Generic;

namespace Valhalla.Core.Characters;

/// <summary>Which parts can spawn with which weight, and the color pools.
/// Each list has a fixed width in the look code (Appearance.Encode): more entries than
/// that width holds need a wider code.</summary>
public sealed record AppearanceDef(
    List<WeightedPart> Hair,
    List<WeightedPart> Beard,
    List<WeightedPart> Headwear,
    float CloakChance,
    float LongTunicChance,
    AppearanceColors Colors);

/// <summary>
/// Weight is relative: Generate rolls against the sum of a list's weights, so weights need not
/// total 1.
/// </summary>
public sealed record WeightedPart(string Id, float Weight);

public sealed record AppearanceColors(
    List<string> Skin, List<string> Hair, List<string> Cloth, List<string> Leather, List<string> Fur);
