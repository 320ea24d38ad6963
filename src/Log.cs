/*
 * Appends timestamped INFO and ERROR lines to launcher.log in the app-data folder. A lock
 * serialises writers, and the file rolls over to a single .1 copy once it passes 1 MiB. Any
 * failure is swallowed.
 */
using PrideBex.Launcher.Core;

namespace PrideBex.Launcher;

/// Launcher-failure log. Diagnostic only: unwritable disks are swallowed, never shown to the user.
public static class Log
{
    static readonly string File = Path.Combine(GameInstall.AppData, "launcher.log");
    static readonly object Gate = new();

    public static void Info(string message) => Write("INFO", message);
    public static void Error(Exception e) => Write("ERROR", e.ToString());

    static void Write(string level, string message)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(GameInstall.AppData);
                // Rotation overwrites any earlier .1 file, so only one older generation is kept.
                if (System.IO.File.Exists(File) && new FileInfo(File).Length > 1024 * 1024)
                    System.IO.File.Move(File, File + ".1", overwrite: true);
                // The timestamp is UTC, and the trailing Z marks it as UTC.
                System.IO.File.AppendAllText(File, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss}Z {level} {message}{Environment.NewLine}");
            }
        }
        catch (Exception) {}
    }
}
