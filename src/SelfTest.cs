/*
 * Runs one headless check of the launcher, picked by the first argument, writes what it sees to
 * self-test.txt in the app data folder, and returns 0 for a pass and 1 for a fail. The scenario
 * branches before the manifest fetch build their own temporary folders, assert the outcome and
 * return on their own. Any other argument, including none, first downloads the update manifest,
 * and the later branches use it or only log diagnostics before falling through to return 0. Any
 * exception anywhere is written to the report as FAILED and turns the run into exit code 1.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using PrideBex.Launcher.Core;

namespace PrideBex.Launcher;

/// <summary>Headless checks of the launcher's parts, picked by the first argument; results go to self-test.txt.</summary>
public static class SelfTest
{
    /// <summary>
    /// Only args[0] picks the branch, so at most one scenario matches; args[1] and args[2] carry a
    /// path, pid, size or variant for the branches that need them.
    /// </summary>
    public static int Run(string[] args)
    {
        // The folder is created first because StreamWriter would throw if the app data directory
        // did not exist yet.
        var report = Path.Combine(GameInstall.AppData, "self-test.txt");
        Directory.CreateDirectory(GameInstall.AppData);
        // Passing false truncates the report, so each run starts a fresh file; the using
        // declaration keeps it open until Run returns, which is why the launcher-update branch
        // closes it by hand.
        using var log = new StreamWriter(report, false);
        try
        {
            // Shortcuts: only ours get the new icon, another program's stays,
            // and a second pass changes nothing.
            if (args.Length > 0 && args[0] == "shortcuts")
            {
                // The "N" format gives 32 hex digits; the 13-character prefix plus [..21] keeps 8
                // of them, enough to keep parallel runs apart while keeping the path short.
                var root = Path.Combine(Path.GetTempPath(), $"af-shortcuts-{Guid.NewGuid():N}"[..21]);
                var current = Path.Combine(root, "PrideBex", "current");
                Directory.CreateDirectory(current);
                var target = Path.Combine(current, "PrideBex.exe");
                // The running executable is copied so the shortcut's target is a real file under a
                // nested current folder, the layout the refresh is checked against.
                File.Copy(Environment.ProcessPath!, target);
                // WScript.Shell is created through its ProgID and driven with dynamic late
                // binding; the COM object is released after the checks below.
                var shellType = Type.GetTypeFromProgID("WScript.Shell")!;
                dynamic shell = Activator.CreateInstance(shellType)!;

                // Writes a .lnk into root; the ",0" suffix on the icon location selects icon index
                // 0 inside the named file.
                void Make(string name, string target, string icon)
                {
                    dynamic sc = shell.CreateShortcut(Path.Combine(root, name));
                    sc.TargetPath = target;
                    sc.IconLocation = icon;
                    sc.Save();
                }

                // One shortcut points at the copied executable and stands for ours; the Notepad
                // one stands for another program that must be left alone.
                Make("AF Reborn.lnk", target, target + ",0");
                Make("Notepad.lnk", @"C:\Windows\notepad.exe", @"C:\Windows\notepad.exe,0");

                var iconFile = Shortcuts.WriteIcon("9.9.9", Path.Combine(root, "icons"));
                // The first pass passes the report writer as its log callback and is expected to
                // change exactly 1 shortcut; the second pass, with no logger, must change 0, which
                // proves the refresh is idempotent.
                var first = Shortcuts.Refresh([root], target, iconFile, log.WriteLine);
                var second = Shortcuts.Refresh([root], target, iconFile, null);

                // Reopening a shortcut by path through CreateShortcut loads the saved .lnk, so
                // IconLocation reflects what Refresh actually wrote to disk.
                string Icon(string name)
                {
                    dynamic sc = shell.CreateShortcut(Path.Combine(root, name));
                    return (string)sc.IconLocation;
                }
                var ours = Icon("AF Reborn.lnk");
                var other = Icon("Notepad.lnk");
                log.WriteLine($"first={first} second={second} ours={ours} other={other}");

                // Passes only when our shortcut now uses the written icon at index 0, the icon
                // file is over 1000 bytes, Notepad keeps its own icon, and IsOurs accepts a
                // same-named executable under the per-user local app data path but rejects one in
                // an unrelated games folder.
                var ok = first == 1 && second == 0
                    && ours.Equals(iconFile + ",0", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(iconFile).Length > 1000
                    && other.EndsWith(@"notepad.exe,0", StringComparison.OrdinalIgnoreCase)
                    && Shortcuts.IsOurs(@"C:\Users\x\AppData\Local\PrideBex\PrideBex.exe", target, "PrideBex.exe")
                    && !Shortcuts.IsOurs(@"C:\Games\Other\PrideBex.exe", target, "PrideBex.exe");
                Marshal.FinalReleaseComObject(shell);
                // A leftover lock on the temp folder is ignored so cleanup cannot turn a passing
                // check into the FAILED path.
                try { Directory.Delete(root, true); } catch (IOException) { }
                return ok ? 0 : 1;
            }

            // Frame rate: cycles from the 100 default and repairs an invalid value.
            if (args.Length > 0 && args[0] == "fps")
            {
                // The user's stored value is kept aside and written back below; a null result,
                // meaning no value was stored, is restored as "100".
                var saved = Settings.Get("max_fps");
                Settings.Set("max_fps", "100");
                // Current plus four calls to Next must read 100,144,165,240,100, so the cycle has
                // four steps and wraps from 240 back to 100.
                var seen = new List<int> { FpsSetting.Current };
                for (var i = 0; i < 4; i++) seen.Add(FpsSetting.Next());
                // 999 is outside the cycle, so Current must report the 100 default instead of the
                // stored value.
                Settings.Set("max_fps", "999");
                var repaired = FpsSetting.Current;
                Settings.Set("max_fps", saved ?? "100");
                log.WriteLine($"sequence={string.Join(",", seen)} invalid->{repaired}");
                return string.Join(",", seen) == "100,144,165,240,100" && repaired == 100 ? 0 : 1;
            }

            // Discovery: another server's client is only offered as a seed,
            // a folder carrying our server's config is adopted.
            if (args.Length > 0 && args[0] == "discover")
            {
                // Same naming scheme as above: a 12-character prefix cut at 20 keeps 8 hex digits.
                var basePath = Path.Combine(Path.GetTempPath(), $"af-discover-{Guid.NewGuid():N}"[..20]);
                // Writes only TCLS/config/dirserver.xml, a comment line followed by the host, so
                // these folders carry a server address but no game files.
                string? Plant(string name, string host)
                {
                    var root = Path.Combine(basePath, name);
                    Directory.CreateDirectory(Path.Combine(root, "TCLS", "config"));
                    File.WriteAllText(Path.Combine(root, "TCLS", "config", "dirserver.xml"),
                        "<!-- dir server ip -->\n" + host + "\n");
                    return root;
                }
                // This overload is given our server's address explicitly, so the check does not
                // depend on whatever hosts the launcher already has configured.
                static bool Ours(string r) => GameInstall.Ours(r, "203.0.113.10");

                var china = Plant("AF China", "183.60.0.1");
                var reborn = Plant("AF Reborn", "203.0.113.10")!;
                var empty = Path.Combine(basePath, "empty");
                Directory.CreateDirectory(empty);

                // With only the foreign client on offer, Pick must adopt nothing (Root null) and
                // propose it only as SeedFrom; with both, it must adopt the folder whose config
                // names our host.
                var onlyChina = GameInstall.Pick([china!], Ours);
                var both = GameInstall.Pick([china!, reborn], Ours);
                // The one-argument Ours must recognise the same folder from the hosts the launcher
                // knows by itself.
                var configOnly = GameInstall.Ours(reborn);
                log.WriteLine($"ours(china)={Ours(china!)} ours(reborn)={Ours(reborn)} ours(empty)={Ours(empty)} ours(config host)={configOnly}");
                log.WriteLine($"onlyChina adopt={onlyChina.Root ?? "-"} seed={onlyChina.SeedFrom}");
                log.WriteLine($"both adopt={both.Root} seed={both.SeedFrom ?? "-"}");

                // The picker turns down another server's client and puts a new
                // install into a subfolder of a non-empty folder.
                File.WriteAllText(Path.Combine(empty, "notes.txt"), "x");
                // The user's real saved folder is recorded here and written back with Save once
                // the checks are done.
                var prior = GameInstall.SavedRoot();
                // These files give the foreign folder a full game layout, so Valid holds and
                // Choose can only reject it for belonging to another server; a non-null result is
                // that rejection.
                Directory.CreateDirectory(Path.Combine(china!, "Binaries", "Win32"));
                Directory.CreateDirectory(Path.Combine(china!, "TGame", "CookedPC"));
                File.WriteAllBytes(Path.Combine(china!, "TGame", "CookedPC", "UTGame.u"), [1]);
                File.WriteAllBytes(Path.Combine(china!, "TCLS", "Client.exe"), [0x4D, 0x5A]);
                var chosen = GameInstall.Choose(china!);
                var savedRoot = GameInstall.SavedRoot();
                var blocked = GameInstall.Choose(empty);
                var afterBlocked = GameInstall.SavedRoot();
                log.WriteLine($"choose(china-like)={chosen ?? "ok"} -> {savedRoot}; choose(non-empty)={blocked ?? "ok"} -> {afterBlocked}");
                // A plan needing just 1 byte must follow the newly saved subfolder, and Choose
                // must have left the .af-reborn marker there.
                var plan = GameInstall.Plan(1);
                log.WriteLine($"plan after choose: {plan.Root} ({plan.Reason})");
                var choice = chosen is not null
                    && GameInstall.Valid(china!) && blocked is null
                    && afterBlocked == Path.Combine(empty, "AF Reborn")
                    && plan.Root == afterBlocked
                    && Directory.Exists(Path.Combine(afterBlocked, ".af-reborn"));
                GameInstall.Save(prior);

                var ok = choice && !Ours(china!) && Ours(reborn) && !Ours(empty)
                    && configOnly && onlyChina.Root is null && onlyChina.SeedFrom == china
                    && both.Root == reborn;
                Directory.Delete(basePath, true);
                return ok ? 0 : 1;
            }

            // Live status: a hand-made example parses, and a dead address
            // falls through to the next source.
            if (args.Length > 0 && args[0] == "live")
            {
                // The second room has no host or map, so the parse must fill Host with an empty
                // string, and its locked and not-playing flags must come through.
                const string example =
                    "{\"players_online\":19,\"players_in_rooms\":17,\"matches_running\":1," +
                    "\"updated_at\":1792950000," +
                    "\"rooms\":[{\"id\":1,\"name\":\"Room A\",\"host\":\"h\",\"mode\":\"Search & Destroy\"," +
                    "\"map\":\"Factory 13\",\"players\":16,\"capacity\":16,\"playing\":true,\"locked\":false}," +
                    "{\"id\":6,\"name\":\"Room B\",\"mode\":\"Survival\",\"players\":1,\"capacity\":4,\"playing\":false,\"locked\":true}]}";
                var parsed = LiveStatus.Parse(example)!;
                log.WriteLine($"parse: online={parsed.PlayersOnline} matches={parsed.MatchesRunning} rooms={parsed.Rooms.Count} first={parsed.Rooms[0]} second locked={parsed.Rooms[1].Locked}");
                var parseOk = parsed.PlayersOnline == 19 && parsed.MatchesRunning == 1 && parsed.Rooms.Count == 2
                    && parsed.Rooms[0].Playing && parsed.Rooms[1].Locked && parsed.Rooms[1].Host == "" && !parsed.Rooms[1].Playing;

                var watch = Stopwatch.StartNew();
                // A local address that nothing answers is tried first, then the regular sources;
                // the check passes only if one of them returns data, so it needs network access,
                // and the timing shows what the dead address costs.
                var fetched = LiveStatus.FetchAsync(CancellationToken.None,
                    ["http://127.0.0.1:9/api/live", .. LiveStatus.Sources]).GetAwaiter().GetResult();
                log.WriteLine(fetched is null
                    ? "fetch: no answer"
                    : $"fetch ({watch.ElapsedMilliseconds} ms, after a dead address): online={fetched.PlayersOnline} matches={fetched.MatchesRunning} rooms={fetched.Rooms.Count}");
                // A failed fetch leaves fetched null, and the empty collection keeps the loop from
                // throwing.
                foreach (var r in fetched?.Rooms ?? [])
                    log.WriteLine($"  {r.Name} | {r.Mode} · {r.Map} · {r.Host} | {r.Players}/{r.Capacity} {(r.Playing ? "PLAYING" : "WAITING")}{(r.Locked ? " locked" : "")}");
                return parseOk && fetched is not null ? 0 : 1;
            }

            // Ban check: the machine id hashes to a fixed digest, and an open
            // ban parses with its reason and appeal link.
            if (args.Length > 0 && args[0] == "ban")
            {
                // The padding is part of the input; the expected 64-hex-character digest holds for
                // exactly this string.
                var id = BanStatus.MachineId(" 1B2C3D4E-AAAA-BBBB-CCCC-0123456789AB ");
                var open = BanStatus.Parse("{\"banned\":true,\"reason\":\"Cheating: speed hack (game clock modified)\"," +
                                           "\"since\":1792950000.5,\"appeal\":\"https://discord.gg/abcd1234\"}");
                // A not-banned answer must parse to null rather than to an object with banned
                // false.
                var clean = BanStatus.Parse("{\"banned\":false}");
                log.WriteLine($"id={id} banned={open} clean={clean?.ToString() ?? "null"}");
                var good = id == "484b34491207face2b4f4659eb6b79982b8b3e02bef53cbc7e141a505b7fd8ae"
                    && clean is null && open is { } b
                    && b.Reason == "Cheating: speed hack (game clock modified)"
                    && b.Appeal == "https://discord.gg/abcd1234"
                    && b.Since.ToUnixTimeSeconds() == 1792950000;
                return good ? 0 : 1;
            }

            // Discord presence: handshake, the activity and a cleared activity
            // on close. A fake pipe stands in for the client.
            if (args.Length > 0 && args[0] == "discord")
            {
                // A 20-character prefix cut at 26 keeps 6 hex digits; Start receives the prefix
                // and the fake server listens on that prefix followed by 0, so the client is
                // expected to try index 0.
                var pipe = $"af-test-discord-ipc-{Guid.NewGuid():N}"[..26] + "-";
                // Asynchronous mode lets WaitForConnectionAsync and the frame reads honour the
                // 15-second token below.
                using var server = new NamedPipeServerStream(pipe + 0, PipeDirection.InOut, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                var started = DateTimeOffset.FromUnixTimeSeconds(1792770000);
                var presence = DiscordPresence.Start(started, pipe)!;
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));

                // The order matters: accept the connection, read the handshake, answer with a
                // READY dispatch frame, then read the SET_ACTIVITY frame the client sends next.
                server.WaitForConnectionAsync(timeout.Token).GetAwaiter().GetResult();
                var handshake = DiscordPresence.ReadFrameAsync(server, timeout.Token).GetAwaiter().GetResult();
                server.Write(DiscordPresence.Frame(1,
                    new JsonObject { ["cmd"] = "DISPATCH", ["evt"] = "READY" }));

                var set = DiscordPresence.ReadFrameAsync(server, timeout.Token).GetAwaiter().GetResult();
                var activity = set.payload["args"]!["activity"]!;
                log.WriteLine($"handshake op={handshake.op} {handshake.payload.ToJsonString()}");
                log.WriteLine($"activity {activity.ToJsonString()}");

                // Dispose runs on another task because it sends the clearing frame, and that frame
                // is read here at the same time; the wait is capped at 10 seconds, and its result
                // is not checked.
                var close = Task.Run(() => presence.Dispose());
                var clear = DiscordPresence.ReadFrameAsync(server, timeout.Token).GetAwaiter().GetResult();
                close.Wait(TimeSpan.FromSeconds(10));
                log.WriteLine($"on close: {clear.payload["cmd"]} activity={(clear.payload["args"]!["activity"] is null ? "cleared" : "still set")}");

                // A missing client stays out of the way.
                var idle = Stopwatch.StartNew();
                DiscordPresence.Start(started, $"af-no-discord-{Guid.NewGuid():N}"[..20] + "-")!.Dispose();
                log.WriteLine($"no Discord: closed in {idle.ElapsedMilliseconds} ms");

                var buttons = activity["buttons"]!.AsArray();
                // Passes when the handshake is op 0 with the literal client id and version 1, the
                // activity is op 1 SET_ACTIVITY with the expected text, start time and image,
                // exactly two buttons have labels of at most 32 characters and links under the
                // expected site, and the close frame carries a null activity.
                var ok = handshake.op == 0 && (string?)handshake.payload["client_id"] == "YOUR_DISCORD_CLIENT_ID"
                    && handshake.payload["v"]?.GetValue<int>() == 1
                    && set.op == 1 && (string?)set.payload["cmd"] == "SET_ACTIVITY"
                    && (string?)activity["details"] == "Playing Assault Fire Reborn"
                    && (string?)activity["state"] == "Server: pridebex.example"
                    && activity["timestamps"]!["start"]!.GetValue<long>() == 1792770000
                    && (string?)activity["assets"]!["large_image"] == "logo"
                    && buttons.Count == 2
                    && buttons.All(b => ((string?)b!["label"])!.Length <= 32 && ((string?)b["url"])!.StartsWith("http://pridebex.example/"))
                    && (string?)clear.payload["cmd"] == "SET_ACTIVITY" && clear.payload["args"]!["activity"] is null
                    && idle.ElapsedMilliseconds < 8000;
                return ok ? 0 : 1;
            }

            // Recovery: a client an earlier launcher moved away from is found
            // again through its log, and a server added later counts as ours.
            if (args.Length > 0 && args[0] == "recover")
            {
                // An 11-character prefix cut at 19 keeps 8 hex digits.
                var basePath = Path.Combine(Path.GetTempPath(), $"af-recover-{Guid.NewGuid():N}"[..19]);
                // Each planted client has the full game layout and an APServer.xml naming its
                // server ip, so Valid can hold and only the host decides ownership.
                string Plant(string name, string host)
                {
                    var root = Path.Combine(basePath, name);
                    Directory.CreateDirectory(Path.Combine(root, "TCLS", "config"));
                    Directory.CreateDirectory(Path.Combine(root, "Binaries", "Win32"));
                    Directory.CreateDirectory(Path.Combine(root, "TGame", "CookedPC"));
                    File.WriteAllBytes(Path.Combine(root, "TGame", "CookedPC", "UTGame.u"), [1]);
                    File.WriteAllBytes(Path.Combine(root, "TCLS", "Client.exe"), [0x4D, 0x5A]);
                    File.WriteAllText(Path.Combine(root, "TCLS", "config", "APServer.xml"), "<server ip=\"" + host + "\"/>");
                    return root;
                }
                // This overload uses only the hosts the launcher knows by itself, which is why the
                // unknown host below fails until it is added.
                static bool Ours(string r) => GameInstall.Ours(r);

                // A client on our server, one on a server not known yet, one on
                // another server, and two folders holding only our marker.
                var asReborn = Plant("AF Reborn", "203.0.113.20");
                var asFuture = Plant("AF Future", "203.0.113.7");
                var asChina = Plant("AF China", "183.60.0.1");
                var lastInstall = Path.Combine(basePath, "AppData-Game");
                // These two folders hold only the marker: lastInstall plays the separate install a
                // launcher made, and chosen plays a folder the user picked.
                Directory.CreateDirectory(Path.Combine(lastInstall, ".af-reborn"));
                var chosen = Path.Combine(basePath, "Chosen");
                Directory.CreateDirectory(Path.Combine(chosen, ".af-reborn"));

                // What a launcher that moved first leaves in its log.
                File.WriteAllLines(Path.Combine(basePath, "launcher.log"),
                [
                    $"2026-10-23 04:00:00Z INFO saved game folder is another server's client; installing separately: {asReborn}",
                    $"2026-10-23 04:00:01Z INFO game folder {lastInstall} (new install) seed={asReborn}",
                ]);

                // Reads launcher.log inside basePath and must yield exactly one root, the
                // set-aside client.
                var roots = GameInstall.SetAsideRoots(basePath);
                // The predicate marks lastInstall as the launcher's own install; starting there
                // must lead back to the set-aside client, while starting from the chosen folder,
                // from the client itself, or with only the foreign client as a candidate must
                // recover nothing.
                var partial = GameInstall.RecoverOriginal(lastInstall, roots, r => r == lastInstall);
                var fromChosen = GameInstall.RecoverOriginal(chosen, roots, r => r == lastInstall);
                var leadsAway = GameInstall.RecoverOriginal(asReborn, [asChina], r => r == lastInstall);
                var fromOnlyChina = GameInstall.RecoverOriginal(lastInstall, [asChina], r => r == lastInstall);

                var futureBefore = Ours(asFuture);
                // Registering the extra host must flip Ours for the client that uses it from false
                // to true.
                GameInstall.AddServerHost("203.0.113.7");
                var futureAfter = Ours(asFuture);
                log.WriteLine($"ours(new ip)={Ours(asReborn)} ours(china)={Ours(asChina)} ours(future) before/after manifest={futureBefore}/{futureAfter}");
                log.WriteLine($"log roots={string.Join(" | ", roots)}");
                log.WriteLine($"recover(partial)={partial ?? "-"} recover(chosen)={fromChosen ?? "-"} recover(complete)={leadsAway ?? "-"} recover(only china)={fromOnlyChina ?? "-"}");

                var ok = Ours(asReborn) && !Ours(asChina) && !futureBefore && futureAfter
                    && roots.Count == 1 && roots[0] == asReborn
                    && partial == asReborn && fromChosen is null && leadsAway is null && fromOnlyChina is null;
                Directory.Delete(basePath, true);
                return ok ? 0 : 1;
            }

            // Config cache: an override older than its default is moved aside
            // as .stale, a newer one and one without a default stay.
            if (args.Length > 0 && args[0] == "configcache")
            {
                // A 15-character prefix cut at 23 keeps 8 hex digits; Config holds the defaults
                // and TGameConfig the overrides.
                var dir = Path.Combine(Path.GetTempPath(), $"af-configcache-{Guid.NewGuid():N}"[..23]);
                var config = Path.Combine(dir, "TGame", "Config");
                var override_ = Path.Combine(dir, "TGame", "TGameConfig");
                Directory.CreateDirectory(config);
                Directory.CreateDirectory(override_);
                var committed = new DateTime(2014, 11, 19, 13, 6, 20, DateTimeKind.Utc);
                var current = DateTime.UtcNow;
                // The write time is set after writing, because writing would otherwise stamp the
                // file with the current time.
                void Stamp(string path, DateTime when)
                {
                    File.WriteAllText(path, "x");
                    File.SetLastWriteTimeUtc(path, when);
                }
                // One stale pair, one current pair, and an old override
                // without a default.
                Stamp(Path.Combine(config, "DefaultTGCardResource.ini"), current);
                Stamp(Path.Combine(override_, "TTGCardResource.ini"), committed);
                Stamp(Path.Combine(config, "DefaultTGAchievementSystem.ini"), committed);
                Stamp(Path.Combine(override_, "TTGAchievementSystem.ini"), current);
                Stamp(Path.Combine(override_, "TTCLSPlayerSetting.ini"), committed);

                // Refresh returns the paths it moved; the second call must return none because the
                // stale file is already renamed to .stale.
                var moved = ConfigCache.Refresh(dir);
                var again = ConfigCache.Refresh(dir);
                log.WriteLine($"dropped={string.Join(",", moved.Select(Path.GetFileName))} again={again.Count}");
                var ok = moved.Count == 1 && Path.GetFileName(moved[0]) == "TTGCardResource.ini" && again.Count == 0
                    && File.Exists(Path.Combine(override_, "TTGCardResource.ini.stale"))
                    && File.Exists(Path.Combine(override_, "TTGAchievementSystem.ini"))
                    && File.Exists(Path.Combine(override_, "TTCLSPlayerSetting.ini"));
                Directory.Delete(dir, true);
                return ok ? 0 : 1;
            }

            // Graphics repair: the display settings files are moved aside once,
            // other files stay, and a basic display adapter alone gets a driver hint.
            if (args.Length > 0 && args[0] == "graphics")
            {
                // A 12-character prefix cut at 20 keeps 8 hex digits.
                var dir = Path.Combine(Path.GetTempPath(), $"af-graphics-{Guid.NewGuid():N}"[..20]);
                var gameConfig = Path.Combine(dir, "TCLS", "config", "Dynamic");
                var tgame = Path.Combine(dir, "TGame", "TGameConfig");
                Directory.CreateDirectory(gameConfig);
                Directory.CreateDirectory(tgame);
                File.WriteAllText(Path.Combine(gameConfig, "gamesetting.ini"), "ResX=7680");
                File.WriteAllText(Path.Combine(tgame, "TTCLSPlayerSetting.ini"), "Fullscreen=1");
                File.WriteAllText(Path.Combine(gameConfig, "keep.ini"), "x");

                // Exactly the two display settings files must move, the returned paths must exist
                // at their new location, and a second call must find nothing left to move.
                var moved = GraphicsRepair.ResetDisplaySettings(dir);
                var again = GraphicsRepair.ResetDisplaySettings(dir);
                log.WriteLine($"moved={moved.Count} again={again.Count} keep={File.Exists(Path.Combine(gameConfig, "keep.ini"))}");
                // Adapters reads the real machine and is only logged, like the mixed-adapter hint
                // and the dependency catalog below.
                var adapters = GraphicsRepair.Adapters();
                log.WriteLine($"adapters={string.Join(" | ", adapters)}");
                log.WriteLine($"hint(basic only)={GraphicsRepair.DriverHint(["Microsoft Basic Display Adapter"])}");
                log.WriteLine($"hint(nvidia)={GraphicsRepair.DriverHint(["Microsoft Basic Display Adapter", "NVIDIA GeForce GTX 1650"]) ?? "none"}");
                log.WriteLine($"catalog={string.Join(",", Dependencies.Catalog().Select(r => r.Id))}");
                var ok = moved.Count == 2 && again.Count == 0
                    && File.Exists(Path.Combine(gameConfig, "keep.ini"))
                    && moved.All(File.Exists) && !File.Exists(Path.Combine(gameConfig, "gamesetting.ini"))
                    && GraphicsRepair.DriverHint(["Microsoft Basic Display Adapter"]) is not null
                    && GraphicsRepair.DriverHint(["NVIDIA GeForce GTX 1650"]) is null;
                Directory.Delete(dir, true);
                return ok ? 0 : 1;
            }

            // Install folder rights: a Deny ACE on writes blocks the folder;
            // GrantElevated lifts it.
            if (args.Length > 0 && args[0] == "folder-write")
            {
                // A 16-character prefix cut at 24 keeps 8 hex digits; the folder gets just enough
                // layout to be treated as a game folder.
                var basePath = Path.Combine(Path.GetTempPath(), $"af-folder-write-{Guid.NewGuid():N}"[..24]);
                Directory.CreateDirectory(Path.Combine(basePath, "TCLS"));
                Directory.CreateDirectory(Path.Combine(basePath, "Binaries", "Win32"));
                File.WriteAllBytes(Path.Combine(basePath, "TCLS", "client.exe"), [0x4D, 0x5A]);
                // The deny targets the current user's SID.
                var me = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
                // Runs icacls hidden and waits for it to finish, so the rights change is in place
                // before the next step reads them.
                static void icacls(string[] a)
                {
                    var start = new System.Diagnostics.ProcessStartInfo("icacls.exe", a) { CreateNoWindow = true, UseShellExecute = false };
                    using (var process = System.Diagnostics.Process.Start(start)!) { process.WaitForExit(); }
                }
                // (OI)(CI) makes the deny inherit to files and subfolders; W, AD and WD deny
                // writing, appending or creating subfolders, and writing data.
                icacls([basePath, "/deny", $"*{me}:(OI)(CI)(W,AD,WD)"]);

                var blockedBefore = FolderAccess.Blocked(basePath);
                // GrantElevated takes the folder and the SID joined by "|" in one string; a pass
                // needs exit code 0 and no blocked entries afterwards.
                var fixExit = FolderAccess.GrantElevated(basePath + "|" + me);
                var blockedAfter = FolderAccess.Blocked(basePath);
                log.WriteLine($"blocked_before=[{string.Join(",", blockedBefore)}] grant_exit={fixExit} blocked_after=[{string.Join(",", blockedAfter)}] can_write={FolderAccess.CanWrite(basePath)}");
                // Removes the deny entries for this SID recursively, continuing past errors and
                // quietly, so the folder can be deleted afterwards.
                icacls([basePath, "/remove:d", $"*{me}", "/T", "/C", "/Q"]);

                try { Directory.Delete(basePath, true); } catch (Exception) { }
                return blockedBefore.Contains(".af-reborn (write access)") && fixExit == 0 && blockedAfter.Count == 0 ? 0 : 1;
            }
            // Hang flow: a frozen stand-in game triggers the hang callback once,
            // which stops the game; a responsive one never triggers it.
            if (args.Length > 0 && args[0] == "hang-flow")
            {
                // A 13-character prefix cut at 21 keeps 8 hex digits.
                var root = Path.Combine(Path.GetTempPath(), $"af-hang-flow-{Guid.NewGuid():N}"[..21]);
                var bin = Directory.CreateDirectory(Path.Combine(root, "Binaries", "Win32")).FullName;
                var fake = Path.Combine(bin, "TGame.exe");
                // The 32-bit PowerShell is copied in as TGame.exe under Binaries\Win32, so the
                // session tracks a process with the game's name in the game's place.
                File.Copy(@"C:\Windows\SysWOW64\WindowsPowerShell\v1.0\powershell.exe", fake);
                // The manifest carries placeholder values; this test only needs a session bound to
                // root.
                var testManifest = new Manifest(0, "test", "localhost", "Binaries/Win32/Login.exe", "h.exe", "c.exe", "l.exe", []);

                using var session = new GameSession(root, testManifest);
                // A second argument "responsive" selects the healthy variant; otherwise the frozen
                // one runs.
                var responsive = args.Length > 1 && args[1] == "responsive";
                // A form that never answers the heartbeat stands for the freeze,
                // one that pumps messages until it closes stands for a healthy game
                const string frozen =
                    "Add-Type -AssemblyName System.Windows.Forms; $f = New-Object System.Windows.Forms.Form; $f.Show(); [System.Windows.Forms.Application]::DoEvents(); while ($true) { }";
                const string comingBack =
                    "Add-Type -AssemblyName System.Windows.Forms; $f = New-Object System.Windows.Forms.Form; $t = New-Object System.Windows.Forms.Timer; $t.Interval = 45000; $t.add_Tick({ $f.Close() }); $t.Start(); [System.Windows.Forms.Application]::Run($f)";
                var stand = new JobProcess(fake, ["-NoProfile", "-Command", responsive ? comingBack : frozen], bin);
                session.AttachGameForTest(stand);

                var started = DateTime.UtcNow;
                var calls = new List<double>();
                // The hang callback records seconds since start and stops the game, and the whole
                // wait is capped at 90 seconds; Wait returns false if the session did not end by
                // then.
                var settled = session.WaitForExitAsync(CancellationToken.None, _ =>
                {
                    calls.Add((DateTime.UtcNow - started).TotalSeconds);
                    session.StopGame();
                    return Task.CompletedTask;
                }).Wait(TimeSpan.FromSeconds(90));
                log.WriteLine($"wait_finished={settled} after={(DateTime.UtcNow - started).TotalSeconds:0.0}s hang_calls={calls.Count} " +
                              $"first_call_at={(calls.Count > 0 ? calls[0] : -1):0.0}s game_alive_after={stand.Alive}");
                stand.Dispose();

                try { Directory.Delete(root, true); } catch (Exception) { }
                // Passes when the wait ended in time, the callback ran once for the frozen game
                // and never for the responsive one, and the game is no longer alive.
                return settled && calls.Count == (responsive ? 0 : 1) && !stand.Alive ? 0 : 1;
            }

            // Hang: wait until the watch reports a hang of the given process,
            // write a dump and package a report.
            if (args.Length > 1 && args[0] == "hang")
            {
                // args[1] must be a process id; a bad value throws and ends in the FAILED path.
                var pid = int.Parse(args[1]);
                var started = DateTime.UtcNow;
                // Polls every 250 ms for up to 60 seconds, and the dump is attempted whether or
                // not a hang was seen.
                while (!HangWatch.IsHung(pid) && DateTime.UtcNow - started < TimeSpan.FromSeconds(60))
                    Thread.Sleep(250);
                var waited = (DateTime.UtcNow - started).TotalSeconds;
                log.WriteLine($"hung={HangWatch.IsHung(pid)} detected_after={waited:0.0}s");

                var dump = HangWatch.WriteDump(pid);
                var bytes = dump is null ? 0 : new FileInfo(dump).Length;
                // A minidump opens with the MDMP signature.
                var magic = dump is null ? "" : Encoding.ASCII.GetString(File.ReadAllBytes(dump), 0, 4);
                log.WriteLine($"dump={dump} bytes={bytes} magic={magic}");

                // The report zip is written to a fixed temp path, its entries are logged with
                // their sizes, and it is deleted again.
                var zip = Path.Combine(Path.GetTempPath(), "af-selftest-report.zip");
                Report.Save(zip);
                using (var archive = System.IO.Compression.ZipFile.OpenRead(zip))
                    log.WriteLine($"report entries=" + string.Join(",", archive.Entries.Select(e => $"{e.Name}:{e.Length}")));
                File.Delete(zip);
                return dump is not null ? 0 : 1;
            }

            // Everything below needs the update server: the manifest is fetched for any remaining
            // argument, and a failed fetch throws into the FAILED path.
            using var client = new UpdateClient();
            var manifest = client.GetManifestAsync(CancellationToken.None).GetAwaiter().GetResult();
            log.WriteLine($"manifest OK release={manifest.ReleaseId} sequence={manifest.Sequence} files={manifest.Files.Count} bytes={manifest.Files.Sum(f => f.Size)}");

            if (args.Length > 0 && args[0] == "plan")
            {
                // The plan is sized by the total bytes of every file in the manifest.
                var plan = GameInstall.Plan(manifest.Files.Sum(f => f.Size));
                log.WriteLine($"plan root={plan.Root} existing={plan.Existing} seed={plan.SeedFrom} reason={plan.Reason}");
            }

            if (args.Length > 2 && args[0] == "download")
            {
                var target = args[1];
                // args[2] is in megabytes; 50, for example, gives 50 × 1024 × 1024 = 52,428,800
                // bytes.
                var capBytes = long.Parse(args[2]) * 1024 * 1024;
                // Takes up to 40 of the smallest replace-policy files plus the single largest file
                // within the cap; DistinctBy drops that file if it is already among the 40.
                var files = manifest.Files.Where(f => f.Policy == "replace").OrderBy(f => f.Size).Take(40)
                    .Concat(manifest.Files.Where(f => f.Size <= capBytes).OrderByDescending(f => f.Size).Take(1))
                    .DistinctBy(f => f.Path).ToList();
                // The with expression copies the manifest record with only the chosen files, so
                // the updater works on this subset alone.
                var subset = manifest with { Files = files };

                var updater = new Updater(client, target);
                var last = "";
                var progress = new Progress<UpdateStatus>(s => last = s.Message);
                var watch = Stopwatch.StartNew();
                var changed = updater.RunAsync(subset, false, null, progress, CancellationToken.None).GetAwaiter().GetResult();
                var firstSeconds = watch.Elapsed.TotalSeconds;
                // Rerun: nothing left to fetch, everything already verified.
                var rerunChanged = updater.RunAsync(subset, false, null, progress, CancellationToken.None).GetAwaiter().GetResult();
                // And once more with a full check.
                var fullCheckChanged = updater.RunAsync(subset, true, null, progress, CancellationToken.None).GetAwaiter().GetResult();
                var totalBytes = files.Sum(f => f.Size);
                log.WriteLine($"download {files.Count} files {totalBytes / 1048576.0:0.0} MB in {firstSeconds:0.0}s; " +
                    $"installed={changed} rerun_changed={rerunChanged} full_check_changed={fullCheckChanged} last_status='{last}'");

                // Damage the largest file under the cap and rerun to repair it.
                var damaged = manifest.Files.Where(f => f.Size <= capBytes).OrderByDescending(f => f.Size).First();
                using (var stream = new FileStream(SafePath.Under(target, damaged.Path), FileMode.Open, FileAccess.Write))
                    stream.SetLength(stream.Length - 1);
                var repaired = updater.RunAsync(subset, false, null, progress, CancellationToken.None).GetAwaiter().GetResult();
                log.WriteLine($"damaged {damaged.Path} -> repaired={repaired}");
            }

            if (args.Length > 0 && args[0] == "launcher-update")
            {
                // The report is flushed and closed before the update attempt, so the restarted
                // process, which runs the launcher-version check, can open self-test.txt again.
                log.WriteLine($"installed version {Assembly.GetExecutingAssembly().GetName().Version}");
                log.Flush();
                var manager = new Velopack.UpdateManager(new Velopack.Sources.SimpleWebSource(new Uri(client.Origin, "launcher/")));
                log.WriteLine($"is_installed={manager.IsInstalled}");
                log.Close();
                // If this call returns, no update was applied, so that line is appended to the
                // report.
                LauncherUpdate.TryUpdateAndRestartAsync(client, _ => { },
                    ["--self-test", "launcher-version"]).GetAwaiter().GetResult();
                File.AppendAllText(report, $"no update available{Environment.NewLine}");
                return 0;
            }

            if (args.Length > 1 && args[0] == "start")
            {
                // Starts a program through a Job Object, counts the tracked
                // processes and waits for it to exit, as the game is launched.
                var exe = args[1];
                // Fixed arguments go to whichever executable args[1] names; the process counts are
                // taken before and after the root process exits.
                string[] argv = { "-n", "3", "127.0.0.1" };
                using var process = new JobProcess(exe, argv,
                    Path.GetDirectoryName(args[1]), new HashSet<string>(StringComparer.OrdinalIgnoreCase) { args[1] });
                var tracked = process.ProcessIds().Count;
                // The root process gets up to 20 seconds to exit.
                var exitcode = process.WaitRootExitAsync(TimeSpan.FromSeconds(20), CancellationToken.None).GetAwaiter().GetResult();
                log.WriteLine($"start tracked={tracked} exit={exitcode} after={process.ProcessIds().Count} " +
                              $"antivirus={string.Join("|", Antivirus.Active())}");
            }

            if (args.Length > 1 && args[0] == "access")
            {
                // Diagnose and repair a folder that refuses the current Windows account
                var before = FolderAccess.Blocked(args[1]);
                var user = System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
                // The folder and the current account's SID are joined by "|" in the form
                // GrantElevated expects.
                var fixExit = FolderAccess.GrantElevated($"{args[1]}|{user}");
                log.WriteLine($"access before=[{string.Join(",", before)}] fix_exit={fixExit} after=[{string.Join(",", FolderAccess.Blocked(args[1]))}]");
            }

            if (args.Length > 1 && args[0] == "machineflags")
            {
                // Machine-level flags are listed before and after the clear so the log shows what
                // it removed.
                var before = Compat.MachineFlags(args[1]);
                var exit = Compat.ClearMachineElevated(args[1]);
                log.WriteLine($"machine before=[{string.Join(",", before)}] exit={exit} after=[{string.Join(",", Compat.MachineFlags(args[1]))}]");
            }
            if (args.Length > 1 && args[0] == "compat")
            {
                var cleared = Compat.ClearRunAsAdmin(args[1]);
                log.WriteLine($"compat cleared={cleared} machine={Compat.MachineRunAsAdmin(args[1])}");
            }

            if (args.Length > 0 && args[0] == "launcher-version")
            {
                // This is the mode the launcher-update branch restarts into; it logs the version
                // now running.
                log.WriteLine($"running version {Assembly.GetExecutingAssembly().GetName().Version}");
                return 0;
            }

            // Lists the ids of runtimes Dependencies reports missing for the folder in args[1],
            // next to the size of the full catalog.
            if (args.Length > 1 && args[0] == "deps")
                log.WriteLine($"missing runtimes: {string.Join(",", Dependencies.Missing(args[1]).Select(r => r.Id))} (catalog {Dependencies.Catalog().Count})");

            if (args.Length > 1 && args[0] == "verify")
            {
                // Files missing on disk count as missing whatever their policy; seed-policy files
                // that are present count as the same without hashing.
                var same = 0; var bad = 0; var missing = 0;
                foreach (var file in manifest.Files)
                {
                    var path = SafePath.Under(args[1], file.Path);
                    if (!File.Exists(path)) { missing++; continue; }
                    if (file.Policy == "seed") { same++; continue; }
                    var info = new FileInfo(path);
                    // A size mismatch marks the file bad without reading it; only files of the
                    // right size are hashed and compared to the manifest.
                    if (info.Length != file.Size || Hash.FileAsync(path).GetAwaiter().GetResult() != file.Sha256) bad++;
                    else same++;
                }
                log.WriteLine($"verify {args[1]}: same={same} differ={bad} missing={missing}");
            }

            // The diagnostic modes after the manifest fetch only log, so they return 0 whatever
            // they found.
            return 0;
        }
        catch (Exception ex)
        {
            // The full exception text, stack trace included, goes to the report, so any check that
            // throws fails the run.
            log.WriteLine($"FAILED: {ex}");
            return 1;
        }
    }
}
