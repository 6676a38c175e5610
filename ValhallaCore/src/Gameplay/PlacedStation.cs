/*
 * Immutable records of a rotated placed item and a dropped item stack.
 */
namespace Valhalla.Core.Gameplay;

public sealed record PlacedStation(long Id, string Item, float X, float Y, float Z, float RotationY);
public sealed record GroundDrop(long Id, string Item, int Amount, float X, float Y, float Z);
