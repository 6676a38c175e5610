namespace Valhalla.Core.Gameplay;

using Valhalla.Core.Data;

/// <summary>En planterad gröda: vilken, när, och hur lång växttid.</summary>
public sealed record PlantedCrop
{
    public PlantedCrop(string Seed, double PlantedAt, double GrowSeconds)
    {
        this.Seed = Seed;
        this.PlantedAt = PlantedAt;
        this.GrowSeconds = GrowSeconds;
    }

    public string Seed { get; init; }
    public double PlantedAt { get; init; }
    public double GrowSeconds { get; init; }

    public float Growth(double now) => (float)Math.Clamp((now - PlantedAt) / GrowSeconds, 0, 1);
    public bool Ripe(double now) => Growth(now) >= 1f;

    public void Deconstruct(out string Seed, out double PlantedAt, out double GrowSeconds)
    {
        Seed = this.Seed;
        PlantedAt = this.PlantedAt;
        GrowSeconds = this.GrowSeconds;
    }
}

/// <summary>Resultat av ett E på åkern: sår, skördar eller gör ingenting.</summary>
public sealed record TendOutcome(bool Ok, string Message, PlantedCrop? Crop, bool Changed);

public static class Farming
{
    /// <summary>
    /// E på en åker: i jord → sätt om du har frö; planterad och mogen → skörda
    /// med chans på dubbel skörd; inte mogen → säg hur länge. Rent lager-mässigt.
    /// <paramref name="biome"/> avgör vilka grödor som trivs i den mark du står på.
    /// </summary>
    public static TendOutcome Tend(GameData data, PlantedCrop? current, Inventory inventory,
        SkillSet skills, double now, float dayLengthSeconds, System.Random random, string? biome = null)
    {
        if (current is null)
        {
            // bara de grödor du har frö till, och bara de som trivs på just den här marken
            var sowable = data.Crops.Where(c => inventory.Count(c.Seed) > 0).ToList();
            // Sowing counts only the seed itself, not substitutes. If you hold seeds but none suit
            // this ground, the first seed's biomes are named.
            var crop = sowable.FirstOrDefault(c => GrowsIn(c, biome));
            if (crop is null && sowable.Count > 0)
            {
                var fit = sowable[0];
                var where = string.Join(", ", fit.Biomes.Select(b =>
                    data.Biomes.TryGetValue(b, out var bd) ? bd.Name.ToLowerInvariant() : b));
                return new TendOutcome(false, $"{fit.Name} växer inte här, bara i {where}", null, false);
            }
            if (crop is null)
                return new TendOutcome(false, "Inget att så: " + string.Join(", ",
                        data.Crops.Select(c => data.Items[c.Seed].Name.ToLowerInvariant())),
                    null, false);
            inventory.Remove(new Dictionary<string, int> { [crop.Seed] = 1 });
            // Growth time is shortened by up to a factor of 1.5 at level 100. With GrowHours 12, a
            // 1200 s day and level 40, that gives 600 / 1.2 = 500 s.
            var speed = 1f + skills.Level("farming") / (float)SkillSet.MaxLevel * 0.5f;
            var planted = new PlantedCrop(crop.Seed, now, crop.GrowHours / 24.0 * dayLengthSeconds / speed);
            var grew = skills.Gain("farming", 2f);
            return new TendOutcome(true, $"Sådde {crop.Name.ToLowerInvariant()}" +
                (grew ? $" · Odling {skills.Level("farming")}!" : ""), planted, true);
        }

        // This throws if the planted seed is no longer among the crops.
        var c = data.Crops.First(x => x.Seed == current.Seed);
        if (!current.Ripe(now))
            return new TendOutcome(false, $"{c.Name} växer, {current.Growth(now) * 100f:0} %", current, false);

        var luck = skills.Level("farming") / (float)SkillSet.MaxLevel;
        var got = new List<string>();
        foreach (var y in c.Yields)
        {
            // The skill shifts the roll upward and the result is capped at Max. With Min 1, Max 3,
            // roll 0.3 and level 60, the factor is 0.6, and 1 + round(1.2) = 2.
            var amount = y.Min + (int)MathF.Round((y.Max - y.Min)
                * MathF.Min(1f, random.NextSingle() + luck * 0.5f));
            // Anything beyond Room goes to Overflow, yet the message reports the full amount.
            inventory.Add(y.Item, amount);
            got.Add($"+{amount} {data.Items[y.Item].Name}");
        }
        var grewMore = skills.Gain("farming", 5f);
        return new TendOutcome(true, string.Join(", ", got) +
            (grewMore ? $" · Odling {skills.Level("farming")}!" : ""), null, true);
    }

    /// <summary>Trivs grödan på den här biomsmarken? Grödan anger sina hemmabiomer i &lt;Biomes&gt;.</summary>
    public static bool GrowsIn(CropDef crop, string? biome) =>
        crop.Biomes is not { Count: > 0 } || biome is null || crop.Biomes.Contains(biome);
}

public sealed class Inventory
{
    private readonly Dictionary<string, int> _counts = new();

    public IReadOnlyDictionary<string, int> Counts => _counts;
    public int Count(string item) => _counts.GetValueOrDefault(item);

