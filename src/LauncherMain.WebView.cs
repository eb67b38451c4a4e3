/*
 * Brings up the web UI and checks a saved login. DoWebReady refreshes ui.html from the server,
 * clears the WebView2 caches, creates the environment, maps two virtual hosts to local folders and
 * loads the page. It then hides the GDI panels and starts a 250 ms timer that pulls queued
 * commands from window.__cmds into OnWebMessage, alongside the posted web messages. CheckAuth asks
 * each server in turn whether a token is valid and reports the answer through SendWeb, so the page
 * only hears it once DoWebReady has created CoreWebView2.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Collections.Generic;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        private async System.Threading.Tasks.Task CheckAuth(string token)
        {
            // Filled inside Task.Run by the first server that answers and read after the await. It
            // stays null if every server fails.
            string result = null;
            await System.Threading.Tasks.Task.Run(delegate
            {
                // These addresses are host-rewritten like bases, but have no trailing slashes
                // because /api/auth/me is appended.
                string[] servers = Hosted(new string[] { "http://192.168.0.193:8000", "http://203.0.113.10", "http://203.0.113.10:8000", "https://launcher-api.example" });
                foreach (var server in servers)
                {
                    // Any failure, including a non-success status (which makes GetResponse throw a
                    // WebException), moves on to the next server.
                    try
                    {
                        var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(server + "/api/auth/me");
                        req.Method = "POST";
                        req.ContentType = "application/json";
                        // The timeout covers connecting and waiting for the response. Four servers
                        // at 8 s each means a complete miss can take about 32 s.
                        req.Timeout = 8000;
                        req.Proxy = null;
                        byte[] body = System.Text.Encoding.UTF8.GetBytes(ser.Serialize(new { token = token }));
                        // ContentLength is set before the request stream is opened, as
                        // HttpWebRequest requires.
                        req.ContentLength = body.Length;
                        using (var rs = req.GetRequestStream()) rs.Write(body, 0, body.Length);
                        using (var resp = (System.Net.HttpWebResponse)req.GetResponse())
                        using (var s = resp.GetResponseStream())
                        using (var ms = new MemoryStream())
                        {
                            s.CopyTo(ms);
                            result = System.Text.Encoding.UTF8.GetString(ms.ToArray());
                        }
                        // Leaves the delegate, so the loop stops at the first server that replied.
                        return;
                    }
                    catch {}
                }
            });
            try
            {
                // No reply at all parses as an empty object, so ok is false and the page is still
                // told.
                var d = ParseReply(result ?? "{}");
                bool ok = d.ContainsKey("ok") && (bool)d["ok"];
                string user = (ok && d.ContainsKey("user")) ? d["user"].ToString() : "";
                // authUser changes only on success; a failed check leaves the previous value in
                // place.
                if (ok) authUser = user;
                // Invoke runs the post on the UI thread, where CoreWebView2 has to be used.
                Invoke((MethodInvoker)delegate
                {
                    // err is always empty here, because failures are reported only through ok
                    // being false.
                    SendWeb(ser.Serialize(new { type = "auth", ok = ok, user = user, err = "" }));
                });
            }
            catch {}
        }

        private async System.Threading.Tasks.Task DoWebReady()
        {
            // Takes ui.html from a web folder beside the executable, and falls back to a fixed
            // shared folder when the file is not there.
            string webDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web");
            if (!File.Exists(Path.Combine(webDir, "ui.html"))) webDir = "C:\\Users\\Public\\ZalnoLix\\web";
            // The server copy of ui.html replaces the local file only if it is non-empty and
            // contains a doctype, so an error or proxy page is never written. It is saved as UTF-8
            // without a BOM, and before navigation, so this start already shows it.
            try
            {
                // keep web files in sync on every start
                try { var fresh = await DownloadString(baseUrl + "web/ui.html?t=" + DateTime.UtcNow.Ticks, 6000); if (!string.IsNullOrEmpty(fresh) && fresh.Contains("<!DOCTYPE")) File.WriteAllText(Path.Combine(webDir, "ui.html"), fresh, new System.Text.UTF8Encoding(false)); } catch {}
                // This is the same folder the field initializer gives. It is created here before
                // it is mapped as app.local below.
                shotCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoLix", "shotcache");
                Directory.CreateDirectory(shotCacheDir);
                // Deletes only the HTTP and code caches, in layouts both with and without the
                // EBWebView level, before the environment starts using the folder; other profile
                // data stays. A folder that cannot be deleted stops the whole cleanup silently.
                try { var cacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoLix", "WV2"); string[] cacheDirs = new string[]{ Path.Combine(cacheRoot, "Default", "Cache"), Path.Combine(cacheRoot, "Default", "Code Cache"), Path.Combine(cacheRoot, "EBWebView", "Default", "Cache"), Path.Combine(cacheRoot, "EBWebView", "Default", "Code Cache") }; foreach (var cd in cacheDirs) { if (Directory.Exists(cd)) Directory.Delete(cd, true); } } catch {}
                // A null browser folder uses the installed WebView2 runtime. The user data folder
                // is the WV2 folder cleared above.
                var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalnoLix", "WV2"), null);
                await wv.EnsureCoreWebView2Async(env);
                // Context menus, dev tools, zoom and the status bar are all switched off.
                wv.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
                wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
                wv.CoreWebView2.Settings.IsStatusBarEnabled = false;
                wv.CoreWebView2.Settings.IsBuiltInErrorPageEnabled = true;
                // The page reaches cached screenshots through the app.local host and its own files
                // through ui.local.
                wv.CoreWebView2.SetVirtualHostNameToFolderMapping("app.local", shotCacheDir, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                wv.CoreWebView2.SetVirtualHostNameToFolderMapping("ui.local", webDir, Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                wv.CoreWebView2.WebMessageReceived += Wv_Message;
                // Grants only autoplay. Every other request, such as microphone, camera or
                // notifications, is denied.
                wv.CoreWebView2.PermissionRequested += delegate(object s, Microsoft.Web.WebView2.Core.CoreWebView2PermissionRequestedEventArgs e)
                {
                    var k = e.PermissionKind;
                    e.State = (k == Microsoft.Web.WebView2.Core.CoreWebView2PermissionKind.Autoplay)
                        ? Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Allow
                        : Microsoft.Web.WebView2.Core.CoreWebView2PermissionState.Deny;
                };
                // The ticks query makes each start load the page fresh rather than from the cache.
                wv.Source = new Uri("http://ui.local/ui.html?t=" + DateTime.UtcNow.Ticks);
                var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
                // Completes the wait below on the first NavigationCompleted, whether the load
                // succeeded or failed.
                EventHandler<Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs> nc = (s, e) => tcs.TrySetResult(true);
                wv.NavigationCompleted += nc;
                wv.Visible = true;

                // Waits at most 12 s; after a timeout the web UI is shown anyway.
                await System.Threading.Tasks.Task.WhenAny(tcs.Task, System.Threading.Tasks.Task.Delay(12000));

                // hide GDI, reveal web UI
                gdiBody.Visible = false;
                gdiStatus.Visible = false;
                titleBar.Visible = false;
                wv.BringToFront();
                // From here on, the command poll acts and CheckLauncherUpdate sends its version to
                // the page.
                webReady = true;

                pollTimer = new Timer();
                // Takes at most one command per tick, so commands the page queues drain at up to
                // four per second.
                pollTimer.Interval = 250;
                pollTimer.Tick += async delegate
                {
                    try
                    {
                        if (webReady && !IsDisposed && wv != null && wv.CoreWebView2 != null)
                        {
                            // ExecuteScriptAsync returns the script's result as JSON. An empty
                            // queue therefore yields the two-character text "", and a command
                            // comes back as a quoted JSON string that is deserialized before
                            // dispatch.
                            string j = await wv.CoreWebView2.ExecuteScriptAsync("(window.__cmds&&window.__cmds.length)?window.__cmds.shift():''");
                            if (!string.IsNullOrEmpty(j) && j != "\"\"") OnWebMessage(ser.Deserialize<string>(j));
                        }
                    }
                    catch {}
                };
                pollTimer.Start();
            }
            catch
            {
                // After any failure above, such as a missing WebView2 runtime, the GDI UI stays in
                // place, because it is hidden only after the page has loaded.
                webReady = false;
                if (wv != null) wv.Visible = false;
            }
        }

        private async System.Threading.Tasks.Task PollCommands()
        {
            while (webReady && !IsDisposed)
            {
                try
                {
                    if (wv == null || wv.CoreWebView2 == null || IsDisposed) return;
                    string j = await wv.CoreWebView2.ExecuteScriptAsync("(window.__cmds&&window.__cmds.length)?window.__cmds.shift():''");
                    if (!string.IsNullOrEmpty(j) && j != "\"\"") OnWebMessage(ser.Deserialize<string>(j));
                }
                catch {}
                await System.Threading.Tasks.Task.Delay(250);
            }
        }
    }
}
