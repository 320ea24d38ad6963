using System.Diagnostics;
using System.Net.Http;
using System.Security.Cryptography;

namespace PrideBex.Launcher.Core;

/// <summary>
/// Microsoft runtime packages the game needs. Downloaded installers live under
/// <see cref="CacheDir"/>, never inside the game tree.
/// </summary>
public static class Dependencies
{
    /// <summary>Microsoft's legacy XAudio2 COM server. Files alone are not enough - the
    /// client asks for this class by CLSID.</summary>
    private const string XAudioClsid = "{5A508685-A254-4FBA-9B82-9A24B00306AF}";

    /// <summary>
    /// Parses the bundled dependencies.json on every call, with case-insensitive property names,
    /// and assumes the result is non-null.
    /// </summary>
    public static IReadOnlyList<Runtime> Catalog()
    {
        var json = UpdateClient.Resource("dependencies.json");
        return System.Text.Json.JsonSerializer.Deserialize<List<Runtime>>(json,
            new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
    }

    /// <summary>
    /// Ids that Present does not recognise count as installed, so only vc80, vc90 and directx can
    /// ever be reported missing.
    /// </summary>
    public static List<Runtime> Missing(string root) =>
        Catalog().Where(r => !Present(root, r.Id)).ToList();

    private static readonly string[] DirectXDlls =
    [
        "D3DCompiler_43.dll", "d3dx9_43.dll", "d3dx10_43.dll",
        "X3DAudio1_7.dll", "XAPOFX1_5.dll", "xinput1_3.dll",
    ];

    private static bool Present(string root, string id)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var bin = Path.Combine(root, "Binaries", "Win32");
        switch (id)
        {
            case "vc80":
            case "vc90":
                // Satisfied by a private CRT beside the game or a WinSxS install of the
                // same version.
                var v = id[2..];
                // For "vc80" this is Binaries\Win32\Microsoft.VC80.CRT, and msvcr80.dll,
                // msvcp80.dll and Microsoft.VC80.CRT.manifest must all be in it.
                var privateCrt = Path.Combine(bin, $"Microsoft.VC{v}.CRT");
                if (new[] { $"msvcr{v}.dll", $"msvcp{v}.dll", $"Microsoft.VC{v}.CRT.manifest" }
                    .All(n => File.Exists(Path.Combine(privateCrt, n)))) return true;
                try
                {
                    // Only x86 side-by-side folders are matched. Any error while reading WinSxS
                    // counts as not installed.
                    return Directory.EnumerateDirectories(Path.Combine(windows, "WinSxS"),
                            $"x86_microsoft.vc{v}.crt_*").Any(d =>
                        File.Exists(Path.Combine(d, $"msvcr{v}.dll")) &&
                        File.Exists(Path.Combine(d, $"msvcp{v}.dll")));
                }
                catch (Exception) { return false; }
            case "directx":
                // Both the DLLs beside the game and the XAudio2 COM registration are required.
                return DirectXDlls.All(n => File.Exists(Path.Combine(bin, n))) &&
                       XAudio27Registered(windows);
            default:
                return true;
        }
    }

