namespace Valhalla.Core.Data;

using System.Collections.Generic;

/// <summary>
/// The master map: the whole overworld as one image. Each colour is a
/// region, <c>Outside</c> names what lies beyond the drawn land, and the
/// named places, their radii and the paths between them are listed
/// alongside.
/// </summary>
public sealed record MasterMapDef(
    float Size,
    float CoastRadius,
    string Outside,
    float BorderBlend,
    MapWarp Warp,
    List<MapRegion> Regions,
    List<MapPlace> Places,
    Dictionary<string, float> PlaceRadius,
    List<List<string>> Paths);

/// <summary>
/// How the drawing is displaced before it is read: the scale of the
/// displacement and how strong it is.
/// </summary>
public sealed record MapWarp(float Scale, float Strength);

/// <summary>
/// A log: how many pieces it splits into, the hits each piece takes and
/// its length.
/// </summary>
public sealed record LogDef(int Pieces, int Hits, float Length);

/// <summary>
/// What a tool's swings receive on one node class: the skill it trains,
/// the verb shown for it and what it yields.
/// </summary>
public sealed record HandActionDef(string Skill, string Verb, List<YieldDef> Yields);

/// <summary>
/// What a swing yields from one node class. Chance says how often a
/// swing is fruitful at all; Min and Max bound the amount given when a
/// swing does land.
/// </summary>
public sealed record YieldDef(string Item, int Min, int Max, float Chance = 1f);
