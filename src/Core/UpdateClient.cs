using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace PrideBex.Launcher.Core;

/// <summary>
/// The launcher's link to its update origin: the signed manifest, and the one HttpClient every
/// game and launcher download goes through.
/// </summary>
public sealed class UpdateClient : IDisposable
{
    private static readonly JsonElement Config =
        JsonDocument.Parse(Resource("launcher-config.json")).RootElement;

    private static readonly JsonSerializerOptions Snake =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>The settings key "origin" when set, else the origin the launcher was built with.</summary>
    public Uri Origin { get; } = new(Settings.Get("origin") ?? Config.GetProperty("origin").GetString()!);

    public HttpClient Http { get; } = new();

    /// <summary>An embedded file of the launcher, by its name in Resources/.</summary>
    public static byte[] Resource(string name)
    {
        using var stream = typeof(UpdateClient).Assembly.GetManifestResourceStream("PrideBex.Launcher.Resources." + name)
                           ?? throw new InvalidOperationException("resource missing: " + name);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// Fetches {"manifest": {...}, "signature": "..."} and accepts the manifest only when the
    /// ECDSA P-256 signature over its canonical form matches the launcher's manifest key.
    /// </summary>
    public async Task<Manifest> GetManifestAsync(CancellationToken ct)
    {
        byte[] body;
        try
        {
            using var response = await Http.GetAsync(new Uri(Origin, "manifest.json"), ct);
            if (!response.IsSuccessStatusCode)
                throw new LauncherError($"The AF Reborn server is not ready (error {(int)response.StatusCode}). Try again in a few minutes.");
            body = await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException && !ct.IsCancellationRequested)
        {
            throw new LauncherError("Can't reach the AF Reborn server. Check your internet connection and try again.", e);
        }

        try
        {
            using var doc = JsonDocument.Parse(body);
            var manifest = doc.RootElement.GetProperty("manifest");
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(Config.GetProperty("manifest_key").GetString()!), out _);
            if (!key.VerifyData(CanonicalJson.Encode(manifest),
                    Convert.FromBase64String(doc.RootElement.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256))
                throw new LauncherError("The game's file list failed its security check, so nothing was installed. Try again later.");
            var result = manifest.Deserialize<Manifest>(Snake);
            return result?.Files is not null && result.ReleaseId is not null ? result : throw new FormatException("incomplete manifest");
        }
        catch (Exception e) when (e is not LauncherError)
        {
            throw new LauncherError("The AF Reborn server sent a damaged file list. Try again in a few minutes.", e);
        }
    }

    public void Dispose() => Http.Dispose();
}
