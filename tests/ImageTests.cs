/*
 * Drives PINsafeImage controls against the two PINsafeServer processes of the shared StandIn
 * fixture and a one-off listener. The tests check that each image type arrives, that failures come
 * out through ImageError, and that another server is tried only when none is named. They also
 * check that Settings survive save, load, export, import and delete. Show is the common path: it
 * builds a control, refreshes it and pumps window messages until its picture box has an image, an
 * error arrives, or 15 seconds pass.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CydaLix.PINsafeImage;
using CydaLix.PINsafeTools;
using Xunit;

namespace Security.Tests
{
    [Collection("StandIn")]
    public class ImageTests
    {
        /// <summary>
        /// Its Log holds every console line both servers have written since start, each prefixed
        /// with the server's port.
        /// </summary>
        private readonly StandIn standIn;

        public ImageTests(StandIn standIn)
        {
            this.standIn = standIn;
        }

        /// <summary>
        /// Refreshes a new control and waits for its image or its error.
        /// </summary>
        private static Exception Show(Settings settings, ImageType type, string serverName, out PictureBox box)
        {
            Exception error = null;
            PINsafeImage image = new PINsafeImage(settings);
            // Subscribed before RefreshImage so an error raised during the refresh is still seen;
            // the lambda sets the local that the wait loop polls.
            image.ImageError += (s, e) => error = e.GetException();
            image.ServerName = serverName;
            image.ImageType = type;
            image.RefreshImage();
            box = (PictureBox)image.Controls[0];
            Stopwatch watch = Stopwatch.StartNew();
            // On a timeout both stay null, so it is the caller's image assertion that fails.
            while (box.Image == null && error == null && watch.ElapsedMilliseconds < 15000)
            {
                // Runs the window messages queued for this thread, which nothing else does while
                // the test waits here.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return error;
        }

        [Fact]
        public void ShowsEachImageTypeOfTheServer()
        {
            // Each type must give an image 300 pixels wide, the width PINsafeServer draws; the log
            // checks show that the index and request paths of port 18081 were called for alice.
            foreach (ImageType type in new[] { ImageType.TURing, ImageType.Index, ImageType.StringRequest })
            {
                PictureBox box;
                Assert.Null(Show(StandIn.For(StandIn.Port), type, null, out box));
                Assert.Equal(300, box.Image.Width);
            }
            Assert.Contains(StandIn.Port + " GET /pinsafe/index user=alice", standIn.Log);
            Assert.Contains(StandIn.Port + " Security string for alice: ", standIn.Log);
            // After only constructing a control with empty settings, the process-wide protocol set
            // is expected to be without SSL 3.
            new PINsafeImage(new Settings());
            Assert.False(ServicePointManager.SecurityProtocol.HasFlag(SecurityProtocolType.Ssl3));
        }

        [Fact]
        public void AnswerThatIsNoImageRaisesImageError()
        {
            // Answers a single request with HTML, so the control receives a response that is not
            // an image.
            HttpListener page = new HttpListener();
            page.Prefixes.Add("http://127.0.0.1:18083/");
            page.Start();
            page.BeginGetContext(r =>
            {
                HttpListenerResponse response = page.EndGetContext(r).Response;
                byte[] body = Encoding.UTF8.GetBytes("<html>Sign in</html>");
                response.OutputStream.Write(body, 0, body.Length);
                response.Close();
            }, null);
            PictureBox box;
            Exception error = Show(StandIn.For(18083), ImageType.TURing, null, out box);
            page.Close();
            Assert.IsType<ArgumentException>(error);
            Assert.Null(box.Image);
        }

        [Fact]
        public void RollsOverToTheNextServerWhenOneIsDown()
        {
            PictureBox box;
            // The first server refuses connections; with no server named, here an empty string,
            // the image must come from the second.
            Assert.Null(Show(StandIn.For(StandIn.DeadPort, StandIn.BackupPort), ImageType.TURing, "", out box));
            Assert.NotNull(box.Image);
        }

        [Fact]
        public void NamedServerThatIsDownRaisesImageErrorWithoutRollover()
        {
            PictureBox box;
            // Naming the dead server, S18089, must fail with its WebException instead of falling
            // back to S18082.
            Assert.IsType<System.Net.WebException>(Show(StandIn.For(StandIn.DeadPort, StandIn.BackupPort), ImageType.TURing, "S" + StandIn.DeadPort, out box));
            Assert.Null(box.Image);
        }

        [Fact]
        public void UnknownUserRaisesImageErrorAfterTryingEveryServer()
        {
            Settings settings = StandIn.For(StandIn.Port, StandIn.BackupPort);
            // mallory is not on the servers' command lines, so each answers 403; the error must
            // come only after the backup server was asked too.
            settings.Username = "mallory";
            PictureBox box;
            Assert.IsType<System.Net.WebException>(Show(settings, ImageType.TURing, null, out box));
            Assert.Contains(StandIn.BackupPort + " GET /pinsafe/image user=mallory", standIn.Log);
        }

        [Fact]
        public void SettingsRoundTripThroughRegistryAndFileAndDeleteEmptiesThem()
        {
            Settings settings = StandIn.For(StandIn.Port, StandIn.BackupPort);
            settings.CloseDelay = 7;
            settings.ProgramRunType = RunType.AFTERIMAGE;
            settings.Save();
            Settings loaded = new Settings();
            loaded.Load();
            Assert.Equal(new[] { "S18081", "S18082" }, loaded.Servers.ConvertAll(s => s.Name));
            Assert.Equal(7, loaded.CloseDelay);
            Assert.Equal(RunType.AFTERIMAGE, loaded.ProgramRunType);

            string file = Path.GetTempFileName();
            loaded.ExportSettings(file);
            Settings imported = Settings.ImportSettings(file);
            Assert.Equal("127.0.0.1", imported["S18082"].Server);
            Assert.Equal("alice", imported.Username);

            // Delete must clear both the object and the stored settings, so a fresh Load finds no
            // servers and no user name.
            loaded.Delete();
            Assert.False(loaded.Configured);
            Settings after = new Settings();
            after.Load();
            Assert.Equal(0, after.ServerCount);
            Assert.Null(after.Username);
        }

        [Fact]
        public void SettingsRules()
        {
            Settings settings = new Settings();
            Assert.False(settings.Configured);
            Assert.Equal(1.0, settings.ImageScale);
            settings.ProgramArguments = null;
            Assert.Equal("", settings.ProgramArguments);
            settings.Servers.Add(new ServerSettings { Name = "empty" });
            Assert.False(settings.Configured);
            settings.Servers.Add(new ServerSettings { Name = "a", Server = "host", Port = "443", Path = "/pinsafe/", SslEnabled = true });
            Assert.True(settings.Configured);
            Assert.True(settings.Contains("a"));
            Assert.False(settings.Contains("b"));
            Assert.Equal(ServerType.DIRECT, settings["a"].ConnectionType);
            // settings[1] is the second server added; after SSL and path are cleared, 443 stays in
            // the http URL.
            Assert.Equal("https://host:443/pinsafe/image", settings[1].ImageUrl);
            settings[1].SslEnabled = false;
            settings[1].Path = "";
            Assert.Equal("http://host:443/index", settings[1].IndexUrl);
        }
    }
}
