/*
 * Checks startup. The window must fill its library from the server. The launcher process must
 * answer ready with the manifest, the version and a signed-out auth message, and must keep working
 * after unknown or malformed commands until close ends it.
 */
using System.Collections;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ZalnoLix.Tests
{
    [Collection("server")]
    public class StartTests
    {
        [Fact]
        public void GdiWindowFillsLibraryFromServer()
        {
            using (var w = new Gdi())
            {
                var list = w.Get<ListBox>("gameList");
                Assert.True(w.Until(() => list.Items.Count > 0));
                // The first list entry must be the first game the server lists, with the id
                // nebula.
                Assert.Equal("nebula", w.Ui(() => ((GameInfo)list.Items[0]).id));
                Assert.True(w.Ui(() => w.Get<Panel>("pageLib").Visible));
            }
        }

        [Fact]
        public void ReadyGivesLibraryVersionAndSignedOutSession()
        {
            using (var l = new Launcher())
            {
                l.Send(new { cmd = "ready" });
                // Init sends the library again once it has loaded, when "ready" came first.
                var manifest = l.Next("manifest", m => ((ICollection)m["games"]).Count > 0);
                Assert.Contains("nebula", ((IEnumerable)manifest["games"]).Cast<System.Collections.Generic.Dictionary<string, object>>().Select(g => (string)g["id"]));
                Assert.Equal("3.1.0", l.Next("ver")["ver"]);
                var auth = l.Next("auth");
                // A new process has no session, so auth must report ok false.
                Assert.False((bool)auth["ok"]);
            }
        }

        [Fact]
        public void UnknownAndMalformedCommandsAreIgnored()
        {
            using (var l = new Launcher())
            {
                l.Send(new { cmd = "nosuchcommand" });
                // A raw string that is not JSON goes out as it is; the launcher must neither
                // answer it nor stop.
                l.Send("{not json");
                l.Send(new { cmd = "dragstart" });
                l.Send(new { cmd = "voicetoken" });
                // This reply proves commands are still handled after the bad ones.
                Assert.Equal("", l.Next("vctoken")["token"]);
                l.Send(new { cmd = "close" });
                // Close must end the process within 15 seconds.
                Assert.True(l.WaitExit(15000));
            }
        }
    }
}
