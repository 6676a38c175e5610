#nullable enable
using System.Globalization;

namespace Valhalla.Core.Dev;

/// <summary>One admin instruction, parsed from a chat line.</summary>
public sealed class DevCommand
{
    /// <summary>No more animals at once than this.</summary>
    public const int MaxSpawn = 12;

    /// <summary>Lowercase, no slash: <c>god</c>, <c>give</c>, <c>hour</c>, <c>weather</c>, <c>tp</c>, <c>spawn</c>, …</summary>
    public string Name { get; private set; } = "";

    /// <summary>What's left of the words, lowercased (item ids, weather names, places).</summary>
    public string? Text { get; private set; }

    /// <summary>How many — part of <see cref="Text"/> as <c>give iron:5</c>.</summary>
    public int Amount { get; private set; } = 1;

    /// <summary>A plain number — only <c>hour</c> uses it.</summary>
    public float? Number { get; private set; }

    /// <summary>World coordinates (x, z) — <c>tp 100,-30</c>.</summary>
    public (float X, float Z)? Point { get; private set; }

    /// <summary>A sentence for client and log when the line isn't a command; otherwise <c>null</c>.</summary>
    public string? Error { get; private set; }

    /// <summary>Every verb there is.</summary>
    public static IEnumerable<string> Names => Help.Keys;

    /// <summary>The verbs and what they take — for <c>help</c>, one line each, in this order.</summary>
    public static readonly IReadOnlyDictionary<string, string> Help = new Dictionary<string, string>
    {
        ["god"]     = "god – ingen skada, full hälsa och ork (av/på)",
        ["free"]    = "free – inget kostar något, bygg vad som helst (av/på, för alla)",
        ["fast"]    = "fast – tiden går fort (av/på)",
        ["heal"]    = "heal – full hälsa och ork",
        ["give"]    = "give <sak>[:antal] – t.ex. give iron_sword, give wood:50",
        ["hour"]    = "hour <0-24> – klockan, t.ex. hour 22",
        ["weather"] = "weather <väder|auto> – t.ex. weather storm",
        ["tp"]      = "tp <x>,<z> eller tp <plats> – flytta dig",
        ["spawn"]   = "spawn <djur>[:antal] – djur som anfaller, 8 m framför dig",
        ["help"]    = "help – alla kommandon",
    };

    public static DevCommand Parse(string line)
    {
        // A null separator array splits on any whitespace, and runs of spaces give no empty words.
        var parts = line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var command = new DevCommand();
        if (parts.Length == 0) return command.Fail("Skriv ett kommando (help visar alla).");
        command.Name = parts[0].ToLowerInvariant();
        // Words after the verb are rejoined with single spaces, so "tp  old   farm" gives "old
        // farm".
        var rest = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : null;

        switch (command.Name)
        {
            case "god": case "free": case "fast": case "heal": case "help":
                break; // no arguments

            case "give": case "spawn":
                if (rest is null) return command.Fail(Help[command.Name]);
                // Only the first two colon parts count: "wood:5:9" gives wood and 5. Integer style
                // allows spaces, so "wood : 5" parses too.
                var part = rest.Split(':');
                command.Text = part[0].Trim().ToLowerInvariant();
                if (part.Length > 1)
                {
                    // Zero, negative, non-numeric and out-of-range amounts all fail with the
                    // verb's help line.
                    if (!int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var amount) || amount < 1)
                        return command.Fail(Help[command.Name]);
                    command.Amount = amount;
                }
                // The cap applies only to spawn; give has no upper bound.
                if (command.Name == "spawn" && command.Amount > MaxSpawn)
                    return command.Fail($"Högst {MaxSpawn} djur åt gången.");
                break;

            case "hour":
                // A comma is read as a decimal point, so "22,5" means 22.5. Both 0 and 24 are
                // accepted.
                if (rest is null || !float.TryParse(rest.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var hour) || hour is < 0 or > 24)
                    return command.Fail(Help["hour"]);
                command.Number = hour;
                break;

            case "weather":
                if (rest is null) return command.Fail(Help["weather"]);
                command.Text = rest.Trim().ToLowerInvariant();
                break;

            case "tp":
                if (rest is null) return command.Fail(Help["tp"]);
                // Anything that isn't exactly two parseable numbers, such as "1,2,3", is treated
                // as a place name.
                var coords = rest.Split(',');
                if (coords.Length == 2
                    && float.TryParse(coords[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(coords[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
                    command.Point = (x, z);
                else
                    command.Text = rest.Trim().ToLowerInvariant();
                break;

            default:
                return command.Fail("Okänt kommando: " + command.Name + " (help visar alla).");
        }

        return command;
    }

    /// <summary>
    /// Fail returns the same instance with Name kept, so callers must check Error rather than null.
    /// </summary>
    private DevCommand Fail(string error) { Error = error; return this; }
}
