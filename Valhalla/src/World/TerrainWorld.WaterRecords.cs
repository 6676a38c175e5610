using System.Collections.Generic;
using Godot;
using Valhalla.Core.World;

namespace Valhalla.World;

public partial class TerrainWorld : Node3D
{
    /// <summary>
    /// A grid corner's water state. A corner holds one wetting at most, so its timing lives in
    /// these fields, which default to zero when left out.
    /// </summary>
    readonly record struct Corner(bool Known, float Height, float DirX, float DirZ, float Running, float Rolling,
        float From = 0f, float Start = 0f, float Duration = 0f, float Floor = 0f);

    /// <summary>
    /// A cell's own wetting. Unlike a corner, one cell can hold two at once,
    /// so this is a list's element rather than one corner's own field.
    /// </summary>
    readonly record struct Wet(WaterKind Kind, float Surface, float Litres,
        float DirX, float DirZ, float From, float Start, float Duration, float Floor);

    /// <summary>
    /// The standing water, the cells it has run through and the live source's
    /// stream together, so one value carries all three.
    /// </summary>
    sealed record Waters(WaterField Field, HashSet<Vector2I> Touched, MovingWater Moving);
}
