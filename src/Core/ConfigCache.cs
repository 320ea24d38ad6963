using System.IO;

namespace PrideBex.Launcher.Core;

public static class ConfigCache
{
    public static readonly string[] Names = { "TGCardResource", "TGAchievementSystem", "TGAchievementAward" };

    // A cached file is stale when its baseline is newer than the cache.
    public static List<string> Refresh(string root)
    {
        var removed = new List<string>();
        foreach (var name in Names)
        {
            var baseline = Path.Combine(root, "TGame", "Config", "Default" + name + ".ini");
            var cache = Path.Combine(root, "TGame", "TGameConfig", "T" + name + ".ini");
            if (!File.Exists(baseline) || !File.Exists(cache)) continue;
            // Equal timestamps count as fresh; only a cache strictly older than its baseline is
            // moved.
            if (File.GetLastWriteTimeUtc(cache) >= File.GetLastWriteTimeUtc(baseline)) continue;
            // Renamed rather than deleted; an earlier .stale copy is replaced. The returned paths
            // are the original cache names.
            File.Move(cache, cache + ".stale", overwrite: true);
            removed.Add(cache);
        }
        return removed;
    }
}
