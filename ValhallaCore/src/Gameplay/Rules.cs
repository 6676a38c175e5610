using System;
using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.Data;

namespace Valhalla.Core.Gameplay;

/// <param name="Ok">Whether the action was allowed.</param>
/// <param name="Message">What to say in the log.</param>
/// <param name="Items">What was actually given.</param>
/// <param name="Skill">The skill that was used, for the XP gain effect.</param>
/// <param name="LevelUp">Whether that skill went up a level.</param>
/// <param name="UsesUpNode">Whether the node is now spent.</param>
public sealed record GatherOutcome(
    bool Ok,
    string Message,
    Dictionary<string, int> Items,
    string? Skill,
    bool LevelUp,
    bool UsesUpNode);

/// <summary>
/// Ok is whether the craft happened, Message is the log line, and LevelUp is whether the recipe's
/// skill went up a level.
/// </summary>
public sealed record CraftOutcome(bool Ok, string Message, bool LevelUp);

/// <summary>
/// The decision rules for gathering, crafting, inventory and gear, over plain data
/// and random sources supplied by the caller.
/// </summary>
public static class Rules
{
    public const float GatherExperience = 2f;
    public const float CraftExperience = 5f;

    /// <summary>What a newcomer is dressed in.</summary>
    public static readonly string[] StartingClothes = ["linen_tunic", "linen_trousers", "leather_boots"];

    /// <summary>Worn last, after the clothes.</summary>
    public const string StartingBag = "leather_pouch";

    /// <summary>What you could stow without a bag to your back.</summary>
    public const int NoBagSlots = 8;

    /// <summary>Hits a hall wall takes before a piece of it comes down.</summary>
    public const int PieceHealth = 2;

    /// <summary>The most suitable held tool for a job, or null when none.</summary>
    public static ItemDef? BestTool(GameData data, Inventory inventory, string toolType)
        => inventory.Counts.Keys.Select(id => data.Items[id])
            .Where(item => item.ToolType == toolType)
            .OrderByDescending(item => item.ToolTier)
            .FirstOrDefault();

    /// <summary>What fits in the hand: a tool or a weapon, never body armour, which is worn rather
    /// than swung. A shield is worn rather than held.</summary>
    public static bool CanHold(ItemDef item)
        => item.Category is "tool" or "weapon" && !IsShield(item);

    /// <summary>What stays in the hand: what it is holding while it has any, else the best spare
    /// tool of that kind.</summary>
    public static string? Hand(GameData data, Inventory inventory, string? held,
                               string? usedTool = null)
    {
        // Something no longer carried cannot stay in the hand.
        if (held is not null && inventory.Count(held) == 0) held = null;
        // The tool is swapped in only when the hand holds nothing of the type used. With no such
        // tool carried, the held item stays.
        if (usedTool is not null && (held is null || data.Items[held].ToolType != usedTool))
            held = BestTool(data, inventory, usedTool)?.Id ?? held;
        return held;
    }

    /// <summary>Where an item is worn, or null when it cannot be worn.</summary>
    public static string? WornSlot(ItemDef item)
        => item.Armor is { } armor ? Json.Text(armor, "slot")
         : IsShield(item) ? "offhand"
         : null;

    /// <summary>A shield is the one weapon that is worn, in the spare hand, rather than held.</summary>
    public static bool IsShield(ItemDef item)
        => item.Weapon is { } weapon && Json.Text(weapon, "type") == "shield";

    /// <summary>The worn gear after putting <paramref name="item"/> on in its slot, or taking it
    /// off when it is already worn there; unchanged when the item cannot be worn or is not
    /// carried.</summary>
    public static Dictionary<string, string> Wear(GameData data, Inventory inventory,
                                                  IReadOnlyDictionary<string, string> worn,
                                                  string item)
    {
        // This is always a new dictionary, so the caller's worn set is never changed.
        var changed = new Dictionary<string, string>(worn);
        if (!data.Items.TryGetValue(item, out var def) || WornSlot(def) is not { } slot
            || inventory.Count(item) == 0) return changed;
        // Wearing what is already in its slot takes it off; anything else in that slot is
        // replaced.
        if (changed.GetValueOrDefault(slot) == item) changed.Remove(slot);
        else changed[slot] = item;
        return changed;
    }

    /// <summary>Slots the wearer carries, counting the bag on their back.</summary>
    public static int BagSlots(GameData data, IReadOnlyDictionary<string, string>? worn)
    {
        string? id = worn is null ? null : worn.GetValueOrDefault("bag");
        // This is the worn bag's armour "slots" value, truncated to an int. Without a bag, or with
        // an unknown or non-armour one, it is 8.
        return id is not null && data.Items.TryGetValue(id, out var def) && def.Armor is { } armor
            ? (int)Json.Number(armor, "slots") : NoBagSlots;
    }

