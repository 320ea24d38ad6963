/*
 * Drives the launcher's main window. On load it starts a 20-second live-status poll, checks the
 * server manifest, and installs or verifies the game files. It then shows any ban notice and may
 * start the game on its own. CheckAsync, Play_Click and the repair and folder handlers share the
 * busy, playing and ready flags, and SetBusy turns those flags into enabled or disabled buttons so
 * these long operations are guarded against running together. Every question to the player goes
 * through AskAsync, whose returned task is completed by the overlay card's buttons. Errors end in
 * Fail, and the closing token stops the poll, downloads and the wait on the running game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PrideBex.Launcher.Core;
using Microsoft.Win32;

namespace PrideBex.Launcher;

public partial class MainWindow
{
    /// <summary>
    /// One row of the live rooms list. ShowLive fills it with text that is already formatted, the
    /// status brush already chosen and the lock icon's visibility already decided, so the list only
    /// has to display the values.
    /// </summary>
    public sealed record LiveRoomView(string Name, string Detail, string PlayersText, string StatusText, Brush StatusBrush,
        Visibility LockVisibility);

    static readonly string LauncherVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version is { } v
        ? $"{v.Major}.{v.Minor}.{v.Build}"
        : "";

    /// <summary>UI preview mode: shows the launcher without talking to the server.</summary>
    public static bool Preview;

    /// <summary>
    /// Shared by the manifest check, the launcher self-update and the play-time manifest re-check.
    /// </summary>
    readonly UpdateClient client = new();
    /// <summary>
    /// Cancelled by Close_Click and before an elevated restart. This stops the live poll, manifest
    /// fetches, downloads and the wait on the game.
    /// </summary>
    readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Stays null until the first successful manifest fetch. SetBusy and Fail treat null as "server
    /// never reached".
    /// </summary>
    Manifest? manifest;
    /// <summary>
    /// Game folder picked by GameInstall.Plan in CheckAsync. Methods that need it return early
    /// while it is null.
    /// </summary>
    string? root;
    bool busy;
    /// <summary>
    /// True only from a successful StartGameAsync until Play_Click's finally block. While it is
    /// set, Close_Click minimizes the window instead of closing it.
    /// </summary>
    bool playing;
    /// <summary>
    /// Makes sure the self-update is attempted at most once per run, and only during a normal
    /// check.
    /// </summary>
    bool launcherChecked;
    /// <summary>
    /// Set by the hang callback when the player picks "Restart game". Play_Click reads it after its
    /// cleanup to relaunch the game.
    /// </summary>
    bool restartAfterHang;
    /// <summary>
    /// True only after every step of CheckAsync has succeeded. Play_Click runs a new check instead
    /// of playing while it is false.
    /// </summary>
    bool ready;
    /// <summary>
    /// Completion source of the card currently shown. Each AskAsync call replaces it.
    /// </summary>
    TaskCompletionSource<bool>? card;
    /// <summary>
    /// speedAt, speedBytes and bytesPerSecond hold the download-rate estimate for ShowProgress.
    /// They are reset before each updater run.
    /// </summary>
    DateTime speedAt;
    long speedBytes;
    double bytesPerSecond;
    /// <summary>
    /// Time of the last live snapshot. The default value means no snapshot has arrived yet.
    /// </summary>
    DateTimeOffset liveAt;
    /// <summary>
    /// Number of room rows that UpdateLiveMore assumes are visible without scrolling.
    /// </summary>
    const int LiveVisibleRooms = 2;

    public MainWindow()
    {
        InitializeComponent();
        Hero.Source = Image("splash.png");
        SmallLogo.Source = Image("assault-fire.png");
        Version.Text = "Launcher " + LauncherVersion;
        // The folder after the root argument is saved as the game folder only if a value follows
        // the flag and that directory exists.
        var args = Environment.GetCommandLineArgs();
        var rootArg = Array.IndexOf(args, Elevation.RootArg);
        if (rootArg >= 0 && rootArg + 1 < args.Length && Directory.Exists(args[rootArg + 1]))
        {
            GameInstall.Save(args[rootArg + 1]);
        }
        var autoPlay = args.Contains(Elevation.AutoPlayArg);
        // Preview mode returns before the Loaded handler is attached, so no network work starts.
        if (Preview) return;
        // The shortcut refresh and the live loop are fire-and-forget. The check is awaited before
        // the ban lookup. Auto-play only happens when the check left the launcher ready and no ban
        // was shown.
        Loaded += async (_, _) =>
        {
            _ = Task.Run(() => PrideBex.Launcher.Core.Shortcuts.RefreshOnce(LauncherVersion));
            _ = LiveLoopAsync();
            await CheckAsync(false);
            var banned = await ShowBanAsync();
            if (autoPlay && ready && !banned) Play_Click(this, new RoutedEventArgs());
        };
    }

    /// <summary>
    /// Polls until the window closes, pausing 20 seconds between rounds. Cancellation ends the
    /// loop. Any other error is only logged and retried on the next round. The age label is
    /// refreshed every round, even when minimized or when the fetch fails.
    /// </summary>
    async Task LiveLoopAsync()
    {
        while (!closing.IsCancellationRequested)
        {
            // Minimized? Skip the network round-trip; nobody's looking.
            if (WindowState != WindowState.Minimized)
            {
                try
                {
                    var snapshot = await LiveStatus.FetchAsync(closing.Token);
                    // A null snapshot leaves the panel as it was.
                    if (snapshot != null) ShowLive(snapshot);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception e)
                {
                    Log.Info("live status skipped: " + e.Message);
                }
            }
            UpdateLiveAge();
            try { await Task.Delay(TimeSpan.FromSeconds(20), closing.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    void ShowLive(LiveSnapshot snapshot)
    {
        // The panel becomes visible on the first snapshot and then stays visible.
        liveAt = DateTimeOffset.UtcNow;
        LivePanel.Visibility = Visibility.Visible;
        LivePlayers.Text = snapshot.PlayersOnline.ToString("N0");
        LiveMatches.Text = snapshot.MatchesRunning.ToString("N0");
        LiveRoomsTitle.Text = snapshot.Rooms.Count == 0 ? "ROOMS" : $"ROOMS  ·  {snapshot.Rooms.Count}";
        LiveEmpty.Visibility = snapshot.Rooms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        var playingBrush = (Brush)FindResource("Accent");
        var waitingBrush = (Brush)FindResource("Ok");
        // Detail joins only the non-blank parts: mode "Survival", map "" and host "Nomad7" give
        // "Survival  ·  Nomad7". A capacity of 0 shows just the player count. ToList makes
        // ItemsSource an ICollection, which UpdateLiveMore needs to count the rooms.
        LiveRooms.ItemsSource = snapshot.Rooms.Select(r => new LiveRoomView(
            r.Name,
            string.Join("  ·  ", new[] { r.Mode, r.Map, r.Host }.Where(x => !string.IsNullOrWhiteSpace(x))),
            r.Capacity > 0 ? $"{r.Players}/{r.Capacity}" : r.Players.ToString(),
            r.Playing ? "PLAYING" : "WAITING",
            r.Playing ? playingBrush : waitingBrush,
            r.Locked ? Visibility.Visible : Visibility.Collapsed)).ToList();
        UpdateLiveAge();
        UpdateLiveMore();
    }

    void LiveScroll_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e) => UpdateLiveMore();

    /// <summary>"Scroll for N more rooms" — only while rooms are actually hidden below.</summary>
    void UpdateLiveMore()
    {
        // Counts 0 when the source is not a collection.
        var total = (LiveRooms.ItemsSource as System.Collections.ICollection)?.Count ?? 0;
        // The 1-pixel tolerance still counts the list as scrolled to the bottom when layout
        // rounding leaves a fraction of a pixel.
        var atBottom = LiveScroll.VerticalOffset + LiveScroll.ViewportHeight >= LiveScroll.ExtentHeight - 1;
        // With 5 rooms and 2 visible, more is 3 and the hint reads "Scroll for 3 more rooms". With
        // 2 rooms or fewer, or at the bottom, the hint is hidden.
        var more = total - LiveVisibleRooms;
        LiveMore.Visibility = more > 0 && !atBottom ? Visibility.Visible : Visibility.Collapsed;
        LiveMore.Text = $"Scroll for {more} more room{(more == 1 ? "" : "s")}";
    }

    void UpdateLiveAge()
    {
        // Leaves the label untouched until a snapshot has arrived.
        if (liveAt == default) return;
        var elapsed = DateTimeOffset.UtcNow - liveAt;
        // Ages under 30 seconds read "just now". Older ages round up by adding one to the whole
        // minutes: 45 s gives "1 min ago" and 150 s gives "3 min ago".
        LiveUpdated.Text = elapsed.TotalSeconds < 30
            ? "updated just now"
            : $"updated {(int)elapsed.TotalMinutes + 1} min ago";
    }

    /// <summary>Fills the window with believable data and opens the anti-cheat card (UI review only).</summary>
    public void ShowSample(bool withCard)
    {
        // Marks the server online without any network call.
        SetServer(true);
        ShowLive(new LiveSnapshot(86, 41, 5, new[]
        {
            new LiveRoom(1, "Surprise! Blow! The team's glory!", "[SQD]rookie", "Search & Destroy", "Factory 13", 16, 16, true, false),
            new LiveRoom(6, "Build-defense! Big test of survival!", "Nomad7", "Survival", "Factory 1", 3, 4, true, true),
            new LiveRoom(9, "Tower Defense pro only", "[ABC]-tester", "Tower Defense", "Archaeological Base", 4, 4, true, false),
            new LiveRoom(12, "1v1 me", "Player31", "Team Deathmatch", "Snow Outpost", 1, 16, false, false),
        }, DateTimeOffset.UtcNow));
        Version.Text = "Launcher " + LauncherVersion + "  ·  Game beta-20261013-32";
        FpsText.Text = $"Max FPS: {FpsSetting.Current}";
        Show("Downloading game files", 42, "2.51 GB of 5.96 GB");
        Speed.Text = "8.4 MB/s  ·  7 min left";
        PlayButton.IsEnabled = false;
        // The card's task is not awaited, so the card stays on screen until a button is clicked.
        if (withCard)
            AskAsync("\uE83D", "Protect game files",
                "Antivirus programs sometimes delete Assault Fire files by mistake, which breaks the game.\n\n" +
                "Let AF Reborn add its game folder and the launcher to Windows Defender's exclusions? Windows will ask for " +
                "permission once. Your antivirus stays on.",
                "Protect files", "Skip");
    }

    /// <summary>WPF keeps UriSource images locked, so the logos are loaded into memory instead.</summary>
    static BitmapImage Image(string resource)
    {
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit. Freeze then makes the bitmap immutable, so
        // it can be used from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = new MemoryStream(UpdateClient.Resource(resource));
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// full is true for Repair and is passed on to Updater.RunAsync. The order matters: fetch the
    /// manifest, try the self-update once, plan and save the folder, handle antivirus and folder
    /// access before anything writes there, update files, then install runtimes.
    /// </summary>
    async Task CheckAsync(bool full)
    {
        // A click while another operation runs, or while the game runs, does nothing.
        if (busy || playing) return;
        // Cleared first, so any failure below leaves Play on the "TRY AGAIN" path.
        ready = false;
        SetBusy(true);
        try
        {
            Show(full ? "Repairing game files…" : "Connecting to the AF Reborn server…", 0, "");
            manifest = await client.GetManifestAsync(closing.Token);
            SetServer(true);
            if (!full && !launcherChecked)
            {
                launcherChecked = true;
                try
                {
                    // Progress is marshalled onto the UI thread with Dispatcher.Invoke. A failed
                    // self-update is only logged, and the check continues.
                    await LauncherUpdate.TryUpdateAndRestartAsync(client, p => Dispatcher.Invoke(() =>
                        Show("Updating the launcher…", p, "The launcher restarts by itself when it's done.")), null);
                }
                catch (Exception e)
                {
                    Log.Info("launcher self-update skipped: " + e.Message);
                }
            }
            Version.Text = "Launcher " + LauncherVersion + "  ·  Game " + manifest.ReleaseId;
            GameInstall.AddServerHost(manifest.ServerHost);
            // The plan receives the total byte size of all manifest files when it chooses the
            // folder.
            var plan = GameInstall.Plan(manifest.Files.Sum(f => f.Size));
            root = plan.Root;
            Directory.CreateDirectory(root);
            GameInstall.Save(root);
            Log.Info($"game folder {root} ({plan.Reason}) seed={plan.SeedFrom}");
            // Antivirus must be told about the folder BEFORE anything that writes into it.
            await ProtectFromAntivirusAsync();
            await EnsureFolderAccessAsync();
            Show(plan.Existing ? "Checking game files…" : "Installing Assault Fire…", 0, "Game folder: " + root);
            // Progress<T> posts its callbacks asynchronously, so a report queued near the end
            // could arrive after RunAsync returns. Clearing live drops those late reports, so they
            // cannot overwrite the "Ready to play" line.
            var live = true;
            var status = new Progress<UpdateStatus>(s => { if (live) ShowProgress(s); });
            speedAt = DateTime.UtcNow;
            speedBytes = 0;
            bytesPerSecond = 0;
            var changed = await new Updater(client, root).RunAsync(manifest, full, plan.SeedFrom, status, closing.Token);
            live = false;
            Log.Info($"release {manifest.ReleaseId}: {changed} files updated (full={full})");
            // Can throw a LauncherError when the player declines or an install fails. ready then
            // stays false.
            await EnsureRuntimesAsync();
            Show("Ready to play", 100, changed > 0 ? $"Updated {changed} files." : "Your game is up to date.");
            ready = true;
            PlayButton.Content = "PLAY";
            PlayButton.IsEnabled = true;
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Fail(e);
        }
        finally
        {
            // Re-enables the buttons. With no manifest, SetBusy still leaves Play enabled as a
            // retry button.
            SetBusy(false);
        }
    }

    /// <summary>Shows why the game locked this account.</summary>
    async Task<bool> ShowBanAsync()
    {
        BanInfo? ban;
        try { ban = await BanStatus.FetchAsync(closing.Token); }
        catch (Exception e)
        {
            Log.Info("ban status skipped: " + e.Message);
            return false;
        }
        if (ban == null) return false;
        Log.Info("last account on this PC is banned: " + ban.Reason);
        // Converted to local time and formatted as the full month name, the day and the year.
        var since = ban.Since.ToLocalTime().ToString("MMMM d, yyyy");
        Status.Text = "You are banned from AF Reborn";
        Status.Foreground = (Brush)FindResource("Warn");
        Detail.Text = ban.Reason + "  ·  since " + since + "  ·  Shared PC? Other accounts can still play.";
        if (await AskAsync("\uE733", "You are banned from AF Reborn",
                $"Reason: {ban.Reason}\nBanned on: {since}\n\n" +
                "Your account can no longer log in to the game. Cheating (injected DLLs, wallhack, aimbot, speed hack) is " +
                "detected automatically by the AF Reborn anti-cheat.\n\n" +
                "If you think this is a mistake, appeal to an admin on our Discord.",
                string.IsNullOrEmpty(ban.Appeal) ? "OK" : "Appeal on Discord",
                string.IsNullOrEmpty(ban.Appeal) ? null : "Close")
            && ban.Appeal.StartsWith("https://", StringComparison.Ordinal))
        {
            // UseShellExecute hands the address to the system's default handler.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ban.Appeal) { UseShellExecute = true }); }
            catch (Exception e) { Log.Info("appeal link failed: " + e.Message); }
        }
        return true;
    }

    /// <summary>Asks once for an antivirus exception for the game folder and the launcher.</summary>
    async Task ProtectFromAntivirusAsync()
    {
        // Already handled folders are skipped without asking.
        if (root == null || Defender.AlreadyDone(root)) return;
        // Skipping is not an error; the check carries on.
        if (!await AskAsync("\uE83D", "Protect game files",
                "Antivirus programs sometimes delete Assault Fire files by mistake, which breaks the game.\n\n" +
                "Let AF Reborn add its game folder and the launcher to Windows Defender's exclusions? Windows will ask for " +
                "permission once. Your antivirus stays on.",
                "Protect files", "Skip"))
        {
            Log.Info("defender exclusion skipped by player");
            return;
        }
        Show("Protecting game files…", 0, "Approve the Windows permission prompt.");
        bool done;
        // Runs on the thread pool because the permission prompt blocks. A LauncherError is only
        // logged. Other exceptions reach CheckAsync and Fail.
        try { done = await Task.Run(() => Defender.Exclude(root)); }
        catch (LauncherError e) { Log.Info(e.Message); return; }
        Log.Info("defender exclusion " + (done ? "added for " + string.Join('|', Defender.Folders(root)) : "not possible (Defender inactive)"));
        // False means the exclusion could not be added automatically, so the player gets the
        // folder path to add by hand.
        if (!done)
            await AskAsync("\uE946", "Add an exception in your antivirus",
                "Windows Defender isn't your active antivirus, so the launcher can't add the exception for you.\n\n" +
                "Please add this folder to your antivirus exceptions:\n" + root, "OK", null);
    }

    /// <summary>A game patch can require new runtimes; install any missing ones before allowing play.</summary>
    async Task EnsureRuntimesAsync()
    {
        // root is already set, because CheckAsync assigns it before calling this.
        var missing = Dependencies.Missing(root!);
        if (missing.Count == 0) return;
        var names = string.Join("\n", missing.Select(r => "•  " + r.Name));
        // Integer division in whole mebibytes: 31,457,280 bytes gives 30, and totals under 1 MB
        // show as 0.
        var downloadMb = missing.Sum(r => r.Size) / 1048576;
        // Declining throws, so the check fails and Play reads "TRY AGAIN" until the components are
        // installed.
        if (!await AskAsync("\uE896", "Install required components",
                $"Assault Fire needs these Microsoft components:\n\n{names}\n\n" +
                $"Download them from Microsoft ({downloadMb} MB) and install now? Windows will ask for permission once.",
                "Install", "Not now"))
            throw new LauncherError("The game needs " + string.Join(", ", missing.Select(r => r.Name)) + ". Click Play to install them.");
        var live = true;
        await Dependencies.DownloadAsync(missing,
            new Progress<UpdateStatus>(s => { if (live) Show(s.Message, s.Percent, ""); }), closing.Token);
        live = false;
        Show("Installing Microsoft components…", 100, "This can take a few minutes.");
        await Task.Run(() => Dependencies.InstallElevated(missing));
        // The install result is not trusted. The components are checked again, and anything still
        // missing fails the check.
        var still = Dependencies.Missing(root!);
        Log.Info("runtimes installed; still missing: " + string.Join(',', still.Select(r => r.Id)));
        if (still.Count > 0)
            throw new LauncherError("These components could not be installed: " + string.Join(", ", still.Select(r => r.Name)) + ". Click Play to try again.");
    }

    async void Play_Click(object sender, RoutedEventArgs e)
    {
        // When not ready, a click runs the check instead of playing. The player clicks again once
        // it is ready.
        if (!ready || manifest == null || root == null)
        {
            await CheckAsync(false);
            return;
        }
        if (busy || playing) return;
        SetBusy(true);
        GameSession? session = null;
        DiscordPresence? presence = null;
        try
        {
            // A release can land while a player sits on the ready screen. Fetch the current
            // manifest first so we start the game whose files are actually installed.
            Show("Checking for updates…", 100, "");
            var latest = await client.GetManifestAsync(closing.Token);
            // busy is dropped because CheckAsync returns at once while busy. If the re-check did
            // not reach the latest sequence, play stops here. The finally block still runs.
            if (latest.Sequence != manifest.Sequence)
            {
                SetBusy(false);
                await CheckAsync(false);
                if (manifest?.Sequence != latest.Sequence) return;
                SetBusy(true);
            }
            await EnsureFolderAccessAsync();
            // Make sure no forced "Run as administrator" flag stops the game from starting.
            await EnsureNoForcedAdminAsync();
            // Rewrite any stale launcher copies of the game config before the game starts.
            try
            {
                foreach (var name in ConfigCache.Refresh(root))
                    Log.Info("outdated game config copy refreshed: " + name);
            }
            catch (Exception x) { Log.Info("config copy refresh skipped: " + x.Message); }
            // Each step of the session can throw and so abort the launch: configure, the hosts
            // entry for the server host, check, then start the helper, prepare the catalog and
            // start the game.
            session = new GameSession(root, manifest);
            Show("Starting the game…", 100, "Connecting to the multiplayer server.");
            session.ConfigureHelper();
            HostsFile.EnsureConfigured(manifest.ServerHost);
            session.CheckHelper();
            await session.StartHelperAsync(closing.Token);
            await session.PrepareCatalogAsync(closing.Token);
            await session.StartGameAsync(closing.Token);
            // Started only after the game is running. It is disposed in the finally block.
            presence = DiscordPresence.Start(DateTimeOffset.UtcNow,
                "discord-ipc-");
            // Set only once the game has started. From here on Close_Click minimizes the window
            // instead of closing it.
            playing = true;
            PlayButton.Content = "PLAYING";
            Show("Game is running", 100, "Keep the launcher open while you play — it cleans up when you exit.");
            WindowState = WindowState.Minimized;
            // A local copy of the non-null session for the hang callback.
            var live = session;
            // The callback receives the process id of a game window that stopped responding.
            await session.WaitForExitAsync(closing.Token, async pid =>
            {
                // The game window stopped responding: save a dump and let the player decide.
                Log.Info($"game window not responding for {HangWatch.Threshold.TotalSeconds:0}s (pid {pid}); saving a dump");
                // The dump is written on the thread pool, so the window keeps painting.
                await Task.Run(() => HangWatch.WriteDump(pid));
                if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
                Activate();
                var restart = await AskAsync("\uE7BA", "The game stopped responding",
                    "Assault Fire has been frozen for 30 seconds. This sometimes happens while logging in.\n\n" +
                    "Restart the game? Your account and items are safe. A small diagnostic file was saved — " +
                    "if this keeps happening, click Report problem and send the report to an admin.",
                    "Restart game", "Keep waiting");
                Log.Info(restart ? "player chose to restart the frozen game" : "player chose to keep waiting");
                if (!restart)
                {
                    WindowState = WindowState.Minimized;
                    return;
                }
                // The flag is set before StopGame. The wait then ends, cleanup runs, and the
                // relaunch happens after the finally block.
                restartAfterHang = true;
                live.StopGame();
            });
            Show("Ready to play", 100, "Game closed. See you on the battlefield!");
        }
        catch (OperationCanceledException) { }
        catch (ElevationRequiredError ex)
        {
            Log.Info(ex.Message + " Asking to restart as administrator.");
            // The session is disposed and cleared here, so the finally block does not dispose it
            // again.
            session?.Dispose(); session = null; playing = false;
            SetBusy(false);
            if (!await AskAsync("\uE7EF", "Administrator rights needed",
                    "Assault Fire's login program needs administrator rights on this PC (Windows UAC is on).\n\n" +
                    "Restart AF Reborn as administrator? Windows will ask for permission each time you open the launcher, " +
                    "the same as the old launcher.",
                    "Restart as admin", "Not now"))
            {
                Fail(new LauncherError("The game needs administrator rights on this PC. Click Play and choose \"Restart as admin\"."));
                return;
            }
            // The setting is stored as "1" before the restart and put back to "0" when the restart
            // does not happen.
            PrideBex.Launcher.Core.Settings.Set(Elevation.SettingKey, "1");
            // autoPlay asks the elevated instance to start the game once its own check is ready.
            // On success this instance cancels its work and shuts down, and the finally block
            // still runs on the way out.
            if (PrideBex.Launcher.Core.Elevation.Restart(root!, autoPlay: true))
            {
                closing.Cancel();
                System.Windows.Application.Current.Shutdown();
                return;
            }
            PrideBex.Launcher.Core.Settings.Set(Elevation.SettingKey, "0");
            Fail(new LauncherError("Windows permission was not given. Click Play to try again."));
            return;
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            // Cleanup always runs, whether play ended, failed or was cancelled. The window is
            // restored so the status is visible.
            presence?.Dispose();
            presence = null;
            session?.Dispose();
            playing = false;
            PlayButton.Content = "PLAY";
            SetBusy(false);
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        }
        // Relaunches only after a player-chosen restart and only while the window is open. The
        // 2-second pause comes first, then Play_Click runs again and re-checks the manifest.
        if (restartAfterHang && !closing.IsCancellationRequested)
        {
            restartAfterHang = false;
            Show("Restarting the game…", 100, "Starting a fresh game after the freeze.");
            try { await Task.Delay(2000, closing.Token); } catch (OperationCanceledException) { }
            Play_Click(this, new RoutedEventArgs());
        }
    }

    async void Repair_Click(object sender, RoutedEventArgs e) => await CheckAsync(true);

    /// <summary>Resets the game's display settings and reinstalls the DirectX and Visual C++ runtimes.</summary>
    async void FixGraphics_Click(object sender, RoutedEventArgs e)
    {
        if (busy || root == null) return;
        if (playing)
        {
            await AskAsync("", "Close the game first", "Exit Assault Fire, then click Fix graphics & sound again.", "OK", null);
            return;
        }
        if (!await AskAsync("", "Fix graphics & sound",
                "Use this if the game shows a DirectX error, a black screen, or has no sound.\n\n" +
                "•  The game's display settings go back to safe defaults (windowed 1280×720). Your old settings are kept as a backup.\n" +
                "•  Microsoft DirectX (graphics and sound) and Visual C++ are reinstalled. Windows will ask for permission once.",
                "Fix now", "Cancel"))
            return;
        SetBusy(true);
        try
        {
            // Returns the settings that were reset, for the log.
            var reset = GraphicsRepair.ResetDisplaySettings(root);
            Log.Info("graphics repair: settings reset " + string.Join(", ", reset));
            var all = Dependencies.Catalog().ToList();
            var live = true;
            await Dependencies.DownloadAsync(all, new Progress<UpdateStatus>(s =>
            { if (live) Show(s.Message, s.Percent, ""); }), closing.Token);
            live = false;
            Show("Installing Microsoft components…", 100, "This can take a few minutes.");
            await Task.Run(() => Dependencies.InstallElevated(all));
            var adapters = GraphicsRepair.Adapters();
            Log.Info("graphics repair: runtimes reinstalled; adapters " + string.Join(", ", adapters));
            // When DriverHint returns null, the generic driver advice is shown.
            var driverNote = GraphicsRepair.DriverHint(adapters);
            Show("Graphics & sound repaired", 100, "");
            await AskAsync("", "Repair finished",
                driverNote ?? "Done. Click Play.\n\nIf the DirectX error comes back, update your graphics card driver (NVIDIA, AMD or Intel) " +
                "and restart your PC.",
                "OK", null);
        }
        catch (Exception ex)
        {
            Fail(ex);
        }
        finally
        {
            SetBusy(false);
        }
    }

    /// <summary>
    /// Cycles to the next value. The running game keeps its current limit.
    /// </summary>
    void Fps_Click(object sender, RoutedEventArgs e)
    {
        var value = FpsSetting.Next();
        FpsText.Text = $"Max FPS: {value}";
        Log.Info($"max FPS set to {value}");
        if (playing) Show("Max FPS changes apply the next time you start the game.", 100, "");
    }

    /// <summary>
    /// Lets the player pick another game folder; `GameInstall.Choose` says why a folder can't be used,
    /// otherwise the files are checked in the new place.
    /// </summary>
    async void ChangeFolder_Click(object sender, RoutedEventArgs e)
    {
        // A dialog that was cancelled or closed changes nothing.
        if (busy || playing) return; // Never relocate files while the game holds them open.
        var pick = new OpenFolderDialog { Title = "Choose where to install AF Reborn (an empty folder is best)" };
        if (pick.ShowDialog(this) != true) return;
        try
        {
            // A non-null result is the reason the folder was refused. On null, the log reads the
            // new folder back through SavedRoot, and a normal check then plans and verifies it.
            var why = GameInstall.Choose(pick.FolderName, root);
            if (why != null)
            {
                await AskAsync("", "Choose another folder", why, "OK", null);
                return;
            }
            Log.Info("game folder changed by player: " + root + " -> " + GameInstall.SavedRoot());
            await CheckAsync(false);
        }
        catch (Exception x)
        {
            Fail(x);
        }
    }

    void Folder_Click(object sender, RoutedEventArgs e)
    {
        // The returned Process object is disposed right away; Explorer keeps running on its own.
        if (root != null && Directory.Exists(root))
            System.Diagnostics.Process.Start("explorer.exe", root)?.Dispose();
    }

    async void Report_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Always written to the same file name on the desktop.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AF-Reborn-Report.zip");
            Report.Save(path, root, manifest);
            await AskAsync("\uE73E", "Report saved", "Saved to your Desktop as AF-Reborn-Report.zip.\n\nSend this file to an admin on Discord.", "OK", null);
        }
        catch (Exception x)
        {
            Fail(x);
        }
    }

    void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, so other buttons are ignored.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left) DragMove();
    }

    void Minimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    void Close_Click(object sender, RoutedEventArgs e)
    {
        // While the game runs, closing the window minimizes it and keeps the launcher alive
        if (playing)
        {
            WindowState = WindowState.Minimized;
            return;
        }
        closing.Cancel();
        Close();
    }

    /// <summary>
    /// A "Run as administrator" compatibility flag on the game files stops the game from starting.
    /// Remove it from the per-user settings silently, then ask about the machine-wide ones.
    /// </summary>
    async Task EnsureNoForcedAdminAsync()
    {
        if (root == null) return;
        PrideBex.Launcher.Core.Compat.ClearUserFlags(root);
        var machine = PrideBex.Launcher.Core.Compat.MachineFlags(root);
        if (machine.Count == 0) return;
        Log.Info("machine-wide 'Run as administrator' on: " + string.Join(", ", machine));
        if (!await AskAsync("\uE7EF", "Turn off \"Run as administrator\"",
                "Windows is set to always run " + string.Join(", ", machine.Select(Path.GetFileName).Distinct()) +
                " as administrator for all users, which stops AF Reborn from starting the game.\n\n" +
                "Turn that setting off for this game folder? Windows will ask for permission once.",
                "Turn off", "Not now"))
            throw new LauncherError("The game can't start while \"Run as administrator\" is set on Client.exe. Click Play and choose \"Turn off\".");
        Show("Updating Windows compatibility settings…", 0, "Approve the Windows permission prompt.");
        try
        {
            // The launcher relaunches itself elevated just to clear the flags. The root is quoted
            // because it can contain spaces; a trailing backslash is doubled so it can't escape
            // the closing quote.
            var psi = new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,
                "--clear-runasadmin \"" + root + (root.EndsWith('\\') ? "\\" : "") + "\"")
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
            };
            // The prompt and the wait run off the UI thread, so the window keeps painting. The wait
            // is capped at 60 seconds. The flags are re-read either way, so a helper that is still
            // running shows up as "still set".
            await Task.Run(() =>
            {
                using var process = System.Diagnostics.Process.Start(psi)!;
                process.WaitForExit(60_000);
            });
        }
        catch (System.ComponentModel.Win32Exception cancelled) when (cancelled.NativeErrorCode == 1223)
        {
            throw new LauncherError("Windows permission was not given, so \"Run as administrator\" is still set. Click Play to try again.");
        }
        // The flags are re-read. If any remain, the error names the first one and explains how to
        // clear it by hand.
        machine = PrideBex.Launcher.Core.Compat.MachineFlags(root);
        if (machine.Count > 0)
            throw new LauncherError("Windows still runs " + Path.GetFileName(machine[0]) +
                " as administrator. Right-click it → Properties → Compatibility → \"Change settings for all users\", " +
                "untick \"Run this program as an administrator\", then click Play.");
        Log.Info("machine-wide 'Run as administrator' removed for " + root);
    }

    /// <summary>
    /// Some Windows accounts are blocked from opening game files (folders under Program Files, copied
    /// from another PC or set up by the old launcher). Offer a one-time permission fix so the launcher
    /// and game can open / overwrite what is already there.
    /// </summary>
    async Task EnsureFolderAccessAsync()
    {
        if (root == null) return;
        // Returns the paths this account cannot open. An empty list means nothing needs to be
        // done.
        var blocked = FolderAccess.Blocked(root);
        if (blocked.Count == 0) return;
        Log.Info("game files not accessible to this user: " + string.Join(", ", blocked));
        if (!await AskAsync("\uE72E", "Fix game folder access",
                "Windows won't let AF Reborn open or update some game files (" + string.Join(", ", blocked.Select(Path.GetFileName)) + ").\n\n" +
                "This happens with game folders under Program Files, copied from another PC or set up by the old launcher. " +
                "Give your Windows account access to this game folder?\n" + root + "\n\nWindows will ask for permission once.",
                "Fix access", "Not now"))
            throw new LauncherError("Game files in " + root + " can't be opened. Click Play and choose \"Fix access\".");
        Show("Fixing game folder access…", 0, "Approve the Windows permission prompt.");
        // Off the UI thread too: icacls can take minutes on a large folder.
        await Task.Run(() => FolderAccess.Grant(root));
        // Checked again after the grant, because the fix can fail or be declined at the prompt.
        blocked = FolderAccess.Blocked(root);
        if (blocked.Count > 0)
            throw new LauncherError("Windows still blocks " + string.Join(", ", blocked) + ". " +
                "Right-click the game folder → Properties → Security, give your account Full control, then click Play.");
        Log.Info("game folder access fixed for " + root);
    }

    // --- Styled dialogs -------------------------------------------------------

    Task<bool> AskAsync(string icon, string title, string text, string yes, string? no)
    {
        CardIcon.Text = icon;
        CardTitle.Text = title;
        CardText.Text = text;
        CardYes.Content = yes;
        CardNo.Visibility = no == null ? Visibility.Collapsed : Visibility.Visible;
        CardNo.Content = no ?? "";
        Overlay.Visibility = Visibility.Visible;
        card = new TaskCompletionSource<bool>();
        return card.Task;
    }

    void CardYes_Click(object sender, RoutedEventArgs e)
    {
        Overlay.Visibility = Visibility.Collapsed;
        // TrySetResult makes a repeated click on an already answered card harmless.
        card?.TrySetResult(true);
    }

    void CardNo_Click(object sender, RoutedEventArgs e)
    {
        Overlay.Visibility = Visibility.Collapsed;
        card?.TrySetResult(false);
    }

    /// <summary>
    /// The percent text shows only strictly between 0 and 100: 42 shows as "42%", while 0 and 100
    /// stay blank. The status colour is reset after warnings, and Speed is cleared, for
    /// ShowProgress to refill.
    /// </summary>
    void Show(string status, double percent, string detail)
    {
        Status.Text = status;
        Status.Foreground = (Brush)FindResource("Text");
        Bar.Value = percent;
        Percent.Text = percent is > 0 and < 100 ? $"{percent:0}%" : "";
        Detail.Text = detail;
        Speed.Text = "";
    }

    void ShowProgress(UpdateStatus s)
    {
        // A phase with no byte total shows its own percent and the folder instead of sizes and
        // speed.
        if (s.Total <= 0)
        {
            Show(s.Message, s.Percent, "Game folder: " + root);
            return;
        }
        var now = DateTime.UtcNow;
        var seconds = (now - speedAt).TotalSeconds;
        // A new rate sample is taken only after at least 0.5 s. It is blended 70/30 with the old
        // rate, so 10 MB/s followed by a 20 MB/s sample becomes 13 MB/s.
        if (seconds >= 0.5)
        {
            var instant = (s.Done - speedBytes) / seconds;
            bytesPerSecond = bytesPerSecond == 0 ? instant : bytesPerSecond * 0.7 + instant * 0.3;
            speedAt = now;
            speedBytes = s.Done;
        }
        Show(s.Message, s.Percent, Size(s.Done) + " of " + Size(s.Total));
        if (bytesPerSecond > 1)
        {
            // 600 MB left at 10 MB/s is 60 s, shown as "1 min left". 300 MB left is 30 s, shown as
            // "30 s left".
            var left = TimeSpan.FromSeconds((s.Total - s.Done) / bytesPerSecond);
            Speed.Text = Size((long)bytesPerSecond) + "/s  ·  " + (left.TotalMinutes >= 1 ? $"{(int)left.TotalMinutes} min" : $"{left.Seconds} s") + " left";
        }
    }

    /// <summary>
    /// Below 1 GiB the size shows in MB with one decimal (52,428,800 bytes is "50.0 MB"), otherwise
    /// in GB with two decimals (2,147,483,648 bytes is "2.00 GB").
    /// </summary>
    static string Size(long b) => b < 1073741824 ? $"{b / 1048576.0:0.0} MB" : $"{b / 1073741824.0:0.00} GB";

    void SetServer(bool online)
    {
        ServerDot.Fill = (Brush)FindResource(online ? "Ok" : "Warn");
        ServerText.Text = online ? "Server online" : "Can't reach the server";
    }

    /// <summary>
    /// The server is shown offline only while no manifest was ever fetched. A LauncherError's own
    /// message becomes the status line. Other errors get a generic line, with the raw message in
    /// Detail.
    /// </summary>
    void Fail(Exception e)
    {
        Log.Error(e);
        if (manifest == null) SetServer(false);
        Status.Text = e is LauncherError ? e.Message : "Something went wrong. Click Try again — if it keeps happening, save a support report.";
        Status.Foreground = (Brush)FindResource("Warn");
        Status.TextTrimming = System.Windows.TextTrimming.None;
        // Wrapping lets long error text show in full. SetBusy(true) switches back to single-line
        // trimming.
        Status.TextWrapping = TextWrapping.Wrap;
        Detail.Text = e is LauncherError ? "" : e.Message;
        Percent.Text = Speed.Text = "";
        PlayButton.Content = ready ? "PLAY" : "TRY AGAIN";
        // Play always stays clickable as the retry path. Its label depends on whether the files
        // were ready.
        PlayButton.IsEnabled = true;
    }

    void SetBusy(bool value)
    {
        busy = value;
        // Play needs the launcher to be idle, the game not running and a manifest known. The line
        // below overrides this while idle with no manifest, so the button can retry the
        // connection.
        PlayButton.IsEnabled = !value && !playing && manifest != null;
        RepairButton.IsEnabled = !value && !playing;
        FixGraphicsButton.IsEnabled = !value && !playing;
        ChangeFolderButton.IsEnabled = !value && !playing;
        if (!value && manifest == null) PlayButton.IsEnabled = true;
        if (value)
        {
            Status.TextWrapping = TextWrapping.NoWrap;
            Status.TextTrimming = TextTrimming.CharacterEllipsis;
        }
    }

}
