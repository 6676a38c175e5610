/*
 * Checks class choice, shield guarding, weapon choice and targeting. A class choice is validated,
 * then gives abilities, keyed slots and extra health. Guard turns a blow into parried, blocked,
 * broken or nothing depending on timing, whether the blow breaks guard, and the direction.
 * Targeting picks the nearest creature in the aim.
 */
using System.Numerics;
using Valhalla.Core.Combat;
using Valhalla.Core.Gameplay;

namespace Valhalla.Core.Tests;

public class CombatTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void AClassChoiceGivesItsAbilitiesKeysAndHealth()
    {
        var choice = new ClassChoice("warrior", "healer");

        Assert.Null(Classes.Problem(D, choice));
        // Taking the same class twice is refused, as are an unknown class alone or as the second
        // choice.
        Assert.NotNull(Classes.Problem(D, new ClassChoice("warrior", "warrior")));
        Assert.NotNull(Classes.Problem(D, new ClassChoice("berserker")));
        Assert.NotNull(Classes.Problem(D, new ClassChoice("warrior", "berserker")));
        Assert.True(Classes.Knows(D, choice, "taunt"));
        Assert.True(Classes.Knows(D, choice, "heal"));
        Assert.False(Classes.Knows(D, choice, "regen"));
        // The loadout keeps this key order, with the first class's abilities before the second's.
        Assert.Equal([("lmb", "melee"), ("Q", "cleave"), ("R", "taunt"), ("T", "guard"), ("G", "heal")],
            Classes.Loadout(D, choice).Select(s => (s.Key, s.Ability.Id)));
        // This choice adds 20 to the maximum health.
        Assert.Equal(CombatRules.PlayerMaxHealth(new SkillSet(), 0) + 20, CombatRules.PlayerMaxHealth(new SkillSet(), Classes.HealthBonus(D, choice)));
    }

    [Fact]
    public void ABlowIsTakenOnTheShieldFromTheFrontOnly()
    {
        var worn = new[] { "wooden_shield", "linen_tunic" };
        var shield = CombatRules.ShieldBlock(D, worn);
        var facing = new Vector2(0, 1);
        Assert.True(shield > 0);
        Assert.True(CombatRules.Armor(D, worn) > 0);

        // Raised 0.1 before the blow, the guard parries. Raised 2 before, it blocks and lets
        // through 20 minus the shield. A blow that breaks guard breaks it.
        Assert.Equal(Guarded.Parried, CombatRules.Guard(20, shield, true, 0.1, false, facing, new Vector2(0, 1)).Result);
        var blocked = CombatRules.Guard(20, shield, true, 2, false, facing, new Vector2(0, 1));
        Assert.Equal((Guarded.Blocked, 20 - shield), (blocked.Result, blocked.Left));
        Assert.Equal(Guarded.Broken, CombatRules.Guard(20, shield, true, 2, true, facing, new Vector2(0, 1)).Result);
        // From the back the shield does nothing, and all 20 goes through.
        Assert.Equal((20f, Guarded.None), CombatRules.Guard(20, shield, true, 2, false, facing, new Vector2(0, -1)));
        Assert.True(CombatRules.Mitigate(20, CombatRules.Armor(D, worn)) < 20);
    }

    [Fact]
    public void TheBestCarriedWeaponStrikesAndTheNearestCreatureInTheAimIsHit()
    {
        var inventory = new Inventory();
        Assert.Null(CombatRules.Weapon(D, inventory, "melee").Def);
        inventory.Add("club");
        inventory.Add("iron_sword");
        // The sword is picked over the club, with 18 damage.
        Assert.Equal(("iron_sword", 18f), (CombatRules.Weapon(D, inventory, "melee").Def?.Id, CombatRules.Weapon(D, inventory, "melee").Damage));

        (long, Vector2)[] creatures = [(1, new Vector2(0, 5)), (2, new Vector2(0, 3)), (3, new Vector2(0, -2)), (4, new Vector2(0, 40))];
        // Aiming 10 ahead with a reach of 20 hits creature 2 at 3 m rather than creature 1 at 5 m.
        // Creature 3 behind and creature 4 at 40 m are out of the aim.
        Assert.Equal(2, CombatRules.PickTarget(creatures, Vector2.Zero, new Vector2(0, 10), 20, melee: false));
        Assert.Null(CombatRules.PickTarget(creatures, Vector2.Zero, new Vector2(10, 0), 20, melee: false));
    }
}
