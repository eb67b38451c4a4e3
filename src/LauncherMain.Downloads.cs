/*
 * Loads server status and news, checks for a newer launcher version and installs it, and declares
 * WinMM structures for recording sound. Status and news come as JSON and are either sent to the
 * web page as a single message or built into WinForms panels that are added on the UI thread
 * through Invoke. Both install paths download and extract a zip and write a batch script that
 * replaces the program files after this process exits. That script kills running instances, copies
 * the files over the executable's folder, restarts it and deletes itself. DownloadString is the
 * shared HTTP helper.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace ZalnoLix
{
    public partial class LauncherMain : Form
    {
        // ── ПРОВЕРКА СТАТУСА серверов (для вкладки главной) ──────────────
        async void LoadStatus()
        {
        // Any failure in the status part is swallowed here, so loading the news below still runs.
        try
{
        string json = null;
        // The bases are tried in order, and the first one that answers supplies the status.
        string[] statusBases = Hosted(new string[4]{"http://192.168.0.193:8210/","http://203.0.113.10/","http://203.0.113.10:8000/","https://launcher.example/"});
        foreach (string statusBase in statusBases)
        {
        try
{
        // The ticks value makes every URL unique, so a cached answer is never reused; each base
        // that fails can cost up to 8 seconds.
        json = await DownloadString(statusBase+"api/status?t="+DateTime.UtcNow.Ticks,8000);
        // A timeout or refused connection throws and is caught below, so the loop goes on to the
        // next base.
        if (json != null) break;
}
        catch {}
        }
        // A null root or a null services array becomes an empty array, so the loops below never
        // see null.
        if (json != null) statuses = (ser.Deserialize<StatusRoot>(json)??new StatusRoot()).services??new StatusItem[0];
        else statuses = new StatusItem[0];
        // When the web page is ready, the whole list goes as one JSON message of type "servers"
        // and no WinForms controls are built.
        if (webReady) SendWeb(ser.Serialize(new {type="servers",items=statuses}));
        else
{
        // The panels are collected first and then handed over in a single Invoke, which runs
        // rows.Show on the form's UI thread.
        StatusRows rows = new StatusRows();
        rows.owner = this;
        rows.ctrls = new List<Control>();
        foreach (StatusItem service in statuses)
        {
        StatusRow entry = new StatusRow();
        entry.row = new Panel(){Width=900,Height=58,Margin=new Padding(6),BackColor=Color.FromArgb(19,19,24)};
        entry.row.Paint += new PaintEventHandler(entry.Draw);
        Label dot = new Label(){Text="●",ForeColor=(service.up?green:red),Font=new Font("Segoe UI",13),Location=new Point(14,0),Size=new Size(28,58),BackColor=Color.Transparent,TextAlign=ContentAlignment.MiddleCenter};
        Label name = new Label(){Text=service.name,ForeColor=Color.White,Font=new Font("Segoe UI",10.5F),Location=new Point(46,0),AutoSize=true,BackColor=Color.Transparent};
        Label state = new Label(){Text=(service.up?"работает":"недоступен"),ForeColor=(service.up?green:red),Font=new Font("Segoe UI",9,FontStyle.Bold),Location=new Point(760,0),AutoSize=true,BackColor=Color.Transparent};
        // Puts the state label 20 pixels from the right edge using its measured width; for
        // example, a width of 70 gives x = 900 − 70 − 20 = 810.
        state.Location=new Point(entry.row.Width-state.Width-20,0);
        entry.row.Controls.Add(dot);
        entry.row.Controls.Add(name);
        entry.row.Controls.Add(state);
        rows.ctrls.Add(entry.row);
        }
        // The note is added after every row, so it appears last.
        Label note = new Label(){Text="Все сервера работают 24/7 на Dell PowerEdge T30",ForeColor=mute,Font=new Font("Segoe UI",8.5F),Location=new Point(12,4),AutoSize=true,BackColor=Color.Transparent};
        rows.ctrls.Add(note);
        Invoke(new MethodInvoker(rows.Show));
}
}
        catch {}
        // This is a separate try, so news still loads when the status request failed, and a news
        // failure does not affect the status.
        try
{
        // News uses only baseUrl, with a 10 second limit and no fallback list.
        string newsJson = await DownloadString(baseUrl+"news.json?t="+DateTime.UtcNow.Ticks,10000);
        news = (ser.Deserialize<NewsRoot>(newsJson)??new NewsRoot()).news??new NewsItem[0];
        if (webReady) SendWeb(ser.Serialize(new {type="news",items=news}));
        else
{
        NewsCards cards = new NewsCards();
        cards.owner = this;
        cards.ctrls = new List<Control>();
        foreach (NewsItem item in news)
        {
        NewsCard card = new NewsCard();
        card.cardP = new Panel(){Width=900,Height=112,Margin=new Padding(6),BackColor=Color.FromArgb(19,19,24)};
        card.cardP.Paint += new PaintEventHandler(card.Draw);
        Label date = new Label(){Text=item.date,ForeColor=Color.FromArgb(200,165,30),Font=new Font("Consolas",8.5F),Location=new Point(18,10),AutoSize=true,BackColor=Color.Transparent};
        Label title = new Label(){Text=item.title,ForeColor=gold,Font=new Font("Segoe UI",11.5F,FontStyle.Bold),Location=new Point(18,32),AutoSize=true,BackColor=Color.Transparent};
        // The body has a fixed 850×42 size, so long text wraps and is cut at the card's height
        // instead of growing the card.
        Label body = new Label(){Text=item.text,ForeColor=Color.FromArgb(200,200,210),Font=new Font("Segoe UI",9.5F),Location=new Point(18,62),Size=new Size(850,42),BackColor=Color.Transparent};
        card.cardP.Controls.Add(date);
        card.cardP.Controls.Add(title);
        card.cardP.Controls.Add(body);
        cards.ctrls.Add(card.cardP);
        }
        Invoke(new MethodInvoker(cards.Show));
}
}
        catch {}
        }

        // ── АВТООБНОВЛЕНИЕ ЛАУНЧЕРА ───────────────────
        private sealed class UpdateDownload
        {
        /// <summary>
        /// This is the path of the already downloaded zip, and it must be set before the completion
        /// event fires.
        /// </summary>
        public string zipFile;
        public LauncherMain owner;
        public void OnCompleted(object s, AsyncCompletedEventArgs e)
        {
        // If the download failed, only a status message is shown and nothing is installed.
        if (e.Error != null) { owner.SetStatus("Ошибка обновления: "+e.Error.Message); return; }
        try
{
        string folder=Path.Combine(Path.GetTempPath(),"solnoria_upd");
        // The old folder is removed first because ExtractToDirectory throws when a target file
        // already exists.
        if (Directory.Exists(folder)) Directory.Delete(folder,true);
        ZipFile.ExtractToDirectory(zipFile,folder);
        string curPath=Application.ExecutablePath;
        string curDir=Path.GetDirectoryName(curPath);
        string bat=Path.Combine(Path.GetTempPath(),"solnoria_update.bat");
        // The script waits 2 seconds, force-kills both image names, copies the extracted tree over
        // the executable's folder, restarts it, then removes the temporary folder and itself (%~f0
        // is the script's own full path).
        File.WriteAllText(bat,
                   "@echo off\r\n"+
                   "timeout /t 2 /nobreak >nul\r\n"+
                   "taskkill /f /im ZalnoLix.exe >nul 2>&1\r\n"+
                   "taskkill /f /im \"Solnoria Gaming Launcher.exe\" >nul 2>&1\r\n"+
                   "timeout /t 1 /nobreak >nul\r\n"+
                   "xcopy /y /e \""+folder+"\\*\" \""+curDir+"\\\" >nul\r\n"+
                   "start \"\" \""+curPath+"\"\r\n"+
                   "rd /s /q \""+folder+"\"\r\n"+
                   "del \"%~f0\"\r\n");
        var startInfo=new ProcessStartInfo(bat){CreateNoWindow=true,UseShellExecute=false};
        Process.Start(startInfo);
        // Exiting releases the executable's files, so xcopy can overwrite them.
        Application.Exit();
}
        catch (Exception ex) { owner.SetStatus("Ошибка обновления: "+ex.Message); }
        }
        }

        /// <summary>
        /// Returns the body decoded as UTF-8 whatever charset the server declares; a failure
        /// throws, so callers wrap it in try.
        /// </summary>
        async Task<string> DownloadString(string url,int timeoutMs)
        {
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
        request.Timeout=timeoutMs;
        request.ReadWriteTimeout=timeoutMs;
        // A null proxy skips the system proxy lookup.
        request.Proxy=null;
        request.AutomaticDecompression=DecompressionMethods.GZip;
        // Timeout does not cover an asynchronous request, so the wait for the answer is cut here.
        Task<WebResponse> answer = request.GetResponseAsync();
        // Abort makes the pending task fail, so the await below throws instead of waiting forever.
        if (await Task.WhenAny(answer,Task.Delay(timeoutMs)) != answer) request.Abort();
        WebResponse response = await answer;
        using (Stream stream = response.GetResponseStream())
        using (MemoryStream memoryStream = new MemoryStream())
        {
        // The copy reads synchronously, and each read is limited by ReadWriteTimeout.
        stream.CopyTo(memoryStream);
        return Encoding.UTF8.GetString(memoryStream.ToArray());
        }
        }

        // ════════════════════════════════════════════════════════════════
        //  РАННИЙ АПДЕЙТЕР (перед запуском) — скачивает zip, закрывает
        //  ВСЕ экземпляры, ставит обновление и запускает новую версию
        // ════════════════════════════════════════════════════════════════
        async Task EarlyUpdate()
        {
        // This stays empty when no base returns a version, and then no update is made.
        string latest="";
        foreach (string @base in bases)
        {
        try
{
        // A leading byte-order mark is removed so the parser starts at the JSON text.
        string versionJson=DownloadStringSync(@base+"launcher-version.json?t="+DateTime.UtcNow.Ticks,4000).TrimStart('\uFEFF');
        Dictionary<string,object> d=ser.Deserialize<Dictionary<string,object>>(versionJson);
        // The first base whose JSON contains a "version" key wins, and its value is compared as a
        // string.
        if (d.ContainsKey("version")) { latest=d["version"].ToString(); break; }
}
        catch {}
        }
        // Any version that differs from VERSION starts the update, not only a higher one.
        if (string.IsNullOrEmpty(latest) || latest==VERSION) return;
        UpdForm upd=new UpdForm(latest);
        upd.Show();
        try
{
        WebClient client = new WebClient();
        client.Proxy=null;
        client.DownloadProgressChanged+=delegate(object s,DownloadProgressChangedEventArgs e)
        {
        MethodInvoker mi=delegate(){upd.SetPct(e.ProgressPercentage,"Загрузка "+latest+" — "+e.ProgressPercentage+"%");};
        // If Invoke fails, for example because the window is gone, that progress report is
        // dropped.
        try { upd.Invoke(mi); } catch {}
        };
        // The version is part of the zip name, so downloads of different versions do not overwrite
        // each other.
        string zipFile = Path.Combine(Path.GetTempPath(),"solnoria_early_"+latest+".zip");
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        // The completion event is turned into an awaitable task whose result is false on error.
        client.DownloadFileCompleted += delegate(object s,AsyncCompletedEventArgs e){ done.TrySetResult(e.Error==null); };
        client.DownloadFileAsync(new Uri(baseUrl+"launcher/ZalnoLix-"+latest+".zip?v="+VERSION),zipFile);
        // If the download fails, the window closes and the current version keeps starting.
        if (!await done.Task) { upd.Close(); return; }
        upd.SetPct(100,"Распаковка...");
        string folder=Path.Combine(Path.GetTempPath(),"solnoria_early_upd");
        if (Directory.Exists(folder)) Directory.Delete(folder,true);
        ZipFile.ExtractToDirectory(zipFile,folder);
        string curPath = Application.ExecutablePath;
        string curDir = Path.GetDirectoryName(curPath);
        string bat = Path.Combine(Path.GetTempPath(),"solnoria_early.bat");
        // This is the same script as in UpdateDownload but with a 1 second first wait and its own
        // temporary names, so the two never share files.
        File.WriteAllText(bat,
                   "@echo off\r\n"+
                   "timeout /t 1 /nobreak >nul\r\n"+
                   "taskkill /f /im ZalnoLix.exe >nul 2>&1\r\n"+
                   "taskkill /f /im \"Solnoria Gaming Launcher.exe\" >nul 2>&1\r\n"+
                   "timeout /t 1 /nobreak >nul\r\n"+
                   "xcopy /y /e \""+folder+"\\*\" \""+curDir+"\\\" >nul\r\n"+
                   "start \"\" \""+curPath+"\"\r\n"+
                   "rd /s /q \""+folder+"\"\r\n"+
                   "del \"%~f0\"\r\n");
        upd.SetPct(100,"Перезапуск...");
        ProcessStartInfo startInfo=new ProcessStartInfo(bat){CreateNoWindow=true,UseShellExecute=false};
        Process.Start(startInfo);
        // Exiting frees the files for the script's xcopy.
        Application.Exit();
}
        catch { try{upd.Close();}catch{} }
        }

        // ── WinMM для записи звука с микрофона ──────────────────────
        struct WAVEFORMATEX { public short wFormatTag,nChannels; public int nSamplesPerSec,nAvgBytesPerSec; public short nBlockAlign,wBitsPerSample,cbSize; }
        /// <summary>
        /// The fields are declared in WinMM's WAVEHDR order because the struct is laid out as
        /// declared when it is passed to native code.
        /// </summary>
        struct WAVEHDR { public IntPtr lpData; public int dwBufferLength,dwBytesRecorded; public IntPtr dwUser; public int dwFlags,dwLoops,lpNext,reserved; }
    }
}
