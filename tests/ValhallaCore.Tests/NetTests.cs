/*
 * Checks joining and updates. JoinCheck.Refusal returns null to admit a client, or a refusal
 * message otherwise. UpdateManifest reads per-platform file lists, reports the files whose local
 * hash differs, and rejects paths that leave the install.
 */
using Valhalla.Core.Net;

namespace Valhalla.Core.Tests;

public class NetTests
{
    [Fact]
    public void JoinCheck_RefusesAnotherProtocolAndAWrongPassword()
    {
        Assert.Null(JoinCheck.Refusal(JoinCheck.Protocol, "hemligt", "hemligt"));
        // Matching passwords admit the client, including two empty ones. A different protocol or a
        // password differing only in case is refused, so the comparison is case-sensitive.
        Assert.Null(JoinCheck.Refusal(JoinCheck.Protocol, "", ""));
        Assert.Contains("annan version", JoinCheck.Refusal(JoinCheck.Protocol + 1, "hemligt", "hemligt"));
        Assert.Equal("Fel lösenord.", JoinCheck.Refusal(JoinCheck.Protocol, "Hemligt", "hemligt"));
    }

    [Fact]
    public void UpdateManifest_ListsTheChangedFilesAndRefusesAPathOutsideTheInstall()
    {
        var manifest = UpdateManifest.FromJson(
            """{"commit":"abc","protocol":1,"platforms":{"linux-x64":[{"path":"Valhalla.pck","sha256":"AA","size":10},{"path":"data/items.json","sha256":"bb","size":2}]}}""");
        var local = new Dictionary<string, string> { ["Valhalla.pck"] = "aa", ["data/items.json"] = "cc" };

        // Hashes compare without regard to case: "AA" matches local "aa", while "bb" against "cc"
        // is needed.
        var needed = manifest.Needed("linux-x64", p => local[p]);

        Assert.Equal(["data/items.json"], needed.Select(f => f.Path));
        // An unknown platform needs nothing.
        Assert.Empty(manifest.Needed("win-x64", p => local[p]));
        var roundTrip = UpdateManifest.FromJson(manifest.ToJson());
        Assert.Equal("abc", roundTrip.Commit);

        manifest.Platforms["linux-x64"].Add(new UpdateFile("data/../../evil.sh", "00", 1));
        // A path climbing out with ".." makes Needed throw InvalidDataException.
        Assert.Throws<InvalidDataException>(() => manifest.Needed("linux-x64", p => ""));
    }
}
