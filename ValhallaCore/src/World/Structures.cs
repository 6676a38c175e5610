using System.Numerics;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>
/// One structure laid out at a place of the master map. <see cref="RotationY"/> turns the structure's local X axis
/// towards world Z (the mesh is drawn with a Y rotation of −RotationY); <see cref="Structures.HouseRotation"/> gives
/// the same turn in the convention of <see cref="Gameplay.Blueprints.Expand"/>.
/// </summary>
public readonly record struct StructurePlacement(string PlaceId, StructureKind Kind, float X, float Z, float RotationY, float Scale);

/// <summary>
/// The structures at the master map's places, laid out from the place's kind and radius and the world seed: a village
/// gets a fire pit with a longhouse and huts round it facing the fire, a camp a fire pit, a barrow its entrance between
/// two stones, the spawn a standing stone. Houses keep clear of the trails and of each other.
/// </summary>
public static class Structures
{
    /// <summary>Offset from the world seed for the layout hashes.</summary>
    const uint Salt = 5000;

    /// <summary>Room kept round the fire for the villagers standing there, beyond a house's own reach.</summary>
    const float FireRoom = 5f;

    /// <summary>Gap between two houses, and between a house and a trail's edge.</summary>
    const float Gap = 2f;

    /// <summary>The turn a house's blueprint is laid with, in radians, as <see cref="Gameplay.Blueprints.Expand"/> takes it:
    /// the same turn the structure's mesh is drawn with. A house is laid so that its blueprint's local +Z faces its fire.</summary>
    public static float HouseRotation(StructurePlacement structure) => -structure.RotationY;

    /// <summary>The place's radius by its kind; 20 m for a kind the master map gives none.</summary>
    internal static float Radius(MasterMapDef map, string kind) =>
        map.PlaceRadius.TryGetValue(kind, out var radius) ? radius : 20f;

    /// <summary>
    /// A house's ground plan in its blueprint's own frame: the bounds of the ground-level foundations, each reaching a
    /// metre either side of its centre as <see cref="Gameplay.Blueprints.Expand"/> grounds them (all pieces when there
    /// are none).
    /// </summary>
    internal static (float MinX, float MinZ, float MaxX, float MaxZ) Footprint(GameData data, StructureKind kind)
    {
        var blueprint = data.Blueprints[kind == StructureKind.Longhouse ? "longhouse" : "hut"];
        var floor = blueprint.Pieces.Where(p => p.Y == 0 && data.BuildingPieces.TryGetValue(p.Item, out var d) && d.Shape == "floor").ToList();
        float reach = floor.Count > 0 ? 1f : 0f;
        var pieces = floor.Count > 0 ? floor : blueprint.Pieces;
        return (pieces.Min(p => p.X) - reach, pieces.Min(p => p.Z) - reach, pieces.Max(p => p.X) + reach, pieces.Max(p => p.Z) + reach);
    }

    /// <summary>How far a plan reaches from its origin.</summary>
    internal static float Reach((float MinX, float MinZ, float MaxX, float MaxZ) plan) =>
        MathF.Sqrt(MathF.Max(plan.MinX * plan.MinX, plan.MaxX * plan.MaxX) + MathF.Max(plan.MinZ * plan.MinZ, plan.MaxZ * plan.MaxZ));