    /// <summary>True only when the COM class is registered AND points at a real server.</summary>
    private static bool XAudio27Registered(string windows)
    {
        try
        {
            using var key = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry32)
                .OpenSubKey($@"SOFTWARE\Classes\CLSID\{XAudioClsid}\InprocServer32");
            // A missing key or a non-string default value becomes an empty path, and its file name
            // never matches.
            var server = Environment.ExpandEnvironmentVariables(key?.GetValue(null) as string ?? "");
            // Require a file that exists, not just a well-formed registration.
            var system = Directory.Exists(Path.Combine(windows, "SysWOW64"))
                ? Path.Combine(windows, "SysWOW64") : Path.Combine(windows, "System32");
            // The registered value supplies only the file name. Existence is checked in SysWOW64
            // where it exists, otherwise System32.
            return Path.GetFileName(server).Equals("xaudio2_7.dll", StringComparison.OrdinalIgnoreCase)
                && File.Exists(Path.Combine(system, "XAudio2_7.dll"));
        }
        catch (Exception) { return false; }
    }

    public static string CacheDir => Path.Combine(GameInstall.AppData, "runtimes");

    /// <summary>
    /// Fetch the installers and verify every byte. Microsoft's own CDN only.
    /// Resumable: a cached file that already hashes clean is skipped.
    /// </summary>
    public static async Task DownloadAsync(IReadOnlyList<Runtime> missing,
        IProgress<UpdateStatus> report, CancellationToken ct)
    {
        Directory.CreateDirectory(CacheDir);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        // Progress is measured against the summed catalog sizes. A cached file that is skipped
        // adds its full size at once.
        var total = missing.Sum(r => r.Size);
        long done = 0;

        foreach (var r in missing)
        {
            var uri = new Uri(r.Url);
            // This is checked before any request is sent, and the host must match exactly rather
            // than by suffix.
            if (uri.Scheme != "https" || uri.Host != "download.microsoft.com")
                throw new LauncherError("Untrusted runtime download source.");

            var path = Path.Combine(CacheDir, r.Id + ".exe");
            // Size is compared first, so a file of the wrong length is never hashed.
            if (File.Exists(path) && new FileInfo(path).Length == r.Size &&
                await Hash.FileAsync(path, ct) == r.Sha256)
            {
                done += r.Size;
                continue;
            }

            // Writing to a .part file means a cancelled or failed transfer never leaves a file
            // under the final name.
            await using (var output = File.Create(path + ".part"))
            {
                using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();
                // A redirect off download.microsoft.com would defeat the trust decision above.
                if (response.RequestMessage?.RequestUri?.Host != "download.microsoft.com")
                    throw new LauncherError("Untrusted runtime download redirect.");
                await using var body = await response.Content.ReadAsStreamAsync(ct);
                var buffer = new byte[1 << 16];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // done runs across every runtime, so the percentage is overall progress, not
                    // per file.
                    done += read;
                    report.Report(new UpdateStatus($"Downloading {r.Name}…", 100.0 * done / total, 0, 0));
                }
            }
            // The using block has closed the write stream here, so the hash covers everything that
            // was flushed.
            if (new FileInfo(path + ".part").Length != r.Size ||
                await Hash.FileAsync(path + ".part", ct) != r.Sha256)
            {
                File.Delete(path + ".part");
                throw new LauncherError("A Microsoft component download was damaged. Click Play to try again.");
            }
            // Only verified bytes reach the final name, which both the skip check and
            // InstallFromCache read.
            File.Move(path + ".part", path, overwrite: true);
        }
    }

    /// <summary>Run the installers under ONE UAC prompt by re-launching this same exe.</summary>
    public static void InstallElevated(IReadOnlyList<Runtime> missing)
    {
        try
        {
            // Starts this same exe with, for example, "--install-runtimes vc80,directx".
            // UseShellExecute with Verb runas is what raises the UAC prompt.
            var psi = new ProcessStartInfo(Environment.ProcessPath!,
                "--install-runtimes " + string.Join(',', missing.Select(r => r.Id)))
            { UseShellExecute = true, Verb = "runas" };
            using var child = Process.Start(psi)!;
            child.WaitForExit();
            // 3010 is the code InstallFromCache returns when any installer asked for a restart.
            if (child.ExitCode == 3010)
                throw new LauncherError("Windows needs a restart to finish installing. Restart your PC, then open the launcher again.");
            // 2 is a damaged cache file, 4 and 5 a failed installer.
            if (child.ExitCode != 0)
                throw new LauncherError("The game's Microsoft components could not be installed. Click Play to try again.");
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Win32 error 1223 means the player cancelled the UAC prompt.
            throw new LauncherError("Windows permission is needed to install the game's Microsoft components. Click Play again and choose Yes.");
        }
    }

    /// <summary>Elevated entry point: install the named runtimes from the SHA-256-verified
    /// cache. Returns 2 on a damaged cache file, 4 or 5 when an installer fails, 3010 when
    /// any installer asks for a restart, 0 otherwise.</summary>
    public static int InstallFromCache(string ids)
    {
        var restart = false;
        // Runtimes run in catalog order, not the order given in ids. Ids that are not in the
        // catalog are ignored.
        foreach (var r in Catalog().Where(r => ids.Split(',').Contains(r.Id)))
        {
            var exe = Path.Combine(CacheDir, r.Id + ".exe");
            // TOCTOU-safe: hash the exact bytes we will execute, and keep the file open (shared
            // for reading only) until the installer has run, so nobody can replace it in between.
            using var stream = File.OpenRead(exe);
            // The hex is lowercased, so a catalog Sha256 matches only when it is written in
            // lowercase hex.
            if (stream.Length != r.Size ||
                Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant() != r.Sha256)
                return 2;
            int code;
            if (r.Id == "directx")
            {
                // Extracted under Program Files, where only administrators can write, so DXSETUP
                // and its files can't be replaced before they run.
                var extracted = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    "AF Reborn Runtimes", "directx");
                Directory.CreateDirectory(extracted);
                // The DirectX package is first extracted quietly there, and DXSETUP then installs
                // from there. A failed extraction returns 4, so 5 means an installer itself failed.
                if (Run(exe, $"/Q /T:\"{extracted}\"") != 0) return 4;
                code = Run(Path.Combine(extracted, "DXSETUP.exe"), "/silent");
            }
            else code = Run(exe, "/q");
            // A restart request does not stop the loop. The remaining runtimes still install, and
            // 3010 is returned at the end.
            if (code == 3010) restart = true;
            else if (code != 0) return 5;
        }
        return restart ? 3010 : 0;
    }

    private static int Run(string exe, string args)
    {
        // Runs with no shell and no window, and blocks until the installer exits.
        using var child = Process.Start(new ProcessStartInfo(exe, args)
        { UseShellExecute = false, CreateNoWindow = true })!;
        child.WaitForExit();
        return child.ExitCode;
    }
}
