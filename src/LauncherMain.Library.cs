using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        // Shows the game at idx in the detail controls of the library page.
        void SelectGame(int idx)
        {
            if (idx < 0 || idx >= games.Count) return;
            selected = idx;
            shotStart = 0;
            GameInfo g = games[idx];
            gTitle.Text = g.name;
            chip1.Text = g.genre ?? "";
            chip2.Text = string.IsNullOrEmpty(g.version) ? (g.size ?? "") : "v" + g.version;
            ratingCtl.Value = g.rating;
            gDesc.Text = g.desc ?? "";
            banner.Photo = null;
            string u = baseUrl + (g.banner ?? ("shots/" + g.id + ".png"));
            Task.Run(() => { Image img = LoadImageCached(u); if (img != null) banner.BeginInvoke((MethodInvoker)delegate { if (selected == idx) { banner.Photo = img; banner.Invalidate(); } }); });
            FillShots();
            info.Game = g;
            SyncPlayButton();
            Invalidate(true);
        }

        // The three screenshot slots show shots shotStart .. shotStart + 2.
        void FillShots()
        {
            string[] shots = selected >= 0 ? games[selected].shots ?? new string[0] : new string[0];
            for (int i = 0; i < 3; i++)
            {
                PictureBox box = shotBoxes[i];
                int pos = shotStart + i, start = shotStart, sel = selected;
                box.Image = null;
                if (pos >= shots.Length) continue;
                string u = baseUrl + shots[pos];
                Task.Run(() => { Image img = LoadImageCached(u); if (img != null) box.BeginInvoke((MethodInvoker)delegate { if (sel == selected && start == shotStart) box.Image = img; }); });
            }
        }

        static string CacheName(string url) { return new Uri(url).AbsolutePath.Trim('/').Replace('/', '_'); }

        // An image from the server, kept in shotCacheDir after the first download.
        internal Image LoadImageCached(string url)
        {
            try
            {
                Directory.CreateDirectory(shotCacheDir);
                string file = Path.Combine(shotCacheDir, CacheName(url));
                if (!File.Exists(file))
                    using (var wc = new WebClient { Proxy = null }) wc.DownloadFile(url, file);
                return Image.FromStream(new MemoryStream(File.ReadAllBytes(file)));
            }
            catch { return null; }
        }

        void OpenShotsDir(string[] shots)
        {
            Task.Run(() =>
            {
                foreach (string s in shots) using (LoadImageCached(baseUrl + s)) { }
                try { Process.Start(shotCacheDir); } catch { }
            });
        }

        void OpenAllShots()
        {
            if (selected >= 0 && games[selected].shots != null) OpenShotsDir(games[selected].shots);
        }

        void SetStatus(string text)
        {
            if (InvokeRequired) { BeginInvoke((MethodInvoker)(() => SetStatus(text))); return; }
            statusL.Text = text;
            if (webReady) SendWeb(ser.Serialize(new { type = "status", text = text }));
        }

        bool IsInstalled(GameInfo g) { return File.Exists(Path.Combine(gamesDir, g.id, ".version")); }

        void SendManifest()
        {
            SendWeb(ser.Serialize(new { type = "manifest", games = games, installed = games.Where(IsInstalled).Select(g => g.id), selected = selected >= 0 ? games[selected].id : "" }));
        }

        void SendVer()
        {
            SendWeb(ser.Serialize(new { type = "ver", ver = VERSION, latest = latestVer }));
        }

        // game/mod: install, update or start; browser: open it; server: join it; soon: nothing yet.
        void DoAction()
        {
            if (selected < 0) return;
            GameInfo g = games[selected];
            string dir = Path.Combine(gamesDir, g.id);
            if (g.type == "game" || g.type == "mod")
            {
                if (!IsInstalled(g) || File.ReadAllText(Path.Combine(dir, ".version")) != g.version) { DownloadGame(g); return; }
                if (string.IsNullOrEmpty(g.exe)) { SetStatus("Установлено: " + g.name); return; }
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(dir, g.exe)) { WorkingDirectory = dir, UseShellExecute = false });
                    SetStatus("Запущено: " + g.name);
                }
                catch (Exception ex) { SetStatus("Не удалось запустить: " + ex.Message); }
            }
            else if (g.type == "browser") { try { Process.Start(g.url); } catch { } }
            else if (g.type == "server" && IsServerAddress(g.addr ?? "")) { try { Process.Start("steam://connect/" + g.addr); } catch { } }
        }

        // Downloads baseUrl/games/<id>.zip with progress and unpacks it into gamesDir/<id>.
        void DownloadGame(GameInfo g)
        {
            string zip = Path.Combine(Path.GetTempPath(), "zalnolix_" + g.id + ".zip"), dir = Path.Combine(gamesDir, g.id);
            var wc = new WebClient { Proxy = null };
            prog.Value = 0; prog.Visible = true; playBtn.Enabled = false;
            SetStatus("Загрузка " + g.name + "...");
            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e)
            {
                prog.Value = e.ProgressPercentage;
                SetStatus("Загрузка " + g.name + " — " + e.ProgressPercentage + "%");
                if (webReady) SendWeb(ser.Serialize(new { type = "progress", id = g.id, pct = e.ProgressPercentage }));
            };
            wc.DownloadFileCompleted += delegate(object s, AsyncCompletedEventArgs e)
            {
                prog.Visible = false; playBtn.Enabled = true;
                try
                {
                    if (e.Error != null) throw e.Error;
                    if (Directory.Exists(dir)) Directory.Delete(dir, true);
                    ZipFile.ExtractToDirectory(zip, dir);
                    File.WriteAllText(Path.Combine(dir, ".version"), g.version ?? "");
                    File.Delete(zip);
                    SetStatus("Установлено: " + g.name);
                }
                catch (Exception ex) { SetStatus("Ошибка загрузки: " + ex.Message); }
                gameList.Invalidate();
                SyncPlayButton();
                if (webReady) SendManifest();
            };
            wc.DownloadFileAsync(new Uri(baseUrl + "games/" + g.id + ".zip"), zip);
        }

        // folderBtn and shareBtn share one spot: the folder for an installed game, sharing otherwise.
        void SyncPlayButton()
        {
            if (selected < 0) return;
            GameInfo g = games[selected];
            bool ins = (g.type == "game" || g.type == "mod") && IsInstalled(g);
            if (g.type == "game" || g.type == "mod")
                playBtn.Text = !ins ? "УСТАНОВИТЬ" : File.ReadAllText(Path.Combine(gamesDir, g.id, ".version")) != g.version ? "ОБНОВИТЬ" : string.IsNullOrEmpty(g.exe) ? "УСТАНОВЛЕНО" : "ИГРАТЬ";
            else playBtn.Text = g.type == "server" ? "ПОДКЛЮЧИТЬСЯ" : g.type == "browser" ? "ОТКРЫТЬ" : "СКОРО";
            playBtn.Enabled = g.type != "soon" && playBtn.Text != "УСТАНОВЛЕНО";
            folderBtn.Visible = ins;
            shareBtn.Visible = !ins;
            info.Installed = ins;
            playBtn.Invalidate(); info.Invalidate();
        }

        void OpenFolder()
        {
            string dir = selected >= 0 ? Path.Combine(gamesDir, games[selected].id) : gamesDir;
            try { Process.Start(Directory.Exists(dir) ? dir : gamesDir); } catch { }
        }

        void ShareGame()
        {
            if (selected < 0) return;
            GameInfo g = games[selected];
            // game/mod: its zip; browser: its address; server: the address its play button joins; soon: none yet.
            string link = g.type == "soon" ? null : g.type != "server" ? g.url ?? (baseUrl + "games/" + g.id + ".zip") : IsServerAddress(g.addr ?? "") ? "steam://connect/" + g.addr : null;
            if (link == null) { SetStatus("Ссылки пока нет"); return; }
            try { Clipboard.SetText(link); SetStatus("Ссылка скопирована: " + link); } catch { }
        }

        void PlayTrailer()
        {
            if (selected < 0) return;
            if (string.IsNullOrEmpty(games[selected].trailer)) { SetStatus("Трейлера пока нет"); return; }
            try { Process.Start(games[selected].trailer); } catch { }
        }

        // The chosen folder is saved into settings.json beside the other keys.
        void PickGamesDir()
        {
            using (var dlg = new FolderBrowserDialog { Description = "Папка для игр", SelectedPath = gamesDir })
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                gamesDir = dlg.SelectedPath;
            }
            try
            {
                Dictionary<string, object> st = File.Exists(SettingsFile()) ? ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile())) : null;
                st = st ?? new Dictionary<string, object>();
                st["gamesDir"] = gamesDir;
                File.WriteAllText(SettingsFile(), ser.Serialize(st));
            }
            catch { }
            SendWeb(ser.Serialize(new { type = "gamesdir", path = gamesDir }));
            gameList.Invalidate();
            SyncPlayButton();
            if (webReady) SendManifest();
        }

        // LoadStatus's helpers: they put the built rows into the servers and news pages.
        sealed class StatusRows
        {
            public LauncherMain owner;
            public List<Control> ctrls;
            public void Show() { owner.srvList.Controls.Clear(); owner.srvList.Controls.AddRange(ctrls.ToArray()); }
        }

        sealed class StatusRow
        {
            public Panel row;
            public void Draw(object s, PaintEventArgs e) { PaintCard(e.Graphics, row); }
        }

        sealed class NewsCards
        {
            public LauncherMain owner;
            public List<Control> ctrls;
            public void Show() { owner.newsList.Controls.Clear(); owner.newsList.Controls.AddRange(ctrls.ToArray()); }
        }

        sealed class NewsCard
        {
            public Panel cardP;
            public void Draw(object s, PaintEventArgs e) { PaintCard(e.Graphics, cardP); }
        }

        static void PaintCard(Graphics g, Control c)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var pen = new Pen(Color.FromArgb(60, 255, 212, 0), 1.2f))
            using (GraphicsPath path = Art.Round(new Rectangle(0, 0, c.Width - 1, c.Height - 1), 12)) g.DrawPath(pen, path);
        }
    }
}
