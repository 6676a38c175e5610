using Godot;

namespace Valhalla;

/// <summary>
/// The game's input map, registered in code because the project carries none. The keys are
/// the ones the help line names (Main's HUD): WASD, Shift, Space, Ctrl, E, Tab, C, B, M, P, H,
/// Q/R/T/G, Z/X and F1–F6.
/// </summary>
public static class InputSetup
{
    private static readonly (string Action, Key[] Keys, MouseButton[] Buttons)[] Map =
    [
        // Moving.
        ("move_forward", [Key.W], []),
        ("move_back", [Key.S], []),
        ("move_left", [Key.A], []),
        ("move_right", [Key.D], []),
        ("sprint", [Key.Shift], []),
        ("jump", [Key.Space], []),
        ("dodge", [Key.Ctrl], []),
        ("move_to_cursor", [], [MouseButton.Left]),
        ("secondary", [], [MouseButton.Right]),
        ("interact", [Key.E], []),
        // Fighting: the four loadout keys (the left button strikes through move_to_cursor).
        ("ability_q", [Key.Q], []),
        ("ability_r", [Key.R], []),
        ("ability_t", [Key.T], []),
        ("ability_g", [Key.G], []),
        // Panels. Tab opens the pack except while building, where it picks the snap point, so
        // the pack also has a key of its own that works in build mode.
        ("toggle_inventory", [Key.I], []),
        ("inventory_tab", [Key.Tab], []),
        ("toggle_crafting", [Key.C], []),
        ("toggle_build", [Key.B], []),
        ("toggle_map", [Key.M], []),
        ("toggle_character", [Key.P], []),
        ("toggle_classes", [Key.K], []),
        ("toggle_location", [Key.L], []),
        ("toggle_help", [Key.H], []),
        // Settings on the function keys.
        ("toggle_controls", [Key.F1], []),
        ("toggle_fast_time", [Key.F2], []),
        ("camera_toggle_projection", [Key.F3], []),
        ("toggle_camera_rotation", [Key.F4], []),
        ("toggle_camera_mode", [Key.F5], []),
        ("toggle_free", [Key.F6], []),
        // Camera and building.
        ("camera_rotate_left", [Key.Z], []),
        ("camera_rotate_right", [Key.X], []),
        ("rotate_piece", [Key.R], []),
        ("cycle_snap", [Key.Tab], []),
        // The hoe's levelling modes.
        ("hoe_mode_1", [Key.Key1], []),
        ("hoe_mode_2", [Key.Key2], []),
        ("hoe_mode_3", [Key.Key3], []),
        ("hoe_mode_4", [Key.Key4], []),
    ];

    /// <summary>
    /// Adds every action the game reads. An action that already has events (from a project
    /// input map) keeps them; only missing actions or empty ones get the defaults. Safe to call
    /// more than once.
    /// </summary>
    public static void Register()
    {
        foreach (var (action, keys, buttons) in Map)
        {
            if (!InputMap.HasAction(action)) InputMap.AddAction(action);
            if (InputMap.ActionGetEvents(action).Count > 0) continue;
            // Physical keycodes keep the keys in the same place on every keyboard layout.
            foreach (var key in keys)
                InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
            foreach (var button in buttons)
                InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = button });
        }
    }
}