    /// <summary>Sets the inventory's bag and its room from what is worn.</summary>
    public static void FitBag(GameData data, Inventory inventory, IReadOnlyDictionary<string, string>? worn)
    {
        inventory.Bag = worn is null ? null : worn.GetValueOrDefault("bag");
        inventory.Capacity = BagSlots(data, worn);
    }

    /// <summary>Coming home dressed: the tunic, the trousers, the boots and the bag are added to the
    /// inventory and worn. Returns the worn slots that were filled.</summary>
    public static Dictionary<string, string> DressNewcomer(GameData data, Inventory inventory)
    {
        var worn = new Dictionary<string, string>();
        foreach (string id in StartingClothes.Append(StartingBag))
        {
            // Ids not in the data are skipped. Each item is added before Wear, which refuses what
            // is not carried.
            if (!data.Items.ContainsKey(id)) continue;
            inventory.Add(id, 1);
            worn = Wear(data, inventory, worn, id);
        }
        return worn;
    }

    /// <summary>The worn list with anything no longer carried taken off.</summary>
    public static Dictionary<string, string> StillWorn(Inventory inventory,
                                                       IReadOnlyDictionary<string, string> worn)
        => worn.Where(kv => inventory.Count(kv.Value) > 0).ToDictionary(kv => kv.Key, kv => kv.Value);

    /// <summary>Which result a worked node yields now, the verb for the act
    /// and why it cannot be worked when that is the case.</summary>
    public static (List<YieldDef>? Yields, string Skill, string Verb, string? Reason)
        Action(GameData data, ResourceNodeDef node, Inventory inventory, bool? byHand = null)
    {
        if (byHand == true)
        {
            var hand = node.Hand;
            return hand is not null ? (hand.Yields, hand.Skill, hand.Verb, null)
                                    : (null, node.Skill, "", "Går inte att plocka");
        }
        if (node.Tool is { } toolType && node.Yields is { } yields)
        {
            var tool = BestTool(data, inventory, toolType);
            if (tool is not null && tool.ToolTier >= node.MinToolTier)
                return (yields, node.Skill, ToolVerb(toolType), null);
            // With a hand route and no insistence on the tool, a missing tool falls through to
            // working by hand below.
            if (node.Hand is null || byHand == false)
            {
                // This names the weakest tool that is good enough, falling back to the bare tool
                // type when none is defined.
                string needs = data.Items.Values
                    .Where(i => i.ToolType == toolType && i.ToolTier >= node.MinToolTier)
                    .OrderBy(i => i.ToolTier).FirstOrDefault()?.Name ?? toolType;
                return (null, node.Skill, "", "Kräver " + needs.ToLowerInvariant());
            }
        }
        if (node.Hand is { } perHand)
            return (perHand.Yields, perHand.Skill, perHand.Verb, null);
        return (null, node.Skill, "", "Går inte att samla");
    }

    /// <summary>Damage one swing of a tool takes off a timber piece: a tool of tier 2 or better
    /// takes the whole piece, a lesser one a single hit.</summary>
    public static int PieceDamage(int toolTier) => toolTier >= 2 ? PieceHealth : 1;

    /// <summary>What comes down when timber pieces fall: for each fallen piece, even odds of its
    /// log back or a stone. <paramref name="prop"/> is the resource node id for the piece; pieces
    /// without that kind of yield drop stone.</summary>
    public static Dictionary<string, int> PieceDrops(GameData data, string prop, int fallen,
                                                     Random random)
    {
        var drops = new Dictionary<string, int>();
        // The first yield's item counts as the piece's log. With no node or no yields, every drop
        // is stone.
        string? log = data.ResourceNodes.TryGetValue(prop, out var node)
                      && node.Yields is { Count: > 0 } ? node.Yields[0].Item : null;
        for (int i = 0; i < fallen; i++)
        {
            string item = log is not null && random.NextDouble() < 0.5 ? log : "stone";
            drops[item] = drops.GetValueOrDefault(item) + 1;
        }
        return drops;
    }

