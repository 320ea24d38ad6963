extern alias standin;
using System.Net;
using System.Runtime.CompilerServices;
using PrideBex.Launcher.Core;

// The tests share the settings file and the self-test report.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrideBex.Launcher.Tests;

public static class Setup
{
    /// <summary>
    /// Before any program code runs: the launcher's data folder goes to a fresh temporary folder,
    /// and every request to anything but this machine goes to a closed port.
    /// </summary>
    [ModuleInitializer]
    public static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Temp("data"));
        foreach (var proxy in new[] { "http_proxy", "https_proxy", "HTTP_PROXY", "HTTPS_PROXY" })
            Environment.SetEnvironmentVariable(proxy, "http://127.0.0.1:9");
        Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
    }

    public static string Temp(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "pridebex-tests-" + Guid.NewGuid().ToString("N")[..8], name)).FullName;

    /// <summary>A small game release on the stand-in update server, with live numbers beside it.</summary>
    public static readonly string GameFiles = MakeGame();
    public static readonly standin::PrideBex.UpdateServer.StandIn Server = new("--files", GameFiles, "--data", Path.Combine(GameFiles, "..", "data"));

    private static string MakeGame()
    {
        var files = Temp("files");
        foreach (var (path, text) in new[] {
            ("TCLS/client.exe", "MZ client"), ("Binaries/Win32/TGame.exe", "MZ game"),
            ("TGame/CookedPC/UTGame.u", new string('u', 70_000)), ("TGame/Config/read me.txt", "spaces in a path") })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(files, path))!);
            File.WriteAllText(Path.Combine(files, path), text);
        }
        var data = Directory.CreateDirectory(Path.Combine(files, "..", "data")).FullName;
        File.WriteAllText(Path.Combine(data, "live.json"), "{\"players_online\":7,\"matches_running\":2,\"rooms\":[]}");
        return files;
    }

    /// <summary>Points the program's update origin at the stand-in (or elsewhere).</summary>
    public static void Origin(Uri? origin = null) => Settings.Set("origin", (origin ?? Server.Origin).ToString());

    /// <summary>Runs a self-test mode as --self-test does; returns its exit code and report.</summary>
    public static (int Code, string Report) SelfTest(params string[] args)
    {
        var code = Launcher.SelfTest.Run(args);
        return (code, File.ReadAllText(Path.Combine(GameInstall.AppData, "self-test.txt")));
    }

    /// <summary>Answers every request on 127.0.0.1 with the same bytes, for answers the stand-in never gives.</summary>
    public sealed class Responder : IDisposable
    {
        private readonly HttpListener listener = new();
        public readonly Uri Url;

        public Responder(byte[] body)
        {
            var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = new Uri($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
            probe.Stop();
            listener.Prefixes.Add(Url.ToString());
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (listener.IsListening)
                    try { using var r = (await listener.GetContextAsync()).Response; r.OutputStream.Write(body); }
                    catch (Exception) { break; }
            });
        }

        public void Dispose() => listener.Close();
    }
}
