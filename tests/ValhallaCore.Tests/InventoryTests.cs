/*
 * Covers what is worn and held, and bag room. DressNewcomer fills the starting slots and FitBag
 * sets Inventory.Capacity from the worn bag. Wear returns a new slot map and leaves the one it was
 * given alone. Hand chooses the held item. Inventory.Add returns how much fit and keeps the rest
 * in Overflow until TakeOverflow. Free mode gives unlimited room and crafts without taking inputs.
 */
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Tests;

public class InventoryTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void ClothesAndBagsAreWornInTheirSlotsAndToolsAndWeaponsAreHeld()
    {
        var inventory = new Inventory();
        var worn = Rules.DressNewcomer(D, inventory);
        Rules.FitBag(D, inventory, worn);
        Assert.Equal(["bag", "chest", "feet", "legs"], worn.Keys.Order());
        // The leather pouch gives 12 slots.
        Assert.Equal((12, "leather_pouch"), (inventory.Capacity, inventory.Bag));

        Assert.Equal("offhand", Rules.WornSlot(D.Items["wooden_shield"]));
        Assert.False(Rules.CanHold(D.Items["wooden_shield"]));
        Assert.Null(Rules.WornSlot(D.Items["club"]));
        Assert.True(Rules.CanHold(D.Items["club"]) && Rules.CanHold(D.Items["stone_axe"]));
        Assert.False(Rules.CanHold(D.Items["linen_tunic"]));

        // Wearing an unowned satchel returns the same slots. Once it is owned, the result holds
        // the satchel with 16 slots, while the original map still shows the pouch.
        Assert.Equal(worn, Rules.Wear(D, inventory, worn, "satchel"));
        inventory.Add("satchel");
        var satchel = Rules.Wear(D, inventory, worn, "satchel");
        Assert.Equal("satchel", satchel["bag"]);
        Assert.Equal(16, Rules.BagSlots(D, satchel));
        Assert.Equal("leather_pouch", worn["bag"]);
        // Wearing the satchel that is already worn takes it off and falls back to NoBagSlots.
        Assert.Equal(Rules.NoBagSlots, Rules.BagSlots(D, Rules.Wear(D, inventory, satchel, "satchel")));

        inventory.Remove(new Dictionary<string, int> { ["linen_tunic"] = 1 });
        // A worn item that leaves the inventory drops out of StillWorn.
        Assert.DoesNotContain("chest", Rules.StillWorn(inventory, satchel).Keys);

        inventory.Add("club");
        Assert.Equal("club", Rules.Hand(D, inventory, "club"));
        // Asking for an axe falls back to the club until a stone_axe is owned; an unowned bow
        // gives null.
        Assert.Equal("club", Rules.Hand(D, inventory, "club", usedTool: "axe"));
        inventory.Add("stone_axe");
        Assert.Equal("stone_axe", Rules.Hand(D, inventory, "club", usedTool: "axe"));
        Assert.Null(Rules.Hand(D, inventory, "bow"));
    }

    [Fact]
    public void AFullBagTakesOnlyWhatFitsAndSpillsTheRest()
    {
        var inventory = new Inventory();
        Rules.FitBag(D, inventory, Rules.DressNewcomer(D, inventory));
        // With the clothes removed, all 12 slots are free, so the room for wood is 12 stacks.
        inventory.Remove(new Dictionary<string, int> { ["linen_tunic"] = 1, ["linen_trousers"] = 1, ["leather_boots"] = 1 });
        var stack = D.Items["wood"].Stack;

        Assert.Equal(12 * stack, inventory.Room("wood"));
        inventory.Add("wood", 11 * stack);
        inventory.Add("stone", stack - 20);
        // 11 stacks of wood leave one slot, which the stone only part fills: no room for more
        // wood, 20 for stone.
        Assert.Equal((0, 20), (inventory.Room("wood"), inventory.Room("stone")));

        // Of 25 stone, 20 fit; the other 5 wait in Overflow, and taking them empties it.
        Assert.Equal(20, inventory.Add("stone", 25));
        Assert.Equal(new Dictionary<string, int> { ["stone"] = 5 }, inventory.TakeOverflow());
        Assert.Empty(inventory.Overflow);
        Assert.Equal(stack, inventory.Count("stone"));

        Rules.FitBag(D, inventory, null);
        // Without a bag the capacity drops, and the items already held leave no room for a new
        // kind.
        Assert.Equal(0, inventory.Room("flint"));
    }

    [Fact]
    public void InFreeModeNothingCostsAnything()
    {
        var inventory = new Inventory { Free = true, Capacity = 1 };
        var recipe = D.Recipes["water_mill"];

        // Capacity 1 is ignored: room is int.MaxValue.
        Assert.Equal(int.MaxValue, inventory.Room("wood"));
        // One line is still reported missing, yet the craft at the workbench succeeds.
        Assert.Single(Rules.Missing(D, recipe, inventory, []));
        Assert.True(Rules.Craft(D, recipe, inventory, new SkillSet(), ["workbench"]).Ok);
        Assert.Equal(1, inventory.Count("water_mill"));
        // The mill is added and no wood was needed or taken.
        Assert.Equal(0, inventory.Count("wood"));
    }
}
