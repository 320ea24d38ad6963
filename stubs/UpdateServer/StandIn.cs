// STAND-IN, not the real service: a small replacement for the launcher's update origin, and plain
// stand-ins for the game's live and ban endpoints, so the launcher can be run and tested on this
// machine. It serves one folder of game files on 127.0.0.1:
//   GET /manifest.json                 built from the folder on each request and signed with
//                                      manifest-key.pem (the private half of the launcher's
//                                      manifest_key)
//   GET /releases/<release_id>/<path>  a file of the folder
//   GET /api/live, /api/ban-status     live.json and ban.json of the data folder, when present
// Arguments: --files DIR [--data DIR] [--port N] [--seed PATH]... and manifest fields as
// --sequence N --release-id ID --game-launcher PATH --helper-path PATH --catalog-path PATH
// --launcher-path PATH.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrideBex.Launcher.Core;

namespace PrideBex.UpdateServer;

public sealed class StandIn : IDisposable
{
    private readonly string files;
    private readonly string? data;
    private readonly HashSet<string> seeds = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> fields = new()
    {
        ["sequence"] = "1",
        ["release_id"] = "standin-1",
        ["game_launcher"] = "TCLS/client.exe",
        ["helper_path"] = ".af-launcher/helper.exe",
        ["launcher_path"] = "AF-LauncherUpdate/launcher.exe",
    };
    private readonly ECDsa key = ECDsa.Create();
    private readonly HttpListener listener = new();

    public Uri Origin { get; }

    public StandIn(params string[] args)
    {
        var port = 0;
        for (var i = 0; i + 1 < args.Length; i += 2)
        {
            var (name, value) = (args[i].TrimStart('-'), args[i + 1]);
            if (name == "files") files = Path.GetFullPath(value);
            else if (name == "data") data = value;
            else if (name == "port") port = int.Parse(value);
            else if (name == "seed") seeds.Add(value);
            else fields[name.Replace('-', '_')] = value;
        }
        if (files is null) throw new ArgumentException("--files DIR is required");
        key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "manifest-key.pem")));
        if (port == 0)
        {
            // A free port: the system picks one for a moment's listener.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Origin = new Uri($"http://127.0.0.1:{port}/");
        listener.Prefixes.Add(Origin.ToString());
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                try { var context = await listener.GetContextAsync(); _ = Task.Run(() => Serve(context)); }
                catch (Exception) { break; }   // stopped
            }
        });
    }

    public static void Main(string[] args)
    {
        using var server = new StandIn(args);
        Console.WriteLine($"serving {server.files} at {server.Origin}");
        Thread.Sleep(Timeout.Infinite);
    }

    private void Serve(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            var releases = $"/releases/{fields["release_id"]}/";
            var file = path switch
            {
                "/api/live" when data is not null => Path.Combine(data, "live.json"),
                "/api/ban-status" when data is not null => Path.Combine(data, "ban.json"),
                _ when path.StartsWith(releases, StringComparison.Ordinal) => Inside(path[releases.Length..]),
                _ => null,
            };
            if (path == "/manifest.json")
            {
                response.ContentType = "application/json";
                response.OutputStream.Write(SignedManifest());
            }
            else if (file is not null && File.Exists(file))
            {
                using var source = File.OpenRead(file);
                response.ContentLength64 = source.Length;
                source.CopyTo(response.OutputStream);
            }
            else response.StatusCode = 404;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e);
            response.StatusCode = 500;
        }
    }

    /// <summary>The folder's file at a release path; null for one that ".." leads out of the folder.</summary>
    private string? Inside(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(files, relative));
        return full.StartsWith(files + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
    }

    private byte[] SignedManifest()
    {
        var list = new JsonArray();
        foreach (var file in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var path = Path.GetRelativePath(files, file).Replace(Path.DirectorySeparatorChar, '/');
            using var stream = File.OpenRead(file);
            list.Add(new JsonObject
            {
                ["path"] = path,
                ["size"] = stream.Length,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
                ["policy"] = seeds.Contains(path) ? "seed" : "replace",
            });
        }
        var manifest = new JsonObject
        {
            ["sequence"] = int.Parse(fields["sequence"]),
            ["release_id"] = fields["release_id"],
            ["server_host"] = "127.0.0.1",
            ["game_launcher"] = fields["game_launcher"],
            ["helper_path"] = fields["helper_path"],
            ["catalog_path"] = fields.GetValueOrDefault("catalog_path"),
            ["launcher_path"] = fields["launcher_path"],
            ["files"] = list,
        };
        var signature = key.SignData(CanonicalJson.Encode(JsonSerializer.SerializeToElement(manifest)), HashAlgorithmName.SHA256);
        return JsonSerializer.SerializeToUtf8Bytes(new JsonObject
        {
            ["manifest"] = manifest,
            ["signature"] = Convert.ToBase64String(signature),
        });
    }

    public void Dispose()
    {
        listener.Close();
        key.Dispose();
    }
}
