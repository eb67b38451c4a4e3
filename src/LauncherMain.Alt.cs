using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ZalnoLix
{
    // Members of the alternate window version (InitUI, SelectGame(GameInfo)) that the live UI lacks.
    public partial class LauncherMain : Form
    {
        Panel topNav, detail;
        Label logo, libLbl, status, tagMp;
        Control controlBtn;
        List<Control> topTabs = new List<Control>();
        int topActive = -1, topTabsX = 100, healthCardW = 150, bannerW = 860, bannerH = 480;
        GameInfo curDetailGame;
        string mpParam = "";
        bool mpActive;
        List<TextBox> clEdits = new List<TextBox>();

        // The window icon: the brand coconut.
        Icon LoadIcon()
        {
            try
            {
                using (var bmp = new Bitmap(32, 32))
                {
                    using (Graphics g = Graphics.FromImage(bmp)) Art.DrawCoconut(g, new Rectangle(1, 1, 30, 30), true, 255);
                    return Icon.FromHandle(bmp.GetHicon());
                }
            }
            catch { return null; }
        }

        // width -1 sizes the label to its text.
        Label Label(string text, Font font, Color color, bool center, int width, int height, Point location)
        {
            var l = new Label { Text = text, Font = font, ForeColor = color, BackColor = Color.Transparent, Location = location, Cursor = Cursors.Hand };
            if (width < 0) l.AutoSize = true; else l.Size = new Size(width, height);
            if (center) l.TextAlign = ContentAlignment.MiddleCenter;
            return l;
        }

        Label TopBarLbl(string text) { return Label(text, new Font("Segoe UI", 10f, FontStyle.Bold), fgI, true, 150, 40, Point.Empty); }

        Control MakeTopTab(string icon, string text) { return TopBarLbl(icon + "  " + text); }

        Control MakeTopTab(Label lbl, EventHandler click) { lbl.Click += click; return lbl; }

        void topTab(string id, string text, bool active = false)
        {
            int index = topTabs.Count;
            Control t = MakeTopTab(TopBarLbl(text), delegate { topActive = index; SwitchTab(id); ApplyTabActive(); topNav.Invalidate(); });
            topTabs.Add(t);
            topNav.Controls.Add(t);
            if (active) topActive = index;
            ApplyTabActive();
        }

        void LayoutTop()
        {
            for (int i = 0; i < topTabs.Count; i++) topTabs[i].Location = new Point(topTabsX + i * 160, 24);
            if (controlBtn != null) controlBtn.Location = new Point(topNav.Width - controlBtn.Width - 24, 24);
        }

        // The point under the middle of tab i, where the ridges peak.
        Point TabAnchor(int i)
        {
            if (i < 0 || i >= topTabs.Count) return new Point(topTabsX, topNav.Height);
            return new Point(topTabs[i].Left + topTabs[i].Width / 2, topTabs[i].Bottom + 40);
        }

        // Height of a ridge at x: a share of the bar's height with a slow wave.
        float topY(int x, float share, float phase) { return topNav.Height * share + (float)Math.Sin(x * 0.02 + phase) * 6f; }

        void ApplyTabActive()
        {
            for (int i = 0; i < topTabs.Count; i++) topTabs[i].ForeColor = i == topActive ? yellow : fgI;
        }

        void ShowControlModal()
        {
            GameInfo g = curDetailGame ?? (selected >= 0 ? games[selected] : null);
            MessageBox.Show(this, g == null ? "Выбери игру" : g.name + "\n\n" + (g.desc ?? ""), "Управление");
        }

        void placePage() { pageLib.BringToFront(); }

        // The servers' state (statuses) as a column left of the banner.
        void RenderHealth()
        {
            int y = 16;
            foreach (StatusItem s in statuses)
            {
                detail.Controls.Add(Label("● " + s.name, Micro, s.up ? green : red, false, healthCardW, 20, new Point(0, y)));
                y += 22;
            }
        }

        // Fields for the game's client.json settings, if the installed game has one.
        void LoadClientSettings(string id)
        {
            try
            {
                string file = Path.Combine(gamesDir, id, "client.json");
                if (!File.Exists(file)) return;
                int y = 440;
                foreach (var kv in ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(file)))
                {
                    detail.Controls.Add(Label(kv.Key, Micro, muted, false, 120, 22, new Point(180, y)));
                    var box = new TextBox { Text = Convert.ToString(kv.Value), Location = new Point(300, y), Width = 200, Tag = kv.Key };
                    clEdits.Add(box);
                    detail.Controls.Add(box);
                    y += 28;
                }
            }
            catch { }
        }
    }
}
