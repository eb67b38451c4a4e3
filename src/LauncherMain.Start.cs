/*
 * Holds the launcher window's shared state and builds it: server addresses, auth and voice fields,
 * the WebView2 host, game and news lists, colours and the GDI controls that the other parts of
 * LauncherMain fill. The static fields run first. ReadSetting pulls an optional host from
 * settings.json beside the executable, and Hosted rewrites the address list with it before baseUrl
 * takes the first entry. The constructor only lays out the borderless window and leaves the rest
 * to the Shown event.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace ZalnoLix
{
    /// <summary>
    /// These are the shapes of the server's JSON files. JavaScriptSerializer fills their public
    /// fields by matching JSON keys to field names, so a field that matches no key stays null or
    /// zero after parsing.
    /// </summary>
    public class GameInfo { public string id, name, type, icon, color, banner, desc, genre, version, exe, url, addr, trailer, dev, size; public string[] shots; public double rating; }
    /// <summary>
    /// The games file is an object whose games key holds the array, and NewsRoot and StatusRoot
    /// wrap their arrays the same way.
    /// </summary>
    public class GamesRoot { public GameInfo[] games; }
    public class NewsItem { public string date, title, text; }
    public class NewsRoot { public NewsItem[] news; }
    public class StatusItem { public string name; public bool up; }
    public class StatusRoot { public StatusItem[] services; }

    public partial class LauncherMain : Form
    {
        static readonly string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoLix");
        // "host" in settings.json replaces the host of every server address; without it nothing changes.
        static readonly string hostSetting = ReadSetting("host");
        /// <summary>
        /// Static initializers run in text order, so hostSetting above has already been read when
        /// Hosted runs here. If it were declared below this line it would still be null, and the
        /// addresses would stay as written.
        /// </summary>
        static readonly string[] bases = Hosted(new string[] { "http://192.168.0.193:8000/", "http://203.0.113.10/", "http://203.0.113.10:8000/", "https://launcher.example/" });
        internal string baseUrl = bases[0];
        const string VERSION = "3.1.0";
        /// <summary>
        /// Stays empty until CheckLauncherUpdate finds a server version different from VERSION.
        /// </summary>
        string latestVer = "";

        JavaScriptSerializer ser = new JavaScriptSerializer();
        string authToken = "", authUser = "";
        ClientWebSocket vws;
        /// <summary>
        /// The microphone thread reads voiceOn on every pass, so clearing it ends recording.
        /// voiceMuted keeps recording going but drops the chunks.
        /// </summary>
        bool voiceOn, voiceMuted;
        /// <summary>
        /// Uses a thread-safe queue because VoiceOpenMic's background thread enqueues audio chunks
        /// while other code takes them off.
        /// </summary>
        ConcurrentQueue<byte[]> vQueue = new ConcurrentQueue<byte[]>();
        WebView2 wv;
        /// <summary>
        /// Set only after DoWebReady has shown the page. CheckLauncherUpdate and the command poll
        /// test it before touching the page.
        /// </summary>
        bool webReady;
        Timer pollTimer, scrTimer;
        string scrRoom = "", scrHost = "";
        /// <summary>
        /// DoWebReady also maps this folder into the page as the app.local host.
        /// </summary>
        string shotCacheDir = Path.Combine(appData, "shotcache");
        string gamesDir = Path.Combine(appData, "games");
        List<GameInfo> games = new List<GameInfo>();
        /// <summary>
        /// -1 means that no game is selected or hovered.
        /// </summary>
        int selected = -1, hoverIdx = -1, shotStart;
        StatusItem[] statuses = new StatusItem[0];
        NewsItem[] news = new NewsItem[0];
        string uplZip = "", uplShots = "";
        string[] cliArgs;

        Color bg = Color.FromArgb(13, 13, 17), fg = Color.FromArgb(235, 235, 240), fgI = Color.FromArgb(200, 200, 210),
              gold = Color.FromArgb(255, 212, 0), yellow = Color.FromArgb(255, 200, 0), green = Color.FromArgb(70, 210, 120),
              red = Color.FromArgb(235, 75, 75), mute = Color.FromArgb(130, 130, 145), muted = Color.FromArgb(150, 150, 165);
        Font SmallC = new Font("Segoe UI", 8.5f, FontStyle.Bold), Micro = new Font("Segoe UI", 7.5f);
        const int WIN_W = 1400, WIN_H = 860, WM_NCLBUTTONDOWN = 0xA1;

        Panel titleBar, winBtns, gdiBody, gdiStatus, pageLib, pageNews, pageServers;
        List<TabButton> tabs = new List<TabButton>();
        string currentNav = "";
        DecorCoconut decor;
        DoubleBufferedListBox gameList;
        BannerPanel banner;
        Label gTitle, gDesc, prevBtn, nextBtn, statusL, verL;
        Chip chip1, chip2;
        RatingLabel ratingCtl;
        LinkLabel showAllBtn;
        PictureBox[] shotBoxes = new PictureBox[3];
        RoundButton playBtn, trailerBtn, folderBtn, shareBtn;
        ProgressBar prog;
        InfoCard info;
        FlowLayoutPanel newsList, srvList;

        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Only lays out controls and hooks Form_Shown, which runs once the window is first
        /// displayed.
        /// </summary>
        public LauncherMain(string[] args)
        {
            cliArgs = args;
            Text = "Solnoria Gaming Launcher";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(WIN_W, WIN_H);
            BackColor = bg; ForeColor = fg; DoubleBuffered = true;
            Icon = LoadIcon();
            BuildTitle();
            BuildPages();
            // Docking goes from the last child to the first: the title bar must be last (as re-adding it does on .NET).
            titleBar.SendToBack();
            Shown += Form_Shown;
        }

        /// <summary>
        /// settings.json sits next to the executable rather than in appData, so it stays with the
        /// install folder.
        /// </summary>
        static string SettingsFile() { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"); }

        /// <summary>
        /// Returns null for a missing file, malformed JSON, or a key whose value is JSON null; the
        /// last case fails because ToString on null throws inside the try. Any other value comes
        /// back as text, so a number 5 reads as "5".
        /// </summary>
        static string ReadSetting(string key)
        {
            try
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(SettingsFile()));
                return d != null && d.ContainsKey(key) ? d[key].ToString() : null;
            }
            catch { return null; }
        }

        // Keeps each address's scheme, port and path, with the host from settings.json.
        static string[] Hosted(params string[] urls)
        {
            if (string.IsNullOrEmpty(hostSetting)) return urls;
            return Array.ConvertAll(urls, u => u.Replace("//" + new Uri(u).Host, "//" + hostSetting));
        }
    }
}
