/*
 * Checks TerrainGenerator worlds built from Data.Game. It covers the same heights for the same
 * seed, a dry spawn beside the start place, each region's biome at its centre, and digging kept
 * apart from generated height. It also covers cave levelling, the rendered map's colours, streams
 * and lakes, and vegetation that avoids houses and paths.
 */
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class WorldTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;
    /// <summary>
    /// Tests that only read share this world; the dig test builds its own world, so its edit stays
    /// out of this one.
    /// </summary>
    static readonly TerrainGenerator World = TerrainGenerator.Create(D, 12345, streams: true, ledges: false);

    [Fact]
    public void TheSameSeedGivesTheSameWorldAndAnotherSeedAnother()
    {
        var again = TerrainGenerator.Create(D, 12345, streams: false, ledges: false);
        var other = TerrainGenerator.Create(D, 999, streams: false, ledges: false);
        // Forty points run diagonally from (-600, 400) in steps of (31, -23), ending at (609,
        // -497).
        var points = Enumerable.Range(0, 40).Select(i => (X: -600f + i * 31f, Z: 400f - i * 23f)).ToList();

        Assert.All(points, p => Assert.Equal(World.BaseHeightAt(p.X, p.Z), again.BaseHeightAt(p.X, p.Z)));
        // One differing point out of the forty is enough to show the seed matters.
        Assert.Contains(points, p => World.BaseHeightAt(p.X, p.Z) != other.BaseHeightAt(p.X, p.Z));
    }

    [Fact]
    public void ThePlayerStartsOnDryLandByTheStartPlace()
    {
        var start = World.Map.Place("start").Position;
        var spawn = World.FindSpawnPoint("start");

        // A map place's Position is two-dimensional, and its Y is the world Z; the spawn must sit
        // within 10 of the start place on both axes.
        Assert.True(Math.Abs(spawn.X - start.X) < 10 && Math.Abs(spawn.Z - start.Y) < 10);
        Assert.True(spawn.Y > 0);
        // The spawn sits on the ground to within 0.01, and no lake covers it.
        Assert.Equal(World.HeightAt(spawn.X, spawn.Z), spawn.Y, 0.01f);
        Assert.Null(World.Lakes.At(spawn.X, spawn.Z));
    }

    [Fact]
    public void ARegionsCentreHasItsBiome()
    {
        foreach (var region in D.MasterMap.Regions)
            Assert.Equal(region.Biome, World.BiomeAt(region.X, region.Z).Id);
    }

    [Fact]
    public void DiggingLowersTheGroundButNotTheGeneratedWorld()
    {
        var world = TerrainGenerator.Create(D, 12345, streams: false, ledges: false);
        var (x, z) = (40f, -120f);
        var before = world.HeightAt(x, z);

        // The centre drops by exactly 1, and DugAt reports that as -1, while GeneratedHeightAt
        // still gives the untouched height.
        world.Edits.Dig(x, z, 2, 1);

        Assert.Equal(before - 1, world.HeightAt(x, z), 0.01f);
        Assert.Equal(before, world.GeneratedHeightAt(x, z), 0.01f);
        Assert.Equal(-1, world.DugAt(x, z), 0.01f);
    }

    [Fact]
    public void ACaveEditMarksEveryBlockThatReadsItsSamplesAndTheFloorIsFoundWhereItIs()
    {
        // The ground under the caves is a flat 5 everywhere.
        var caves = new CaveGround((x, z) => 5f);
        // X sample 31 (15.5 m) is the last of block 0, and block 1 reads it for its ring.
        Assert.Contains((1, 0, 0), caves.Level(new System.Numerics.Vector3(15.4f, 5f, 8f), 0.3f, 4f));
        // Searching down from 6.2 must land on the flat ground at 5.
        Assert.Equal(5f, caves.GroundBelow(new System.Numerics.Vector3(12f, 6.2f, 12f)), 0.01f);
    }

    [Fact]
    public void TheMapShowsLandAndSea()
    {
        const int pixels = 64;
        var rgb = WorldMapImage.Render(World, pixels);
        var (u, v) = WorldMapImage.ToMap(World, World.Map.Place("start").Position.X, World.Map.Place("start").Position.Y);
        // The image is row-major RGB bytes, so the pixel index is row times width plus column,
        // times 3; for u = v = 0.5 that is (32 * 64 + 32) * 3 = 6240, and +1 and +2 pick green and
        // blue.
        var land = ((int)(v * pixels) * pixels + (int)(u * pixels)) * 3;

        // Bytes 0 and 2 are the red and blue of the top-left pixel.
        Assert.True(rgb[2] > rgb[0], "the corner is sea");
        Assert.True(rgb[land + 1] > rgb[land + 2], "the start is green land");
    }

    [Fact]
    public void AWorldWithStreamsHasStreamsAndLakes()
    {
        Assert.NotEmpty(World.Streams.All);
        Assert.NotEmpty(World.Lakes.Near(-1024, -1024, 1024, 1024));
        Assert.Empty(TerrainGenerator.Create(D, 12345, streams: false, ledges: false).Streams.All);
    }

    [Fact]
    public void PropsGrowInAChunkButNotUnderAHouseOrOnAPath()
    {
        var village = World.Structures.First(s => s.Kind == StructureKind.Longhouse);
        var props = new List<PropPlacement>();
        for (var cx = -3; cx <= 3; cx++)
            for (var cz = -3; cz <= 3; cz++)
                props.AddRange(VegetationScatter.Scatter(World, (int)MathF.Floor(village.X / 32) + cx, (int)MathF.Floor(village.Z / 32) + cz, 32));

        Assert.NotEmpty(props);
        Assert.DoesNotContain(props, p => World.IsUnderHouse(p.X, p.Z) || World.IsOnPath(p.X, p.Z));
        // The longhouse's own spot must count as under a house, or the exclusion check above could
        // pass with nothing excluded.
        Assert.True(World.IsUnderHouse(village.X, village.Z));
    }
}
