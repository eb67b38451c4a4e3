/*
 * Dispatches JSON commands from the embedded WebView2 page to window actions, file pickers and
 * authenticated server calls, and sends the results back to the page through SendWeb. OnWebMessage
 * reads the "cmd" field and runs one switch case per command. Server-bound cases copy authToken,
 * post through AuthPost or AuthRequest, and then either tag the reply with a "type" the page
 * listens for or send the page a refresh hint. The "uplzip" and "uplshots" commands store the
 * chosen files in uplZip and uplShots across messages, and "submitgame" reads them later.
 * IsServerAddress checks host[:port] strings before "connect" passes them to Process.Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        // ---------------- команды из интерфейса WebView2 ----------------
        async void OnWebMessage(string raw)
        {
            // The whole body is wrapped so that any failure is swallowed, including one raised
            // after an await, since an exception escaping an async void method would not reach a
            // caller. This covers bad JSON, a missing key, a failed cast or a failed request.
            try
            {
                // The payload is expected to be a JSON object. A missing or unknown "cmd" becomes
                // "" or an unmatched string, and then no case runs.
                var msg = ser.Deserialize<Dictionary<string, object>>(raw);
                if (msg == null) return;
                string cmd = msg.ContainsKey("cmd") ? msg["cmd"].ToString() : "";
                switch (cmd)
                {
                    // The page sends "ready" once it has loaded. It then receives the manifest and
                    // version data, and any stored login is restored.
                    case "ready":
                        SendManifest();
                        SendVer();
                        RestoreSession();
                        break;
                    case "authlogin":
                        // The true and false passed as the last argument to AuthRequest separate
                        // login and register from logout. Missing user or pass fields are sent as
                        // empty strings, and the server decides whether they are valid.
                        AuthRequest("login", ser.Serialize(new
                        {
                            user = msg.ContainsKey("user") ? msg["user"].ToString() : "",
                            pass = msg.ContainsKey("pass") ? msg["pass"].ToString() : ""
                        }), true);
                        break;
                    case "authregister":
                        AuthRequest("register", ser.Serialize(new
                        {
                            user = msg.ContainsKey("user") ? msg["user"].ToString() : "",
                            pass = msg.ContainsKey("pass") ? msg["pass"].ToString() : ""
                        }), true);
                        break;
                    case "authguest":
                        // Guest mode is answered locally with no server call: the page gets a
                        // successful auth reply with an empty user and guest set to true.
                        SendWeb(ser.Serialize(new { type = "auth", ok = true, user = "", guest = true }));
                        break;
                    case "logout":
                        // The server is told about the logout only when a token exists. The local
                        // user, the token and the session file are cleared in every case, so the
                        // launcher ends up logged out even if the request fails.
                        if (authToken != "") AuthRequest("logout", ser.Serialize(new { token = authToken }), false);
                        authUser = "";
                        authToken = "";
                        // Deleting the session file keeps RestoreSession from logging back in on
                        // the next "ready". I/O errors are ignored so the logout reply is still
                        // sent.
                        try { if (File.Exists(SessionFile())) File.Delete(SessionFile()); } catch { }
                        SendWeb(ser.Serialize(new { type = "auth", ok = true, user = "", logout = true }));
                        break;
                    case "dragstart":
                        // Releasing the mouse capture and then posting WM_NCLBUTTONDOWN with
                        // hit-test 2 (HTCAPTION) makes Windows start a native title-bar drag of
                        // the window from the HTML drag area.
                        ReleaseCapture();
                        SendMessage(Handle, WM_NCLBUTTONDOWN, 2, 0);
                        break;
                    case "dragend":
                        break;
                    case "min":
                        WindowState = FormWindowState.Minimized;
                        break;
                    case "max":
                        // Toggles the window: Maximized becomes Normal, and Normal becomes
                        // Maximized.
                        WindowState = WindowState == FormWindowState.Maximized ? FormWindowState.Normal : FormWindowState.Maximized;
                        break;
                    case "close":
                        Close();
                        break;
                    case "about":
                        MessageBox.Show("Solnoria Gaming Launcher v3.1.0\nСервер: " + baseUrl + "\n\nSolnoria Gaming — создаем игры будущего!", "О лаунчере");
                        break;
                    case "select":
                        {
                            string gid = msg.ContainsKey("id") ? msg["id"].ToString() : "";
                            // The page refers to games by id, so the id is turned into a list
                            // position. An unknown id gives -1, and the selection stays as it was.
                            int idx = games.FindIndex(g => g.id == gid);
                            if (idx >= 0)
                            {
                                gameList.SelectedIndex = idx;
                                SelectGame(idx);
                            }
                            break;
                        }
                    case "action":
                        DoAction();
                        break;
                    case "folder":
                        OpenFolder();
                        break;
                    case "share":
                        ShareGame();
                        break;
                    case "trailer":
                        PlayTrailer();
                        break;
                    case "showall":
                        OpenAllShots();
                        break;
                    case "openshot":
                        // Guarded on a current selection whose shots array is present. The "idx"
                        // key is read without a ContainsKey check, so a message without it throws,
                        // and the outer catch drops the message.
                        if (selected >= 0 && games[selected].shots != null)
                        {
                            int idx = Convert.ToInt32(msg["idx"]);
                            // A bounds check against the shots array. For example, with 3 shots an
                            // idx of 3 or -1 is ignored, and only 0 to 2 open a screenshot.
                            if (idx >= 0 && idx < games[selected].shots.Length)
                                OpenShotsDir(new string[] { games[selected].shots[idx] });
                        }
                        break;
                    case "update":
                        // latestVer stays empty unless a newer version was found, so an "update"
                        // message without one does nothing.
                        if (latestVer != "") DoSelfUpdate(latestVer);
                        break;
                    case "gamesdir":
                        PickGamesDir();
                        break;
                    case "friendslist":
                        {
                            // The token is copied before the await. A logout that happens during
                            // the request therefore does not change which token this request uses.
                            string tok = authToken;
                            if (tok == "")
                            {
                                SendWeb(ser.Serialize(new { type = "friendslist", ok = false, err = "Войди в аккаунт" }));
                                break;
                            }
                            // The server reply is turned into a dictionary and re-tagged with
                            // "type" so the page can route it. If it deserializes to null, nothing
                            // is sent.
                            string res = await AuthPost("friends", ser.Serialize(new { token = tok }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "friendslist";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "friendsadd":
                        {
                            string tok = authToken;
                            if (tok == "")
                            {
                                SendWeb(ser.Serialize(new { type = "friendslist", ok = false, err = "Войди в аккаунт" }));
                                break;
                            }
                            string res = await AuthPost("friends/add", ser.Serialize(new { token = tok, nick = msg.ContainsKey("nick") ? msg["nick"].ToString() : "" }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "friendsadded";
                                SendWeb(ser.Serialize(d));
                            }
                            // The refresh hint is sent even when the add failed or the reply could
                            // not be parsed, so the page always reloads its friend list.
                            SendWeb(ser.Serialize(new { type = "refreshfriends" }));
                            break;
                        }
                    case "friendsremove":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            string res = await AuthPost("friends/remove", ser.Serialize(new { token = tok, nick = msg.ContainsKey("nick") ? msg["nick"].ToString() : "" }));
                            // Unlike the other friend commands, the raw server reply is forwarded
                            // without a "type" tag added.
                            SendWeb(res);
                            SendWeb(ser.Serialize(new { type = "refreshfriends" }));
                            break;
                        }
                    case "friendssearch":
                        {
                            string tok = authToken;
                            // Search is silent for guests: no error message is sent to the page,
                            // unlike "friendslist" and "friendsadd".
                            if (tok == "") break;
                            string res = await AuthPost("friends/search", ser.Serialize(new { token = tok, q = msg.ContainsKey("q") ? msg["q"].ToString() : "" }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "friendsfound";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "uplzip":
                        using (var dlg = new OpenFileDialog { Title = "Выбери ZIP-архив игры", Filter = "ZIP архив|*.zip" })
                        {
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                            {
                                // Only the path is stored here. The file is read later by
                                // "submitgame", and the page is shown just the file name.
                                uplZip = dlg.FileName;
                                SendWeb(ser.Serialize(new { type = "uplfile", kind = "zip", name = System.IO.Path.GetFileName(uplZip) }));
                            }
                        }
                        break;
                    case "uplshots":
                        using (var dlg = new OpenFileDialog { Title = "Выбери скриншоты (до 6)", Filter = "Картинки|*.png;*.jpg;*.jpeg", Multiselect = true })
                        {
                            if (dlg.ShowDialog(this) == DialogResult.OK)
                            {
                                // The paths are joined with '|', a character Windows does not
                                // allow in file names, so the Split('|') in "submitgame" recovers
                                // the same list. The code sets no limit on how many files are
                                // picked.
                                uplShots = string.Join("|", dlg.FileNames);
                                SendWeb(ser.Serialize(new { type = "uplfile", kind = "shots", count = dlg.FileNames.Length }));
                            }
                        }
                        break;
                    case "submitgame":
                        {
                            string tok = authToken;
                            if (tok == "")
                            {
                                SendWeb(ser.Serialize(new { type = "submitdone", ok = false, err = "Войди в аккаунт" }));
                                break;
                            }
                            string title = msg.ContainsKey("title") ? msg["title"].ToString() : "";
                            // The submission needs a title and a ZIP that still exists on disk at
                            // submit time. The checks run before any server call, so a failed
                            // check costs no request.
                            if (title == "" || uplZip == "" || !File.Exists(uplZip))
                            {
                                SendWeb(ser.Serialize(new { type = "submitdone", ok = false, err = "Заполни название и выбери ZIP-архив" }));
                                break;
                            }
                            // The order matters: a new submission id (sid) is requested first,
                            // then the ZIP and the screenshots are uploaded against that sid, and
                            // only then does submit/done attach the metadata.
                            SendWeb(ser.Serialize(new { type = "submitprog", stage = "start" }));
                            string res = await AuthPost("submit/new", ser.Serialize(new { token = tok }));
                            var d = ParseReply(res);
                            // Without a "sid" in the reply there is nothing to upload against.
                            // That case is reported as the server being unreachable.
                            if (!d.ContainsKey("sid"))
                            {
                                SendWeb(ser.Serialize(new { type = "submitdone", ok = false, err = "Сервер недоступен" }));
                                break;
                            }
                            string sid = d["sid"].ToString();
                            // A failed ZIP upload stops the submission. uplZip and uplShots are
                            // left as they are, so the user can retry without picking the files
                            // again.
                            if (!await SubmitFile(uplZip, sid, System.IO.Path.GetFileName(uplZip), tok))
                            {
                                SendWeb(ser.Serialize(new { type = "submitdone", ok = false, err = "Не удалось загрузить архив" }));
                                break;
                            }
                            if (uplShots != "")
                            {
                                // Screenshot uploads are best effort: missing files are skipped,
                                // and the result of SubmitFile is not checked.
                                foreach (string shot in uplShots.Split('|'))
                                {
                                    if (File.Exists(shot))
                                        await SubmitFile(shot, sid, System.IO.Path.GetFileName(shot), tok);
                                }
                            }
                            // The optional metadata defaults to empty strings, except arch, which
                            // defaults to "32" when the page leaves it out.
                            var done = ParseReply(await AuthPost("submit/done", ser.Serialize(new
                            {
                                token = tok,
                                sid = sid,
                                title = title,
                                desc = msg.ContainsKey("desc") ? msg["desc"].ToString() : "",
                                genre = msg.ContainsKey("genre") ? msg["genre"].ToString() : "",
                                gver = msg.ContainsKey("gver") ? msg["gver"].ToString() : "",
                                gexe = msg.ContainsKey("gexe") ? msg["gexe"].ToString() : "",
                                arch = msg.ContainsKey("arch") ? msg["arch"].ToString() : "32"
                            })));
                            // Success needs an "ok" key that casts to true. A server "err" text is
                            // passed on to the page, otherwise a generic message is used. A
                            // non-bool "ok" throws, and the outer catch drops the message.
                            if (!(done.ContainsKey("ok") && (bool)done["ok"]))
                            {
                                SendWeb(ser.Serialize(new { type = "submitdone", ok = false, err = done.ContainsKey("err") ? done["err"].ToString() : "Сервер недоступен" }));
                                break;
                            }
                            // The selected files are cleared only after a confirmed success, so
                            // the next submission starts empty.
                            uplZip = "";
                            uplShots = "";
                            SendWeb(ser.Serialize(new { type = "submitdone", ok = true }));
                            break;
                        }
                    case "sublist":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            string res = await AuthPost("submissions/list", ser.Serialize(new { token = tok }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "submissions";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "subapprove":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            // The approve result is not read. The page is just told to reload the
                            // submissions list through "subrefresh".
                            await AuthPost("submit/approve", ser.Serialize(new { token = tok, sid = msg.ContainsKey("sid") ? msg["sid"].ToString() : "" }));
                            SendWeb(ser.Serialize(new { type = "subrefresh" }));
                            break;
                        }
                    case "subreject":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            await AuthPost("submit/reject", ser.Serialize(new
                            {
                                token = tok,
                                sid = msg.ContainsKey("sid") ? msg["sid"].ToString() : "",
                                reason = msg.ContainsKey("reason") ? msg["reason"].ToString() : ""
                            }));
                            SendWeb(ser.Serialize(new { type = "subrefresh" }));
                            break;
                        }
                    case "glist":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            string res = await AuthPost("groups/list", ser.Serialize(new { token = tok }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "groups";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "gcreate":
                        {
                            string tok = authToken;
                            // Only group creation reports a missing login. Join, leave and delete
                            // do nothing for guests.
                            if (tok == "")
                            {
                                SendWeb(ser.Serialize(new { type = "gerr", err = "Войди в аккаунт" }));
                                break;
                            }
                            // Like the other group commands, the reply is discarded, and
                            // "grefresh" makes the page fetch the list again through "glist".
                            await AuthPost("groups/create", ser.Serialize(new { token = tok, name = msg.ContainsKey("name") ? msg["name"].ToString() : "" }));
                            SendWeb(ser.Serialize(new { type = "grefresh" }));
                            break;
                        }
                    case "gjoin":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            await AuthPost("groups/join", ser.Serialize(new { token = tok, id = msg.ContainsKey("id") ? msg["id"].ToString() : "" }));
                            SendWeb(ser.Serialize(new { type = "grefresh" }));
                            break;
                        }
                    case "gleave":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            await AuthPost("groups/leave", ser.Serialize(new { token = tok, id = msg.ContainsKey("id") ? msg["id"].ToString() : "" }));
                            SendWeb(ser.Serialize(new { type = "grefresh" }));
                            break;
                        }
                    case "gdelete":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            await AuthPost("groups/delete", ser.Serialize(new { token = tok, id = msg.ContainsKey("id") ? msg["id"].ToString() : "" }));
                            SendWeb(ser.Serialize(new { type = "grefresh" }));
                            break;
                        }
                    case "gstatus":
                        // Sends the stored statuses collection unchanged. This needs no login and
                        // makes no request.
                        SendWeb(ser.Serialize(new { type = "servers", items = statuses }));
                        break;
                    case "notifunread":
                        {
                            string tok = authToken;
                            if (tok == "") break;
                            string res = await AuthPost("notifications/unread", ser.Serialize(new { token = tok }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "notifunread";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "notiflist":
                        {
                            string tok = authToken;
                            if (tok == "")
                            {
                                // Guests get an empty, failed notification list, so the page can
                                // still render.
                                SendWeb(ser.Serialize(new { type = "notiflist", ok = false, items = new object[0] }));
                                break;
                            }
                            string res = await AuthPost("notifications/list", ser.Serialize(new { token = tok }));
                            var d = ser.Deserialize<Dictionary<string, object>>(res);
                            if (d != null)
                            {
                                d["type"] = "notiflist";
                                SendWeb(ser.Serialize(d));
                            }
                            break;
                        }
                    case "connect":
                        {
                            string addr = msg.ContainsKey("addr") ? msg["addr"].ToString() : "";
                            // Only strings that pass IsServerAddress are put into the connect URI.
                            // Errors starting it are ignored.
                            if (addr != "" && IsServerAddress(addr))
                            {
                                try { Process.Start("steam://connect/" + addr); } catch { }
                            }
                            break;
                        }
                    case "voicetoken":
                        // The token is sent even when it is empty. For a guest the page gets an
                        // empty token.
                        SendWeb(ser.Serialize(new { type = "vctoken", token = authToken }));
                        break;
                    case "vcjoin":
                        if (authToken == "")
                        {
                            SendWeb(ser.Serialize(new { type = "vcerr", err = "Войди в аккаунт" }));
                            break;
                        }
                        // The voiceOn check keeps a second join from starting another capture and
                        // send loop while one is active. The room defaults to "".
                        if (!voiceOn)
                        {
                            VoiceStart(msg.ContainsKey("room") ? msg["room"].ToString() : "");
                            VoiceSendLoop();
                        }
                        break;
                    case "vcleave":
                        VoiceStop();
                        break;
                    case "vcmute":
                        // Mute is on only when "state" is present and true. A missing key unmutes,
                        // and a non-bool value throws and is dropped by the outer catch.
                        voiceMuted = msg.ContainsKey("state") && (bool)msg["state"];
                        break;
                    case "scrshare":
                        {
                            bool on = msg.ContainsKey("on") && (bool)msg["on"];
                            // The room and host are updated on every message, including "off". A
                            // missing host falls back to the first entry Hosted returns for the
                            // built-in address.
                            scrRoom = msg.ContainsKey("room") ? msg["room"].ToString() : "";
                            scrHost = msg.ContainsKey("host") ? msg["host"].ToString() : Hosted("http://203.0.113.10")[0];
                            // The timer is created once, on the first "on", and reused after that.
                            // At 230 ms, ScrTick fires about four times a second.
                            if (on && scrTimer == null)
                            {
                                scrTimer = new System.Windows.Forms.Timer { Interval = 230 };
                                scrTimer.Tick += ScrTick;
                            }
                            if (scrTimer != null)
                            {
                                // Start is skipped when the timer is already running. "Off" only
                                // stops the timer, so it can be restarted later. An "off" before
                                // any "on" does nothing.
                                if (on) { if (!scrTimer.Enabled) scrTimer.Start(); }
                                else scrTimer.Stop();
                            }
                            break;
                        }
                }
            }
            catch { }
        }

        // адрес сервера: хост или IP, при необходимости с портом
        private static bool IsServerAddress(string addr)
        {
            // Splits "host:port" at the last colon only when that colon is the sole one, or
            // directly follows ']'. A bare IPv6 literal such as "::1" is therefore checked whole
            // as a host rather than split.
            string host = addr, port = null;
            int colon = addr.LastIndexOf(':');
            // For example, "[::1]:27015" has ']' right before its last colon, so the host is
            // "[::1]" and the port is "27015". "::1:27015" has several colons and no ']', so it is
            // not split.
            if (colon >= 0 && (addr.IndexOf(':') == colon || addr.LastIndexOf(']') == colon - 1))
            {
                host = addr.Substring(0, colon);
                port = addr.Substring(colon + 1);
            }
            ushort p;
            // NumberStyles.None rejects signs, spaces and an empty port, and ushort limits the
            // port to 0 to 65535. So "host:" and "host:70000" both fail.
            if (port != null && !ushort.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out p)) return false;
            // An empty host fails, for example ":80". Uri.CheckHostName accepts DNS names and IPv4
            // or IPv6 literals, and rejects anything it classifies as Unknown.
            return host.Length > 0 && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }
    }
}
