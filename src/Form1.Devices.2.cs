/*
 * Partial of the main form that handles bulk graph import mode, XML text cleanup and version
 * sniffing, the data overview grid (columns, header-click sorting, relative path display), and the
 * device grid fed by UDP announcements and polled by an FTP sync timer. Most handlers share a few
 * pieces of state: the storage directory in the datastoragepath text box, the dataoverviewlist
 * binding list, and deviceListbinding. Each BeginFastGraphImport call must be matched by an
 * EndFastGraphImport, because the layout suspensions it starts are only undone there. On close,
 * the device list and overview are saved and the UDP service is stopped.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using GMap.NET.WindowsForms;
using System.Xml;
using System.IO;
using GMap.NET;
using GMap.NET.WindowsForms.ToolTips;
using GMap.NET.WindowsForms.Markers;
using System.Collections.Generic;
using System.IO.Ports;
using System.Drawing.Imaging;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using System.Media;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PelvaNix;
using System.Globalization;
using System.ComponentModel;
using System.Reflection;
using System.Collections;
using System.Text;
using System.Diagnostics.Eventing.Reader;
using System.Net;
using System.DirectoryServices;
using System.Net.Http;
using GMap.NET.MapProviders;


namespace PelvaNix
{
    public partial class Form1 : Form

    {

        /// <summary>
        /// Read-only view of the flag that is true between BeginFastGraphImport and
        /// EndFastGraphImport, so other code can check the mode without changing it.
        /// </summary>
        public bool IsFastGraphImportActive => isFastGraphImportActive;
        /// <summary>
        /// Read-only view of isExportRunning; nothing in this part sets it.
        /// </summary>
        public bool IsExportRunning => isExportRunning;

        /// <summary>
        /// Enters bulk import mode by setting the flag, showing the wait cursor, restyling the
        /// dataset map button and suspending layout on three containers. SuspendLayout calls nest,
        /// so a call without the matching EndFastGraphImport leaves these containers unable to lay
        /// out.
        /// </summary>
        public void BeginFastGraphImport()
        {
            isFastGraphImportActive = true;
            UseWaitCursor = true;
            // The style is applied after the flag is set so it reflects import mode, and Refresh
            // repaints the button at once instead of waiting for the message loop, which the
            // import may keep busy.
            ApplyCreateDataSetMapButtonStyle();
            createDataSetMapButton?.Refresh();

            // The null checks let this run even when a container has not been created.
            if (tabPage3 is not null)
            {
                tabPage3.SuspendLayout();
            }

            if (GraphTab is not null)
            {
                GraphTab.SuspendLayout();
            }

            if (MainTabs is not null)
            {
                MainTabs.SuspendLayout();
            }
        }

        /// <summary>
        /// Leaves bulk import mode. Layout resumes in the reverse of the suspend order: MainTabs,
        /// GraphTab, then tabPage3. The parameterless ResumeLayout also performs any layout that is
        /// pending.
        /// </summary>
        public void EndFastGraphImport()
        {
            isFastGraphImportActive = false;
            UseWaitCursor = false;

            if (MainTabs is not null)
            {
                MainTabs.ResumeLayout();
            }

            if (GraphTab is not null)
            {
                GraphTab.ResumeLayout();
            }

            if (tabPage3 is not null)
            {
                tabPage3.ResumeLayout();
            }

            // Restyled after the flag is cleared so the button shows the idle state again.
            ApplyCreateDataSetMapButtonStyle();
        }

        /// <summary>
        /// Cleans text in two passes before XML parsing and reports each kind of removal in its own
        /// out value. The first pass deletes numeric character references whose code point XML does
        /// not allow. The second deletes raw characters that XML does not allow, while keeping
        /// valid surrogate pairs. Null or empty input is returned unchanged and both counts are
        /// zero.
        /// </summary>
        private string RemoveInvalidXmlCharacters(string input, out int removedCharacterCount, out int removedCharacterReferenceCount)
        {
            if (string.IsNullOrEmpty(input))
            {
                removedCharacterCount = 0;
                removedCharacterReferenceCount = 0;
                return input;
            }

            int removedReferenceCount = 0;
            // Matches decimal (&#65;) and hexadecimal (&#x41;) references. Only a lowercase x is
            // matched, so a form like &#X41; passes through untouched.
            var withoutInvalidCharRefs = System.Text.RegularExpressions.Regex.Replace(
                input,
                @"&#(?:(?<dec>\d+)|x(?<hex>[0-9A-Fa-f]+));",
                match =>
                {
                    int codePoint;
                    if (match.Groups["dec"].Success)
                    {
                        // TryParse fails on values too large for int, such as a twenty-digit
                        // reference, and that reference is then dropped.
                        if (!int.TryParse(match.Groups["dec"].Value, out codePoint))
                        {
                            removedReferenceCount++;
                            return string.Empty;
                        }
                    }
                    else if (!int.TryParse(match.Groups["hex"].Value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out codePoint))
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    // Code points above 0x10FFFF are outside Unicode, so for example &#x110000; is
                    // removed.
                    if (codePoint < 0 || codePoint > 0x10FFFF)
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    // ConvertFromUtf32 throws for the surrogate range 0xD800–0xDFFF, and the catch
                    // drops those references. A single-char result is checked with IsXmlChar, so
                    // &#1; is removed and &#65; is kept. Code points above 0xFFFF give two chars
                    // and are kept without that check.
                    try
                    {
                        var character = char.ConvertFromUtf32(codePoint);
                        if (character.Length == 1 && !XmlConvert.IsXmlChar(character[0]))
                        {
                            removedReferenceCount++;
                            return string.Empty;
                        }
                    }
                    catch
                    {
                        removedReferenceCount++;
                        return string.Empty;
                    }

                    // Allowed references stay in their escaped form and are not decoded here.
                    return match.Value;
                },
                System.Text.RegularExpressions.RegexOptions.Singleline);
            // C# lambdas cannot assign out parameters, so the lambda counts into a local that is
            // copied out after Replace finishes.
            removedCharacterReferenceCount = removedReferenceCount;

            var sb = new System.Text.StringBuilder(withoutInvalidCharRefs.Length);
            removedCharacterCount = 0;

            // Scans the remaining literal text one char at a time. An invalid char is kept only if
            // it is a high surrogate followed by a matching low surrogate; in that case both are
            // appended and i skips the low one. IsXmlSurrogatePair takes the low char first, so
            // the next char is passed before the current one. A lone surrogate counts as one
            // removed character.
            for (var i = 0; i < withoutInvalidCharRefs.Length; i++)
            {
                var ch = withoutInvalidCharRefs[i];
                if (XmlConvert.IsXmlChar(ch))
                {
                    sb.Append(ch);
                }
                else if (i + 1 < withoutInvalidCharRefs.Length && XmlConvert.IsXmlSurrogatePair(withoutInvalidCharRefs[i + 1], ch))
                {
                    sb.Append(ch).Append(withoutInvalidCharRefs[i + 1]);
                    i++;
                }
                else
                {
                    removedCharacterCount++;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reads the Version attribute of the DataOverviewFile element with a regex rather than an
        /// XML parser, so it still works on text that would fail to parse. Matching ignores case,
        /// reads only double-quoted values and takes the first match. It returns null for blank
        /// input or when no such attribute is found.
        /// </summary>
        private string ExtractDataOverviewFileVersion(string xmlContent)
        {
            if (string.IsNullOrWhiteSpace(xmlContent))
            {
                return null;
            }

            var match = System.Text.RegularExpressions.Regex.Match(
                xmlContent,
                "<DataOverviewFile\\b[^>]*\\bVersion\\s*=\\s*\"(?<version>[^\"]+)\"",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);

            return match.Success ? match.Groups["version"].Value : null;
        }

        /// <summary>
        /// Clicks while no scan runs are ignored. After the stop request the button is disabled, so
        /// the stop cannot be requested twice; nothing here enables it again.
        /// </summary>
        private void StopScanButton_Click(object? sender, EventArgs e)
        {
            if (!isDataScanRunning)
            {
                return;
            }

            RequestStopDataScan();
            if (StopScanButton != null)
            {
                StopScanButton.Enabled = false;
            }
        }

        /// <summary>
        /// Builds the overview grid's columns by hand and binds it to dataoverviewlist. With
        /// AutoGenerateColumns off, only the columns added below appear, whatever properties
        /// DataOverview has.
        /// </summary>
        private void InitDataOverviewGrid()
        {
            dataOverviewGrid.AutoGenerateColumns = false;
            dataOverviewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataOverviewGrid.DataSource = dataoverviewlist;

            dataOverviewGrid.Columns.Clear();
            dataOverviewGrid.CellFormatting += DataOverviewGrid_CellFormatting;
            dataOverviewGrid.CellEndEdit += DataOverviewGrid_CellEndEdit;
			dataOverviewGrid.ColumnHeaderMouseClick += DataOverviewGrid_ColumnHeaderMouseClick;

            // Job Column
            DataGridViewTextBoxColumn colJob = new DataGridViewTextBoxColumn
            {
                HeaderText = "Job",
                DataPropertyName = "Job",
                Name = "Job",
                FillWeight = 10
            };

            // Set Column
            DataGridViewTextBoxColumn colSet = new DataGridViewTextBoxColumn
            {
                HeaderText = "Set",
                DataPropertyName = "Set",
                Name = "Set",
                FillWeight = 10
            };

            // Driver Column
            DataGridViewTextBoxColumn colDriver = new DataGridViewTextBoxColumn
            {
                HeaderText = "Driver",
                DataPropertyName = "Driver",
                FillWeight = 20
            };

            // Only some columns get a Name (Job, Set, MeasDate, SumGpsG, Dateipfad, gpshz, Notes),
            // and only those can be looked up by name in Columns.
            DataGridViewTextBoxColumn colMeasDate = new DataGridViewTextBoxColumn
            {
                HeaderText = "Meas.Date",
                DataPropertyName = "MeasDate",
                Name = "MeasDate",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            // SumG Column
            DataGridViewTextBoxColumn colSumGpsG = new DataGridViewTextBoxColumn
            {
                HeaderText = "Sum g (GPS)",
                DataPropertyName = "SumGpsG",
                Name = "SumGpsG",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };


            DataGridViewTextBoxColumn colFilepath = new DataGridViewTextBoxColumn
            {
                HeaderText = "Dateipfad",
                DataPropertyName = "Dateipfad",
                Name = "Dateipfad",
                FillWeight = 50
            };

            DataGridViewTextBoxColumn colAnzahl = new DataGridViewTextBoxColumn
            {
                HeaderText = "Anzahl",
                DataPropertyName = "Anzahl",
                FillWeight = 5,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            DataGridViewTextBoxColumn colDuration = new DataGridViewTextBoxColumn
            {
                HeaderText = "Distance (km)",
                DataPropertyName = "Distance",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            DataGridViewTextBoxColumn colVMean = new DataGridViewTextBoxColumn
            {
                HeaderText = "V-Mean (km/h)",
                DataPropertyName = "vmean",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            DataGridViewTextBoxColumn colVMax = new DataGridViewTextBoxColumn
            {
                HeaderText = "V-Max (km/h)",
                DataPropertyName = "vmax",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            DataGridViewTextBoxColumn colGPSHz = new DataGridViewTextBoxColumn
            {
                HeaderText = "GPS (Hz)",
                DataPropertyName = "gpshz",
                Name = "gpshz",
                FillWeight = 10,
                DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleCenter },
                HeaderCell = { Style = { Alignment = DataGridViewContentAlignment.MiddleCenter } }
            };

            DataGridViewTextBoxColumn colNotes = new DataGridViewTextBoxColumn
            {
                HeaderText = "Notes",
                DataPropertyName = "Notes",
                Name = "Notes",
                FillWeight = 50
            };

            // Sets the display order. The fill weights of the added columns total 200, so the path
            // and notes columns each take about a quarter of the width and every 10-weight column
            // takes a twentieth.
            dataOverviewGrid.Columns.AddRange(new DataGridViewColumn[]
            {
                colJob, colSet, colDriver, colDuration, colVMean, colVMax, colMeasDate, colSumGpsG, colFilepath, colGPSHz, colNotes
            });

            // With Programmatic mode, a header click only raises ColumnHeaderMouseClick. The sort
            // itself and the header glyph are handled in ApplyDataOverviewSort.
            foreach (DataGridViewColumn column in dataOverviewGrid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
            }
        }

        /// <summary>
        /// Reads a storage path override from datastoragepath.txt in the executable's folder. The
        /// trimmed contents are returned, or null if the file is missing, blank or cannot be read.
        /// The file is read again on every call, and CellFormatting calls this for each path cell
        /// it paints.
        /// </summary>
        private string? GetDataStoragePathFromFile()
        {
            try
            {
                var exeDir = AppDomain.CurrentDomain.BaseDirectory;
                var pathFile = System.IO.Path.Combine(exeDir, "datastoragepath.txt");

                if (File.Exists(pathFile))
                {
                    string storedPath = File.ReadAllText(pathFile).Trim();
                    if (!string.IsNullOrWhiteSpace(storedPath))
                    {
                        return storedPath;
                    }
                }
            }
            catch
            {
                // ignore file read issues and fall back to control value
            }

            return null;
        }

        /// <summary>
        /// Shows file paths under the storage root as relative paths, changing only the displayed
        /// text and not the bound value. Example: with base C:\Data\ and value
        /// C:\Data\Job1\run.xml, the base trims to C:\Data, the char after it is a separator, and
        /// the cell shows Job1\run.xml. The separator check keeps C:\DataOld\x.xml from matching. A
        /// path equal to the base shows as empty.
        /// </summary>
        private void DataOverviewGrid_CellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
        {
            if (dataOverviewGrid.Columns[e.ColumnIndex].DataPropertyName != "Dateipfad")
            {
                return;
            }

            var rawPath = e.Value as string;
            if (string.IsNullOrWhiteSpace(rawPath))
            {
                return;
            }

            // The file override takes precedence over the text box.
            var basePath = GetDataStoragePathFromFile() ?? datastoragepath.Text;

            if (string.IsNullOrWhiteSpace(basePath))
            {
                return;
            }

            try
            {
                // GetFullPath throws on malformed paths, and the catch below then leaves the raw
                // value displayed. A relative raw path is resolved against the process's current
                // directory.
                var normalizedBase = System.IO.Path.GetFullPath(basePath)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                var normalizedPath = System.IO.Path.GetFullPath(rawPath);

                if (normalizedPath.StartsWith(normalizedBase, StringComparison.OrdinalIgnoreCase)
                    && (normalizedPath.Length == normalizedBase.Length
                        || normalizedPath[normalizedBase.Length] == System.IO.Path.DirectorySeparatorChar
                        || normalizedPath[normalizedBase.Length] == System.IO.Path.AltDirectorySeparatorChar))
                {
                    var relative = normalizedPath.Substring(normalizedBase.Length)
                        .TrimStart(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);

                    e.Value = relative;
                    e.FormattingApplied = true;
                }
            }
            catch
            {
                // ignore invalid path formatting issues
            }
        }

		/// <summary>
		/// Toggles the sort direction: a second click on the column currently sorted ascending
		/// sorts it descending. A click on any other column, or on one sorted descending, sorts
		/// ascending.
		/// </summary>
		private void DataOverviewGrid_ColumnHeaderMouseClick(object? sender, DataGridViewCellMouseEventArgs e)
		{
			if (e.ColumnIndex < 0 || e.ColumnIndex >= dataOverviewGrid.Columns.Count)
			{
				return;
			}

			var column = dataOverviewGrid.Columns[e.ColumnIndex];
			var propertyName = column.DataPropertyName;

			if (string.IsNullOrWhiteSpace(propertyName))
			{
				return;
			}

			var direction = ListSortDirection.Ascending;
			if (ReferenceEquals(dataOverviewSortColumn, column) && dataOverviewSortDirection == ListSortDirection.Ascending)
			{
				direction = ListSortDirection.Descending;
			}

			ApplyDataOverviewSort(propertyName, column, direction);
		}

		/// <summary>
		/// Sorts by reading the property named in DataPropertyName through reflection. IgnoreCase
		/// lets names such as vmean match however the property is cased, and an unknown name leaves
		/// everything unchanged. Keys are compared as object, so the property type must implement
		/// IComparable, and nulls sort first when ascending. OrderBy is stable, so rows with equal
		/// keys keep their current order.
		/// </summary>
		private void ApplyDataOverviewSort(string propertyName, DataGridViewColumn column, ListSortDirection direction)
		{
			var property = typeof(DataOverview).GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase);
			if (property == null)
			{
				return;
			}

			// OrderBy captures the current list instance now. ToList runs the sort over the old
			// list before the field is replaced below.
			IEnumerable<DataOverview> sortedItems = direction == ListSortDirection.Ascending
				? dataoverviewlist.OrderBy(item => property.GetValue(item, null))
				: dataoverviewlist.OrderByDescending(item => property.GetValue(item, null));

			// The ListChanged handler is moved from the old list to the new one, so it is attached
			// once and only to the list in use.
			dataoverviewlist.ListChanged -= Dataoverviewlist_ListChanged;

			dataoverviewlist = new BindingList<DataOverview>(sortedItems.ToList());
			dataoverviewlist.ListChanged += Dataoverviewlist_ListChanged;
			InvalidateDataOverviewEntryByPathIndex();

			dataOverviewBindingSource.DataSource = dataoverviewlist;

			// The glyph on the previously sorted column is cleared first, so only one header shows
			// an arrow.
			if (dataOverviewSortColumn != null)
			{
				dataOverviewSortColumn.HeaderCell.SortGlyphDirection = SortOrder.None;
			}

			column.HeaderCell.SortGlyphDirection = direction == ListSortDirection.Ascending ? SortOrder.Ascending : SortOrder.Descending;
			dataOverviewSortColumn = column;
			dataOverviewSortDirection = direction;
		}

		/// <summary>
		/// Binds the device grid to deviceListbinding with five fixed columns. Their weights total
		/// 100, so Last Contact takes 40 percent of the width.
		/// </summary>
		private void InitDataGridView()
        {
            dataGridViewDevices.AutoGenerateColumns = false;
            dataGridViewDevices.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridViewDevices.DataSource = deviceListbinding;

            dataGridViewDevices.Columns.Clear();

            // Cell formatting for this grid is done by the static DataGridViewFormatter handler,
            // not by this form.
            dataGridViewDevices.CellFormatting += DataGridViewFormatter.HandleCellFormatting;
            dataGridViewDevices.CellEndEdit += DataGridViewDevices_CellEndEdit;


            // Device Name
            DataGridViewTextBoxColumn colDeviceName = new DataGridViewTextBoxColumn
            {
                HeaderText = "Device Name",
                DataPropertyName = "DeviceName",
                FillWeight = 20
            };

            // Status
            DataGridViewTextBoxColumn colStatus = new DataGridViewTextBoxColumn
            {
                HeaderText = "Status",
                DataPropertyName = "Status",
                Name = "Status",
                FillWeight = 10
            };
            colStatus.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  // Center text

            // Last Contact
            DataGridViewTextBoxColumn colLastContact = new DataGridViewTextBoxColumn
            {
                HeaderText = "Letzter Kontakt",
                DataPropertyName = "LastContact",
                FillWeight = 40
            };

            // IP Address
            DataGridViewTextBoxColumn colIPAddress = new DataGridViewTextBoxColumn
            {
                HeaderText = "IP-Adresse",
                DataPropertyName = "IPAdresse",
                Name = "IPAdresse",
                FillWeight = 20
            };

            // Progress Column
            DataGridViewTextBoxColumn colProgress = new DataGridViewTextBoxColumn
            {
                Name = "Progress",
                HeaderText = "Progress",
                ReadOnly = true,
                FillWeight = 10,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            };
            // Progress has no DataPropertyName, so the binding never fills it; its cell values
            // must be set elsewhere.
            colProgress.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;  // Center text


            // Add all columns to the view
            dataGridViewDevices.Columns.AddRange(new DataGridViewColumn[]
            {
        colDeviceName, colStatus, colProgress, colIPAddress, colLastContact
            });
        }

        /// <summary>
        /// On close, saves devices to devices.xml in the storage directory, then saves the overview
        /// and stops the UDP service. If the grid's DataSource is not a BindingList&lt;Device&gt;,
        /// an empty device list is saved.
        /// </summary>
        private void Form1_FormClosing(object? sender, FormClosingEventArgs e)
        {
            string deviceDataPath = datastoragepath.Text + "\\devices.xml";

            // Get the list of Devices from the DataGridView
            var deviceList = dataGridViewDevices.DataSource as BindingList<Device>;
            List<Device> devices = deviceList?.ToList() ?? new List<Device>();

            // Save the device data
            SaveDeviceData(deviceDataPath, devices);

            // Save DataOverview
            SaveDataOverview();

            // Stop UDP service if needed
            udpService?.Stop();
        }


        /// <summary>
        /// Turns a UDP announcement into a device row. BeginInvoke queues the work on the UI thread
        /// without blocking the caller, so deviceListbinding is only changed on the UI thread.
        /// </summary>
        private void UdpService_OnMessageReceived(byte[] data, System.Net.IPEndPoint sender)
        {
            this.BeginInvoke(new Action(() =>
            {
                string message = "";
                // The name is read from byte 20 up to the first zero byte or the end, as trimmed
                // UTF-8. For a 32-byte packet with a zero at index 28, bytes 20–27 give an 8-byte
                // name. Packets shorter than 20 bytes, or exactly 20 bytes where IndexOf returns
                // -1, give an empty name.
                if (data.Length >= 20)
                {
                    int startIndex = 20;
                    int endIndex = Array.IndexOf(data, (byte)0, startIndex);
                    if (endIndex == -1) endIndex = data.Length;

                    int messageLength = endIndex - startIndex;
                    message = System.Text.Encoding.UTF8.GetString(data, startIndex, messageLength).Trim();
                }

                string ip = sender.Address.ToString();
                // Devices are matched by IP address only; the sender port is ignored. A new device
                // starts as Online. A known device gets a new contact time and name, even when
                // that name is empty, and its Status is not changed.
                if (!deviceListbinding.Any(d => d.IPAdresse == ip))
                {
                    deviceListbinding.Add(new Device
                    {
                        IPAdresse = ip,
                        Status = "Online",
                        LastContact = DateTime.Now,
                        DeviceName = message
                    });
                    Console.WriteLine("[UDP] Neues GerÃ¤t hinzugefÃ¼gt: " + ip);
                }
                else
                {
                    var device = deviceListbinding.First(d => d.IPAdresse == ip);
                    device.LastContact = DateTime.Now;
                    device.DeviceName = message;
                    int index = deviceListbinding.IndexOf(device);
                    // ResetItem makes the grid repaint that row, because property assignments on
                    // an item are not announced through the list unless the item raises its own
                    // change notifications.
                    deviceListbinding.ResetItem(index);
                }
            }));
        }

        /// <summary>
        /// Removes the device bound to the current row. Nothing happens when there is no current
        /// row or it is not bound to a Device.
        /// </summary>
        private void button3_Click(object? sender, EventArgs e)
        {
            if (dataGridViewDevices.CurrentRow != null)
            {
                var selectedDevice = dataGridViewDevices.CurrentRow.DataBoundItem as Device;
                if (selectedDevice != null)
                {
                    deviceListbinding.Remove(selectedDevice);
                }
            }
        }

        /// <summary>
        /// Repaints the device grid on each tick, so the cell formatter runs again with the current
        /// values.
        /// </summary>
        private void RefreshTimer_Tick(object? sender, EventArgs e)
        {
            dataGridViewDevices.Invalidate();
        }

        /// <summary>
        /// Stop then Start restarts the timer, so the next periodic repaint comes a full interval
        /// after the edit, and the edited row is repainted at once.
        /// </summary>
        private void DataGridViewDevices_CellEndEdit(object? sender, DataGridViewCellEventArgs e)
        {
            if (refreshTimer != null)
            {
                refreshTimer.Stop();
                refreshTimer.Start();
            }

            dataGridViewDevices.InvalidateRow(e.RowIndex);
        }

        /// <summary>
        /// Runs on every text change, including each keystroke. A path that exists turns the box
        /// green and is saved to the user settings at once. The Restart button is shown only when
        /// dataoverview.xml is in that folder. Whether the path is valid or not, the dataset tree
        /// is cleared and marked as not loaded.
        /// </summary>
        private void datastoragepath_TextChanged(object? sender, EventArgs e)
        {
            if (Directory.Exists(datastoragepath.Text))
            {
                datastoragepath.BackColor = Color.LightGreen;
                // Save the valid data directory to user settings
                PelvaNix.Properties.Settings.Default.DataDir = datastoragepath.Text;
                PelvaNix.Properties.Settings.Default.Save();
                // Check if dataoverview.xml exists
                if (File.Exists(Path.Combine(datastoragepath.Text, "dataoverview.xml")))
                {
                    Restart.Visible = true;  // Make Restart button visible
                }
                else
                {
                    Restart.Visible = false;  // Hide Restart button if file doesn't exist
                }
            }
            else
            {
                datastoragepath.BackColor = Color.MistyRose;
                Restart.Visible = false;  // Hide Restart button if directory is invalid
            }

            dataSetTreeLoaded = false;
            if (dataSetTreeView != null)
            {
                dataSetTreeView.Nodes.Clear();
            }
            if (dataSetStatusLabel != null)
            {
                dataSetStatusLabel.Text = "Dataset tree not loaded yet. Open the tab and click Refresh if needed.";
            }
        }

        /// <summary>
        /// Preselects the current folder if it exists. Setting Text fires
        /// datastoragepath_TextChanged, which validates and saves the choice.
        /// </summary>
        private void ChangeDir_Click(object? sender, EventArgs e)
        {
            using (var folder = new FolderBrowserDialog())
            {
                folder.Description = "Select data storage path";

                if (!string.IsNullOrWhiteSpace(datastoragepath.Text) && Directory.Exists(datastoragepath.Text))
                {
                    folder.SelectedPath = datastoragepath.Text;
                }

                if (folder.ShowDialog() == DialogResult.OK)
                {
                    if (!string.IsNullOrWhiteSpace(folder.SelectedPath))
                    {
                        datastoragepath.Text = folder.SelectedPath;
                    }
                }
            }
        }



        /// <summary>
        /// Calling this again does nothing once a timer exists. A Windows Forms timer raises Tick
        /// on the UI thread, so the sync tick runs there.
        /// </summary>
        private void StartFtpSyncTimer()
        {
            // Create a timer that triggers every X ms
            if (ftpSyncTimer != null)
            {
                return;
            }

            ftpSyncTimer = new System.Windows.Forms.Timer();
            ftpSyncTimer.Interval = 15000; // 15 seconds
            ftpSyncTimer.Tick += FtpSyncTimer_Tick;
            ftpSyncTimer.Start();
        }

        /// <summary>
        /// On each tick, makes sure the storage directory exists and then hands the device grid to
        /// FtpSyncHandler. A blank path fails Directory.Exists, and CreateDirectory then throws;
        /// the error is swallowed and the sync is still attempted.
        /// </summary>
        private void FtpSyncTimer_Tick(object? sender, EventArgs e)
        {
            string storageDir = datastoragepath.Text.Trim();
            if (!Directory.Exists(storageDir))
            {
                try
                {
                    Directory.CreateDirectory(storageDir);
                }
                catch (Exception)
                {
                    // Ignore, no logging
                }
            }

            // Delegate everything to the helper
            FtpSyncHandler.TickHandler(
                dataGridViewDevices,
                runningFtpIps,
                row => ((Device)row.DataBoundItem).IPAdresse,
                row => ((Device)row.DataBoundItem).DeviceName,
                storageDir,
                SysLog
            );
        }


        // Method to call when you need to update the DataOverview
        private void button4_Click(object sender, EventArgs e)
        {
			UpdateDataHandler.UpdateData(this, false, null);
		}

		private void fill_Click(object sender, EventArgs e)
		{
			UpdateDataHandler.FillSelectedCells(this);
		}

        private void DelRow_Click(object sender, EventArgs e)
        {
			UpdateDataHandler.DeleteSelectedRows(this);
		}



		private void applyFilter_Click(object sender, EventArgs e)
		{
			// The four filter boxes are passed as typed, without trimming.
			UpdateDataHandler.ApplyFilter(this, filterJob.Text, filterSet.Text, filterDriver.Text, filterDate.Text);
		}

		private void clearFilter_Click(object sender, EventArgs e)
		{
			UpdateDataHandler.ClearFilter(this);
		}

        private void button4_Click_1(object sender, EventArgs e)
        {
            SaveDataOverview();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            ClearDataOverviewList();
        }

        /// <summary>
        /// Writes a GPS test report into Reports\&lt;GPSUniID text&gt; under the storage path: four
        /// chart PNGs and a text summary. FileMode.Create and WriteAllText overwrite earlier files
        /// of the same name. An empty GPSUniID makes Path.Combine return the Reports folder itself.
        /// Any exception shows one error message, and files written before it stay on disk.
        /// </summary>
        private void button6_Click(object sender, EventArgs e)
        {
            try
            {
                // Check if datastoragepath is not empty
                string path = datastoragepath.Text;
                if (string.IsNullOrWhiteSpace(path))
                {
                    MessageBox.Show("Data storage path is not set.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Check if chartGPSCal is loaded
                if (ChartGPSCal == null)
                {
                    MessageBox.Show("ChartGPSCal is not available.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Create reports subfolder
                string reportsFolder = System.IO.Path.Combine(path, "Reports");
                System.IO.Directory.CreateDirectory(reportsFolder);

                // Generate GPSunqID
                string GPSunqID = Convert.ToString(GPSUniID.Text);
                string GPSUnqfolder = System.IO.Path.Combine(reportsFolder, GPSunqID);
                System.IO.Directory.CreateDirectory(GPSUnqfolder); // create data folder if not exist
                // Save charts as PNG
                string filename = System.IO.Path.Combine(GPSUnqfolder, $"ChartGPSCal.png");
                using (var fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    ChartGPSCal.SaveImage(fs, ChartImageFormat.Png);
                }

                string filename1 = System.IO.Path.Combine(GPSUnqfolder, $"ChartGPSovertimeCal.png");
                using (var fs = new FileStream(filename1, FileMode.Create, FileAccess.Write))
                {
                    chart1.SaveImage(fs, ChartImageFormat.Png);
                }
                string filename2 = System.IO.Path.Combine(GPSUnqfolder, $"ChartNumOfSatHisto.png");
                using (var fs = new FileStream(filename2, FileMode.Create, FileAccess.Write))
                {
                    chart2.SaveImage(fs, ChartImageFormat.Png);
                }
                string filename3 = System.IO.Path.Combine(GPSUnqfolder, $"ChartNumOfSatTime.png");
                using (var fs = new FileStream(filename3, FileMode.Create, FileAccess.Write))
                {
                    chart3.SaveImage(fs, ChartImageFormat.Png);
                }

				// Save GPS test statistics summary report
				string gpsReportFile = System.IO.Path.Combine(GPSUnqfolder, "GPSReportStat.txt");
				var sb = new StringBuilder();
				
				// This line reads the GPSUniqueID control, while the folder name comes from the
				// GPSUniID control.
				sb.AppendLine($"GPS Unique ID: {GPSUniqueID.Text}");
                sb.AppendLine($"Max Deviation: {MaxDevfromHome.Text}");
                sb.AppendLine($"Aver Deviation: {AverDevfromHome.Text}");
                sb.AppendLine($"Within Range: {Withinrange.Text}");
                sb.AppendLine($"Center LON: {centerLON.Text}");
                sb.AppendLine($"Center LAT: {centerLAT.Text}");
                sb.AppendLine($"Time to fix: {TimeToFix.Text}");
                sb.AppendLine($"Data Rate (Hz): {gpsrateHz.Text}");
                sb.AppendLine($"Test duration: {testduration.Text}");
                sb.AppendLine($"Test date: {testdate.Text}");
                sb.AppendLine($"Test time: {testtime.Text}");
				sb.AppendLine($"Aver Sats: {AverSat.Text}");
				
				// Encoding.UTF8 writes a byte order mark at the start of the file.
				File.WriteAllText(gpsReportFile, sb.ToString(), Encoding.UTF8);

                MessageBox.Show($"Chart saved to {GPSUnqfolder}", "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save chart: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Invoke runs the method again on the UI thread and waits for it, so a caller on another
        /// thread blocks until the user answers. Only Yes clears the list, and Clear raises a reset
        /// on its ListChanged event.
        /// </summary>
        public void ClearDataOverviewList()
        {
            if (InvokeRequired)
            {
                Invoke(new Action(ClearDataOverviewList));
                return;
            }

            var result = MessageBox.Show("Do you want to remove all entries?", "Yes", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (result == DialogResult.Yes)
            {
                dataoverviewlist.Clear();
            }
        }


        private void createMap_Click(object sender, EventArgs e)
        {
            var paths = ImportHelper.GetSelectedDataOverviewFilePaths(this);
            // Nothing happens when no overview rows are selected.
            if (paths.Count == 0) return;

            // Create maps and graphs for the selected files
            GenerateMapsAndGraphsForFilePaths(paths);
        }
    }
}
