using System.Numerics;

namespace Valhalla.Core.World;

/// <summary>
/// Where villagers appear, as data: gathered around their settlement's fire pits.
/// </summary>
public static class Villagers
{
    /// <summary>Three to six villagers around each fire pit, facing it, each with a seed of its own.</summary>
    public static List<VillagerPlacement> Layout(WorldMap map, IEnumerable<StructurePlacement> structures)
    {
        var villagers = new List<VillagerPlacement>();
        foreach (var fire in structures.Where(s => s.Kind == StructureKind.FirePit))
        {
            // The place's position in the map's list gives each settlement its own seed and
            // offsets in the hash.
            int index = map.Places.ToList().FindIndex(p => p.Place.Id == fire.PlaceId);
            uint seed = map.Seed * 31 + (uint)(index * 977);
            // The hash is scaled by 4 and truncated, giving 3 plus 0..3 people.
            int n = 3 + (int)(TerrainNoise.Hash01(index, 1, seed) * 4);
            for (int i = 0; i < n; i++)
            {
                // Evenly spread around the fire with a little jitter, 2.6–4 m out, facing it.
                float angle = i / (float)n * MathF.PI * 2 + TerrainNoise.Hash01(index, 10 + i, seed) * 0.6f;
                float radius = 2.6f + TerrainNoise.Hash01(index, 20 + i, seed) * 1.4f;
                var pos = new Vector2(fire.X, fire.Z) + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                // Atan2 of the x and z offsets to the fire gives a Y rotation facing it. The
                // vector's Y holds world Z.
                float rotationY = MathF.Atan2(fire.X - pos.X, fire.Z - pos.Y);
                villagers.Add(new VillagerPlacement(fire.PlaceId, pos.X, pos.Y, rotationY, seed + (uint)(i * 7919)));
            }
        }
        return villagers;
    }
}
