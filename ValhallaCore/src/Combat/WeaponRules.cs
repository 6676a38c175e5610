/*
 * Reads weapon properties from an item's Weapon block through the Json helpers, returning null
 * when the block or a required text is absent. On top of these it builds rules: scaled shockwave
 * stuns, a swing lookup by clip name, melee weapon choice and filtering of shockwave targets.
 */
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Combat;

public sealed record WeaponSwing(string Clip, float Lands, float Length, float Stamina);
public sealed record Shockwave(float Radius, float Fire);
public sealed record Stun(float Seconds, float Knockback);

public static class WeaponRules
{
    /// <summary>
    /// The share of a blow's stun seconds and knockback the shockwave passes on, so a 2 s stun
    /// becomes 1.2 s.
    /// </summary>
    public const float WaveStunShare = 0.6f;
    /// <summary>
    /// The largest vertical gap between a creature and the impact that a shockwave still reaches.
    /// </summary>
    public const float ShockwaveRise = 2.5f;

    public static bool TwoHanded(ItemDef item) => item.Weapon is { } w && Json.Number(w, "hands") >= 2;

    public static float Fire(ItemDef item) => item.Weapon is { } w ? Json.Number(w, "fire") : 0;

    public static WeaponSwing Swing(ItemDef item)
    {
        // A swing needs clip text; the numeric fields are read without a presence check.
        if (item.Weapon is { } w && Json.Block(w, "swing") is { } s && Json.Text(s, "clip") is { } clip)
            return new WeaponSwing(clip, Json.Number(s, "lands"), Json.Number(s, "length"), Json.Number(s, "stamina"));
        return null;
    }

    public static string Carry(ItemDef item) => item.Weapon is { } w ? Json.Text(w, "carry") : null;

    public static Shockwave ShockwaveOf(ItemDef item)
    {
        if (item.Weapon is { } w && Json.Block(w, "shockwave") is { } s)
            return new Shockwave(Json.Number(s, "radius"), Json.Number(s, "fire"));
        return null;
    }

    public static Stun StunOf(ItemDef item)
    {
        if (item.Weapon is { } w && Json.Block(w, "stun") is { } s)
            return new Stun(Json.Number(s, "seconds"), Json.Number(s, "knockback"));
        return null;
    }

    public static Stun WaveStun(Stun blow) => new(blow.Seconds * WaveStunShare, blow.Knockback * WaveStunShare);

    public static IReadOnlyDictionary<string, WeaponSwing> SwingClips(GameData data)
    {
        var clips = new Dictionary<string, WeaponSwing>();
        foreach (var def in data.Items.Values)
            if (Swing(def) is { } s) clips[s.Clip] = s;
        return clips;
    }

    public static (ItemDef Def, float Damage, float Fire) Melee(GameData data, Inventory inventory, string held)
    {
        // The held item is used only if the inventory holds one, it is defined, and its weapon
        // type is blunt, slash or pierce.
        if (held is not null && inventory.Count(held) > 0
            && data.Items.TryGetValue(held, out var item) && item.Weapon is { } w
            && Json.Text(w, "type") is "blunt" or "slash" or "pierce")
            return (item, Json.Number(w, "damage"), Fire(item));
        // The fallback may return a null def, in which case fire is 0.
        var (def, damage) = CombatRules.Weapon(data, inventory, "melee");
        return (def, damage, def is null ? 0 : Fire(def));
    }

    public static IEnumerable<T> ShockwaveTargets<T>(IEnumerable<T> creatures,
        Func<T, (System.Numerics.Vector3 At, float Size)> body,
        System.Numerics.Vector3 impact, float radius, T struck)
    {
        foreach (var creature in creatures)
        {
            // The creature that took the direct hit is skipped, compared with default equality.
            if (struck is not null && EqualityComparer<T>.Default.Equals(creature, struck)) continue;
            var (at, size) = body(creature);
            if (MathF.Abs(at.Y - impact.Y) > ShockwaveRise) continue;
            var dx = at.X - impact.X;
            var dz = at.Z - impact.Z;
            // Uses horizontal distance minus body size, so reaching the body's edge counts; at
            // radius 3, a creature 3.5 away with size 0.6 is hit at 2.9.
            if (MathF.Sqrt(dx * dx + dz * dz) - size <= radius) yield return creature;
        }
    }
}
