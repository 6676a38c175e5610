using System.Diagnostics.CodeAnalysis;
using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// Structural support: strength starts at pieces resting on the ground (or anchored) and spreads through touching pieces, losing a share with every step.
public static class Support
{
    /// The least share a supported piece reports; anything below it counts as unsupported.
    public const float Collapse = .0001f;
    // Generous on purpose, so pieces that nearly meet still count as touching.
    private const float Touch = .12f;
    /// <summary>
    /// A box whose bottom is within this of the highest sampled ground counts as resting on it.
    /// </summary>
    private const float GroundTolerance = .25f;
    private const float OnTop = .3f;
    /// <summary>
    /// Also added to every span, so even neighbours with the same centre lose some support.
    /// </summary>
    private const float Rise = .1f;

    public readonly record struct Box(float MinX, float MinY, float MinZ, float MaxX, float MaxY, float MaxZ)
    {
        public float CenterX => (MinX + MaxX) / 2;
        public float CenterZ => (MinZ + MaxZ) / 2;

        public bool Touches(Box other) =>
            MinX - Touch <= other.MaxX && other.MinX - Touch <= MaxX &&
            MinY - Touch <= other.MaxY && other.MinY - Touch <= MaxY &&
            MinZ - Touch <= other.MaxZ && other.MinZ - Touch <= MaxZ;
    }

    /// World-space bounds of a placed piece, turned by its rotation; the height range depends on the piece's shape.
    public static Box BoundsOf(BuildingPieceDef def, PlacedPiece piece)
    {
        var cos = MathF.Abs(MathF.Cos(piece.RotationY));
        var sin = MathF.Abs(MathF.Sin(piece.RotationY));
        // Panels are padded .22 on each side in depth, so a panel 0.1 deep spans 0.54 and reaches
        // the pieces beside it.
        var depth = def.Shape == "panel" ? 2 * (.22f + def.Size[2] / 2) : def.Size[2];
        // Axis-aligned extent of the turned footprint; at a quarter turn width and depth swap.
        var hx = (cos * def.Size[0] + sin * depth) / 2;
        var hz = (sin * def.Size[0] + cos * depth) / 2;
        var (minY, maxY) = def.Shape switch
        {
            "floor" => (piece.Y - .05f - def.Sink, piece.Y - .05f - def.Sink + def.Size[1]),
            "roof" => (piece.Y - def.Size[1], piece.Y + def.Rise),
            "ridge" => (piece.Y - OnTop, piece.Y + def.Size[1]),
            "gable" => (piece.Y, piece.Y + def.Rise),
            "rafter" => (piece.Y - def.Size[1], piece.Y + def.Rise),
            "beam" => (piece.Y + 2 - def.Size[1], piece.Y + 2),
            _ => (piece.Y, piece.Y + def.Size[1]),
        };
        return new(piece.X - hx, minY, piece.Z - hz, piece.X + hx, maxY, piece.Z + hz);
    }

    /// A roof's seat: a narrow strip set in from its edge, which is what it stands on. All other pieces use their bounds (BoundsOf).
    public static Box SeatOf(BuildingPieceDef def, PlacedPiece piece)
    {
        if (def.Shape != "roof") return BoundsOf(def, piece);
        var sin = MathF.Sin(piece.RotationY);
        var cos = MathF.Cos(piece.RotationY);
        // The seat strip is .4 deep, centred half the depth less .2 back from the piece's
        // position.
        var off = def.Size[2] / 2 - .2f;
        var cx = piece.X - sin * off;
        var cz = piece.Z - cos * off;
        var ax = MathF.Abs(cos);
        var az = MathF.Abs(sin);
        var hx = (ax * def.Size[0] + az * .4f) / 2;
        var hz = (az * def.Size[0] + ax * .4f) / 2;
        return new(cx - hx, piece.Y - def.Size[1], cz - hz, cx + hx, piece.Y + .2f, cz + hz);
    }

    /// Optional ground lookup that also takes a height; when unset, the plain ground function is used.
    public static Func<float, float, float, float>? GroundBelow { get; set; }

