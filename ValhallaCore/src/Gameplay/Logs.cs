/*
 * Models a felled log as a row of equal sections whose presence is kept as bits in Left, and the
 * chopping that removes them one at a time. Fell builds a whole log from a broken stump. Chop
 * picks the section nearest the chopper and counts hits until the node's hit total is reached. It
 * then rolls the yields and clears that section's bit. Split turns the remaining sections into
 * one-section logs. Logs are immutable records, so every change comes back as a new copy that the
 * caller must keep.
 */
using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// A felled log lying in the world. <c>Left</c> bits into <c>Pieces</c> say which
/// sections are still on stock.
public sealed record FelledLog(
    long Id, string Prop, float X, float Y, float Z, float DirX, float DirZ,
    float Length, float Radius, int Pieces, int Left, int Hits,
    float DirY = 0f, float Roll = 0f, long Tree = 0)
{
    public float PieceLength => Length / Pieces;

    public (float X, float Y, float Z) PieceCenter3(int piece)
    {
        // The centre of section piece, measured from the log's origin end: with Length 6 and
        // Pieces 3, piece 1 lies 3 units along.
        float along = (piece + 0.5f) * PieceLength;
        return (X + DirX * along, Y + DirY * along, Z + DirZ * along);
    }

    /// <summary>
    /// Bit i stands for section i, so an int holds at most 32 sections.
    /// </summary>
    public bool Has(int piece) => (Left & (1 << piece)) != 0;

    public (float X, float Z) PieceCenter(int piece)
    {
        float along = (piece + 0.5f) * PieceLength;
        return (X + DirX * along, Z + DirZ * along);
    }

    /// The section still on stock closest to a point on the ground, and its distance
    /// from the log's surface.
    public (int Piece, float Distance) Nearest(float x, float z)
    {
        int best = -1;
        float bestDist = float.MaxValue;
        // This is the ground-plane length of the direction, which is shorter for a tilted log. If
        // the log is near vertical, the unit vector is zero and only the distance to each centre
        // counts.
        float flat = MathF.Sqrt(DirX * DirX + DirZ * DirZ);
        float ux = flat > 0.01f ? DirX / flat : 0f;
        float uz = flat > 0.01f ? DirZ / flat : 0f;
        float half = PieceLength * flat / 2f;
        for (int i = 0; i < Pieces; i++)
        {
            if (!Has(i)) continue;
            var (cx, cz) = PieceCenter(i);
            // Projects the point onto the log's axis and clamps it to this section's footprint,
            // giving the nearest point on the section. Subtracting Radius makes the distance
            // negative inside the log.
            float t = Math.Clamp((x - cx) * ux + (z - cz) * uz, -half, half);
            float px = cx + ux * t - x, pz = cz + uz * t - z;
            float dist = MathF.Sqrt(px * px + pz * pz) - Radius;
            if (dist < bestDist) { bestDist = dist; best = i; }
        }
        // If no sections remain, this is (-1, float.MaxValue).
        return (best, bestDist);
    }
}

public sealed record ChopOutcome(bool Ok, string Message, FelledLog? Log, int CutPiece,
    Dictionary<string, int> Items, string? Skill, bool LevelUp);

public static class Logs
{
    /// From a tree stump that just broke. The log runs the way the chopper was facing and
    /// lies on the ground.
    public static FelledLog Fell(long id, ResourceNodeDef node, float x, float y, float z,
        float fromX, float fromZ, float scale, float radius, long tree = 0)
    {
        LogDef l = node.Log ?? throw new ArgumentException(node.Prop + " leaves no log");
        // The log points away from the chopper, from their position through the stump.
        float dx = x - fromX, dz = z - fromZ, len = MathF.Sqrt(dx * dx + dz * dz);
        // If the chopper stands on the stump, the log falls toward +Z.
        if (len < 0.01f) { dx = 0; dz = 1; len = 1; }
        // Every section starts present: 4 pieces give Left = 15 (binary 1111). DirY and Roll are
        // zero, so the log lies flat.
        return new FelledLog(id, node.Prop, x, y, z, dx / len, dz / len,
            l.Length * scale, radius, l.Pieces, (1 << l.Pieces) - 1, 0, 0, 0, tree);
    }

    /// One log per section still on stock, each with no hits on it. Each piece keeps
    /// the orientation of its parent.
    public static List<FelledLog> Split(FelledLog log, Func<long> nextId)
    {
        var pieces = new List<FelledLog>();
        // Each new log starts at the beginning of section i, not its centre, which matches the
        // parent's origin being one end.
        for (int i = 0; i < log.Pieces; i++)
            if (log.Has(i))
                pieces.Add(log with
                {
                    Id = nextId(), Pieces = 1, Left = 1, Hits = 0, Length = log.PieceLength,
                    X = log.X + log.DirX * i * log.PieceLength,
                    Y = log.Y + log.DirY * i * log.PieceLength,
                    Z = log.Z + log.DirZ * i * log.PieceLength,
                });
        return pieces;
    }

    public static ChopOutcome Chop(GameData data, ResourceNodeDef node, FelledLog log,
        Inventory inventory, SkillSet skills, Random random, float x, float z)
    {
        string tool = node.Tool ?? "axe";
        // If there is no tool of the node's type at or above its minimum tier, the message names
        // the lowest-tier item that qualifies.
        if (Rules.BestTool(data, inventory, tool) is not { } axe || axe.ToolTier < node.MinToolTier)
        {
            string need = data.Items.Values.Where(i => i.ToolType == tool && i.ToolTier >= node.MinToolTier)
                .OrderBy(i => i.ToolTier).FirstOrDefault()?.Name ?? tool;
            return new ChopOutcome(false, $"Kräver {need.ToLowerInvariant()}", log, -1, new(), null, false);
        }
        int cut = log.Nearest(x, z).Piece;
        if (cut < 0) return new ChopOutcome(false, "", null, -1, new(), null, false);

        // Skill is gained on every hit, including those that cut nothing yet.
        bool up = skills.Gain(node.Skill, 2);
        int needed = node.Log!.Hits;
        // With 3 hits needed, hits 1 and 2 only return the raised count, and the third hit cuts.
        if (log.Hits + 1 < needed)
            return new ChopOutcome(true, $"Hugg {log.Hits + 1}/{needed}", log with { Hits = log.Hits + 1 },
                cut, new(), node.Skill, up);

        // The bonus runs from 0 to 1 with skill level. At full level, drop chance rises by 0.2 and
        // amounts lean toward Max.
        float bonus = skills.Level(node.Skill) / (float)SkillSet.MaxLevel;
        var got = new Dictionary<string, int>();
        foreach (var y in node.Yields ?? [])
        {
            if (random.NextSingle() > y.Chance + bonus * 0.2f) continue;
            int n = y.Min + (int)MathF.Round((y.Max - y.Min) * MathF.Min(1, random.NextSingle() + bonus * 0.5f));
            if (n > 0) got[y.Item] = got.GetValueOrDefault(y.Item) + n;
        }
        // Clears the cut section and resets the hit count. When the last section goes, the log
        // becomes null.
        int left = log.Left & ~(1 << cut);
        string msg = got.Count == 0
            ? "Stocken föll isär"
            : string.Join(", ", got.Select(g => $"{g.Value} {data.Items[g.Key].Name.ToLowerInvariant()}")) + " på marken";
        return new ChopOutcome(true, msg, left == 0 ? null : log with { Left = left, Hits = 0 },
            cut, got, node.Skill, up);
    }
}
