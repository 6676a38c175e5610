/*
 * Immutable definition records for creature attacks and abilities, where trailing optional
 * parameters supply defaults so each definition only needs its required fields.
 */
namespace Valhalla.Core.Data;

/// <summary>
/// Record equality compares Sounds and From by reference, so two attacks with equal-content lists
/// or arrays are still unequal.
/// </summary>
public sealed record CreatureAttackDef(
    string Id, string Animation, float Range, float Damage, float Seconds, float HitAt,
    float MinRange = 0f, string? Projectile = null, float Speed = 15f, float Splash = 1.4f,
    float Radius = 0f, List<SoundCue>? Sounds = null,
    float Lunge = 0f, float Weight = 1f, float[]? From = null, bool Heavy = false,
    string? Follow = null, float FollowChance = 0f);

/// <summary>
/// Parameters after Threat take defaults, such as Slow = 1f and Radius = 0f, when omitted.
/// </summary>
public sealed record AbilityDef(
    string Id, string Name, string Role, string Kind, string Skill, float Cooldown,
    float Range, float Power, float Threat,
    float Seconds = 0f, string? RequiresWeapon = null, string? Ammo = null, float Radius = 0f, float Slow = 1f,
    string? Effect = null, string? Visual = null);
