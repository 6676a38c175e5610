namespace Valhalla.Core.World;

/// <summary>
/// Where a stream ends: <see cref="Ends"/> names what it ends in, at (<see cref="X"/>, <see cref="Z"/>),
/// with the <see cref="Litres"/> it is still carrying there.
/// </summary>
public readonly record struct Mouth(string Ends, float X, float Z, float Litres);
