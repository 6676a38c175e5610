using System.Collections.Generic;
using System.Text.Json;

namespace Valhalla.Core.Data;

// A node source the gather interaction can draw from, and a consumable: one
// bite heals and restores stamina over time.
public sealed record GatherDef(string Source, string Skill, List<string> Biomes, string? Tool = null, int MinToolTier = 0);

/// <summary>
/// Seconds is the duration over which the Health and Stamina amounts apply.
/// </summary>
public sealed record FoodDef(float Health, float Stamina, float Seconds);
