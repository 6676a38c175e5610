/*
 * Checks that the loaded data holds together: every id the game code names literally exists, and
 * every cross-reference between tables resolves to a loaded entry (recipe inputs, outputs and
 * stations, node yields and props, biome weather, building pieces, class abilities). The second
 * test checks that loading installs stack sizes and substitutes into Inventory's static state.
 */
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class DataTests
{
    /// <summary>
    /// Shared game data, loaded once.
    /// </summary>
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void EveryIdTheCodeNamesResolves()
    {
        // These item ids appear as literals in the game code. plank_wall must stay absent, because
        // SaveTests expects it to be read back as wood_wall.
        foreach (var item in new[] { "leather_pouch", "linen_tunic", "linen_trousers", "leather_boots", "stone", "flint", "wood_wall", "stone_foundation", "arrow", "water_mill", "garden_plot", "hammer" })
            Assert.True(D.Items.ContainsKey(item), item);
        Assert.False(D.Items.ContainsKey("plank_wall"));
        // Each tool type the code asks for must be carried by at least one item.
        foreach (var tool in new[] { "pickaxe", "hoe", "hammer", "axe" })
            Assert.Contains(D.Items.Values, i => i.ToolType == tool);
        Assert.True(D.Skills.ContainsKey("mining") && D.Skills.ContainsKey("building"));
        Assert.True(D.Creatures.ContainsKey("undead") && D.Creatures.ContainsKey("undead_archer"));
        Assert.True(D.Abilities.ContainsKey("shoot"));
        Assert.True(D.Biomes.ContainsKey("meadows") && D.Weather.ContainsKey("clear"));
        Assert.True(D.Blueprints.ContainsKey("hut") && D.Blueprints.ContainsKey("longhouse"));
        Assert.Contains(D.MasterMap.Places, p => p.Id == "start");
        Assert.True(D.Biomes.ContainsKey(D.MasterMap.Outside));

        foreach (var recipe in D.Recipes.Values)
            Assert.All(recipe.Inputs.Keys.Concat(recipe.Outputs.Keys).Append(recipe.Station ?? "wood"), id => Assert.True(D.Items.ContainsKey(id), id));
        foreach (var node in D.ResourceNodes.Values)
        {
            // The parsed result is discarded; this line can only fail by throwing.
            VegetationScatter.ParseKind(node.Prop);
            // A node with null Yields counts as having none.
            Assert.All(node.Yields ?? [], y => Assert.True(D.Items.ContainsKey(y.Item), y.Item));
        }
        foreach (var biome in D.Biomes.Values)
            Assert.All(biome.Weather, w => Assert.True(D.Weather.ContainsKey(w.Type), w.Type));
        foreach (var piece in D.BuildingPieces.Values)
            Assert.True(D.Items.ContainsKey(piece.Item) && D.BuildingMaterials.ContainsKey(piece.Material), piece.Item);
        foreach (var cls in D.Classes.Values)
            Assert.All(cls.Abilities.Append(cls.Signature), a => Assert.True(D.Abilities.ContainsKey(a), a));
    }

    [Fact]
    public void LoadingWiresTheStacksAndSubstitutes()
    {
        // StackOf and Substitutes are static and read what GameData.Load installed, so the stack
        // size must match the loaded item.
        Assert.Equal(D.Items["raw_meat"].Stack, Valhalla.Core.Gameplay.Inventory.StackOf("raw_meat"));
        Assert.NotNull(Valhalla.Core.Gameplay.Inventory.Substitutes);
    }
}
