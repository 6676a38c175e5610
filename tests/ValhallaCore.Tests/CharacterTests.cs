/*
 * Checks the character roster behind the welcome menu. It covers creating, saving to JSON, loading
 * and removing characters, and refusing bad names. It also checks that a look is encoded as one
 * number and decoded back to the same appearance.
 */
using Valhalla.Core.Characters;

namespace Valhalla.Core.Tests;

public class CharacterTests
{
    static readonly AppearanceDef Def = Data.Game.Appearance;

    [Fact]
    public void TheWelcomeMenuCreatesSavesAndDeletesCharacters()
    {
        var roster = new CharacterRoster();

        // The padded name is trimmed to "Ulf", and the first character takes the given firstId.
        var ulf = roster.Create("  Ulf ", "woman", Def, 7, firstId: "machine");
        var astrid = roster.Create("Astrid", "man", Def, 8, firstId: "machine");

        Assert.Equal(("machine", "Ulf"), (ulf.Id, ulf.Name));
        // The second character gets another id, even though the same firstId was passed.
        Assert.NotEqual("machine", astrid.Id);
        // Last is the character created most recently.
        Assert.Equal(astrid.Id, roster.Last);
        var look = Appearance.FromLook(Def, ulf.Look);
        Assert.Equal(("woman", "none"), (look.Body, look.Beard));
        Same(Appearance.NewCharacter(Def, "woman", 7), look);

        var loaded = CharacterRoster.FromJson(roster.ToJson());
        Assert.Equal(roster.Characters, loaded.Characters);
        Assert.Equal(astrid.Id, loaded.LastPlayed?.Id);

        loaded.Remove(astrid.Id);
        // Removing the last-played character falls back to the one that remains. With none left,
        // Last is null.
        Assert.Equal(ulf.Id, loaded.Last);
        loaded.Remove(ulf.Id);
        Assert.Null(loaded.Last);
        // Malformed JSON gives an empty roster instead of throwing.
        Assert.Empty(CharacterRoster.FromJson("{ not json").Characters);
    }

    [Fact]
    public void ABadNameIsRefused()
    {
        var roster = new CharacterRoster();
        roster.Create("Ulf", "man", Def, 1);

        Assert.Equal("Skriv ett namn.", roster.Problem("   "));
        Assert.NotNull(roster.Problem(new string('a', CharacterRoster.MaxNameLength + 1)));
        // The length limit applies after trimming, and the duplicate check ignores case and
        // surrounding spaces.
        Assert.Null(roster.Problem($"  {new string('a', CharacterRoster.MaxNameLength)}  "));
        Assert.Equal("Det namnet finns redan.", roster.Problem(" uLF "));
        // Create throws on a duplicate name and adds nothing.
        Assert.Throws<ArgumentException>(() => roster.Create("ULF", "man", Def, 2));
        Assert.Single(roster.Characters);
    }

    [Fact]
    public void AChangedLookTravelsAsOneNumberAndIsKeptInTheRoster()
    {
        // Across 200 seeds and every body, a new character's code is negative and decodes to the
        // same appearance.
        for (uint seed = 0; seed < 200; seed++)
            foreach (var body in Appearance.Bodies)
            {
                var look = Appearance.NewCharacter(Def, body, seed);
                var code = look.Encode(Def);
                Assert.True(code < 0);
                Same(look, Appearance.FromLook(Def, code));
            }
        // A non-negative number decodes as the appearance generated from that seed.
        Same(Appearance.Generate(Def, 42), Appearance.FromLook(Def, 42));

        var roster = new CharacterRoster();
        var ulf = roster.Create("Ulf", "man", Def, 1);
        var changed = Appearance.NewCharacter(Def, "woman", 5).Encode(Def);
        roster.SetLook(ulf.Id, changed);
        // An unknown id is ignored.
        roster.SetLook("nobody", 3);
        Assert.Equal(ulf with { Look = changed }, Assert.Single(roster.Characters));
    }

    static void Same(Appearance expected, Appearance actual)
    {
        Assert.Equal((expected.Hair, expected.Beard, expected.Headwear, expected.Cloak, expected.LongTunic, expected.Body),
            (actual.Hair, actual.Beard, actual.Headwear, actual.Cloak, actual.LongTunic, actual.Body));
        // Colours are compared sorted by key, so their order does not matter.
        Assert.Equal(expected.Colors.OrderBy(kv => kv.Key), actual.Colors.OrderBy(kv => kv.Key));
    }
}
