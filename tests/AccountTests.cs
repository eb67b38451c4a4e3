/*
 * End-to-end tests that drive launcher processes through JSON commands on standard input and check
 * the JSON messages they print, against the one server that the "server" collection starts. Each
 * test makes fresh random user names, so runs never collide with accounts left by earlier runs.
 * Each test signs in through SignedIn and then pairs each Send with a Next for the expected reply
 * type, which skips unrelated messages. The submission test also drives Mono's file dialogs with
 * xdotool, so it needs a display and that tool on the path.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;
using D = System.Collections.Generic.Dictionary<string, object>;

namespace ZalnoLix.Tests
{
    /// <summary>
    /// Joining the "server" collection hands this class the shared ServerFixture, so the server is
    /// listening before any test here starts.
    /// </summary>
    [Collection("server")]
    public class AccountTests
    {
        /// <summary>
        /// Takes "u" plus the first ten hex digits of a new GUID, for example "u3f9a0c1b2d", so
        /// every call yields a name no earlier run has registered.
        /// </summary>
        static string Name() { return "u" + Guid.NewGuid().ToString("N").Substring(0, 10); }

        /// <summary>
        /// Reads a JSON array field as a list of its elements, whatever collection type the
        /// deserializer used for it; a missing key throws KeyNotFoundException.
        /// </summary>
        static List<object> Items(D m, string key) { return ((IEnumerable)m[key]).Cast<object>().ToList(); }

        /// <summary>
        /// Same as Items, for arrays of JSON objects; an element that is not a dictionary makes the
        /// enumeration throw InvalidCastException.
        /// </summary>
        static IEnumerable<D> Dicts(D m, string key) { return Items(m, key).Cast<D>(); }

        /// <summary>
        /// Sends, then waits for the first message of the reply type; messages of other types that
        /// arrive in between are consumed and lost, not kept for a later Next.
        /// </summary>
        static D Ask(Launcher l, object cmd, string reply) { l.Send(cmd); return l.Next(reply); }

        /// <summary>
        /// register chooses "authregister" for a new name or "authlogin" for an existing account
        /// such as admin; the assertion fails the test at once when the reply has no matching user.
        /// </summary>
        static Launcher SignedIn(string user, string pass = "pw", bool register = true)
        {
            var l = new Launcher();
            Assert.Equal(user, Ask(l, new { cmd = register ? "authregister" : "authlogin", user, pass }, "auth")["user"]);
            return l;
        }

        // Mono's file dialog, as a user fills it: the full path(s) typed into its file name box, then Enter.
        static void Pick(string title, string names)
        {
            // Two xdotool runs, each given 30 seconds: the first waits for a window whose name
            // matches title, points into it and types names with inner quotes escaped, and the
            // second presses Enter. xdotool treats title as a regular expression, which is why
            // callers escape characters like ")".
            foreach (string a in new[] { "search --sync --name " + title + " mousemove --window %1 200 100 sleep 1 type --delay 10 \"" + names.Replace("\"", "\\\"") + "\"", "key Return" })
                Process.Start(new ProcessStartInfo("xdotool", a) { UseShellExecute = false }).WaitForExit(30000);
        }

        /// <summary>
        /// Checks logout, a wrong password, a non-JSON answer and the right password in that order,
        /// then that a second launcher on the same folder comes up signed in.
        /// </summary>
        [Fact]
        public void WrongPasswordFailsRightOneSignsInAndTheSessionIsRestoredAfterRestart()
        {
            string user = Name(), dir;
            using (var l = SignedIn(user))
            {
                Assert.True((bool)Ask(l, new { cmd = "logout" }, "auth")["logout"]);
                Assert.Equal("Неверный логин или пароль", Ask(l, new { cmd = "authlogin", user, pass = "wrong" }, "auth")["err"]);
                // A page that is not JSON (as a proxy in between sends) is a failed sign-in.
                string proxied = Path.Combine(ServerFixture.Overlay, "auth", "login");
                // An HTML page at auth/login in the overlay makes the server answer sign-ins with
                // it; the finally removes it so the next sign-in reaches the real answer again.
                Directory.CreateDirectory(Path.GetDirectoryName(proxied));
                File.WriteAllText(proxied, "<html><body>Wi-Fi login</body></html>");
                // The expected error differs from the wrong-password text, so this tells an
                // unreadable answer apart from a rejected password.
                try { Assert.Equal("Ошибка", Ask(l, new { cmd = "authlogin", user, pass = "pw" }, "auth")["err"]); }
                finally { File.Delete(proxied); }
                Assert.Equal(user, Ask(l, new { cmd = "authlogin", user, pass = "pw" }, "auth")["user"]);
                // Kept so the second launcher reuses this folder and whatever session the first
                // one saved there.
                dir = l.Dir;
            }
            // The first process has been killed by now; this launcher keeps the existing
            // settings.json, and its reply to "ready" must already carry the user without any
            // sign-in command.
            using (var l = new Launcher(dir: dir))
                Assert.Equal(user, Ask(l, new { cmd = "ready" }, "auth")["user"]);
        }

        [Fact]
        public void TwoAccountsBefriendAndShareAGroup()
        {
            // Deriving the group name from a unique user name lets Single below find exactly this
            // test's group.
            string an = Name(), bn = Name(), group = "g" + an;
            using (var a = SignedIn(an))
            using (var b = SignedIn(bn))
            {
                // Searching by the exact random name must return that one name and nothing else.
                Assert.Equal(new object[] { bn }, Items(Ask(a, new { cmd = "friendssearch", q = bn }, "friendsfound"), "users"));
                Assert.True((bool)Ask(a, new { cmd = "friendsadd", nick = bn }, "friendsadded")["ok"]);
                // B sees A right after A's add, with no accept step from B.
                Assert.Equal(new object[] { an }, Items(Ask(b, new { cmd = "friendslist" }, "friendslist"), "friends"));
                Ask(b, new { cmd = "friendsremove", nick = an }, "refreshfriends");
                // After B removed A, A's list is empty too, so removal by either side clears the
                // friendship for both.
                Assert.Empty(Items(Ask(a, new { cmd = "friendslist" }, "friendslist"), "friends"));

                Ask(a, new { cmd = "gcreate", name = group }, "grefresh");
                // The id stays the raw deserialized object; it is sent back unchanged and compared
                // with Equals, so its JSON number or string type never matters.
                var id = Dicts(Ask(a, new { cmd = "glist" }, "groups"), "groups").Single(g => (string)g["name"] == group)["id"];
                Ask(b, new { cmd = "gjoin", id }, "grefresh");
                var g1 = Dicts(Ask(b, new { cmd = "glist" }, "groups"), "groups").Single(g => g["id"].Equals(id));
                // Members are expected in join order: the creator first, then the joiner.
                Assert.Equal(new object[] { an, bn }, Items(g1, "members"));
                Ask(a, new { cmd = "gdelete", id }, "grefresh");
                Assert.DoesNotContain(Dicts(Ask(a, new { cmd = "glist" }, "groups"), "groups"), g => g["id"].Equals(id));
            }
        }

        [Fact]
        public void SubmissionWithZipAndShotsIsApprovedAndItsAuthorNotified()
        {
            // The zip name contains a space to check that the typed, quoted path and the reported
            // file name both keep it.
            string author = Name(), title = "Game " + author, dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), author)).FullName;
            string zip = Path.Combine(dir, "my game.zip"), s1 = Path.Combine(dir, "s1.png"), s2 = Path.Combine(dir, "s2.png");
            // Each file is 1000 zero bytes; only names and count are checked, never contents.
            foreach (string f in new[] { zip, s1, s2 }) File.WriteAllBytes(f, new byte[1000]);
            using (var a = SignedIn(author))
            using (var m = SignedIn("admin", "admin", false))
            {
                a.Send(new { cmd = "uplzip" });
                Pick("ZIP-", zip);
                Assert.Equal("my game.zip", a.Next("uplfile")["name"]);
                a.Send(new { cmd = "uplshots" });
                // Both paths are typed quoted and space-separated in the file name box, which is
                // how the dialog takes several files.
                Pick("6\\)", "\"" + s1 + "\" \"" + s2 + "\"");
                // The count is compared as a boxed int, so it passes only when the number
                // deserializes as an int.
                Assert.Equal(2, a.Next("uplfile")["count"]);
                // The server turns down a blank title; the picked files stay for the next try.
                var refused = Ask(a, new { cmd = "submitgame", title = "  ", gexe = "Game.exe" }, "submitdone");
                Assert.Equal("False: Заполни название", refused["ok"] + ": " + refused["err"]);
                // A valid title first yields a "submitprog" with stage "start", then one per file
                // in order zip then shots, then the final "submitdone".
                Assert.Equal("start", Ask(a, new { cmd = "submitgame", title, gexe = "Game.exe" }, "submitprog")["stage"]);
                foreach (string f in new[] { "my game.zip", "s1.png", "s2.png" }) Assert.Equal(f, a.Next("submitprog")["name"]);
                Assert.True((bool)a.Next("submitdone")["ok"]);

                // The admin account is signed in with authlogin because it already exists on the
                // server.
                var sub = Dicts(Ask(m, new { cmd = "sublist" }, "submissions"), "submissions").Single(s => (string)s["title"] == title);
                Assert.Equal(3, Items(sub, "files").Count);
                Ask(m, new { cmd = "subapprove", sid = sub["sid"] }, "subrefresh");
                // The author is a brand-new account, so the approval notice is its only unread
                // one.
                Assert.Equal(1, Ask(a, new { cmd = "notifunread" }, "notifunread")["count"]);
                Assert.Equal("Твоя игра «" + title + "» одобрена модератором", Dicts(Ask(a, new { cmd = "notiflist" }, "notiflist"), "items").First()["text"]);
            }
        }

        /// <summary>
        /// After a guest sign-in, sixteen commands are sent at once; the expected replies are, in
        /// order, two "friendslist" errors, one "gerr", one "submitdone" error, an empty
        /// notification list and the logout. Any other command must answer with nothing but noise
        /// types, or the next() calls would see an unexpected message.
        /// </summary>
        [Fact]
        public void SignedOutCommandsAnswerOnlyWhereTheCodeSays()
        {
            // Message types the launcher sends on its own; next skips them so only replies to
            // commands are matched.
            var noise = new[] { "status", "manifest", "ver", "tab", "servers", "news" };
            using (var l = new Launcher())
            {
                Func<D> next = () => l.Next(null, m => !noise.Contains((string)m["type"]));
                l.Send(new { cmd = "authguest" });
                Assert.True((bool)next()["guest"]);
                foreach (string c in new[] { "friendsremove", "friendssearch", "sublist", "subapprove", "subreject", "glist", "gjoin", "gleave", "gdelete", "notifunread",
                    "friendslist", "friendsadd", "gcreate", "submitgame", "notiflist", "logout" })
                    l.Send(new { cmd = c });
                // Joining type and err into one string makes each check fail with both values
                // visible, for example "gerr: " followed by the sign-in prompt.
                foreach (string t in new[] { "friendslist", "friendslist", "gerr", "submitdone" }) { var m = next(); Assert.Equal(t + ": Войди в аккаунт", m["type"] + ": " + m["err"]); }
                Assert.Empty(Items(next(), "items"));
                Assert.True((bool)next()["logout"]);
            }
        }
    }
}
