namespace Valhalla.Core.World;

/// <summary>
/// A point at (<see cref="X"/>, <see cref="Z"/>) where water drains away.
/// </summary>
public readonly record struct WaterSink(float X, float Z);
