/*
 * Checks the clock, weather, lightning and snow that peers compute for themselves. WorldClock
 * advances at 1200 seconds per day, scales, syncs and sets the sun angle. WeatherSystem gives
 * equal results for equal seeds, hands Next on to Current at each period and obeys Override.
 * Lightning.Between yields the same strikes however the time is split. SnowCover puts the snow
 * line from the weather it reads.
 */
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class WorldTimeTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void TheClockRunsADayIn1200SecondsFasterWhenSpedUpAndWraps()
    {
        var clock = new WorldClock(23);
        clock.Advance(60);
        // 24 hours over 1200 s is 0.02 h per second, so 60 s adds 1.2 h: 23 + 1.2 = 24.2, which
        // wraps to 0.2.
        Assert.Equal((0.2f, 60d), (MathF.Round(clock.Hours, 3), clock.ElapsedSeconds));

        clock.TimeScale = 60;
        clock.Advance(10);
        // At scale 60, a 10 s step counts as 600 s: elapsed becomes 660, and hours become 0.2 + 12
        // = 12.2.
        Assert.Equal((12.2f, 660d), (MathF.Round(clock.Hours, 3), clock.ElapsedSeconds));

        var client = new WorldClock();
        client.Sync(clock.Hours, clock.ElapsedSeconds, clock.TimeScale);
        Assert.Equal((clock.Hours, clock.ElapsedSeconds, 60f), (client.Hours, client.ElapsedSeconds, client.TimeScale));
        // Negative hours wrap backwards, so -1 becomes 23, which is before sunrise.
        client.Set(-1);
        Assert.Equal(23f, client.Hours);
        Assert.True(client.SunElevationDegrees < 0);
        // The sun sits on the horizon at 3.6 h and reaches MaxSunElevation at noon.
        Assert.Equal(0f, new WorldClock(3.6f).SunElevationDegrees, 0.01f);
        Assert.Equal(WorldClock.MaxSunElevation, new WorldClock(12).SunElevationDegrees, 0.01f);
    }

    [Fact]
    public void EveryPeerWorksOutTheSameWeatherFromTheSeedAndTime()
    {
        var meadows = D.Biomes["meadows"];
        var host = new WeatherSystem(D, 7);
        var client = new WeatherSystem(D, 7);
        // Three hundred times, 97 s apart, span 0 to 29003 s.
        var times = Enumerable.Range(0, 300).Select(i => i * 97.0).ToList();

        Assert.All(times, t => Assert.Equal(host.At(meadows, t), client.At(meadows, t)));
        // Only one time needs to differ to show that seed 8 gives other weather.
        Assert.Contains(times, t => host.At(meadows, t).Current != new WeatherSystem(D, 8).At(meadows, t).Current);
        Assert.All(times, t => Assert.Contains(meadows.Weather, w => w.Type == host.At(meadows, t).Current.Id));

        var period = WeatherSystem.PeriodSeconds;
        // At a period boundary Blend is 0, and that period's Next becomes Current at the following
        // boundary.
        Assert.Equal(0f, host.At(meadows, 5 * period).Blend);
        Assert.Equal(host.At(meadows, 5 * period).Next, host.At(meadows, 6 * period).Current);
        // Lightning follows Current at the start of a period and Next one second before it ends.
        Assert.Equal(host.At(meadows, 5 * period).Current.Lightning, host.LightningAt(meadows, 5 * period));
        Assert.Equal(host.At(meadows, 5 * period).Next.Lightning, host.LightningAt(meadows, 6 * period - 1));

        // Override forces the weather whatever the seed and time.
        host.Override = "storm";
        Assert.True(host.LightningAt(meadows, 12));
        host.Override = "clear";
        Assert.False(host.LightningAt(meadows, 12));
    }

    [Fact]
    public void LightningStrikesTheSameWhetherTheTimeIsReadInOneSpanOrInSeveral()
    {
        const uint seed = 12345;
        var (x, z, range) = (300f, -200f, 180f);
        // Every strike must fall in [0, 20000) and within 180 of (300, -200).
        var whole = Lightning.Between(seed, 0, 20000, x, z, range);

        Assert.NotEmpty(whole);
        Assert.All(whole, s => Assert.True(s.Time is >= 0 and < 20000
            && (s.X - x) * (s.X - x) + (s.Z - z) * (s.Z - z) <= range * range));
        // Splitting at 7777.7 and 12500 must give the same strikes, so spans that meet at their
        // ends lose or repeat none; an empty span gives none.
        var pieces = new[] { (0d, 7777.7d), (7777.7d, 12500d), (12500d, 20000d) }
            .SelectMany(span => Lightning.Between(seed, span.Item1, span.Item2, x, z, range));
        Assert.Equal(whole.OrderBy(s => s.Time), pieces.OrderBy(s => s.Time));
        Assert.Empty(Lightning.Between(seed, 500, 500, x, z, range));
        Assert.NotEqual(whole, Lightning.Between(seed + 1, 0, 20000, x, z, range));
    }

    [Fact]
    public void SnowLiesAboveTheFreezeLineOnlyWhereAndWhileItSnows()
    {
        var weather = new WeatherSystem(D, 7) { Override = "snow" };
        // SnowCover reads the weather through the At method passed in, so the Override below
        // changes what it sees.
        var snow = new SnowCover(weather.At);
        var forest = D.Biomes["black_forest"];

        var line = snow.SnowLine(forest, 5000, out var top);
        // Under snow the line lies in the band 1 below FreezeHeight minus StormCold, with MaxDepth
        // at the top.
        Assert.InRange(line, forest.FreezeHeight - SnowCover.StormCold - 1, forest.FreezeHeight - SnowCover.StormCold);
        Assert.Equal(SnowCover.MaxDepth, top);
        // Two below the line, no snow lies.
        Assert.Equal(0f, snow.Depth(forest, line - 2, 5000));

        // Meadows under snow gives 1000, the same value the forest gives in clear weather with a
        // top of 0.
        Assert.Equal(1000f, snow.SnowLine(D.Biomes["meadows"], 5000, out _));
        weather.Override = "clear";
        Assert.Equal(1000f, snow.SnowLine(forest, 5000, out top));
        Assert.Equal(0f, top);
    }
}
