namespace Valhalla.Core.World;

/// <summary>
/// One diversion: water from <see cref="Stream"/>/<see cref="Index"/> at
/// <see cref="Level"/> carries <see cref="Litres"/> through <see cref="Cells"/> and ends at
/// <see cref="Ends"/>/<see cref="Into"/>/<see cref="IntoIndex"/>.
/// </summary>
public sealed class Diversion
{
    /// <summary>
    /// Internal, so only this assembly creates diversions. No argument is checked, so nulls and
    /// negative indices are stored as given.
    /// </summary>
    internal Diversion(int stream, int index, float level, float litres, string ends, int into, int intoIndex, System.Collections.Generic.IReadOnlyList<(int Gx, int Gz)> cells)
    {
        Stream = stream;
        Index = index;
        Level = level;
        Litres = litres;
        Ends = ends;
        Into = into;
        IntoIndex = intoIndex;
        // The list is kept by reference, so later changes by its owner show through Cells.
        Cells = cells;
    }

    public int Stream { get; }

    public int Index { get; }

    public float Level { get; }

    public float Litres { get; }

    public string Ends { get; }

    public int Into { get; }

    public int IntoIndex { get; }

    public System.Collections.Generic.IReadOnlyList<(int Gx, int Gz)> Cells { get; }
}
