using System.IO.Pipes;
using System.Text;
using System.Text.Json.Nodes;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Discord Rich Presence for as long as the game runs. The launcher speaks Discord's local
/// IPC protocol over a named pipe to the running Discord desktop app:
///   1. frame 0 {v:1, client_id} -> reply
///   2. frame 1 SET_ACTIVITY {pid, activity}.
/// Every failure (Discord not running, pipe denied, connection lost) logs one Log.Info line
/// and is retried after <see cref="Retry"/>.
/// </summary>
public sealed class DiscordPresence : IDisposable
{
    public const string ClientId = "YOUR_DISCORD_CLIENT_ID";
    public const string SettingKey = "discord_presence";
    /// <summary>
    /// This wait follows every failure, including a connection that was shown and then dropped.
    /// </summary>
    private static readonly TimeSpan Retry = TimeSpan.FromSeconds(20);

    private NamedPipeClientStream? shown;
    private readonly long startedAt;
    private readonly string pipePrefix;
    private readonly CancellationTokenSource stop = new();
    private readonly Task loop;
    /// <summary>
    /// Guards shown, which the loop sets and clears and Dispose writes through.
    /// </summary>
    private readonly object gate = new();

    private DiscordPresence(DateTimeOffset started, string pipePrefix)
    {
        // Fixed at construction, so a reconnect keeps the original elapsed timer.
        startedAt = started.ToUnixTimeSeconds();
        this.pipePrefix = pipePrefix;
        loop = Task.Run(RunAsync);
    }

    /// <summary>Null when the player turned presence off.</summary>
    public static DiscordPresence? Start(DateTimeOffset started, string pipePrefix = "discord-ipc-") =>
        Settings.Get(SettingKey) == "0" ? null : new(started, pipePrefix);

    /// <summary>The SET_ACTIVITY body. start is a UNIX timestamp -> the "elapsed" timer.</summary>
    public static JsonObject Activity(long startedAt) => new()
    {
        ["details"] = "Playing Assault Fire Reborn",
        ["state"] = "Server: pridebex.example",
        ["timestamps"] = new JsonObject { ["start"] = startedAt },
        ["assets"] = new JsonObject
        {
            ["large_image"] = "logo",
            ["large_text"] = "Assault Fire Reborn · free community server",
        },
        ["buttons"] = new JsonArray
        {
            new JsonObject { ["label"] = "Download & Play Free", ["url"] = "http://pridebex.example/download" },
            new JsonObject { ["label"] = "Register", ["url"] = "http://pridebex.example/register" },
        },
        ["instance"] = false,
    };

    /// <summary>One wire frame: Int32LE opcode + Int32LE utf8 byte length + utf8 JSON.</summary>
    public static byte[] Frame(int opcode, JsonNode payload)
    {
        var json = Encoding.UTF8.GetBytes(payload.ToJsonString());
        var frame = new byte[8 + json.Length];
        // BitConverter writes in machine byte order, which is little-endian on Windows. Example:
        // opcode 1 with a 42-byte body gives a 50-byte frame that starts 01 00 00 00 2A 00 00 00.
        BitConverter.TryWriteBytes(frame.AsSpan(0, 4), opcode);
        BitConverter.TryWriteBytes(frame.AsSpan(4, 4), json.Length);
        json.CopyTo(frame, 8);
        return frame;
    }

    /// <summary>SET_ACTIVITY request body; a null activity clears the presence.</summary>
    private static JsonObject SetActivity(JsonObject? activity) => new()
    {
        ["cmd"] = "SET_ACTIVITY",
        ["args"] = new JsonObject { ["pid"] = Environment.ProcessId, ["activity"] = activity },
        ["nonce"] = Guid.NewGuid().ToString("N"),
    };

