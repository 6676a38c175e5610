namespace Valhalla;

/// <summary>How the player walks: with the WASD keys, or by holding or clicking the left mouse button. F1 flips between them.</summary>
public enum ControlScheme
{
    /// <summary>WASD walks; the figure faces the mouse.</summary>
    Wasd = 0,
    /// <summary>The left mouse button walks towards the cursor.</summary>
    ClickToMove = 1,
}
