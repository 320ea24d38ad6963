using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace PrideBex.Launcher.Core;

public sealed record BanInfo(string Reason, DateTimeOffset Since, string Appeal);

public static class BanStatus
{
    /// <summary>The settings key ban_source, when set, is the one source instead.</summary>
    public static string[] Sources => Settings.Get("ban_source") is { } own ? new[] { own } : new[]
    {
        "https://bans.example/api/ban-status",
        "https://bans-mirror.example/api/ban-status",
        "https://203.0.113.10/api/ban-status",
    };
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>
    /// Only a prefixed SHA-256 of the trimmed, lower-cased GUID leaves the machine, as 64 lowercase
    /// hex characters, so case or padding in the registry value never changes the id.
    /// </summary>
    public static string MachineId(string machineGuid)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "pridebex-machine-v1:" + machineGuid.Trim().ToLowerInvariant()))).ToLowerInvariant();

    static string? ReadMachineGuid()
    {
        // The 64-bit view is opened explicitly so a 32-bit process reads the same key.
        using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
        return key?.GetValue("MachineGuid") as string;
    }

    public static async Task<BanInfo?> FetchAsync(CancellationToken ct)
    {
        string id;
        // A registry failure or missing GUID skips the check and reads as not banned.
        try { id = ReadMachineGuid() ?? ""; } catch (Exception) { return null; }
        if (string.IsNullOrWhiteSpace(id)) return null;
        var machine = MachineId(id);

        // Sources are tried in order and the first success response decides, even a "not banned"
        // one; any error, including bad JSON, moves on, and only the caller's cancellation
        // escapes.
        foreach (var url in Sources)
        {
            try
            {
                using var r = await Http.GetAsync(url + "?machine=" + machine, ct);
                if (!r.IsSuccessStatusCode) continue;
                return Parse(await r.Content.ReadAsStringAsync(ct));
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception) { }
        }
        return null;
    }

    public static BanInfo? Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string Str(string name) => root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        static bool Yes(JsonElement r) => r.TryGetProperty("banned", out var b) && b.ValueKind == JsonValueKind.True;
        // Only a JSON literal true counts; "true" as a string or 1 means not banned.
        if (!Yes(root)) return null;
        // Unix seconds, fraction truncated: 1700000000.9 gives 1700000000. A missing value falls
        // back to now.
        var since = root.TryGetProperty("since", out var s) && s.TryGetDouble(out var t)
            ? DateTimeOffset.FromUnixTimeSeconds((long)t) : DateTimeOffset.UtcNow;
        var reason = Str("reason");
        return new BanInfo(reason.Length > 0 ? reason : "Breaking the game rules", since, Str("appeal"));
    }
}