    /// <summary>Take what a node gives into the inventory, if the node allows it at all.</summary>
    public static GatherOutcome Gather(
        GameData data,
        ResourceNodeDef node,
        Inventory inventory,
        SkillSet skills,
        Random random,
        bool? byHand = null)
    {
        var (yields, skill, _, reason) = Action(data, node, inventory, byHand);
        if (yields is null)
            return new GatherOutcome(false, reason ?? "", new(), null, false, false);

        // Hand yields come back as a different list from the node's own, so a reference check
        // tells hand work from tool work. A node with no tool never counts as hand work.
        bool handWork = node.Tool is not null && yields != node.Yields;

        // a node that leaves a log, or is hewn or taken in pieces, gives nothing here but the
        // practice unless it is worked by hand instead of with its tool
        if (node.Log is not null && !handWork)
            return new GatherOutcome(true, "", new(), skill, skills.Gain(skill, GatherExperience), true);
        if ((node.Hewn || node.Pieces) && !handWork)
            return new GatherOutcome(true, "", new(), skill, skills.Gain(skill, GatherExperience), false);

        var gained = Roll(yields, skills, random, skill);
        foreach (var (itemId, count) in gained) inventory.Add(itemId, count);

        bool leveled = skills.Gain(skill, GatherExperience);
        string message = gained.Count == 0
            ? "Inget den här gången"
            : string.Join(", ", gained.Select(g => $"+{g.Value} {data.Items[g.Key].Name}"));
        // Tool work spends the node; hand work leaves it standing.
        return new GatherOutcome(true, message, gained, skill, leveled, !handWork);
    }

    /// <summary>
    /// Random rolls from a yield table; skill raises both the chance and the amounts.
    /// </summary>
    public static Dictionary<string, int> Roll(IEnumerable<YieldDef> yields, SkillSet skills,
                                               Random random, string skill = "mining")
    {
        // Level 50 gives a bonus of 0.5, which adds 0.1 to each chance and 0.25 to each amount
        // roll.
        float bonus = skills.Level(skill) / (float)SkillSet.MaxLevel;
        var gained = new Dictionary<string, int>();
        foreach (var y in yields)
        {
            if (random.NextSingle() > y.Chance + bonus * 0.2f)
                continue;
            // The amount roll is capped at 1. With Min 1, Max 3, a roll of 0.6 and a bonus of 0.5
            // this gives 1 + round(2 × 0.85) = 3. MathF.Round sends halves to the even number.
            int amount = y.Min + (int)MathF.Round((y.Max - y.Min) * MathF.Min(1f, random.NextSingle() + bonus * 0.5f));
            // A roll of zero adds no entry.
            if (amount > 0) gained[y.Item] = gained.GetValueOrDefault(y.Item) + amount;
        }
        return gained;
    }

    /// <summary>What is missing for a recipe: the station, the tool, the materials.</summary>
    public static List<string> Missing(GameData data, RecipeDef recipe, Inventory inventory,
                                       ICollection<string> nearbyStations)
    {
        var missing = new List<string>();
        if (recipe.Station is { } station && !nearbyStations.Contains(station))
            missing.Add(data.Items[station].Name.ToLowerInvariant() + " i närheten");
        // When inventory.Free is set, only the station is checked.
        if (inventory.Free) return missing;
        if (recipe.RequiresTool is { } tool && BestTool(data, inventory, tool) is null)
            missing.Add(data.Items.Values.First(i => i.ToolType == tool).Name.ToLowerInvariant());
        foreach (var (itemId, needed) in recipe.Inputs)
        {
            int have = inventory.Available(itemId);
            if (have < needed) missing.Add($"{needed - have} {data.Items[itemId].Name.ToLowerInvariant()}");
        }
        return missing;
    }

    public static CraftOutcome Craft(
        GameData data,
        RecipeDef recipe,
        Inventory inventory,
        SkillSet skills,
        ICollection<string> nearbyStations)
    {
        // Everything is checked before anything is removed, so a failed craft costs nothing.
        var missing = Missing(data, recipe, inventory, nearbyStations);
        if (missing.Count > 0)
            return new CraftOutcome(false, "Saknar " + string.Join(", ", missing), false);

        // An item and its substitute in one recipe can pass the count above and still fall short.
        if (!inventory.Remove(recipe.Inputs)) return new CraftOutcome(false, "Saknar material", false);
        foreach (var (itemId, amount) in recipe.Outputs) inventory.Add(itemId, amount);
        bool leveled = skills.Gain(recipe.Skill, CraftExperience);
        return new CraftOutcome(
            true,
            string.Join(", ", recipe.Outputs.Select(o => $"+{o.Value} {data.Items[o.Key].Name}")),
            leveled);
    }

    /// <summary>
    /// Unknown tool types get the general verb.
    /// </summary>
    private static string ToolVerb(string toolType) => toolType switch
    {
        "axe" => "hugga",
        "pickaxe" => "bryta",
        "knife" => "skära",
        _ => "använda",
    };
}
