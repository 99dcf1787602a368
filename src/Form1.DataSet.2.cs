/*
 * Builds the data-set tab at run time (a toolbar, a check-box tree beside an editable grid, and a
 * summary strip) and wires the export controls on the export tab. Toolbar and tree actions gather
 * file paths and pass them to scanning, map-and-graph generation or the export tab. The export
 * reads the checked paths, analyses them alone or as one group, and writes one CSV per chosen
 * type. Several flags are shared between these handlers: isExportRunning, stopDataScanRequested,
 * dataSetInitialSplitterDistanceApplied and checkpointDataLoaded. InitializeDataSetTab must run
 * before any handler here, because they use the controls it creates.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelvaNix
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs LoadLastUsedFile at most once, and only while checkBox1 is checked. When the box is
        /// unchecked the flag stays false, so a later call made after the box has been checked can
        /// still load.
        /// </summary>
        private void EnsureCheckpointDataLoaded()
        {
            LogStartup("EnsureCheckpointDataLoaded enter");

            if (checkpointDataLoaded || !checkBox1.Checked)
            {
                LogStartup($"EnsureCheckpointDataLoaded skipped | loaded={checkpointDataLoaded} | checkbox={checkBox1.Checked}");
                return;
            }

            LoadLastUsedFile();

            // The flag is set only after LoadLastUsedFile returns, so the skip test above starts
            // to apply from the next call on.
            checkpointDataLoaded = true;
            LogStartup("EnsureCheckpointDataLoaded exit");
        }

        /// <summary>
        /// Builds every data-set control in code and places it in the DataSet tab page; nothing is
        /// created when that page is null. The result is a two-row table with a fixed 42-pixel
        /// toolbar row over a split view that fills the rest: the tree on the left, and the grid
        /// with the summary strip on the right.
        /// </summary>
        private void InitializeDataSetTab()
        {
            if (DataSet is null)
                return;

            // Dock Fill makes the panel take the 42-pixel absolute row defined below, so the
            // Height value matches that row rather than driving it.
            dataSetToolbarPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 42
            };

            // Prevent the WinForms default splitter position from winning over
            // the configured initial left-pane width after the MDI child becomes
            // visible and receives its final layout size.
            DataSet.SizeChanged += DataSet_SizeChanged;

            dataSetLayoutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };

            dataSetLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            dataSetLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            dataSetLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            // The four grouping choices are fixed strings, and changing the selection rebuilds the
            // tree. Selecting index 0 before the handler is attached means the initial choice does
            // not trigger a rebuild.
            dataSetGroupingComboBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(8, 9),
                Size = new Size(100, 21)
            };

            dataSetGroupingComboBox.Items.AddRange(new object[] { "Filename", "Date", "Job", "Set" });
            dataSetGroupingComboBox.SelectedIndex = 0;
            dataSetGroupingComboBox.SelectedIndexChanged += DataSetGroupingComboBox_SelectedIndexChanged;

            // Toolbar buttons use absolute positions on one line at y = 9, laid out left to right
            // with small gaps; widening one button means shifting every control to its right.
            refreshDataSetButton = new Button
            {
                Location = new Point(114, 9),
                Size = new Size(90, 23),
                Text = "Refresh"
            };
            refreshDataSetButton.Click += RefreshDataSetButton_Click;

            expandDataSetButton = new Button
            {
                Location = new Point(210, 9),
                Size = new Size(90, 23),
                Text = "Expand all"
            };
            expandDataSetButton.Click += ExpandDataSetButton_Click;

            collapseDataSetButton = new Button
            {
                Location = new Point(306, 9),
                Size = new Size(90, 23),
                Text = "Collapse all"
            };
            collapseDataSetButton.Click += CollapseDataSetButton_Click;

            scanAllDataSetButton = new Button
            {
                Location = new Point(402, 9),
                Size = new Size(100, 23),
                Text = "Scan all data"
            };
            scanAllDataSetButton.Click += ScanAllDataSetButton_Click;

            reScanDataSetButton = new Button
            {
                Location = new Point(508, 9),
                Size = new Size(90, 23),
                Text = "Re-Scan"
            };
            reScanDataSetButton.Click += ReScanDataSetButton_Click;

            // Starts disabled and is restyled both here and on every Enabled change, so its
            // colours always match its current state. The doubled ampersand shows a literal "&"
            // instead of a mnemonic underline.
            createDataSetMapButton = new Button
            {
                Location = new Point(622, 9),
                Size = new Size(156, 23),
                Text = "Create Map && Graphs",
                Enabled = false
            };
            createDataSetMapButton.Click += CreateDataSetMapButton_Click;
            createDataSetMapButton.EnabledChanged += CreateDataSetMapButton_EnabledChanged;
            ApplyCreateDataSetMapButtonStyle();

            exportDataSetButton = new Button
            {
                Location = new Point(784, 9),
                Size = new Size(90, 23),
                Text = "Export",
                Enabled = false
            };
            exportDataSetButton.Click += ExportDataSetButton_Click;

            dataSetStatusLabel = new Label
            {
                AutoSize = false,
                Location = new Point(888, 13),
                Size = new Size(260, 16),
                Text = "No dataset loaded."
            };

            dataSetToolbarPanel.Controls.Add(dataSetGroupingComboBox);
            dataSetToolbarPanel.Controls.Add(refreshDataSetButton);
            dataSetToolbarPanel.Controls.Add(expandDataSetButton);
            dataSetToolbarPanel.Controls.Add(collapseDataSetButton);
            dataSetToolbarPanel.Controls.Add(scanAllDataSetButton);
            dataSetToolbarPanel.Controls.Add(reScanDataSetButton);
            dataSetToolbarPanel.Controls.Add(createDataSetMapButton);
            dataSetToolbarPanel.Controls.Add(exportDataSetButton);
            dataSetToolbarPanel.Controls.Add(dataSetStatusLabel);

            // FixedPanel.Panel1 keeps the tree pane's width fixed when the window is resized, so
            // only the grid side grows or shrinks. The SplitterDistance set here can be lost
            // before the control has its final size, which is why
            // ApplyInitialDataSetSplitterDistance is called again from the size handlers.
            dataSetSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                FixedPanel = FixedPanel.Panel1,
                SplitterDistance = DataSetInitialLeftPaneWidth
            };
            dataSetSplitContainer.SizeChanged += DataSetSplitContainer_SizeChanged;

            // Check boxes on the tree nodes are what GetCheckedDataSetFilePaths reads for the map,
            // export and start-export actions.
            dataSetTreeView = new TreeView
            {
                CheckBoxes = true,
                Dock = DockStyle.Fill,
                HideSelection = false
            };
            dataSetTreeView.AfterCheck += DataSetTreeView_AfterCheck;
            dataSetTreeView.AfterSelect += DataSetTreeView_AfterSelect;

            // AutoGenerateColumns is false, so only the columns added in
            // InitializeDataSetGridColumns appear. The grid as a whole is editable, but every
            // column except Notes is marked read-only.
            dataSetGrid = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToOrderColumns = true,
                AutoGenerateColumns = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = false,
                RowHeadersVisible = false,
                MultiSelect = true,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect
            };

            // Persist edited notes as soon as the cell edit ends.
            dataSetGrid.CellEndEdit += DataSetGrid_CellEndEdit;

            dataSetSummaryPanel = new Panel
            {
Dock = DockStyle.Bottom,
Height = 30,
BackColor = Color.FromArgb(242, 246, 250),
BorderStyle = BorderStyle.FixedSingle,
Padding = new Padding(8, 5, 8, 5)
};

            dataSetSummaryLabel = new Label
            {
                AutoEllipsis = true,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Summary: no selected data sets."
            };

            dataSetSummaryPanel.Controls.Add(dataSetSummaryLabel);

            // Columns must exist before the grid is placed and bound, because they rely on
            // DataPropertyName rather than on auto-generation.
            InitializeDataSetGridColumns();

            dataSetSplitContainer.Panel1.Controls.Add(dataSetTreeView);
            dataSetSplitContainer.Panel2.Controls.Add(dataSetGrid);
            dataSetSplitContainer.Panel2.Controls.Add(dataSetSummaryPanel);
            dataSetSummaryPanel.BringToFront();

            dataSetLayoutPanel.Controls.Add(dataSetToolbarPanel, 0, 0);
            dataSetLayoutPanel.Controls.Add(dataSetSplitContainer, 0, 1);

            DataSet.Controls.Add(dataSetLayoutPanel);

            // Starts the summary with no selection, before any tree node is checked or selected.
            UpdateDataSetSummary(null);

            // This first attempt often returns early because the container is still below the
            // 300-pixel threshold; the two SizeChanged handlers retry until it succeeds.
            ApplyInitialDataSetSplitterDistance();
        }

        /// <summary>
        /// Retries the one-time splitter placement whenever the tab page is resized; once the
        /// placement has succeeded, each retry returns at once.
        /// </summary>
        private void DataSet_SizeChanged(object sender, EventArgs e)
        {
            ApplyInitialDataSetSplitterDistance();
        }

        /// <summary>
        /// Same retry as the tab page handler, but triggered when the split container itself is
        /// resized.
        /// </summary>
        private void DataSetSplitContainer_SizeChanged(object sender, EventArgs e)
        {
            ApplyInitialDataSetSplitterDistance();
        }

        /// <summary>
        /// Sets the splitter to the configured left-pane width once, clamped to what the current
        /// width allows, and then sets a flag so later resizes never override the user's own
        /// splitter moves. It gives up for now whenever the container is too narrow, and leaves the
        /// next resize to try again.
        /// </summary>
        private void ApplyInitialDataSetSplitterDistance()
        {
            if (dataSetInitialSplitterDistanceApplied || dataSetSplitContainer is null || dataSetSplitContainer.IsDisposed)
                return;

            int splitterWidth = dataSetSplitContainer.ClientSize.Width;
            // Widths under 300 pixels are treated as a layout that is not final yet, so a value
            // computed from them would be wrong once the tab is shown at full size.
            if (splitterWidth < 300)
                return;

            // Largest distance that still leaves room for the splitter bar and Panel2's minimum
            // width. For example, a width of 400 with a 4-pixel bar and a Panel2MinSize of 25
            // gives 371, so any larger configured width is cut to 371.
            int maximumDistance = splitterWidth - dataSetSplitContainer.SplitterWidth - dataSetSplitContainer.Panel2MinSize;
            if (maximumDistance < dataSetSplitContainer.Panel1MinSize)
                return;

            // Clamps from both sides: first down to the maximum, then up to Panel1MinSize. The
            // check above guarantees that these two limits never cross.
            int distance = Math.Min(DataSetInitialLeftPaneWidth, maximumDistance);
            distance = Math.Max(dataSetSplitContainer.Panel1MinSize, distance);

            try
            {
                // The flag is set only after the assignment succeeds. If SplitterDistance throws
                // InvalidOperationException, the flag stays false and a later size change tries
                // again.
                dataSetSplitContainer.SplitterDistance = distance;
                dataSetInitialSplitterDistanceApplied = true;
                LogStartup($"DataSet initial splitter distance applied | distance={distance} width={splitterWidth}");
            }
            catch (InvalidOperationException ex)
            {
                LogStartup("DataSet initial splitter distance deferred | " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the grid columns from scratch and also attaches the export-tab handlers.
        /// Clearing the columns first means a repeated call does not duplicate them.
        /// </summary>
        private void InitializeDataSetGridColumns()
        {
            if (dataSetGrid is null)
                return;

            dataSetGrid.Columns.Clear();

            // Each DataPropertyName binds to a property of the bound DataSetGridEntry rows.
            // FillWeight splits the width in proportion: the visible weights add up to 136, so
            // File-Path (24) gets about 18% and Notes (18) about 13%.
            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Job",
                DataPropertyName = "Job",
                Name = "DataSetJob",
                FillWeight = 10,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Set",
                DataPropertyName = "Set",
                Name = "DataSetSet",
                FillWeight = 8,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Driver",
                DataPropertyName = "Driver",
                Name = "DataSetDriver",
                FillWeight = 10,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Distance (km)",
                DataPropertyName = "DistanceKm",
                Name = "DataSetDistanceKm",
                FillWeight = 10,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "V-Mean (km/h)",
                DataPropertyName = "VMeanKmh",
                Name = "DataSetVMeanKmh",
                FillWeight = 10,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "V-Max (km/h)",
                DataPropertyName = "VMaxKmh",
                Name = "DataSetVMaxKmh",
                FillWeight = 10,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Temp (Max)",
                DataPropertyName = "TempMaxC",
                Name = "DataSetTempMaxC",
                FillWeight = 9,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Temp (Min)",
                DataPropertyName = "TempMinC",
                Name = "DataSetTempMinC",
                FillWeight = 9,
                ReadOnly = true
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Meas. Date",
                DataPropertyName = "MeasDate",
                Name = "DataSetMeasDate",
                FillWeight = 10,
                ReadOnly = true
            });

            // Hidden but still bound, so it can be shown again without changing the data source.
            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Sum g (GPS)",
                DataPropertyName = "SumGpsG",
                Name = "DataSetSumGpsG",
                FillWeight = 10,
                ReadOnly = true,
                Visible = false
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "GPS (Hz)",
                DataPropertyName = "GpsMs",
                Name = "DataSetGpsMs",
                FillWeight = 8,
                ReadOnly = true
            });

            // Notes is the only editable column. DataSetGrid_CellEndEdit looks for this exact
            // column name, so renaming the column would stop notes from being saved.
            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Notes",
                DataPropertyName = "Notes",
                Name = "DataSetNotes",
                FillWeight = 18,
                ReadOnly = false
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "File-Path",
                DataPropertyName = "FilePath",
                Name = "DataSetFilePath",
                FillWeight = 24,
                ReadOnly = true
            });

            // Each handler is removed before it is added. Removing one that is not attached does
            // nothing, so calling this method again never attaches the same handler twice.
            if (FindExportDir != null)
            {
                FindExportDir.Click -= FindExportDir_Click;
                FindExportDir.Click += FindExportDir_Click;
            }

            if (button10 != null)
            {
                button10.Click -= StartExportButton_Click;
                button10.Click += StartExportButton_Click;
            }

            if (radioButton1 != null)
            {
                radioButton1.CheckedChanged -= ExportDelimiterRadioButton_CheckedChanged;
                radioButton1.CheckedChanged += ExportDelimiterRadioButton_CheckedChanged;
            }

            if (radioButton2 != null)
            {
                radioButton2.CheckedChanged -= ExportDelimiterRadioButton_CheckedChanged;
                radioButton2.CheckedChanged += ExportDelimiterRadioButton_CheckedChanged;
            }

            // Ensure that a delimiter is always selected. The comma is the
            // default when neither radio button has been checked yet.
            if (radioButton1 != null && radioButton2 != null && !radioButton1.Checked && !radioButton2.Checked)
                radioButton1.Checked = true;
        }

        /// <summary>
        /// Reacts only when a button becomes checked. Unchecking the other button raises this event
        /// again for it, but that call returns at the first test because its sender is no longer
        /// checked.
        /// </summary>
        private void ExportDelimiterRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            if (sender is not RadioButton checkedRadioButton || !checkedRadioButton.Checked)
                return;

            // Keep the two delimiter options mutually exclusive.
            if (ReferenceEquals(checkedRadioButton, radioButton1) && radioButton2 != null && radioButton2.Checked)
                radioButton2.Checked = false;
            else if (ReferenceEquals(checkedRadioButton, radioButton2) && radioButton1 != null && radioButton1.Checked)
                radioButton1.Checked = false;
        }

        private void CreateDataSetMapButton_EnabledChanged(object sender, EventArgs e)
        {
            ApplyCreateDataSetMapButtonStyle();
        }

        /// <summary>
        /// Chooses one of three looks in priority order: an active fast graph import (yellow) wins
        /// over the enabled state (blue), and all other cases get the grey disabled look.
        /// FlatStyle.Flat and UseVisualStyleBackColor = false are both needed for the custom back
        /// and border colours to show.
        /// </summary>
        private void ApplyCreateDataSetMapButtonStyle()
        {
            if (createDataSetMapButton is null)
                return;

            // The button's original font is stored on the first call and the bold variant is built
            // from it once. Later calls switch between these two cached fonts and do not create
            // new ones.
            if (createDataSetMapButtonDefaultFont is null)
            {
                createDataSetMapButtonDefaultFont = createDataSetMapButton.Font;
                createDataSetMapButtonPrimaryFont = new Font(createDataSetMapButtonDefaultFont, FontStyle.Bold);
            }

            createDataSetMapButton.FlatStyle = FlatStyle.Flat;
            createDataSetMapButton.UseVisualStyleBackColor = false;

            if (isFastGraphImportActive)
            {
                createDataSetMapButton.BackColor = Color.FromArgb(255, 217, 64);
                createDataSetMapButton.ForeColor = Color.Black;
                createDataSetMapButton.Font = createDataSetMapButtonPrimaryFont;
                createDataSetMapButton.FlatAppearance.BorderSize = 2;
                createDataSetMapButton.FlatAppearance.BorderColor = Color.FromArgb(178, 124, 0);
                createDataSetMapButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 226, 96);
                createDataSetMapButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 177, 35);
                return;
            }

            if (createDataSetMapButton.Enabled)
            {
                createDataSetMapButton.BackColor = Color.FromArgb(0, 120, 215);
                createDataSetMapButton.ForeColor = Color.White;
                createDataSetMapButton.Font = createDataSetMapButtonPrimaryFont;
                createDataSetMapButton.FlatAppearance.BorderSize = 2;
                createDataSetMapButton.FlatAppearance.BorderColor = Color.FromArgb(0, 84, 153);
                createDataSetMapButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 138, 230);
                createDataSetMapButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 90, 158);
                return;
            }

            createDataSetMapButton.BackColor = SystemColors.Control;
            createDataSetMapButton.ForeColor = SystemColors.GrayText;
            createDataSetMapButton.Font = createDataSetMapButtonDefaultFont;
            createDataSetMapButton.FlatAppearance.BorderSize = 1;
            createDataSetMapButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
            createDataSetMapButton.FlatAppearance.MouseOverBackColor = SystemColors.Control;
            createDataSetMapButton.FlatAppearance.MouseDownBackColor = SystemColors.Control;
        }

        /// <summary>
        /// Saves an edited note back to its data-overview entry. Edits in other columns, header
        /// cells, and rows whose bound item is not a DataSetGridEntry are ignored.
        /// </summary>
        private void DataSetGrid_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;

            if (dataSetGrid.Columns[e.ColumnIndex].Name != "DataSetNotes")
                return;

            DataSetGridEntry? rowItem = dataSetGrid.Rows[e.RowIndex]?.DataBoundItem as DataSetGridEntry;
            if (rowItem is null)
                return;

            // The row's file path is resolved first, because the overview lookup works on the
            // resolved path. Rows with no matching entry are dropped without saving.
            string resolvedPath = ResolveDataOverviewPath(rowItem.FilePath);
            DataOverview? entry = FindDataOverviewEntryByPath(resolvedPath);
            if (entry is null)
                return;

            // A null note is stored as an empty string. The note is sanitised before it is written
            // back to the row, so the grid shows exactly the text that both saves below persist.
            entry.Notes = rowItem.Notes ?? string.Empty;
            entry.SanitizeForXml();
            rowItem.Notes = entry.Notes;
            // The per-row info file is written before the overall overview, and both receive the
            // same sanitised note.
            SaveRowInfoFile(entry);
            SaveDataOverview();
        }

        /// <summary>
        /// dataSetTreeLoaded is cleared while the tree is rebuilt and set again afterwards, so any
        /// code that checks it sees the tree as not loaded during the rebuild.
        /// </summary>
        private void RefreshDataSetButton_Click(object sender, EventArgs e)
        {
            dataSetTreeLoaded = false;
            RefreshDataSetTree();
            dataSetTreeLoaded = true;
        }

        /// <summary>
        /// A grouping change triggers the same full tree rebuild as the Refresh button, under the
        /// same loaded-flag bracketing.
        /// </summary>
        private void DataSetGroupingComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            dataSetTreeLoaded = false;
            RefreshDataSetTree();
            dataSetTreeLoaded = true;
        }

        private void ExpandDataSetButton_Click(object sender, EventArgs e)
        {
            dataSetTreeView?.ExpandAll();
        }

        private void CollapseDataSetButton_Click(object sender, EventArgs e)
        {
            dataSetTreeView?.CollapseAll();
        }

        /// <summary>
        /// A full scan passes false and no path list. The re-scan path below passes true together
        /// with the marked paths.
        /// </summary>
        private void ScanAllDataSetButton_Click(object sender, EventArgs e)
        {
            UpdateDataHandler.UpdateData(this, false, null);
        }

        /// <summary>
        /// Re-scan works on the marked paths, not the checked ones used by the map and export
        /// actions. The user must confirm first, because the existing XML-derived entries for those
        /// files are overwritten.
        /// </summary>
        private void ReScanDataSetButton_Click(object sender, EventArgs e)
        {
            List<string> filePaths = GetMarkedDataSetFilePaths();
            if (filePaths.Count == 0)
            {
                MessageBox.Show(
                    "Bitte markieren Sie zuerst mindestens eine Datei für den Re-Scan.",
                    "Keine Auswahl",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // N0 formats the count with group separators and no decimals, following the current
            // culture (for example 1234 becomes "1,234" in English).
            DialogResult result = MessageBox.Show(
                $"Re-scan {filePaths.Count:N0} selected data file(s) and overwrite the corresponding XML-derived dataset entries?",
                "Confirm Re-Scan",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            UpdateDataHandler.UpdateData(this, true, filePaths);
        }

        private void CreateDataSetMapButton_Click(object sender, EventArgs e)
        {
            List<string> filePaths = GetCheckedDataSetFilePaths();
            if (filePaths.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one dataset entry first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            GenerateMapsAndGraphsForFilePaths(filePaths);
        }

        /// <summary>
        /// Does not export anything itself. It lists the checked files on the export tab, makes
        /// sure a target folder is filled in, and switches to that tab, where the start button runs
        /// the real export.
        /// </summary>
        private void ExportDataSetButton_Click(object sender, EventArgs e)
        {
            List<string> filePaths = GetCheckedDataSetFilePaths();
            if (filePaths.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one dataset entry first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            UpdateExportFileList(filePaths);
            EnsureExportDirectoryDefault();

            if (MainTabs != null && DataExport != null)
                MainTabs.SelectedTab = DataExport;
        }

        /// <summary>
        /// Shows only the file names, one per line, with blank names left out. A null list produces
        /// an empty text box.
        /// </summary>
        private void UpdateExportFileList(List<string> filePaths)
        {
            if (ExportList is null)
                return;

            ExportList.Text = string.Join(Environment.NewLine, (filePaths ?? new List<string>()).Select(Path.GetFileName).Where(fileName => !string.IsNullOrWhiteSpace(fileName)));
        }

        /// <summary>
        /// Fills the export folder only when it is empty, using an "export" subfolder of the data
        /// storage path, and creates that folder on disk right away. A folder the user has already
        /// entered is never replaced.
        /// </summary>
        private void EnsureExportDirectoryDefault()
        {
            if (exportdir is null)
                return;

            if (!string.IsNullOrWhiteSpace(exportdir.Text))
                return;

            if (!string.IsNullOrWhiteSpace(datastoragepath?.Text))
            {
                string defaultTarget = Path.Combine(datastoragepath.Text, "export");
                Directory.CreateDirectory(defaultTarget);
                exportdir.Text = defaultTarget;
            }
        }

        /// <summary>
        /// UseVisualStyleBackColor must be false, or the themed background hides the colour. The
        /// start-export handler uses these colours to show running (khaki), done (light green) and
        /// cancelled (misty rose).
        /// </summary>
        private void SetStartExportButtonVisualState(Color backColor)
        {
            if (button10 is null)
                return;

            button10.UseVisualStyleBackColor = false;
            button10.BackColor = backColor;
        }

        private void ResetStartExportButtonVisualState()
        {
            if (button10 is null)
                return;

            button10.UseVisualStyleBackColor = true;
            button10.BackColor = SystemColors.Control;
        }

        /// <summary>
        /// Maximum is set to 1 rather than 0 so that it stays above Minimum and the bar shows as
        /// empty.
        /// </summary>
        public void ResetExportProgressBar()
        {
            if (exportprogress is null)
                return;

            exportprogress.Minimum = 0;
            exportprogress.Maximum = 1;
            exportprogress.Value = 0;
        }

        public void ResetExportAndScanProgressBars()
        {
            ResetExportProgressBar();

            if (progressBar1 is null)
                return;

            progressBar1.Minimum = 0;
            progressBar1.Maximum = 1;
            progressBar1.Value = 0;
        }

        /// <summary>
        /// Ignored unless an export is running. A maximum of 0 or less becomes 1, so an empty
        /// workload shows an empty bar instead of a full one.
        /// </summary>
        public void SetExportProgressMaximum(int maximum)
        {
            if (exportprogress is null || !IsExportRunning)
                return;

            exportprogress.Minimum = 0;
            exportprogress.Maximum = Math.Max(1, maximum);
            exportprogress.Value = 0;
        }

        /// <summary>
        /// Clamps the value into the bar's range so that an out-of-range step cannot make the
        /// assignment throw. For example, with Maximum 10, the value 12 becomes 10 and the value -3
        /// becomes 0.
        /// </summary>
        public void SetExportProgressValue(int value)
        {
            if (exportprogress is null || !IsExportRunning)
                return;

            int safeValue = Math.Max(exportprogress.Minimum, Math.Min(value, exportprogress.Maximum));
            exportprogress.Value = safeValue;
        }

        /// <summary>
        /// The same button starts an export and, while one runs, asks it to stop. Checks run in
        /// order (any checked entry, at least one export type, a target folder), and the first
        /// failure shows a message and leaves the flags untouched.
        /// </summary>
        private async void StartExportButton_Click(object sender, EventArgs e)
        {
            if (isExportRunning)
            {
                RequestStopDataScan();
                SetStartExportButtonVisualState(Color.MistyRose);
                return;
            }

            List<string> filePaths = GetCheckedDataSetFilePaths();
            if (filePaths.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one dataset entry first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // This rejects only when all three type boxes exist and are all unchecked. If any of
            // them is null, the check passes.
            if (exportIMU != null && !exportIMU.Checked &&
                exportGPS != null && !exportGPS.Checked &&
                ExportPT100 != null && !ExportPT100.Checked)
            {
                MessageBox.Show(
                    "Please select at least one export type first.",
                    "No Export Type",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrWhiteSpace(exportdir?.Text))
            {
                MessageBox.Show(
                    "Please choose a valid target directory first.",
                    "Invalid Target Directory",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            bool wasCancelled = false;

            try
            {
                // Start button doubles as Stop button while an export is running.
                isExportRunning = true;
                // The stop request is cleared before the export starts, so an earlier stop click
                // does not cancel this run.
                stopDataScanRequested = false;
                SetStartExportButtonVisualState(Color.Khaki);

                ResetExportProgressBar();
                // Creates the target folder if it is missing, then runs the export synchronously
                // on the UI thread. Stopping depends on ShouldStopDataScan, which is checked
                // between the analysis and write steps.
                Directory.CreateDirectory(exportdir.Text);
                ExecuteDataExport(filePaths);
                // Fills the bar to its maximum after success; the running flag is still set here,
                // so SetExportProgressValue accepts the value.
                SetExportProgressValue(exportprogress?.Maximum ?? 0);
                SetStartExportButtonVisualState(Color.LightGreen);
            }
            catch (OperationCanceledException)
            {
                wasCancelled = true;
                SetStartExportButtonVisualState(Color.MistyRose);
            }
            catch (Exception ex)
            {
                ResetStartExportButtonVisualState();
                MessageBox.Show(
                    "Export failed: " + ex.Message,
                    "Export Error",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
            finally
            {
                // Both flags are cleared whatever the outcome, so the next click starts a new
                // export instead of sending a stop request.
                isExportRunning = false;
                stopDataScanRequested = false;
            }

            // After a cancel, the misty-rose colour stays for five seconds. The button and both
            // progress bars are then reset, but only if no new export has started and the export
            // tab is still shown.
            if (wasCancelled)
            {
                await Task.Delay(5000);

                if (!isExportRunning && MainTabs.SelectedTab == DataExport)
                {
                    ResetStartExportButtonVisualState();
                    ResetExportAndScanProgressBars();
                }
            }
        }

        /// <summary>
        /// The dialog opens in the current export folder if it exists, otherwise in the data
        /// storage folder. Cancelling the dialog leaves the folder text unchanged.
        /// </summary>
        private void FindExportDir_Click(object sender, EventArgs e)
        {
            using FolderBrowserDialog dialog = new FolderBrowserDialog();

            if (!string.IsNullOrWhiteSpace(exportdir?.Text) && Directory.Exists(exportdir.Text))
                dialog.SelectedPath = exportdir.Text;
            else if (!string.IsNullOrWhiteSpace(datastoragepath?.Text) && Directory.Exists(datastoragepath.Text))
                dialog.SelectedPath = datastoragepath.Text;

            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                if (exportdir != null)
                    exportdir.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// With GroupFiles checked, all paths are analysed together and one set of CSVs is written,
        /// named after the first file. Otherwise each path is analysed and written on its own. The
        /// stop flag is checked before and after every analysis, so cancelling never interrupts a
        /// CSV half-written.
        /// </summary>
        private void ExecuteDataExport(List<string> filePaths)
        {
            if (GroupFiles != null && GroupFiles.Checked)
            {
                if (ShouldStopDataScan())
                    throw new OperationCanceledException("Export cancelled.");

                AnalyzeDataForFilePaths(filePaths);

                if (ShouldStopDataScan())
                    throw new OperationCanceledException("Export cancelled.");

                // First() relies on the caller's check that at least one path is present.
                string baseFileName = Path.GetFileNameWithoutExtension(filePaths.First());
                WriteSelectedExportFiles(baseFileName);
            }
            else
            {
                foreach (string path in filePaths)
                {
                    if (ShouldStopDataScan())
                        throw new OperationCanceledException("Export cancelled.");

                    AnalyzeDataForFilePaths(new List<string> { path });

                    if (ShouldStopDataScan())
                        throw new OperationCanceledException("Export cancelled.");

                    string baseFileName = Path.GetFileNameWithoutExtension(path);
                    WriteSelectedExportFiles(baseFileName);
                }
            }
        }

        /// <summary>
        /// Writes one CSV per checked type into the export folder, named after the base file name
        /// plus a type suffix (for example "run7" becomes "run7.IMU.csv"). Existing files with
        /// those names are overwritten, because the writers open their files with append set to
        /// false.
        /// </summary>
        private void WriteSelectedExportFiles(string baseFileName)
        {
            if (string.IsNullOrWhiteSpace(baseFileName) || string.IsNullOrWhiteSpace(exportdir?.Text))
                return;

            if (exportIMU != null && exportIMU.Checked)
            {
                string imuPath = Path.Combine(exportdir.Text, baseFileName + ".IMU.csv");
                WriteImuExport(imuPath);
            }

            if (exportGPS != null && exportGPS.Checked)
            {
                string gpsPath = Path.Combine(exportdir.Text, baseFileName + ".GPS.csv");
                WriteGpsExport(gpsPath);
            }

            if (ExportPT100 != null && ExportPT100.Checked)
            {
                string pt100Path = Path.Combine(exportdir.Text, baseFileName + ".PT100.csv");
                WriteTemperatureExport(pt100Path);
            }
        }

        /// <summary>
        /// A semicolon is used only when radioButton2 is checked. Every other case uses a comma,
        /// including the case where the radio buttons are null.
        /// </summary>
        private string GetSelectedExportDelimiter()
        {
            if (radioButton2 != null && radioButton2.Checked)
                return ";";

            return ",";
        }

        /// <summary>
        /// Writes whatever DSNlist holds when it is called; ExecuteDataExport calls it right after
        /// AnalyzeDataForFilePaths. Each field is followed by the delimiter and a space, in both
        /// the header and the rows.
        /// </summary>
        private void WriteImuExport(string filePath)
        {
            string delimiter = GetSelectedExportDelimiter();

            using StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
            writer.NewLine = "\r\n";
            writer.WriteLine(string.Join(delimiter + " ",
                "Date",
                "Time",
                "Milliseconds",
                "Acceleration X",
                "Acceleration Y",
                "Acceleration Z"));

            foreach (DSNEntry item in DSNlist)
            {
                // Timestamps are read as Unix milliseconds and shown in local time. Date, time and
                // the millisecond part go into three separate columns.
                DateTime timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)item.timestamp).LocalDateTime;
                // Argument 6 is the delimiter. F0 under the invariant culture rounds each axis
                // value to a whole number (12.6 becomes "13"), whatever the machine's locale.
                writer.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy.MM.dd}{6} {1:HH:mm:ss}{6} {2:000}{6} {3:F0}{6} {4:F0}{6} {5:F0}",
                    timestamp,
                    timestamp,
                    timestamp.Millisecond,
                    item.ValueX,
                    item.ValueY,
                    item.ValueZ,
                    delimiter));
            }
        }

        /// <summary>
        /// Writes one line per GPS entry in GPSposList: a local date, a time with milliseconds, and
        /// the raw PUBX sentence.
        /// </summary>
        private void WriteGpsExport(string filePath)
        {
            string delimiter = GetSelectedExportDelimiter();

            using StreamWriter writer = new StreamWriter(filePath, false, Encoding.UTF8);
            writer.NewLine = "\r\n";
            writer.WriteLine(string.Join(delimiter + " ", "Date", "Time", "PUBX"));

            foreach (GPSpos item in GPSposList)
            {
                DateTime timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)item.timestamp).LocalDateTime;
                // The sentence's own commas become the chosen delimiter so that its fields line up
                // as CSV columns. With ";" selected, "a,b" becomes "a;b"; with "," nothing
                // changes. A null sentence is written as empty.
                string pubx = (item.pubxRaw ?? string.Empty).Replace(",", delimiter);
                writer.WriteLine(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0:yyyy.MM.dd}{3} {1:HH:mm:ss.fff}{3} {2}",
                    timestamp,
                    timestamp,
                    pubx,
                    delimiter));
            }
        }
    }
}
