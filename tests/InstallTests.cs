/*
 * Tests of the game library: installing and launching, what the action, share and trailer commands
 * do per game, which connect addresses get handed on, and a games folder picked in a dialog. Each
 * test instance has its own folder dir, which Start passes to Launcher, so settings, games and the
 * opened-URL log live together. URLs the launcher opens are caught by scripts that Opened puts in
 * place, and Until polls for their effects because they happen in other processes. Start also
 * waits for the first manifest that lists games and keeps it in lib.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ZalnoLix.Tests
{
    [Collection("server")]
    public class InstallTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "zl-inst-" + Guid.NewGuid().ToString("N"));

        // Mono hands a URL it cannot open to a program at that relative path in the launcher's
        // working folder: a script there records what it was asked to open.
        string Opened(params string[] targets)
        {
            string log = Path.Combine(dir, "opened.txt");
            foreach (string t in targets)
            {
                string f = Path.Combine(dir, t.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(f));
                // The script appends its own path $0 to the log, which is why checks look for
                // parts of the URL in the log text.
                File.WriteAllText(f, "#!/bin/sh\necho \"$0\" >> '" + log + "'\n");
                // The script must be executable to be run as a program.
                Process.Start("chmod", "+x \"" + f + "\"").WaitForExit();
            }
            return log;
        }

        static bool Until(Func<bool> cond, int ms = 20000)
        {
            // Checks every 100 ms until the deadline and returns false once time runs out.
            for (var until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until; Thread.Sleep(100)) if (cond()) return true;
            return false;
        }

        /// <summary>
        /// A missing log reads as empty, so Until can poll before any script has run.
        /// </summary>
        static string Read(string f) { return File.Exists(f) ? File.ReadAllText(f) : ""; }

        static IEnumerable<string> Installed(Dictionary<string, object> m) { return ((IEnumerable)m["installed"]).Cast<string>(); }

        Dictionary<string, object> lib;

        // The library is loaded once a manifest with games comes.
        Launcher Start(string gamesDir, Dictionary<string, string> env = null)
        {
            // With no gamesDir, no settings text is passed, so Launcher keeps an existing
            // settings.json or writes its default.
            string st = gamesDir == null ? null : Launcher.Json.Serialize(new { host = "127.0.0.1", gamesDir = gamesDir });
            var l = new Launcher(st, "", true, env, dir);
            // Manifests with an empty games list are skipped, so the library is known to be loaded
            // before any command goes out.
            lib = l.Next("manifest", m => ((ICollection)m["games"]).Count > 0);
            return l;
        }

        [Fact]
        public void InstallsThenPlaysGame()
        {
            string games = Directory.CreateDirectory(Path.Combine(dir, "games")).FullName;
            using (var l = Start(games))
            {
                l.Send(new { cmd = "select", id = "nebula" });
                l.Send(new { cmd = "action" });
                // Waits for nebula's progress to reach 100; status texts that start with the
                // loading prefix are skipped while the download runs.
                l.Next("progress", m => (string)m["id"] == "nebula" && (int)m["pct"] == 100);
                Assert.Equal("Установлено: Nebula Drift", l.Next("status", m => !((string)m["text"]).StartsWith("Загрузка"))["text"]);
                Assert.Contains("nebula", Installed(l.Next("manifest")));
                // The .version file inside the game folder records the installed version.
                Assert.Equal("1.0.0", File.ReadAllText(Path.Combine(games, "nebula", ".version")));
                // The same action on an installed game now launches it; ran.txt appearing shows
                // the game's program actually ran.
                l.Send(new { cmd = "action" });
                Assert.Equal("Запущено: Nebula Drift", l.Next("status")["text"]);
                Assert.True(Until(() => File.Exists(Path.Combine(games, "nebula", "ran.txt"))));
            }
        }

        [Fact]
        public void ActionFollowsGameType()
        {
            string games = Path.Combine(dir, "games");
            Directory.CreateDirectory(Path.Combine(games, "starpack"));
            // Writing .version by hand makes the launcher treat starpack as installed at 0.3.0.
            File.WriteAllText(Path.Combine(games, "starpack", ".version"), "0.3.0");
            string log = Opened("steam://connect/127.0.0.1:27015", "http://127.0.0.1:8000/play/skyline.html", "http://127.0.0.1:8000/trailer/nebula.html");
            using (var l = Start(games))
            {
                l.Send(new { cmd = "select", id = "nebula" });
                l.Send(new { cmd = "trailer" });
                // Each game is selected and acted on in turn; which ones open a URL is checked
                // through the log below.
                foreach (string id in new[] { "ember", "arena", "skyline", "starpack" })
                {
                    l.Send(new { cmd = "select", id = id });
                    l.Send(new { cmd = "action" });
                }
                // Nothing for "soon"; the installed mod names no exe, so nothing is started.
                Assert.Equal("Установлено: Nebula: Звёздный пак", l.Next("status")["text"]);
                // Share on arena, ember and nebula must give, in that order, a connect link, no
                // link yet, and a download link for the game's zip.
                foreach (string id in new[] { "arena", "ember", "nebula" })
                {
                    l.Send(new { cmd = "select", id = id });
                    l.Send(new { cmd = "share" });
                }
                Assert.Equal(new[] { "Ссылка скопирована: steam://connect/127.0.0.1:27015", "Ссылки пока нет" },
                    Enumerable.Range(0, 2).Select(i => (string)l.Next("status")["text"]));
                // The port is optional in the expected link, so either form of the server address
                // passes.
                Assert.Matches(@"^Ссылка скопирована: http://127\.0\.0\.1(:8000)?/games/nebula\.zip$", (string)l.Next("status")["text"]);
                // Scripts run in separate processes in no fixed order, so Until waits until the
                // log contains all three.
                Assert.True(Until(() => new[] { "steam://connect/127.0.0.1:27015", "play/skyline.html", "trailer/nebula.html" }.All(Read(log).Contains)));
            }
        }

        [Fact]
        public void ConnectHandsOnOnlyServerAddresses()
        {
            // Port 99999 is above the highest valid TCP port, so only the 27015 address is
            // expected to be handed on.
            string log = Opened("steam://connect/127.0.0.1:27015", "steam://connect/127.0.0.1:99999");
            using (var l = Start(null))
            {
                l.Send(new { cmd = "connect", addr = "127.0.0.1:99999" });
                l.Send(new { cmd = "connect", addr = "127.0.0.1:27015" });
                Assert.True(Until(() => Read(log).Contains("27015")));
                // The extra half second gives any run for the rejected address time to reach the
                // log before the check.
                Thread.Sleep(500);
                Assert.DoesNotContain("99999", Read(log));
            }
        }

        [Fact]
        public void PickedGamesFolderSurvivesRestart()
        {
            // Mono's folder dialog lists "Personal" (HOME): the user picks it and presses OK.
            string home = Path.Combine(dir, "home");
            Directory.CreateDirectory(Path.Combine(home, "nebula"));
            File.WriteAllText(Path.Combine(home, "nebula", ".version"), "1.0.0");
            var env = new Dictionary<string, string> { { "HOME", home } };
            using (var l = Start(null, env))
            {
                l.Send(new { cmd = "gamesdir" });
                // timeout caps xdotool at 20 seconds; the clicks use fixed window coordinates to
                // select the entry and then press OK, so they depend on the dialog's layout.
                var x = Process.Start(new ProcessStartInfo("timeout", "20 xdotool search --sync --name \"Browse For Folder\" mousemove --window %1 100 86 click 1 sleep 1 mousemove --window %1 175 295 click 1") { UseShellExecute = false });
                x.WaitForExit();
                Assert.Equal(home, l.Next("gamesdir")["path"]);
                Assert.Contains("nebula", Installed(l.Next("manifest")));
            }
            // After the launcher is gone, settings.json must still hold the host next to the
            // picked folder.
            var st = Launcher.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "app", "settings.json")));
            Assert.Equal("127.0.0.1", st["host"]);
            // A new launcher on the same folder, given no gamesDir, must read the saved folder and
            // list nebula as installed.
            using (Start(null)) Assert.Contains("nebula", Installed(lib));
        }
    }
}
