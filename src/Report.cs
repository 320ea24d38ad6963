using System.IO.Compression;
using PrideBex.Launcher.Core;

namespace PrideBex.Launcher;

/// The diagnostic bundle a tester attaches: launcher log + environment, plus anything the game
/// itself left behind (its file log, a crash dump) when there is any. Nothing that is routinely
/// absent is described as one - finding no dump is the good case, not a thing worth listing.
public static class Report
{
    /// <summary>
    /// A null root skips the game-folder logs and onedrive_folder reports False. A null manifest
    /// leaves release empty.
    /// </summary>
    public static void Save(string zipPath, string? root = null, Manifest? manifest = null)
    {
        File.Delete(zipPath);   // Create mode refuses a file that already exists
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);

        var info = $"release={manifest?.ReleaseId}\n" +
                   $"game_folder={root}\n" +
                   $"windows={Environment.OSVersion}\n" +
                   $"64bit={Environment.Is64BitOperatingSystem}\n" +
                   $"onedrive_folder={root is not null && GameInstall.InOneDrive(root)}\n" +
                   $"defender_excluded={Settings.Get("defender_excluded")}\n" +
                   $"antivirus={string.Join(" | ", Antivirus.Active())}\n";
        // The writer is disposed here so this entry is closed before the next one is created.
        // Create mode allows only one open entry at a time.
        using (var w = new StreamWriter(zip.CreateEntry("info.txt").Open())) w.Write(info);

        // Both the current and the rotated launcher log are bundled, so the tail of a just-rotated
        // log is not lost.
        foreach (var name in new[] { "launcher.log", "launcher.log.1" })
        {
            var path = Path.Combine(GameInstall.AppData, name);
            if (File.Exists(path)) zip.CreateEntryFromFile(path, name);
        }

        if (root is not null)
        {
            // The helper's events and the map launcher's own log live in the game folder.
            foreach (var (rel, name) in new[] {
                (".af-launcher/helper-events.log", "helper-events.log"),
                ("AF-LauncherUpdate/launcher.log", "map-launcher.log") })
                try
                {
                    // An error on one file is caught only for that file, so the other one is still
                    // tried.
                    var path = Path.Combine(root, rel.Replace('/', '\\'));
                    // Files of 2 MiB or more are left out rather than cut short.
                    if (File.Exists(path) && new FileInfo(path).Length < 2 * 1024 * 1024)
                        AddShared(zip, path, name);
                }
                catch (IOException) { }     // locked by an active game - skip this one
        }
        // The default Documents folder only; a relocated one is not chased.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        var gameLog = Path.Combine(docs, "Assault Fire 0701", "TGame", "Logs", "Launch.log");
        if (File.Exists(gameLog))
            try
            {
                var bytes = ReadShared(gameLog);
                // XOR with the same byte reverses itself, so this one pass turns the stored bytes
                // back into readable text.
                for (int i = 0; i < bytes.Length; i++) bytes[i] ^= 0x73;   // the game's XOR log codec
                using var entry = zip.CreateEntry("Launch-decoded.log").Open();
                entry.Write(bytes);
            }
            catch (IOException e) { Log.Info("report: game log unreadable: " + e.Message); }

        // Newest can return null. Having no dump is the normal case and adds nothing to the
        // bundle.
        var dump = HangWatch.Newest();
        // Dumps of 64 MiB or more are skipped to keep the bundle small enough to attach.
        if (dump is not null && dump.Length < 64L * 1024 * 1024)
            try { AddShared(zip, dump.FullName, dump.Name, CompressionLevel.Optimal); }
            catch (IOException e) { Log.Info("report: dump unreadable: " + e.Message); }
    }

    // The game appends while this runs; reading must share the file with its writer
    static byte[] ReadShared(string path)
    {
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read,
                                       FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        src.CopyTo(ms);
        return ms.ToArray();
    }

    static void AddShared(ZipArchive zip, string path, string entry, CompressionLevel level = CompressionLevel.Optimal)
    {
        using var src = new FileStream(path, FileMode.Open, FileAccess.Read,
                                       FileShare.ReadWrite | FileShare.Delete);
        using var dst = zip.CreateEntry(entry, level).Open();
        src.CopyTo(dst);
    }
}
