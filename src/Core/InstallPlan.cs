namespace PrideBex.Launcher.Core;

/// <summary>Where the game goes, whether an install is already there, where to copy already-downloaded
/// files from, and why this folder was chosen.</summary>
public sealed record InstallPlan(string Root, bool Existing, string? SeedFrom, string Reason);
