using System.Linq;
using Godot;
using Valhalla.Camera;
using Valhalla.Core.Combat;
using Valhalla.Creatures;
using Valhalla.Net;

namespace Valhalla.Characters;

/// <summary>
/// The local player's fighting: the creature under the pointer, the loadout's keys, the bow's aim, and with
/// <see cref="AutoFight"/> a fight that runs by itself. Every ability the player uses goes from here to the
/// session. Idle in build mode and while the left button works a resource.
/// </summary>
public partial class CombatInput : Node
{
    const float PickPixels = 46f;
    /// <summary>How far the automated fight looks for a creature.</summary>
    const float SeekRadius = 30f;
    /// <summary>Milliseconds before a held button or the automated fight asks again, so a client does not send
    /// a request every frame while the host's answer is on its way.</summary>
    const ulong RepeatMs = 250;

    /// <summary>Degrees above level the bow is held drawn at, straight ahead, for a test; NaN leaves aiming to
    /// the player.</summary>
    public static float AimPitchTest { get; set; } = float.NaN;

    public Player Player { get; set; }
    public Camera3D Camera { get; set; }
    public CreatureManager Creatures { get; set; }
    public Session Session { get; set; }
    public BuildMode BuildMode { get; set; }
    public Interaction Interaction { get; set; }

    /// <summary>Fight by itself: close in on the nearest creature and strike whenever ready.</summary>
    public bool AutoFight { get; set; }

    /// <summary>The living creature under the pointer, or null.</summary>
    public Creature Hovered { get; private set; }

    /// <summary>The hovered creature's name and health, or empty.</summary>
    public string HoverText { get; private set; } = "";

    bool _aiming;
    ulong _repeatAt;

    public override void _Process(double delta)
    {
        if (Player == null || Camera == null || Creatures == null || Session?.Main == null) return;
        bool overUi = GetViewport().GuiGetHoveredControl() != null;
        var pointer = Player.CameraRig?.PointerPosition() ?? GetViewport().GetMousePosition();
        bool building = BuildMode?.Active == true;
        Hovered = building || overUi ? null : Creatures.FindOnScreen(Camera, pointer, PickPixels);
        HoverText = Hovered is { } hovered ? $"{hovered.Def.Name}  {Mathf.CeilToInt(hovered.Health)} / {Mathf.CeilToInt(hovered.MaxHealth)}" : "";
        bool idle = building || Interaction?.AimingAtWork == true;

        var data = Session.Main.Data;
        bool ranged = Session.LocalHand is { } hand && data.Items.TryGetValue(hand, out var item)
            && item.Weapon is { } weapon && Core.Data.Json.Text(weapon, "type") == "ranged";
        var target = AutoFight ? Hovered ?? Creatures.Nearest(Player.GlobalPosition, SeekRadius) : Hovered;
        var aim = Aim(target);
        // The bow is aimed with the right button held (or by the test), and the aim follows the pointer through
        // the draw, so the arrow leaves toward where the pointer is when it is loosed.
        SetAiming(!idle && ranged && (!float.IsNaN(AimPitchTest) || Input.IsActionPressed("secondary") && !overUi));
        if (_aiming || Player.DrawingBow) Session.UpdateAim(aim);
        if (idle) return;

        var loadout = Classes.Loadout(data, Session.LocalClasses).ToList();
        foreach (var (key, ability) in loadout)
            if (key != "lmb" && Input.IsActionJustPressed("ability_" + key.ToLowerInvariant()))
                Use(ability, target, aim, pointer);

        // A bow in hand shoots on the left button, whatever the class.
        var strike = ranged ? data.Abilities.GetValueOrDefault("shoot") : loadout.FirstOrDefault(l => l.Key == "lmb").Ability;
        if (strike == null) return;
        if (AutoFight && target != null)
        {
            // Closing in is the player's own walk, so it steers round what is in the way like any walk.
            if (target.GlobalPosition.DistanceTo(Player.GlobalPosition) > strike.Range + 0.5f)
                Player.MoveTo(target.GlobalPosition, strike.Range);
            else if (CanUse(strike)) Use(strike, target, aim, pointer);
            return;
        }
        // Clicking to move, the left button strikes only at a creature (or with the bow drawn), else it walks;
        // otherwise it strikes, and keeps striking while held.
        bool clickMode = Interaction.ClickMode;
        if (overUi || clickMode && Hovered == null && !_aiming) return;
        if (Input.IsActionJustPressed("move_to_cursor") || !clickMode && Input.IsActionPressed("move_to_cursor") && CanUse(strike))
            Use(strike, target, aim, pointer);
    }

    /// <summary>Where the abilities aim: the target's body, or the ground under the pointer.</summary>
    Vector3 Aim(Creature target)
    {
        if (!float.IsNaN(AimPitchTest))
        {
            float pitch = Mathf.DegToRad(AimPitchTest);
            return Player.BowPoint() + (Player.Facing * Mathf.Cos(pitch) + Vector3.Up * Mathf.Sin(pitch)) * 30f;
        }
        return target?.AimPoint ?? Player.CameraRig?.CursorWorldPoint() ?? Player.GlobalPosition + Player.Facing * 10f;
    }

    /// <summary>Raises or lowers the bow; the camera narrows in while it is up.</summary>
    void SetAiming(bool aiming)
    {
        if (aiming == _aiming) return;
        _aiming = aiming;
        Player.ShowAiming(aiming);
        IsoCameraRig.Aiming = aiming;
    }

    /// <summary>Nothing under way and the ability off cooldown.</summary>
    bool CanUse(Core.Data.AbilityDef ability) =>
        Time.GetTicksMsec() >= _repeatAt && !Player.Swinging && !Player.DrawingBow
        && Session.Main.Clock.ElapsedSeconds >= Session.LocalCooldowns.GetValueOrDefault(ability.Id);

    void Use(Core.Data.AbilityDef ability, Creature target, Vector3 aim, Vector2 pointer)
    {
        _repeatAt = Time.GetTicksMsec() + RepeatMs;
        Session.UseAbility(ability.Id, target?.Id ?? 0, AllyAt(pointer), aim);
    }

    /// <summary>The other player drawn nearest the pointer, for an ability that helps an ally; the player
    /// himself when there is none.</summary>
    long AllyAt(Vector2 pointer)
    {
        Player best = null;
        float nearest = PickPixels;
        foreach (var other in Session.AllPlayers)
        {
            if (other == Player || !GodotObject.IsInstanceValid(other)) continue;
            var chest = other.GlobalPosition + Vector3.Up * 1.2f;
            if (Camera.IsPositionBehind(chest)) continue;
            float d = Camera.UnprojectPosition(chest).DistanceTo(pointer);
            if (d < nearest) (nearest, best) = (d, other);
        }
        return best?.PeerId ?? Session.LocalId;
    }
}
