/*
 * DevCommand.Parse turns a console line into a command. It ignores case and surrounding
 * whitespace, fills Text, Amount, Number or Point depending on the word, and reports a bad line by
 * setting Error rather than failing.
 */
using Valhalla.Core.Dev;

namespace Valhalla.Core.Tests;

public class DevCommandTests
{
    [Theory]
    [InlineData("god"), InlineData("free"), InlineData("fast"), InlineData("heal"), InlineData("help")]
    public void BareWordsParse(string word)
    {
        // The word is padded and upper-cased, and Name still comes back trimmed and lower-case.
        var command = DevCommand.Parse("  " + word.ToUpperInvariant() + " ");
        Assert.Null(command.Error);
        Assert.Equal(word, command.Name);
    }

    [Fact]
    public void WordsWithArgumentsParse()
    {
        // "Wood:5" gives text "wood" and amount 5. For hour, "22,5" reads as 22.5; for tp,
        // "100,-30" is a point. The comma's meaning therefore depends on the word, and tp with a
        // name collapses runs of spaces.
        var give = DevCommand.Parse("give Wood:5");
        Assert.Equal(("wood", 5), (give.Text, give.Amount));
        Assert.Equal(22.5f, DevCommand.Parse("hour 22,5").Number);
        Assert.Equal("storm", DevCommand.Parse("weather Storm").Text);
        Assert.Equal((100f, -30f), DevCommand.Parse("tp 100,-30").Point);
        Assert.Equal("old farm", DevCommand.Parse("tp  old   farm").Text);
        var spawn = DevCommand.Parse("spawn boar:3");
        Assert.Equal(("boar", 3), (spawn.Text, spawn.Amount));
    }

    /// <summary>
    /// Each line is refused: an unknown word, an empty line, give with no argument, a zero amount,
    /// hour 25, and spawn 13 (spawn boar:3 above is accepted).
    /// </summary>
    [Theory]
    [InlineData("dance"), InlineData(""), InlineData("give"), InlineData("give wood:0"), InlineData("hour 25"), InlineData("spawn boar:13")]
    public void BadLinesAreRefused(string line) => Assert.NotNull(DevCommand.Parse(line).Error);
}
