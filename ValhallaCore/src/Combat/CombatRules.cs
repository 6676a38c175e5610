using System.Numerics;
using Valhalla.Core.Data;
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Core.Combat;

/// <summary>
/// The numbers of a fight: what a weapon deals, how armour and guards turn a blow down, how
/// hard a stun or a knockback lands, and where and how many creatures spawn.
/// </summary>
public static class CombatRules
{
    // What a fist deals when no weapon of the kind is carried.
    private const float BareHands = 5f;
    // Max health before skills and class.
    private const float BaseHealth = 100f;
    // Max health gained per level of the defense skill (level 100 doubles the base).
    private const float HealthPerDefenseLevel = 1f;
    // Power gained per level of an ability's skill: level 100 deals twice as much.
    private const float PowerPerLevel = 0.01f;
    // Extra damage a stunned target takes.
    private const float DazedFactor = 1.5f;
    // The game eases a knockback out as v·e^(−8t), which carries a body v/8 metres.
    private const float KnockbackEase = 8f;
    // cos of the half-angle of a guard's front arc: 60° to either side.
    private const float GuardArc = 0.5f;
    // A guard raised this recently (seconds) parries instead of blocking.
    private const double ParryWindow = 0.25;
    // A heavy blow breaks the guard and only half the shield still holds.
    private const float BrokenShare = 0.5f;
    // cos of the half-angle a target must lie within: 70° for melee, 25° for aimed blows.
    private const float MeleeArc = 0.34f;
    private const float AimedArc = 0.9f;
    // A drowning tick takes this share of max health, so ten ticks drown anyone.
    private const float DrownShare = 0.1f;
    // Salt on the world seed for spawn rolls; four hashes per creature kind follow it.
    private const uint SpawnSalt = 9000u;
    // A group member id is Id*16+i.
    private const int MaxGroup = 16;
    // Each extra player nearby adds this much health to every member.
    private const float HealthPerPlayer = 0.3f;

    /// <summary>
    /// The best carried weapon of a kind ("melee": blunt, slash or pierce; "ranged": a bow) and its
    /// damage, highest damage first. With none carried, Def is null and Damage is bare-hand damage.
    /// </summary>
    public static (ItemDef? Def, float Damage) Weapon(GameData data, Inventory inventory, string kind)
    {
        ItemDef? best = null;
        float damage = BareHands;
        foreach (var (id, count) in inventory.Counts)
        {
            if (count <= 0 || !data.Items.TryGetValue(id, out var item) || item.Weapon is not { } w) continue;
            bool fits = kind switch
            {
                "melee" => Json.Text(w, "type") is "blunt" or "slash" or "pierce",
                "ranged" => Json.Text(w, "type") == "ranged",
                _ => false,
            };
            float dealt = Json.Number(w, "damage");
            if (fits && (best is null || dealt > damage))
            {
                best = item;
                damage = dealt;
            }
        }
        return (best, damage);
    }

    /// <summary>A player's max health: 100, plus one per defense level, plus the class bonus.</summary>
    public static float PlayerMaxHealth(SkillSet skills, float classBonus)
        => BaseHealth + skills.Level("defense") * HealthPerDefenseLevel + classBonus;

    /// <summary>
    /// What an ability deals or heals: its Power times the weapon's power (1 for heals), raised by
    /// 1% per level of the ability's skill.
    /// </summary>
    public static float Power(AbilityDef ability, float weaponPower, SkillSet skills)
        => ability.Power * weaponPower * (1f + skills.Level(ability.Skill) * PowerPerLevel);

    /// <summary>How long a blow of an ability staggers a creature: 0.3 s per point of power, 0.15..0.8 s; none at 0.</summary>
    public static float StaggerSeconds(float abilityPower)
        => abilityPower <= 0f ? 0f : Math.Clamp(abilityPower * 0.3f, 0.15f, 0.8f);

