/*
 * Derives each row's Status cell from the bound Device's last contact time whenever the grid
 * formats that cell, and writes a changed value back to Device.Status, so the status only moves as
 * the grid repaints.
 */
using System;
using System.IO.Ports;
using System.Security.Policy;
using System.Windows.Forms;
using System.Runtime.CompilerServices;
using System.Drawing;

namespace PelvaNix
{
    public static class DataGridViewFormatter
    {
        public static void HandleCellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (!(sender is DataGridView grid)) return;  // simplified pattern matching
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
    
            if (grid.Columns[e.ColumnIndex].DataPropertyName == "Status")
            {
                if (!(grid.Rows[e.RowIndex].DataBoundItem is Device device)) return;  // simplified pattern matching
    
                TimeSpan age = DateTime.Now - device.LastContact;
                // At most 30 seconds since contact counts as Online: 30.0 s gives Online, 30.1 s
                // gives Offline.
                string status = age.TotalSeconds <= 30 ? "Online" : "Offline";
    
                if (device.Status != status)
                {
                    device.Status = status;
                }
    
                e.CellStyle.BackColor = (status == "Online") ? Color.LightGreen : Color.White;
                e.Value = status;
                e.FormattingApplied = true;
            }
        }
    }    

}
