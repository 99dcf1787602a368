/*
 * Formats the Status column of a grid bound to Device objects. A device whose LastContact is at
 * most 30 seconds before the current local time shows "Online" on light green; otherwise it shows
 * "Offline" on white. A changed status is written back to the Device.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace PelvaNix
{
    public static class DataGridViewFormatter
    {
        public static void HandleCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            // Header cells, which have negative indices, and senders that are not grids are
            // ignored.
            if (grid == null || e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            if (grid.Columns[e.ColumnIndex].DataPropertyName == "Status")
            {
                Device device = grid.Rows[e.RowIndex].DataBoundItem as Device;
                if (device != null)
                {
                    TimeSpan sinceLastContact = DateTime.Now - device.LastContact;
                    string status = sinceLastContact.TotalSeconds <= 30.0 ? "Online" : "Offline";

                    if (device.Status != status)
                        device.Status = status;

                    e.CellStyle.BackColor = status == "Online" ? Color.LightGreen : Color.White;
                    e.Value = status;
                    e.FormattingApplied = true;
                }
            }
        }
    }
}
