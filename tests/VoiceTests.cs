/*
 * Two launchers sign up new users and join one voice room. The tests check the member lists, that
 * audio the second launcher reads from a generated WAV reaches the first launcher byte for byte,
 * that muting stops the audio and that leaving updates the members. A signed-out join must be
 * refused with an error and no member list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace ZalnoLix.Tests
{
    [Collection("server")]
    public class VoiceTests
    {
        /// <summary>
        /// Turns a message's members list into an array so whole lists can be compared in order.
        /// </summary>
        static string[] Members(Dictionary<string, object> m) { return ((IEnumerable)m["members"]).Cast<string>().ToArray(); }

        static string SignIn(Launcher l)
        {
            // Eight hex characters of a GUID give each run new user names that cannot clash with
            // accounts already on the server.
            string user = "vc" + Guid.NewGuid().ToString("N").Substring(0, 8);
            l.Send(new { cmd = "authregister", user = user, pass = "pw" });
            Assert.True((bool)l.Next("auth")["ok"]);
            return user;
        }

        // 0.6 s of a 16 kHz mono 16-bit sine, with its RIFF header; returns the samples' bytes.
        static byte[] WriteWav(string file)
        {
            // 19200 bytes are 9600 samples of 2 bytes each, which is 0.6 s at 16000 samples a
            // second.
            var pcm = new byte[19200];
            for (int i = 0; i < pcm.Length / 2; i++)
            {
                // This is a 440 Hz tone with a peak of 12000, well inside the range of a short.
                short s = (short)(12000 * Math.Sin(i * 2 * Math.PI * 440 / 16000));
                // Each sample is written low byte first, the little-endian order a WAV uses.
                pcm[2 * i] = (byte)s; pcm[2 * i + 1] = (byte)(s >> 8);
            }
            using (var w = new BinaryWriter(File.Create(file)))
            {
                // The RIFF size is 36 header bytes plus the data: 36 + 19200 = 19236.
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + pcm.Length); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The byte rate of 32000 is 16000 samples a second times a block align of 2 bytes.
                w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(pcm.Length); w.Write(pcm);
            }
            return pcm;
        }

        [Fact]
        public void TwoLaunchersTalkInOneRoomMuteAndLeave()
        {
            string wav = Path.Combine(Path.GetTempPath(), "zl-voice-" + Guid.NewGuid().ToString("N") + ".wav");
            byte[] pcm = WriteWav(wav);
            using (var l1 = new Launcher())
            using (var l2 = new Launcher(env: new Dictionary<string, string> { { "WINMM_STANDIN_WAV", wav } }))
            {
                // A room named after u1 is new on each run, so no other members are in it.
                string u1 = SignIn(l1), u2 = SignIn(l2), room = "room-" + u1;
                l1.Send(new { cmd = "vcjoin", room = room });
                Assert.Equal(new[] { u1 }, Members(l1.Next("vcmembers")));
                l2.Send(new { cmd = "vcjoin", room = room });
                Assert.Equal(new[] { u1, u2 }, Members(l2.Next("vcmembers")));
                // l1 may first get a one-member message; the predicate waits for the one that
                // includes u2.
                Assert.Equal(new[] { u1, u2 }, Members(l1.Next("vcmembers", m => Members(m).Length == 2)));

                // l2's microphone read the WAV from its start; l1 hears those samples in order.
                var heard = new List<byte>();
                // Chunks need not end on the WAV's end, so collection goes past it and only the
                // first pcm.Length bytes are compared.
                while (heard.Count < pcm.Length)
                {
                    var a = l1.Next("vcaudio");
                    Assert.Equal(u2, a["from"]);
                    heard.AddRange(Convert.FromBase64String((string)a["b64"]));
                }
                Assert.Equal(pcm, heard.Take(pcm.Length).ToArray());

                // Muted, l2 sends nothing: at most what was already on its way still arrives.
                l2.Send(new { cmd = "vcmute", state = true });
                int late = 0;
                while (late < 20 && l1.Comes("vcaudio", 1000)) late++;
                // Up to 5 late chunks are tolerated; 20 checks that each wait a second bound the
                // loop.
                Assert.InRange(late, 0, 5);

                l2.Send(new { cmd = "vcleave" });
                // After l2 leaves, l1 must get a member list that holds only u1.
                Assert.Equal(new[] { u1 }, Members(l1.Next("vcmembers")));
            }
            // The WAV is deleted only after the using block has disposed both launchers.
            File.Delete(wav);
        }

        [Fact]
        public void SignedOutJoinIsRefused()
        {
            using (var l = new Launcher())
            {
                l.Send(new { cmd = "vcjoin", room = "lobby" });
                Assert.Equal("Войди в аккаунт", l.Next("vcerr")["err"]);
                // Two seconds with no vcmembers show that the refused join added nobody.
                Assert.False(l.Comes("vcmembers", 2000));
            }
        }
    }
}