    /// Each piece's share: 1 at full support, 0 below the material's minimum support, and in between by how much support is left; a supported piece never reports less than Collapse.
    public static Dictionary<long, float> Compute(GameData data, IEnumerable<PlacedPiece> pieces, Func<float, float, float> ground)
    {
        // Pieces whose item or material is not in the data are left out entirely and get no entry
        // in the result.
        var known = new List<(PlacedPiece Piece, Box Bounds, Box Seat, BuildingMaterialDef Material, bool Roof, string Shape)>();
        foreach (var piece in pieces)
        {
            if (!data.BuildingPieces.TryGetValue(piece.Item, out var def) || !data.BuildingMaterials.TryGetValue(def.Material, out var material)) continue;
            known.Add((piece, BoundsOf(def, piece), SeatOf(def, piece), material, def.Shape is "roof" or "ridge" or "gable" or "rafter", def.Shape));
        }

        // Neighbours are only looked for in the 3×3 cells around a piece's own cell, by centre.
        var cells = new Dictionary<(int, int), List<int>>();
        for (var i = 0; i < known.Count; i++)
        {
            var cell = CellOf(known[i].Bounds);
            if (!cells.TryGetValue(cell, out var here)) cells[cell] = here = [];
            here.Add(i);
        }

        // The height-aware lookup is probed .6 above the box bottom.
        float Ground(float x, float z, Box rest) => GroundBelow?.Invoke(x, rest.MinY + .6f, z) ?? ground(x, z);

        var share = new float[known.Count];
        // Shares are stored negated so Min is always the strongest pending piece; each piece is
        // spread from at its best share.
        var queue = new SortedSet<(float, int)>();
        // Highest ground under the centre and the four corners.
        var levelOf = (Box b) => MathF.Max(Ground(b.CenterX, b.CenterZ, b), MathF.Max(
            MathF.Max(Ground(b.MinX, b.MinZ, b), Ground(b.MaxX, b.MinZ, b)),
            MathF.Max(Ground(b.MinX, b.MaxZ, b), Ground(b.MaxX, b.MaxZ, b))));
        for (var i = 0; i < known.Count; i++)
        {
            var (_, b, _, material, _, shape) = known[i];
            // Anchored pieces count as grounded; panels never start support, even on the ground.
            if (!(b.MinY <= levelOf(b) + GroundTolerance || known[i].Piece.Anchored) || shape == "panel") continue;
            share[i] = material.MaxSupport;
            queue.Add((-share[i], i));
        }

        while (queue.Count > 0)
        {
            var (cut, index) = queue.Min;
            queue.Remove(queue.Min);
            var here = -cut;
            // A stale entry left behind by an earlier, weaker share.
            if (here < share[index]) continue;

            var piece = known[index];
            var (cx, cz) = CellOf(piece.Bounds);
            for (var x = cx - 1; x <= cx + 1; x++) for (var z = cz - 1; z <= cz + 1; z++)
            {
                if (!cells.TryGetValue((x, z), out var inCell)) continue;
                foreach (var other in inCell)
                {
                    if (other == index || !piece.Bounds.Touches(known[other].Bounds)) continue;
                    // A panel only takes support from a wall, door or window.
                    if (known[other].Shape == "panel" && !Holds(piece.Shape)) continue;
                    var upper = known[other];
                    var onTop = StandsOn(upper.Seat, piece.Bounds);
                    // Roof pieces and other pieces only pass support when one stands on the other or both are frames.
                    if (piece.Roof != known[other].Roof && !onTop && (!Building.IsFrame(piece.Shape) || !Building.IsFrame(known[other].Shape))) continue;

                    var (ax, ay, az) = AnchorOf(piece.Bounds);
                    var (bx, by, bz) = AnchorOf(upper.Bounds);
                    var dx = ax - bx; var dy = ay - by; var dz = az - bz;
                    var span = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                    var material = upper.Material;
                    var loss = material.HorizontalLoss;
                    if (onTop) loss = material.VerticalLoss;
                    // Support passed upward at an angle costs between the horizontal and the vertical loss, by the steepness.
                    else if (dy < -.05f && span > Collapse)
                    {
                        // 0 for level travel, 1 for straight up: with dy = -span, acos(0)/(π/2) =
                        // 1, giving the full vertical loss.
                        var axial = MathF.Acos(1 - MathF.Abs(dy) / span) / (MathF.PI / 2);
                        loss = material.HorizontalLoss + (material.VerticalLoss - material.HorizontalLoss) * axial;
                    }
                    // Loss scales with the share carried. With here 100, loss .1 and span 1.9,
                    // next = 100 − .1·2·100 = 80, capped at the receiving material's maximum.
                    var next = MathF.Min(material.MaxSupport, here - loss * (span + Rise) * here);
                    if (next <= share[other]) continue;

                    // Drops the old entry so only the stronger one stays queued.
                    queue.Remove((-share[other], other));
                    share[other] = next;
                    queue.Add((-next, other));
                }
            }
        }

        var result = new Dictionary<long, float>(known.Count);
        for (var i = 0; i < known.Count; i++)
        {
            var material = known[i].Material;
            // Maps the share onto MinSupport..MaxSupport: with 10 and 100, a share of 55 gives .5;
            // exactly 10 gives Collapse.
            result[known[i].Piece.Id] = share[i] < material.MinSupport ? 0
                : Math.Max(Collapse, Math.Clamp((share[i] - material.MinSupport) / (material.MaxSupport - material.MinSupport), 0, 1));
        }
        return result;
    }

