/*
 * On each call, walks the data-bound grid rows and starts at most one background FTP sync per
 * online device IP, into a folder named after the device under the base path. The shared
 * runningFtpIps set marks IPs with a sync in flight; the sync task removes its IP when it ends,
 * and offline rows clear it as well.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelvaNix
{
    public static class FtpSyncHandler
    {
        public static void TickHandler(DataGridView grid, HashSet<string> runningFtpIps, Func<DataGridViewRow, string> getIp, Func<DataGridViewRow, string> getDeviceName, string dataStorageBasePath, RichTextBox sysLogBox)
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem is null) continue;

                string status = Convert.ToString(row.Cells["Status"].Value);
                string ip = getIp(row);

                // The match ignores case; any other status, including an empty cell, takes the
                // offline branch.
                if (string.Equals(status, "Online", StringComparison.OrdinalIgnoreCase))
                {
                    string localDir = Path.Combine(dataStorageBasePath, getDeviceName(row));

                    // Checking before adding keeps a later tick from starting a second sync for an
                    // IP whose task is still running.
                    if (!runningFtpIps.Contains(ip))
                    {
                        runningFtpIps.Add(ip);

                        // The task is discarded so the tick returns at once; errors are handled
                        // inside it.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await FtpSyncHelper.SyncWithFtpAsync(ip, localDir, grid, sysLogBox);
                            }
                            catch (Exception ex)
                            {
                                Console.WriteLine($"[FTP {ip}] Abbruchfehler: {ex.Message}");
                                FtpSyncHelper.SetProgress(grid, ip, "Fehler", System.Drawing.Color.LightPink);
                            }
                            finally
                            {
                                // This runs whether the sync succeeded or threw, so a later tick
                                // can start a new one. The set is only touched on the grid's thread.
                                grid.BeginInvoke((Action)(() => runningFtpIps.Remove(ip)));
                            }
                        });
                    }
                }
                else
                {
                    // Offline: Pending-Markierung entfernen, damit beim nächsten Online-Wechsel
                    // kein falscher "FTP bereits aktiv"-Block entsteht
                    if (runningFtpIps.Contains(ip))
                        runningFtpIps.Remove(ip);
                }
            }
        }
    }
}
