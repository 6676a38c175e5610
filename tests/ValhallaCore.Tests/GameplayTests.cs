/*
 * Runs crafting, building placement, milling, farming and storage against the loaded data. Each
 * check looks at both the returned result and the inventory counts afterwards, because these rules
 * take items from and put items into the Inventory they are given.
 */
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Tests;

public class GameplayTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void ARecipeIsCraftedOnlyAtItsStation()
    {
        var recipe = D.Recipes["bow"];
        var inventory = new Inventory();
        inventory.Add("wood", 5);
        inventory.Add("flax", 1);

        // With 5 wood, 1 flax and no stations nearby, two lines are missing: the station line
        // first, then a shortfall beginning with "1 ".
        var missing = Rules.Missing(D, recipe, inventory, []);
        Assert.Equal(2, missing.Count);
        Assert.EndsWith("i närheten", missing[0]);
        Assert.StartsWith("1 ", missing[1]);
        Assert.False(Rules.Craft(D, recipe, inventory, new SkillSet(), []).Ok);
        // The failed craft leaves the wood untouched.
        Assert.Equal(5, inventory.Count("wood"));

        inventory.Add("flax", 1);
        var crafted = Rules.Craft(D, recipe, inventory, new SkillSet(), ["workbench"]);
        Assert.True(crafted.Ok);
        // Counts go wood 5 to 1 and flax 2 to 0, so the bow consumes 4 wood and 2 flax and yields
        // one bow.
        Assert.Equal((1, 1, 0), (inventory.Count("bow"), inventory.Count("wood"), inventory.Count("flax")));
    }

    [Fact]
    public void APieceIsPlacedOnTheGroundAndTheSameSpotIsThenTaken()
    {
        var wall = D.BuildingPieces["wood_floor"];
        // The height function returns 0, so the piece is placed on flat ground at height 0.
        var placement = Building.Place(wall, (4.3f, 0f, 2.2f), (0, 1, 0), 0, [], D.BuildingPieces, (x, z) => 0f);
        var inventory = new Inventory();
        inventory.Add("wood_floor", 2);

        // The last two numeric arguments are the player's position: first the origin without a
        // hammer, then the spot itself, then 20 units away.
        Assert.Equal("Kräver byggklubba", Building.Problem(D, wall, placement, inventory, 0, 0, []));
        inventory.Add("hammer");
        Assert.Null(Building.Problem(D, wall, placement, inventory, placement.X, placement.Z, []));
        Assert.Equal("För långt bort", Building.Problem(D, wall, placement, inventory, placement.X + 20, placement.Z, []));
        var placed = new PlacedPiece(1, "wood_floor", placement.X, placement.Y, placement.Z, placement.RotationY);
        // A piece already placed at the same spot makes the placement occupied.
        Assert.Equal("Upptaget", Building.Problem(D, wall, placement, inventory, placement.X, placement.Z, [placed]));
    }

    [Fact]
    public void AMillTurnsGrainIntoFlour()
    {
        var mill = new MillStore();
        var inventory = new Inventory();
        inventory.Add("barley", 3);

        Assert.Equal(3, Milling.Load(D, mill, inventory));
        Assert.Equal(0, inventory.Count("barley"));
        // A tick with 0 as the first argument produces nothing, even over 100 seconds.
        Assert.False(Milling.Tick(D, mill, 0f, 100f));
        // 2.5 milling cycles yield 2 flour and leave 1 of the 3 grains, so only whole cycles
        // count.
        Assert.True(Milling.Tick(D, mill, 1f, D.Milling[0].Seconds * 2.5f));
        Assert.Equal((1, 2), (mill.GrainCount, mill.Flour["barley_flour"]));
        Assert.Equal(2, Milling.Take(mill, inventory)["barley_flour"]);
        Assert.Equal(2, inventory.Count("barley_flour"));
    }

    [Fact]
    public void ACropIsSownGrowsAndIsHarvested()
    {
        var inventory = new Inventory();
        var skills = new SkillSet();
        var random = new Random(1);
        // A null crop means sowing, which fails without seeds.
        Assert.False(Farming.Tend(D, null, inventory, skills, 0, 1200, random, "meadows").Ok);
        inventory.Add("flax_seeds");

        var sown = Farming.Tend(D, null, inventory, skills, 0, 1200, random, "meadows");
        Assert.True(sown.Ok);
        Assert.Equal(0, inventory.Count("flax_seeds"));
        var crop = sown.Crop!;

        // At half the grow time the crop is still growing, and the same crop object comes back.
        var growing = Farming.Tend(D, crop, inventory, skills, crop.GrowSeconds / 2, 1200, random, "meadows");
        Assert.Contains("växer", growing.Message);
        Assert.Same(crop, growing.Crop);

        // Past GrowSeconds the harvest succeeds, the returned crop is null (the plot is empty
        // again), and 2 to 3 flax are added.
        var harvest = Farming.Tend(D, crop, inventory, skills, crop.GrowSeconds + 1, 1200, random, "meadows");
        Assert.True(harvest.Ok);
        Assert.Null(harvest.Crop);
        Assert.InRange(inventory.Count("flax"), 2, 3);
    }

    [Fact]
    public void BarleyGrowsOnlyInItsBiome()
    {
        var inventory = new Inventory();
        inventory.Add("barley_seeds");
        var outcome = Farming.Tend(D, null, inventory, new SkillSet(), 0, 1200, new Random(1), "black_forest");
        Assert.False(outcome.Ok);
        Assert.Contains("växer inte här", outcome.Message);
        // The refused sowing keeps the seed.
        Assert.Equal(1, inventory.Count("barley_seeds"));
    }

    [Fact]
    public void StorageMovesOnlyWhatFitsAndKeepsTheRest()
    {
        var bag = new Inventory();
        bag.Add("wood", 30);
        var barrel = new Inventory { Capacity = 1 };

        // 30 wood keeping 10 leaves 20 to move, and all 20 fit in the barrel's one slot. An item
        // the bag lacks moves 0.
        Assert.Equal(20, Storage.Move(bag, barrel, "wood", 25, keep: 10));
        Assert.Equal((10, 20), (bag.Count("wood"), barrel.Count("wood")));
        Assert.Equal(0, Storage.Move(bag, barrel, "stone", 5));
    }
}