    /// Whether the upper box sits on the lower one: its bottom near the lower top, its middle higher, and overlapping it in X and Z.
    private static bool StandsOn(Box upper, Box lower) =>
        upper.MinY >= lower.MaxY - OnTop && (upper.MinY + upper.MaxY) / 2 >= (lower.MinY + lower.MaxY) / 2 + Rise &&
        MathF.Min(upper.MaxX, lower.MaxX) - MathF.Max(upper.MinX, lower.MinX) > .02f &&
        MathF.Min(upper.MaxZ, lower.MaxZ) - MathF.Max(upper.MinZ, lower.MinZ) > .02f;

    /// Shapes a panel can take support from.
    private static bool Holds(string shape) => shape is "wall" or "door" or "window";

    /// Every piece with no support left.
    public static List<long> Unsupported(GameData data, IEnumerable<PlacedPiece> pieces, Func<float, float, float> ground) =>
        Compute(data, pieces, ground).Where(kv => kv.Value < Collapse).Select(kv => kv.Key).ToList();

    /// The support share one more piece would get at a placement.
    public static float Of(GameData data, string item, Placement placement, IEnumerable<PlacedPiece> existing, Func<float, float, float> ground, bool anchored = false)
    {
        // The test piece is read back from the result by this id; a piece that cannot be resolved
        // yields 0.
        var test = new PlacedPiece(long.MinValue, item, placement.X, placement.Y, placement.Z, placement.RotationY, anchored);
        return Compute(data, existing.Append(test), ground).TryGetValue(test.Id, out var share) ? share : 0;
    }

    /// The 4 m grid cell that a box's centre lies in.
    internal static (int, int) CellOf(Box b) => ((int)MathF.Floor(b.CenterX / 4f), (int)MathF.Floor(b.CenterZ / 4f));

    /// The centre of a box, which a load path is measured between.
    internal static (float, float, float) AnchorOf(Box b) => (b.CenterX, (b.MinY + b.MaxY) / 2, b.CenterZ);

    public static Dictionary<string, int> Salvage(GameData data, string item)
    {
        // Uses the first recipe that outputs the item; with none, salvaging gives back the item
        // itself.
        var recipe = data.Recipes.Values.FirstOrDefault(r => r.Outputs.ContainsKey(item));
        if (recipe is null) return new() { [item] = 1 };
        var made = Math.Max(recipe.Outputs[item], 1);
        // Integer division per unit made, never below 1: 5 of an input for 2 made gives 2.
        return recipe.Inputs.ToDictionary(i => i.Key, i => Math.Max(i.Value / made, 1));
    }

    public static float LandingHeight(GameData data, IEnumerable<PlacedPiece> pieces, float x, float y, float z, Func<float, float, float> ground)
    {
        // Ground is sampled OnTop above y.
        var height = GroundBelow?.Invoke(x, y + OnTop, z) ?? ground(x, z);
        foreach (var piece in pieces)
        {
            if (!data.BuildingPieces.TryGetValue(piece.Item, out var def)) continue;
            var b = BoundsOf(def, piece);
            // Only pieces under the point whose top is no more than .05 above y can be landed on.
            if (x < b.MinX || x > b.MaxX || z < b.MinZ || z > b.MaxZ || b.MaxY > y + .05f) continue;
            height = MathF.Max(height, b.MaxY);
        }
        return height;
    }
}
