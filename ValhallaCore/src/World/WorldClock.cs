using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>The day/night cycle and time scale: a day of 24 hours lasts DayLengthSeconds of real time at TimeScale 1.
/// The sun is stretched to stay above the horizon for much longer than it is below it.</summary>
public sealed class WorldClock
{
    public const float MaxSunElevation = 45f;

    public WorldClock(float startHours = 8f, float dayLengthSeconds = 1200f)
    {
        Hours = Wrap(startHours);
        TimeScale = 1f;
        DayLengthSeconds = dayLengthSeconds;
    }

    public float Hours { get; private set; }
    public float TimeScale { get; set; }
    public float DayLengthSeconds { get; }
    public double ElapsedSeconds { get; private set; }

    public void Advance(float seconds)
    {
        // At the default 1200 s day, one second at TimeScale 1 moves the clock 0.02 hours.
        Hours = Wrap(Hours + seconds * TimeScale * 24f / DayLengthSeconds);
        // Counts scaled time, so it speeds up or slows down with TimeScale just as Hours does.
        ElapsedSeconds += seconds * TimeScale;
    }

    public void Set(float hours) => Hours = Wrap(hours);

    /// <summary>Takes over the server's clock as a whole: its hours, its total elapsed time and its time scale.</summary>
    public void Sync(float hours, double elapsedSeconds, float timeScale)
    {
        Hours = Wrap(hours);
        ElapsedSeconds = elapsedSeconds;
        TimeScale = timeScale;
    }

    /// <summary>0 at midnight, a quarter at sunrise, half at noon, three-quarters at sunset.
    /// The hours from 3.6 to 20.4 are stretched over the sun's time above the horizon, so the day is long and the night short.</summary>
    public float SunFraction => Rescale(Hours / 24f);

    /// <summary>The sun's position in the stretched day, in hours.</summary>
    public float SunHours => SunFraction * 24f;

    /// <summary>Radians: 0 at sunrise, π/2 at noon, π at sunset, 3π/2 at midnight.</summary>
    public float Phase => (SunFraction - 0.25f) * MathF.Tau;

    /// <summary>Sun position: rises in the east, stands at MaxSunElevation at noon, sets in the west, and dips below the horizon at night.</summary>
    public Vector3 SunDirection
    {
        get
        {
            float p = Phase;
            float tilt = 0.7853982f; // 45 degree declination keeps shadows from falling straight back down at noon
            // Y is sin(p)·sin 45°, so the sun peaks at 45° elevation at noon and the moon,
            // opposite, at midnight.
            float x = MathF.Cos(p), horizontal = MathF.Sin(p);
            return new Vector3(x, horizontal * MathF.Sin(tilt), horizontal * MathF.Cos(tilt));
        }
    }

    public Vector3 MoonDirection => -SunDirection;
    /// <summary>The sun's height above the horizon in degrees.</summary>
    public float SunElevationDegrees =>
        MathF.Asin(MathF.Max(-1f, MathF.Min(1f, SunDirection.Y))) * 180f / MathF.PI;

    /// <summary>0..1, 1 in full daylight.</summary>
    public float Daylight => TerrainNoise.SmoothStep(-4f, 6f, SunElevationDegrees);
    /// <summary>0..1, 1 under a clear night sky.</summary>
    public float Night => TerrainNoise.SmoothStep(-2f, -10f, SunElevationDegrees);
    /// <summary>Warmth near the horizon, 1 at a low sun, 0 once it climbs.</summary>
    public float Golden => 1 - TerrainNoise.SmoothStep(5f, 25f, SunElevationDegrees);

    /// <summary>The four light modes, weighted so they always sum to one: night around midnight, dawn around sunrise,
    /// day around noon and dusk around sunset.</summary>
    public (float Night, float Dawn, float Day, float Dusk) TimeWeights()
    {
        float f = SunFraction;
        // Night is 1 at midnight, fades to 0 at sunrise and returns from sunset. Day peaks at noon
        // and is 0 at sunrise and sunset. The square roots widen both plateaus.
        float night = MathF.Sqrt(MathF.Max(1 - Rise(f / 0.25f), Rise((f - 0.75f) / 0.25f)));
        float day = MathF.Sqrt(Rise(1 - MathF.Abs(f - 0.5f) / 0.25f));
        // Dawn peaks just after sunrise at 0.26 and spans 0.21 to 0.32. Dusk mirrors it at 0.74
        // over 0.68 to 0.79.
        float dawn = ModeWeight(f, 0.26f, 0.05f, 0.06f);
        float dusk = ModeWeight(f, 0.74f, 0.06f, 0.05f);
        float total = night + dawn + day + dusk;
        // Guards the division should every weight come out zero.
        return total <= 0 ? (1, 0, 0, 0) : (night / total, dawn / total, day / total, dusk / total);
    }
    internal static float Rise(float v) => MathF.Max(0, MathF.Min(1, v));
    internal static float ModeWeight(float f, float at, float rise, float fall) =>
        f < at ? Rise(1 - (at - f) / rise) : Rise(1 - (f - at) / fall);
    /// <summary>
    /// Clock fractions 0.15 to 0.85 (3.6 h to 20.4 h) map onto 0.25 to 0.75, so the sun is up for
    /// 16.8 clock hours. For example, 6 h gives 0.321, noon stays 0.5 and 2 h gives 0.139.
    /// </summary>
    static float Rescale(float f) =>
        f is >= 0.15f and <= 0.85f
            ? 0.25f + (f - 0.15f) / 0.7f * 0.5f
            : f < 0.5f
                ? f / 0.15f * 0.25f
                : 0.75f + (f - 0.85f) / 0.15f * 0.25f;
    /// <summary>
    /// Handles negative input: -1 becomes 23.
    /// </summary>
    static float Wrap(float hours) => (hours % 24f + 24f) % 24f;
}
