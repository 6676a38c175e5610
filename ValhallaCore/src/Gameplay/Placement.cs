namespace Valhalla.Core.Gameplay;

/// <summary>What a furnishing replication sends: where a thing sits. Rotation is about the vertical axis -
/// that is all placement ever turns, and one number is all a furnishing needs to be seen the right way.</summary>
public readonly record struct Placement(float X, float Y, float Z, float RotationY, string Key);
