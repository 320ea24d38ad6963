/*
 * Runs each launcher job through the SelfTest helper, which returns an exit code and a text
 * report. Each test asserts that the code is zero and passes the report as the failure message, so
 * a broken job prints its own output. Jobs that need network data first point the launcher at the
 * local test server through Origin or Settings. Several tests then match exact counters in the
 * report, so changing a job's report format breaks them.
 */
using System.IO.Compression;
using System.Text;
using PrideBex.Launcher.Core;
using static PrideBex.Launcher.Tests.Setup;

namespace PrideBex.Launcher.Tests;

/// <summary>One test for each job that runs on Linux, through the program's own entry points.</summary>
public class JobTests
{
    [Theory]
    [InlineData("fps")]
    [InlineData("discover")]
    [InlineData("recover")]
    [InlineData("configcache")]
    [InlineData("discord")]
    public void SelfTestModePasses(string mode)
    {
        var (code, report) = SelfTest(mode);
        Assert.True(code == 0, report);
    }

    [Fact]
    public void BanNoticeParsesAndIsFetchedOnlyOverHttps()
    {
        var (code, report) = SelfTest("ban");
        Assert.True(code == 0, report);
        // Every entry in BanStatus.Sources is checked, so a plain http source fails this test even
        // when the ban self-test itself passes.
        Assert.All(BanStatus.Sources, source => Assert.StartsWith("https://", source));
    }

    [Fact]
    public void GraphicsRepairMovesTheDisplaySettingsOnce()
    {
        var (code, report) = SelfTest("graphics");
        Assert.True(code == 0, report);
        // These are exact counters from the graphics report: again=0 is what the test name's
        // "once" rests on.
        Assert.Contains("moved=2 again=0 keep=True", report);
    }

    [Fact]
    public async Task LivePanelFallsThroughDeadAndMalformedSources()
    {
        // The live job reads its source from the live_source setting, which is set here to the
        // test server's api/live endpoint.
        var live = new Uri(Server.Origin, "api/live").ToString();
        Settings.Set("live_source", live);
        var (code, report) = SelfTest("live");
        Assert.True(code == 0, report);
        Assert.Contains("online=7 matches=2", report);

        // The first source serves truncated JSON, so a result of 7 players can only come from
        // falling through to the second, working source.
        using var malformed = new Responder(Encoding.UTF8.GetBytes("{\"players_online\":"));
        var snapshot = await LiveStatus.FetchAsync(CancellationToken.None, [malformed.Url.ToString(), live]);
        Assert.Equal(7, snapshot?.PlayersOnline);
    }

    [Fact]
    public void PlanDownloadAndVerifyAgainstTheStandIn()
    {
        Origin();
        var target = Temp("game");
        var plan = SelfTest("plan");
        Assert.True(plan.Code == 0, plan.Report);
        Assert.Contains("manifest OK release=standin-1 sequence=1 files=4", plan.Report);
        Assert.Contains("plan root=", plan.Report);

        // installed=4 matches the four files in the manifest line checked above, and "->
        // repaired=1" must appear in the same report.
        var download = SelfTest("download", target, "50");
        Assert.True(download.Code == 0, download.Report);
        Assert.Contains("installed=4 rerun_changed=0 full_check_changed=0", download.Report);
        Assert.Contains("-> repaired=1", download.Report);

        // Only the counts are checked for verify, not its exit code: all four files must match and
        // none may differ or be missing.
        var verify = SelfTest("verify", target);
        Assert.Contains("same=4 differ=0 missing=0", verify.Report);
    }

    [Fact]
    public void MissingRuntimesAreFoundInTheGameFolder()
    {
        Origin();
        var game = Temp("game");
        // Only the VC80 runtime files are placed under Binaries/Win32, so of the three catalog
        // runtimes the report must name vc90 and directx as missing.
        var crt = Directory.CreateDirectory(Path.Combine(game, "Binaries", "Win32", "Microsoft.VC80.CRT")).FullName;
        foreach (var name in new[] { "msvcr80.dll", "msvcp80.dll", "Microsoft.VC80.CRT.manifest" })
            File.WriteAllText(Path.Combine(crt, name), "x");
        var (code, report) = SelfTest("deps", game);
        Assert.True(code == 0, report);
        Assert.Contains("missing runtimes: vc90,directx (catalog 3)", report);
    }

    [Fact]
    public void LauncherVersionAndUpdateCheck()
    {
        Origin();
        // Program.Main runs this before any mode.
        Velopack.VelopackApp.Build().Run();
        var version = SelfTest("launcher-version");
        Assert.True(version.Code == 0, version.Report);
        Assert.Contains("running version", version.Report);

        var update = SelfTest("launcher-update");
        Assert.True(update.Code == 0, update.Report);
        Assert.Contains("is_installed=False", update.Report);
        // EndsWith makes "no update available" the report's last line, not just a line somewhere
        // in it.
        Assert.EndsWith("no update available" + Environment.NewLine, update.Report);
    }

    [Fact]
    public void ReportBundlesInfoAndBothLauncherLogs()
    {
        // A log past 1 MiB is rotated to launcher.log.1 by the next line.
        Directory.CreateDirectory(GameInstall.AppData);
        // This is 1,048,577 characters, one past 1 MiB, so the Log.Info call below crosses the
        // limit.
        File.WriteAllText(Path.Combine(GameInstall.AppData, "launcher.log"), new string('x', 1024 * 1024 + 1));
        Log.Info("after rotation");
        var zip = Path.Combine(Temp("report"), "report.zip");

        Report.Save(zip);

        using var archive = ZipFile.OpenRead(zip);
        // Entry names are sorted before comparing, so the order of entries inside the zip does not
        // matter.
        Assert.Equal(["info.txt", "launcher.log", "launcher.log.1"], archive.Entries.Select(e => e.Name).Order());
        using var info = new StreamReader(archive.GetEntry("info.txt")!.Open());
        Assert.Contains("onedrive_folder=False", info.ReadToEnd());
    }
}