    /// <summary>The start speed (m/s) of a knockback that carries a body <paramref name="metres"/> before it eases out.</summary>
    public static float KnockbackSpeed(float metres) => MathF.Max(0f, metres) * KnockbackEase;

    /// <summary>
    /// A creature's guard: a blow from its front arc loses <paramref name="guardBlock"/> of its
    /// damage; one from the side or behind lands whole and is not blocked.
    /// </summary>
    public static (float Damage, bool Blocked) Block(float amount, float guardBlock, Vector2 facing, Vector2 toAttacker)
        => InFront(facing, toAttacker) ? (MathF.Max(0f, amount - guardBlock), true) : (amount, false);

    /// <summary>A blow on a stunned target deals half again as much.</summary>
    public static float OnDazed(float amount, bool dazed) => dazed ? amount * DazedFactor : amount;

    /// <summary>
    /// Damage after armour: armour takes off its own value while it is under half the blow, and
    /// beyond that the blow shrinks as amount²/(4·armour), so armour never stops a blow entirely.
    /// </summary>
    public static float Mitigate(float amount, float armor)
    {
        if (armor <= 0f || amount <= 0f) return MathF.Max(0f, amount);
        return armor < amount / 2f ? amount - armor : amount * amount / (4f * armor);
    }

    /// <summary>The sum of the worn items' "armor" values.</summary>
    public static float Armor(GameData data, IEnumerable<string> worn)
        => worn.Sum(id => data.Items.TryGetValue(id, out var item) && item.Armor is { } a ? Json.Number(a, "armor") : 0f);

    /// <summary>The worn shield's "block" value, 0 without a shield.</summary>
    public static float ShieldBlock(GameData data, IEnumerable<string> worn)
        => worn.Select(id => data.Items.TryGetValue(id, out var item) && Rules.IsShield(item) ? Json.Number(item.Weapon!, "block") : 0f)
            .DefaultIfEmpty(0f).Max();

    /// <summary>
    /// A player's guard against a blow from <paramref name="toward"/>. Only the front arc is
    /// guarded. A block raised within the last quarter second parries (nothing lands); a heavy
    /// blow breaks the guard and half the shield still holds; otherwise the shield blocks its
    /// value. Left is what still lands. Without a shield only a parry guards.
    /// </summary>
    public static (float Left, Guarded Result) Guard(float damage, float shield, bool blocking, double raisedFor,
        bool heavy, Vector2 facing, Vector2 toward)
    {
        if (!InFront(facing, toward)) return (damage, Guarded.None);
        if (blocking && raisedFor >= 0 && raisedFor <= ParryWindow) return (0f, Guarded.Parried);
        if (shield <= 0f) return (damage, Guarded.None);
        if (heavy) return (MathF.Max(0f, damage - shield * BrokenShare), Guarded.Broken);
        return (MathF.Max(0f, damage - shield), Guarded.Blocked);
    }

    /// <summary>
    /// The nearest creature within <paramref name="range"/> (on the ground plane) that lies toward
    /// the aim: within 25° of it, or 70° for melee. An aim on the caster itself takes the nearest
    /// in any direction. Null when none.
    /// </summary>
    public static long? PickTarget(IEnumerable<(long Id, Vector2 At)> creatures, Vector2 at, Vector2 aim, float range, bool melee)
    {
        var way = aim - at;
        bool aimed = way.LengthSquared() > 0.01f;
        if (aimed) way = Vector2.Normalize(way);
        float arc = melee ? MeleeArc : AimedArc;
        long? best = null;
        float nearest = float.MaxValue;
        foreach (var (id, position) in creatures)
        {
            var to = position - at;
            float distance = to.Length();
            if (distance > range || distance >= nearest) continue;
            if (aimed && distance > 0.01f && Vector2.Dot(to / distance, way) < arc) continue;
            best = id;
            nearest = distance;
        }
        return best;
    }

    /// <summary>One drowning tick: a tenth of max health.</summary>
    public static float DrownDamage(float maxHealth) => maxHealth * DrownShare;