    /// <summary>
    /// Hur många av <paramref name="item"/> finns, där tillgängligt lager räknar
    /// <see cref="Substitutes"/> — så zink även betalar galenit.
    /// </summary>
    public int Available(string item) =>
        Count(item) + (Substitutes.TryGetValue(item, out var alts) ? alts.Sum(Count) : 0);

    /// <summary>Skapelseläge: allt gratis, åt vilket håll.</summary>
    public bool Free { get; set; }

    /// <summary>Max antal belastningsplatser; null = obegränsat.</summary>
    public int? Capacity { get; set; }

    /// <summary>Item-ID på den väska som bärs; själva väskan tar ingen plats.</summary>
    public string? Bag { get; set; }

    /// <summary>Platser det finns saker i (stackade).</summary>
    public int SlotsUsed => _counts.Sum(kv =>
        SlotsFor(kv.Key, kv.Value - (kv.Key == Bag ? 1 : 0)));

    /// <summary>
    /// Det som aldrig fick plats. Töm och ge ut.
    /// </summary>
    public Dictionary<string, int> Overflow { get; } = new();
    public Dictionary<string, int> TakeOverflow()
    {
        // A copy is returned before clearing, so the caller keeps what was taken.
        var all = new Dictionary<string, int>(Overflow);
        Overflow.Clear();
        return all;
    }

    /// <summary>
    /// Ersättningsföremål per item: det som får betala i stället.
    /// </summary>
    public static IReadOnlyDictionary<string, string[]> Substitutes { get; set; }
        = new Dictionary<string, string[]>();

    /// <summary>Hur många av ett item som ryms per plats; förvalt 50.</summary>
    public static Func<string, int> StackOf { get; set; } = _ => 50;

    /// <summary>Antal platser ett item (upp till <paramref name="count"/>) tar med stapplingen som gäller.</summary>
    private static int SlotsFor(string item, int count) =>
        count <= 0 ? 0 : (count + Math.Max(1, StackOf(item)) - 1) / Math.Max(1, StackOf(item));

    /// <summary>Hur många till av <paramref name="item"/> som får plats i lagret.</summary>
    public int Room(string item)
    {
        if (Free || Capacity is not { } cap) return int.MaxValue;
        var stack = Math.Max(1, StackOf(item));
        // The one carried bag unit takes no slot, so it is left out of the partial-stack count, as
        // in SlotsUsed.
        var have = Count(item) - (item == Bag ? 1 : 0);
        // This is the space left in the last partly filled stack. With stack 50 and 120 held, 120
        // % 50 = 20, so 30 more fit without a new slot.
        var spare = have > 0 && have % stack != 0 ? stack - have % stack : 0;
        // SlotsUsed can exceed Capacity after a load or a capacity drop, so the number of free
        // slots is floored at zero.
        return spare + Math.Max(0, cap - SlotsUsed) * stack;
    }

    /// <summary>Läggs på lagret; returnerar hur mycket som ryms (resten hamnar i <see cref="Overflow"/>).</summary>
    public int Add(string item, int amount = 1)
    {
        if (amount <= 0) return 0;

        var actual = Math.Min(amount, Room(item));
        if (actual > 0) _counts[item] = Count(item) + actual;
        // The part that did not fit is added to any earlier overflow for that item, not put in its
        // place.
        if (actual < amount) Overflow[item] = Overflow.GetValueOrDefault(item) + amount - actual;
        return actual;
    }

    /// <summary>Finns allt? (I skapelseläge: alltid.)</summary>
    public bool Has(IReadOnlyDictionary<string, int> items) =>
        Free || items.All(kv => Available(kv.Key) >= kv.Value);

    /// <summary>Dra av, annars false. Föremålet först, sedan substituten.</summary>
    public bool Remove(IReadOnlyDictionary<string, int> items)
    {
        // Every entry is checked before anything is deducted, so a failing request changes
        // nothing.
        if (!Has(items)) return false;
        if (Free) return true;
        var counts = new Dictionary<string, int>(_counts);
        foreach (var (item, n) in items)
        {
            var left = n;
            // The item itself is used first, then its substitutes, largest stack first. The counts
            // are read once, before any are reduced.
            var order = new[] { item }.Concat(Substitutes.GetValueOrDefault(item) ?? Array.Empty<string>())
                                      .OrderBy(i => i == item ? 0 : 1)
                                      .ThenByDescending(i => counts.GetValueOrDefault(i)); // störst först
            foreach (var i in order)
            {
                var use = Math.Min(left, counts.GetValueOrDefault(i));
                if (use == 0) continue;
                counts[i] -= use;
                // Emptied entries are dropped so Counts and SlotsUsed hold no zero stacks.
                if (counts[i] == 0) counts.Remove(i);
                left -= use;
                if (left == 0) break;
            }
            if (left > 0) return false;
        }
        _counts.Clear();
        foreach (var (i, k) in counts) _counts[i] = k;
        return true;
    }

    /// <summary>Ersätter hela lagret (sparat spel). Överflödet hör sessionen till.</summary>
    public void Set(IEnumerable<KeyValuePair<string, int>> counts)
    {
        _counts.Clear();
        // Entries of zero or less are skipped. Overflow is left as it is.
        foreach (var (item, n) in counts)
            if (n > 0) _counts[item] = n;
    }
}
