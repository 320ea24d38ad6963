namespace PrideBex.Launcher.Core;

public static class SafePath
{
    /// <summary>
    /// The full path of a manifest path ('/'-separated, for example "TCLS/client.exe") inside root.
    /// A rooted path, or one that ".." leads out of root, is refused.
    /// </summary>
    public static string Under(string root, string relative)
    {
        var top = Path.GetFullPath(root);
        if (!Path.EndsInDirectorySeparator(top)) top += Path.DirectorySeparatorChar;
        var local = relative.Replace('/', Path.DirectorySeparatorChar);
        var full = Path.GetFullPath(Path.Combine(top, local));
        if (Path.IsPathRooted(local) || !full.StartsWith(top, StringComparison.Ordinal))
            throw new LauncherError("The game's file list names a file outside the game folder: " + relative);
        return full;
    }
}
