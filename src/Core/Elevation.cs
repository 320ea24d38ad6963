using System.Diagnostics;
using System.Security.Principal;

namespace PrideBex.Launcher.Core;

/// <summary>
/// The "Run as administrator" setting and the elevated re-launch of the launcher.
/// </summary>
public static class Elevation
{
    public const string SettingKey = "run_as_admin";
    /// <summary>Passed on the re-launch so the admin copy resumes the original intent.</summary>
    public const string AutoPlayArg = "--autoplay";
    public const string RootArg = "--game-root";

    /// <summary>True inside an elevated token.</summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            // This checks the current token, so under UAC it is false for an administrator account
            // until the process is elevated.
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    /// <summary>Re-launch this same exe elevated; false only when the player declined the
    /// UAC prompt.</summary>
    public static bool Restart(string? gameRoot, bool autoPlay = false)
    {
        var arguments = new List<string>();
        if (autoPlay)
        {
            arguments.Add(AutoPlayArg);
        }
        if (gameRoot != null)
        {
            arguments.Add(RootArg);
            // Quoted so a root containing spaces arrives as one argument, for example --autoplay
            // --game-root "C:\Games\AFR". A trailing backslash (a drive root such as D:\) is
            // doubled, or it would escape the closing quote.
            arguments.Add('"' + gameRoot + (gameRoot.EndsWith('\\') ? "\\" : "") + '"');
        }
        try
        {
            var info = new ProcessStartInfo(Environment.ProcessPath!, string.Join(' ', arguments))
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            // The child is not waited on, so true means the process started, not that it did
            // anything.
            Process.Start(info)?.Dispose();
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { return false; }
    }
}

/// <summary>The elevation path failed after the player asked for admin mode.</summary>
public sealed class ElevationRequiredError : Exception
{
    public ElevationRequiredError(string message, Exception inner) : base(message, inner) { }
}
