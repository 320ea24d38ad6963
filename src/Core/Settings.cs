namespace PrideBex.Launcher.Core;

using System.Text.Json;
using System.Text.Json.Nodes;

// The launcher's local preferences (%APPDATA%\PrideBex\settings.json):
// single keys the launcher remembers between runs — currently the shortcut
// icon version. Corrupt files read as empty, writes are atomic, and a
// single process-wide lock keeps concurrent writers from losing keys.
public static class Settings
{
    static readonly string File = System.IO.Path.Combine(GameInstall.AppData, "settings.json");
    static readonly object Gate = new();

    static JsonObject Load()
    {
        try
        {
            // Valid JSON that isn't an object, such as an array, also reads as empty. The next Set
            // then replaces the file.
            return JsonNode.Parse(System.IO.File.ReadAllText(File)) as JsonObject ?? new JsonObject();
        }
        catch (Exception)
        {
            return new JsonObject();
        }
    }

    public static string? Get(string key)
    {
        lock (Gate) { return Load()[key]?.GetValue<string>(); }
    }

    public static void Set(string key, string? value)
    {
        lock (Gate)
        {
            // Read-modify-write inside the lock so concurrent Set calls keep each other's keys.
            // The lock covers this process only.
            var obj = Load();
            obj[key] = value;
            System.IO.Directory.CreateDirectory(GameInstall.AppData);
            var tmp = File + ".tmp";
            // Written to a temp file and renamed, so readers see the old file or the new one,
            // never a partial write.
            System.IO.File.WriteAllText(tmp, obj.ToJsonString());
            System.IO.File.Move(tmp, File, overwrite: true);
        }
    }
}
