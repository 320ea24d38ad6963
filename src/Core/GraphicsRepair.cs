using System.Diagnostics;

namespace PrideBex.Launcher.Core;

/// <summary>The "Fix graphics &amp; sound" steps that are not runtime installs.</summary>
public static class GraphicsRepair
{
    /// <summary>The game's display settings; without them it starts on its own safe defaults.</summary>
    private static readonly string[] DisplaySettings =
    [
        "TCLS/config/Dynamic/gamesetting.ini",
        "TGame/TGameConfig/TTCLSPlayerSetting.ini",
    ];

    /// <summary>
    /// Moves each display settings file aside as a .bak beside it, replacing an older backup, and
    /// returns the backup paths. A file that is not there is skipped.
    /// </summary>
    public static List<string> ResetDisplaySettings(string root)
    {
        var backups = new List<string>();
        foreach (var file in DisplaySettings)
        {
            var path = SafePath.Under(root, file);
            if (!File.Exists(path)) continue;
            File.Move(path, path + ".bak", overwrite: true);
            backups.Add(path + ".bak");
        }
        return backups;
    }

    /// <summary>The display adapters Windows knows; empty when the query fails or takes over 8 seconds.</summary>
    public static List<string> Adapters()
    {
        var names = new List<string>();
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Get-CimInstance -ClassName Win32_VideoController | ForEach-Object Name\"")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            if (p.WaitForExit(8000))
                names.AddRange(p.StandardOutput.ReadToEnd().Split('\n')
                    .Select(n => n.Trim()).Where(n => n.Length > 0));
            else p.Kill();
        }
        catch (Exception e) { Log.Info("display adapter query failed: " + e.Message); }
        return names;
    }

    /// <summary>
    /// Advice when Windows runs the display without a real driver (only the basic adapter is
    /// present); null otherwise.
    /// </summary>
    public static string? DriverHint(IReadOnlyList<string> adapters) =>
        adapters.Count > 0 && adapters.All(a => a.Equals("Microsoft Basic Display Adapter", StringComparison.OrdinalIgnoreCase))
            ? "Windows is running your screen without a graphics driver, so games can't use DirectX.\n\n" +
              "Install the driver for your graphics card from NVIDIA, AMD or Intel, then restart your PC and click Play."
            : null;
}
