/*
 * Fetches the live server snapshot over HTTP and turns its JSON into a LiveSnapshot of player
 * counts, running matches and open rooms. FetchAsync tries each source in turn, starting with the
 * one that last answered, whose index is kept in the shared static preferred. Parse reads
 * leniently, so a missing or mistyped field becomes 0, "" or false.
 */
namespace PrideBex.Launcher.Core;

using System.Net.Http;
using System.Text.Json;

// The live server snapshot: players online, matches running, and the open
// lobbies each with its mode, map and player count — tried source by source,
// starting with the one that answered last.
public static class LiveStatus
{
    /// <summary>
    /// Tried in this order, rotated so the last source that answered goes first. The settings key
    /// live_source, when set, is the one source instead.
    /// </summary>
    public static string[] Sources => Settings.Get("live_source") is { } own ? new[] { own } : new[]
    {
        "http://live.example/api/live",
        "http://live-mirror.example/api/live",
        "http://203.0.113.10/api/live",
    };

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(6) };
    static int preferred;

    public static async Task<LiveSnapshot?> FetchAsync(
        CancellationToken ct, IReadOnlyList<string>? sources = null)
    {
        sources ??= Sources;
        for (var i = 0; i < sources.Count; i++)
        {
            // With three sources and preferred at 2, the order is 2, 0, 1; the modulo also keeps
            // an old index in range when a shorter list is passed.
            var index = (preferred + i) % sources.Count;
            try
            {
                using var response = await Http.GetAsync(sources[index], ct);
                if (!response.IsSuccessStatusCode)
                    continue;
                var snapshot = Parse(await response.Content.ReadAsStringAsync(ct));
                // Set only after Parse succeeds, so a source that answers with bad JSON is not
                // tried first next time.
                preferred = index;
                return snapshot;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only the caller's cancellation stops the loop; the 6-second client timeout also
                // surfaces as a cancellation, but it falls to the general catch and the next
                // source is tried.
                throw;
            }
            catch (Exception)
            {
            }
        }

        // Reached when every source failed or the list is empty.
        return null;
    }

    public static LiveSnapshot Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        var rooms = new List<LiveRoom>();
        if (root.TryGetProperty("rooms", out var array)
            && array.ValueKind == JsonValueKind.Array)
        {
            foreach (var r in array.EnumerateArray())
                rooms.Add(new LiveRoom(
                    Int(r, "id"), Str(r, "name"), Str(r, "host"), Str(r, "mode"),
                    Str(r, "map"), Int(r, "players"), Int(r, "capacity"),
                    Bool(r, "playing"), Bool(r, "locked")));
        }

        // updated_at is read as Unix seconds; when it is absent or not an integer, the current UTC
        // time is used.
        var updated = root.TryGetProperty("updated_at", out var stamp)
                      && stamp.TryGetInt64(out var moment)
            ? DateTimeOffset.FromUnixTimeSeconds(moment)
            : DateTimeOffset.UtcNow;
        return new LiveSnapshot(
            Int(root, "players_online"), Int(root, "players_in_rooms"),
            Int(root, "matches_running"), rooms, updated);
    }

    /// <summary>
    /// A missing value, a non-number, or a value outside the int range gives 0, so 3.5 reads as 0.
    /// </summary>
    static int Int(JsonElement n, string name) =>
        n.TryGetProperty(name, out var v) && v.TryGetInt32(out var i) ? i : 0;

    static string Str(JsonElement x, string name) =>
        x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString()! : "";

    /// <summary>
    /// Only a JSON true counts; the string "true" reads as false.
    /// </summary>
    static bool Bool(JsonElement x, string name) =>
        x.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
}
