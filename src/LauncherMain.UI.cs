/*
 * Builds the launcher window's controls and paints its game list. BuildTitle fills a custom title
 * bar with the brand labels, three tab buttons that call SwitchTab, an about box behind the gear,
 * and minimize, maximize and close buttons. BuildPages creates the library, news and servers pages
 * inside gdiBody, plus the bottom status bar. SwitchTab shows one page at a time by id and marks
 * the matching tab, while List_DrawItem paints each row of gameList from games, selected and
 * hoverIdx. Tab clicks touch pageLib, pageNews and pageServers, so BuildPages has to run before
 * any tab is clicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace ZalnoLix
{
    // Ui with a gold/black look.
    public partial class LauncherMain : Form
    {
        // ---------- Custom title bar ----------
        void BuildTitle()
        {
            // The bar is docked to the top at 76 px, and its children are laid out against that
            // height: tabs sit at y 15, and the window-button panel spans the full 76.
            titleBar = new TitleBarPanel {
                Dock = DockStyle.Top,
                Height = 76
            };

            // The two brand labels stack on the left, with the small gold line at y 44 under the
            // large white one at y 8.
            var brand = new Label {
                Text = "SOLNORIA", ForeColor = Color.White,
                Font = new Font("Segoe UI Black", 17f),
                AutoSize = true, Location = new Point(84, 8), BackColor = Color.Transparent
            };
            var brand2 = new Label {
                Text = "GAME LAUNCHER", ForeColor = gold,
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold),
                AutoSize = true, Location = new Point(86, 44), BackColor = Color.Transparent
            };
            titleBar.Controls.Add(brand);
            titleBar.Controls.Add(brand2);

            // Navigation tabs
            string[] labels = { "Библиотека", "Новости", "Серверы" };
            // labels, icons and ids are parallel arrays read by the same index, so they must keep
            // equal lengths and the same order; the loop bound comes from labels alone.
            string[] icons  = { "🎮", "📰", "🖥" };
            string[] ids    = { "lib", "news", "srv" };
            // Tabs start at x 380 and step 200 px while each is 186 wide, leaving a 14 px gap: x =
            // 380, 580, 780.
            int x = 380;
            for (int i = 0; i < labels.Length; i++) {
                int idx = i; // capture for lambda
                // Only the first tab, the library, starts Active.
                var t = new TabButton {
                    Text = labels[i], Icon = icons[i], TabId = ids[i],
                    Size = new Size(186, 46), Location = new Point(x, 15),
                    Active = (i == 0),
                    BackColor = Color.Transparent
                };
                // The handler reads ids[idx] only when clicked; reading ids[i] there would see the
                // loop's final i = 3, one past the end of the array.
                t.Click += delegate { SwitchTab(ids[idx]); };
                // tabs keeps every tab so SwitchTab can reset their Active flags.
                tabs.Add(t);
                titleBar.Controls.Add(t);
                x += 200;
            }

            // Gear icon and separator (repositioned on title bar resize)
            var gear = new Label {
                Text = "⚙", ForeColor = Color.FromArgb(200, 200, 210),
                Font = new Font("Segoe UI Emoji", 14f),
                Size = new Size(44, 46), Location = new Point(titleBar.Width - 220, 15),
                Cursor = Cursors.Hand, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // gear and sep are placed from titleBar.Width at creation, before the bar is added to
            // the form and docked, so the Resize handler below has to move them again.
            var sep = new Label {
                Text = "│", ForeColor = Color.FromArgb(90, 90, 100),
                Font = new Font("Segoe UI", 14f),
                Size = new Size(20, 40), Location = new Point(titleBar.Width - 176, 18),
                BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter
            };
            titleBar.Controls.Add(sep);
            // Both keep a fixed distance from the right edge: at width 1400 the gear is at 1180
            // and the separator at 1224, ending at 1244, just left of the window buttons.
            titleBar.Resize += delegate { gear.Left = titleBar.Width - 220; sep.Left = titleBar.Width - 176; };

            gear.Click += delegate {
                // The about box reads baseUrl at click time, so it shows whatever server address
                // the form holds then.
                MessageBox.Show("EvmeNo Launcher v3.1.0\nСервер: " + baseUrl + "\n\nEvmeNo — создаем игры будущего!", "О лаунчере");
            };
            titleBar.Controls.Add(gear);

            // Window buttons container (Min, Max, Close)
            winBtns = new Panel {
                Size = new Size(150, 76),
                BackColor = Color.Transparent
            };
            // Each glyph gets its action through GoldWinBtn; maximize toggles between Maximized
            // and Normal based on the current WindowState.
            var minB2 = GoldWinBtn("—", delegate { WindowState = FormWindowState.Minimized; });
            var maxB2 = GoldWinBtn("□", delegate { WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized; });
            var closeB2 = GoldWinBtn("✕", delegate { Close(); });
            // PaintCustom is set on the close button alone.
            closeB2.PaintCustom = true;

            minB2.Location = new Point(0, 0);     // top of bar
            // Buttons step 52 px apart inside the 150 px panel: 0, 52, 104.
            maxB2.Location = new Point(52, 0);
            closeB2.Location = new Point(104, 0);
            winBtns.Controls.Add(minB2);
            winBtns.Controls.Add(maxB2);
            winBtns.Controls.Add(closeB2);
            titleBar.Controls.Add(winBtns);

            // The buttons end at the bar's right edge, just right of the gear and separator. At a
            // width of 1400 they start at 1400 - 150 = 1250.
            Action placeWin = delegate {
                winBtns.Location = new Point(titleBar.Width - winBtns.Width, 0);
            };
            titleBar.Resize += delegate { placeWin(); };
            // placeWin runs once now so the panel is placed before any resize, and again on every
            // resize of the bar.
            placeWin();

            // Adding the bar to the form docks it; when that changes its width, Resize moves the
            // gear, separator and buttons to the real right edge.
            this.Controls.Add(titleBar);
        }

        // Window button factory
        WinBtn GoldWinBtn(string glyph, EventHandler fire)
        {
            // A thin factory: the glyph and click handler go straight to the WinBtn constructor.
            return new WinBtn(glyph, fire);
        }

        // ---------- Page switching ----------
        void SwitchTab(string id)
        {
            // currentNav records the active page id. An id other than lib, news or srv hides all
            // three pages and leaves no tab active.
            currentNav = id;
            pageLib.Visible = (id == "lib");
            pageNews.Visible = (id == "news");
            pageServers.Visible = (id == "srv");
            foreach (TabButton t in tabs) {
                t.Active = (t.TabId == id);
                // Invalidate makes each tab repaint with its new Active state.
                t.Invalidate();
            }
        }

        // ---------- UI build ----------
        void BuildPages()
        {
            // ============================ Library group ============================
            gdiBody = new Panel { Dock = DockStyle.Fill, BackColor = bg };
            // All pages are transparent and docked Fill inside gdiBody, so its bg colour shows
            // through behind whichever page is visible.
            pageLib = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            // The background is drawn on every Paint from the page's current width and height: two
            // soft gold glows and six arcs.
            pageLib.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The first glow is a 660 px circle centred at (90, Height - 110), fading from
                // alpha 60 at the centre to 0 at the edge, so most of it lies past the bottom-left
                // corner.
                using (var p1 = Art.Round(new Rectangle(-240, pageLib.Height - 440, 660, 660), 330)) {
                    using (var b1 = new PathGradientBrush(p1)) {
                        b1.CenterColor = Color.FromArgb(60, 255, 200, 40);
                        b1.SurroundColors = new Color[] { Color.FromArgb(0, 255, 200, 40) };
                        g.FillPath(b1, p1);
                    }
                }
                // The second glow, 620 px and alpha 45, is centred at (Width - 150, -110), past
                // the top-right corner.
                using (var p2 = Art.Round(new Rectangle(pageLib.Width - 460, -420, 620, 620), 310)) {
                    using (var b2 = new PathGradientBrush(p2)) {
                        b2.CenterColor = Color.FromArgb(45, 255, 200, 40);
                        b2.SurroundColors = new Color[] { Color.FromArgb(0, 255, 200, 40) };
                        g.FillPath(b2, p2);
                    }
                }

                // Ring i grows by 88 px at the bottom left and 70 px at the top right, while alpha
                // drops 40, 35 … 15 and pen width drops from 2.4 to 1.15.
                for (int i = 0; i < 6; i++) {
                    using (var pn = new Pen(Color.FromArgb(40 - i * 5, 255, 205, 30), 2.4f - i * 0.25f)) {
                        g.DrawArc(pn, -170 - i * 16, pageLib.Height - 190 - i * 14, 480 + i * 88, 480 + i * 88, 12, 58);
                        g.DrawArc(pn, pageLib.Width - 330 - i * 12, -300 - i * 20, 760 + i * 70, 760 + i * 70, 192, 48);
                    }
                }
            };

            // decor keeps a fixed position; no Resize handler moves it.
            decor = new DecorCoconut {
                Size = new Size(280, 380), Location = new Point(1100, 455), BackColor = Color.Transparent
            };

            // Sidebar library
            var side = new SidebarPanel {
                Location = new Point(16, 16), Size = new Size(342, 694), BackColor = Color.Transparent
            };
            // The heading sits at y 16 in the sidebar, and the list starts below it at (14, 56).
            var libBase = new Label {
                Text = "📁  Библиотека", ForeColor = gold,
                Font = new Font("Segoe UI", 12f, FontStyle.Bold),
                Location = new Point(22, 16), AutoSize = true, BackColor = Color.Transparent
            };
            // Rows are owner-drawn at a fixed 62 px by List_DrawItem.
            gameList = new DoubleBufferedListBox {
                Location = new Point(14, 56),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left,
                Size = new Size(314, 620),
                BackColor = Color.FromArgb(15, 15, 19), BorderStyle = BorderStyle.None,
                DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 62, Font = new Font("Segoe UI", 9.5f)
            };
            gameList.DrawItem += List_DrawItem;
            // hoverIdx changes, and the list repaints, only when the pointer moves onto a
            // different row; IndexFromPoint gives -1 over empty space, which matches no row.
            gameList.MouseMove += delegate(object s, MouseEventArgs e) {
                int idx = gameList.IndexFromPoint(e.Location);
                if (idx != hoverIdx) { hoverIdx = idx; gameList.Invalidate(); }
            };
            // Leaving the list clears the hover highlight.
            gameList.MouseLeave += delegate { hoverIdx = -1; gameList.Invalidate(); };
            // SelectGame receives the raw SelectedIndex, which is -1 when nothing is selected.
            gameList.SelectedIndexChanged += delegate { SelectGame(gameList.SelectedIndex); };
            gameList.MouseEnter += delegate { if (!gameList.Focused) gameList.Focus(); };
            gameList.GotFocus += delegate { gameList.Invalidate(); };
            side.Controls.Add(libBase);
            side.Controls.Add(gameList);
            // Earlier-added siblings sit above later ones in z-order; decor is sent to the back
            // below, so the detail controls draw over it where they overlap.
            pageLib.Controls.Add(decor);
            pageLib.Controls.Add(side);
            // The list height follows the page as height - 174, so an 800 px page gives a 626 px
            // list; width and position stay fixed.
            pageLib.Resize += delegate { gameList.Location = new Point(14, 56); gameList.Size = new Size(314, pageLib.Height - 174); };

            // Game detail surface
            banner = new BannerPanel { Location = new Point(372, 18), Size = new Size(720, 236) };
            // gTitle's 16 px left padding keeps its text clear of the 6 px gold bar painted by the
            // handler below.
            gTitle = new Label {
                Text = "", ForeColor = Color.White,
                Font = new Font("Segoe UI Black", 21f),
                Location = new Point(372, 268), Size = new Size(730, 46),
                BackColor = Color.Transparent,
                Padding = new Padding(16, 0, 0, 0)
            };
            gTitle.Paint += delegate(object s, PaintEventArgs e) {
                // The bar runs from y 6 to Height - 6; at the 46 px height it is 34 px tall.
                using (SolidBrush b = new SolidBrush(gold))
                    e.Graphics.FillRectangle(b, 0, 6, 6, gTitle.Height - 12);
            };
            // The chips and the rating share y 322 in one row, at x 374, 498 and 650.
            chip1 = new Chip { Location = new Point(374, 322), Size = new Size(112, 32), BackColor = Color.Transparent };
            chip2 = new Chip { Location = new Point(498, 322), Size = new Size(138, 32), BackColor = Color.Transparent };
            ratingCtl = new RatingLabel { Location = new Point(650, 322), Size = new Size(170, 32), BackColor = Color.Transparent };
            gDesc = new Label {
                Text = "", ForeColor = Color.FromArgb(215, 215, 225), Font = new Font("Segoe UI", 10.5f),
                Location = new Point(372, 366), Size = new Size(720, 84), BackColor = Color.Transparent
            };

            var shotsHead = new Label {
                Text = "🖼  Скриншоты", ForeColor = Color.White,
                Font = new Font("Segoe UI", 11f, FontStyle.Bold),
                Location = new Point(374, 458), AutoSize = true, BackColor = Color.Transparent
            };
            showAllBtn = new LinkLabel {
                Text = "Показать все →", LinkColor = gold, ActiveLinkColor = Color.FromArgb(255, 230, 90),
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold), Location = new Point(975, 460),
                AutoSize = true, BackColor = Color.Transparent, LinkBehavior = LinkBehavior.NeverUnderline
            };
            showAllBtn.LinkClicked += delegate { OpenAllShots(); };
            for (int i = 0; i < 3; i++) {
                int idx = i; // capture for click handler
                // The slots sit at x = 408, 638 and 868, each 218 wide with a 12 px gap, between
                // the arrows.
                shotBoxes[i] = new PictureBox {
                    Location = new Point(408 + i * 230, 490), Size = new Size(218, 150),
                    SizeMode = PictureBoxSizeMode.StretchImage, BackColor = Color.FromArgb(24, 24, 30),
                    Cursor = Cursors.Hand
                };
                // A click opens the shot at shotStart + idx, so slot 1 with shotStart 2 opens
                // shots[3]. Nothing happens with no selection, no shots or a position past the
                // end. The viewer is shown modally and disposed when it closes.
                shotBoxes[i].Click += delegate { int pos = shotStart + idx; if (selected >= 0 && games[selected].shots != null && pos < games[selected].shots.Length) using (var viewer = new ScreenshotViewer(games[selected].shots[pos])) viewer.ShowDialog(this); };
            }
            prevBtn = new Label {
                Text = "‹", ForeColor = gold, Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Location = new Point(372, 540), Size = new Size(30, 50), BackColor = Color.Transparent, Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            nextBtn = new Label {
                Text = "›", ForeColor = gold, Font = new Font("Segoe UI", 18f, FontStyle.Bold),
                Location = new Point(1096, 540), Size = new Size(30, 50), BackColor = Color.Transparent, Cursor = Cursors.Hand,
                TextAlign = ContentAlignment.MiddleCenter
            };
            // ‹ moves the three-shot window back one step until shotStart reaches 0, then
            // FillShots refreshes the slots.
            prevBtn.Click += delegate { if (shotStart > 0) { shotStart--; FillShots(); } };
            // › advances only while a shot lies beyond the window: with 5 shots, shotStart stops
            // at 2, showing shots 2 to 4.
            nextBtn.Click += delegate { if (selected >= 0 && games[selected].shots != null && shotStart + 3 < games[selected].shots.Length) { shotStart++; FillShots(); } };

            // The action buttons share y 648: playBtn spans x 372 to 742 and trailerBtn x 758 to
            // 878.
            playBtn = new RoundButton {
                Text = "ИГРАТЬ", Icon = "▶", Location = new Point(372, 648), Size = new Size(370, 64),
                GoldFill = true, Radius = 18, Font = new Font("Segoe UI Black", 15f)
            };
            playBtn.Click += delegate { DoAction(); };
            trailerBtn = new RoundButton {
                Text = "Трейлер", Icon = "🎬", Location = new Point(758, 648), Size = new Size(120, 64),
                Radius = 16, Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            trailerBtn.Click += delegate { PlayTrailer(); };
            folderBtn = new RoundButton {
                Text = "Папка игры", Icon = "📂", Location = new Point(890, 648), Size = new Size(130, 64),
                Radius = 16, Font = new Font("Segoe UI", 10f, FontStyle.Bold)
            };
            folderBtn.Click += delegate { OpenFolder(); };
            // shareBtn has the same origin as folderBtn but is wider (202 against 130); where both
            // are visible, folderBtn, added earlier, draws over it.
            shareBtn = new RoundButton {
                Text = "Поделиться", Icon = "🔗", Location = new Point(890, 648), Size = new Size(202, 64),
                Radius = 16, Font = new Font("Segoe UI", 9.5f, FontStyle.Bold)
            };
            shareBtn.Click += delegate { ShareGame(); };
            // prog sits just under the 64 px button row (648 + 64 = 712), at y 716, and starts
            // hidden.
            prog = new ProgressBar {
                Location = new Point(372, 716), Size = new Size(720, 8),
                Style = ProgressBarStyle.Continuous, Visible = false
            };

            info = new InfoCard { Location = new Point(1108, 94), Size = new Size(250, 380) };

            pageLib.Controls.Add(banner);
            pageLib.Controls.Add(gTitle);
            pageLib.Controls.Add(chip1);
            pageLib.Controls.Add(chip2);
            pageLib.Controls.Add(ratingCtl);
            pageLib.Controls.Add(gDesc);
            pageLib.Controls.Add(shotsHead);
            pageLib.Controls.Add(showAllBtn);
            for (int i = 0; i < 3; i++) pageLib.Controls.Add(shotBoxes[i]);
            pageLib.Controls.Add(prevBtn);
            pageLib.Controls.Add(nextBtn);
            pageLib.Controls.Add(playBtn);
            pageLib.Controls.Add(trailerBtn);
            pageLib.Controls.Add(folderBtn);
            pageLib.Controls.Add(shareBtn);
            pageLib.Controls.Add(prog);
            pageLib.Controls.Add(info);
            decor.SendToBack();

            // News page
            pageNews = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            // A top-down, non-wrapping FlowLayoutPanel with AutoScroll stacks news entries in one
            // column and scrolls vertically when they overflow.
            newsList = new FlowLayoutPanel {
                Location = new Point(14, 14), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(1300, 700), BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10)
            };
            pageNews.Controls.Add(newsList);
            // The list keeps a 40 px horizontal and 30 px vertical margin inside the page: a 1360
            // × 740 page gives 1320 × 710.
            pageNews.Resize += delegate { newsList.Size = new Size(pageNews.Width - 40, pageNews.Height - 30); };

            // Servers page
            pageServers = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
            // The servers list uses the same column layout and resize margins as the news list.
            srvList = new FlowLayoutPanel {
                Location = new Point(14, 14), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Size = new Size(1300, 700), BackColor = Color.Transparent,
                FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(10)
            };
            pageServers.Controls.Add(srvList);
            pageServers.Resize += delegate { srvList.Size = new Size(pageServers.Width - 40, pageServers.Height - 30); };

            // Wire pages into the content area
            gdiBody.Controls.Add(pageLib);
            // All three pages fill the same area of gdiBody; the Visible flags set by SwitchTab
            // decide which one shows.
            gdiBody.Controls.Add(pageNews);
            gdiBody.Controls.Add(pageServers);

            // Status sub-bar at bottom of window
            gdiStatus = new Panel {
                Dock = DockStyle.Bottom, Height = 58,
                BackColor = Color.FromArgb(13, 13, 17)
            };
            // The 1-px faint gold line at the top takes its length from the form's Width, not the
            // panel's; anything past the panel edge is clipped.
            gdiStatus.Paint += delegate(object s, PaintEventArgs e) {
                Graphics g = e.Graphics;
                using (SolidBrush b = new SolidBrush(Color.FromArgb(50, 255, 212, 0))) {
                    g.FillRectangle(b, 0, 0, Width, 1);
                }
            };

            // Pill showing update status at the left of status bar
            var sp = new StatusPill {
                Location = new Point(14, 9), Size = new Size(452, 40),
                BackColor = Color.Transparent
            };
            // Inside the pill, the dot, the status text and the icon sit side by side at x 18, 42
            // and 404, each 40 px tall to fill it.
            var sd = new Label { Text = "●", ForeColor = green, Font = new Font("Segoe UI", 11f), Location = new Point(18, 0), Size = new Size(22, 40), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            // statusL is held in a field so the status text can be changed after the build; the
            // rest of the pill is static.
            statusL = new Label { Text = "Готов к запуску!", ForeColor = Color.White, Font = new Font("Segoe UI", 10f, FontStyle.Bold), Location = new Point(42, 0), Size = new Size(360, 40), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
            var sl  = new Label { Text = "⚡", Font = new Font("Segoe UI Emoji", 12f), Location = new Point(404, 0), Size = new Size(38, 40), BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleCenter };
            sp.Controls.Add(sd);
            sp.Controls.Add(statusL);
            sp.Controls.Add(sl);

            // Branding in status bar
            var cLab = new Label {
                Text = "SOLNORIA", ForeColor = Color.White,
                Font = new Font("Segoe UI Black", 12f),
                Location = new Point(530, 6), AutoSize = true, BackColor = Color.Transparent
            };
            var gLab = new Label {
                Text = "Больше, чем игры!", ForeColor = Color.FromArgb(150, 150, 165),
                Font = new Font("Segoe UI", 8.5f),
                Location = new Point(532, 30), AutoSize = true, BackColor = Color.Transparent
            };
            var tagline = new Label {
                Text = "//  EvmeNo — создаем игры будущего", ForeColor = gold,
                Font = new Font("Segoe UI", 10f, FontStyle.Bold), AutoSize = true, BackColor = Color.Transparent
            };
            gdiStatus.Controls.Add(sp);
            gdiStatus.Controls.Add(cLab);
            gdiStatus.Controls.Add(gLab);
            gdiStatus.Controls.Add(tagline);

            // Version label
            verL = new Label {
                Text = "", ForeColor = mute, Font = new Font("Segoe UI", 8f),
                Location = new Point(640, 0), Size = new Size(200, 58), BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleLeft
            };
            gdiStatus.Controls.Add(verL);

            // The labels are repositioned on each resize: at width 1400, cLab goes to 670, gLab to
            // 702 and verL to 1190, while tagline is pinned to the top-left corner. Their starting
            // positions last only until the first resize.
            gdiStatus.Resize += delegate {
                cLab.Location = new Point((gdiStatus.Width / 2) - 30, 6);
                gLab.Location = new Point((gdiStatus.Width / 2) + 2, 30);
                tagline.Location = new Point(0, 0);
                verL.Location = new Point(gdiStatus.Width - 210, 0);
            };

            // Fill docking takes only the space the edge-docked bars leave. gdiBody, added first,
            // stays in front of gdiStatus in z-order, so the bars claim their edges before it
            // fills the rest.
            this.Controls.Add(gdiBody);
            this.Controls.Add(gdiStatus);
            this.Controls.Add(titleBar);
        }

        // List item paint - rounded row with gold border, icon tile with glow
        void List_DrawItem(object s, DrawItemEventArgs e)
        {
            // Skips the -1 index a ListBox passes when empty and any row beyond games, so the list
            // can hold more items than games without failing.
            if (e.Index < 0 || e.Index >= games.Count) return;
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            GameInfo game = games[e.Index];
            // Selection and hover come from the selected and hoverIdx fields rather than e.State,
            // so the highlight follows what the form stores.
            bool isSel = (e.Index == selected), isHover = (e.Index == hoverIdx);
            // The row is inset 4 px on the left, 6 px on the right and 3 px top and bottom: a 314
            // × 62 item gives a 300 × 56 rounded rectangle.
            Rectangle r = new Rectangle(e.Bounds.X + 4, e.Bounds.Y + 3, e.Bounds.Width - 10, e.Bounds.Height - 6);

            // A selected row gets a dark fill, a gold glow and a 1.7 px gold border; a hovered row
            // gets only a lighter fill; other rows draw no background of their own.
            if (isSel)
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(24, 24, 30)))
                    Art.FillRound(g, r, 14, bg);
                Art.Glow(g, r, 14, gold);
                using (Pen pen = new Pen(gold, 1.7f))
                using (GraphicsPath p = Art.Round(r, 14)) g.DrawPath(pen, p);
            }
            else if (isHover)
            {
                using (SolidBrush bg = new SolidBrush(Color.FromArgb(30, 30, 38)))
                    Art.FillRound(g, r, 14, bg);
            }

            // Icon tile with glow
            Color dot = ParseColor(game.color, Color.FromArgb(60, 60, 70));
            // The 40 px icon tile sits 12 px in and is centred vertically: (56 - 40) / 2 = 8 px
            // below the row top.
            Rectangle dotR = new Rectangle(r.X + 12, r.Y + (r.Height - 40) / 2, 40, 40);
            using (SolidBrush bd = new SolidBrush(Color.FromArgb(235, 20, 20, 26)))
                Art.FillRound(g, dotR, 10, bd);
            // The tile's gold outline is brighter on the selected row (alpha 160) than elsewhere
            // (45).
            using (Pen pn = new Pen(Color.FromArgb(isSel ? 160 : 45, 255, 212, 0), 1.2f))
                Art.GlowOne(g, dotR, 10, pn);

            // An empty or null icon falls back to a default glyph.
            using (Font f = new Font("Segoe UI Emoji", 14f))
                TextRenderer.DrawText(g, string.IsNullOrEmpty(game.icon) ? "🎮" : game.icon, f,
                    dotR, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);

            // Only game and mod entries are checked on disk, and they count as installed when
            // gamesDir/<id>/.version exists; other types count as installed. The check runs on
            // every repaint of the row.
            bool ins = (game.type == "game" || game.type == "mod") ? File.Exists(Path.Combine(gamesDir, game.id, ".version")) : true;
            string tag; Color tagC;
            // Tag text and colour are chosen by type: game or mod by install state, server and
            // soon by fixed text, and any other type, null included, by the last branch.
            if (game.type == "game" || game.type == "mod") { tag = ins ? "Установлена" : "Не установлена"; tagC = ins ? green : mute; }
            else if (game.type == "server") { tag = "Сервер 24/7"; tagC = Color.FromArgb(120, 200, 255); }
            else if (game.type == "soon") { tag = "Скоро"; tagC = Color.FromArgb(220, 170, 60); }
            else { tag = "В браузере"; tagC = Color.FromArgb(120, 200, 255); }

            // Name and tag start at x + 62, right of the tile (12 + 40 + 10), and long names are
            // cut with an ellipsis.
            using (Font f = new Font("Segoe UI", 10f, FontStyle.Bold))
                TextRenderer.DrawText(g, game.name, f,
                    new Rectangle(r.X + 62, r.Y + 8, r.Width - 80, 22),
                    isSel ? Color.White : Color.FromArgb(225, 225, 235), TextFormatFlags.EndEllipsis);
            using (Font f = new Font("Segoe UI", 8.5f))
                TextRenderer.DrawText(g, "● " + tag, f,
                    new Rectangle(r.X + 62, r.Y + 32, r.Width - 80, 18), tagC, TextFormatFlags.VerticalCenter);

            // Only the selected row gets the gold arrow, drawn in a 26 px box 30 px in from the
            // right edge.
            if (isSel)
                using (Font f = new Font("Segoe UI", 14f, FontStyle.Bold))
                    TextRenderer.DrawText(g, "›", f,
                        new Rectangle(r.Right - 30, r.Y, 26, r.Height), gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
