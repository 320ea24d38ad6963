using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using PrideBex.Launcher.Core;
using Velopack;

namespace PrideBex.Launcher;

public static class Program
{
    /// <summary>
    /// WPF needs the main thread to be single-threaded apartment.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before any argument matching, so Velopack's install and update hooks are handled
        // before the modes below.
        VelopackApp.Build().Run(); // Velopack swallows the install/update hook args itself

        // ---------------- Elevation helpers ----------------
        // Elevated copies of this program: writes that need administrator rights happen here and
        // the caller only waits. They do NOT start the game.
        if (args is [ "--write-hosts", var host ])
            return HostsFile.Write(host);

        // Each helper mode returns its result as the process exit code to the caller that is
        // waiting.
        if (args is [ "--defender-exclude", var folders ])
            return Defender.ExcludeElevated(folders);

        if (args is [ "--install-runtimes", var ids ])
            return Dependencies.InstallFromCache(ids);

        if (args is [ "--fix-permissions", var rootAndSid ])
            return FolderAccess.GrantElevated(rootAndSid);

        if (args is [ "--clear-runasadmin", var root ])
            return Compat.ClearMachineElevated(root);

        // ---------------- Self-test ----------------
        // --self-test [args]: runs the self-test from the command line
        if (args.Length >= 1 && args[0] == "--self-test")
            return SelfTest.Run(args.Skip(1).ToArray());

        // ---------------- Preview ----------------
        // --preview <out.png> card|full: renders the page to a PNG off-screen
        if (args is [ "--preview", var outPath, var view ])
        {
            var previewApp = new App();
            previewApp.InitializeComponent();
            // Set before the window is built, so the window starts in preview mode.
            MainWindow.Preview = true;
            // Placed far off-screen and kept off the taskbar, so the preview never shows on the
            // desktop.
            var w = new MainWindow { WindowStartupLocation = WindowStartupLocation.Manual,
                Left = -4000, Top = -4000, ShowInTaskbar = false };
            w.Show();
            w.ShowSample(withCard: view == "card");
            // Forces measure and arrange now, so ActualWidth and ActualHeight hold real sizes for
            // the bitmap.
            w.UpdateLayout();
            // At 96 DPI one device-independent unit equals one pixel, so the PNG matches the
            // window's layout size.
            var bmp = new RenderTargetBitmap((int)w.ActualWidth, (int)w.ActualHeight, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bmp.Render((System.Windows.Media.Visual)w.Content);
            var enc = new PngBitmapEncoder(); enc.Frames.Add(BitmapFrame.Create(bmp));
            using (var fs = File.Create(outPath)) enc.Save(fs);
            w.Close();
            return 0;
        }

        // The user's "Run as Administrator" choice: relaunch once elevated before any UI or file
        // work happens. Only a plain start does this, and a failed elevation (UAC declined) does not loop.
        if (args.Length == 0 && Settings.Get(Elevation.SettingKey) == "1"
            && !Elevation.IsElevated && Elevation.Restart(GameInstall.SavedRoot()))
            return 0;

        var app = new App();
        app.InitializeComponent();
        return app.Run(new MainWindow());
    }
}
