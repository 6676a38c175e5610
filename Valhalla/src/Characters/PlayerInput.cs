using Godot;

namespace Valhalla.Characters;

/// <summary>
/// Input für EINEN Tick. Solo → lokal aus InputMap gesammelt,
/// Multiplayer → Requests des Besitzers.
///
/// ★ Position/Rotation des Spielers kommen NIE hier rein – nur die
/// Absicht. So kann kein Client seine eigene Position fälschen.
/// </summary>
public readonly record struct PlayerInput(
    Vector2 Move,       // -1..1 (WASD/Stick), vom Client schon nach der Kamera in die Welt gedreht
    bool Sprint,
    bool Jump,
    float FaceYaw,      // Gierwinkel in der Welt, in den er sich dreht
    bool HasFace,
    bool Block = false, // nur gedrückt → nimmt Projektile
    bool Dodge = false) // Ausweichen
{
    /// <summary>
    /// Idle tick with zero movement, no sprint or jump, and HasFace false, so FaceYaw carries no
    /// facing. Block and Dodge keep their false defaults.
    /// </summary>
    public static readonly PlayerInput None = new(Vector2.Zero, false, false, 0f, false);
}
