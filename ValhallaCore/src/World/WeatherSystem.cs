using System.Numerics;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>Each biome's weather changes on its own timetable, a pure function of world time and the seed, so every client agrees and nothing is synced.
/// Every period rolls one weather per biome, and the next period's weather is blended in as the period ends.</summary>
public sealed class WeatherSystem
{
    public const float PeriodSeconds = 360f;
    public const float ChangeSeconds = 45f;
    public const float AfterRainChance = 0.5f;
    public const float WindWander = 0.2f;
    public const float WindWanderSeconds = 170f;
    readonly GameData Data;
    readonly uint Seed;
    // Development switches, not gameplay: pin one weather type everywhere, or pin the wind to a compass heading (radians).
    public string? Override { get; set; }
    public float? WindOverride { get; set; }
    /// <summary>The wind's compass heading at a world time in radians, 0..2π.
    /// Each period holds one prevailing heading, glides towards the next as the period ends, and wanders a little besides.</summary>
    public float WindHeading(double worldSeconds)
    {
        if (WindOverride is float heading) return heading;
        // Floor rather than truncation keeps phase within 0..PeriodSeconds for negative world time
        // too.
        long period = (long)Math.Floor(worldSeconds / PeriodSeconds);
        float phase = (float)(worldSeconds - period * PeriodSeconds);
        float from = Prevailing(period), to = Prevailing(period + 1);
        // Takes the short way round. A move from 0.2 to 6.0 gives 5.8, which becomes -0.48, so the
        // wind backs through north instead of swinging almost a full turn.
        float difference = (to - from) % MathF.Tau;
        if (difference > MathF.PI) difference -= MathF.Tau;
        else if (difference < -MathF.PI) difference += MathF.Tau;
        // The glide covers the last ChangeSeconds of the period, 315 to 360 s. It ends exactly on
        // the next prevailing heading, so the heading never jumps at a period boundary.
        float glide = TerrainNoise.SmoothStep(ChangeSeconds * 7, PeriodSeconds, phase);
        // Adds up to ±0.2 rad on a 170 s cycle, and the seed offsets its phase.
        float wander = WindWander * MathF.Sin((float)(worldSeconds % WindWanderSeconds)
            / WindWanderSeconds * MathF.Tau + (Seed % 628) * 0.01f);
        float heading2 = (from + difference * glide + wander) % MathF.Tau;
        // % keeps the sign of a negative dividend, so a negative remainder is lifted into 0..2π.
        return heading2 < 0 ? heading2 + MathF.Tau : heading2;
    }
    public Vector2 WindDirection(double worldSeconds) { float a = WindHeading(worldSeconds); return new(MathF.Cos(a), MathF.Sin(a)); }
    /// <summary>
    /// Salt 78 differs from the weather roll's 77, so wind and weather are drawn independently.
    /// </summary>
    float Prevailing(long period) => TerrainNoise.Hash01((int)period, 78, Seed) * MathF.Tau;

    /// <summary>Whether the weather that dominates the blend right now carries lightning.</summary>
    public bool LightningAt(BiomeDef biome, double worldSeconds)
    {
        var weather = At(biome, worldSeconds);
        // The blend crosses 0.5 midway through the change window, so lightning switches there.
        return (weather.Blend < 0.5f ? weather.Current : weather.Next).Lightning;
    }
    public WeatherSystem(GameData data, uint seed) { Data = data; Seed = seed; }

