/*
 * Shows an evaluation as two grids: a fixed seven-row property/value summary above a results table
 * whose first two rows are always the Limit and Tolerance rows. A caller can rebuild the whole
 * table at once with SetFileResults or SetResults. It can also stream results: BeginCalculation
 * clears the table, then each ReportFileResult appends one values row and one percentages row. The
 * rows list mirrors the grid row for row, so an index into one is the same index into the other,
 * and GetRows and GetTotalCellCompliance rely on this. The colouring of the two total rows is kept
 * in totalValueRowIndex, totalPercentageRowIndex and totalCompliance so callers can query it
 * later.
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
        private readonly DataGridView grid;
        private readonly DataGridView summaryGrid;
        /// <summary>
        /// Same order as the grid rows, with Limit at index 0 and Tolerance at index 1; every write
        /// to the grid must go through a matching write here.
        /// </summary>
        private readonly List<EvaluationTableRow> rows = new List<EvaluationTableRow>();
        /// <summary>
        /// -1 means the table has no total rows. Only SetFileResults with a non-null total sets the
        /// two indexes, and every SetResults call resets them.
        /// </summary>
        private int totalValueRowIndex = -1;
        private int totalPercentageRowIndex = -1;
        /// <summary>
        /// One entry per data column; entry i belongs to grid column i + 1, because column 0 holds
        /// the row labels.
        /// </summary>
        private IReadOnlyList<bool?> totalCompliance = Array.Empty<bool?>();
        /// <summary>
        /// The length of this array fixes the cell count of every row. The 46-pixel header row
        /// leaves room for the headers that contain a line break.
        /// </summary>
        private static readonly string[] ColumnHeaders =
        {
            "Data set",
            "StdDev\nAcc Long",
            "StdDev\nAcc Lat",
            "Max Acc Long",
            "Max Acc Lat",
            "Urban-like\nAcc",
            "Highway-like\nAcc",
            "Regional-like\nAcc",
            "Max Speed",
            "< 60 km/h",
            "≥ 60 and\n< 90 km/h",
            "≥ 90 km/h"
        };

        public EvaluationTableControl()
        {
            // There are no scroll bars, so all seven rows must fit: a 22-pixel header plus 7 rows
            // of 20 pixels is 162 pixels, inside the 166-pixel layout row.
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
            // Setting the selection colours to the normal colours, together with ClearSelection,
            // means a clicked cell never shows a highlight.
            summaryGrid.DefaultCellStyle.SelectionBackColor = summaryGrid.DefaultCellStyle.BackColor;
            summaryGrid.DefaultCellStyle.SelectionForeColor = summaryGrid.DefaultCellStyle.ForeColor;
            summaryGrid.RowTemplate.Height = 20;
            summaryGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Property",
                FillWeight = 50f,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            summaryGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Value",
                FillWeight = 50f,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleRight }
            });
            // The property getters and SetSummary address these rows by index 0 to 6, so any
            // reordering here must be matched there.
            summaryGrid.Rows.Add("Total Distance", "-/-");
            summaryGrid.Rows.Add("V-Mean", "-/-");
            summaryGrid.Rows.Add("GPS (Hz)", "-/-");
            summaryGrid.Rows.Add("MaxLeft", "-/-");
            summaryGrid.Rows.Add("MaxRight", "-/-");
            summaryGrid.Rows.Add("MaxBrake", "-/-");
            summaryGrid.Rows.Add("MaxAcc", "-/-");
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
            for (int columnIndex = 0; columnIndex < ColumnHeaders.Length; columnIndex++)
            {
                // Column 0 carries the row labels and gets a larger weight and minimum width than
                // the eleven value columns.
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = "EvaluationColumn" + columnIndex,
                    HeaderText = ColumnHeaders[columnIndex],
                    FillWeight = columnIndex == 0 ? 160f : 100f,
                    MinimumWidth = columnIndex == 0 ? 110 : 55,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }

            TableLayoutPanel evaluationLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0),
                Padding = new Padding(8, 10, 8, 0)
            };
            evaluationLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // This fixed height is sized to the summary grid (22 + 7 × 20 = 162 plus padding); the
            // results grid takes the rest.
            evaluationLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 166f));
            evaluationLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            grid.Margin = new Padding(0, 8, 0, 0);
            evaluationLayout.Controls.Add(summaryGrid, 0, 0);
            evaluationLayout.Controls.Add(grid, 0, 1);
            Controls.Add(evaluationLayout);
            // The start state shows placeholders and only the Limit and Tolerance rows.
            SetSummary("-/-", "-/-", "-/-");
            SetResults(Array.Empty<EvaluationTableRow>());
        }

        /// <summary>
        /// These getters read back the displayed text, so they can return "-/-" or "Calculating …"
        /// progress text instead of a value.
        /// </summary>
        public string TotalDistanceText => Convert.ToString(summaryGrid.Rows[0].Cells[1].Value);
        public string MeanSpeedText => Convert.ToString(summaryGrid.Rows[1].Cells[1].Value);
        public string GpsFrequencyText => Convert.ToString(summaryGrid.Rows[2].Cells[1].Value);
        public string MaximumLeftAccelerationText => Convert.ToString(summaryGrid.Rows[3].Cells[1].Value);
        public string MaximumRightAccelerationText => Convert.ToString(summaryGrid.Rows[4].Cells[1].Value);
        public string MaximumBrakeAccelerationText => Convert.ToString(summaryGrid.Rows[5].Cells[1].Value);
        public string MaximumForwardAccelerationText => Convert.ToString(summaryGrid.Rows[6].Cells[1].Value);
        /// <summary>
        /// Set only by SetSummary. Any call that omits the flag resets it to null.
        /// </summary>
        public bool? IsGpsFrequencyCompliant { get; private set; }

        /// <summary>
        /// Clears all result rows and total markers, and blanks every other summary value and the
        /// GPS colour. The progress text goes into the distance cell, with a negative count shown
        /// as 0; for example, 5 gives "Calculating 0/5...".
        /// </summary>
        public void BeginCalculation(int fileCount)
        {
            SetFileResults(Array.Empty<EvaluationFileResult>(), null);
            SetSummary($"Calculating 0/{Math.Max(0, fileCount)}...", "-/-", "-/-");
        }

        /// <summary>
        /// Appends to the existing table without rebuilding it, so file rows follow Limit and
        /// Tolerance in the order they are reported. Total rows and their colouring only come from
        /// SetFileResults. For example, 3 of 5 completed files shows "Calculating 3/5...".
        /// </summary>
        public void ReportFileResult(EvaluationFileResult fileResult, int completedFiles, int totalFiles)
        {
            if (fileResult == null)
            {
                return;
            }

            AddResultRow(CreateResultRow(fileResult.FileName, fileResult.Values));
            // The unlabelled second row holds the file's percentages, so each file takes two
            // consecutive rows.
            AddResultRow(CreateResultRow(string.Empty, fileResult.Percentages));
            grid.ClearSelection();
            SetSummary($"Calculating {Math.Max(0, completedFiles)}/{Math.Max(0, totalFiles)}...", "-/-", "-/-");
        }

        /// <summary>
        /// The message replaces the distance text, and a blank message becomes "Evaluation failed".
        /// Every other summary cell falls back to "-/-".
        /// </summary>
        public void ReportCalculationError(string message)
        {
            SetSummary(string.IsNullOrWhiteSpace(message) ? "Evaluation failed" : message, "-/-", "-/-");
        }

        /// <summary>
        /// A null or whitespace argument is shown as "-/-". The GPS cell turns light green for
        /// true, misty rose for false, and returns to the default colour for null.
        /// </summary>
        public void SetSummary(string totalDistance, string meanSpeed, string gpsFrequency, bool? isGpsFrequencyCompliant = null,
            string maximumLeftAcceleration = null, string maximumRightAcceleration = null,
            string maximumBrakeAcceleration = null, string maximumForwardAcceleration = null)
        {
            summaryGrid.Rows[0].Cells[1].Value = string.IsNullOrWhiteSpace(totalDistance) ? "-/-" : totalDistance;
            summaryGrid.Rows[1].Cells[1].Value = string.IsNullOrWhiteSpace(meanSpeed) ? "-/-" : meanSpeed;
            summaryGrid.Rows[2].Cells[1].Value = string.IsNullOrWhiteSpace(gpsFrequency) ? "-/-" : gpsFrequency;
            summaryGrid.Rows[3].Cells[1].Value = string.IsNullOrWhiteSpace(maximumLeftAcceleration) ? "-/-" : maximumLeftAcceleration;
            summaryGrid.Rows[4].Cells[1].Value = string.IsNullOrWhiteSpace(maximumRightAcceleration) ? "-/-" : maximumRightAcceleration;
            summaryGrid.Rows[5].Cells[1].Value = string.IsNullOrWhiteSpace(maximumBrakeAcceleration) ? "-/-" : maximumBrakeAcceleration;
            summaryGrid.Rows[6].Cells[1].Value = string.IsNullOrWhiteSpace(maximumForwardAcceleration) ? "-/-" : maximumForwardAcceleration;
            IsGpsFrequencyCompliant = isGpsFrequencyCompliant;
            summaryGrid.Rows[2].Cells[1].Style.BackColor = isGpsFrequencyCompliant.HasValue
                ? isGpsFrequencyCompliant.Value ? Color.LightGreen : Color.MistyRose
                : summaryGrid.DefaultCellStyle.BackColor;
            summaryGrid.ClearSelection();
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the headers the control uses.
        /// </summary>
        public IReadOnlyList<string> GetColumnHeaders()
        {
            return ColumnHeaders.ToArray();
        }

        /// <summary>
        /// Returns a snapshot that includes Limit and Tolerance at indexes 0 and 1, matching grid
        /// row indexes.
        /// </summary>
        public IReadOnlyList<EvaluationTableRow> GetRows()
        {
            return rows.ToArray();
        }

        /// <summary>
        /// Reproduces the colouring rule of SetFileResults. It returns null outside the two total
        /// rows, for the label column, past the end of the compliance list, and for empty
        /// total-percentage cells, which are never coloured. For example, column 3 of a total row
        /// reads totalCompliance[2].
        /// </summary>
        public bool? GetTotalCellCompliance(int rowIndex, int columnIndex)
        {
            if ((rowIndex != totalValueRowIndex && rowIndex != totalPercentageRowIndex) || columnIndex <= 0)
            {
                return null;
            }

            int compliantColumnIndex = columnIndex - 1;
            if (compliantColumnIndex >= totalCompliance.Count)
            {
                return null;
            }

            // The rows list and the grid share indexes, so this bounds check keeps the cell lookup
            // in range.
            if (rowIndex == totalPercentageRowIndex &&
                (rowIndex >= this.rows.Count || columnIndex >= this.rows[rowIndex].Cells.Count ||
                 string.IsNullOrWhiteSpace(this.rows[rowIndex].Cells[columnIndex])))
            {
                return null;
            }

            return totalCompliance[compliantColumnIndex];
        }

        /// <summary>
        /// Always rebuilds from scratch and clears the total markers and compliance. A caller that
        /// wants total colouring must set them afterwards, as SetFileResults does. A null input or
        /// null rows leave only Limit and Tolerance.
        /// </summary>
        public void SetResults(IEnumerable<EvaluationTableRow> resultRows)
        {
            totalValueRowIndex = -1;
            totalPercentageRowIndex = -1;
            totalCompliance = Array.Empty<bool?>();
            rows.Clear();
            // The cells are in ColumnHeaders order; this row and the Tolerance row are fixed text,
            // not computed.
            rows.Add(new EvaluationTableRow(new[] { "Limit", "0.45 m/s²", "0.93 m/s²", "5 m/s²", "5 m/s²",
                "> 25%", "> 35%", "Remainder", "140 km/h", "≥ 10%", "≥ 25%", "≥ 35%" }));
            rows.Add(new EvaluationTableRow(new[] { "Tolerance", "±10%", "±10%", "< 0.02% distance", "< 0.1% distance",
                string.Empty, string.Empty, string.Empty, "< 0.5% distance", string.Empty, string.Empty, string.Empty }));
            if (resultRows != null)
            {
                rows.AddRange(resultRows.Where(row => row != null));
            }

            // Rebuilding the grid from the list keeps its indexes equal to the list's, which
            // ApplyRowStyle depends on.
            grid.Rows.Clear();
            foreach (EvaluationTableRow row in rows)
            {
                AddGridRow(row);
            }
            grid.ClearSelection();
        }

        /// <summary>
        /// Builds two rows for each non-null file, then two total rows labelled with the total's
        /// FileName and that name plus " (%)". These last two rows are then marked and coloured.
        /// </summary>
        public void SetFileResults(IEnumerable<EvaluationFileResult> fileResults, EvaluationFileResult totalResult)
        {
            // This local list shadows the field; SetResults copies it into the field.
            List<EvaluationTableRow> rows = new List<EvaluationTableRow>();
            foreach (EvaluationFileResult fileResult in fileResults ?? Array.Empty<EvaluationFileResult>())
            {
                if (fileResult == null)
                {
                    continue;
                }

                rows.Add(CreateResultRow(fileResult.FileName, fileResult.Values));
                rows.Add(CreateResultRow(string.Empty, fileResult.Percentages));
            }
            if (totalResult != null)
            {
                rows.Add(CreateResultRow(totalResult.FileName, totalResult.Values));
                rows.Add(CreateResultRow(totalResult.FileName + " (%)", totalResult.Percentages));
            }
            SetResults(rows);
            // With a total there are at least four rows (Limit, Tolerance and two total rows), so
            // the last two are the totals. For example, 2 files give 2 + 4 + 2 = 8 rows, with the
            // totals at 6 and 7.
            if (totalResult != null && grid.Rows.Count > 3)
            {
                int totalValuesIndex = grid.Rows.Count - 2;
                int totalPercentagesIndex = grid.Rows.Count - 1;
                totalValueRowIndex = totalValuesIndex;
                totalPercentageRowIndex = totalPercentagesIndex;
                totalCompliance = totalResult.Compliance.ToArray();
                for (int rowIndex = totalValuesIndex; rowIndex <= totalPercentagesIndex; rowIndex++)
                {
                    DataGridViewRow row = grid.Rows[rowIndex];
                    // These styles override the alternating colours that ApplyRowStyle gave the
                    // same rows.
                    row.DefaultCellStyle.BackColor = Color.FromArgb(224, 235, 247);
                    row.DefaultCellStyle.ForeColor = Color.Black;
                    row.DefaultCellStyle.Font = new Font(SystemFonts.MessageBoxFont, FontStyle.Bold);
                }
                // Compliance entry i colours column i + 1. Entries past the last column are
                // ignored, and null entries leave the cell uncoloured.
                for (int complianceIndex = 0; complianceIndex < totalResult.Compliance.Count; complianceIndex++)
                {
                    int columnIndex = complianceIndex + 1;
                    if (columnIndex < grid.Columns.Count)
                    {
                        bool? compliant = totalResult.Compliance[complianceIndex];
                        if (compliant.HasValue)
                        {
                            Color compliantColor = compliant.Value ? Color.LightGreen : Color.MistyRose;
                            grid.Rows[totalValuesIndex].Cells[columnIndex].Style.BackColor = compliantColor;
                            // An empty percentage cell keeps its row colour;
                            // GetTotalCellCompliance follows the same rule.
                            if (!string.IsNullOrWhiteSpace(Convert.ToString(grid.Rows[totalPercentagesIndex].Cells[columnIndex].Value)))
                            {
                                grid.Rows[totalPercentagesIndex].Cells[columnIndex].Style.BackColor = compliantColor;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Fits the values to the column count: the label goes in column 0 and values[i] in column
        /// i + 1. Missing or null values become empty strings, and extra values are dropped. For
        /// example, 3 values fill columns 1 to 3 and leave 4 to 11 empty.
        /// </summary>
        private static EvaluationTableRow CreateResultRow(string rowLabel, IReadOnlyList<string> values)
        {
            string[] cells = new string[ColumnHeaders.Length];
            cells[0] = rowLabel ?? string.Empty;
            for (int columnIndex = 1; columnIndex < cells.Length; columnIndex++)
            {
                int valueIndex = columnIndex - 1;
                cells[columnIndex] = values == null || valueIndex >= values.Count ? string.Empty : values[valueIndex] ?? string.Empty;
            }

            return new EvaluationTableRow(cells);
        }

        /// <summary>
        /// Used while streaming, so the list and the grid grow together and keep the same indexes.
        /// </summary>
        private void AddResultRow(EvaluationTableRow row)
        {
            rows.Add(row);
            AddGridRow(row);
        }

        /// <summary>
        /// Pads or cuts the row to exactly ColumnHeaders.Length cells, because Rows.Add takes one
        /// object per column. The style is chosen by the index at which the row lands.
        /// </summary>
        private void AddGridRow(EvaluationTableRow row)
        {
            object[] cells = Enumerable.Range(0, ColumnHeaders.Length)
                .Select(index => index < row.Cells.Count ? row.Cells[index] ?? string.Empty : string.Empty)
                .Cast<object>()
                .ToArray();
            int rowIndex = grid.Rows.Add(cells);
            ApplyRowStyle(grid.Rows[rowIndex], rowIndex);
        }

        /// <summary>
        /// Row 0 is bold and row 1 is italic. After those, rows at an odd offset from 2 are greyed;
        /// for example, row 5 gives (5 − 2) % 2 = 1. With rows added in pairs, that grey row is
        /// each file's percentages row.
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

        private void Grid_CellPainting(object sender, DataGridViewCellPaintingEventArgs e)
        {
            // Negative indexes mark header cells, which keep their default borders.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            // The event is not marked handled, so the default painting still runs with this single
            // border on every side.
            e.AdvancedBorderStyle.All = DataGridViewAdvancedCellBorderStyle.Single;
        }
    }
}
