using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoLix.Tests
{
    // The launcher's window in this process (GDI mode), for jobs whose only way in is its controls.
    public sealed class Gdi : IDisposable
    {
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "zl-gdi-" + Guid.NewGuid().ToString("N"));
        public LauncherMain Form;
        // Mono's WindowsFormsSynchronizationContext posts every await's continuation to the first UI
        // thread it met, so all windows of this process live on one shared UI thread.
        static Control host;

        static Gdi()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
            Environment.SetEnvironmentVariable("WEBVIEW2_STANDIN", "0");
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "settings.json"), "{\"host\":\"127.0.0.1\"}");
            var ready = new ManualResetEventSlim();
            Control c = null;
            var t = new Thread(() => { c = new Control(); c.CreateControl(); ready.Set(); Application.Run(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            ready.Wait();
            host = c;
        }

        public Gdi(params string[] args)
        {
            var shown = new ManualResetEventSlim();
            host.Invoke((MethodInvoker)(() => { Form = new LauncherMain(args); Form.Shown += delegate { shown.Set(); }; Form.Show(); }));
            shown.Wait(30000);
        }

        public T Get<T>(string field) { return Ui(() => (T)typeof(LauncherMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form)); }

        public T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }

        public void Ui(Action a) { Form.Invoke(a); }

        // Raises a control's Click as a user's click does.
        public void Click(Control c) { Ui(() => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty })); }

        public bool Until(Func<bool> cond, int ms = 20000)
        {
            for (var until = DateTime.UtcNow.AddMilliseconds(ms); DateTime.UtcNow < until; Thread.Sleep(100)) if (Ui(cond)) return true;
            return false;
        }

        public void Dispose() { try { Ui(() => Form.Close()); } catch { } }
    }
}
