namespace Valhalla.Core.Data;

/// <summary>What the renderer sees. Kinds are <c>none | pollen | dust | spores | snow | ash | rain</c>.</summary>
public sealed record AtmosphereDef(
    string FogColor,            // #RRGGBB
    float  FogDensity,          // 0..1
    float  VolumetricDensity,   // 0..1  — light shafts
    float  GroundFog,           // 0..1
    float  GroundFogHeight,     // metres of terrain
    string LightTint,           // #RRGGBB multiplier on sun+ambient
    string Particles,           // one of the kinds
    float  ParticleAmount,      // 0..1
    float  Wind,                // 0..1
    LightKeys? Light = null,    // shared multi-stop rig the shader reads on season/time changes
    float  MorningMist = 0f)    // ground-hugging radiative-cooling mist at night, burning off after sunrise (0..1)
{
    /// <summary>
    /// Both AtmosphereDef.Particles and WeatherDef.Particles are meant to hold one of these
    /// strings, and the summary above lists the same set, so a new kind belongs in both places.
    /// Neither record checks its value against this list, so whatever loads or renders the data has
    /// to deal with a spelling that isn't here.
    /// </summary>
    public static readonly string[] ParticleKinds =
        ["none", "pollen", "dust", "spores", "snow", "ash", "rain"];
}

/// <summary>One row of a biome's weather table.</summary>
public sealed record WeatherChance(string Type, float Weight);

/// <summary>
/// The single source of truth for how the world looks; any client reads the same
/// data and derives the same light.
/// </summary>
public sealed record LightKeys(
    string[] Fog,        // fog colour sampled by time-of-day, 8 entries
    float[]  FogDensity, // multiplier on AtmosphereDef.FogDensity, 8 entries
    string[] SunFog,     // sun-side fog colour, 8 entries
    string[] Sun,        // sun colour, 8 entries
    string   AmbientNight,
    string   AmbientDay,
    float    IntensityDay,
    float    IntensityNight);

/// <summary>One weather type in world data.</summary>
public sealed record WeatherDef(
    string Id,
    string Name,
    float  Fog,            // 0..1 additive
    float  Light,          // 0..1, negative darkens
    float  Wind,           // 0..1
    string Particles,      // one of AtmosphereDef.ParticleKinds
    float  ParticleAmount, // 0..1
    float  Wetness,        // 0..1, drives wet-surface response
    bool   Lightning,
    float  Mist = 0f);     // 0..1 morning-mist strength this weather produces
