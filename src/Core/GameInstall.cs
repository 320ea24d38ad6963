using System.IO;
using System.Text;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Where the game lives on disk. An existing install anywhere on the machine is used from where it is;
/// a new install goes to %LOCALAPPDATA%, or to the fixed drive with the most free space.
/// </summary>
public static class GameInstall
{
    public static readonly string AppData = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AF-Reborn");

    /// <summary>
    /// Needs all three folders, one of two content files and one of two executables; any exception
    /// means not an install.
    /// </summary>
    public static bool Valid(string? root)
    {
        if (string.IsNullOrWhiteSpace(root)) return false;
        try
        {
            return Directory.Exists(Path.Combine(root, "Binaries", "Win32")) &&
                   Directory.Exists(Path.Combine(root, "TCLS", "config")) &&
                   Directory.Exists(Path.Combine(root, "TGame", "CookedPC")) &&
                   (File.Exists(Path.Combine(root, "TGame", "CookedPC", "UTGame.u")) ||
                    File.Exists(Path.Combine(root, "TGame", "CookedPC", "UI", "TGUI_Movies.upk"))) &&
                   (File.Exists(Path.Combine(root, "TCLS", "Client.exe")) ||
                    File.Exists(Path.Combine(root, "Binaries", "Win32", "TGame.exe")));
        }
        catch (Exception) { return false; }   // ArgumentException: a path with characters Windows rejects
    }

    /// <summary>Every server host this client has pointed at: used only to recognise a folder as ours.</summary>
    private static readonly string[] PastServerHosts =
    [
        "203.0.113.1", "203.0.113.2", "203.0.113.3", "203.0.113.4", "203.0.113.5", "203.0.113.6"
    ];

    // Read once when this class is first touched; AddServerHost adds to it afterwards under a lock on the set.
    private static readonly HashSet<string> OurHosts = LoadHosts();

    /// <summary>
    /// "origin" is required; "origins" is optional and each entry adds its host.
    /// </summary>
    private static HashSet<string> LoadHosts()
    {
        var set = new HashSet<string>(PastServerHosts, StringComparer.OrdinalIgnoreCase);
        var cfg = System.Text.Json.JsonDocument.Parse(UpdateClient.Resource("launcher-config.json")).RootElement;
        set.Add(new Uri(cfg.GetProperty("origin").GetString()!).Host);
        if (cfg.TryGetProperty("origins", out var origins))
            foreach (var o in origins.EnumerateArray())
                set.Add(new Uri(o.GetString()!).Host);
        return set;
    }

