using Velopack;
using Velopack.Sources;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Keeps the launcher itself current using Velopack. The feed lives under /launcher/ on our own
/// update origin and is fetched only through the launcher's UpdateClient.
/// </summary>
public static class LauncherUpdate
{
    /// <summary>True when a new build was found, staged, and restarting into it began; the
    /// caller should wind down and let the new build run. False when already current or
    /// when the updater is unavailable (running straight from the build folder).</summary>
    public static async Task<bool> TryUpdateAndRestartAsync(
        UpdateClient client, Action<int> progress, string[]? restartArgs = null)
    {
        var manager = new UpdateManager(
            new SimpleWebSource(new Uri(client.Origin, "launcher/"), new PinnedDownloader(client)));
        // Not installed through Velopack, for example when run from the build folder, so there is
        // nothing to update.
        if (!manager.IsInstalled)
            return false;

        var update = await manager.CheckForUpdatesAsync();
        if (update is null)
            return false;

        Log.Info($"launcher update {update.TargetFullRelease.Version} available; downloading");
        await manager.DownloadUpdatesAsync(update, progress);
        Log.Info($"launcher update {update.TargetFullRelease.Version} downloaded; restarting");
        // This begins the restart into the new build; returning true tells the caller to wind
        // down.
        manager.ApplyUpdatesAndRestart(update.TargetFullRelease, restartArgs);
        return true;
    }

    /// <summary>
    /// Sends every Velopack download through the launcher's UpdateClient and refuses any
    /// address outside the feed.
    /// </summary>
    private sealed class PinnedDownloader : Velopack.Sources.IFileDownloader
    {
        private UpdateClient client;

        public PinnedDownloader(UpdateClient client)
        {
            this.client = client;
        }

        /// <summary>Refuses any address the feed doesn't say — scheme, origin, and the
        /// /launcher/ path all at once.</summary>
        private Uri Checked(string url)
        {
            var uri = new Uri(url);
            // Scheme, exact host, port and an ordinal /launcher/ prefix must all match the origin.
            // A relative URL already fails in the Uri constructor.
            if (uri.Scheme != Uri.UriSchemeHttps || uri.Host != client.Origin.Host
                || uri.Port != client.Origin.Port || !uri.AbsolutePath.StartsWith("/launcher/", StringComparison.Ordinal))
                throw new LauncherError("Launcher update refused: unexpected address " + uri, null);
            return uri;
        }

        public async Task DownloadFile(string url, string targetFile, Action<int> progress,
            IDictionary<string, string> headers, double timeout, CancellationToken cancelToken)
        {
            using var response = await client.Http.GetAsync(
                Checked(url), HttpCompletionOption.ResponseHeadersRead, cancelToken);
            response.EnsureSuccessStatusCode();
            // An unknown length counts as 0, and then no progress is reported.
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var body = await response.Content.ReadAsStreamAsync(cancelToken);
            await using var output = File.Create(targetFile);
            var buffer = new byte[64 * 1024];
            long done = 0;
            int read;
            while ((read = await body.ReadAsync(buffer, cancelToken)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), cancelToken);
                done += read;
                // For example, 32768 of 131072 bytes done reports 25.
                if (total > 0)
                    progress((int)(100 * done / total));
            }
        }

        public async Task<byte[]> DownloadBytes(string url, IDictionary<string, string> headers, double timeout) =>
            await client.Http.GetByteArrayAsync(Checked(url));

        public async Task<string> DownloadString(string url, IDictionary<string, string> headers, double timeout) =>
            await client.Http.GetStringAsync(Checked(url));
    }
}