    public WeatherSample At(BiomeDef biome, double worldSeconds)
    {
        // A pinned weather has nothing to blend towards.
        if (Override is string forced && Data.Weather.TryGetValue(forced, out var pinned)) return new(pinned, pinned, 0);
        long period = (long)Math.Floor(worldSeconds / PeriodSeconds);
        float phase = (float)(worldSeconds - period * PeriodSeconds);
        var current = Roll(biome, period);
        var next = Roll(biome, period + 1);
        return new(current, next, TerrainNoise.SmoothStep(ChangeSeconds * 7, PeriodSeconds, phase));
    }
    public float MistAt(BiomeDef biome, double worldSeconds, float hours, float dayLengthSeconds)
    {
        var weather = At(biome, worldSeconds);
        float mist = weather.Current.Mist + (weather.Next.Mist - weather.Current.Mist) * weather.Blend;
        float wet = weather.Current.Wetness + (weather.Next.Wetness - weather.Current.Wetness) * weather.Blend;
        float wind = weather.Current.Wind + (weather.Next.Wind - weather.Current.Wind) * weather.Blend;
        // Strong wind and dry air both damp the added mist: the first from 1 to 1.6, the second as
        // wetness goes from 0.3 to 0.6.
        float calm = 1 - TerrainNoise.SmoothStep(1f, 1.6f, wind);
        float humid = 1 - TerrainNoise.SmoothStep(0.3f, 0.6f, wet);
        // dayStart is world time counted in clock hours. The day index comes from the first moment
        // at or after it whose hour equals hours: dayStart 50.5 with hours 3 gives 51, day 2,
        // while hours 2 gives 74, day 3.
        double dayStart = worldSeconds * 24 / dayLengthSeconds;
        double hoursSince = ((hours - dayStart) % 24 + 24) % 24;
        int day = (int)Math.Floor((dayStart + hoursSince) / 24);
        // Mist has two roots: the ground's own morning fog, and the heavy air that stays behind when a storm breaks.
        float fog = 0, residual = 0;
        if (TerrainNoise.Hash01(day, 91, Seed) < biome.Atmosphere.MorningMist)
        {
            long period = (long)Math.Floor(worldSeconds / PeriodSeconds);
            // Morning fog only forms when the period before the current one was dry.
            bool dry = Roll(biome, period - 1).Wetness < 0.5f;
            // Fog rises from 2 to 5 o'clock and clears from 6.5 to 9, at a strength of 0.7 to 1.2.
            float rise = TerrainNoise.SmoothStep(2f, 5f, hours);
            float fade = 1 - TerrainNoise.SmoothStep(6.5f, 9f, hours);
            if (dry) fog = MathF.Min(rise, fade) * (0.7f + 0.5f * TerrainNoise.Hash01(day, 92, Seed));
        }
        // Looks back one period, then two, for a storm with wetness at or above 0.9 that has
        // already ended. A storm still running in a newer period stops the search.
        for (long period = (long)Math.Floor(worldSeconds / PeriodSeconds), back = 1; back <= 2; back++)
        {
            if (Roll(biome, period - back).Wetness < 0.9f) continue;
            if (Enumerable.Range(0, (int)back).Any(k => Roll(biome, period - k).Wetness >= 0.9f)) break;
            long stormPeriod = period - back;
            // Half of ended storms leave mist, decided once per storm period.
            if (TerrainNoise.Hash01((int)stormPeriod, 93, Seed) >= AfterRainChance) break;
            float strength = 0.7f + 0.5f * TerrainNoise.Hash01((int)stormPeriod, 94, Seed);
            // Counts seconds since the storm period ended. The mist holds fully for one clock hour
            // and is gone at four.
            double since = worldSeconds - (period - back + 1) * PeriodSeconds;
            residual = strength * (1 - TerrainNoise.SmoothStep(0.25f, 1,
                (float)(since / (4d / 24 * dayLengthSeconds))));
            break;
        }
        // Wind and wetness damp only the fog and residual mist, never the weather's own mist.
        return mist + (fog + residual) * calm * humid;
    }
    WeatherDef Roll(BiomeDef biome, long period)
    {
        // Honoured here too, so the look-backs in MistAt see the pinned weather.
        if (Override is string forced && Data.Weather.TryGetValue(forced, out var pinned)) return pinned;
        // Weighted pick: the roll is spent down through the choices in order.
        float roll = TerrainNoise.Hash01((int)period, 77, Seed) * biome.Weather.Sum(c => c.Weight);
        foreach (var choice in biome.Weather)
        {
            roll -= choice.Weight;
            if (roll <= 0) return Data.Weather[choice.Type];
        }
        // Catches a roll left just above zero by rounding. An empty weather list reaches [^1] and
        // throws.
        return Data.Weather[biome.Weather[^1].Type];
    }
}
