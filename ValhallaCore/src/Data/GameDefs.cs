/*
 * Immutable record definitions for items, recipes and map points. Records compare by value, but
 * the dictionary fields (weapon, armor, effect, recipe inputs and outputs) compare by reference.
 * Recipe inputs and outputs map string keys to integer counts.
 */
using System.Collections.Generic;

namespace Valhalla.Core.Data;

// ---------- Items ----------

public sealed record ItemDef(
    string Id,
    string Name,
    string Category,
    int Tier,
    int Stack,
    GatherDef? Gather       = null,
    FoodDef?   Food         = null,
    string?    ToolType     = null,
    int        ToolTier     = 0,
    Dictionary<string, object>? Weapon  = null,
    Dictionary<string, object>? Armor   = null,
    Dictionary<string, object>? Effect  = null,
    string?    CountsAs     = null);

// ---------- Recipes ----------

public sealed record RecipeDef(
    string Id,
    string Station,
    string Skill,
    Dictionary<string, int> Inputs,
    Dictionary<string, int> Outputs,
    float Seconds,
    string? RequiresTool = null);

/// <summary>
/// A biome name placed at an X/Z point, with a Jitter value.
/// </summary>
public sealed record MapRegion(string Biome, float X, float Z, float Jitter);

/// <summary>
/// Uses the same X, Z and Jitter fields as MapRegion, plus an Id, Name and Kind.
/// </summary>
public sealed record MapPlace(string Id, string Name, string Kind, float X, float Z, float Jitter);
