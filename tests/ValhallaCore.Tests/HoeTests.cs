/*
 * Checks hoe terrain edits. Smooth pulls the ground toward a target height, strongest at the
 * centre and gone past the stroke radius. Raise lifts the ground stepwise toward a target.
 * PaintGround sets the ground material at a point. world.HeightAt includes the edits, while
 * GeneratedHeightAt is the untouched terrain they are measured against.
 */
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class HoeTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void LevellingPullsTheGroundToTheStruckHeightAndRaisingBuildsItUpAStepAtATime()
    {
        var world = TerrainGenerator.Create(D, 12345, false, false);
        var edits = world.Edits;
        var (x, z) = (40f, -120f);
        // The second spot lies 30 units away, farther than the 3 and 2 radii combined, so the two
        // edits do not overlap.
        var (ux, uz) = (x + 30, z);
        var ground = world.GeneratedHeightAt(x, z);

        // With these arguments the centre reaches the target exactly, 1.5 above the generated
        // ground.
        edits.Smooth(world, x, z, 3f, ground + 1.5f, 1f, 1f, false);
        edits.PaintGround(x, z, 3f, TerrainEdits.Earth, true);
        Assert.Equal(ground + 1.5f, world.HeightAt(x, z), 0.01f);
        // Two metres out the pull is only partial, and past the 3 m stroke there is none.
        Assert.InRange(world.HeightAt(x + 2, z) - world.GeneratedHeightAt(x + 2, z), 0.01f, 1.49f);
        Assert.Equal(world.GeneratedHeightAt(x + 4, z), world.HeightAt(x + 4, z), 0.01f);
        Assert.Equal(1f, edits.PaintAt(x, z, TerrainEdits.Earth));

        var low = world.GeneratedHeightAt(ux, uz);
        // A target below the ground leaves the height unchanged, so Raise does not lower ground.
        edits.Raise(world, ux, uz, 2f, low - 5, 1f, 0.1f);
        Assert.Equal(low, world.HeightAt(ux, uz), 0.01f);
        var steps = new List<float>();
        for (var i = 0; i < 3; i++)
        {
            edits.Raise(world, ux, uz, 2f, low + 0.5f, 1f, 0.1f);
            steps.Add(world.HeightAt(ux, uz) - low);
        }
        // Three identical calls leave the ground 1, 1.5 and 1.5 above the generated height: the
        // first call lifts 1, the second 0.5, the third nothing.
        Assert.Equal([1f, 1.5f, 1.5f], steps.Select(s => MathF.Round(s, 2)));
    }

    [Fact]
    public void PavingScrapesHigherGroundDownAndAPathDoesNotCoverIt()
    {
        var world = TerrainGenerator.Create(D, 12345, false, false);
        var edits = world.Edits;
        var (x, z) = (40f, -120f);
        var ground = world.GeneratedHeightAt(x, z);

        // With the last flag true, smoothing toward a higher target adds no offset at all, so this
        // stroke only scrapes down.
        edits.Smooth(world, x, z, 2.2f, ground + 1, 1f, 0.4f, true);
        Assert.All(edits.Offsets.Values, offset => Assert.Equal(0f, offset));
        edits.Smooth(world, x, z, 2.2f, ground - 1, 1f, 0.4f, true);
        edits.PaintGround(x, z, 2.2f, TerrainEdits.Paved, false);
        // Aiming 1 lower leaves the centre 0.4 lower, matching the 0.4 passed before the flag.
        Assert.Equal(ground - 0.4f, world.HeightAt(x, z), 0.01f);

        // Painting earth with false keeps the pavement, while the 3 m stroke with true replaces
        // it: paved 0, earth 1.
        edits.PaintGround(x, z, 2f, TerrainEdits.Earth, false);
        Assert.Equal(1f, edits.PaintAt(x, z, TerrainEdits.Paved));
        edits.PaintGround(x, z, 3f, TerrainEdits.Earth, true);
        Assert.Equal((0f, 1f), (edits.PaintAt(x, z, TerrainEdits.Paved), edits.PaintAt(x, z, TerrainEdits.Earth)));
    }
}
