using System.Diagnostics;

namespace PrideBex.Launcher.Core;

public static class Antivirus
{
    static List<string>? cached;

    public static List<string> Active()
    {
        // The first result, even an empty list after a failure or timeout, is reused on every
        // later call, so PowerShell runs only while nothing is cached.
        if (cached != null) return cached;
        var names = new List<string>();
        try
        {
            var psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -Command \"Get-CimInstance -Namespace root/SecurityCenter2 -ClassName AntiVirusProduct | ForEach-Object displayName\"")
            { RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true };
            using var p = Process.Start(psi)!;
            // A query still running after 8 seconds is killed and leaves the list empty.
            if (p.WaitForExit(8000))
                names.AddRange(p.StandardOutput.ReadToEnd().Split('\n')
                    .Select(n => n.Trim()).Where(n => n.Length > 0).Distinct());
            else p.Kill();
        }
        catch (Exception e) { Log.Info("antivirus query failed: " + e.Message); }
        return cached = names;
    }
}
