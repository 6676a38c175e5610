/*
 * Checks how built pieces hold each other up. A hut blueprint is expanded onto ground, recorded in
 * a WorldChanges, and the pieces are handed to Support, which decides what is unsupported. The
 * tests also check how far support reaches along a floor, when a piece is due to crumble, what a
 * piece salvages for and where a dropped thing lands. The game data and the flat ground function
 * are shared by every test.
 */
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Tests;

public class BuildingSupportTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;
    static readonly Func<float, float, float> Flat = (x, z) => 0f;

    [Fact]
    public void AHouseIsLaidOnFoundationsStackedDownToTheGroundAndStands()
    {
        // The ground rises half a metre per metre along x, so a foundation stack on the low side
        // must reach further down than one on the high side.
        Func<float, float, float> slope = (x, z) => x * 0.5f;
        var house = Blueprints.Expand(D, D.Blueprints["hut"], 0, 0, 0, slope);
        var foundation = D.BuildingPieces["stone_foundation"];
        // Foundation pieces are grouped by their (X, Z) column, so each group is one stack.
        var courses = house.Where(p => p.Item == "stone_foundation").GroupBy(p => (p.X, p.Z)).ToList();

        Assert.Equal(4, courses.Count);
        Assert.All(courses, stack =>
        {
            // Every stack tops out at 1.2 however low its ground is, so the floor laid on the
            // stacks is level.
            Assert.Equal(1.2f, stack.Max(p => Support.BoundsOf(foundation, p).MaxY), 0.01f);
            // The floor sits 0.2 over the highest ground and the lowest course reaches the lowest.
            Assert.True(stack.Min(p => Support.BoundsOf(foundation, p).MinY) <= slope(stack.Key.X - 1, 0));
        });
        // Pieces other than foundations number the blueprint's count less four, so only
        // foundations are multiplied by the slope.
        Assert.Equal(D.Blueprints["hut"].Pieces.Count - 4, house.Count(p => p.Item != "stone_foundation"));

        // A quarter turn, centred at (10, 20) on flat ground.
        var turned = Blueprints.Expand(D, D.Blueprints["hut"], 10, 20, MathF.PI / 2, Flat);
        var door = Assert.Single(turned, p => p.Item == "wood_door");
        // The door ends up at (12, 19), an offset of (+2, −1) from the centre after the turn.
        Assert.Equal(12f, door.X, 0.01f);
        Assert.Equal(19f, door.Z, 0.01f);

        var changes = new WorldChanges();
        foreach (var p in house) changes.AddPiece(p.Item, p.X, p.Y, p.Z, p.RotationY);
        // Laid out on the same slope that shaped it, the house has nothing unsupported.
        Assert.Empty(Support.Unsupported(D, changes.Pieces, slope));
    }

    [Fact]
    public void TakingDownTheWallsBringsDownTheRoofButOneWallLessDoesNot()
    {
        var changes = new WorldChanges();
        foreach (var p in Blueprints.Expand(D, D.Blueprints["hut"], 0, 0, 0, Flat))
            changes.AddPiece(p.Item, p.X, p.Y, p.Z, p.RotationY);
        var walls = changes.Pieces.Where(p => p.Item is "wood_wall" or "wood_door").Select(p => p.Id).ToList();
        var roof = changes.Pieces.Where(p => p.Item is "thatch_roof" or "wood_gable").Select(p => p.Id).Order().ToList();

        // With one wall gone, the rest of the walls still carry the roof.
        changes.RemovePiece(walls[0]);
        Assert.Empty(Support.Unsupported(D, changes.Pieces, Flat));

        foreach (var id in walls) changes.RemovePiece(id);
        // With all the walls and the door gone, exactly the roof and gable pieces are unsupported.
        Assert.Equal(roof, Support.Unsupported(D, changes.Pieces, Flat).Order());
    }

    [Fact]
    public void AFloorReachingOutLosesSupportAndItsFarEndCrumblesOnceDue()
    {
        var changes = new WorldChanges();
        changes.AddPiece("stone_foundation", 0, 0.15f, 0, 0);
        // Five floors run out in 2 m steps from a single foundation at the origin.
        var floors = Enumerable.Range(1, 5).Select(i => changes.AddPiece("wood_floor", 2 * i, 1.05f, 0, 0).Id).ToList();

        var shares = Support.Compute(D, changes.Pieces, Flat);
        var along = floors.Select(id => shares[id]).ToList();
        Assert.Equal(1f, along[0]);
        // Support falls, or stays level, with each floor further out. Only the fifth floor is
        // unsupported.
        Assert.Equal(along.OrderDescending(), along);
        Assert.True(along[3] > 0);
        Assert.Equal([floors[4]], Support.Unsupported(D, changes.Pieces, Flat));
        // The same floor placed alone at x = 12 has no support, and it counts as fully supported
        // only when anchored.
        Assert.Equal(0f, Support.Of(D, "wood_floor", new Placement(12, 1.05f, 0, 0, ""), changes.Pieces, Flat));
        Assert.Equal(1f, Support.Of(D, "wood_floor", new Placement(12, 1.05f, 0, 0, ""), changes.Pieces, Flat, anchored: true));

        var crumbling = new Crumbling();
        // The piece is not yet due at 10, or at 10.5 when it is left out of the list. It becomes
        // due at 12, after staying unsupported.
        Assert.Empty(crumbling.Due([floors[4]], 10));
        Assert.Empty(crumbling.Due([], 10.5));
        Assert.Empty(crumbling.Due([floors[4]], 11));
        Assert.Equal([floors[4]], crumbling.Due([floors[4]], 12));

        Assert.Equal(new Dictionary<string, int> { ["wood"] = 2 }, Support.Salvage(D, "wood_floor"));
        Assert.Equal(1.2f, Support.LandingHeight(D, changes.Pieces, 4, 3, 0, Flat), 0.01f);
        Assert.Equal(0f, Support.LandingHeight(D, changes.Pieces, 4, 0.5f, 0, Flat));
    }
}
