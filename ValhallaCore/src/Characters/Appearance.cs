using System.Collections.Generic;
using System.Linq;
using Valhalla.Core.World;

namespace Valhalla.Core.Characters;

/// <summary>A character's dressing — language-neutral: part ids and hex colors only. The
/// renderer layering them stays in the shell.</summary>
public sealed record Appearance(
    string Hair,
    string Beard,
    string Headwear,
    bool Cloak,
    bool LongTunic,
    IReadOnlyDictionary<string, string> Colors,
    string Body = "man")
{
    /// <summary>Body shapes the shell has art for.</summary>
    public static readonly string[] Bodies = { "man", "woman" };

    /// <summary>Every part id the shell has sprite art for.</summary>
    public static readonly string[] AllParts =
    {
        "hair_top", "hair_short", "hair_long", "hair_braids",
        "beard_full", "beard_braided", "beard_short",
        "helmet", "fur_hat", "cloak", "tunic_long",
    };

    /// <summary>The parts the renderer should stack bottom-up: every non-"none" choice,
    /// plus the scalp when there's no headgear, plus the garments.</summary>
    public IEnumerable<string> VisibleParts()
    {
        foreach (string part in new[] { Hair, Beard, Headwear })
            if (part != "none") yield return part;
        if (Hair != "none" && Headwear == "none") yield return "hair_top";
        if (Cloak) yield return "cloak";
        if (LongTunic) yield return "tunic_long";
    }

    /// <summary>
    /// Bit widths in the order of Encode's flags and Decode's indices. They total 30 and fill bits
    /// 0 to 29; a width of 3 holds indices 0 to 7.
    /// </summary>
    private static readonly int[] Widths = { 3, 3, 2, 1, 1, 3, 3, 4, 4, 3, 3 };

    /// <summary>A look that came off the wire: a negative value is an encoded look and is
    /// decoded through the def; any other value is used as a seed for Generate.</summary>
    public static Appearance FromLook(AppearanceDef def, int look) =>
        look < 0 ? Decode(def, look) : Generate(def, unchecked((uint)look));

    /// <summary>Pack into the replicated int: each choice as its index in its list, bit 30
    /// for the body, and the sign bit always set, so every encoded look is negative.</summary>
    public int Encode(AppearanceDef def)
    {
        // each value reduced to its index in its list; widths live with the counts above
        int[] flags =
        {
            Pick(def.Hair, p => p.Id == Hair),
            Pick(def.Beard, p => p.Id == Beard),
            Pick(def.Headwear, p => p.Id == Headwear),
            Cloak ? 1 : 0,
            LongTunic ? 1 : 0,
            Pick(def.Colors.Skin, c => c == Colors["skin"]),
            Pick(def.Colors.Hair, c => c == Colors["hair"]),
            Pick(def.Colors.Cloth, c => c == Colors["cloth_main"]),
            Pick(def.Colors.Cloth, c => c == Colors["cloth_accent"]),
            Pick(def.Colors.Leather, c => c == Colors["leather"]),
            Pick(def.Colors.Fur, c => c == Colors["fur"]),
        };
        int low = 0;
        for (int i = 0, bit = 0; i < flags.Length; i++)
        {
            // The mask keeps a field from spilling into its neighbour. Example: hair index 5 fills
            // bits 0 to 2 and beard index 2 lands in bits 3 to 5, giving 5 | 16 = 21.
            low |= (flags[i] & ((1 << Widths[i]) - 1)) << bit;
            bit += Widths[i];
        }
        // bit 30 = woman, apart from the packed fields in the low bits; bit 31 keeps the look negative
        return low | (Body == "woman" ? WomanBit : 0) | int.MinValue;
    }

    /// <summary>
    /// This bit sits just above the 30 packed bits, so it never overlaps a field.
    /// </summary>
    private const int WomanBit = 1 << 30;

    private static Appearance Decode(AppearanceDef def, int look)
    {
        int[] fields = new int[Widths.Length];
        for (int k = 0, bit = 0; k < Widths.Length; k++)
        {
            // Only bits 0 to 29 are read, so the sign bits that shifting a negative look brings in
            // never reach a field.
            fields[k] = (look >> bit) & ((1 << Widths[k]) - 1);
            bit += Widths[k];
        }
        var colors = new Dictionary<string, string>
        {
            ["skin"] = At(def.Colors.Skin, fields[5]), ["hair"] = At(def.Colors.Hair, fields[6]),
            ["cloth_main"] = At(def.Colors.Cloth, fields[7]), ["cloth_accent"] = At(def.Colors.Cloth, fields[8]),
            ["leather"] = At(def.Colors.Leather, fields[9]), ["fur"] = At(def.Colors.Fur, fields[10]),
        };
        return new Appearance(
            At(def.Hair, fields[0]).Id, At(def.Beard, fields[1]).Id, At(def.Headwear, fields[2]).Id,
            fields[3] == 1, fields[4] == 1, colors, (look & WomanBit) != 0 ? "woman" : "man");
    }

    /// <summary>A new character's dressing for the given body, rolled from the seed.
    /// An unknown body is "man".</summary>
    public static Appearance NewCharacter(AppearanceDef def, string body, uint seed)
    {
        // Body is set after the rolls, so a seed gives the same dressing for either body apart
        // from the beard.
        Appearance a = Generate(def, seed) with { Body = Bodies.Contains(body) ? body : "man" };
        // a woman carries no beard
        return a.Body == "woman" ? a with { Beard = "none" } : a;
    }

    /// <summary>A starting dressing from a def + a seed: a weighted roll per slot.</summary>
    public static Appearance Generate(AppearanceDef def, uint seed)
    {
        int roll = 0;
        // Each call advances roll, so which value a slot gets depends on the order of the calls
        // below.
        float next() => Valhalla.Core.World.TerrainNoise.Hash01((int)seed, roll++, 659918u);
        string weighted(List<WeightedPart> parts)
        {
            // With every weight 0, pick is 0 and the first part is returned. An empty list throws
            // at parts[^1].
            float pick = next() * parts.Sum(p => p.Weight);
            foreach (var part in parts)
            {
                pick -= part.Weight;
                if (pick <= 0) return part.Id;
            }
            // Reached when float rounding leaves pick just above zero after the last part.
            return parts[^1].Id;
        }
        // The modulo keeps a roll of exactly 1 inside the list. An empty list throws.
        string oneOf(List<string> options) => options[(int)(next() * options.Count) % options.Count];

        // Reordering these rolls changes the look every seed produces, and FromLook rebuilds a
        // look from its seed on the receiving side.
        string hair = weighted(def.Hair), beard = weighted(def.Beard), headwear = weighted(def.Headwear);
        bool cloak = next() < def.CloakChance;
        bool longTunic = next() < def.LongTunicChance;
        string clothMain = oneOf(def.Colors.Cloth), clothAccent = oneOf(def.Colors.Cloth);
        // Contrast rule: the accent should not match the main cloth, so on a match it is
        // moved three places along the cloth pool.
        if (clothAccent == clothMain)
            clothAccent = def.Colors.Cloth[(def.Colors.Cloth.IndexOf(clothMain) + 3) % def.Colors.Cloth.Count];
        var colors = new Dictionary<string, string>
        {
            ["skin"] = oneOf(def.Colors.Skin), ["hair"] = oneOf(def.Colors.Hair),
            ["cloth_main"] = clothMain, ["cloth_accent"] = clothAccent,
            ["leather"] = oneOf(def.Colors.Leather), ["fur"] = oneOf(def.Colors.Fur),
        };
        return new Appearance(hair, beard, headwear, cloak, longTunic, colors);
    }

    /// <summary>Index of the first match, or 0 when the value is missing from its pool:
    /// IndexOf's -1 would shift every later bit field.</summary>
    internal static int Pick<T>(List<T> list, System.Func<T, bool> match) => System.Math.Max(0, list.FindIndex(p => match(p)));
    /// <summary>At, clamped: an index past the end of this build's list gives its last
    /// entry rather than throwing.</summary>
    internal static T At<T>(List<T> list, int i) => list[System.Math.Min(i, list.Count - 1)];
}
