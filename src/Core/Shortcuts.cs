namespace PrideBex.Launcher.Core;

using System.IO;
using System.Runtime.InteropServices;

// The launcher's own desktop and Start-menu shortcuts point at the launcher
// exe, whose embedded icon now is the AF Reborn crest. Windows caches shortcut
// icons, so after an update the crest is written as a stable .ico on disk and
// every shortcut that points at the launcher is re-pointed at it — once per
// launcher version, so the first launch after updating refreshes the icon and
// later launches cost nothing. Confined to shortcuts whose target is ours.
public static class Shortcuts
{
    const string SettingKey = "shortcut_icon_version";

    [DllImport("shell32.dll")]
    static extern void SHChangeNotify(int eventId, uint flags, nint item1, nint item2);

    // Where launcher shortcuts live: the desktop (per-user and all users) and
    // the Start menu (per-user and all users).
    public static IEnumerable<string> Folders()
    {
        foreach (var folder in new[]
        {
            Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolder.CommonDesktopDirectory,
            Environment.SpecialFolder.Programs,
            Environment.SpecialFolder.CommonPrograms,
        })
        {
            var path = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(path))
                yield return path;
        }
    }

    // Writes the crest as a .ico keyed by launcher version, only when absent
    // (re-extracting the embedded icon on every launch is wasted work), and
    // removes icons from other versions.
    public static string WriteIcon(string version, string folder)
    {
        Directory.CreateDirectory(folder);
        var path = System.IO.Path.Combine(folder, $"af-reborn-{version}.ico");
        if (!File.Exists(path))
        {
            using var icon = System.Reflection.Assembly.GetExecutingAssembly()
                                 .GetManifestResourceStream("PrideBex.Launcher.Resources.assault-fire.ico")
                             ?? throw new InvalidOperationException("icon resource missing");
            using var output = File.Create(path);
            icon.CopyTo(output);
        }

        // Icons from other versions are removed. A locked or protected one is left for a later
        // call.
        foreach (var stale in Directory.EnumerateFiles(folder, "af-reborn-*.ico"))
        {
            // Compared case-insensitively, as Windows paths are.
            if (string.Equals(stale, path, StringComparison.OrdinalIgnoreCase))
                continue;
            try { File.Delete(stale); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return path;
    }

    public static void RefreshOnce(string version)
    {
        try
        {
            // Any stored value other than this version, including a missing or older one, triggers
            // the refresh.
            if (Settings.Get(SettingKey) == version)
                return;
            var icon = WriteIcon(version, System.IO.Path.Combine(GameInstall.AppData, "icons"));
            var repointed = Refresh(Folders(), Environment.ProcessPath!, icon, Log.Info);
            // Reached only on success: a throw above skips this, so the whole
            // refresh — re-point and version stamp — retries next launch.
            Settings.Set(SettingKey, version);
            Log.Info($"shortcut icons refreshed: {repointed}");
        }
        catch (Exception ex)
        {
            // Failures are only logged; the launcher carries on.
            Log.Info("shortcut icon refresh skipped: " + ex.Message);
        }
    }

    // Re-points every .lnk in the folders whose target is our launcher exe.
    // Returns the count re-pointed. WScript.Shell is driven through dynamic so
    // the Windows-only COM surface needs no reference assemblies.
    public static int Refresh(IEnumerable<string> folders, string exe, string iconFile,
        Action<string>? log = null)
    {
        var type = Type.GetTypeFromProgID("WScript.Shell")
                   ?? throw new InvalidOperationException("WScript.Shell unavailable");
        var shell = Activator.CreateInstance(type)!;
        var exeName = System.IO.Path.GetFileName(exe);
        // The ",0" index selects the first icon in the .ico file.
        var iconLocation = iconFile + ",0";
        var repointed = 0;
        try
        {
            foreach (var folder in folders)
            {
                if (!Directory.Exists(folder))
                    continue;
                foreach (var link in Directory.EnumerateFiles(folder, "*.lnk",
                             SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        // Opens the existing .lnk; nothing is written until Save.
                        dynamic sc = ((dynamic)shell).CreateShortcut(link);
                        string target = sc.TargetPath ?? "";
                        string icon = sc.IconLocation ?? "";
                        var ours = IsOurs(target, exe, exeName);
                        // Shortcuts that are ours or named like ours are logged, so a skipped one
                        // shows its target.
                        if (ours || System.IO.Path.GetFileNameWithoutExtension(link)
                                .Contains("AF Reborn", StringComparison.OrdinalIgnoreCase))
                        {
                            log?.Invoke($"shortcut {link}: target={target} icon={icon} ours={ours}");
                        }

                        // Shortcuts already on this exact icon location are skipped, so the count
                        // covers only real changes.
                        if (!ours || string.Equals(
                                icon, iconLocation, StringComparison.OrdinalIgnoreCase))
                            continue;
                        sc.IconLocation = iconLocation;
                        sc.Save();
                        repointed++;
                    }
                    catch (Exception ex) when (ex is UnauthorizedAccessException
                                                   or COMException
                                                   or IOException)
                    {
                    }
                }
            }
        }
        finally
        {
            // Released even when enumeration throws.
            Marshal.FinalReleaseComObject(shell);
        }

        // The shell is told to drop cached icons, but only when some shortcut changed.
        if (repointed > 0)
            SHChangeNotify(0x08000000, 0, 0, 0); // SHCNE_ASSOCCHANGED
        return repointed;
    }

    // Ours: the launcher exe itself, or the stub shape in the install dir.
    public static bool IsOurs(string target, string exe, string exeName)
    {
        // An empty target, as for shortcuts to non-file items, is never ours.
        if (string.IsNullOrEmpty(target))
            return false;
        if (string.Equals(System.IO.Path.GetFullPath(target), System.IO.Path.GetFullPath(exe),
                StringComparison.OrdinalIgnoreCase))
            return true;
        // Fallback for the same file name in an PrideBex folder or its "current" subfolder, e.g.
        // ...\PrideBex\current\<exeName>.
        if (!string.Equals(System.IO.Path.GetFileName(target), exeName,
                StringComparison.OrdinalIgnoreCase))
            return false;
        var dir = System.IO.Path.GetDirectoryName(target) ?? "";
        var parent = System.IO.Path.GetFileName(dir).Equals("current", StringComparison.OrdinalIgnoreCase)
            ? System.IO.Path.GetDirectoryName(dir)
            : dir;
        return System.IO.Path.GetFileName(parent ?? "")
            .Equals("PrideBex", StringComparison.OrdinalIgnoreCase);
    }
}
