using System.IO;
using Xunit;

namespace ZalnoLix.Tests
{
    [Collection("server")]
    public class UpdateTests
    {
        [Fact]
        public void SameVersionUpdatesNeitherAtStartNorOnRequest()
        {
            using (var l = new Launcher())
            {
                // Init's version, then CheckLauncherUpdate's: the server's 3.1.0 is the running one.
                Assert.Equal("", l.Next("ver")["latest"]);
                Assert.Equal("", l.Next("ver")["latest"]);
                l.Send(new { cmd = "update" });
                Assert.False(l.Comes("status", 3000));
                Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(l.Dir, "tmp"), "solnoria*"));
            }
        }

        // The new build sits unpacked in the temp folder, and the script copies it over the exe's folder and restarts the exe.
        static void Unpacked(Launcher l, string folder, string script)
        {
            string unpacked = Path.Combine(l.Dir, "tmp", folder), text = File.ReadAllText(Path.Combine(l.Dir, "tmp", script));
            Assert.Equal("build 3.2.0", File.ReadAllText(Path.Combine(unpacked, "ZalnoLix.exe")));
            Assert.Contains("xcopy /y /e \"" + unpacked + "\\*\" \"" + l.App + "\\\"", text);
            Assert.Contains("start \"\" \"" + Path.Combine(l.App, "ZalnoLix.exe") + "\"", text);
            Assert.Contains("rd /s /q \"" + unpacked + "\"", text);
        }

        [Fact]
        public void NewerVersionIsFetchedUnpackedAndScriptedAtStartAndOnRequest()
        {
            string ov = ServerFixture.Overlay, verFile = Path.Combine(ov, "www", "launcher-version.json"), zipDir = Path.Combine(ov, "launcher");
            Directory.CreateDirectory(zipDir);
            File.WriteAllText(Path.Combine(zipDir, "ZalnoLix.exe"), "build 3.2.0");
            File.WriteAllText(verFile, "{\"version\":\"3.2.0\"}");
            try
            {
                using (var l = new Launcher())
                {
                    // The restart script cannot be started here, so the launcher carries on to its version check.
                    l.Next("ver", m => (string)m["latest"] == "3.2.0");
                    Assert.False(l.WaitExit(0));
                    Unpacked(l, "solnoria_early_upd", "solnoria_early.bat");
                    l.Send(new { cmd = "update" });
                    l.Next("status", m => ((string)m["text"]).StartsWith("Ошибка обновления")); // the script again
                    Unpacked(l, "solnoria_upd", "solnoria_update.bat");
                }
            }
            finally
            {
                File.Delete(verFile);
                Directory.Delete(zipDir, true);
            }
        }
    }
}
