using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace PrideBex.Launcher.Core;

/// <summary>
/// The game reaches its servers by host name, so the redirect to our server is a hosts-file entry.
/// </summary>
public static class HostsFile
{
    private static readonly string[] Names =
    {
        "auth.af.garenanow.com",
        "dir.af.garenanow.com",
        "tauthproxy.levelupgames.ph",
        "tdir.levelupgames.ph",
        "tversion.levelupgames.ph",
        "version.af.garenanow.com",
    };

    [DllImport("dnsapi.dll")]
    private static extern bool DnsFlushResolverCache();

    private static string PathToHosts =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public static bool IsConfigured(string host)
    {
        try
        {
            var mapped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var line in File.ReadAllLines(PathToHosts))
            {
                // The first field is the address and the rest are names; text after '#' is
                // ignored. If a name appears twice, the first line wins, as in the system resolver.
                var fields = line.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                for (var i = 1; i < fields.Length; i++)
                    mapped.TryAdd(fields[i], fields[0]);
            }
            // Every name must map to exactly this host. Any read failure counts as not configured.
            return Names.All(n => mapped.TryGetValue(n, out var address) && address == host);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Rewrites the hosts file through an elevated helper process unless it is already configured,
    /// so the launcher itself never needs to run elevated.
    /// </summary>
    public static void EnsureConfigured(string host)
    {
        if (IsConfigured(host))
            return;

        try
        {
            var helper = new ProcessStartInfo(Environment.ProcessPath!, "--write-hosts " + host)
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };
            using var process = Process.Start(helper)!;
            // The helper's exit code is not used; success is judged by re-reading the file below.
            process.WaitForExit(30_000);
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new LauncherError(
                "Windows permission is needed once to connect the game to the AF Reborn server. Click Play again and choose Yes.", null);
        }

        if (!IsConfigured(host))
            throw new LauncherError(
                "Could not update the Windows hosts file. Your antivirus may be blocking it.", null);
    }

    /// <summary>Runs only in the elevated helper process started by EnsureConfigured.</summary>
    public static int Write(string host)
    {
        // Exit code 2 means the helper never writes anything but an IP address as the mapped
        // address.
        if (!IPAddress.TryParse(host, out _))
            return 2;

        var path = PathToHosts;
        var original = File.ReadAllBytes(path);
        // A UTF-8 BOM must not become part of the first line, and the user's other entries stay.
        var lines = new List<string>();
        foreach (var line in Encoding.UTF8.GetString(original).TrimStart('\uFEFF').Split('\n'))
        {
            var text = line.TrimEnd('\r');
            var comment = text.IndexOf('#');
            var fields = (comment < 0 ? text : text[..comment])
                .Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // On lines that mention our names, other names and the trailing comment survive. A
            // line holding only our names is dropped.
            if (fields.Length > 1 && fields.Skip(1).Any(n => Names.Contains(n, StringComparer.OrdinalIgnoreCase)))
            {
                var keep = fields.Skip(1).Where(n => !Names.Contains(n, StringComparer.OrdinalIgnoreCase)).ToArray();
                if (keep.Length == 0)
                    continue;
                lines.Add(fields[0] + " " + string.Join(' ', keep) + (comment < 0 ? "" : " " + text[comment..]));
            }
            else if (text != "# AF Reborn official server")
                lines.Add(text);
        }
        // Trailing blank lines are trimmed so our block follows the user's content directly.
        while (lines.Count > 0 && lines[^1].Length == 0)
            lines.RemoveAt(lines.Count - 1);
        lines.Add("# AF Reborn official server");
        lines.AddRange(Names.Select(n => host + " " + n));

        var backup = path + ".af-reborn.before";
        // The backup is written only once, so it always holds the file as it was before the first
        // rewrite.
        if (!File.Exists(backup))
            File.WriteAllBytes(backup, original);
        // Written with CRLF line endings and no BOM.
        File.WriteAllText(path, string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        // Flushing makes cached lookups of the old addresses stop applying right away.
        DnsFlushResolverCache();
        return 0;
    }
}
