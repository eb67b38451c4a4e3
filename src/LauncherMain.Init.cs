/*
 * Builds and starts the launcher window. InitUI lays out the borderless form: a custom title bar,
 * a navigation strip with painted ridges, the library sidebar, the detail area and the status bar.
 * Form_Shown reads command-line switches and a saved games directory, awaits EarlyUpdate, creates
 * the WebView2 control, then awaits DoWebReady and Init. Init races every server base for a games
 * manifest, falls back to a copy cached in the temp folder, fills the list and selects the first
 * game. That selection raises SelectedIndexChanged, which calls SelectGame to rebuild the detail
 * panel and load the banner in the background; shared fields such as games, baseUrl, gamesDir and
 * curDetailGame carry state between these steps.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        async void Form_Shown(object sender, EventArgs e)
        {
            // Defaults to the "lib" tab with no preselected game.
            string startTab = "lib", startGame = "";
            foreach (var a in cliArgs)
            {
                // Each argument is lowercased before matching, so switches are case-insensitive
                // and their values come out lowercase: "/Game=Lounge" yields startGame "lounge".
                string la = a.ToLower();
                // The offsets 5 and 6 are the lengths of the "/tab=" and "/game=" prefixes, so
                // only the value after "=" is kept.
                if (la.StartsWith("/tab=")) startTab = la.Substring(5);
                else if (la.StartsWith("/game=")) startGame = la.Substring(6);
            }
            // Any failure reading settings, such as bad JSON, is swallowed and startup continues
            // with the current gamesDir.
            try
            {
                var spath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json");
                if (File.Exists(spath))
                {
                    var settings = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(spath));
                    // gamesDir is replaced only when the stored path still exists as a directory.
                    if (settings.ContainsKey("gamesDir") && Directory.Exists(settings["gamesDir"].ToString())) gamesDir = settings["gamesDir"].ToString();
                }
            }
            catch { }
            // авто-обновление ПЕРВЫМ, до создания вебвью и загрузки библиотеки
            await EarlyUpdate();
            // The form can be closed while EarlyUpdate is awaited. Returning here stops the method
            // from adding controls to a disposed form.
            if (IsDisposed) return;
            // вебвью создаём только когда уже знаем — ставить обновление или нет
            wv = new WebView2 { Dock = DockStyle.Fill, Visible = false, BackColor = bg };
            // BringToFront puts the hidden web view at the top of the z-order, above the WinForms
            // panels.
            Controls.Add(wv); wv.BringToFront();
            await DoWebReady();
            await Init();
            // The page only gets the tab message if DoWebReady set webReady, but SwitchTab always
            // runs so the native UI shows the same tab.
            if (webReady) SendWeb(ser.Serialize(new { type = "tab", id = startTab }));
            SwitchTab(startTab);
            if (startGame != "")
            {
                // Setting SelectedIndex raises SelectedIndexChanged and so calls SelectGame. An id
                // that is not found leaves Init's selection of the first game in place.
                int gi = games.FindIndex(g => g.id == startGame);
                if (gi >= 0) gameList.SelectedIndex = gi;
            }
        }

        void InitUI()
        {
            Text = "Solnoria Gaming";
            ClientSize = new Size(WIN_W, WIN_H);
            MinimumSize = new Size(WIN_W, 620);
            Font = new System.Drawing.Font("Segoe UI", 10);
            BackColor = bg; ForeColor = fg; DoubleBuffered = true;
            StartPosition = FormStartPosition.CenterScreen;
            // With no system border, the title bar built below supplies the minimize, maximize and
            // close buttons and window dragging.
            FormBorderStyle = FormBorderStyle.None;   // свой титульный бар
            Icon = LoadIcon();

            titleBar = new Panel { Dock = DockStyle.Top, Height = 50 };
            titleBar.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                Art.DrawCoconut(e.Graphics, new Rectangle(14, 11, 28, 28), true, 255);
                using (var f1 = new System.Drawing.Font("Segoe UI", 13, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, "SOLNORIA", f1, new Point(50, 4), yellow);
                using (var f2 = new System.Drawing.Font("Segoe UI", 11, FontStyle.Bold)) TextRenderer.DrawText(e.Graphics, "GAMING", f2, new Point(114, 7), fgI);
            };
            Controls.Add(titleBar);

            winBtns = new Panel { Size = new Size(160, 50) };
            // The three buttons sit 55 px apart at x 0, 55 and 110 inside the 160 px strip.
            WinBtn bMin = GoldWinBtn("−", null), bMax = GoldWinBtn("□", null), bX = GoldWinBtn("✕", null); bX.ForeColor = Color.FromArgb(220, 70, 0);
            bMin.Location = new Point(0, 0); bMax.Location = new Point(55, 0); bX.Location = new Point(110, 0);
            bMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            bMax.Click += delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; };
            bX.Click += delegate { Close(); };
            winBtns.Controls.Add(bMin); winBtns.Controls.Add(bMax); winBtns.Controls.Add(bX);
            titleBar.Controls.Add(winBtns);
            // The gear starts at Width - 234, just left of the 160 px button strip. placeWin
            // recalculates this position on every resize.
            var gear = Label("⚙", new System.Drawing.Font("Segoe UI", 15), muted, false, 44, 44, new Point(titleBar.Width - 234, 15));
            gear.Click += delegate { SwitchTab("settings"); };
            titleBar.Controls.Add(gear);

            var titleDiv = new Label { BackColor = Color.FromArgb(40, 255, 212, 0), Location = new Point(176, 18), Size = new Size(1, 14) };
            titleBar.Controls.Add(titleDiv);
            // The initial x of 176 is replaced on each resize by titleBar.Width - 176.
            titleBar.Resize += delegate { titleDiv.Location = new Point(titleBar.Width - 176, 18); };
            // Called once right away and again on each resize. For example, a 1200 px bar puts the
            // buttons at x 1040 and the gear at x 966.
            Action placeWin = delegate { winBtns.Location = new Point(titleBar.Width - 160, 0); gear.Location = new Point(titleBar.Width - 234, 15); };
            titleBar.Resize += delegate { placeWin(); }; placeWin();
            // ReleaseCapture followed by WM_NCLBUTTONDOWN with hit-test 2 (HTCAPTION) lets Windows
            // move the window as if its caption were dragged. It does nothing while maximized, and
            // only the bar itself is wired up, not its child controls.
            Action<Control> drag = c => c.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { if (WindowState == FormWindowState.Maximized) return; ReleaseCapture(); SendMessage(Handle, WM_NCLBUTTONDOWN, (IntPtr)2, IntPtr.Zero); } };
            drag(titleBar);

            topNav = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Color.FromArgb(14, 10, 8) };
            topNav.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = new Pen(Color.FromArgb(35, 255, 255, 255), 1f)) e.Graphics.DrawLine(p, 0, topNav.Height - 1, topNav.Width, topNav.Height - 1); };
            // лого в брендовый ряд топбара
            logo = Label(" ", new System.Drawing.Font("Segoe UI", 15, FontStyle.Bold), fg, false, 56, 56, new Point(18, 9));
            Color logoBrand = Color.FromArgb(18, 14, 10); string bt = "SOLNORIA GAMING";
            logo.Paint += (s, e) => {
                e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                e.Graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
                // The ellipse runs from -2 to 58 on a 56 px label, so its rim is clipped and the
                // dark fill covers the whole label.
                using (var ring = new SolidBrush(logoBrand)) e.Graphics.FillEllipse(ring, -2, -2, 56 + 4, 56 + 4);
                var fb = new System.Drawing.Font("Segoe UI", 14, FontStyle.Bold);
                var fg2 = new System.Drawing.Font("Segoe UI", 12, FontStyle.Bold);
                // w1 includes the trailing space, which sets where "GAMING" starts.
                int w1 = (int)e.Graphics.MeasureString("SOLNORIA ", fb).Width;
                var sz = e.Graphics.MeasureString(bt, fb);
                float lh = e.Graphics.MeasureString("G", fg2).Height;
                // tx centres the whole caption and goes negative when the text is wider than the
                // label: a 150 px string gives (56 - 150) / 2 = -47. ty centres on the height of
                // "G" in the smaller font.
                float tx = (logo.Width - sz.Width) / 2f, ty = (logo.Height - lh) / 2f - 0.5f;
                // Drawing the full caption four times, shifted one pixel left, right, up and down
                // in the dark brand colour, leaves an outline around the coloured text drawn next.
                using (var outline = new SolidBrush(logoBrand))
                foreach (int[] d in new int[][] { new int[] { -1, 0 }, new int[] { 1, 0 }, new int[] { 0, -1 }, new int[] { 0, 1 } })
                    e.Graphics.DrawString(bt, fb, outline, tx + d[0], ty + d[1]);
                using (var sol = new SolidBrush(yellow)) e.Graphics.DrawString("SOLNORIA ", fb, sol, tx, ty);
                // GAMING starts at the measured width of "SOLNORIA " including the space. It drops
                // 2 px because its font is smaller.
                using (var gam = new SolidBrush(fg)) e.Graphics.DrawString("GAMING", fg2, gam, tx + w1, ty + 2);
                // These fonts are not in using blocks, so they are disposed here explicitly.
                fb.Dispose(); fg2.Dispose();
            };
            topNav.Controls.Add(logo);
            // горные склоны + парящий коко на всю шапку
            topNav.Resize += delegate { topTabsX = logo.Right + 30; LayoutTop(); Invalidate(true); };
            // Paint handlers run in subscription order. This one fills the whole strip, covering
            // the divider drawn by the first handler, and the handler added after it draws the
            // divider again.
            topNav.Paint += delegate(object s, PaintEventArgs e)
            {
                // Nothing is painted until tabs exist, because TabAnchor needs a tab.
                if (topTabs.Count == 0) return;
                var g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
                using (var bg0 = new SolidBrush(Color.FromArgb(14, 10, 8)))
                {
                    g.FillRectangle(bg0, 0, 0, topNav.Width, topNav.Height);
                    // pk is the x of the active tab's anchor, or tab 0's anchor when none is
                    // active.
                    var pk = TabAnchor(topActive >= 0 ? topActive : 0).X;
                    // For each ridge, values 0 and 2 go to topY, value 2 also shifts the sine,
                    // value 1 is the sine amplitude and value 3 is the fill alpha. Layers are
                    // drawn back to front with alphas 185, 140 and 100.
                    foreach (var ridge in new[] { new[] { 0.55f, 36f, 0f, 185}, new[] { 0.72f, 28f, 3.2f, 140}, new[] { 0.88f, 20f, 1.6f, 100} })
                    {
                        var gp = new GraphicsPath(); gp.AddLine(0, topNav.Height, 0, 55);
                        float prev = 44; bool pf = false;
                        // Steps 70 px at a time. Each step scans the 71 x positions back to the
                        // previous step and keeps the highest point, which is the smallest y.
                        for (int x = 80; x <= topNav.Width; x += 70)
                        {
                            float mnY = 9999; int mnX = x;
                            for (int a = x - 70; a <= x; a++) { float yy = topY(a, ridge[0], ridge[2]) - 15 + (float)Math.Sin(a * 0.13 + ridge[2]) * ridge[1];
                                if (yy < mnY) { mnY = yy; mnX = a; } }
                            // lift is a Gaussian bump centred on pk: 18 px at the tab itself and
                            // about 6.6 px at 175 px away. Peaks near the active tab are therefore
                            // raised, and py sits 10 px plus lift above the ridge.
                            float d = (mnX - pk) / 175f; float lift = 18 * (float)Math.Exp(-d * d); float py = mnY - 10 - lift;
                            // Only on the first peak: a flat segment from just before the peak
                            // back to prev, which starts at 44 and is clamped to x 0.
                            if (!pf) { gp.AddLine(mnX - 2, py - 14, Math.Max(0, prev), py - 14); pf = true; prev = mnX - 2; }
                            // Each peak is a curve from prev at y 55 up to the peak point. prev
                            // then jumps 20 px past the peak for the next curve.
                            gp.AddCurve(new PointF[] { new PointF(prev, 55), new PointF(mnX - 30, 45), new PointF(mnX - 18, py), new PointF(mnX, py) });
                            prev = mnX + 20;
                        }
                        // A line at y 34 runs to the right edge and the figure closes back to the
                        // start at the bottom-left corner.
                        gp.AddLine(prev, 34, topNav.Width, 34); gp.CloseFigure();
                        using (var ridgeFill = new SolidBrush(Color.FromArgb((int)ridge[3], 255, 168, 0))) g.FillPath(ridgeFill, gp);
                        using (var ridgePen = new Pen(Color.FromArgb(150, 255, 192, 0), 1.5f)) g.DrawPath(ridgePen, gp);
                        gp.Dispose();
                    }
                }
                // The coconut is drawn centred horizontally on the active tab anchor, 78 px above
                // it, after all the ridges so it sits on top.
                if (topActive >= 0) { var pk = TabAnchor(topActive); Art.DrawCoconut(g, new Rectangle(pk.X - 25, pk.Y - 78, 50, 50), false, 255); }
            };
            Controls.Add(topNav);
            topNav.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = new Pen(Color.FromArgb(35, 255, 255, 255), 1f)) e.Graphics.DrawLine(p, 0, topNav.Height - 1, topNav.Width, topNav.Height - 1); };
            // This button opens the control modal instead of switching tabs.
            controlBtn = MakeTopTab("\U0001F579", "УПРАВЛЕНИЕ"); controlBtn.Click += delegate { ShowControlModal(); };
            topNav.Controls.Add(controlBtn);
            topTab("library", "БИБЛИОТЕКА", true);
            topTab("news", "НОВОСТИ"); topTab("servers", "СЕРВЕРЫ"); topTab("settings", "НАСТРОЙКИ");
            LayoutTop();

            pageLib = new Panel { Dock = DockStyle.Fill, BackColor = bg, Padding = new Padding(18, 0, 18, 0) };
            var side = new SidebarPanel { Dock = DockStyle.Top };
            side.Padding = new Padding(0, 14, 0, 16); side.Height = 440;
            Controls.Add(pageLib);
            // Keeps the sidebar 32 px shorter than the page and the list 70 px shorter than the
            // sidebar.
            pageLib.Resize += delegate { side.Height = pageLib.Height - 32; gameList.Height = side.Height - 70; };
            Label wl = Label("БИБЛИОТЕКА ИГР", SmallC, fgI, false, -1, 14, new Point(16, 2)); side.Controls.Add(wl);
            gameList = new DoubleBufferedListBox { Location = new Point(10, 26), Size = new Size(340, side.Height - 70) };
            gameList.DrawItem += List_DrawItem;
            gameList.SelectedIndexChanged += delegate { SelectGame(gameList.SelectedItem as GameInfo); };
            side.Controls.Add(gameList);
            // тёмный легаси-скроллбар с оранжевым ползунком
            var gameSb = new SidebarScroll(side, gameList) { Location = new Point(344, 26), Size = new Size(2, side.Height - 70) };
            // Applies the same sizing as the Resize handler once now, so the sizes are right
            // before the first resize fires.
            side.Height = pageLib.Height - 32; gameList.Height = side.Height - 70;
            side.Controls.Add(gameSb);

            // The detail area starts at x 374, after the sidebar, and leaves an 18 px right
            // margin.
            detail = new Panel { Location = new Point(374, 0), Size = new Size(pageLib.Width - 374 - 18, pageLib.Height) };
            pageLib.Resize += delegate { detail.Size = new Size(pageLib.Width - 374 - 18, pageLib.Height); };
            pageLib.Controls.Add(side);
            // The banner sits to the right of a column healthCardW px wide, with a 12 px gap.
            banner = new BannerPanel { Location = new Point(healthCardW + 12, 16), Size = new Size(bannerW, bannerH) };
            detail.Controls.Add(banner);
            // стальной gradient-border баннера
            detail.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The border rectangle starts one pixel outside the banner, so the gradient
                // outline frames it without being covered by it.
                var br = new Rectangle(banner.Left - 1, banner.Top - 1, banner.Width + 1, banner.Height + 1);
                using (var b = new LinearGradientBrush(br, Color.FromArgb(56, 76, 104), Color.FromArgb(34, 46, 64), LinearGradientMode.Horizontal))
                using (var pen = new Pen(b, 1.5f)) e.Graphics.DrawRectangle(pen, br);
            };
            pageLib.Controls.Add(detail);

            var statusBar = new Panel { BackColor = Color.FromArgb(14, 10, 8), Left = 0, Top = 0, Height = 38, Width = ClientSize.Width };
            statusBar.Paint += delegate(object s, PaintEventArgs e) {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var p = new Pen(Color.FromArgb(35, 255, 212, 0), 1f)) e.Graphics.DrawLine(p, 0, 0, statusBar.Width, 0);
                Art.DrawCoconut(e.Graphics, new Rectangle(480, 9, 40, 40), true, 255);
            };
            status = Label("Готов", SmallC, muted, false, 400, 24, new Point(18, 7)); statusBar.Controls.Add(status);
            var tagline = Label("Делайте, чтобы помнили", new System.Drawing.Font("Segoe UI", 9, FontStyle.Italic), muted, false, -1, 24, new Point(ClientSize.Width - 160, 8)); statusBar.Controls.Add(tagline);
            // Keeps the tagline 28 px from the right edge whatever the bar's width.
            statusBar.Resize += delegate { tagline.Location = new Point(statusBar.Width - tagline.Width - 28, 0); };
            Controls.Add(statusBar);
            placePage();

            libLbl = TopBarLbl("БИБЛИОТЕКА"); libLbl.MouseEnter += delegate { topNav.Invalidate(); };

            // Each lambda captures t. Since C# 5 every foreach iteration gets a fresh variable, so
            // each click handler sees its own tab name, and only the library label is made
            // visible.
            foreach (string t in new[] { "library", "news", "servers", "settings" })
                MakeTopTab(t == "library" ? libLbl : TopBarLbl(t.ToUpper()), delegate { if (t == "library") { topActive = 0; SwitchTab("library"); ApplyTabActive(); topNav.Invalidate(); } else SwitchTab(t); }).Visible = t == "library";
            foreach (string t in new[] { "news", "servers", "settings" })
                topTab(t, t == "news" ? "НОВОСТИ" : t == "servers" ? "СЕРВЕРЫ" : "НАСТРОЙКИ");
        }

        async Task Init()
        {
            SetStatus("Поиск сервера...");
            // CreateDirectory does nothing when the folder already exists, so this is safe to call
            // on every start.
            Directory.CreateDirectory(gamesDir);

            // быстрый опрос всех баз усиленной цепочки — первый живой побеждает
            var probes = bases.Select(async b => {
                try { var json = await DownloadString(b + "games.json?t=" + DateTime.UtcNow.Ticks, 9000); var root = ser.Deserialize<GamesRoot>(json.TrimStart('\uFEFF'));
                    if (root != null && root.games != null && root.games.Length > 0)
                        return new KeyValuePair<string, GamesRoot>(b, root);
                } catch (Exception ex) { File.AppendAllText(@"C:\Users\Public\ZalnoLix\web.log", "RACE ERR " + b + ": " + ex.Message + Environment.NewLine); }
                // A failed or empty response gives a null key, which the loop below treats as a
                // loss.
                return new KeyValuePair<string, GamesRoot>(null, null);
            }).ToList();
            // WhenAny returns whichever probe finishes first. Failures are removed and waiting
            // continues, and the first probe with a key wins; the probes that are still running
            // are left alone and their results ignored.
            while (probes.Count > 0) {
                var done = await Task.WhenAny(probes);
                probes.Remove(done);
                var r = done.Result;
                if (r.Key != null) {
                    baseUrl = r.Key;
                    // The manifest array is copied into a new list, so later changes to games do
                    // not touch the parsed manifest.
                    games = new List<GameInfo>(r.Value.games);
                    SetStatus("Готов к запуску!");
                    // кэшим библиотеку — если все базы лягут, лаунчер откроется из кэша
                    try {
                        var cacheDir = Path.Combine(Path.GetTempPath(), "ZalnoLixCache"); Directory.CreateDirectory(cacheDir);
                        // Overwrites the cached manifest with the winning one on every successful
                        // start.
                        File.WriteAllText(Path.Combine(cacheDir, "games.json"), ser.Serialize(r.Value));
                    } catch {}
                    break;
                }
            }
            // все базы вышли за таймаут — откроем лаунчер из кэша
            if (games.Count == 0) {
                try {
                    var cached = Path.Combine(Path.GetTempPath(), "ZalnoLixCache", "games.json");
                    if (File.Exists(cached)) {
                        var cachedRoot = ser.Deserialize<GamesRoot>(File.ReadAllText(cached));
                        if (cachedRoot != null && cachedRoot.games != null && cachedRoot.games.Length > 0) {
                            games = new List<GameInfo>(cachedRoot.games);
                            SetStatus("Офлайн-режим — библиотека из кэша");
                        }
                    }
                } catch {}
            }
            // With no games at all the list stays empty, and the web messages, status loading and
            // update check are skipped.
            if (games.Count == 0) { SetStatus("Сервер недоступен — попробуй позже"); return; }

            if (webReady) { SendManifest(); SendVer(); }
            foreach (GameInfo g in games) gameList.Items.Add(g);
            // Selecting index 0 raises SelectedIndexChanged, which calls SelectGame for the first
            // game.
            if (games.Count > 0) gameList.SelectedIndex = 0;
            LoadStatus();
            CheckLauncherUpdate();
        }

        /// <summary>
        /// Rebuilds the detail panel from scratch on every selection. The shared banner is re-added
        /// and sent to the back at the end so it stays the bottom control.
        /// </summary>
        void SelectGame(GameInfo g)
        {
            // Clear also removes the shared banner, so it is added back straight away.
            detail.Controls.Clear();
            detail.Controls.Add(banner);
            if (g == null) return;
            curDetailGame = g;
            // Resets the per-game state so nothing from the previous game carries over.
            tagMp = null; mpParam = ""; mpActive = false;
            clEdits.Clear();
            banner.Photo = null;
            // баннер грузим в фоне, не ждём
            var u = baseUrl + (g.banner ?? ("shots/" + g.id + ".png"));
            Task.Run(() => {
                try { var img = LoadImageCached(u);
                    if (img == null) return;
                    // Invoke runs the assignment on the UI thread. Comparing curDetailGame with g
                    // drops an image that arrives after the user has picked another game.
                    banner.Invoke((MethodInvoker)delegate { if (curDetailGame == g) { banner.Photo = img; banner.Invalidate(); } });
                } catch { }
            });

            // The rounded card's size is derived from the banner: 342 px narrower and 272 px
            // shorter.
            var detR = new RoundPanel { Location = new Point(162, 330), Size = new Size(banner.Width - 346 + 4, banner.Height - 272), FillColor = Color.FromArgb(200, 16, 12, 9), Radius = 12 };
            detR.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (var path = Art.Round(new Rectangle(0, 0, detR.Width - 1, detR.Height - 1), 12))
                using (var pen = new Pen(Color.FromArgb(45, 255, 212, 0), 1f)) e.Graphics.DrawPath(pen, path); };

            detail.Controls.Add(detR);
            var hint = g.id == "lounge" ? "Ищем живые серверсы связи. Кокс подберёт оптимальный канал прямо сейчас." : "+ Вспомогательные программы • без GDI•GPU в этой версии";
            detail.Controls.Add(Label(hint, Micro, muted, false, banner.Width - 332, 32, new Point(180, 400)));

            // The "lounge" entry gets its own button text and colour.
            playBtn.Text = g.id == "lounge" ? "ПОДТВЕРДИТЬ НАСТРОЙКИ" : "▶  ЗАПУСК";
            playBtn.BackColor = g.id == "lounge" ? Color.FromArgb(200, 74, 106) : gold;
            RenderHealth();
            if (g.id != "lounge") LoadClientSettings(g.id);

            // A missing game folder starts a download only for "lounge". Other games just show a
            // ready status.
            if (!Directory.Exists(Path.Combine(gamesDir, g.id)))
            { if (g.id == "lounge") DownloadGame(g); else SetStatus("Готов к запуску: " + g.name); }
            SyncPlayButton();
            // Sends the banner to the back so the card and labels added above stay visible over
            // it.
            banner.SendToBack();
        }
    }
}
