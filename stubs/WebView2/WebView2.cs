// Stand-in for the WebView2 runtime and its WinForms control (Windows only), for non-Windows builds.
// It acts as an installed runtime only when WEBVIEW2_STANDIN=1; otherwise CreateAsync throws as on a
// PC without the runtime. The page is not rendered: each line of standard input is one command the
// page would push into window.__cmds, and every message posted to the page is one line on standard output.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Deny, Allow, DenyCors }
    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, Geolocation, Notifications, OtherSensors, ClipboardRead, MultipleAutomaticDownloads, FileReadWrite, Autoplay }
    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public class CoreWebView2EnvironmentOptions { }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            if (Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN") != "1")
                throw new InvalidOperationException("WebView2 runtime is not installed");
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled, AreDevToolsEnabled, IsZoomControlEnabled, IsStatusBarEnabled, IsBuiltInErrorPageEnabled;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        public CoreWebView2WebMessageReceivedEventArgs(string message) { this.message = message; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get { return true; } }
    }

    public class CoreWebView2
    {
        // The page's command queue (window.__cmds), filled from standard input.
        readonly BlockingCollection<string> cmds = new BlockingCollection<string>();
        static readonly object outLock = new object();
        public CoreWebView2Settings Settings { get; private set; }
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;

        internal CoreWebView2()
        {
            Settings = new CoreWebView2Settings();
            Task.Run(() => { string line; while ((line = Console.In.ReadLine()) != null) if (line.Trim() != "") cmds.Add(line); });
        }

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }

        // Only the page's queue read is understood: it hands over the next command as a JSON string.
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            string cmd = "";
            if (javaScript.Contains("window.__cmds.shift()")) cmds.TryTake(out cmd);
            return Task.FromResult(new JavaScriptSerializer().Serialize(cmd ?? ""));
        }

        public void PostWebMessageAsString(string webMessageAsString)
        {
            lock (outLock) { Console.Out.WriteLine(webMessageAsString.Replace("\r", "").Replace("\n", " ")); Console.Out.Flush(); }
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        Uri source;
        public CoreWebView2 CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2();
            return Task.FromResult(true);
        }

        // Setting Source raises NavigationCompleted afterwards, on the UI thread.
        public Uri Source
        {
            get { return source; }
            set
            {
                source = value;
                Task.Delay(50).ContinueWith(t => BeginInvoke((MethodInvoker)(() => { if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs()); })));
            }
        }
    }
}
