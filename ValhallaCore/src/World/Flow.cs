namespace Valhalla.Core.World;

/// <summary>How water leaving a spout runs.</summary>
/// <param name="Surface">The water level at its mouth.</param>
/// <param name="Depth">How far it runs downhill.</param>
/// <param name="Litres">How much water is behind it.</param>
/// <param name="DirX">Which way it runs in plan, along x.</param>
/// <param name="DirZ">Which way it runs in plan, along z.</param>
/// <param name="Steps">How many steps its walk took.</param>
public readonly record struct Flow(
    float Surface,
    float Depth,
    float Litres,
    float DirX, float DirZ,
    int Steps);
