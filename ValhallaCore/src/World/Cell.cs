namespace Valhalla.Core.World;

/// <summary>The grid cell a world position falls in, the same rounding the water maps key their cells by.</summary>
public static class Cell
{
    /// <summary>The cell column of <paramref name="x"/> on a grid of <paramref name="size"/> metres.</summary>
    public static int X(float x, float size) => (int)MathF.Round(x / size);

    /// <summary>The cell row of <paramref name="z"/> on a grid of <paramref name="size"/> metres.</summary>
    public static int Z(float z, float size) => (int)MathF.Round(z / size);
}