    /// <summary>
    /// The creature groups that belong to one chunk, the same for every seed and chunk each time.
    /// Each creature kind rolls its Chance once per chunk at a seeded spot, which must be dry land
    /// (above the sea, out of lakes, away from places) in one of its Biomes; the group then has
    /// GroupSize[min..max] members before players are counted.
    /// </summary>
    public static List<SpawnGroup> SpawnsInChunk(GameData data, TerrainGenerator terrain, int chunkX, int chunkZ, float chunkSize)
    {
        var groups = new List<SpawnGroup>();
        int kind = 0;
        foreach (var def in data.Creatures.Values)
        {
            uint seed = terrain.Seed + SpawnSalt + (uint)kind * 4u;
            int index = kind++;
            if (def.Chance <= 0f || TerrainNoise.Hash01(chunkX, chunkZ, seed) >= def.Chance) continue;
            // Kept 10% clear of the chunk's edges, so neighbouring groups never stand together.
            float x = (chunkX + 0.1f + 0.8f * TerrainNoise.Hash01(chunkX, chunkZ, seed + 1)) * chunkSize;
            float z = (chunkZ + 0.1f + 0.8f * TerrainNoise.Hash01(chunkX, chunkZ, seed + 2)) * chunkSize;
            if (!def.Biomes.Contains(terrain.BiomeAt(x, z).Id)) continue;
            float ground = terrain.GeneratedHeightAt(x, z);
            if (ground < 0.5f) continue;
            if (terrain.Lakes.At(x, z) is { } lake && ground < lake.Level) continue;
            if (terrain.IsNearSite(x, z, 1f)) continue;
            int min = def.GroupSize is { Length: > 0 } size ? size[0] : 1;
            int max = def.GroupSize is { Length: > 1 } sizes ? sizes[1] : min;
            int count = min + (int)(TerrainNoise.Hash01(chunkX, chunkZ, seed + 3) * (max - min + 1));
            groups.Add(new SpawnGroup(GroupId(chunkX, chunkZ, index), def.Id, x, z,
                Math.Clamp(count, 1, MaxGroup)));
        }
        return groups;
    }

    /// <summary>
    /// How many a group wakes with: its base count, plus one for every two players past the first
    /// when the kind goes in packs (GroupSize max above 1); 1..16.
    /// </summary>
    public static int GroupSize(CreatureDef def, int baseCount, int nearbyPlayers)
    {
        bool pack = def.GroupSize is { Length: > 0 } size && size[^1] > 1;
        int extra = pack ? Math.Max(0, nearbyPlayers - 1) / 2 : 0;
        return Math.Clamp(baseCount + extra, 1, MaxGroup);
    }

    /// <summary>Creature health multiplier: 1 for one player, 30% more for each further player nearby.</summary>
    public static float HealthScale(int nearbyPlayers) => 1f + Math.Max(0, nearbyPlayers - 1) * HealthPerPlayer;

    /// <summary>The stun a parry deals: 1 s where it stands for a light blow, 2 s and 2.5 m back for a heavy one.</summary>
    public static Stun ParryStun(bool heavy) => heavy ? new Stun(2f, 2.5f) : new Stun(1f, 0f);

    // Whether `toward` lies within the guard arc of `facing`. A blow from right on top counts as front.
    private static bool InFront(Vector2 facing, Vector2 toward)
    {
        if (toward.LengthSquared() < 1e-4f || facing.LengthSquared() < 1e-6f) return true;
        return Vector2.Dot(Vector2.Normalize(facing), Vector2.Normalize(toward)) >= GuardArc;
    }

    // Unique per chunk and kind, below 2^58: 21 bits for each chunk coordinate, 16 for the kind.
    private static long GroupId(int chunkX, int chunkZ, int kind)
        => ((long)(chunkX + (1 << 20)) & 0x1FFFFF) << 37
         | ((long)(chunkZ + (1 << 20)) & 0x1FFFFF) << 16
         | (long)(kind & 0xFFFF);
}
