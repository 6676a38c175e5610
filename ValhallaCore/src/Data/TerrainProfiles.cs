namespace Valhalla.Core.Data;

/// <summary>A skill: its id and display name.</summary>
public sealed record SkillDef(string Id, string Name);

/// <summary>Shape of the ground: a base height, hills, ridges, basins (<see cref="Pools"/>),
/// small knobs (<see cref="Knolls"/>), long swells (<see cref="Swells"/>) and a plateau,
/// each with the scale it varies over.</summary>
public sealed record TerrainProfile(
    float Base, float Hills, float HillScale, float Ridges, float RidgeScale,
    float Pools = 0f, float PoolScale = 20f, float Knolls = 0f, float KnollScale = 14f,
    float Swells = 0f, float SwellScale = 200f, float Plateau = 0f);
