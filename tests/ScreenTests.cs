/*
 * Starts a launcher and turns on screen sharing for a new room, then polls the server's screen URL
 * until a JPEG arrives and checks its size. It then turns sharing off and posts its own three
 * bytes, which must stay the room's latest frame because the launcher sends nothing more.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using Xunit;

namespace ZalnoLix.Tests
{
    [Collection("server")]
    public class ScreenTests
    {
        /// <summary>
        /// Returns null on any WebException, for example an error status before the first frame
        /// exists; a null Proxy keeps requests on loopback.
        /// </summary>
        static byte[] Frame(string url)
        {
            try { using (var wc = new WebClient { Proxy = null }) return wc.DownloadData(url); } catch (WebException) { return null; }
        }

        [Fact]
        public void SharingSendsScreenFramesUntilOff()
        {
            // A fresh room name keeps frames from other runs from matching.
            string room = "r" + Guid.NewGuid().ToString("N"), url = "http://127.0.0.1/api/screen/" + room;
            using (var l = new Launcher())
            {
                // Waiting for the ver message first makes sure the launcher is up before the share
                // command.
                l.Next("ver");
                l.Send(new { cmd = "scrshare", on = true, room });
                byte[] jpg = null;
                // The loop tries up to 100 times, 200 ms apart, so the launcher has about 20
                // seconds to send its first frame.
                for (int i = 0; i < 100 && (jpg = Frame(url)) == null; i++) Thread.Sleep(200);
                Assert.NotNull(jpg);
                using (var img = Image.FromStream(new MemoryStream(jpg))) Assert.Equal(new Size(1600, 1000), img.Size); // the Xvfb screen of tests/run
                l.Send(new { cmd = "scrshare", on = false, room });
                Thread.Sleep(1000);
                // A frame of our own in the room stays the latest when the launcher sends no more.
                using (var wc = new WebClient { Proxy = null }) wc.UploadData(url, "POST", new byte[] { 1, 2, 3 });
                Thread.Sleep(1500);
                Assert.Equal(new byte[] { 1, 2, 3 }, Frame(url));
            }
        }
    }
}
