/*
 * Shows driving-evaluation results in two stacked grids: a fixed three-row summary of distance,
 * mean speed and GPS rate, and a twelve-column results table below it. The table always starts
 * with a Limit row and a Tolerance row. Callers usually go through SetFileResults, which turns
 * each file result into a pair of rows (values, then percentages), adds a total pair at the end
 * and hands them to SetResults. SetResults rebuilds both the rows list and the grid in the same
 * order, so an index in one matches the other. It also clears the total markers, so SetFileResults
 * sets them again afterwards and colours the total cells from the per-column compliance flags.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    public sealed class EvaluationTableControl : UserControl
    {
        /// <summary>
        /// A "\n" inside a header splits it over two lines, which the 46-pixel header height of the
        /// results grid leaves room for.
        /// </summary>
        private static readonly string[] ColumnHeaders =
        {
            "Data set", "StdDev\nAcc Long", "StdDev\nAcc Lat", "Max Acc Long", "Max Acc Lat", "Urban-like\nAcc", "Highway-like\nAcc", "Regional-like\nAcc", "Max Speed", "< 60 km/h", "≥ 60 and\n< 90 km/h", "≥ 90 km/h"
        };

        private readonly DataGridView grid;
        private readonly DataGridView summaryGrid;
        /// <summary>
        /// Mirrors the grid row by row, including the Limit and Tolerance rows, so rows[i]
        /// describes grid row i.
        /// </summary>
        private readonly List<EvaluationTableRow> rows = new List<EvaluationTableRow>();
        /// <summary>
        /// -1 means no total rows are shown; only SetFileResults sets these two indices to real
        /// rows.
        /// </summary>
        private int totalValueRowIndex = -1;
        private int totalPercentageRowIndex = -1;
        /// <summary>
        /// The entry at index i belongs to grid column i + 1, because column 0 holds the row label.
        /// </summary>
        private IReadOnlyList<bool?> totalCompliance = Array.Empty<bool?>();

        public EvaluationTableControl()
        {
            summaryGrid = new DataGridView
            {
                Dock = DockStyle.Left,
                Width = 300,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeColumns = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.None,
                ColumnHeadersHeight = 22,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                MultiSelect = false,
                RowHeadersVisible = false,
                ScrollBars = ScrollBars.None,
                SelectionMode = DataGridViewSelectionMode.CellSelect,
                Margin = new Padding(0)
            };
            summaryGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 242, 242);
            summaryGrid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            summaryGrid.ColumnHeadersDefaultCellStyle.Font = new Font(summaryGrid.Font, FontStyle.Bold);
            summaryGrid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            summaryGrid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            // Setting the selection colours to the normal colours hides cell selection in the
            // summary grid.
            summaryGrid.DefaultCellStyle.SelectionBackColor = summaryGrid.DefaultCellStyle.BackColor;
            summaryGrid.DefaultCellStyle.SelectionForeColor = summaryGrid.DefaultCellStyle.ForeColor;
            summaryGrid.RowTemplate.Height = 20;
            summaryGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Property",
                FillWeight = 50,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            summaryGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Value",
                FillWeight = 50,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            // These three rows are fixed; the properties and SetSummary reach them by index 0, 1
            // and 2.
            summaryGrid.Rows.Add("Total Distance", "-/-");
            summaryGrid.Rows.Add("V-Mean", "-/-");
            summaryGrid.Rows.Add("GPS (Hz)", "-/-");
            summaryGrid.ClearSelection();

            grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = false,
                AllowUserToResizeRows = false,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                BackgroundColor = SystemColors.Window,
                BorderStyle = BorderStyle.None,
                ColumnHeadersHeight = 46,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                EnableHeadersVisualStyles = false,
                MultiSelect = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.CellSelect
            };
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 242, 242);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.Black;
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold);
            grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            grid.DefaultCellStyle.SelectionBackColor = grid.DefaultCellStyle.BackColor;
            grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;
            grid.CellPainting += Grid_CellPainting;
            for (var index = 0; index < ColumnHeaders.Length; index += 1)
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "EvaluationColumn" + index,
                    HeaderText = ColumnHeaders[index],
                    FillWeight = index == 0 ? 160 : 100,
                    MinimumWidth = index == 0 ? 110 : 55,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });

            var host = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(8, 10, 8, 0)
            };
            host.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // 86 pixels fits the summary grid: a 22-pixel header plus three 20-pixel rows make 82.
            host.RowStyles.Add(new RowStyle(SizeType.Absolute, 86));
            host.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.Margin = new Padding(0, 8, 0, 0);
            host.Controls.Add(summaryGrid, 0, 0);
            host.Controls.Add(grid, 0, 1);

            Controls.Add(host);
            // Fills the placeholders and the Limit and Tolerance rows so the control is never
            // empty after construction.
            SetSummary("-/-", "-/-", "-/-");
            SetResults(Array.Empty<EvaluationTableRow>());
        }

        /// <summary>
        /// Reads back the displayed text; Convert.ToString turns a null cell value into an empty
        /// string.
        /// </summary>
        public string TotalDistanceText => Convert.ToString(summaryGrid.Rows[0].Cells[1].Value);
        public string MeanSpeedText => Convert.ToString(summaryGrid.Rows[1].Cells[1].Value);
        public string GpsFrequencyText => Convert.ToString(summaryGrid.Rows[2].Cells[1].Value);
        public bool? IsGpsFrequencyCompliant { get; private set; }

        /// <summary>
        /// A null, empty or whitespace-only argument is shown as "-/-". A null compliance flag
        /// restores the default cell colour, true gives green and false gives rose.
        /// </summary>
        public void SetSummary(string totalDistance, string meanSpeed, string gpsFrequency, bool? isGpsFrequencyCompliant = null)
        {
            summaryGrid.Rows[0].Cells[1].Value = string.IsNullOrWhiteSpace(totalDistance) ? "-/-" : totalDistance;
            summaryGrid.Rows[1].Cells[1].Value = string.IsNullOrWhiteSpace(meanSpeed) ? "-/-" : meanSpeed;
            summaryGrid.Rows[2].Cells[1].Value = string.IsNullOrWhiteSpace(gpsFrequency) ? "-/-" : gpsFrequency;
            IsGpsFrequencyCompliant = isGpsFrequencyCompliant;
            summaryGrid.Rows[2].Cells[1].Style.BackColor = isGpsFrequencyCompliant.HasValue
                ? isGpsFrequencyCompliant.Value ? Color.LightGreen : Color.MistyRose
                : summaryGrid.DefaultCellStyle.BackColor;
            summaryGrid.ClearSelection();
        }

        /// <summary>
        /// Both getters return new arrays, so callers cannot change the control's own state through
        /// them.
        /// </summary>
        public IReadOnlyList<string> GetColumnHeaders() => ColumnHeaders.ToArray();

        public IReadOnlyList<EvaluationTableRow> GetRows() => rows.ToArray();

        /// <summary>
        /// Returns the compliance flag only for a cell in one of the two total rows, outside the
        /// label column. For the percentage row it returns null when the cell is blank, which
        /// matches SetFileResults colouring only non-blank percentage cells. Example: with totals
        /// in rows 4 and 5, cell (5, 3) reads totalCompliance[2] if its text is not blank.
        /// </summary>
        public bool? GetTotalCellCompliance(int rowIndex, int columnIndex)
        {
            if ((rowIndex != totalValueRowIndex && rowIndex != totalPercentageRowIndex) || columnIndex <= 0)
                return null;
            var complianceIndex = columnIndex - 1;
            if (complianceIndex >= totalCompliance.Count)
                return null;
            if (rowIndex == totalPercentageRowIndex &&
                (rowIndex >= rows.Count || columnIndex >= rows[rowIndex].Cells.Count ||
                 string.IsNullOrWhiteSpace(rows[rowIndex].Cells[columnIndex])))
                return null;
            return totalCompliance[complianceIndex];
        }

        /// <summary>
        /// Resets the total markers first, so rows from an earlier SetFileResults lose their
        /// compliance state. A null sequence is treated as empty, and null rows are skipped.
        /// </summary>
        public void SetResults(IEnumerable<EvaluationTableRow> resultRows)
        {
            totalValueRowIndex = -1;
            totalPercentageRowIndex = -1;
            totalCompliance = Array.Empty<bool?>();
            rows.Clear();
            rows.Add(new EvaluationTableRow(new[] { "Limit", "0.45 m/s²", "0.93 m/s²", "5 m/s²", "5 m/s²", "> 25%", "> 35%", "Remainder", "140 km/h", "≥ 10%", "≥ 25%", "≥ 35%" }));
            rows.Add(new EvaluationTableRow(new[] { "Tolerance", "±10%", "±10%", "< 0.02% distance", "< 0.1% distance", string.Empty, string.Empty, string.Empty, "< 0.5% distance", string.Empty, string.Empty, string.Empty }));
            if (resultRows != null)
                rows.AddRange(resultRows.Where(row => row != null));

            grid.Rows.Clear();
            foreach (var row in rows)
            {
                // Pads or cuts each row to exactly the column count, turning null cells into empty
                // strings.
                var values = Enumerable.Range(0, ColumnHeaders.Length)
                    .Select(index => index < row.Cells.Count ? row.Cells[index] ?? string.Empty : string.Empty)
                    .Cast<object>()
                    .ToArray();
                var rowIndex = grid.Rows.Add(values);
                // The grid index decides the style, so the Limit and Tolerance rows always get
                // their fixed look.
                ApplyRowStyle(grid.Rows[rowIndex], rowIndex);
            }
            grid.ClearSelection();
        }

        /// <summary>
        /// Each non-null file adds two rows: values under the file name and percentages under an
        /// empty label. The total adds a pair labelled with its name and its name plus " (%)".
        /// </summary>
        public void SetFileResults(IEnumerable<EvaluationFileResult> fileResults, EvaluationFileResult totalResult)
        {
            // This local list shadows the rows field; SetResults copies it into the field.
            var rows = new List<EvaluationTableRow>();
            foreach (var result in fileResults ?? Array.Empty<EvaluationFileResult>())
            {
                if (result == null) continue;
                rows.Add(CreateResultRow(result.FileName, result.Values));
                rows.Add(CreateResultRow(string.Empty, result.Percentages));
            }
            if (totalResult != null)
            {
                rows.Add(CreateResultRow(totalResult.FileName, totalResult.Values));
                rows.Add(CreateResultRow(totalResult.FileName + " (%)", totalResult.Percentages));
            }
            // SetResults has to run first because it clears the total indices and compliance that
            // the code below sets.
            SetResults(rows);
            // Two fixed rows plus the two total rows make at least four. Example: no files and a
            // total gives rows Limit, Tolerance, total values and total percentages, so the count
            // is 4 and the indices are 2 and 3.
            if (totalResult != null && grid.Rows.Count > 3)
            {
                var totalValueRowIndex = grid.Rows.Count - 2;
                var totalPercentageRowIndex = grid.Rows.Count - 1;
                this.totalValueRowIndex = totalValueRowIndex;
                this.totalPercentageRowIndex = totalPercentageRowIndex;
                totalCompliance = totalResult.Compliance.ToArray();
                for (var rowIndex = totalValueRowIndex; rowIndex <= totalPercentageRowIndex; rowIndex += 1)
                {
                    var row = grid.Rows[rowIndex];
                    row.DefaultCellStyle.BackColor = Color.FromArgb(224, 235, 247);
                    row.DefaultCellStyle.ForeColor = Color.Black;
                    row.DefaultCellStyle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
                }
                for (var index = 0; index < totalResult.Compliance.Count; index += 1)
                {
                    var cellIndex = index + 1;
                    // Compliance entries past the last column, or with no value, leave the cell in
                    // the total-row colour.
                    if (cellIndex >= grid.Columns.Count || !totalResult.Compliance[index].HasValue) continue;
                    var color = totalResult.Compliance[index].Value ? Color.LightGreen : Color.MistyRose;
                    grid.Rows[totalValueRowIndex].Cells[cellIndex].Style.BackColor = color;
                    if (!string.IsNullOrWhiteSpace(Convert.ToString(grid.Rows[totalPercentageRowIndex].Cells[cellIndex].Value)))
                        grid.Rows[totalPercentageRowIndex].Cells[cellIndex].Style.BackColor = color;
                }
            }
        }

        /// <summary>
        /// Shifts the values one column to the right of the label: values[0] lands in column 1.
        /// Missing or null values become empty cells, and extra values are dropped.
        /// </summary>
        private static EvaluationTableRow CreateResultRow(string rowLabel, IReadOnlyList<string> values)
        {
            var cells = new string[ColumnHeaders.Length];
            cells[0] = rowLabel ?? string.Empty;
            for (var index = 1; index < cells.Length; index += 1)
            {
                var valueIndex = index - 1;
                cells[index] = values == null || valueIndex >= values.Count ? string.Empty : values[valueIndex] ?? string.Empty;
            }
            return new EvaluationTableRow(cells);
        }

        /// <summary>
        /// Data rows start at index 2 and come in value and percentage pairs. (rowIndex - 2) % 2 ==
        /// 1 picks rows 3, 5, 7 and so on, which greys each percentage row: for row 3, (3 - 2) % 2
        /// is 1. For row 4 the result is 0, so the row keeps the default look.
        /// </summary>
        private static void ApplyRowStyle(DataGridViewRow row, int rowIndex)
        {
            if (rowIndex == 0)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(247, 247, 247);
                row.DefaultCellStyle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
            }
            else if (rowIndex == 1)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(247, 247, 247);
                row.DefaultCellStyle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Italic);
            }
            else if ((rowIndex - 2) % 2 == 1)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(245, 245, 245);
                row.DefaultCellStyle.ForeColor = Color.FromArgb(70, 70, 70);
            }
        }

        /// <summary>
        /// Negative indices mark header cells, which keep their own borders; every body cell gets a
        /// single-line border on all sides.
        /// </summary>
        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            e.AdvancedBorderStyle.All = DataGridViewAdvancedCellBorderStyle.Single;
        }
    }
}
