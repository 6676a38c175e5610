using System.Collections.Generic;

namespace Valhalla.Core.Data;

/// <summary>A playable class — mirrors web/classes.json.</summary>
public sealed record ClassDef(
    string Id,
    string Name,
    string Role,
    string Description,
    List<string> Abilities,
    string Signature,
    float HealthBonus = 0f);
