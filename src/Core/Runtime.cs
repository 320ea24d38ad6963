namespace PrideBex.Launcher.Core;

/// <summary>
/// A positional record: equality compares all five values, so entries differing only in Url are
/// unequal.
/// </summary>
public sealed record Runtime(string Id, string Name, string Url, long Size, string Sha256);
