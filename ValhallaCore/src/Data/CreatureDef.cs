using System.Collections.Generic;

namespace Valhalla.Core.Data;

/// <summary>
/// One creature definition — which creatures haunt a biome, how dangerous they
/// are, what they yield.
/// </summary>
public sealed record CreatureDef(
    string Id,
    string Name,
    List<string> Biomes,
    string Behavior,
    float Health,
    float Armor,
    float Damage,
    float AttackRange,
    float AttackSeconds,
    float WalkSpeed,
    float RunSpeed,
    float SenseRadius,
    float LeashRadius,
    int[] GroupSize,
    float Chance,
    float RespawnHours,
    string Skill,
    List<YieldDef> Drops,
    float Radius = 0.45f,
    List<CreatureAttackDef> Attacks = null,
    string DeathSound = null,        // a "sfx" id, played where it falls
    string StepSound = null,         // a "sfx" id, played as it walks
    CreatureTactics Tactics = null,
    CreatureGuard Guard = null,
    CreatureGait Gait = null,
    bool OwnMaterials = false,
    string Faction = null,
    float AssistRadius = 0f,
    CreatureCall CallForHelp = null);
