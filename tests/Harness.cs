/*
 * Shared test plumbing: one server process for all tests and a wrapper around one launcher process
 * per test. ServerFixture starts the server once through the "server" collection, points its
 * STUB_DATA at a temporary overlay folder that tests write into, and waits until port 8000 accepts
 * connections. Launcher copies the built binaries into its own folder, runs them under mono with
 * redirected streams, queues every output line, and Next drains that queue until a matching JSON
 * message appears. Test parallelization is turned off for the whole assembly, since every test
 * shares one server port and one overlay.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalnoLix.Tests
{
    // Starts the stand-in server once for all tests.
    public sealed class ServerFixture : IDisposable
    {
        /// <summary>
        /// Found by walking up from the test binary's folder until one contains "stubs"; the server
        /// dll and the launcher's "out" folder are both located from it.
        /// </summary>
        public static readonly string Root = FindRoot();
        // The server's STUB_DATA: files a test puts here win over its data while they are there.
        public static readonly string Overlay = Path.Combine(Path.GetTempPath(), "zl-overlay-" + Guid.NewGuid().ToString("N"));
        readonly Process server;

        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public ServerFixture()
        {
            string dll = Path.Combine(Root, "stubs", "server", "bin", "Debug", "net10.0", "server.dll");
            // The overlay and its www subfolder exist before the server starts reading STUB_DATA.
            Directory.CreateDirectory(Path.Combine(Overlay, "www"));
            var psi = new ProcessStartInfo("dotnet", "\"" + dll + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["STUB_DATA"] = Overlay;
            server = Process.Start(psi);
            // Output and error are read and thrown away, so the server never stalls on a full
            // pipe.
            server.OutputDataReceived += delegate { };
            server.ErrorDataReceived += delegate { };
            server.BeginOutputReadLine(); server.BeginErrorReadLine();
            // Polls up to 100 times 200 ms apart, about 20 seconds, and returns even if the port
            // never opens; tests then fail on their own message timeouts.
            for (int i = 0; i < 100 && !Listening(8000); i++) Thread.Sleep(200);
        }

        static bool Listening(int port)
        {
            // Any connection failure, including a refused connection, counts as not listening.
            try { using (var c = new TcpClient()) { c.Connect("127.0.0.1", port); return true; } } catch { return false; }
        }

        /// <summary>
        /// Kills the server, then deletes the overlay; if the kill throws, the delete is skipped,
        /// and all errors are swallowed.
        /// </summary>
        public void Dispose() { try { server.Kill(); Directory.Delete(Overlay, true); } catch { } }
    }

    /// <summary>
    /// xUnit builds ServerFixture once for all classes marked [Collection("server")] and disposes
    /// it after the last of them.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    // One launcher process in its own folder, in web mode: commands go to its standard input,
    // the page's messages come from its standard output.
    public sealed class Launcher : IDisposable
    {
        public static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        public readonly string Dir, App;
        readonly Process p;
        /// <summary>
        /// Filled by the output handler on a pool thread and drained by Next, so lines wait here
        /// until a test asks for them.
        /// </summary>
        readonly BlockingCollection<string> lines = new BlockingCollection<string>();

        public Launcher(string settings = null, string args = "", bool web = true, Dictionary<string, string> env = null, string dir = null)
        {
            // Passing dir reuses an earlier launcher's folder, with whatever that launcher saved
            // in it.
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "zl-test-" + Guid.NewGuid().ToString("N"));
            App = Path.Combine(Dir, "app");
            string outDir = Path.Combine(ServerFixture.Root, "out");
            Directory.CreateDirectory(Path.Combine(App, "web"));
            Directory.CreateDirectory(Path.Combine(Dir, "tmp"));
            // Binaries are always overwritten, but settings.json is written only when missing, so
            // a reused folder keeps the settings a launcher saved there.
            foreach (string f in new[] { "ZalnoLix.exe", "ZalnoLix.exe.config", "libwinmm.so", "web/ui.html" })
                File.Copy(Path.Combine(outDir, f), Path.Combine(App, f), true);
            if (!File.Exists(Path.Combine(App, "settings.json")))
                File.WriteAllText(Path.Combine(App, "settings.json"), settings ?? "{\"host\":\"127.0.0.1\"}");
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(App, "ZalnoLix.exe") + "\" " + args)
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Dir
            };
            // XDG_DATA_HOME and TMPDIR inside Dir keep each launcher's data and temp files apart;
            // the env entries are applied afterwards, so they can override these, as HOME is in
            // the folder test.
            psi.EnvironmentVariables["WEBVIEW2_STANDIN"] = web ? "1" : "0";
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            psi.EnvironmentVariables["TMPDIR"] = Path.Combine(Dir, "tmp");
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            p = Process.Start(psi);
            // A null line marks the end of the stream and is not queued.
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lines.Add(e.Data); };
            p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
        }

        public void Send(object cmd) { Send(Json.Serialize(cmd)); }
        /// <summary>
        /// The flush makes the command reach the process now rather than when the buffer fills.
        /// </summary>
        public void Send(string line) { p.StandardInput.WriteLine(line); p.StandardInput.Flush(); }

        // The next message of this type (any type when null, and matching where) within the time limit; others are skipped.
        public Dictionary<string, object> Next(string type, Func<Dictionary<string, object>, bool> where = null, int ms = 30000)
        {
            // One deadline covers the whole call, so skipped messages use up the same time; each
            // wait is the time left, clamped at zero.
            var until = DateTime.UtcNow.AddMilliseconds(ms);
            string line;
            while (lines.TryTake(out line, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
            {
                Dictionary<string, object> m;
                // Lines that are not JSON, such as log output, are skipped.
                try { m = Json.Deserialize<Dictionary<string, object>>(line); } catch { continue; }
                // A line taken here that does not match is gone; no later Next can see it.
                if (m != null && m.ContainsKey("type") && (type == null || (string)m["type"] == type) && (where == null || where(m))) return m;
            }
            throw new TimeoutException("no '" + type + "' message");
        }

        // Whether a message of this type comes within the time limit.
        public bool Comes(string type, int ms) { try { Next(type, null, ms); return true; } catch (TimeoutException) { return false; } }

        public bool WaitExit(int ms) { return p.WaitForExit(ms); }

        /// <summary>
        /// Kills only a running process, then waits up to 5 seconds for it to end; any error is
        /// ignored and the folder is left in place.
        /// </summary>
        public void Dispose() { try { if (!p.HasExited) p.Kill(); p.WaitForExit(5000); } catch { } }
    }
}
