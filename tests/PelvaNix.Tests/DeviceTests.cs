/*
 * Tests the Devices tab end to end: local python3 processes send device announcements and serve
 * folders over FTP, and the tests watch the devices grid through the Ui helpers. Each test opens
 * the form through OpenDevices and closes it in a finally, because the open form holds the UDP
 * listener the next test needs. Announce blocks until its sender process exits, and the grid is
 * then polled with Ui.WaitFor. Tick runs one sync round by calling the timer handler directly,
 * then waits on both the Progress text and the form's runningFtpIps set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace PelvaNix.Tests
{
    /// <summary>
    /// Devices tab with the stand-in logger (stubs/logger-device/announce.py) sending from 127.0.0.2
    /// and Debian's pyftpdlib serving on 127.0.0.2:21, both started here (port 21 needs root).
    /// </summary>
    public class DeviceTests
    {
        /// <summary>
        /// Starts python3 with both outputs redirected and returns without waiting; the caller
        /// decides whether to wait for the process or kill it.
        /// </summary>
        private static Process Python(string arguments)
        {
            Process process = Process.Start(new ProcessStartInfo("/usr/bin/python3", arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true });
            process.BeginErrorReadLine(); // pyftpdlib logs every command to stderr
            return process;
        }

        /// <summary>
        /// The script path is resolved from the test binary folder and quoted so that spaces
        /// survive. WaitForExit makes the call block until the sender has finished, so polling
        /// starts only after all announcements are out.
        /// </summary>
        private static void Announce(string name, string source = "127.0.0.2") =>
            Python("\"" + Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/logger-device/announce.py"))
                + "\" --name " + name + " --source " + source + " --count 5 --interval 0.2").WaitForExit();

        /// <summary>
        /// The tab is selected on the UI thread; on success the caller owns the returned form and
        /// must close it.
        /// </summary>
        private static Form1 OpenDevices(string dataDir, out DataGridView grid)
        {
            Form1 form = Ui.Open(dataDir);
            try
            {
                Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").SelectedTab = Ui.Field<TabPage>(form, "Devices"));
            }
            catch
            {
                Ui.Close(form); // stops the UDP listener for the next test
                throw;
            }
            grid = Ui.Field<DataGridView>(form, "dataGridViewDevices");
            return form;
        }

        /// <summary>
        /// Returns null when no row has that address, so callers that index the result must first
        /// wait for the row to appear.
        /// </summary>
        private static DataGridViewRow Row(DataGridView grid, string ip) =>
            grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (string)r.Cells["IPAdresse"].Value == ip);

        /// <summary>
        /// Waits up to 60 seconds until each given address has left runningFtpIps and shows the
        /// expected progress text.
        /// </summary>
        private static void Tick(Form1 form, DataGridView grid, string progress, params string[] ips)
        {
            // Clearing Progress first makes the awaited text come from this round; otherwise a
            // second "idle" check would pass at once on the old value.
            Ui.Run(() => Array.ForEach(ips, ip => Row(grid, ip).Cells["Progress"].Value = ""));
            // The handler is invoked directly with a null sender rather than waiting for the timer
            // to fire.
            Ui.Call(form, "FtpSyncTimer_Tick", null, EventArgs.Empty);
            // Each download also shows "idle" when its data is in, so the end of the sync task is awaited too.
            var running = Ui.Field<System.Collections.Generic.HashSet<string>>(form, "runningFtpIps");
            Ui.WaitFor(() => ips.All(ip => !running.Contains(ip) && (string)Row(grid, ip).Cells["Progress"].Value == progress), 60);
        }

        /// <summary>
        /// A second announcement from the same source renames the existing row in place.
        /// </summary>
        [Fact]
        public void AnnouncedDeviceIsAddedThenUpdatedAndOnlineFor30Seconds()
        {
            Form1 form = OpenDevices(Ui.NewFolder(), out DataGridView grid);
            try
            {
                Announce("LOG-0042");
                Ui.WaitFor(() => Row(grid, "127.0.0.2")?.Cells[0].Value as string == "LOG-0042", 10);
                Assert.Equal("Online", Ui.Run(() => Row(grid, "127.0.0.2").Cells["Status"].FormattedValue));

                Announce("LOG-0043");
                Ui.WaitFor(() => Row(grid, "127.0.0.2").Cells[0].Value as string == "LOG-0043", 10);
                // Two rows means no row was added for the second name: one for the announced
                // device and one for the device a new data folder starts with, as the list test
                // below also shows.
                Assert.Equal(2, Ui.Run(() => grid.Rows.Count));

                var device = Ui.Run(() => (Device)Row(grid, "127.0.0.2").DataBoundItem);
                // LastContact is set on the bound Device, and Status is read back through
                // FormattedValue. The status therefore follows the current time: 29 seconds ago
                // still gives Online, 31 seconds gives Offline, which brackets a 30-second limit.
                device.LastContact = DateTime.Now.AddSeconds(-29);
                Assert.Equal("Online", Ui.Run(() => Row(grid, "127.0.0.2").Cells["Status"].FormattedValue));
                device.LastContact = DateTime.Now.AddSeconds(-31);
                Assert.Equal("Offline", Ui.Run(() => Row(grid, "127.0.0.2").Cells["Status"].FormattedValue));
            }
            finally
            {
                Ui.Close(form);
            }
        }

        [Fact]
        public void FtpSyncFetchesMissingFilesOnceFromTwoDevicesAndShowsRestartWhenTheServerIsGone()
        {
            // The first server shares a 150000-byte file of repeating 0–255 bytes, a name
            // containing two spaces, and a subfolder. The second shares a single 25 << 20 =
            // 26,214,400-byte file of seeded random bytes.
            string served = Ui.NewFolder(), large = Ui.NewFolder(), dataDir = Ui.NewFolder();
            File.WriteAllBytes(Path.Combine(served, "rec1.hex"), Enumerable.Range(0, 150000).Select(i => (byte)i).ToArray());
            File.WriteAllText(Path.Combine(served, "rec  2.txt"), "second file");
            Directory.CreateDirectory(Path.Combine(served, "sub"));
            var big = new byte[25 << 20];
            new Random(7).NextBytes(big);
            File.WriteAllBytes(Path.Combine(large, "big.hex"), big);
            Process server = null, server2 = null;
            Form1 form = null;
            try
            {
                server = Python("-m pyftpdlib -i 127.0.0.2 -p 21 -d \"" + served + "\"");
                server2 = Python("-m pyftpdlib -i 127.0.0.3 -p 21 -d \"" + large + "\"");
                form = OpenDevices(dataDir, out DataGridView grid);
                foreach (string host in new[] { "127.0.0.2", "127.0.0.3" })
                {
                    // Polls until each FTP server accepts a TCP connection, so that the first sync
                    // cannot race server start-up.
                    Ui.WaitFor(() => { try { new TcpClient(host, 21).Close(); return true; } catch (SocketException) { return false; } }, 10);
                }
                Announce("LOG-0042");
                Announce("LOG-0043", "127.0.0.3");
                Ui.WaitFor(() => Row(grid, "127.0.0.2") != null && Row(grid, "127.0.0.3") != null, 10);

                // A single round syncs both devices, and each device's files land in a data-folder
                // subdirectory named after its announced name.
                Tick(form, grid, "idle", "127.0.0.2", "127.0.0.3");
                string local = Path.Combine(dataDir, "LOG-0042");
                Assert.Equal(File.ReadAllBytes(Path.Combine(served, "rec1.hex")), File.ReadAllBytes(Path.Combine(local, "rec1.hex")));
                Assert.Equal("second file", File.ReadAllText(Path.Combine(local, "rec  2.txt")));
                // Exactly two files here means the subfolder was not fetched.
                Assert.Equal(2, Directory.GetFiles(local).Length);
                Assert.Equal(big, File.ReadAllBytes(Path.Combine(dataDir, "LOG-0043", "big.hex")));
                Assert.True(Ui.Run(() => form.Visible));

                // A file already present is not fetched again.
                File.WriteAllText(Path.Combine(local, "rec1.hex"), "kept");
                Tick(form, grid, "idle", "127.0.0.2");
                Assert.Equal("kept", File.ReadAllText(Path.Combine(local, "rec1.hex")));

                // Only the first server is stopped, so the next round for that device must end
                // with "restart" in its Progress cell.
                server.Kill();
                server.WaitForExit();
                Tick(form, grid, "restart", "127.0.0.2");
            }
            finally
            {
                if (form != null)
                {
                    Ui.Close(form);
                }
                // Processes that have already exited, such as the server killed above, are
                // skipped.
                foreach (Process process in new[] { server, server2 }.Where(p => p != null && !p.HasExited))
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
        }

        [Fact]
        public void DeviceListIsEditedSavedInTheDataFolderReloadedAndRemoved()
        {
            string dataDir = Ui.NewFolder();
            string file = Path.Combine(dataDir, "devices.xml");
            Form1 form = OpenDevices(dataDir, out DataGridView grid);
            try
            {
                Ui.Run(() =>
                {
                    // The first row is renamed through the grid's editing control, and EndEdit
                    // commits the value before saving.
                    grid.CurrentCell = grid.Rows[0].Cells[0];
                    grid.BeginEdit(true);
                    grid.EditingControl.Text = "Logger bench";
                    grid.EndEdit();
                });
                Ui.Click(form, "btnSave_Click");
                Assert.Contains(file, Directory.GetFiles(dataDir));
                Assert.Contains("Logger bench", File.ReadAllText(file));
            }
            finally
            {
                Ui.Close(form);
            }

            // Reopening on the same folder shows the list is loaded from devices.xml: a single row
            // carrying the edited name.
            form = OpenDevices(dataDir, out grid);
            try
            {
                Assert.Equal(new[] { "Logger bench|127.0.0.1" },
                    Ui.Run(() => grid.Rows.Cast<DataGridViewRow>().Select(r => r.Cells[0].Value + "|" + r.Cells["IPAdresse"].Value).ToArray()));
                Ui.Run(() => grid.CurrentCell = grid.Rows[0].Cells[0]);
                // Clicking button3 with the first row current leaves the grid empty.
                Ui.Click(form, "button3");
                Assert.Equal(0, Ui.Run(() => grid.Rows.Count));

                // An empty list is not written, so the saved device stays in the file.
                Ui.Click(form, "btnSave_Click");
                Assert.Contains("Logger bench", File.ReadAllText(file));
            }
            finally
            {
                Ui.Close(form);
            }
        }
    }
}
