using System.Text.Json;

namespace Valhalla.Core.Data;

/// <summary>
/// The one way the Core reads and writes JSON: camelCase on the way out, any case on the way in,
/// and the loose blocks (an item's weapon, armour, effect) read key by key.
/// </summary>
public static class Json
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// <summary>The value as JSON text.</summary>
    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    /// <summary>The value read from JSON text; null for a JSON null.</summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);

    /// <summary>A number under <paramref name="key"/>, or 0 when there is none.</summary>
    public static float Number(Dictionary<string, object> block, string key) => block.TryGetValue(key, out var value) ? (JsonElement)value switch
    {
        { ValueKind: JsonValueKind.Number } e => e.GetSingle(),
        { ValueKind: JsonValueKind.True } => 1,
        _ => 0,
    } : 0;

    /// <summary>A string under <paramref name="key"/>, or null when there is none.</summary>
    public static string? Text(Dictionary<string, object> block, string key) => block.TryGetValue(key, out var value) ? (JsonElement)value switch
    {
        { ValueKind: JsonValueKind.String } e => e.GetString(),
        { ValueKind: JsonValueKind.Null or JsonValueKind.Undefined } => null,
        var e => e.GetRawText(),
    } : null;

    /// <summary>A nested block under <paramref name="key"/>, or null when there is none.</summary>
    public static Dictionary<string, object>? Block(Dictionary<string, object> block, string key) => block.TryGetValue(key, out var value) ? (JsonElement)value switch
    {
        { ValueKind: JsonValueKind.Object } e => e.EnumerateObject().ToDictionary(p => p.Name, p => (object)p.Value.Clone()),
        _ => null,
    } : null;
}
