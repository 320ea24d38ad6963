using System.Security.Cryptography;

namespace PrideBex.Launcher.Core;

public static class Hash
{
    /// <summary>
    /// The file's SHA-256 as 64 lowercase hex characters, the form the manifest and the runtime
    /// catalog use. The file is streamed, never read whole.
    /// </summary>
    public static async Task<string> FileAsync(string path, CancellationToken ct = default)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            1 << 16, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    }
}
