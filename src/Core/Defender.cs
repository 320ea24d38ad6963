using System.Diagnostics;
using System.IO;

namespace PrideBex.Launcher.Core;

public static class Defender
{
    // The game root, the launcher's own folder (the parent of current\ when it
    // runs from there) and the app data folder.
    public static string[] Folders(string gameRoot)
    {
        var exeDir = Path.GetDirectoryName(Environment.ProcessPath!)!;
        // When running from current\, the parent folder is used so the exclusion covers everything
        // beside current\ too.
        if (Path.GetFileName(exeDir).Equals("current", StringComparison.OrdinalIgnoreCase))
            exeDir = Path.GetDirectoryName(exeDir)!;
        return new[] { gameRoot, exeDir, GameInstall.AppData }
            .Select(p => Path.GetFullPath(p).TrimEnd('\\')).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public static bool AlreadyDone(string gameRoot)
    {
        var done = Settings.Get("defender_excluded");
        // Every current folder must be in the stored list, so a moved game root or launcher asks
        // again.
        return done != null && Folders(gameRoot).All(f => done.Split('|').Contains(f, StringComparer.OrdinalIgnoreCase));
    }

    // One consented elevation: excludes the launcher's own folders from Microsoft Defender.
    // A false return means the elevated worker did not succeed.
    public static bool Exclude(string gameRoot)
    {
        var folders = Folders(gameRoot);
        try
        {
            var psi = new ProcessStartInfo(Environment.ProcessPath!,
                "--defender-exclude \"" + string.Join('|', folders) + "\"")
            { UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden };
            using var p = Process.Start(psi)!;
            if (!p.WaitForExit(60000) || p.ExitCode != 0) return false;
        }
        catch (System.ComponentModel.Win32Exception w) when (w.NativeErrorCode == 1223)
        {
            throw new LauncherError(
                "Windows permission was not given, so the game folder is not protected from antivirus.", null);
        }
        // Recorded only once the exclusion is actually in place.
        Settings.Set("defender_excluded", string.Join('|', folders));
        return true;
    }

    // Elevated worker: path-validated add only - no removal switches exist anywhere in it.
    public static int ExcludeElevated(string joined)
    {
        var folders = joined.Split('|', StringSplitOptions.RemoveEmptyEntries);
        // Single quotes are refused because each path is put inside a single-quoted PowerShell
        // string; 2 means rejected.
        if (folders.Length == 0 || folders.Any(f => !Path.IsPathFullyQualified(f) || f.Contains('\''))) return 2;
        var list = string.Join(",", folders.Select(f => "'" + f + "'"));
        // Stop turns a cmdlet error into a nonzero PowerShell exit, which maps to 3.
        var command = "$ErrorActionPreference='Stop'; Add-MpPreference -ExclusionPath " + list;
        var psi = new ProcessStartInfo("powershell.exe",
            new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command", command })
        { UseShellExecute = false, CreateNoWindow = true };
        using var p = Process.Start(psi)!;
        // Still running after 45 s counts as failed too.
        return p.WaitForExit(45000) && p.ExitCode == 0 ? 0 : 3;
    }
}
