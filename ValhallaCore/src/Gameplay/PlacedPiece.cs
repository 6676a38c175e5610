namespace Valhalla.Core.Gameplay;

/// <summary>
/// A building piece somebody has put down, with its id. Rotation is about the vertical axis only: there is no
/// placing a piece sideways or upside down.
/// </summary>
public sealed record PlacedPiece(long Id, string Item, float X, float Y, float Z, float RotationY,
    bool Anchored = false);
