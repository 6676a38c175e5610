using System;
using System.Linq;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>How much snow lies on the ground, kept by simulating rather than sampling. Falling snow is accumulated and melted step by step over the last forty minutes of weather.</summary>
public sealed class SnowCover(Func<BiomeDef, double, WeatherSample> weatherAt)
{
    /// <summary>
    /// Each call starts from bare ground and takes 2400 / 20 = 120 steps, so snow older than forty
    /// minutes is forgotten.
    /// </summary>
    public const double LookBackSeconds = 2400, StepSeconds = 20;

    /// <summary>Seconds of full snowfall per metre of cover, seconds to melt a metre at the freeze line, and the deepest cover in metres.</summary>
    public const float FillSeconds = 240, MeltSeconds = 450, MaxDepth = 2;
    /// <summary>How far a snowfall lowers the freeze line.</summary>
    public const float StormCold = 10;

    /// <summary>Depth in metres at a point of ground height <paramref name="height"/>.</summary>
    public float Depth(BiomeDef biome, float height, double now) => Depths(biome, new[] { height }, now)[0];

    /// <summary>Every point of a profile at once; the weather is sampled once per step for all of them.</summary>
    public float[] Depths(BiomeDef biome, System.Collections.Generic.IReadOnlyList<float> heights, double now)
    {
        var result = new float[heights.Count];
        // Biomes whose freeze line is above 500 never get snow.
        if (biome.FreezeHeight > 500) return result;
        for (double t = now - LookBackSeconds; t < now; t += StepSeconds)
        {
            (float fill, float cold, bool sunny) = Falling(weatherAt(biome, t));
            for (int i = 0; i < heights.Count; i++)
            {
                float h = heights[i];
                // During full snowfall a freeze line of 30 drops to 20.
                float lineAt = biome.FreezeHeight - cold;
                // Full fall adds 20 / 240 m per step. Melting is measured against the unlowered
                // freeze line. It runs twice as fast under rain or snow below the line, and half
                // again as fast in clear weather.
                result[i] = h >= lineAt && fill > 0
                    ? result[i] + fill * (float)StepSeconds / FillSeconds
                    : MathF.Max(0, result[i] - MeltRate(biome.FreezeHeight, h) * (float)StepSeconds * (fill > 0 ? 2 : sunny ? 1.5f : 1));
                result[i] = Math.Clamp(result[i], 0, MaxDepth);
            }
        }
        return result;
    }

    /// <summary>Blends the current and the next weather, so a front arrives gradually.</summary>
    static (float Fill, float Cold, bool Sunny) Falling(WeatherSample s)
    {
        float fill = Amount(s.Current) + (Amount(s.Next) - Amount(s.Current)) * s.Blend;
        float cold = Colder(s.Current) + (Colder(s.Next) - Colder(s.Current)) * s.Blend;
        // Whichever weather outweighs the other in the blend decides whether it is clear.
        WeatherDef bright = s.Blend > 0.5f ? s.Next : s.Current;
        return (fill, cold, bright.Id == "clear");
    }

    /// <summary>Rain and snow both count as falling; other weather lays nothing.</summary>
    internal static float Amount(WeatherDef w) => w.Particles is "rain" or "snow" ? w.ParticleAmount : 0;

    /// <summary>Snowfall lowers the freeze line; other weather does not.</summary>
    internal static float Colder(WeatherDef w) => w.Particles == "snow" ? StormCold : 0;

    /// <summary>Melts faster below the freeze line and slower above it.</summary>
    static float MeltRate(float lineHeight, float h)
    {
        float rate = 1f / MeltSeconds;
        // At the line a metre takes 450 s to melt. Melting runs half as fast 15 m above it and
        // twice as fast 6 m below it.
        return h >= lineHeight ? rate / (1 + (h - lineHeight) / 15) : rate * (1 + (lineHeight - h) / 6);
    }

    /// <summary>The lowest height, from 0 to 60, where the cover reaches fifteen centimetres, interpolated between samples; 1000 when it never does. <paramref name="top"/> is the deepest cover on the profile.</summary>
    public float SnowLine(BiomeDef biome, double now, out float top)
    {
        float[] heights = Enumerable.Range(0, 61).Select(i => (float)i).ToArray();
        float[] depths = Depths(biome, heights, now);
        top = depths.Max();
        for (int i = 0; i < depths.Length; i++) if (depths[i] >= 0.15f)
        {
            // No interpolation when there is no shallower sample just below.
            if (i == 0 || depths[i - 1] >= depths[i]) return heights[i];
            // Depths of 0.1 at 20 and 0.2 at 21 give 20.5.
            return heights[i - 1] + (0.15f - depths[i - 1]) / (depths[i] - depths[i - 1]) * (heights[i] - heights[i - 1]);
        }
        return 1000;
    }
}
