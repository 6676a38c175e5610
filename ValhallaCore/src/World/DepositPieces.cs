using System.Text.Json.Serialization;
using Valhalla.Core.Data;

namespace Valhalla.Core.World;

/// <summary>Which pieces of a deposit touch which, and which of them stand on the ground.</summary>
public sealed record DepositPieces(int[][] Neighbours, bool[] Grounded)
{
    /// <summary>The pieces, read from JSON.</summary>
    public static DepositPieces FromJson(string json)
    {
        var file = Json.Deserialize<PiecesFile>(json)
            ?? throw new FormatException("not a pieces file");
        // No list means no pieces, and a piece without neighbours touches none.
        var pieces = file.Pieces ?? new List<PieceEntry>();
        return new DepositPieces(
            pieces.Select(p => p.Neighbours ?? Array.Empty<int>()).ToArray(),
            pieces.Select(p => p.Grounded).ToArray());
    }

    private sealed class PiecesFile
    {
        public List<PieceEntry>? Pieces { get; set; }
    }

    private sealed class PieceEntry
    {
        public string? Name { get; set; }
        public int[]? Neighbours { get; set; }
        public bool Grounded { get; set; }
    }

    /// <summary>How many pieces the deposit is made of.</summary>
    public int Count => Grounded.Length;
}

/// <summary>What is left of a deposit, as the world holds it: each piece's health.
/// <para>
/// Breaking a piece also frees every piece that is no longer connected to a grounded one;
/// `Strike` returns all of them.
/// </para></summary>
public sealed class DepositState
{
    private readonly DepositPieces _pieces;
    // Full health as one byte, clamped to 1-255 before the cast.
    private readonly byte _full;

    /// <summary>What is left of each piece, 0 for gone.</summary>
    public byte[] Health { get; }

    public DepositState(DepositPieces pieces, int health)
    {
        _pieces = pieces;
        // Health is clamped into a byte: 0 becomes 1, 300 becomes 255.
        _full = (byte)Math.Clamp(health, 1, 255);
        Health = Enumerable.Repeat(_full, pieces.Count).ToArray();
    }

    private DepositState(DepositPieces pieces, byte[] health, byte full)
    {
        _pieces = pieces;
        _full = full;
        Health = health;
    }

    /// <summary>Whether nothing has been taken off it.</summary>
    public bool IsWhole => Health.All(h => h == _full);

    /// <summary>What was stored, back as a state.</summary>
    public static DepositState Restore(DepositPieces pieces, byte[] health, int full) =>
        new(pieces, health.Take(pieces.Count).Concat(
            Enumerable.Repeat((byte)0, pieces.Count - Math.Min(health.Length, pieces.Count))).ToArray(),
            (byte)Math.Clamp(full, 1, 255));

    /// <summary>Damage to one piece; returns which pieces left with it.</summary>
    public List<int> Strike(int piece, int damage)
    {
        var lost = new List<int>();
        // An index out of range, a piece already gone or damage of zero or less changes nothing
        // and returns an empty list.
        if (piece < 0 || piece >= Health.Length || Health[piece] == 0 || damage <= 0)
            return lost;
        Health[piece] = (byte)Math.Max(0, Health[piece] - damage);
        if (Health[piece] > 0)
            return lost;
        lost.Add(piece);

        // Everything still connected to a grounded piece stays; the rest comes free.
        var held = new bool[Health.Length];
        var reach = new Queue<int>();
        for (var i = 0; i < Health.Length; i++)
            if (Health[i] > 0 && _pieces.Grounded[i])
            {
                held[i] = true;
                reach.Enqueue(i);
            }
        while (reach.Count > 0)
            foreach (var next in _pieces.Neighbours[reach.Dequeue()])
                if (next >= 0 && next < Health.Length && !held[next] && Health[next] > 0)
                {
                    held[next] = true;
                    reach.Enqueue(next);
                }
        // Unreached pieces drop to 0 and are listed after the struck one. If no grounded piece
        // lives, every piece falls.
        for (var i = 0; i < Health.Length; i++)
            if (Health[i] > 0 && !held[i])
            {
                Health[i] = 0;
                lost.Add(i);
            }
        return lost;
    }
}
