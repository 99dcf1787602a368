/*
 * Builds the data set tab and handles the lazy loading that happens on tab switches. When a main
 * tab is selected, MainTabs_SelectedIndexChanged calls one Ensure method for that tab. Each Ensure
 * method uses a loaded or initialized flag so its work runs once, while the export file list and
 * the map are refreshed on every visit. InitializeDataSetTab creates the toolbar, the checkbox
 * tree and the editable grid in code, and grid edits are written back to the matching DataOverview
 * entry and saved. The export part restores the export choices from the application settings at
 * start, saves them whenever a choice changes, and keeps the two delimiter radio buttons mutually
 * exclusive in code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace PelvaNix
{
    public partial class Form1
    {
        /// <summary>
        /// Runs on every tab switch. The export button and progress bar are reset whenever any tab
        /// other than DataExport is shown, so a finished or failed export state is not still on
        /// display when the user returns. The tab checks are independent ifs, but only one tab can
        /// be selected, so at most one tab branch runs per switch.
        /// </summary>
        private void MainTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            LogStartup($"MainTabs_SelectedIndexChanged | selected={MainTabs.SelectedTab?.Text}");

            if (!ReferenceEquals(MainTabs.SelectedTab, DataExport))
            {
                ResetStartExportButtonVisualState();
                ResetExportProgressBar();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, SingleFile))
            {
                CopyDataSetSelectionToSingleFile();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, GarleraIntern))
            {
                UpdateGpsCalibrationChart();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, DataSet))
            {
                ApplyInitialDataSetSplitterDistance();
                // With a root data storage path the tree is not built automatically. A warning is
                // shown instead and dataSetTreeLoaded stays false, so the tree loads on the first
                // visit after the path has been changed.
                if (IsRootDataStoragePath(datastoragepath.Text))
                {
                    LogStartup("MainTabs_SelectedIndexChanged blocked | root data storage path");
                    ShowRootPathAutoLoadWarning();
                }
                else
                {
                    EnsureDataSetTreeLoaded();
                }
            }

            if (ReferenceEquals(MainTabs.SelectedTab, checkpoints))
            {
                EnsureCheckpointDataLoaded();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, DataExport))
            {
                // Unlike the other branches this one has no loaded flag. The export file list is
                // rebuilt from the currently checked tree entries on every visit, so checks
                // changed on the data set tab are picked up.
                UpdateExportFileList(GetCheckedDataSetFilePaths());
                EnsureExportDirectoryDefault();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, Devices))
            {
                // Device data is bound to the grid before the listener and the timers are started.
                EnsureDeviceDataLoaded();
                EnsureDeviceServicesInitialized();
            }

            if (ReferenceEquals(MainTabs.SelectedTab, tabPage2))
            {
                // EnsureMapReady has no loaded flag, so InitializeMap and AddRoute run on every
                // visit to this tab.
                EnsureMapReady();
            }
        }

        private void EnsureDataSetTreeLoaded()
        {
            LogStartup("EnsureDataSetTreeLoaded enter");

            // The flag is set only after RefreshDataSetTree returns, so if the refresh throws, the
            // next visit to the tab tries again. The refresh button and the grouping box bypass
            // this check by clearing the flag themselves.
            if (dataSetTreeLoaded)
            {
                LogStartup("EnsureDataSetTreeLoaded skipped | already loaded");
                return;
            }

            LogStartup("EnsureDataSetTreeLoaded before RefreshDataSetTree");
            RefreshDataSetTree();
            dataSetTreeLoaded = true;

            LogStartup("EnsureDataSetTreeLoaded exit");
        }

        private void EnsureDeviceDataLoaded()
        {
            LogStartup("EnsureDeviceDataLoaded enter");

            if (deviceDataLoaded)
            {
                LogStartup("EnsureDeviceDataLoaded skipped | already loaded");
                return;
            }

            LogStartup("EnsureDeviceDataLoaded before LoadDeviceData");
            DeviceDataFile deviceData = LoadDeviceData();
            LogStartup("EnsureDeviceDataLoaded after LoadDeviceData");

            // Only a file whose Version is exactly "1.2" replaces the binding list. For any other
            // version, deviceListbinding keeps whatever it held before, that value is still bound
            // to the grid, and the flag is still set, so this method does not read the file again.
            if (deviceData.Version == "1.2")
            {
                deviceListbinding = new BindingList<Device>(deviceData.Devices);
            }

            dataGridViewDevices.DataSource = deviceListbinding;
            deviceDataLoaded = true;

            LogStartup("EnsureDeviceDataLoaded exit");
        }

        private void EnsureDeviceServicesInitialized()
        {
            LogStartup("EnsureDeviceServicesInitialized enter");

            // Runs once per form: this method never creates the listener, the refresh timer or the
            // FTP sync timer a second time.
            if (deviceServicesInitialized)
            {
                LogStartup("EnsureDeviceServicesInitialized skipped | already initialized");
                return;
            }

            udpService = new UdpListenerService(22123);
            // The handler is attached before Start, so no received message can be raised without a
            // subscriber.
            udpService.OnMessageReceived += UdpService_OnMessageReceived;
            udpService.Start();

            // A Windows Forms timer raises Tick on the UI thread, and an interval of 30000 ms
            // fires RefreshTimer_Tick every 30 seconds.
            refreshTimer = new System.Windows.Forms.Timer();
            refreshTimer.Interval = 30000;
            refreshTimer.Tick += RefreshTimer_Tick;
            refreshTimer.Start();

            StartFtpSyncTimer();

            deviceServicesInitialized = true;
            LogStartup("EnsureDeviceServicesInitialized exit");
        }

        private void EnsureMapReady()
        {
            LogStartup("EnsureMapReady enter");
            InitializeMap();
            AddRoute();
            // BeginInvoke needs a created window handle, hence the checks. The call queues
            // RefreshMapRouteGeometry to run after the current message, that is, after this tab
            // switch has been handled.
            if (gmap != null && !gmap.IsDisposed && gmap.IsHandleCreated)
            {
                gmap.BeginInvoke((Action)RefreshMapRouteGeometry);
            }
            LogStartup("EnsureMapReady exit");
        }

        private void EnsureCheckpointDataLoaded()
        {
            LogStartup("EnsureCheckpointDataLoaded enter");

            // Checkpoint data loads only while checkBox1 is checked. Skipping leaves
            // checkpointDataLoaded false, so a later visit with checkBox1 checked still loads the
            // data. Once the data is loaded, unchecking the box has no effect here.
            if (checkpointDataLoaded || !checkBox1.Checked)
            {
                LogStartup($"EnsureCheckpointDataLoaded skipped | loaded={checkpointDataLoaded} | checkbox={checkBox1.Checked}");
                return;
            }

            LoadLastUsedFile();
            checkpointDataLoaded = true;

            LogStartup("EnsureCheckpointDataLoaded exit");
        }

        private void InitializeDataSetTab()
        {
            // Without a DataSet tab page, no controls or handlers are created. The later methods
            // that use these fields check them for null themselves.
            if (DataSet == null)
            {
                return;
            }

            // The toolbar fills the first table row, whose height is fixed at 42 pixels below. The
            // controls inside it sit at fixed pixel locations from left to right, so widening one
            // control means shifting the Location of every control after it.
            dataSetToolbarPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Height = 42
            };
            // Resizes of both the tab page and the split container retry the one-time splitter
            // placement, because the real width is known only after layout.
            DataSet.SizeChanged += DataSet_SizeChanged;

            dataSetLayoutPanel = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            // One column and two rows: a fixed 42 pixel toolbar row on top, with the split
            // container taking all the remaining height.
            dataSetLayoutPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            dataSetLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
            dataSetLayoutPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            dataSetGroupingComboBox = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(8, 9),
                Size = new Size(100, 21)
            };
            // SelectedIndex 0 makes Filename the starting grouping. It is set before the handler
            // is attached, so setting it here does not trigger a tree rebuild.
            dataSetGroupingComboBox.Items.AddRange(new object[] { "Filename", "Date", "Job", "Set", "Vehicle" });
            dataSetGroupingComboBox.SelectedIndex = 0;
            dataSetGroupingComboBox.SelectedIndexChanged += DataSetGroupingComboBox_SelectedIndexChanged;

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

            // The doubled ampersand shows one literal & instead of marking a mnemonic key. This
            // button and Export start disabled. The style is applied right away because
            // EnabledChanged fires only on later changes.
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

            // FixedPanel.Panel1 keeps the tree pane width constant when the window resizes, so
            // only the grid grows or shrinks. The SplitterDistance given here is set before the
            // container has a real size; ApplyInitialDataSetSplitterDistance sets it again once
            // the width is usable.
            dataSetSplitContainer = new SplitContainer
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                FixedPanel = FixedPanel.Panel1,
                SplitterDistance = DataSetInitialLeftPaneWidth
            };
            dataSetSplitContainer.SizeChanged += DataSetSplitContainer_SizeChanged;

            // The checkboxes supply the checked entries used for map creation and export.
            // HideSelection false keeps the selected node highlighted while focus is in the grid.
            dataSetTreeView = new TreeView
            {
                CheckBoxes = true,
                Dock = DockStyle.Fill,
                HideSelection = false
            };
            dataSetTreeView.AfterCheck += DataSetTreeView_AfterCheck;
            dataSetTreeView.AfterSelect += DataSetTreeView_AfterSelect;

            // AutoGenerateColumns is off, so only the columns from InitializeDataSetGridColumns
            // appear. The grid is editable as a whole, and each column's ReadOnly decides which
            // cells accept input.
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
            dataSetGrid.CellEndEdit += DataSetGrid_CellEndEdit;

            dataSetSummaryPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 50,
                BackColor = Color.FromArgb(242, 246, 250),
                BorderStyle = BorderStyle.FixedSingle,
                Padding = new Padding(8, 5, 8, 5)
            };

            dataSetSummaryLabel = new Label
            {
                AutoEllipsis = false,
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Summary: no selected data sets."
            };

            dataSetSummaryPanel.Controls.Add(dataSetSummaryLabel);

            InitializeDataSetGridColumns();

            dataSetSplitContainer.Panel1.Controls.Add(dataSetTreeView);
            dataSetSplitContainer.Panel2.Controls.Add(dataSetGrid);
            dataSetSplitContainer.Panel2.Controls.Add(dataSetSummaryPanel);
            dataSetSummaryPanel.BringToFront();

            dataSetLayoutPanel.Controls.Add(dataSetToolbarPanel, 0, 0);
            dataSetLayoutPanel.Controls.Add(dataSetSplitContainer, 0, 1);

            DataSet.Controls.Add(dataSetLayoutPanel);
            UpdateDataSetSummary(null);
            // Tried once here in case the container already has a usable width; otherwise the size
            // handlers retry later.
            ApplyInitialDataSetSplitterDistance();
        }

        /// <summary>
        /// Both size handlers only forward to ApplyInitialDataSetSplitterDistance, which ignores
        /// every call after its first success.
        /// </summary>
        private void DataSet_SizeChanged(object sender, EventArgs e)
        {
            ApplyInitialDataSetSplitterDistance();
        }

        private void DataSetSplitContainer_SizeChanged(object sender, EventArgs e)
        {
            ApplyInitialDataSetSplitterDistance();
        }

        private void ApplyInitialDataSetSplitterDistance()
        {
            // One-shot: after the first successful placement, later resizes never overwrite
            // splitter positions the user has set.
            if (dataSetInitialSplitterDistanceApplied ||
                dataSetSplitContainer == null ||
                dataSetSplitContainer.IsDisposed)
            {
                return;
            }

            // Below 300 pixels the container is treated as not yet laid out. The method returns
            // without setting the flag, so a later resize tries again.
            int totalWidth = dataSetSplitContainer.ClientSize.Width;
            if (totalWidth < 300)
            {
                return;
            }

            // The largest legal distance leaves room for the splitter and for the minimum width of
            // the right pane. For example, with a client width of 1000, SplitterWidth 4 and
            // Panel2MinSize 25, the limit is 971. DataSetInitialLeftPaneWidth is used if it does
            // not exceed 971, and the result is then raised to Panel1MinSize if it is smaller. If
            // not even the minimum left width fits, nothing is set.
            int maximumSplitterDistance = totalWidth - dataSetSplitContainer.SplitterWidth - dataSetSplitContainer.Panel2MinSize;
            if (maximumSplitterDistance < dataSetSplitContainer.Panel1MinSize)
            {
                return;
            }

            int targetDistance = Math.Min(DataSetInitialLeftPaneWidth, maximumSplitterDistance);
            targetDistance = Math.Max(dataSetSplitContainer.Panel1MinSize, targetDistance);

            try
            {
                dataSetSplitContainer.SplitterDistance = targetDistance;
                dataSetInitialSplitterDistanceApplied = true;
                LogStartup($"DataSet initial splitter distance applied | distance={targetDistance} width={totalWidth}");
            }
            catch (InvalidOperationException ex)
            {
                // A rejected assignment leaves the flag false, so the next SizeChanged retries
                // instead of giving up.
                LogStartup("DataSet initial splitter distance deferred | " + ex.Message);
            }
        }

        private void InitializeDataSetGridColumns()
        {
            if (dataSetGrid == null)
            {
                return;
            }

            // Clearing first makes a repeated call rebuild the same column set instead of
            // appending duplicates.
            dataSetGrid.Columns.Clear();

            // DataPropertyName binds each column to the property of that name on the bound rows,
            // which DataSetGrid_CellEndEdit reads as DataSetGridEntry. The column Names set here
            // are the ones DataSetGrid_CellEndEdit matches, so renaming a column means changing
            // both places.
            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Job",
                DataPropertyName = "Job",
                Name = "DataSetJob",
                FillWeight = 10,
                ReadOnly = false
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "GPS Set",
                DataPropertyName = "Set",
                Name = "DataSetSet",
                FillWeight = 8,
                ReadOnly = false
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Vehicle ID",
                DataPropertyName = "VehicleId",
                Name = "DataSetVehicleId",
                FillWeight = 10,
                ReadOnly = false
            });

            dataSetGrid.Columns.Add(new DataGridViewTextBoxColumn
            {
                HeaderText = "Driver",
                DataPropertyName = "Driver",
                Name = "DataSetDriver",
                FillWeight = 10,
                ReadOnly = false
            });

            // Columns from here on, except Notes, are read-only. DataSetGrid_CellEndEdit writes
            // back only the five editable columns, so edits to these columns would not be stored
            // anyway.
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

            // The export controls are wired here as well. Removing each handler before adding it
            // keeps a single subscription even when this method runs more than once, so one click
            // starts one export.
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

            // If neither delimiter button is checked, radioButton1 becomes the default.
            // InitializeDataExportSettings sets both buttons from the saved delimiter.
            if (radioButton1 != null && radioButton2 != null && !radioButton1.Checked && !radioButton2.Checked)
            {
                radioButton1.Checked = true;
            }
        }

        private void ExportDelimiterRadioButton_CheckedChanged(object sender, EventArgs e)
        {
            // Keeps radioButton1 and radioButton2 exclusive by unchecking the other button.
            // Unchecking raises CheckedChanged on that button, which then stops at the Checked
            // test below, so the two handlers do not loop.
            RadioButton changedRadioButton = sender as RadioButton;
            if (changedRadioButton == null || !changedRadioButton.Checked)
            {
                return;
            }

            if (ReferenceEquals(changedRadioButton, radioButton1) &&
                radioButton2 != null &&
                radioButton2.Checked)
            {
                radioButton2.Checked = false;
                return;
            }

            if (ReferenceEquals(changedRadioButton, radioButton2) &&
                radioButton1 != null &&
                radioButton1.Checked)
            {
                radioButton1.Checked = false;
            }
        }

        private void CreateDataSetMapButton_EnabledChanged(object sender, EventArgs e)
        {
            ApplyCreateDataSetMapButtonStyle();
        }

        private void ApplyCreateDataSetMapButtonStyle()
        {
            if (createDataSetMapButton == null)
            {
                return;
            }

            // The button's default font is cached on the first call, and a bold copy is made from
            // it once, so later style changes reuse these two Font objects.
            if (createDataSetMapButtonDefaultFont == null)
            {
                createDataSetMapButtonDefaultFont = createDataSetMapButton.Font;
                createDataSetMapButtonPrimaryFont = new Font(createDataSetMapButtonDefaultFont, FontStyle.Bold);
            }

            // Flat style combined with UseVisualStyleBackColor false is needed for BackColor and
            // the FlatAppearance colors to take effect.
            createDataSetMapButton.FlatStyle = FlatStyle.Flat;
            createDataSetMapButton.UseVisualStyleBackColor = false;

            // State priority: an active fast graph import gets the yellow style even while the
            // button is disabled. Otherwise an enabled button gets the blue style, and a disabled
            // one falls back to system colors with the default font.
            if (isFastGraphImportActive)
            {
                createDataSetMapButton.BackColor = Color.FromArgb(255, 217, 64);
                createDataSetMapButton.ForeColor = Color.Black;
                createDataSetMapButton.Font = createDataSetMapButtonPrimaryFont;
                createDataSetMapButton.FlatAppearance.BorderSize = 2;
                createDataSetMapButton.FlatAppearance.BorderColor = Color.FromArgb(178, 124, 0);
                createDataSetMapButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(255, 226, 96);
                createDataSetMapButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(230, 177, 35);
            }
            else if (createDataSetMapButton.Enabled)
            {
                createDataSetMapButton.BackColor = Color.FromArgb(0, 120, 215);
                createDataSetMapButton.ForeColor = Color.White;
                createDataSetMapButton.Font = createDataSetMapButtonPrimaryFont;
                createDataSetMapButton.FlatAppearance.BorderSize = 2;
                createDataSetMapButton.FlatAppearance.BorderColor = Color.FromArgb(0, 84, 153);
                createDataSetMapButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(0, 138, 230);
                createDataSetMapButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(0, 90, 158);
            }
            else
            {
                createDataSetMapButton.BackColor = SystemColors.Control;
                createDataSetMapButton.ForeColor = SystemColors.GrayText;
                createDataSetMapButton.Font = createDataSetMapButtonDefaultFont;
                createDataSetMapButton.FlatAppearance.BorderSize = 1;
                createDataSetMapButton.FlatAppearance.BorderColor = SystemColors.ControlDark;
                createDataSetMapButton.FlatAppearance.MouseOverBackColor = SystemColors.Control;
                createDataSetMapButton.FlatAppearance.MouseDownBackColor = SystemColors.Control;
            }
        }

        private void DataSetGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // Clicks on header cells and row headers arrive with negative indices and are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }

            string columnName = dataSetGrid.Columns[e.ColumnIndex].Name;
            // Only the five editable columns are written back. This list must match the columns
            // built with ReadOnly false in InitializeDataSetGridColumns.
            if (columnName != "DataSetJob" && columnName != "DataSetSet" && columnName != "DataSetVehicleId" && columnName != "DataSetDriver" && columnName != "DataSetNotes")
            {
                return;
            }

            // The bound row object already holds the edited value, so the new text is read from
            // rowEntry rather than from the cell.
            DataSetGridEntry rowEntry = dataSetGrid.Rows[e.RowIndex]?.DataBoundItem as DataSetGridEntry;
            if (rowEntry == null)
            {
                return;
            }

            // The row's file path is mapped to the path used by the data overview. A row without a
            // matching entry is not saved, and its edited value stays only in the grid.
            string overviewPath = ResolveDataOverviewPath(rowEntry.FilePath);
            DataOverview overviewEntry = FindDataOverviewEntryByPath(overviewPath);
            if (overviewEntry == null)
            {
                return;
            }

            switch (columnName)
            {
                case "DataSetJob":
                    // Null edits are stored as empty strings.
                    overviewEntry.Job = rowEntry.Job ?? string.Empty;
                    break;
                case "DataSetSet":
                    overviewEntry.Set = rowEntry.Set ?? string.Empty;
                    break;
                case "DataSetVehicleId":
                    overviewEntry.VehicleId = rowEntry.VehicleId ?? string.Empty;
                    break;
                case "DataSetDriver":
                    overviewEntry.Driver = rowEntry.Driver ?? string.Empty;
                    break;
                case "DataSetNotes":
                    overviewEntry.Notes = rowEntry.Notes ?? string.Empty;
                    break;
            }

            // The overview entry is sanitized before anything is stored. All five fields are then
            // copied back to the row, so the grid shows exactly the values that are saved.
            overviewEntry.SanitizeForXml();
            rowEntry.Job = overviewEntry.Job;
            rowEntry.Set = overviewEntry.Set;
            rowEntry.VehicleId = overviewEntry.VehicleId;
            rowEntry.Driver = overviewEntry.Driver;
            rowEntry.Notes = overviewEntry.Notes;
            // The override is stored first. Device orientation rows are refreshed only when the
            // vehicle id changed, and then the per-file row info and the whole overview are saved,
            // so every committed edit of these cells is saved at once.
            StoreDataSetOverride(rowEntry.FilePath, columnName, overviewEntry);
            if (columnName == "DataSetVehicleId")
            {
                RefreshDeviceOrientationRows();
            }
            SaveRowInfoFile(overviewEntry);
            SaveDataOverview();
        }

        private void RefreshDataSetButton_Click(object sender, EventArgs e)
        {
            // Clearing the flag forces a rebuild even though the tree is already loaded. The flag
            // is set again afterwards, so the next tab switch does not rebuild it once more.
            dataSetTreeLoaded = false;
            RefreshDataSetTree();
            dataSetTreeLoaded = true;
        }

        private void DataSetGroupingComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each grouping change rebuilds the tree in the same way as the refresh button.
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

        private void ScanAllDataSetButton_Click(object sender, EventArgs e)
        {
            // Scans with no file list; the re-scan button passes its own list of marked files.
            UpdateDataHandler.UpdateData(this, false, null);
        }

        private void ReScanDataSetButton_Click(object sender, EventArgs e)
        {
            // Re-scan uses the marked entries from GetMarkedDataSetFilePaths, while map creation
            // and export use the checked entries, so the two selections can differ.
            List<string> selectedFilePaths = GetMarkedDataSetFilePaths();
            if (selectedFilePaths.Count == 0)
            {
                MessageBox.Show(
                    "Bitte markieren Sie zuerst mindestens eine Datei für den Re-Scan.",
                    "Keine Auswahl",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // {0:N0} formats the count with group separators, for example 1,234 under an English
            // culture.
            DialogResult confirmResult = MessageBox.Show(
                string.Format("Re-scan {0:N0} selected data file(s) and overwrite the corresponding XML-derived dataset entries?", selectedFilePaths.Count),
                "Confirm Re-Scan",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (confirmResult != DialogResult.Yes)
            {
                return;
            }

            UpdateDataHandler.UpdateData(this, true, selectedFilePaths);
        }

        private async void CreateDataSetMapButton_Click(object sender, EventArgs e)
        {
            // A click while a run is in progress is ignored without any message.
            if (isMapGraphGenerationRunning)
            {
                return;
            }

            List<string> selectedFilePaths = GetCheckedDataSetFilePaths();
            if (selectedFilePaths.Count == 0)
            {
                MessageBox.Show(
                    "Please check at least one dataset entry first.",
                    "No Selection",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // An empty selection never reaches this call; the checked paths are passed on as they
            // are.
            await GenerateMapsAndGraphsForFilePathsAsync(selectedFilePaths);
        }

        private bool IsSingleFileExport
        {
            get { return exportSingleFileMode.Checked; }
        }

        private void InitializeExportSourceSelection()
        {
            // Order matters here. ExportSourceModeChanged is attached before the saved settings
            // are loaded, so restoring the source mode also updates the controls.
            // DataExportSettingsChanged is attached only after loading, so restoring does not save
            // the values straight back.
            exportSingleFileMode.CheckedChanged += ExportSourceModeChanged;
            exportSelectedFilesMode.CheckedChanged += ExportSourceModeChanged;
            selectExportFile.Click += SelectExportFile_Click;
            InitializeAutomaticExportControls();
            InitializeDataExportSettings();
            InitializeImuExportUnitSelection();
            UpdateExportSourceControls();
        }

        private void InitializeDataExportSettings()
        {
            try
            {
                // Saved values are applied one control at a time. If reading a setting throws, the
                // error is logged and the controls after it keep their current values.
                var settings = Properties.Settings.Default;
                this.exportSingleFilePath.Text = settings.DataExportSingleFilePath;
                this.automaticExportDirectoryPath.Text = settings.DataExportWatchDirectory;
                this.exportdir.Text = settings.DataExportTargetDirectory;
                this.exportIMU.Checked = settings.DataExportImu;
                this.exportGPS.Checked = settings.DataExportGps;
                this.ExportPT100.Checked = settings.DataExportTemperature;
                this.GroupFiles.Checked = settings.DataExportGroupFiles;
                // The delimiter is stored as text: exactly ";" selects radioButton2, and any other
                // value selects radioButton1.
                this.radioButton2.Checked = settings.DataExportDelimiter == ";";
                this.radioButton1.Checked = !this.radioButton2.Checked;
                // Any stored mode other than "SingleFile" or "Automatic" selects the
                // selected-files mode.
                this.exportSingleFileMode.Checked = settings.DataExportSourceMode == "SingleFile";
                this.exportAutomaticMode.Checked = settings.DataExportSourceMode == "Automatic";
                this.exportSelectedFilesMode.Checked = !exportSingleFileMode.Checked && !exportAutomaticMode.Checked;
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("DataExport.LoadSettings", ex.ToString());
            }

            // These handlers are attached after the values are set, even if loading failed, so
            // later user changes are always saved.
            foreach (var checkBox in new[] { exportIMU, exportGPS, ExportPT100, GroupFiles })
            {
                checkBox.CheckedChanged += DataExportSettingsChanged;
            }
            foreach (var radioButton in new[] { exportSingleFileMode, exportSelectedFilesMode, exportAutomaticMode, radioButton1, radioButton2 })
            {
                radioButton.CheckedChanged += DataExportSettingsChanged;
            }
            exportSingleFilePath.TextChanged += DataExportSettingsChanged;
            automaticExportDirectoryPath.TextChanged += DataExportSettingsChanged;
            // The target directory saves on Validated, after focus leaves the box, rather than on
            // every keystroke like the two path boxes above.
            exportdir.Validated += DataExportSettingsChanged;
        }

        private void DataExportSettingsChanged(object sender, EventArgs e)
        {
            var radioButton = sender as RadioButton;
            // Switching radio buttons raises CheckedChanged on both the button being unchecked and
            // the one being checked. Only the checked one saves, so each switch saves once.
            if (radioButton != null && !radioButton.Checked)
            {
                return;
            }

            SaveDataExportSettings();
        }

        private void SaveDataExportSettings()
        {
            try
            {
                var settings = Properties.Settings.Default;
                // Mode precedence is Automatic, then SingleFile, then SelectedFiles, using the
                // same names that InitializeDataExportSettings reads back.
                settings.DataExportSourceMode = this.IsAutomaticExport ? "Automatic" : this.IsSingleFileExport ? "SingleFile" : "SelectedFiles";
                settings.DataExportSingleFilePath = this.exportSingleFilePath.Text;
                settings.DataExportWatchDirectory = this.automaticExportDirectoryPath.Text;
                settings.DataExportTargetDirectory = this.exportdir.Text;
                settings.DataExportImu = this.exportIMU.Checked;
                // The IMU unit index is saved only once its combo box exists.
                if (imuExportUnitComboBox != null)
                {
                    settings.DataExportImuUnit = imuExportUnitComboBox.SelectedIndex;
                }
                settings.DataExportGps = this.exportGPS.Checked;
                settings.DataExportTemperature = this.ExportPT100.Checked;
                settings.DataExportGroupFiles = this.GroupFiles.Checked;
                // Saves ";" when radioButton2 is checked and "," otherwise, the reverse of the
                // mapping used when loading.
                settings.DataExportDelimiter = this.radioButton2.Checked ? ";" : ",";
                // Save persists all the user settings at once. A failure is only logged, and the
                // controls keep their values unsaved.
                settings.Save();
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("DataExport.SaveSettings", ex.ToString());
            }
        }

        private void ExportSourceModeChanged(object sender, EventArgs e)
        {
            var radioButton = sender as RadioButton;
            // Only the newly checked button acts, so one switch runs this block once.
            if (radioButton != null && radioButton.Checked)
            {
                // Choosing single file or selected files stops automatic export monitoring if it
                // is running. Choosing the automatic mode does not start monitoring here.
                if ((ReferenceEquals(radioButton, exportSingleFileMode) || ReferenceEquals(radioButton, exportSelectedFilesMode)) && IsMonitoringExports)
                {
                    StopAutomaticExportMonitoring();
                }
                UpdateExportSourceControls();
                ResetStartExportButtonVisualState();
                ResetExportProgressBar();
            }
        }
    }
}
