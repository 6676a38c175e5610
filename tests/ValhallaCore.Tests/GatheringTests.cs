/*
 * Covers gathering. Rules.Gather and Rules.Action use the held tool to decide whether a node can
 * be worked and what it gives. WorldChanges counts hits and regrowth per node id. Logs turns a
 * felled tree into a log that is cut section by section. DepositState breaks a deposit piece by
 * piece, and pieces that lose their support fall with it.
 */
using Valhalla.Core.Gameplay;
using Valhalla.Core.World;

namespace Valhalla.Core.Tests;

public class GatheringTests
{
    static readonly Valhalla.Core.Data.GameData D = Data.Game;

    [Fact]
    public void ATreeFallsAfterItsHitsAndGrowsBackAfterItsTime()
    {
        var beech = D.ResourceNodes["beech"];
        var inventory = new Inventory();
        var skills = new SkillSet();
        var changes = new WorldChanges();
        const long node = 77;
        // RespawnHours converted to seconds, taking one day as 1200 seconds.
        double respawn = beech.RespawnHours / 24.0 * 1200;

        var refused = Rules.Gather(D, beech, inventory, skills, new Random(1));
        Assert.Equal((false, "Kräver stenyxa"), (refused.Ok, refused.Message));

        inventory.Add("stone_axe");
        var hits = new List<bool>();
        // Each swing succeeds and uses up the node but gives no items; the tree's wood comes from
        // the log instead.
        for (var i = 0; i < beech.Hits; i++)
        {
            var swing = Rules.Gather(D, beech, inventory, skills, new Random(1));
            Assert.True(swing.Ok && swing.UsesUpNode);
            Assert.Empty(swing.Items);
            hits.Add(changes.Hit(node, beech.Hits, 100, respawn));
        }
        // Hit reports true only on the last of the tree's hits, so the beech takes 3.
        Assert.Equal([false, false, true], hits);
        Assert.True(changes.IsDepleted(node));
        // Regrowth happens exactly at the hit time plus respawn, not one second earlier, and it
        // clears the hit count.
        Assert.Empty(changes.Regrow(100 + respawn - 1));
        Assert.Equal([node], changes.Regrow(100 + respawn));
        Assert.False(changes.IsDepleted(node));
        Assert.Equal(0, changes.HitsOn(node));

        var log = Logs.Fell(changes.NextLogId(), beech, 10, 2, 0, fromX: 10, fromZ: -3, scale: 1, radius: 0.3f, tree: node);
        // From a chopper at (10, -3) the log lies along +Z. Left is a bitmask with one bit per
        // remaining section, so 0b111 means all three of the 6-unit log's sections are still
        // there.
        Assert.Equal((0f, 1f, 3, 0b111, 6f), (log.DirX, log.DirZ, log.Pieces, log.Left, log.Length));
    }

    [Fact]
    public void WhatANodeGivesDependsOnTheToolAndTheHand()
    {
        var rock = D.ResourceNodes["rock"];
        var inventory = new Inventory();
        var random = new Random(3);

        // By hand the rock gives 1 stone and stays; with a pickaxe it is mined for 2 to 4 stone
        // and used up.
        var byHand = Rules.Gather(D, rock, inventory, new SkillSet(), random);
        Assert.True(byHand.Ok);
        Assert.False(byHand.UsesUpNode);
        Assert.Equal(1, inventory.Count("stone"));

        inventory.Add("stone_pickaxe");
        Assert.Equal("bryta", Rules.Action(D, rock, inventory).Verb);
        var mined = Rules.Gather(D, rock, inventory, new SkillSet(), random);
        Assert.True(mined.UsesUpNode);
        Assert.InRange(mined.Items["stone"], 2, 4);
        // With byHand true, foraging is the skill even while a pickaxe is held.
        Assert.Equal("foraging", Rules.Action(D, rock, inventory, byHand: true).Skill);

        var deadTree = D.ResourceNodes["dead_tree"];
        Assert.Equal("Kräver stenyxa", Rules.Action(D, deadTree, inventory, byHand: false).Reason);
        Assert.Equal("Går inte att plocka", Rules.Action(D, D.ResourceNodes["copper_ore"], inventory, byHand: true).Reason);
    }

