using System.Runtime.CompilerServices;
using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// <summary>
/// Lays a blueprint - pieces positioned relative to a placement spot - out as placed pieces on the ground under it,
/// with foundation courses stacked under each ground-level foundation until they reach the terrain.
/// </summary>
public static class Blueprints
{
    private const float Plinth = 0.2f;   // The reach the pieces were authored over.

    /// <summary>Course pitch: how far one stacked foundation course sits below the one above it.</summary>
    private const float Course = 0.5f;

    /// <summary>How far a course may stand above the ground and still count as reaching it.</summary>
    private const float Clearance = 0.05f;

    /// <param name="ground">Terrain height under a world point.</param>
    public static List<PlacedPiece> Expand(GameData data, BlueprintDef blueprint,
        float x, float z, float rotation, Func<float, float, float> ground)
    {
        // Rotation is in radians. At π/2, local (1, 0) lands at (x, z - 1).
        float cos = MathF.Cos(rotation), sin = MathF.Sin(rotation);
        (float X, float Z) Spot(float lx, float lz) => (x + lx * cos + lz * sin, z - lx * sin + lz * cos);

        // The piece's centre and its four footprint corners, laid into the world the way the piece itself is.
        IEnumerable<(float X, float Z)> Spots(BlueprintPiece p)
        {
            yield return Spot(p.X, p.Z);
            foreach (var (cx, cz) in new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) })
                yield return Spot(p.X + cx, p.Z + cz);
        }

        // Foundations laid at ground level carry the floor.
        var foundations = blueprint.Pieces
            .Where(p => IsFoundation(data, p.Item) && p.Y == 0).ToList();
        // The floor is where the HIGHEST ground under any ground-level foundation lies. A blueprint with no
        // foundation (a bare roof or wall) is laid on the ground under the placement spot.
        float floor = foundations.Count > 0
            ? foundations.Max(p => Spots(p).Max(s => ground(s.X, s.Z)))
            : ground(x, z);
        float rise = FoundationRise(data);
        // Ground 10 with a stone foundation 1 high that sinks 0.1 gives rise 0.85 and level 10 +
        // 0.2 - 0.85 = 9.35.
        float level = floor + Plinth - rise;
        var pieces = new List<PlacedPiece>();
        foreach (var p in blueprint.Pieces)
        {
            var (X, Z) = Spot(p.X, p.Z);
            // Turn counts quarter turns on top of the blueprint's rotation. Every piece gets id 0.
            pieces.Add(new PlacedPiece(0, p.Item, X, level + p.Y, Z, rotation + p.Turn * MathF.PI / 2));
        }
        foreach (var p in foundations)
        {
            float low = Spots(p).Min(s => ground(s.X, s.Z));
            var (X, Z) = Spot(p.X, p.Z);
            // Courses go down under the foundation until one reaches the lowest ground under it.
            float sink = data.BuildingPieces[p.Item].Sink;
            // Each pass adds a course one pitch lower while its reach still clears the lowest
            // ground. With level 9.35, sink 0.1 and low 8, courses go at 8.85, 8.35 and 7.85. At
            // 7.35 the test gives 7.7, which is below 8, so the loop stops.
            for (float y = level - Course; y - Clearance - sink + Course > low; y -= Course)
                pieces.Add(new PlacedPiece(0, p.Item, X, y, Z, rotation));
        }
        return pieces;
    }

    private static bool IsFoundation(GameData data, string item) =>
        data.BuildingPieces.TryGetValue(item, out var p) && p.Shape == "floor";

    /// <summary>The stone foundation's height less its sink and the clearance; the clearance alone when there is no
    /// stone foundation.</summary>
    private static float FoundationRise(GameData data)
    {
        return data.BuildingPieces.TryGetValue("stone_foundation", out var p)
            ? p.Size[1] - Clearance - p.Sink : Clearance;
    }
}
