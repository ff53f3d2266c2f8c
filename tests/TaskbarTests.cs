/*
 * Runs PINsafeTaskbar.exe under mono with command-line options and drives its forms in this
 * process. Results are checked through freshly loaded settings and through the StandIn log. The
 * constructor deletes stored settings before every test, and Taskbar returns the exit code, which
 * tests expect to be 0. Tests that open windows pump window messages themselves and only count log
 * lines written after a mark taken before the action.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using CydaLix.PINsafeTaskbar;
using CydaLix.PINsafeTools;
using Xunit;

namespace Security.Tests
{
    [Collection("StandIn")]
    public class TaskbarTests
    {
        private readonly StandIn standIn;

        public TaskbarTests(StandIn standIn)
        {
            this.standIn = standIn;
            // xUnit runs the constructor before each test, so every test starts with no stored
            // settings.
            new Settings().Delete();
        }

        /// <summary>
        /// Runs the taskbar with the arguments and returns its exit code.
        /// </summary>
        private static int Taskbar(string arguments)
        {
            using (Process process = StandIn.Mono("PINsafeTaskbar.exe", arguments))
            {
                // Kills a taskbar still running after 30 s so the test run can't hang.
                if (!process.WaitForExit(30000))
                {
                    process.Kill();
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Handles the window events for the given time.
        /// </summary>
        private static void Pump(int milliseconds)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                Application.DoEvents();
            }
        }

        private static Settings Stored()
        {
            // Loads anew on each call, so assertions see what was stored and not an object in
            // memory.
            Settings settings = new Settings();
            settings.Load();
            return settings;
        }

        [Fact]
        public void ImportStoresTheSettingsOfTheFile()
        {
            string file = Path.GetTempFileName();
            StandIn.For(StandIn.Port, StandIn.BackupPort).ExportSettings(file);
            // Import must store the file's two servers in order, with S18082 second.
            Assert.Equal(0, Taskbar("-i " + file));
            Assert.Equal(2, Stored().ServerCount);
            Assert.Equal("S18082", Stored()[1].Name);
        }

        [Fact]
        public void ExportWritesTheStoredSettings()
        {
            StandIn.For(StandIn.BackupPort).Save();
            string file = Path.GetTempFileName();
            Assert.Equal(0, Taskbar("/export " + file));
            Assert.Equal("S18082", Settings.ImportSettings(file)[0].Name);
        }

        [Fact]
        public void ClearDeletesTheStoredSettings()
        {
            StandIn.For(StandIn.Port).Save();
            Assert.Equal(0, Taskbar("-c"));
            Assert.False(Stored().Configured);
        }

        [Fact]
        public void StringOptionShowsTheImageOfTheUserOnTheServerUntilTheCloseDelay()
        {
            Settings settings = StandIn.For(StandIn.Port, StandIn.BackupPort);
            settings.CloseDelay = 1;
            settings.Save();
            Stopwatch watch = Stopwatch.StartNew();
            // The taskbar must ask the backup server for bob's image and stay at least the
            // 1-second close delay, yet finish before the 30-second kill.
            Assert.Equal(0, Taskbar("-s user=bob S18082"));
            Assert.InRange(watch.ElapsedMilliseconds, 1000, 29000);
            Assert.Contains(StandIn.BackupPort + " GET /pinsafe/image user=bob", standIn.Log);
        }

        [Fact]
        public void ServersFormShowsTheStringOfTheChosenServerForTheStoredUser()
        {
            StandIn.For(StandIn.Port, StandIn.BackupPort).Save();
            string line = StandIn.BackupPort + " GET /pinsafe/image user=alice";
            // Lines from earlier tests lie before this mark and are ignored.
            int mark = standIn.Log.Length;
            using (ServersForm form = new ServersForm())
            {
                // Index 1 selects the second stored server, S18082, before btnShow is clicked.
                form.Show();
                ((ListBox)form.Controls["lstServers"]).SelectedIndex = 1;
                ((Button)form.Controls["btnShow"]).PerformClick();
                Stopwatch watch = Stopwatch.StartNew();
                while (!standIn.Log.Substring(mark).Contains(line) && watch.ElapsedMilliseconds < 10000)
                {
                    Application.DoEvents();
                }
                // Closes every open form, including ones the button opened, from the end because
                // closing removes a form from OpenForms.
                for (int i = Application.OpenForms.Count - 1; i >= 0; i--)
                {
                    Application.OpenForms[i].Close();
                }
            }
            Assert.Contains(line, standIn.Log.Substring(mark));
        }

        [Fact]
        public void OpenStringWindowTakesNewSettingsAndStaysOpenWithCloseDelayOff()
        {
            string line = StandIn.BackupPort + " GET /pinsafe/image user=alice";
            int mark = standIn.Log.Length;
            SecurityString window = SecurityString.GetInstance(StandIn.For(StandIn.Port));
            window.CloseDelay = 3;
            window.ShowString();
            Pump(1000);
            // A second GetInstance must return the same open window.
            Assert.Same(window, SecurityString.GetInstance(StandIn.For(StandIn.BackupPort)));
            window.CloseDelay = 0;
            window.ShowString();
            // 3.5 s is past the earlier 3-second delay, so the window stays open only because the
            // delay is now 0.
            Pump(3500);
            Assert.Contains(line, standIn.Log.Substring(mark));
            Assert.False(window.IsDisposed);
            window.Close();
        }

        [Fact]
        public void SettingsFormStoresEditsOnOKAndDropsThemOnCancel()
        {
            Settings settings = new Settings();
            using (SettingsForm form = new SettingsForm(settings))
            {
                form.Show();
                ((Button)form.Controls["btnAdd"]).PerformClick();
                // The added server must land in the passed Settings; giving it a host makes the
                // form Configured, and OK stores it under the default name Server 1.
                settings[0].Server = "127.0.0.1";
                Assert.True(form.Configured);
                ((Button)form.Controls["btnOK"]).PerformClick();
                Assert.Equal("Server 1", Stored()[0].Name);
            }
            using (SettingsForm form = new SettingsForm(settings))
            {
                form.Show();
                ((Button)form.Controls["btnAdd"]).PerformClick();
                form.Close();
            }
            // Closing without OK must leave both the object and the stored settings with one
            // server.
            Assert.Equal(1, settings.ServerCount);
            Assert.Equal(1, Stored().ServerCount);
        }
    }
}
