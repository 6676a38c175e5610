/*
 * Builds a small world state (a wall piece, a barrel with a store and a crop, a depleted node, a
 * dug spot, a cave rock, one player), writes it to JSON and reads it back. RestoreInto then fills
 * fresh WorldChanges, TerrainEdits and CaveGround objects. A save carrying a different version
 * number is refused with null.
 */
using System.Numerics;
using Valhalla.Core.Combat;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class SaveTests
{
    [Fact]
    public void AWorldsChangesAndAPlayerRoundTrip()
    {
        var changes = new WorldChanges();
        // plank_wall is written here and comes back as wood_wall, both as a piece and in the
        // player's inventory.
        changes.AddPiece("plank_wall", 2, 0.85f, 4, 0);
        var station = changes.Place("barrel", 1, 0, 1, 0);
        // The store and the crop are keyed by the id of the placed barrel.
        changes.Store(station.Id, 12).Add("wood", 7);
        changes.SetCrop(station.Id, new PlantedCrop("flax_seeds", 10, 600));
        // One hit on a one-hit node at time 0 with respawn 3600 leaves node 42 depleted after the
        // load.
        changes.Hit(42, 1, 0, 3600);
        var ground = new TerrainEdits();
        ground.Dig(3, 3, 1.5f, 1f);
        // The cave ground's height function returns 5 everywhere.
        var caves = new CaveGround((x, z) => 5f);
        caves.AddSolid(new RockSolid(9, [0, 1, 0, 6, 0, -1, 0, -4], [0, 4, 0, 2, 6, 2]));
        var inventory = new Inventory();
        inventory.Add("wood", 3);
        inventory.Add("plank_wall", 2);
        var skills = new SkillSet();
        skills.Gain("mining", 50);
        // Position (1, 2, 3), look 77, two classes and the held stone_axe.
        var players = new Dictionary<string, SavedPlayer>
        {
            ["anna"] = SaveGame.CapturePlayer(inventory, skills, 1, 2, 3, 77, new ClassChoice("warrior", "mage"), "stone_axe"),
        };

        // Seed 1337, clock at hour 14, and streams on.
        var json = SaveGame.Capture(1337, new WorldClock(14), changes, players, ground, caves, streams: true).ToJson();
        var loaded = SaveGame.FromJson(json);

        Assert.NotNull(loaded);
        Assert.Equal((1337, 14f, true), (loaded.Seed, loaded.Hours, loaded.Streams));
        var player = loaded.Players["anna"];
        Assert.Equal(("warrior", "mage", "stone_axe", 77), (player.MainClass, player.SecondClass, player.Hand, player.Look));
        Assert.Equal(2, player.Inventory["wood_wall"]);
        // The position is saved as a three-float array.
        Assert.Equal([1f, 2f, 3f], player.Position);

        var restored = new WorldChanges();
        var restoredGround = new TerrainEdits();
        var restoredCaves = new CaveGround((x, z) => 5f);
        loaded.RestoreInto(restored, restoredGround, restoredCaves);
        Assert.Equal("wood_wall", Assert.Single(restored.Pieces).Item);
        Assert.Equal(7, restored.Stores[station.Id].Count("wood"));
        Assert.Equal("flax_seeds", restored.Crops[station.Id].Seed);
        Assert.True(restored.IsDepleted(42));
        Assert.Equal(ground.OffsetAt(3, 3), restoredGround.OffsetAt(3, 3));
        Assert.True(restoredGround.OffsetAt(3, 3) < 0);
        var rock = Assert.Single(restoredCaves.Solids);
        // The restored rock contains the point (1, 5, 1): its distance there is negative.
        Assert.True(rock.Distance(new Vector3(1, 5, 1)) < 0);
    }

    [Fact]
    public void ASaveOfAnotherVersionIsRefused()
    {
        // Ground and caves are left out here, and the version field is rewritten from 1 to 2 so
        // that loading refuses it.
        var json = SaveGame.Capture(1, new WorldClock(), new WorldChanges(), []).ToJson().Replace("\"version\":1", "\"version\":2");
        Assert.Null(SaveGame.FromJson(json));
    }
}
