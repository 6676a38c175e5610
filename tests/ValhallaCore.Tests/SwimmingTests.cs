/*
 * Checks how SwimRests gives stamina back on a 90 bar: nothing when full, 20, 10 and 0 from empty,
 * then 30 over three rests after each stroke until SwimRests.Most strokes, and 20 again after
 * Ashore.
 */
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Tests;

public class SwimmingTests
{
    [Fact]
    public void ASwimmerGetsAThirdOfTheBarBackPerRestForThreeRestsUntilAshore()
    {
        var rests = new SwimRests();
        float stamina = 0;
        // Each rest adds its gain to the running stamina, so the next call sees the bar the last
        // one left.
        float Rest()
        {
            var back = rests.Rest(stamina, 90, 20);
            stamina += back;
            return back;
        }

        Assert.Equal(0, rests.Rest(90, 90, 20));
        Assert.Equal(0, rests.Taken);
        Assert.Equal([20f, 10f, 0f], new[] { Rest(), Rest(), Rest() });
        for (var i = 0; i < SwimRests.Most - 1; i++)
        {
            rests.Stroke();
            stamina -= 30;
            Assert.Equal(30f, Rest() + Rest() + Rest());
        }
        rests.Stroke();
        Assert.Equal(0f, Rest());

        rests.Ashore();
        Assert.Equal(20f, Rest());
    }
}
