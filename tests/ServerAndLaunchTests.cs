/*
 * Checks the server status badge against a real local port, and checks what the start game button
 * does with and without the game client present. The constructor deletes the System folder before
 * every test, so each one starts without a client. The launch tests copy the stub client in as
 * System\L2.exe; the stub appends its working directory to a log, and the tests read that log to
 * see whether the client ran and in which folder.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace EclipseLauncher.Tests
{
    public class ServerAndLaunchTests
    {
        private static readonly string SystemDir = Path.Combine(LauncherHarness.Root, "System");
        private static readonly string GameLog = Path.Combine(SystemDir, "game-client.log");

        public ServerAndLaunchTests()
        {
            if (Directory.Exists(SystemDir))
            {
                Directory.Delete(SystemDir, true);
            }
        }

        [Theory]
        [InlineData(true, "127.0.0.1", "SERVER ONLINE")]
        [InlineData(false, "127.0.0.1", "SERVER OFFLINE")]
        [InlineData(true, "", "SERVER OFFLINE")]
        public void BadgeTellsWhetherTheLoginServerAnswers(bool listening, string host, string expected)
        {
            // Port 0 makes the system choose a free port, read back from LocalEndpoint.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Stopping at once leaves a port that nothing answers on, which the badge must show as
            // offline.
            if (!listening)
            {
                listener.Stop();
            }
            using (LauncherForm form = LauncherHarness.Start(new { ManifestUrl = "", GameServerHost = host, GameServerPort = port }))
            {
                Control badge = LauncherHarness.Field<Control>(form, "_serverStatusBadge");
                // Empty text means SetStatus has not run yet, so this waits for the first status
                // check to finish.
                LauncherHarness.PumpUntil(() => badge.Text != "", 20);
                Assert.Equal(expected, badge.Text);
            }
            listener.Stop();
        }

        [Fact]
        public void StartGameRunsTheClientInItsFolder()
        {
            Directory.CreateDirectory(SystemDir);
            // The stub client is placed where the launcher looks for the game.
            File.Copy(Path.Combine(LauncherHarness.Root, "game-client.exe"), Path.Combine(SystemDir, "L2.exe"));
            using (LauncherForm form = LauncherHarness.StartIdle(new { ManifestUrl = "" }))
            {
                // The start game button sits at this point.
                LauncherHarness.Click(form, 742, 481);
                LauncherHarness.PumpUntil(() => File.Exists(GameLog), 20);
                Assert.False(form.IsDisposed);
            }
            // The stub logs its working directory, so equality proves the client was started in
            // the System folder.
            Assert.Equal(SystemDir, File.ReadAllText(GameLog).Trim());
            using (LauncherForm form = LauncherHarness.StartIdle(new { ManifestUrl = "", CloseLauncherOnPlay = true }))
            {
                LauncherHarness.Click(form, 742, 481);
                // With CloseLauncherOnPlay the form is already disposed when the click returns,
                // without pumping.
                Assert.True(form.IsDisposed);
            }
        }

        [Fact]
        public void StartGameWithoutTheClientWarnsAndStartsNothing()
        {
            using (LauncherForm form = LauncherHarness.StartIdle(new { ManifestUrl = "" }))
            {
                string warning = null;
                // A Windows Forms timer still ticks inside the modal loop of the warning, so it
                // can find and close the warning while the click below is blocked.
                Timer closer = new Timer { Interval = 100 };
                closer.Tick += delegate
                {
                    foreach (Form open in Application.OpenForms)
                    {
                        // Any open form other than the launcher is taken to be the warning; its
                        // title is recorded before it is closed.
                        if (open != form)
                        {
                            warning = open.Text;
                            open.Close();
                            break;
                        }
                    }
                };
                closer.Start();
                LauncherHarness.Click(form, 742, 481);
                closer.Dispose();
                // The warning carries this exact title, and the launcher must not have created a
                // System folder.
                Assert.Equal("LanleRa", warning);
                Assert.False(Directory.Exists(SystemDir));
            }
        }
    }
}
