namespace PrideBex.Launcher.Core;

// Thrown whenever a launcher operation fails; carries a message meant for the
// user message box as well as the log.
public sealed class LauncherError : Exception
{
    /// <summary>
    /// Inner keeps the original exception for the log.
    /// </summary>
    public LauncherError(string message, Exception? inner = null) : base(message, inner) { }
}

// The update manifest: release structure and per-file hashes.
public sealed record ManifestFile(string Path, long Size, string Sha256, string Policy);

/// <summary>
/// Records compare by value, but Files compares by list reference, so equal manifests with separate
/// lists are unequal.
/// </summary>
public sealed record Manifest(
    int Sequence,
    string ReleaseId,
    string ServerHost,
    string GameLauncher,
    string HelperPath,
    string? CatalogPath,
    string LauncherPath,
    IReadOnlyList<ManifestFile> Files);
