/*
 * Checks the rules the update and helper code depend on. These are manifest signature checks,
 * canonical JSON encoding, and how Updater chooses between the seed folder, the network and files
 * already present. They also cover path containment, hashing, runtime download rules, and the
 * fallbacks for corrupt settings and odd live or ban JSON. Most tests start from the signed
 * manifest served by the local test server. They alter it with record `with` expressions, or
 * redirect Origin to a responder or a closed port, to force a single code path.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrideBex.Launcher.Core;
using static PrideBex.Launcher.Tests.Setup;

namespace PrideBex.Launcher.Tests;

/// <summary>The rules and error paths the jobs rest on, grouped by part.</summary>
public class RuleTests
{
    /// <summary>
    /// A Progress with no handler discards every UpdateStatus, so the updater runs without
    /// reporting anywhere.
    /// </summary>
    private static readonly IProgress<UpdateStatus> Quiet = new Progress<UpdateStatus>();

    private static async Task<Manifest> StandInManifest()
    {
        // Origin is set before the UpdateClient is built, the same order every test here follows.
        Origin();
        using var client = new UpdateClient();
        return await client.GetManifestAsync(CancellationToken.None);
    }

    [Fact]
    public async Task UpdateClientRefusesAlteredWronglySignedAndUnreachableManifests()
    {
        using var http = new HttpClient();
        var signed = await http.GetStringAsync(new Uri(Server.Origin, "manifest.json"));
        // Changing only the sequence number keeps the JSON valid but breaks the signature.
        // NotEqual guards against Replace silently matching nothing if the server's formatting
        // changes.
        var altered = signed.Replace("\"sequence\":1", "\"sequence\":2");
        Assert.NotEqual(signed, altered);

        var document = JsonNode.Parse(signed)!;
        // The second case signs the canonical manifest bytes correctly but with a freshly made
        // P-256 key, so only the key check can reject it.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        document["signature"] = Convert.ToBase64String(otherKey.SignData(
            CanonicalJson.Encode(JsonSerializer.SerializeToElement(document["manifest"])), HashAlgorithmName.SHA256));

        foreach (var body in new[] { altered, document.ToJsonString() })
        {
            using var responder = new Responder(Encoding.UTF8.GetBytes(body));
            Origin(responder.Url);
            using var client = new UpdateClient();
            await Assert.ThrowsAsync<LauncherError>(() => client.GetManifestAsync(CancellationToken.None));
        }
        // Loopback port 9 is expected to refuse connections. ThrowsAsync demands exactly
        // LauncherError, so the unreachable case must not surface as a raw HTTP exception.
        Origin(new Uri("http://127.0.0.1:9/"));
        using (var dead = new UpdateClient())
            await Assert.ThrowsAsync<LauncherError>(() => dead.GetManifestAsync(CancellationToken.None));
    }

    [Fact]
    public void CanonicalJsonSortsOrdinallyEscapesAndRefusesFractions()
    {
        using var doc = JsonDocument.Parse("{\"b\":[1,true,null],\"B\":\"é\\n\\u0001\",\"a\":{\"y\":-2,\"x\":\"\\\"\"}}");
        Assert.Equal("{\"B\":\"\\u00e9\\n\\u0001\",\"a\":{\"x\":\"\\\"\",\"y\":-2},\"b\":[1,true,null]}",
            Encoding.ASCII.GetString(CanonicalJson.Encode(doc.RootElement)));
        using var fraction = JsonDocument.Parse("{\"size\":1.0}");
        // 1.0 is refused even though it equals a whole number, so any number written with a
        // fraction part fails.
        Assert.Throws<FormatException>(() => CanonicalJson.Encode(fraction.RootElement));
    }

    [Fact]
    public async Task UpdaterKeepsSeedFilesAndCopiesFromTheSeedFolder()
    {
        var manifest = await StandInManifest();
        // Only TCLS/client.exe is marked seed. The player's existing copy must survive, and the
        // other files must come from GameFiles, which is passed as the seed folder.
        var seeded = manifest with { Files = manifest.Files.Select(f => f.Path == "TCLS/client.exe" ? f with { Policy = "seed" } : f).ToList() };
        var target = Temp("game");
        Directory.CreateDirectory(Path.Combine(target, "TCLS"));
        File.WriteAllText(Path.Combine(target, "TCLS", "client.exe"), "the player's own");

        // The origin is a closed port, so every file must come from the seed folder.
        Origin(new Uri("http://127.0.0.1:9/"));
        using var client = new UpdateClient();
        var written = await new Updater(client, target).RunAsync(seeded, true, GameFiles, Quiet, CancellationToken.None);

        // Three is the manifest's four files minus the kept seed file.
        Assert.Equal(3, written);
        Assert.Equal("the player's own", File.ReadAllText(Path.Combine(target, "TCLS", "client.exe")));
        Assert.Equal("MZ game", File.ReadAllText(Path.Combine(target, "Binaries", "Win32", "TGame.exe")));
    }

    [Fact]
    public async Task UpdaterHashesExistingFilesOnlyOnAFullCheck()
    {
        var manifest = await StandInManifest();
        using var client = new UpdateClient();
        var target = Temp("game");
        var updater = new Updater(client, target);
        await updater.RunAsync(manifest, false, null, Quiet, CancellationToken.None);
        // "MZ gone" has the same 7 bytes as "MZ game", so the file size alone cannot reveal the
        // change.
        File.WriteAllText(Path.Combine(target, "Binaries", "Win32", "TGame.exe"), "MZ gone");   // same size

        // Without a full check, a matching size is enough and nothing is written. With a full
        // check the file is hashed, the mismatch is found and exactly one file is rewritten.
        Assert.Equal(0, await updater.RunAsync(manifest, false, null, Quiet, CancellationToken.None));
        Assert.Equal(1, await updater.RunAsync(manifest, true, null, Quiet, CancellationToken.None));
        Assert.Equal("MZ game", File.ReadAllText(Path.Combine(target, "Binaries", "Win32", "TGame.exe")));
    }

    [Fact]
    public async Task UpdaterDeletesAndRefusesAWrongDownload()
    {
        var manifest = await StandInManifest();
        using var client = new UpdateClient();
        // Two corruptions of one entry are tried: a size one byte too large, and a different hash.
        foreach (var wrong in new Func<ManifestFile, ManifestFile>[] { f => f with { Size = f.Size + 1 }, f => f with { Sha256 = new string('0', 64) } })
        {
            var target = Temp("game");
            var bad = manifest with { Files = [wrong(manifest.Files.First(f => f.Path == "Binaries/Win32/TGame.exe"))] };
            await Assert.ThrowsAsync<LauncherError>(() => new Updater(client, target).RunAsync(bad, false, null, Quiet, CancellationToken.None));
            // The target must end up with no files at all, so a rejected download is removed
            // rather than left on disk.
            Assert.Empty(Directory.GetFiles(target, "*", SearchOption.AllDirectories));
        }
    }

    [Fact]
    public void SafePathKeepsManifestPathsInsideTheRoot()
    {
        var root = Temp("root");
        Assert.Equal(Path.Combine(root, "TCLS", "client.exe"), SafePath.Under(root, "TCLS/client.exe"));
        // Both an escape through ".." and an absolute path outside root must throw. Only a
        // relative path resolves, with its forward slashes becoming the platform separator.
        Assert.Throws<LauncherError>(() => SafePath.Under(root, "TCLS/../../outside.exe"));
        Assert.Throws<LauncherError>(() => SafePath.Under(root, Path.Combine(Path.GetTempPath(), "outside.exe")));
    }

    [Fact]
    public async Task HashIsLowercaseSha256()
    {
        var file = Path.Combine(Temp("hash"), "abc");
        File.WriteAllText(file, "abc");
        // The expected value is the lowercase hex SHA-256 of "abc"; the cache test below reuses
        // the same value.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", await Hash.FileAsync(file));
    }

    [Fact]
    public async Task DependenciesTrustOnlyMicrosoftAndVerifiedCacheFiles()
    {
        // The host only starts with download.microsoft.com and belongs to another domain, so the
        // download must be refused with LauncherError.
        await Assert.ThrowsAsync<LauncherError>(() => Dependencies.DownloadAsync(
            [new Runtime("vc80", "x", "https://download.microsoft.com.example/vc.exe", 1, "")], Quiet, CancellationToken.None));

        // A cached file that hashes clean is not fetched again: no request leaves this machine.
        Directory.CreateDirectory(Dependencies.CacheDir);
        var cached = Path.Combine(Dependencies.CacheDir, "cached.exe");
        File.WriteAllText(cached, "abc");
        // Size 3 and this hash both match the cached "abc" file, which is the condition for
        // skipping the fetch.
        await Dependencies.DownloadAsync([new Runtime("cached", "x", "https://download.microsoft.com/cached.exe", 3,
            "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad")], Quiet, CancellationToken.None);

        File.WriteAllText(Path.Combine(Dependencies.CacheDir, "vc80.exe"), "damaged");
        // A cached vc80.exe with content that does not verify must make InstallFromCache return 2.
        Assert.Equal(2, Dependencies.InstallFromCache("vc80"));
    }

    [Fact]
    public void CorruptSettingsReadAsEmpty()
    {
        Settings.Set("max_fps", "144");
        // Truncated JSON is written over a valid settings file. Reads then give null and FPS falls
        // back to its default, while a later Set still works.
        File.WriteAllText(Path.Combine(GameInstall.AppData, "settings.json"), "{\"max_fps\":");
        Assert.Null(Settings.Get("max_fps"));
        Assert.Equal(FpsSetting.Default, FpsSetting.Current);
        Settings.Set("max_fps", "165");
        Assert.Equal("165", Settings.Get("max_fps"));
    }

    [Fact]
    public void LiveAndBanParsingFollowTheirDocumentedEdges()
    {
        // 3000000000 exceeds int.MaxValue and 4.5 is not whole, so both counts read as 0. The
        // string "true" is not a boolean, so Playing is false, and a missing name reads as empty.
        // A fractional updated_at gives a time within a minute of now.
        var live = LiveStatus.Parse("{\"players_online\":3000000000,\"matches_running\":4.5,\"updated_at\":1.5,\"rooms\":[{\"playing\":\"true\"}]}");
        Assert.Equal((0, 0), (live.PlayersOnline, live.MatchesRunning));
        Assert.False(live.Rooms[0].Playing);
        Assert.Equal("", live.Rooms[0].Name);
        Assert.True(DateTimeOffset.UtcNow - live.UpdatedAt < TimeSpan.FromMinutes(1));

        // Only a real JSON true marks a ban; a string or the number 1 gives null. A ban with no
        // reason or appeal gets the default reason and an empty appeal.
        Assert.Null(BanStatus.Parse("{\"banned\":\"true\"}"));
        Assert.Null(BanStatus.Parse("{\"banned\":1}"));
        var ban = BanStatus.Parse("{\"banned\":true}")!;
        Assert.Equal(("Breaking the game rules", ""), (ban.Reason, ban.Appeal));
    }
}
