/*
 * These tests drive the launcher window through Gdi and the launcher process through Launcher,
 * both against the shared server fixture. They check that the library, the news, the server list
 * and the screenshot paging show what the server supplies. Each test opens its own window or
 * process in a using block, so it is disposed before the next test starts. Members are read by
 * name through Get, UI work runs on the form's thread through Ui, and anything loaded in the
 * background is polled with Until. One test rewrites the served games list and restores it in a
 * finally block.
 */
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ZalnoLix.Tests
{
    /// <summary>
    /// Tests in the "server" collection run one at a time, which matters because
    /// ShotPagingStopsAtBothEnds replaces the games list that the other tests read.
    /// </summary>
    [Collection("server")]
    public class LibraryTests
    {
        /// <summary>
        /// Returns Until's result, true once gameList holds at least one game; callers assert it,
        /// so a library that never fills fails the test.
        /// </summary>
        static bool Loaded(Gdi w) { var list = w.Get<ListBox>("gameList"); return w.Until(() => list.Items.Count > 0); }

        [Fact]
        public void SelectedGameFactsReachDetailControls()
        {
            using (var w = new Gdi())
            {
                Assert.True(Loaded(w));
                // Index 1 selects the second game; the set runs through Ui because a ListBox
                // belongs to the form's thread.
                w.Ui(() => w.Get<ListBox>("gameList").SelectedIndex = 1);
                Assert.Equal("Nebula: Звёздный пак", w.Get<Label>("gTitle").Text);
                Assert.Equal("Мод", w.Get<Chip>("chip1").Text);
                Assert.Equal("v0.3.0", w.Get<Chip>("chip2").Text);
                Assert.Equal(4.0, w.Get<RatingLabel>("ratingCtl").Value);
                Assert.StartsWith("Мод для Nebula Drift", w.Get<Label>("gDesc").Text);
                Assert.Equal("starpack", w.Get<InfoCard>("info").Game.id);
                Assert.Equal("УСТАНОВИТЬ", w.Get<RoundButton>("playBtn").Text);
                var banner = w.Get<BannerPanel>("banner");
                // The banner photo arrives after the selection, so it is polled rather than read
                // at once.
                Assert.True(w.Until(() => banner.Photo != null));
            }
        }

        [Fact]
        public void NewsAndServersComeFromServer()
        {
            using (var l = new Launcher())
            {
                // Each news item comes back as a dictionary; titles are compared in order, so the
                // server's order must survive.
                var news = ((IEnumerable)l.Next("news")["items"]).Cast<Dictionary<string, object>>();
                Assert.Equal(new[] { "Лаунчер 3.1.0", "Nebula Drift 1.0", "Сервер Арена 24/7" }, news.Select(n => (string)n["title"]));
                // Sending gstatus is what makes the launcher answer with the servers message read
                // next.
                l.Send(new { cmd = "gstatus" });
                var srv = ((IEnumerable)l.Next("servers")["items"]).Cast<Dictionary<string, object>>();
                Assert.Equal(new[] { "Игровой сервер", "Голосовой чат", "Старый сервер" }, srv.Select(s => (string)s["name"]));
            }
        }

        [Fact]
        public void GameArgumentPreselects()
        {
            // The first game's shots are in the shot cache, so their loads finish at once.
            using (var w = new Gdi())
            {
                var boxes = w.Get<PictureBox[]>("shotBoxes");
                Assert.True(w.Until(() => boxes.All(b => b.Image != null)));
            }
            using (var w = new Gdi("/game=arena"))
            {
                // The /game=arena argument must select index 2, the third game, without any click.
                Assert.True(w.Until(() => w.Get<int>("selected") == 2));
                Assert.Equal("Арена 24/7", w.Get<Label>("gTitle").Text);
                Assert.Equal("ПОДКЛЮЧИТЬСЯ", w.Get<RoundButton>("playBtn").Text);
                var boxes = w.Get<PictureBox[]>("shotBoxes");
                Assert.True(w.Until(() => boxes[1].Image != null && w.Get<BannerPanel>("banner").Photo != null));
                // The one-second wait lets any pending load finish, so a null in box 2 means the
                // slot stays empty and not that it is still loading.
                System.Threading.Thread.Sleep(1000);
                Assert.Null(w.Ui(() => boxes[2].Image));
            }
        }

        [Fact]
        public void ShotPagingStopsAtBothEnds()
        {
            // With no library (the server lists no games and none are cached), a click on a slot does nothing.
            string list = Path.Combine(ServerFixture.Overlay, "www", "games.json"), cache = Path.Combine(Path.GetTempPath(), "ZalnoLixCache", "games.json");
            // An empty games array here, together with the deleted cache, leaves the window with
            // no source for a library.
            File.WriteAllText(list, "{\"games\":[]}");
            if (File.Exists(cache)) File.Delete(cache);
            try
            {
                using (var w = new Gdi())
                {
                    Assert.True(w.Until(() => w.Get<Label>("statusL").Text == "Сервер недоступен — попробуй позже"));
                    w.Click(w.Get<PictureBox[]>("shotBoxes")[0]);
                }
            }
            finally { File.Delete(list); }
            using (var w = new Gdi())
            {
                Assert.True(Loaded(w));
                // Prev at the first page must keep shotStart at 0.
                w.Click(w.Get<Label>("prevBtn"));
                Assert.Equal(0, w.Get<int>("shotStart"));
                for (int i = 0; i < 4; i++) w.Click(w.Get<Label>("nextBtn"));
                // With three boxes, shotStart goes 0, 1, 2 and the last two Next clicks change
                // nothing, so 2 is the highest start and the boxes then show shots three to five.
                Assert.Equal(2, w.Get<int>("shotStart"));
                // The last slot now holds the fifth shot; a click on it opens that shot.
                var box = w.Get<PictureBox[]>("shotBoxes")[2];
                // Posting the click with BeginInvoke keeps the click's handler from holding the
                // test thread while the test polls for the viewer.
                w.Form.BeginInvoke((MethodInvoker)(() => w.Click(box)));
                ScreenshotViewer v = null;
                Assert.True(w.Until(() => (v = Application.OpenForms.OfType<ScreenshotViewer>().FirstOrDefault()) != null));
                // The viewer's shot field is read by reflection because it is not public.
                Assert.Equal("img/nebula_5.png", typeof(ScreenshotViewer).GetField("shot", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(v));
                w.Ui(() => v.Close());
            }
        }

        [Fact]
        public void DownServerShowsAsDown()
        {
            // The /tab=srv argument opens the window on the servers tab.
            using (var w = new Gdi("/tab=srv"))
            {
                var srv = w.Get<FlowLayoutPanel>("srvList");
                Assert.True(w.Until(() => srv.Controls.Count > 0));
                // Each row is a Panel whose Controls[1] holds the server name and Controls[2] its
                // status label.
                var down = w.Ui(() => srv.Controls.OfType<Panel>().First(r => r.Controls[1].Text == "Старый сервер").Controls[2]);
                Assert.Equal("недоступен", w.Ui(() => down.Text));
                Assert.Equal(w.Get<Color>("red"), w.Ui(() => down.ForeColor));
                Assert.Equal("работает", w.Ui(() => srv.Controls.OfType<Panel>().First(r => r.Controls[1].Text == "Игровой сервер").Controls[2].Text));
                // The news list fills on its own, even though the servers tab is the one shown.
                Assert.True(w.Until(() => w.Get<FlowLayoutPanel>("newsList").Controls.Count == 3));
            }
        }
    }
}
