namespace Valhalla.Core.World;

/// <summary>What sort of water this is: lying still, or coming downhill.</summary>
public enum WaterKind
{
    /// <summary>The open sea, or low ground it has flooded, at the one sea level.</summary>
    Sea,

    /// <summary>Spread out and standing — a lake, sunk into its basin.</summary>
    Lake,

    /// <summary>A river: open on top, carved into its bed, flowing over it.</summary>
    Stream,

    /// <summary>Water a spring leads down ground it has not yet cut a bed into.</summary>
    Led,

    /// <summary>No water stands here.</summary>
    Dry,

    /// <summary>Water pooled in a cave below the open ground.</summary>
    Cave,
}

/// <summary>
/// The water at one point: its kind, the height of its surface, how deep it stands
/// over the ground there, and how much of it flows which way.
/// </summary>
public readonly record struct Water(WaterKind Kind, float Surface, float Depth, float Litres = 0, float DirX = 0, float DirZ = 0);