    /// <summary>Register a host the launcher connected to, so a folder carrying it is recognised as ours.</summary>
    public static void AddServerHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return;
        // The set compares case-insensitively, so a host differing only in case is not added
        // twice.
        lock (OurHosts) OurHosts.Add(host.Trim());
    }

    public static bool Ours(string? root)
    {
        string[] hosts;
        // Copies under the lock so the file reads below run without holding it.
        lock (OurHosts) hosts = [.. OurHosts];
        return Ours(root, hosts);
    }

    public static bool Ours(string? root, string host) => Ours(root, [host]);

    /// <summary>
    /// A plain text search: a host appearing anywhere in either config file qualifies. Files of 1
    /// MiB or more are skipped, and a null root or a read error counts as not ours.
    /// </summary>
    public static bool Ours(string? root, IReadOnlyCollection<string> hosts)
    {
        foreach (var service in new[] { "dirserver.xml", "APServer.xml" })
        {
            try
            {
                var path = Path.Combine(root!, "TCLS", "config", service);
                if (!File.Exists(path) || new FileInfo(path).Length >= 1024 * 1024) continue;
                var text = File.ReadAllText(path);
                if (hosts.Any(h => text.Contains(h, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            catch (Exception) { }
        }
        return false;
    }

    /// <summary>Folders an earlier run set aside as another server's client, read from the launcher's logs,
    /// most recent first.</summary>
    public static List<string> SetAsideRoots(string? logFolder = null)
    {
        // Must match the message Plan logs word for word, or set-aside folders are never found
        // again.
        const string marker = "saved game folder is another server's client; installing separately: ";
        var roots = new List<string>();
        // The older rotated log is read first, so after the reverse the newest entries lead.
        foreach (var name in new[] { "launcher.log.1", "launcher.log" })
        {
            try
            {
                var path = Path.Combine(logFolder ?? AppData, name);
                if (!File.Exists(path)) continue;
                foreach (var line in File.ReadLines(path))
                {
                    var at = line.IndexOf(marker, StringComparison.Ordinal);
                    if (at >= 0) roots.Add(line[(at + marker.Length)..].Trim());
                }
            }
            catch (Exception) { }
        }
        roots.Reverse();            // most recent run first
        return roots;
    }

    /// <summary>When the saved folder is a default install that has vanished, returns a working install of
    /// ours among the candidates to go back to; otherwise null.</summary>
    public static string? RecoverOriginal(string? saved, IEnumerable<string> candidates, Func<string, bool> isDefaultInstall)
    {
        if (saved is null || Valid(saved) || !isDefaultInstall(saved)) return null;   // only a vanished default install is recovered
        foreach (var root in candidates)
            if (!SamePath(root, saved) && Valid(root) && Ours(root) && !InOneDrive(root)) return root;
        return null;
    }

    private static bool IsDefaultInstall(string root) =>
        SamePath(root, Path.Combine(AppData, "Game")) ||
        FixedDrives().Any(d => SamePath(root, Path.Combine(d.RootDirectory.FullName, "AF-Reborn", "Game")));

    private static bool SamePath(string a, string b)
    {
        // Trailing backslashes are trimmed, so "C:\Games\" equals "C:\Games"; an unparsable path
        // compares unequal.
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    /// <summary>Which of several installs to keep, and which one is worth seeding a new install from. The
    /// first install of ours outside OneDrive is kept; otherwise the first folder found is the seed, and an
    /// install of ours is preferred over another server's.</summary>
    public static (string? Root, string? SeedFrom) Pick(IEnumerable<string> found, Func<string, bool> ours)
    {
        string? seed = null;
        foreach (var root in found)
        {
            // Example: [A other server's, B ours in OneDrive, C ours] returns (C, B). A is the
            // first seed, B replaces it as ours, and C is kept.
            if (ours(root) && !InOneDrive(root)) return (root, seed);
            if (seed is null || ours(root) && !ours(seed)) seed = root;
        }
        return (null, seed);
    }

    /// <summary>A folder inside a OneDrive root, or with "\OneDrive" in its path.</summary>
    public static bool InOneDrive(string path)
    {
        var full = Path.GetFullPath(path);
        foreach (var variable in new[] { "OneDrive", "OneDriveConsumer", "OneDriveCommercial" })
        {
            var root = Environment.GetEnvironmentVariable(variable);
            if (!string.IsNullOrEmpty(root) && full.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) return true;
        }
        return full.Contains("\\OneDrive", StringComparison.OrdinalIgnoreCase);
    }

    public static string? SavedRoot() => Settings.Get("game_root");

    /// <summary>Null forgets the saved folder.</summary>
    public static void Save(string? root) => Settings.Set("game_root", root);

    /// <summary>Remember a folder the player chose. Another server's install is refused with a message; a
    /// folder that is not a game but already holds files gets an "AF Reborn" subfolder inside it.</summary>
    public static string? Choose(string picked, string? previous = null)
    {
        // Returns a message for the player, or null when the choice was accepted or nothing
        // changed.
        var root = Path.GetFullPath(picked);
        if (Valid(root) && !Ours(root)) return "That folder has another server's Assault Fire client (for example AF China). Choose an empty folder instead.";   // a game, but not this one
        // Picking "D:\Games" that already holds files gives "D:\Games\AF Reborn"; an empty or
        // missing folder is used as is.
        if (!Valid(root) && Directory.Exists(root) && Directory.EnumerateFileSystemEntries(root).Any())
            root = Path.Combine(root, "AF Reborn");
        // The same folder as before saves nothing and records no seed.
        if (previous is not null && string.Equals(Path.GetFullPath(previous), root, StringComparison.OrdinalIgnoreCase)) return null;
        // This marker lets Plan accept the folder as "previous install" before it holds a valid
        // game.
        Directory.CreateDirectory(Path.Combine(root, ".af-reborn"));
        // The install the player is choosing away from becomes the seed.
        if (previous is not null && Valid(previous)) Settings.Set("seed_from", previous);
        Save(root);
        return null;
    }

    /// <summary>Finds any working install of the game on this machine, so users don't download a second copy.
    /// A folder that can't be read is skipped, not a reason to stop the sweep.</summary>
    public static IEnumerable<string> Discover()
    {
        var la = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var candidates = new List<string>();
        // The folder an older launcher remembered comes first.
        try
        {
            var path = Path.Combine(la, "PrideBexLauncher", "settings.json");   // an older launcher's settings file
            if (File.Exists(path) && System.Text.Json.JsonDocument.Parse(File.ReadAllText(path)).RootElement.GetProperty("game_root").GetString() is { } root)
                candidates.Add(root);
        }
        catch (Exception) { }
        var places = new List<string> { Path.Combine(profile, "Desktop"), Path.Combine(profile, "Downloads"), Path.Combine(profile, "Games") };
        foreach (var drive in FixedDrives())
        {
            places.Add(drive.RootDirectory.FullName);
            places.Add(Path.Combine(drive.RootDirectory.FullName, "Games"));   // the usual spot on a second drive
        }
        foreach (var parent in places)
        {
            candidates.Add(parent);
            try
            {
                // Two levels, at most 80 folders each: up to 1 + 80 + 6,400 candidates per place.
                foreach (var d in Directory.EnumerateDirectories(parent).Take(80))
                {
                    candidates.Add(d);
                    try { candidates.AddRange(Directory.EnumerateDirectories(d).Take(80)); }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
        // Deduplicated after normalising to full paths. Results are yielded lazily, so Valid runs
        // only as the caller enumerates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in candidates)
        {
            if (raw is null) continue;
            string path;
            try { path = Path.GetFullPath(raw); }
            catch (Exception) { continue; }
            if (seen.Add(path) && Valid(path)) yield return path;
        }
    }

    public static IEnumerable<DriveInfo> FixedDrives() => DriveInfo.GetDrives()
        .Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch (Exception) { return false; } });

    /// <returns>(root, existing, seedFrom, reason) - seedFrom is where to copy already-downloaded essentials from.</returns>
    public static InstallPlan Plan(long gameBytes)
    {
        var saved = SavedRoot();
        // A vanished default install that had replaced a working install of ours goes back to that install.
        var back = RecoverOriginal(saved, SetAsideRoots().Concat(Discover()), IsDefaultInstall);
        if (back != null)
        {
            Log.Info("unfinished new install " + saved + " had replaced a working install; going back to " + back);
            return new(back, Existing: true, SeedFrom: null, "existing install (recovered)");
        }
        // The saved folder is kept when it is a valid install of ours, or an unfinished one
        // carrying the .af-reborn marker; only the unfinished case takes the stored seed.
        if (Valid(saved) && Ours(saved) || saved != null && !Valid(saved) && Directory.Exists(Path.Combine(saved, ".af-reborn")))
            return new(saved!, Valid(saved), Valid(saved) ? null : Settings.Get("seed_from"), "previous install");
        if (Valid(saved)) Log.Info("saved game folder is another server's client; installing separately: " + saved);   // after the recovery check: a set-aside folder is another server's client too
        var (found, seed) = Pick(Discover(), Ours);
        if (found is not null) return new(found, true, null, "existing install");
        string DefaultFolder() => Path.Combine(AppData, "Game");
        // With nothing better to copy from, another server's client at the saved folder becomes
        // the seed.
        if (seed is null && Valid(saved)) seed = saved;
        // 2L << 30 adds 2 GiB headroom: a 10 GiB game needs 12 GiB free.
        var fits = gameBytes + (2L << 30);
        if (FreeBytes(DefaultFolder()) >= fits) return new(DefaultFolder(), false, seed, "new install");
        // Otherwise the fixed drive with the most free space.
        var roots = DriveInfo.GetDrives().Where(d => { try { return d.DriveType == DriveType.Fixed && d.IsReady; } catch (Exception) { return false; } })
            .OrderByDescending(d => d.AvailableFreeSpace);
        var roomy = roots.FirstOrDefault();
        if (roomy is null || roomy.AvailableFreeSpace < fits)
            throw new LauncherError($"Not enough free disk space. The game needs about {fits / (1 << 30)} GB free on one drive.");
        return new(Path.Combine(roomy.RootDirectory.FullName, "AF-Reborn", "Game"), false, seed, "new install (most free space)");
    }

    /// <summary>Free space on the volume holding the path, made absolute first; 0 when it can't be read.</summary>
    private static long FreeBytes(string path)
    {
        // Returning 0 on failure makes the default folder look full, so the drive search below
        // runs instead.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace; }
        catch (Exception) { return 0; }
    }
}
