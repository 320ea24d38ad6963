namespace PrideBex.Launcher.Core;

// Thrown whenever a launcher operation fails; carries a message meant for the
// user message box as well as the log.
public sealed class LauncherError : Exception
{
    /// <summary>
    /// Inner keeps the original exception for the log.
    /// </summary>
    public LauncherError(string message, Exception? inner = null) : base(message, inner) { }
}

// The update manifest: release structure and per-file hashes.
public sealed record ManifestFile(string Path, long Size, string Sha256, string Policy);

/// <summary>
/// Records compare by value, but Files compares by list reference, so equal manifests with separate
/// lists are unequal.
/// </summary>
public sealed record Manifest(
    int Sequence,
    string ReleaseId,
    string ServerHost,
    string GameLauncher,
    string HelperPath,
    string? CatalogPath,
    string LauncherPath,
    IReadOnlyList<ManifestFile> Files);

/// <summary>
/// One progress report. Total is 0 or less when the step has no byte count; otherwise Done of
/// Total bytes are fetched.
/// </summary>
public sealed record UpdateStatus(string Message, double Percent, long Done, long Total);

/// <summary>
/// Brings the game folder in line with the manifest: checks every file, then fetches what is
/// missing or wrong, from the seed folder when it holds the right bytes, else from the origin.
/// </summary>
public sealed class Updater(UpdateClient client, string root)
{
    /// <summary>Returns how many files were written.</summary>
    public async Task<int> RunAsync(Manifest manifest, bool full, string? seedFrom,
        IProgress<UpdateStatus> progress, CancellationToken ct)
    {
        var fetch = new List<ManifestFile>();
        for (var i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            progress.Report(new UpdateStatus("Checking game files…", 100.0 * i / manifest.Files.Count, 0, 0));
            var info = new FileInfo(SafePath.Under(root, file.Path));
            // A seed file that exists is the player's (settings, saves) and is never replaced.
            if (!info.Exists) fetch.Add(file);
            else if (file.Policy != "seed" && (info.Length != file.Size
                     || full && await Hash.FileAsync(info.FullName, ct) != file.Sha256))
                fetch.Add(file);
        }

        var total = fetch.Sum(f => f.Size);
        long done = 0;
        foreach (var file in fetch)
        {
            var path = SafePath.Under(root, file.Path);
            var part = path + ".part";
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var seed = seedFrom is null ? null : new FileInfo(SafePath.Under(seedFrom, file.Path));
            // A copy from the seed folder that doesn't hash right is replaced by a download.
            var copied = seed is { Exists: true } && seed.Length == file.Size;
            if (copied) File.Copy(seed!.FullName, part, overwrite: true);
            if (!copied || await Hash.FileAsync(part, ct) != file.Sha256)
            {
                await DownloadAsync(manifest.ReleaseId, file, part, done, total, progress, ct);
                if (new FileInfo(part).Length != file.Size || await Hash.FileAsync(part, ct) != file.Sha256)
                {
                    File.Delete(part);
                    throw new LauncherError("A game file download was damaged (" + file.Path + "). Click Repair to try again.");
                }
            }
            File.Move(part, path, overwrite: true);
            done += file.Size;
            progress.Report(new UpdateStatus("Downloading game files", 100.0 * done / total, done, total));
        }
        return fetch.Count;
    }

    private async Task DownloadAsync(string release, ManifestFile file, string part, long done, long total,
        IProgress<UpdateStatus> progress, CancellationToken ct)
    {
        var path = string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
        using var response = await client.Http.GetAsync(new Uri(client.Origin, $"releases/{release}/{path}"),
            HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(part);
        var buffer = new byte[1 << 16];
        int read;
        while ((read = await body.ReadAsync(buffer, ct)) > 0)
        {
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
            done += read;
            progress.Report(new UpdateStatus("Downloading game files", 100.0 * done / total, done, total));
        }
    }
}