    /// <summary>Connect+handshake, keep the activity until cancelled or the connection
    /// drops, then retry.</summary>
    private async Task RunAsync()
    {
        var announced = false;
        while (!stop.IsCancellationRequested)
        {
            try
            {
                await using var pipe = await ConnectAsync();
                if (pipe != null)
                {
                    await pipe.WriteAsync(Frame(0,
                        new JsonObject { ["v"] = 1, ["client_id"] = ClientId }), stop.Token);
                    // The handshake reply is read only to wait for it. Its content is not checked,
                    // but an opcode-2 reply throws.
                    _ = await ReadFrameAsync(pipe, stop.Token);
                    await pipe.WriteAsync(Frame(1, SetActivity(Activity(startedAt))), stop.Token);
                    lock (gate) shown = pipe;
                    Log.Info("Discord presence shown");
                    // Reset after a successful show, so the next failure is logged again.
                    announced = false;
                    try
                    {
                        // activities survive until the connection dies -- hold it open
                        while (true) _ = await ReadFrameAsync(pipe, stop.Token);
                    }
                    finally
                    {
                        // Cleared before await using disposes the pipe, so Dispose never writes
                        // through a disposed stream.
                        lock (gate) shown = null;
                    }
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // EOF (Discord restarted), a torn frame, a rejected handshake: all
                // recover exactly like "not running"
                if (!announced) Log.Info($"Discord presence unavailable: {ex.Message}");
                // Repeated failures log a single line until a connection succeeds.
                announced = true;
            }
            try { await Task.Delay(Retry, stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>A named pipe admits one client at a time; Discord's first free index wins.</summary>
    private async Task<NamedPipeClientStream?> ConnectAsync()
    {
        // Tries pipe indexes 0 to 9 at 300 ms each, so a full miss can take about 3 seconds before
        // the retry wait.
        for (var index = 0; index < 10; index++)
        {
            var pipe = new NamedPipeClientStream(".", pipePrefix + index, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try { await pipe.ConnectAsync(300, stop.Token); return pipe; }
            catch (Exception ex) when (ex is TimeoutException or IOException or UnauthorizedAccessException)
            { await pipe.DisposeAsync(); }
            // Dispose cancelled the wait: the pipe is released too, and the loop stops.
            catch (OperationCanceledException) { await pipe.DisposeAsync(); throw; }
        }
        return null;
    }

    /// <summary>One frame, the inverse of <see cref="Frame"/>.</summary>
    public static async Task<(int op, JsonNode? payload)> ReadFrameAsync(Stream pipe, CancellationToken ct)
    {
        var head = new byte[8];
        await pipe.ReadExactlyAsync(head, ct);
        int op = BitConverter.ToInt32(head, 0), len = BitConverter.ToInt32(head, 4);
        // Caps the body at 1 MiB (1,048,576 bytes) so a corrupt length cannot force a huge
        // allocation.
        if (len is < 0 or > 1 << 20) throw new IOException("bad Discord frame length " + len);
        var body = new byte[len];
        await pipe.ReadExactlyAsync(body, ct);
        // Opcode 2 is a close frame. Throwing sends RunAsync into its retry path.
        if (op == 2) throw new IOException("Discord closed the connection: " + Encoding.UTF8.GetString(body));
        // An empty body yields null instead of failing to parse.
        return (op, len == 0 ? null : JsonNode.Parse(body));
    }

    public void Dispose()
    {
        // bounded, so a clear that races a dying pipe can never stall exit
        Task.Run(() => { lock (gate) try { shown?.Write(Frame(1, SetActivity(null))); shown?.Flush(); }
                                     catch (Exception) { /* Discord vanished mid-write */ } })
            .Wait(TimeSpan.FromSeconds(2));
        // Cancel only after the clear, because cancelling first lets the loop drop the pipe before
        // the null activity is sent.
        stop.Cancel();
        try { loop.Wait(TimeSpan.FromSeconds(3)); }
        catch (Exception) { /* the pipe teardown can throw into the loop */ }
        stop.Dispose();
    }
}
