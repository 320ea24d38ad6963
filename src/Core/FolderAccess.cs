using System.Diagnostics;
using System.IO;
using System.Security.Principal;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Checks whether the game folder can be written and its files opened, and repairs the folder's
/// permissions through an elevated copy of the launcher running icacls and takeown.
/// </summary>
public static class FolderAccess
{
    /// <summary>Game files that must be readable for the game to start.</summary>
    private static readonly string[] Probes =
    [
        @"TCLS/client.exe",
        @"Binaries/Win32/TGame.exe",
        @"TCLS/Tenio/TCLS.dll",
    ];

    /// <summary>Opens each probe file for reading and lists those that are access-denied, plus the root
    /// itself when a file can't be written into it.</summary>
    public static List<string> Blocked(string root)
    {
        var blocked = new List<string>();
        // Only files that exist are probed; a missing file is not reported, since absence is not a
        // permissions problem.
        if (!CanWrite(root))                                             // no write access at all (Program Files, another user's folder)
            blocked.Add(".af-reborn (write access)");
        foreach (var file in Probes)
        {
            var path = SafePath.Under(root, file);
            if (!File.Exists(path)) continue;
            try
            {
                // Sharing is left wide so another process holding the file open is less likely to
                // interfere; only UnauthorizedAccessException counts as blocked.
                using var h = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
            }
            catch (UnauthorizedAccessException) { blocked.Add(file); }
            catch (IOException) { }                                      // in use by another process: not a permissions problem
        }
        return blocked;
    }

    /// <summary>Creates a real file (not just a directory) and removes it: a folder can be "writable" in the
    /// ACL while creating and deleting files is denied.</summary>
    public static bool CanWrite(string root)
    {
        try
        {
            var ours = Path.Combine(root, ".af-reborn");
            Directory.CreateDirectory(ours);
            // A fresh GUID in the name means two runs, or a probe left behind by a crashed run,
            // never collide.
            var probe = Path.Combine(ours, ".write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }                          // not a permissions problem
    }

    /// <summary>Runs this launcher elevated (a UAC prompt) to repair the folder's permissions for the current
    /// user's SID. Returns true when the helper succeeded.</summary>
    public static bool Grant(string root)
    {
        var sid = WindowsIdentity.GetCurrent().User!.Value;             // S-1-5-21-...; works no matter what the account is called
        try
        {
            // Root and SID travel as one quoted argument joined by '|'. Windows paths can't
            // contain '|', and GrantElevated refuses anything that doesn't split into exactly two
            // parts.
            var psi = new ProcessStartInfo(Environment.ProcessPath!, "--fix-permissions \"" + root + "|" + sid + "\"")
            {
                UseShellExecute = true, Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var p = Process.Start(psi)!;
            // Waits up to 300,000 ms (5 minutes); a helper still running then counts as failure.
            if (!p.WaitForExit(300_000)) return false;
            Log.Info("folder access fix for " + root + " exited " + p.ExitCode);
            return p.ExitCode == 0;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Native error 1223 is what Windows reports when the UAC prompt is declined.
            throw new LauncherError("Windows permission was not given, so the game folder still can't be opened. Click Play to try again.");
        }
    }

    /// <summary>
    /// Runs inside the elevated process, so every input is checked again here. Exit codes: 0
    /// granted, 2 input refused, 3 still failing after taking ownership.
    /// </summary>
    public static int GrantElevated(string joined)
    {
        var pipe = joined.Split('|');
        if (pipe.Length != 2) return 2;
        var root = pipe[0];
        var sid = pipe[1];
        // Refuses relative paths and a bare drive root such as "C:\".
        if (!Path.IsPathFullyQualified(root) || Path.GetPathRoot(root)!.TrimEnd('\\') == root.TrimEnd('\\')) return 2;
        if (!System.Text.RegularExpressions.Regex.IsMatch(sid, @"^S-1-5-21(-\d+){4}$")) return 2;   // a malformed SID is refused
        // Only a folder that looks like a game install is touched.
        if (!File.Exists(Path.Combine(root, "TCLS", "client.exe")) || !Directory.Exists(Path.Combine(root, "Binaries", "Win32")))
            return 2;
        // Never touch the Windows folder or Program Files itself.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var programs = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (root.StartsWith(windows, StringComparison.OrdinalIgnoreCase) || root.Equals(programs, StringComparison.OrdinalIgnoreCase)) return 2;

        int Run(string exe, string[] args)
        {
            var psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // Each tool gets up to 240,000 ms; one still running then counts as failed (-1).
            return p.WaitForExit(240_000) ? p.ExitCode : -1;
        }
        // Remove any deny ACE for the user first: an explicit DENY beats every ALLOW.
        Run("icacls.exe", [root, "/remove:d", "*" + sid, "/T", "/C", "/Q"]);
        // (OI)(CI)F is full control inherited by files and subfolders; /T recurses, /C carries on
        // past errors, /Q suppresses success messages.
        string[] grant = [root, "/grant", "*" + sid + ":(OI)(CI)F", "/T", "/C", "/Q"];
        if (Run("icacls.exe", grant) == 0) return 0;
        // takeown's own result is not checked; the second grant decides the exit code.
        Run("takeown.exe", ["/F", root, "/R", "/D", "Y"]);
        // After taking ownership the rights are granted again.
        return Run("icacls.exe", grant) == 0 ? 0 : 3;
    }
}