    [Fact]
    public void AFelledLogIsCutSectionBySectionAndFallsApartWhenCutInTheMiddle()
    {
        var beech = D.ResourceNodes["beech"];
        var log = Logs.Fell(1, beech, 10, 2, 0, 10, -3, 1, 0.3f);
        var inventory = new Inventory();
        var skills = new SkillSet();
        // Centre of the middle of the three sections, where the chops below land.
        var (x, z) = log.PieceCenter(1);

        Assert.False(Logs.Chop(D, beech, log, inventory, skills, new Random(1), x, z).Ok);
        inventory.Add("stone_axe");

        var first = Logs.Chop(D, beech, log, inventory, skills, new Random(1), x, z);
        // The first chop is hit 1 of 2 on that section: no wood yet, and all bits still set.
        Assert.Equal((true, "Hugg 1/2", 1, 0b111), (first.Ok, first.Message, first.CutPiece, first.Log!.Left));
        Assert.Empty(first.Items);
        var cut = Logs.Chop(D, beech, first.Log, inventory, skills, new Random(1), x, z);
        // The second chop removes section 1 (bits 0b101), resets Hits and drops 2 to 4 wood on the
        // ground.
        Assert.Equal((1, 0b101, 0), (cut.CutPiece, cut.Log!.Left, cut.Log.Hits));
        Assert.InRange(cut.Items["wood"], 2, 4);
        Assert.EndsWith("på marken", cut.Message);

        long next = 10;
        // A gap in the middle splits the log in two; ids come from the supplied counter (10, 11),
        // and each part keeps the centre of one outer section.
        var parts = Logs.Split(cut.Log, () => next++);
        Assert.Equal([10L, 11L], parts.Select(p => p.Id));
        Assert.Equal([log.PieceCenter3(0), log.PieceCenter3(2)], parts.Select(p => p.PieceCenter3(0)));
        Assert.All(parts, p => Assert.Equal((1, 1), (p.Pieces, p.Left)));

        var last = parts[0] with { Hits = 1 };
        var (lx, lz) = last.PieceCenter(0);
        // A one-section log already holding one hit is finished by this chop, so no log remains.
        Assert.Null(Logs.Chop(D, beech, last, inventory, skills, new Random(1), lx, lz).Log);
    }

    [Fact]
    public void APickaxeBreaksADepositPieceByPieceAndWhatLosesHoldFallsWithIt()
    {
        // 0 and 3 stand on the ground, 1 rests on 0 and 2 on 1.
        var pieces = DepositPieces.FromJson(
            """{"pieces":[{"neighbours":[1],"grounded":true},{"neighbours":[0,2]},{"neighbours":[1]},{"grounded":true}]}""");
        // Every piece starts at health 2. Trace: the first PieceDamage(1) strike on piece 1 only
        // damages it; the second breaks it, and piece 2, which rested on it, falls too.
        // PieceDamage(2) breaks piece 0 in one strike, and a further strike on it breaks nothing.
        // Grounded piece 3 stands until struck with 2.
        var deposit = new DepositState(pieces, 2);

        Assert.Empty(deposit.Strike(1, Rules.PieceDamage(1)));
        Assert.False(deposit.IsWhole);
        Assert.Equal([1, 2], deposit.Strike(1, Rules.PieceDamage(1)));
        Assert.Equal([0], deposit.Strike(0, Rules.PieceDamage(2)));
        Assert.Empty(deposit.Strike(0, 2));
        Assert.Equal([0, 0, 0, 2], deposit.Health);
        Assert.Equal([3], deposit.Strike(3, 2));

        // Saved health [2, 1] for four pieces restores as [2, 1, 0, 0]; entries not given come
        // back at 0.
        var restored = DepositState.Restore(pieces, [2, 1], 2);
        Assert.Equal([2, 1, 0, 0], restored.Health);

        // 40 units of ore rock split between copper_ore and stone with a sum of 40; an unknown
        // rock gives all stone.
        var ores = Rules.PieceDrops(D, "copper_ore", 40, new Random(1));
        Assert.Equal(40, ores.Values.Sum());
        Assert.Equal(["copper_ore", "stone"], ores.Keys.Order());
        Assert.Equal(new Dictionary<string, int> { ["stone"] = 3 }, Rules.PieceDrops(D, "no_such_rock", 3, new Random(1)));
    }
}
