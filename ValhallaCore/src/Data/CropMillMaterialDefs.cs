/*
 * Sealed records with value equality for crop, milling and building material definitions.
 */
using System.Collections.Generic;
namespace Valhalla.Core.Data;
/// <summary>
/// Biomes is null when omitted; equality compares both lists by reference.
/// </summary>
public sealed record CropDef(string Seed, string Name, float GrowHours, string Plant, List<YieldDef> Yields,List<string>? Biomes = null);
public sealed record MillDef(string Grain, string Flour, float Seconds);
public sealed record BuildingMaterialDef(string Id,string Name,float MaxSupport,float MinSupport,float VerticalLoss,float HorizontalLoss);
