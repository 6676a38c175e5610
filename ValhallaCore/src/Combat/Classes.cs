using Valhalla.Core.Data;

namespace Valhalla.Core.Combat;

/// <summary>The classes a player fights as: a main class, and a second one that lends its signature ability.</summary>
public sealed record ClassChoice(string Main, string? Second = null);

/// <summary>What a class choice allows: whether it is valid, its health, the abilities it knows and the keys they sit on.</summary>
public static class Classes
{
    /// <summary>The class of a player who has chosen none.</summary>
    public static ClassChoice Default { get; } = new("warrior");

    /// <summary>Why the choice cannot be made, or null when it can.</summary>
    public static string? Problem(GameData data, ClassChoice choice)
    {
        if (!data.Classes.ContainsKey(choice.Main)) return "Okänd klass: " + choice.Main;
        if (choice.Second is { } second && !data.Classes.ContainsKey(second)) return "Okänd klass: " + second;
        if (choice.Second == choice.Main) return "Andraklassen måste vara en annan än huvudklassen";
        return null;
    }

    /// <summary>The extra health the main class gives.</summary>
    public static float HealthBonus(GameData data, ClassChoice choice) =>
        data.Classes.TryGetValue(choice.Main, out var main) ? main.HealthBonus : 0f;

    /// <summary>Whether the choice can use the ability: every ability of the main class, and the second class's signature.</summary>
    public static bool Knows(GameData data, ClassChoice choice, string abilityId) =>
        (data.Classes.TryGetValue(choice.Main, out var main) && main.Abilities.Contains(abilityId))
        || (choice.Second is { } second && data.Classes.TryGetValue(second, out var other) && other.Signature == abilityId);

    /// <summary>The abilities on their keys: the main class's on the left button, Q, R and T, the second class's signature on G.</summary>
    public static IEnumerable<(string Key, AbilityDef Ability)> Loadout(GameData data, ClassChoice choice)
    {
        string[] keys = ["lmb", "Q", "R", "T"];
        if (data.Classes.TryGetValue(choice.Main, out var main))
            foreach (var (key, id) in keys.Zip(main.Abilities))
                if (data.Abilities.TryGetValue(id, out var ability)) yield return (key, ability);
        if (choice.Second is { } second && data.Classes.TryGetValue(second, out var other) && data.Abilities.TryGetValue(other.Signature, out var signature))
            yield return ("G", signature);
    }
}
