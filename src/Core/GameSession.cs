using System.ComponentModel;
using System.Text.Json.Nodes;

namespace PrideBex.Launcher.Core;

/// <summary>
/// One play session: the connection helper, the catalog step, the game itself and its hang watch.
/// Nothing on disk is touched until a member is called.
/// </summary>
public sealed class GameSession(string root, Manifest manifest) : IDisposable
{
    private JobProcess? helper;
    private JobProcess? game;

    /// <summary>
    /// Writes the helper's settings, .af-launcher/helper.json in the game folder, so a new Max FPS
    /// choice reaches the game at its next start.
    /// </summary>
    public void ConfigureHelper()
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, ".af-launcher")).FullName;
        File.WriteAllText(Path.Combine(folder, "helper.json"), new JsonObject
        {
            ["server_host"] = manifest.ServerHost,
            ["max_fps"] = FpsSetting.Current,
        }.ToJsonString());
    }

    public void CheckHelper()
    {
        var path = SafePath.Under(root, manifest.HelperPath);
        var listed = manifest.Files.FirstOrDefault(f => f.Path == manifest.HelperPath);
        if (!File.Exists(path) || listed is not null && new FileInfo(path).Length != listed.Size)
            throw new LauncherError("A game file the launcher needs was removed or damaged, often by antivirus. " +
                                    "Click Repair to restore it.");
    }

    public async Task StartHelperAsync(CancellationToken ct)
    {
        var path = SafePath.Under(root, manifest.HelperPath);
        helper = new JobProcess(path, [], Path.GetDirectoryName(path));
        await Task.Delay(TimeSpan.FromSeconds(1), ct);
        if (!helper.Alive)
            throw new LauncherError("The launcher's game helper stopped right after starting. Click Repair, then Play.");
    }

    /// <summary>Runs the catalog program to its end, when the release has one.</summary>
    public async Task PrepareCatalogAsync(CancellationToken ct)
    {
        if (manifest.CatalogPath is null) return;
        var path = SafePath.Under(root, manifest.CatalogPath);
        using var catalog = new JobProcess(path, [], Path.GetDirectoryName(path));
        var code = await catalog.WaitRootExitAsync(TimeSpan.FromMinutes(2), ct);
        if (code != 0)
            throw new LauncherError($"Preparing the game failed ({(code is null ? "timed out" : "code " + code)}). Click Repair, then Play.");
    }

    public Task StartGameAsync(CancellationToken ct)
    {
        var exe = SafePath.Under(root, manifest.GameLauncher);
        var tgame = SafePath.Under(root, "Binaries/Win32/TGame.exe");
        try
        {
            game = new JobProcess(exe, [], Path.GetDirectoryName(exe),
                new HashSet<string>(StringComparer.OrdinalIgnoreCase) { tgame });
        }
        catch (Win32Exception e) when (e.NativeErrorCode == 740)
        {
            throw new ElevationRequiredError("The game's login program needs administrator rights.", e);
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Returns once no game process runs. A game window that stays hung for HangWatch.Threshold
    /// calls onHang with its process id, once per freeze.
    /// </summary>
    public async Task WaitForExitAsync(CancellationToken ct, Func<int, Task> onHang)
    {
        var hungSince = new Dictionary<int, DateTime>();
        var reported = new HashSet<int>();
        while (game?.Alive == true)
        {
            foreach (var pid in game.ProcessIds())
            {
                if (!HangWatch.IsHung(pid))
                {
                    hungSince.Remove(pid);
                    reported.Remove(pid);
                    continue;
                }
                hungSince.TryAdd(pid, DateTime.UtcNow);
                if (DateTime.UtcNow - hungSince[pid] >= HangWatch.Threshold && reported.Add(pid))
                    await onHang(pid);
            }
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    public void StopGame() => game?.Dispose();

    public void AttachGameForTest(JobProcess game) => this.game = game;

    public void Dispose()
    {
        helper?.Dispose();
        game?.Dispose();
    }
}
