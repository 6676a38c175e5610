using System.Runtime.InteropServices;
using Valhalla.Core.Data;

namespace Valhalla.Core.Net;

/// <summary>One artifact: where it lives, its hash, its size. Paths are relative to the install root.</summary>
public sealed record UpdateFile(string Path, string Sha256, long Size);

/// <summary>What a build needs to be itself: the commit and, per platform, every artifact that build shipped.</summary>
public sealed class UpdateManifest
{
    /// <summary>The commit the build was made from. Empty when not set.</summary>
    public string Commit { get; set; } = "";

    /// <summary>Platform name (<see cref="RuntimeInformation.RuntimeIdentifier"/>) to its artifacts.</summary>
    public Dictionary<string, List<UpdateFile>> Platforms { get; set; } = new();

    /// <summary>Version of the manifest format itself.</summary>
    public int Protocol { get; set; }

    public static UpdateManifest FromJson(string json) =>
        Json.Deserialize<UpdateManifest>(json) ?? throw new InvalidDataException("empty update manifest");

    public string ToJson() => Json.Serialize(this);

    /// <summary>What this build still needs: artifacts whose local hash differs from the listed one. Refuses any
    /// listed path that could write outside the install.</summary>
    public List<UpdateFile> Needed(string platform, Func<string, string> localHash)
    {
        // A platform the manifest does not list needs nothing.
        if (!Platforms.TryGetValue(platform, out var listed)) return [];
        // Every path is checked before any hash is taken, so one bad entry refuses the whole list.
        // Paths are split on both separators, so "a\..\b" is caught as well, and any colon is
        // refused.
        foreach (var f in listed)
            if (f.Path.StartsWith("/") || f.Path.StartsWith("\\") || f.Path.Contains(":")
                || f.Path.Split(['/', '\\']).Contains(".."))
                throw new InvalidDataException("update path outside the install: " + f.Path);
        // Hex case is ignored, so an upper-case local hash still matches.
        return listed.Where(f => !string.Equals(localHash(f.Path), f.Sha256,
            StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