    /// <summary>
    /// Every structure at every place, in the order of the map's places. Deterministic for a seed; needs the trails
    /// already laid, which the houses keep clear of.
    /// </summary>
    public static List<StructurePlacement> Layout(GameData data, WorldMap map, PathNetwork paths)
    {
        var all = new List<StructurePlacement>();
        var hut = Footprint(data, StructureKind.Hut);
        var longhouse = Footprint(data, StructureKind.Longhouse);
        uint seed = map.Seed + Salt;
        for (int i = 0; i < map.Places.Count; i++)
        {
            var place = map.Places[i];
            string id = place.Place.Id;
            Vector2 at = place.Position;
            float radius = Radius(data.MasterMap, place.Place.Kind);
            // Each place draws from its own row of the hash: column k is the k-th number it needs.
            float Roll(int k) => TerrainNoise.Hash01(i, k, seed);
            float turn = Roll(0) * MathF.Tau;
            switch (place.Place.Kind)
            {
                case "village":
                {
                    all.Add(new StructurePlacement(id, StructureKind.FirePit, at.X, at.Y, turn, 1f));
                    var houses = new List<(StructureKind Kind, (float MinX, float MinZ, float MaxX, float MaxZ) Plan)> { (StructureKind.Longhouse, longhouse) };
                    // Three to five huts besides the longhouse.
                    int huts = 3 + (int)(Roll(1) * 3);
                    for (int h = 0; h < huts; h++) houses.Add((StructureKind.Hut, hut));
                    var placed = new List<(Vector2 At, float Reach)>();
                    for (int h = 0; h < houses.Count; h++)
                    {
                        var (kind, plan) = houses[h];
                        // Evenly round the fire from a seeded start, each a little off its share.
                        float angle = turn + h * MathF.Tau / houses.Count + (Roll(10 + h) - 0.5f) * 0.5f;
                        // The longhouse stands nearest the fire, the huts farther out.
                        float along = kind == StructureKind.Longhouse ? 0.35f : 0.5f + 0.15f * Roll(20 + h);
                        if (Site(at, radius, plan, angle, along, paths, placed) is { } house)
                            all.Add(new StructurePlacement(id, kind, house.X, house.Y, -FacingFire(house, at), 1f));
                    }
                    break;
                }
                case "camp":
                    all.Add(new StructurePlacement(id, StructureKind.FirePit, at.X, at.Y, turn, 1f));
                    break;
                case "barrow":
                {
                    all.Add(new StructurePlacement(id, StructureKind.BarrowEntrance, at.X, at.Y, turn, 1f));
                    // A stone either side of the entrance, 3 m out along its local X axis.
                    var side = new Vector2(MathF.Cos(turn), MathF.Sin(turn)) * 3f;
                    all.Add(new StructurePlacement(id, StructureKind.StandingStone, at.X + side.X, at.Y + side.Y, turn, 0.9f + 0.3f * Roll(2)));
                    all.Add(new StructurePlacement(id, StructureKind.StandingStone, at.X - side.X, at.Y - side.Y, turn, 0.9f + 0.3f * Roll(3)));
                    break;
                }
                case "spawn":
                {
                    // A stone a few metres off the spot itself, so the spawn stays clear.
                    var off = new Vector2(MathF.Cos(turn), MathF.Sin(turn)) * MathF.Min(5f, radius * 0.5f);
                    all.Add(new StructurePlacement(id, StructureKind.StandingStone, at.X + off.X, at.Y + off.Y, Roll(4) * MathF.Tau, 0.9f + 0.3f * Roll(5)));
                    break;
                }
            }
        }
        return all;
    }

    /// <summary>The Blueprints turn that points a blueprint's local +Z from <paramref name="house"/> at <paramref name="fire"/>.</summary>
    static float FacingFire(Vector2 house, Vector2 fire) => MathF.Atan2(fire.X - house.X, fire.Y - house.Y);

    /// <summary>
    /// Where a house goes: the first of twelve tries, swinging round the fire and in and out from the preferred distance,
    /// that keeps the whole plan inside three quarters of the place's radius, clear of the fire, the trails and the houses
    /// already placed; null when none does.
    /// </summary>
    static Vector2? Site(Vector2 fire, float radius, (float MinX, float MinZ, float MaxX, float MaxZ) plan, float angle,
        float along, PathNetwork paths, List<(Vector2 At, float Reach)> placed)
    {
        float reach = Reach(plan);
        float near = reach + FireRoom, far = radius * 0.75f - reach;
        if (far < near) return null;
        for (int attempt = 0; attempt < 12; attempt++)
        {
            // 0, +1, −1, +2, −2 … steps of 30°, with the distance wobbling round the preferred one.
            int swing = (attempt + 1) / 2 * (attempt % 2 == 0 ? -1 : 1);
            float a = angle + swing * MathF.PI / 6;
            float d = Math.Clamp(radius * along + (attempt % 3 - 1) * reach * 0.5f, near, far);
            var at = fire + new Vector2(MathF.Cos(a), MathF.Sin(a)) * d;
            if (placed.Any(p => Vector2.Distance(p.At, at) < p.Reach + reach + Gap)) continue;
            if (!ClearOfPaths(at, FacingFire(at, fire), plan, paths)) continue;
            placed.Add((at, reach));
            return at;
        }
        return null;
    }

    /// <summary>True when no trail comes within <see cref="Gap"/> of the plan's corners, edge middles or centre,
    /// laid at <paramref name="at"/> with the Blueprints turn <paramref name="rotation"/>.</summary>
    static bool ClearOfPaths(Vector2 at, float rotation, (float MinX, float MinZ, float MaxX, float MaxZ) plan, PathNetwork paths)
    {
        float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
        float midX = (plan.MinX + plan.MaxX) / 2, midZ = (plan.MinZ + plan.MaxZ) / 2;
        foreach (float lx in new[] { plan.MinX, midX, plan.MaxX })
        foreach (float lz in new[] { plan.MinZ, midZ, plan.MaxZ })
        {
            // The spot mapping of Blueprints.Expand.
            float x = at.X + lx * cos + lz * sin, z = at.Y - lx * sin + lz * cos;
            if (paths.DistanceTo(x, z) < PathNetwork.Width + Gap) return false;
        }
        return true;
    }
}
