namespace Valhalla.Core.World;

/// <summary>
/// A source spring at (<see cref="X"/>, <see cref="Z"/>) giving <see cref="Litres"/> of water,
/// with <see cref="Level"/> as its height.
/// </summary>
public readonly record struct WaterSource(float X, float Z, float Litres, float Level);
