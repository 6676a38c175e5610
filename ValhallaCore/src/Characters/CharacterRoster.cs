using Valhalla.Core.Data;

namespace Valhalla.Core.Characters;

/// <summary>One saved character. Immutable: changing one writes a new record.</summary>
public sealed record CharacterProfile(string Id, string Name, int Look);

/// <summary>
/// Your characters and which one you last played.
/// </summary>
public sealed class CharacterRoster
{
    public List<CharacterProfile> Characters { get; init; } = new();

    /// <summary>Id of the one you last played. Null until there are any.</summary>
    public string? Last { get; set; }

    public const int MaxNameLength = 20;

    public CharacterProfile? Find(string id) => Characters.FirstOrDefault(c => c.Id == id);
    public CharacterProfile? LastPlayed => Last is { } id ? Find(id) : null;

    /// <summary>Why this name is no good, or <c>null</c> if it is.</summary>
    public string? Problem(string name)
    {
        // Checks use the trimmed name: "  Ulf  " is three characters and clashes with "ulf".
        name = name.Trim();
        if (name.Length == 0) return "Skriv ett namn.";
        if (name.Length > MaxNameLength) return $"Högst {MaxNameLength} tecken.";
        // This is an ordinal, case-ignoring match. Stored names are trimmed too, since Create
        // stores name.Trim().
        if (Characters.Any(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))
            return "Det namnet finns redan.";
        return null;
    }

    /// <summary>Adds and returns the new character. The seed is the caller's.</summary>
    public CharacterProfile Create(string name, string body, AppearanceDef def, uint seed, string? firstId = null)
    {
        var problem = Problem(name);
        if (problem != null) throw new ArgumentException(problem, nameof(name));
        // Only the first character may take the given id.
        var id = Characters.Count == 0 && !string.IsNullOrEmpty(firstId)
            ? firstId
            : Guid.NewGuid().ToString("N");
        // id is non-null here because firstId is taken only when non-empty.
        var profile = new CharacterProfile(id!, name.Trim(),
            Appearance.NewCharacter(def, body, seed).Encode(def));
        Characters.Add(profile);
        Last = profile.Id;
        return profile;
    }

    public void Remove(string id)
    {
        Characters.RemoveAll(c => c.Id == id);
        // Falls back to the first remaining character, or null once none are left.
        if (Last == id) Last = Characters.FirstOrDefault()?.Id;
    }

    public void SetLook(string id, int look)
    {
        var i = Characters.FindIndex(c => c.Id == id);
        // Records are immutable, so the copy replaces the old one at the same index. Unknown ids
        // are ignored.
        if (i >= 0) Characters[i] = Characters[i] with { Look = look };
    }

    public string ToJson() => Json.Serialize(this);

    public static CharacterRoster FromJson(string json)
    {
        // A damaged file is treated as no roster at all.
        try { return Json.Deserialize<CharacterRoster>(json) ?? new CharacterRoster(); }
        catch { return new CharacterRoster(); }
    }
}
