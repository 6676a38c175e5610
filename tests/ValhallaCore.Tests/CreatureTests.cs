/*
 * Checks creature AI, pack turn-taking, spacing, stuns and spawning. CreatureBrain.Think takes the
 * creature's position, the players it sees and the current time, and returns a decision (Move,
 * Speed, Attack, AttackId, Facing); State, JustEngaged, JustReset and Threat then show what
 * changed. PackCoordinator hands out strike turns per target, SocialAggro picks which nearby
 * allies join a fight, Spacing bends and separates movement, and StunState gates stuns behind an
 * immunity window. Most expected values come from the creature definitions in the shared data
 * loaded once by Data.Game.
 */
using System.Numerics;
using Valhalla.Core.Combat;
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class CreatureTests
{
    /// <summary>
    /// Shared game data, loaded once and read by every test in the class.
    /// </summary>
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    /// <summary>
    /// One seen player with id 1 at (x, z); Vector2.Y carries the world Z, and the third field is
    /// set to true.
    /// </summary>
    static Seen[] Player(float x, float z) => [new Seen(1, new Vector2(x, z), true)];

    [Fact]
    public void AHostileCreatureEngagesAPlayerInItsSenseRadiusAndStrikesInReach()
    {
        // The second argument is where the creature returns to: the boar test below heads back
        // toward Vector2.Zero once it has nothing to fight.
        var undead = new CreatureBrain(D.Creatures["undead"], Vector2.Zero, 1);

        // At 30 units the player is beyond the undead's sense radius, so there is no attack and no
        // engage; at 10 units it engages.
        Assert.Null(undead.Think(Vector2.Zero, Player(30, 0), 0).Attack);
        Assert.NotEqual(BrainState.Engage, undead.State);

        // The charge is a unit vector toward the player, here +X, at the definition's RunSpeed.
        var charge = undead.Think(Vector2.Zero, Player(10, 0), 1);
        Assert.Equal(BrainState.Engage, undead.State);
        Assert.True(undead.JustEngaged);
        Assert.Equal((Vector2.UnitX, D.Creatures["undead"].RunSpeed), (charge.Move, charge.Speed));
        // At distance 1 the player is in reach and Attack carries target id 1; only 0.1 s later
        // Attack is null again, so the brain does not strike again that soon.
        Assert.Equal(1, undead.Think(Vector2.Zero, Player(1, 0), 1.1).Attack);
        Assert.Null(undead.Think(Vector2.Zero, Player(1, 0), 1.2).Attack);

        // The archer picks its attack by distance: "shot" at 10 units, "stab" at 1.5. The second
        // call is at time 10, long after the shot.
        var archer = new CreatureBrain(D.Creatures["undead_archer"], Vector2.Zero, 2);
        Assert.Equal("shot", archer.Think(Vector2.Zero, Player(10, 0), 1).AttackId);
        Assert.Equal("stab", archer.Think(Vector2.Zero, Player(1.5f, 0), 10).AttackId);
    }

    [Fact]
    public void ASkittishCreatureFleesANeutralOneFightsBackAndALostFightEndsAtHome()
    {
        // A skittish deer runs straight away from the player: the player is at +X, so Move is -X.
        var deer = new CreatureBrain(D.Creatures["deer"], Vector2.Zero, 1);
        var flight = deer.Think(Vector2.Zero, Player(10, 0), 0);
        Assert.Equal((BrainState.Flee, -Vector2.UnitX), (deer.State, flight.Move));
        // At time 4.1 the deer is 30 units from the player and has left Flee.
        deer.Think(new Vector2(-20, 0), Player(10, 0), 4.1);
        Assert.NotEqual(BrainState.Flee, deer.State);

        // A neutral boar ignores a player 3 units away until OnDamaged reports a hit at 0.5; by
        // 0.6 it strikes target 1.
        var boar = new CreatureBrain(D.Creatures["boar"], Vector2.Zero, 1);
        boar.Think(Vector2.Zero, Player(3, 0), 0);
        Assert.NotEqual(BrainState.Engage, boar.State);
        boar.OnDamaged(1, 5, 0.5);
        Assert.Equal(1, boar.Think(Vector2.Zero, Player(1, 0), 0.6).Attack);

        // With nobody seen and 50 units from home, the boar returns along -X; damage taken during
        // Return (2.5) does not pull it back into the fight.
        var home = boar.Think(new Vector2(50, 0), [], 2);
        Assert.Equal((BrainState.Return, -Vector2.UnitX), (boar.State, home.Move));
        boar.OnDamaged(1, 5, 2.5);
        Assert.Equal(BrainState.Return, boar.State);
        // Within 0.5 of home at time 9, the brain resets: JustReset is set and the threat table is
        // empty, even with a player 3 units away.
        boar.Think(new Vector2(0.5f, 0), Player(3, 0), 9);
        Assert.True(boar.JustReset);
        Assert.True(boar.Threat.IsEmpty);
    }

    [Fact]
    public void APackTakesTurnsToStrikeAndItsFactionJoinsTheFight()
    {
        var def = D.Creatures["undead"];
        var pack = new PackCoordinator();
        var (a, b) = (new CreatureBrain(def, Vector2.Zero, 1), new CreatureBrain(def, Vector2.Zero, 2));

        // TryStrike(brain, target, strikers, now, gap). With one striker slot, a takes target 1 at
        // time 0, and b is refused and gets the Flanker role.
        Assert.True(pack.TryStrike(a, 1, strikers: 1, now: 0, gap: 0.5));
        Assert.False(pack.TryStrike(b, 1, 1, 0.1, 0.5));
        Assert.Equal((PackRole.Striker, PackRole.Flanker), (pack.RoleOf(a, 1, 1, 0.1), pack.RoleOf(b, 1, 1, 0.1)));
        // After a frees its slot, b is still refused at 1.2 unless behind is true, which lets it
        // in.
        pack.EndStrike(a, 1);
        Assert.False(pack.TryStrike(b, 1, 1, 1.2, 0.5));
        Assert.True(pack.TryStrike(b, 1, 1, 1.2, 0.5, behind: true));
        // a is refused at 1.5 but let in at 2.5, even though b never called EndStrike.
        Assert.False(pack.TryStrike(a, 1, 1, 1.5, 0.5));
        Assert.True(pack.TryStrike(a, 1, 1, 2.5, 0.5));
        // A striker that turns to another target waits its turn there like anyone else.
        Assert.True(pack.TryStrike(b, 2, 1, 2.6));
        // Both calls on target 2 use the default gap, and b holds that target's turn when a asks
        // at 2.7.
        Assert.False(pack.TryStrike(a, 2, 1, 2.7));

        SocialAggro.Other[] others =
        [
            new(10, new Vector2(5, 0), "undead", false),
            new(11, new Vector2(5, 0), "undead", true),
            new(12, new Vector2(5, 0), "beasts", false),
            new(13, new Vector2(50, 0), "undead", false),
            new(14, new Vector2(-5, 0), "undead", false),
        ];
        // Only 10 joins. 11 is excluded by its true flag, 12 belongs to another faction, 13 is 50
        // units away, and 14 fails the predicate because its X is not positive.
        Assert.Equal([10L], SocialAggro.Joiners(Vector2.Zero, "undead", def.AssistRadius, others, (from, to) => to.X > 0));
        // After Assist(1), b is engaged without JustEngaged being set, and its decision stands
        // still (zero Move) while facing target 1.
        b.Assist(1);
        var joined = b.Think(Vector2.Zero, Player(10, 0), 3);
        Assert.Equal((BrainState.Engage, false), (b.State, b.JustEngaged));
        Assert.Equal((Vector2.Zero, 1L), (joined.Move, joined.Facing));
    }

    [Fact]
    public void CreaturesStepAroundTheOneAheadAndPushApartWhenTooClose()
    {
        // A neighbour just ahead and slightly to +Y bends the 2-unit step toward -Y and keeps its
        // length at 2. A neighbour behind (-1, 0) or well to the side (1, 2) leaves the step
        // unchanged.
        var way = new Vector2(2, 0);
        var bent = Spacing.Steer(Vector2.Zero, way, [new Vector2(1, 0.3f)], 1);
        Assert.True(bent.Y < 0);
        Assert.Equal(2f, bent.Length(), 0.001f);
        Assert.Equal(way, Spacing.Steer(Vector2.Zero, way, [new Vector2(-1, 0), new Vector2(1, 2)], 1));

        // Two coincident neighbours and one 0.5 units along +X give a push toward -X of length
        // between 0.01 and 1; a neighbour at distance 3, beyond the 2 passed in, gives no push.
        var push = Spacing.Push(Vector2.Zero, [Vector2.Zero, Vector2.Zero, new Vector2(0.5f, 0)], 2);
        Assert.InRange(push.Length(), 0.01f, 1.0001f);
        Assert.True(push.X < 0);
        Assert.Equal(Vector2.Zero, Spacing.Push(Vector2.Zero, [new Vector2(3, 0)], 2));
    }

    [Fact]
    public void AStunLandsOnlyOutsideTheImmunityAfterTheLastOne()
    {
        // Trace: a 1 s stun at 10 lasts until just before 11. A stun at 12.9 is refused unless
        // always is true; after that forced stun, 14 is refused and 15.9 lands. So immunity ends
        // between 2.9 and 3.0 s after a 1 s stun starts. A zero duration never lands.
        var stun = new StunState();

        Assert.True(stun.TryStun(10, 1));
        Assert.True(stun.Stunned(10.9) && !stun.Stunned(11));
        Assert.False(stun.TryStun(12.9, 1));
        Assert.True(stun.TryStun(12.9, 1, always: true));
        Assert.False(stun.TryStun(14, 1));
        Assert.True(stun.TryStun(15.9, 1));
        Assert.False(stun.TryStun(30, 0));
    }

    [Fact]
    public void GroupsSpawnOnlyOnDryLandInTheirBiomesUnderIdsBelow2To58()
    {
        // Seed 12345; the loops cover chunk coordinates -20 to 19 on each axis, 1600 chunks in
        // all.
        var world = TerrainGenerator.Create(D, 12345, false, false);
        var groups = new List<SpawnGroup>();
        for (var cx = -20; cx < 20; cx++)
            for (var cz = -20; cz < 20; cz++)
                groups.AddRange(CombatRules.SpawnsInChunk(D, world, cx, cz, 32));

        Assert.NotEmpty(groups);
        // Group ids must be unique across all chunks.
        Assert.Equal(groups.Count, groups.Select(g => g.Id).Distinct().Count());
        Assert.All(groups, g =>
        {
            var def = D.Creatures[g.Creature];
            Assert.InRange(g.Id, 0, (1L << 58) - 1);
            Assert.Contains(world.BiomeAt(g.X, g.Z).Id, def.Biomes);
            Assert.InRange(g.BaseCount, def.GroupSize[0], def.GroupSize[1]);
            // A generated height of at least 0.5 is what counts here as dry land.
            Assert.True(world.GeneratedHeightAt(g.X, g.Z) >= 0.5f);
        });
        // The same chunk asked twice gives equal lists, so spawns depend only on the world and
        // chunk coordinates.
        Assert.Equal(CombatRules.SpawnsInChunk(D, world, 3, -4, 32), CombatRules.SpawnsInChunk(D, world, 3, -4, 32));

        var boar = D.Creatures["boar"];
        // Worked values for the boar: GroupSize(2, 1) = 2, (2, 2) = 2, (2, 3) = 3 and (15, 9) =
        // 16.
        Assert.Equal((2, 2, 3, 16), (CombatRules.GroupSize(boar, 2, 1), CombatRules.GroupSize(boar, 2, 2),
            CombatRules.GroupSize(boar, 2, 3), CombatRules.GroupSize(boar, 15, 9)));
    }
}
