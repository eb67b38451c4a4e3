/*
 * Connects the launcher to a voice room, relays voice traffic between a WebSocket and the embedded
 * page, uploads files and handles sign-in against a list of servers. Each network method walks the
 * list returned by Hosted in order, swallows the failure of one entry and moves to the next, so
 * the first server that answers wins. Results reach the page only as JSON messages passed to
 * SendWeb through Invoke. The voice methods share vws, voiceOn and vQueue: voiceOn keeps both
 * loops alive, and VoiceConnect must open vws before VoiceRecvLoop can read from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        private async Task VoiceConnect(string room)
        {
            // The previous socket is disposed before each attempt, so a failed try never leaves an
            // old connection in vws; on success the join message carrying room and authToken is
            // sent before the receive loop and microphone start, and the method returns at once.
            string[] urls = Hosted(new string[] { "ws://192.168.0.193/voice", "ws://203.0.113.47/voice" });
            foreach (string url in urls)
            {
                try
                {
                    if (vws != null) vws.Dispose();
                    vws = new ClientWebSocket();
                    await vws.ConnectAsync(new Uri(url), CancellationToken.None);
                    byte[] join = Encoding.UTF8.GetBytes(ser.Serialize(new { a = "join", room = room, token = authToken }));
                    await vws.SendAsync(new ArraySegment<byte>(join), WebSocketMessageType.Text, true, CancellationToken.None);
                    VoiceRecvLoop();
                    VoiceOpenMic();
                    return;
                }
                catch
                {
                }
            }

            // Reached only when every address failed; Invoke may throw if the form's handle is
            // gone, so the error report is guarded and voiceOn is still cleared afterwards.
            try
            {
                Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "vcerr", err = "Сервер звонков недоступен" }))));
            }
            catch
            {
            }

            voiceOn = false;
        }

        /// <summary>
        /// Runs as a fire-and-forget loop until voiceOn is cleared, the socket stops being open, a
        /// Close frame arrives or any receive or parse error occurs, which ends the loop silently.
        /// </summary>
        private async void VoiceRecvLoop()
        {
            // One 256 KiB buffer is reused for every frame; each branch copies what it needs out
            // of it before the next receive overwrites it.
            byte[] buffer = new byte[262144];
            while (voiceOn && vws != null && vws.State == WebSocketState.Open)
            {
                try
                {
                    WebSocketReceiveResult received = await vws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (received.MessageType == WebSocketMessageType.Close)
                    {
                        voiceOn = false;
                        return;
                    }

                    if (received.MessageType == WebSocketMessageType.Text)
                    {
                        string json = Encoding.UTF8.GetString(buffer, 0, received.Count);
                        Dictionary<string, object> msg = ser.Deserialize<Dictionary<string, object>>(json);
                        // Only two text actions are forwarded: "members" becomes vcmembers, with
                        // an empty array if the list is absent, and "err" becomes vcerr; any other
                        // action is ignored.
                        if (msg != null && msg.ContainsKey("a") && msg["a"].ToString() == "members")
                            Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "vcmembers", members = msg.ContainsKey("members") ? msg["members"] : new object[0] }))));
                        else if (msg != null && msg.ContainsKey("a") && msg["a"].ToString() == "err")
                            Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "vcerr", err = msg.ContainsKey("err") ? msg["err"].ToString() : "" }))));
                    }
                    else if (received.MessageType == WebSocketMessageType.Binary && received.Count > 3)
                    {
                        // Binary frame layout: byte 0 is skipped, byte 1 holds the sender name
                        // length n, the next n bytes are the UTF-8 name and the rest is audio. For
                        // Count 100 and n 5, the name is bytes 2 to 6 and 93 audio bytes are
                        // copied from offset 7.
                        int nameLength = buffer[1];
                        string from = Encoding.UTF8.GetString(buffer, 2, nameLength);
                        byte[] audio = new byte[received.Count - 2 - nameLength];
                        Buffer.BlockCopy(buffer, 2 + nameLength, audio, 0, audio.Length);
                        string b64 = Convert.ToBase64String(audio);
                        Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "vcaudio", from = from, b64 = b64 }))));
                    }
                }
                catch
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Drains vQueue while voiceOn is set, polling every 100 ms while the socket is not open
        /// and every 20 ms while the queue is empty; a packet whose send fails is dropped rather
        /// than requeued.
        /// </summary>
        private async void VoiceSendLoop()
        {
            while (voiceOn)
            {
                if (vws == null || vws.State != WebSocketState.Open)
                {
                    await Task.Delay(100);
                    continue;
                }

                byte[] packet;
                if (vQueue.TryDequeue(out packet))
                {
                    try
                    {
                        await vws.SendAsync(new ArraySegment<byte>(packet), WebSocketMessageType.Binary, true, CancellationToken.None);
                    }
                    catch
                    {
                    }
                }
                else
                {
                    await Task.Delay(20);
                }
            }
        }

        /// <summary>
        /// Runs on a worker thread because HttpWebRequest blocks, and returns true only when some
        /// server answers the upload with status 200; a file whose size cannot be read fails before
        /// any server is tried.
        /// </summary>
        private async Task<bool> SubmitFile(string file, string sid, string name, string token)
        {
            return await Task.Run(() =>
            {
                long total = 0L;
                try
                {
                    total = new FileInfo(file).Length;
                }
                catch
                {
                    return false;
                }

                string[] servers = Hosted(new string[] { "http://192.168.0.193:8000", "http://203.0.113.47", "http://203.0.113.47:8000", "https://games-portal.example" });
                foreach (string server in servers)
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server + "/api/submit/file");
                        request.Method = "POST";
                        request.Proxy = null;
                        // Both timeouts are 30 minutes, and with ContentLength set and write
                        // buffering off the file is streamed in chunks instead of being held in
                        // memory.
                        request.Timeout = 1800000;
                        request.ReadWriteTimeout = 1800000;
                        request.Headers["x-token"] = token;
                        request.Headers["x-sid"] = sid;
                        request.Headers["x-filename"] = name;
                        request.ContentLength = total;
                        request.AllowWriteStreamBuffering = false;
                        // Each server attempt reopens the file and sends it from the start, so a
                        // failure halfway through an upload restarts the whole upload on the next
                        // address.
                        using (FileStream input = File.OpenRead(file))
                        using (Stream output = request.GetRequestStream())
                        {
                            byte[] chunk = new byte[262144];
                            long sent = 0L;
                            int lastPct = -1;
                            int read;
                            while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
                            {
                                output.Write(chunk, 0, read);
                                sent += read;
                                int pct = total > 0L ? (int)(sent * 100L / total) : 100;
                                // Progress is reported only when the tens digit rises; lastPct
                                // starts at -1, which integer division turns into 0, so nothing is
                                // reported below 10 percent. A 1,000,000-byte file sent in
                                // 262,144-byte chunks reports 26, 52, 78 and 100.
                                if (pct / 10 > lastPct / 10)
                                {
                                    try
                                    {
                                        Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "submitprog", pct = pct, name = name }))));
                                    }
                                    catch
                                    {
                                    }

                                    lastPct = pct;
                                }
                            }
                        }

                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        {
                            return response.StatusCode == HttpStatusCode.OK;
                        }
                    }
                    catch
                    {
                    }
                }

                return false;
            });
        }

        /// <summary>
        /// Posts the JSON body to /api/auth/ plus path and returns the first response text any
        /// server gives; GetResponse throws on error statuses, so those servers are skipped, and
        /// "{}" comes back when none answered.
        /// </summary>
        private async Task<string> AuthPost(string path, string jsonBody)
        {
            string result = null;
            await Task.Run(() =>
            {
                string[] servers = Hosted(new string[] { "http://192.168.0.193:8000", "http://203.0.113.47", "http://203.0.113.47:8000", "https://games-portal.example" });
                foreach (string server in servers)
                {
                    try
                    {
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(server + "/api/auth/" + path);
                        request.Method = "POST";
                        request.ContentType = "application/json";
                        request.Timeout = 8000;
                        request.Proxy = null;
                        byte[] body = Encoding.UTF8.GetBytes(jsonBody);
                        request.ContentLength = body.Length;
                        using (Stream output = request.GetRequestStream())
                        {
                            output.Write(body, 0, body.Length);
                        }

                        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                        using (Stream input = response.GetResponseStream())
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            input.CopyTo(buffer);
                            result = Encoding.UTF8.GetString(buffer.ToArray());
                        }

                        return;
                    }
                    catch
                    {
                    }
                }
            });
            return result ?? "{}";
        }

        /// <summary>
        /// The reply is treated as successful only when "ok" holds a boolean true; a non-boolean
        /// value throws and is swallowed, so no message reaches the page.
        /// </summary>
        private async void AuthRequest(string path, string jsonBody, bool saveSession)
        {
            Dictionary<string, object> reply = ParseReply(await AuthPost(path, jsonBody));
            try
            {
                bool ok = reply.ContainsKey("ok") && (bool)reply["ok"];
                string user = reply.ContainsKey("user") ? reply["user"].ToString() : "";
                // The token and user are stored and written to the session file only on success
                // with saveSession set, and only saveSession calls report the outcome to the page.
                if (ok && saveSession && reply.ContainsKey("token"))
                {
                    authToken = reply["token"].ToString();
                    authUser = user;
                    Directory.CreateDirectory(Path.GetDirectoryName(SessionFile()));
                    File.WriteAllText(SessionFile(), ser.Serialize(new { token = authToken, user = authUser }));
                }

                string err = ok ? "" : reply.ContainsKey("err") ? reply["err"].ToString() : "Ошибка";
                if (saveSession) Invoke((MethodInvoker)(() => SendWeb(ser.Serialize(new { type = "auth", ok = ok, user = ok ? user : "", err = err }))));
            }
            catch
            {
            }
        }

        /// <summary>
        /// A missing session file or one without a token reports signed-out straight away.
        /// </summary>
        private async void RestoreSession()
        {
            try
            {
                if (!File.Exists(SessionFile()))
                {
                    SendWeb(ser.Serialize(new { type = "auth", ok = false, user = "", err = "" }));
                    return;
                }

                Dictionary<string, object> saved = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionFile()));
                if (!saved.ContainsKey("token"))
                {
                    SendWeb(ser.Serialize(new { type = "auth", ok = false, user = "", err = "" }));
                    return;
                }

                authToken = saved["token"].ToString();
                // Posts the stored token to the first Hosted entry's /api/auth/me; the response
                // body is read and discarded, and any error here is swallowed before the check
                // below runs.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Hosted("http://203.0.113.47:8000/api/auth/me")[0]);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = 8000;
                request.Proxy = null;
                byte[] body = Encoding.UTF8.GetBytes(ser.Serialize(new { token = authToken }));
                request.ContentLength = body.Length;
                using (Stream output = request.GetRequestStream())
                {
                    output.Write(body, 0, body.Length);
                }

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (MemoryStream buffer = new MemoryStream())
                {
                    input.CopyTo(buffer);
                }
            }
            catch
            {
            }

            // Reads the session file again and passes its token, or an empty string, to CheckAuth;
            // if the file cannot be read or parsed, a signed-out auth message is sent instead.
            try
            {
                Dictionary<string, object> session = ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(SessionFile()));
                await CheckAuth(session.ContainsKey("token") ? session["token"].ToString() : "");
            }
            catch
            {
                SendWeb(ser.Serialize(new { type = "auth", ok = false, user = "", err = "" }));
            }
        }
    }
}
