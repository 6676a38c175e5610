using System.Collections.Generic;
using System.Text.Json;

namespace Valhalla.Core.Data;

// A biome is content: terrain, palette, vegetation, atmosphere and weather
// are supplied as data rather than code.
public sealed record BiomeDef(string Id, string Name, int Tier, TerrainProfile Terrain,
    BiomePalette Palette, VegetationDef Vegetation, AtmosphereDef Atmosphere,
    List<WeatherChance> Weather, float Lakes = 0f, float Streams = 0f,
    string? Floor = null, float FreezeHeight = 1000f)
{
    // Known ground types a biome may name as its floor.
    public static readonly string[] Floors = { "forest", "bog", "ash", "heath" };
}
