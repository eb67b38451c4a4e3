/*
 * Networking helpers of the launcher form: messages to and from the WebView2 page, a blocking
 * download, reply parsing, the launcher update check and download, voice start and stop around a
 * winmm microphone thread, and the screen-share upload tick. Page messages arrive through
 * Wv_Message into OnWebMessage, and answers go back as JSON strings through SendWeb. The voice
 * pieces share voiceOn and vQueue: VoiceStart sets the flag, VoiceOpenMic's thread fills the queue
 * while the flag holds, and VoiceStop clears it to end that thread. Failures are swallowed, which
 * leaves the current state and UI as they were.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        /// <summary>
        /// Messages sent before DoWebReady has created CoreWebView2 are dropped without error, and
        /// so is any exception thrown while posting.
        /// </summary>
        void SendWeb(string json)
        {
            try { if (wv != null && wv.CoreWebView2 != null) wv.CoreWebView2.PostWebMessageAsString(json); } catch { }
        }

        void Wv_Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            // Hands the page's string message to OnWebMessage, the same entry point the __cmds
            // poll in DoWebReady feeds.
            OnWebMessage(e.TryGetWebMessageAsString());
        }

        static string SessionFile() { return Path.Combine(appData, "session.json"); }

        /// <summary>
        /// Blocks the calling thread until the whole body has been read. A timeout, network error
        /// or non-success status reaches the caller as a WebException.
        /// </summary>
        string DownloadStringSync(string url, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // A null proxy skips the system proxy lookup, so the request goes straight to the
            // server.
            req.Proxy = null;
            using (WebResponse resp = req.GetResponse())
            using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }

        // A server's JSON reply; any other body (an HTML page from a proxy, say) reads as an empty reply.
        Dictionary<string, object> ParseReply(string json)
        {
            // The ?? covers a body of plain JSON null, which deserializes to null instead of
            // throwing.
            try { return ser.Deserialize<Dictionary<string, object>>(json) ?? new Dictionary<string, object>(); }
            catch { return new Dictionary<string, object>(); }
        }

        // A newer launcher on the server goes into latestVer, the version label and the page.
        async void CheckLauncherUpdate()
        {
            try
            {
                // The ticks query makes every request a new URL, so no cache can return an old
                // file. The BOM is trimmed so that a file saved with one still parses.
                var d = ser.Deserialize<Dictionary<string, object>>((await DownloadString(baseUrl + "launcher-version.json?t=" + DateTime.UtcNow.Ticks, 8000)).TrimStart('\uFEFF'));
                // Takes any version text that differs from VERSION, higher or lower. A failed
                // download, or a reply without a version key, leaves latestVer as it was.
                if (d.ContainsKey("version") && d["version"].ToString() != VERSION) latestVer = d["version"].ToString();
            }
            catch { }
            // Runs after a failure too, so the label shows at least the current version.
            verL.Text = "v" + VERSION + (latestVer != "" ? "  →  доступна v" + latestVer : "");
            // Before the page is up, only the GDI label is updated.
            if (webReady) SendVer();
        }

        void DoSelfUpdate(string ver)
        {
            // The zip is named by version in the temp folder, so downloading the same version
            // again writes over the same file.
            var dl = new UpdateDownload { owner = this, zipFile = Path.Combine(Path.GetTempPath(), "solnoria_upd_" + ver + ".zip") };
            var wc = new WebClient { Proxy = null };
            wc.DownloadProgressChanged += delegate(object s, DownloadProgressChangedEventArgs e) { SetStatus("Обновление " + ver + " — " + e.ProgressPercentage + "%"); };
            wc.DownloadFileCompleted += dl.OnCompleted;
            // The ?v= query carries the running VERSION. The download runs asynchronously, so this
            // method returns at once and the finished file is handled by dl.OnCompleted.
            wc.DownloadFileAsync(new Uri(baseUrl + "launcher/ZalnoLix-" + ver + ".zip?v=" + VERSION), dl.zipFile);
        }

        void VoiceStart(string room)
        {
            // The flag is set before the connection starts, and VoiceOpenMic's recording loop
            // keeps running only while it is true.
            voiceOn = true;
            // The task is only held in a local, so VoiceStart returns without waiting for the
            // connection.
            Task connect = VoiceConnect(room);
        }

        void VoiceStop()
        {
            // Clearing the flag makes the microphone thread leave its loop at its next check.
            voiceOn = false;
            // Closes only the sending side, and only on an open socket. The close is not awaited,
            // so VoiceStop also returns at once.
            try { if (vws != null && vws.State == WebSocketState.Open) vws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); } catch { }
        }

        [DllImport("winmm.dll")] static extern int waveInOpen(out IntPtr hWaveIn, int uDeviceID, ref WAVEFORMATEX lpFormat, IntPtr dwCallback, IntPtr dwInstance, int dwFlags);
        [DllImport("winmm.dll")] static extern int waveInPrepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveInAddBuffer(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveInStart(IntPtr hWaveIn);
        [DllImport("winmm.dll")] static extern int waveInReset(IntPtr hWaveIn);
        [DllImport("winmm.dll")] static extern int waveInUnprepareHeader(IntPtr hWaveIn, IntPtr lpWaveInHdr, int uSize);
        [DllImport("winmm.dll")] static extern int waveInClose(IntPtr hWaveIn);

        // Records 16 kHz 16-bit mono in 100 ms buffers; each filled buffer goes to vQueue unless muted.
        void VoiceOpenMic()
        {
            new Thread(() =>
            {
                try
                {
                    // A wFormatTag of 1 is plain PCM. The byte rate is 16000 samples × 2 bytes =
                    // 32000 per second, so each 3200-byte buffer holds 1600 samples.
                    var fmt = new WAVEFORMATEX { wFormatTag = 1, nChannels = 1, nSamplesPerSec = 16000, nAvgBytesPerSec = 32000, nBlockAlign = 2, wBitsPerSample = 16 };
                    IntPtr h;
                    // Device -1 is the winmm wave mapper, which picks the default input. With no
                    // callback and flags 0, nothing signals a filled buffer, so the loop below
                    // polls instead. If opening fails, the thread ends before anything is
                    // allocated.
                    if (waveInOpen(out h, -1, ref fmt, IntPtr.Zero, IntPtr.Zero, 0) != 0) return;
                    int size = Marshal.SizeOf(typeof(WAVEHDR));
                    // Four buffers rotate, so the device keeps recording into the others while one
                    // is being copied out.
                    IntPtr[] hdrs = new IntPtr[4];
                    for (int i = 0; i < hdrs.Length; i++)
                    {
                        hdrs[i] = Marshal.AllocHGlobal(size);
                        // The header and its data live in unmanaged memory because winmm writes
                        // into them while this thread runs, and a managed array could be moved by
                        // the GC.
                        Marshal.StructureToPtr(new WAVEHDR { lpData = Marshal.AllocHGlobal(3200), dwBufferLength = 3200 }, hdrs[i], false);
                        waveInPrepareHeader(h, hdrs[i], size);
                        waveInAddBuffer(h, hdrs[i], size);
                    }
                    waveInStart(h);
                    // next walks the buffers in the order they were queued, which is the order the
                    // device fills them.
                    for (int next = 0; voiceOn; )
                    {
                        // The header is read back from unmanaged memory on every pass, since winmm
                        // updates dwFlags and dwBytesRecorded there.
                        var hdr = (WAVEHDR)Marshal.PtrToStructure(hdrs[next], typeof(WAVEHDR));
                        // The lowest bit of dwFlags is winmm's done flag. Until it is set, the
                        // thread sleeps 10 ms and checks the same buffer again.
                        if ((hdr.dwFlags & 1) == 0) { Thread.Sleep(10); continue; }
                        byte[] pcm = new byte[hdr.dwBytesRecorded];
                        Marshal.Copy(hdr.lpData, pcm, 0, pcm.Length);
                        // While muted, the buffer is still recorded and requeued and only its
                        // audio is dropped. Empty buffers are never queued.
                        if (!voiceMuted && pcm.Length > 0) vQueue.Enqueue(pcm);
                        // The buffer is requeued only after the copy, so its data block is not
                        // refilled before it has been read.
                        waveInAddBuffer(h, hdrs[next], size);
                        next = (next + 1) % hdrs.Length;
                    }
                    // Reset stops recording and returns any buffers still queued, which has to
                    // happen before they are unprepared and freed.
                    waveInReset(h);
                    foreach (IntPtr p in hdrs)
                    {
                        waveInUnprepareHeader(h, p, size);
                        // The data pointer is read out of the header before the header itself is
                        // freed on the next line.
                        Marshal.FreeHGlobal(((WAVEHDR)Marshal.PtrToStructure(p, typeof(WAVEHDR))).lpData);
                        Marshal.FreeHGlobal(p);
                    }
                    waveInClose(h);
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        // Sends a JPEG of the screen to scrHost + "/api/screen/" + scrRoom.
        void ScrTick(object sender, EventArgs e)
        {
            // Only the primary screen is captured, at its full pixel size.
            Rectangle b = Screen.PrimaryScreen.Bounds;
            using (var bmp = new Bitmap(b.Width, b.Height))
            using (var ms = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(b.Location, Point.Empty, b.Size);
                bmp.Save(ms, ImageFormat.Jpeg);
                // ToArray copies the bytes, so the upload keeps its data after the stream is
                // disposed at the end of the using block.
                byte[] jpg = ms.ToArray();
                // An empty scrHost makes the Uri below relative, which throws, and the catch
                // swallows it.
                string url = scrHost + "/api/screen/" + scrRoom;
                // Asynchronous, so waiting uploads hold no pool threads (under mono, blocked ones starve the rest).
                try
                {
                    var wc = new WebClient { Proxy = null };
                    // Each WebClient disposes itself when its upload finishes, whether it
                    // succeeded or failed. Ticks do not wait for uploads, so a slow server can
                    // have several running at once.
                    wc.UploadDataCompleted += delegate { wc.Dispose(); };
                    wc.UploadDataAsync(new Uri(url), "POST", jpg);
                }
                catch { }
            }
        }
    }
}
