using System.IO;
using Microsoft.Win32;

namespace PrideBex.Launcher.Core;

public static class Compat
{
    const string Layers = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Layers";

    public static bool ClearRunAsAdmin(string exe)
    {
        using var key = Registry.CurrentUser.OpenSubKey(Layers, writable: true);
        if (key == null) return false;
        bool any = false;
        foreach (var name in key.GetValueNames())
        {
            // Value names are paths; both sides are normalised so different spellings of one file
            // match, ignoring case.
            if (!string.Equals(Path.GetFullPath(name), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) continue;
            var tokens = ((key.GetValue(name) as string) ?? "")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            // Values without the flag are left exactly as they were.
            if (tokens.RemoveAll(t => t.Equals("RUNASADMIN", StringComparison.OrdinalIgnoreCase)) == 0) continue;
            // A value left with only "~" or no tokens carries no layer, so it is deleted rather
            // than written back.
            if (tokens.All(t => t == "~")) key.DeleteValue(name, false);
            else key.SetValue(name, string.Join(' ', tokens));
            Log.Info($"removed 'Run as administrator' compatibility flag from {name}");
            any = true;
        }
        return any;
    }

    // Run-as-administrator flags in the user's hive on files under the install
    // are cleared silently.
    static bool HasRunAsAdmin(RegistryKey key, string name)
        => ((key.GetValue(name) as string) ?? "").Split(' ').Any(t => t.Equals("RUNASADMIN", StringComparison.OrdinalIgnoreCase));

    public static void ClearUserFlags(string root)
    {
        // Read-only here; ClearRunAsAdmin opens its own writable handle, and ToList takes the
        // names before any value changes.
        using var key = Registry.CurrentUser.OpenSubKey(Layers);
        if (key == null) return;
        foreach (var exe in key.GetValueNames().Where(n => SafeUnder(n, root) && HasRunAsAdmin(key, n)).ToList())
            ClearRunAsAdmin(exe);
    }

    // Run-as-administrator flags in the machine hive on files under the install.
    public static List<string> MachineFlags(string root)
    {
        using var key = Registry.LocalMachine.OpenSubKey(Layers);
        return key == null ? new() : key.GetValueNames().Where(n => SafeUnder(n, root) && HasRunAsAdmin(key, n)).ToList();
    }

    static bool SafeUnder(string name, string root)
    {
        try { return UnderRoot(name, root); } catch (Exception) { return false; }
    }

    static bool UnderRoot(string name, string root)
        => Path.GetFullPath(name).StartsWith(Path.GetFullPath(root).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);

    // Elevated worker. Rejects anything outside the verified install - exit codes:
    // 0 done, 2 rejected.
    public static int ClearMachineElevated(string root)
    {
        // A relative root, or one without TCLS\client.exe, returns 2 before anything in the
        // machine hive is touched.
        if (!Path.IsPathFullyQualified(root) || !File.Exists(Path.Combine(root, @"TCLS\client.exe"))) return 2;
        using var key = Registry.LocalMachine.OpenSubKey(Layers, writable: true);
        // No key means no flags to clear, which counts as done.
        if (key == null) return 0;
        foreach (var name in key.GetValueNames().Where(n => SafeUnder(n, root)).ToList())
        {
            var tokens = ((key.GetValue(name) as string) ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (tokens.RemoveAll(t => t.Equals("RUNASADMIN", StringComparison.OrdinalIgnoreCase)) == 0) continue;
            if (tokens.All(t => t == "~")) key.DeleteValue(name, false);
            else key.SetValue(name, string.Join(' ', tokens));
        }
        return 0;
    }

    public static bool MachineRunAsAdmin(string exe)
    {
        using var key = Registry.LocalMachine.OpenSubKey(Layers);
        if (key == null) return false;
        // Unlike ClearRunAsAdmin this matches the text anywhere in the value, not as a separate
        // token.
        return key.GetValueNames().Any(name =>
            string.Equals(Path.GetFullPath(name), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)
            && ((key.GetValue(name) as string) ?? "").Contains("RUNASADMIN", StringComparison.OrdinalIgnoreCase));
    }
}
