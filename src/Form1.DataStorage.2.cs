/*
 * Backs the main form's map drawing, log-file import, checkpoint check and XML persistence.
 * Opening a log file clears the shared position lists, imports the file, redraws map, charts and
 * histograms, and then compares the imported GPS track against gpsCoordinates, which
 * richTextBox1_TextChanged rebuilds from the checkpoint text. Distances come from a haversine
 * formula on a sphere of radius 6,371,000 m, used both for thinning the route and for the
 * checkpoint test. Device and data-overview lists are written with XmlSerializer into the folder
 * named in datastoragepath. The overview load is tolerant of damaged entries and sets flags that
 * block automatic saving, and the scan-state methods clear those flags after a successful scan.
 */
using GMap.NET;
using GMap.NET.MapProviders;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.Rendering;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.DirectoryServices;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using System.Xml.Serialization;
using Point = System.Drawing.Point;
using Color = System.Drawing.Color;
using static System.Math;
using System.IO;


namespace PelvaNix
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Converts the mouse pixel to latitude/longitude and scans every stored tooltip position
        /// using a flat approximation: one degree of latitude is 111,320 m and a degree of
        /// longitude is that times cos(latitude). Only squared distances are compared, because the
        /// ordering needs no square root. Example at latitude 48°: cos is about 0.669, so 0.001° of
        /// longitude is about 74.5 m while 0.001° of latitude is about 111.3 m. Returns false when
        /// there are no positions or no map.
        /// </summary>
        private bool TryFindNearestMapTooltipPosition(Point mouseLocation, out GPSpos nearestPosition)
        {
            // An out parameter must be assigned on every path, so default is what callers receive
            // together with false.
            nearestPosition = default;
            if (mapTooltipPositions == null || mapTooltipPositions.Count == 0 || gmap == null)
            {
                return false;
            }

            PointLatLng geoPoint = gmap.FromLocalToLatLng(mouseLocation.X, mouseLocation.Y);
            // One scale factor, taken at the cursor's latitude, is used for all candidates. This
            // is accurate only for points near the cursor.
            double scaleFactor = Math.Cos(geoPoint.Lat * Math.PI / 180.0);
            // Despite its name, this holds a squared distance in square metres, matching
            // squaredDistance below.
            double bestDistanceMeters = double.MaxValue;
            bool found = false;

            foreach (var position in mapTooltipPositions)
            {
                double deltaLatMeters = (position.latpos - geoPoint.Lat) * 111320.0;
                double deltaLonMeters = (position.lonpos - geoPoint.Lng) * 111320.0 * scaleFactor;
                double squaredDistance = (deltaLatMeters * deltaLatMeters) + (deltaLonMeters * deltaLonMeters);
                // The comparison is strict, so on ties the position that comes first in the list
                // wins.
                if (squaredDistance < bestDistanceMeters)
                {
                    bestDistanceMeters = squaredDistance;
                    nearestPosition = position;
                    found = true;
                }
            }

            return found;
        }


        /// <summary>
        /// Returns the placeholder "-/-" when the flag is false or the value is NaN or infinite.
        /// Otherwise it formats the value with the given format string in the current culture and
        /// appends the unit after a space only when the unit is not blank. Example: 12.345 with
        /// "F1" and "km/h" gives "12.3 km/h", with the decimal separator set by the culture.
        /// </summary>
        private string FormatMapTooltipValue(bool hasValue, double value, string format, string unit)
        {
            if (!hasValue || double.IsNaN(value) || double.IsInfinity(value))
            {
                return "-/-";
            }

            string text = value.ToString(format);
            return string.IsNullOrWhiteSpace(unit) ? text : text + " " + unit;
        }

        /// <summary>
        /// Thins a track for the map. It keeps the first point, then keeps each later point only if
        /// it lies at least minimumDistanceMeters (haversine) from the last point that was kept,
        /// not from its direct predecessor, so slow drift builds up until it crosses the threshold.
        /// Example with a 5 m threshold and points at 0, 3, 6, 8 and 11 m along a line: it keeps 0,
        /// 6 and 11. A null input gives an empty list.
        /// </summary>
        private List<GPSpos> BuildMapGpsPositions(IEnumerable<GPSpos> positions, double minimumDistanceMeters)
        {
            var filteredPositions = new List<GPSpos>();
            if (positions == null)
            {
                return filteredPositions;
            }

            GPSpos? lastAddedPosition = null;
            foreach (var position in positions)
            {
                if (!lastAddedPosition.HasValue)
                {
                    filteredPositions.Add(position);
                    lastAddedPosition = position;
                    continue;
                }

                // The distance is measured from the last kept point, so dropped points never
                // become references.
                var referencePosition = lastAddedPosition.Value;
                double distanceMeters = CalculateDistance(
                    referencePosition.latpos,
                    referencePosition.lonpos,
                    position.latpos,
                    position.lonpos);

                // The check uses >=, so a threshold of 0 keeps every point, including exact
                // duplicates.
                if (distanceMeters >= minimumDistanceMeters)
                {
                    filteredPositions.Add(position);
                    lastAddedPosition = position;
                }
            }

            if (filteredPositions.Count == 0 && positions is IList<GPSpos> list && list.Count > 0)
            {
                filteredPositions.Add(list[0]);
            }

            return filteredPositions;
        }

        /// <summary>
        /// Each call creates a new overlay that holds one marker and adds it to gmap.Overlays, so n
        /// markers give n overlays all named "markers". Each call also refreshes the whole map,
        /// which adds up when many markers are placed in a loop.
        /// </summary>
        private void AddMarker(double lat, double lng, string tooltip, GMarkerGoogleType markertype)
        {
            var marker = new GMarkerGoogle(new PointLatLng(lat, lng), markertype)
            {
                ToolTipText = tooltip
            };
            var overlay = new GMapOverlay("markers");
            overlay.Markers.Add(marker);
            gmap.Overlays.Add(overlay);
            gmap.Refresh(); // Karte aktualisieren
        }

        /// <summary>
        /// Builds a 1×1 fully transparent image. A marker drawn with it shows nothing visible but
        /// its tooltip.
        /// </summary>
        private static Bitmap CreateTransparentMarkerBitmap()
        {
            var bitmap = new Bitmap(1, 1);
            bitmap.SetPixel(0, 0, Color.Transparent);
            return bitmap;
        }

        /// <summary>
        /// Places a marker using TransparentMarkerBitmap whose tooltip is always shown, so on the
        /// map it looks like a free text label on light yellow. As with AddMarker, every label adds
        /// its own overlay and triggers a full map refresh.
        /// </summary>
        private void AddTextLabel(double lat, double lng, string text)
        {
            var marker = new GMarkerGoogle(new PointLatLng(lat, lng), TransparentMarkerBitmap)
            {
                ToolTipText = text
            };

            marker.ToolTipMode = MarkerTooltipMode.Always;
            marker.ToolTip.Fill = Brushes.LightYellow;
            marker.ToolTip.Foreground = Brushes.DarkGoldenrod;

            var overlay = new GMapOverlay("textlabels");
            overlay.Markers.Add(marker);
            gmap.Overlays.Add(overlay);
            gmap.Refresh();
        }


        /// <summary>
        /// Labels the track with full hours. It walks the positions in the given order, converts
        /// each millisecond Unix timestamp to local time, truncates it to the hour, and puts an
        /// "HH:00" label at the first point of each new hour; the very first point always gets a
        /// label. Example with local times 13:58, 14:02, 14:40 and 15:01: it labels 13:00 at the
        /// first point, 14:00 at the 14:02 point and 15:00 at the 15:01 point.
        /// </summary>
        private void AddHourlyMarkers(IEnumerable<GPSpos> positions)
        {
            if (positions == null)
            {
                return;
            }

            DateTime? lastLabeledHour = null;
            ulong latestTimestamp = 0;
            bool hasLatestTimestamp = false;

            foreach (var pos in positions)
            {
                // A point older than the newest timestamp seen so far is skipped entirely and does
                // not lower latestTimestamp. Equal timestamps are still processed.
                if (!hasLatestTimestamp || pos.timestamp >= latestTimestamp)
                {
                    hasLatestTimestamp = true;
                    latestTimestamp = pos.timestamp;

                    // The timestamp is taken as milliseconds since the Unix epoch. Values outside
                    // DateTimeOffset's range make FromUnixTimeMilliseconds throw, and nothing in
                    // this method catches that.
                    var timestampDto = DateTimeOffset.FromUnixTimeMilliseconds((long)pos.timestamp);
                    var localTimestamp = timestampDto.LocalDateTime;
                    // Zeroing minutes and seconds makes the comparison work per calendar hour.
                    // Because local time is used, when daylight saving time ends and the clock
                    // repeats an hour, that hour is not greater than the last label, so no label
                    // appears until the clock passes the previously labeled hour.
                    var normalizedTimestamp = new DateTime(
                        localTimestamp.Year,
                        localTimestamp.Month,
                        localTimestamp.Day,
                        localTimestamp.Hour,
                        0,
                        0);

                    // The test is "greater than" rather than "not equal", so labels only ever move
                    // forward in time.
                    if (!lastLabeledHour.HasValue || normalizedTimestamp > lastLabeledHour.Value)
                    {
                        AddTextLabel(pos.latpos, pos.lonpos, $"{normalizedTimestamp:HH}:00");
                        lastLabeledHour = normalizedTimestamp;
                    }
                }
            }
        }
        /// <summary>
        /// Opens a log file, imports it and refreshes every view. The dialog starts in the folder
        /// of the last opened file stored in settings, or in c:\ if none is stored. On OK it resets
        /// the log and the pass/check indicators, saves the path, clears the shared lists, picks an
        /// importer by file extension, draws the map and charts, scales the IMU histograms and
        /// finally checks the checkpoints.
        /// </summary>
        private void OpenHex_Click(object sender, EventArgs e)
        {
            string lastFile = Properties.Settings.Default.LastOpenedFile;
            if (!string.IsNullOrEmpty(lastFile))
            {
                openFileDialog1.InitialDirectory = Path.GetDirectoryName(lastFile);
            }
            else
            {
                openFileDialog1.InitialDirectory = @"c:\";
            }
            openFileDialog1.Filter = "GARLERA Log File|*.hex;*.txt|HEX Files|*.hex|Text Files|*.txt";
            openFileDialog1.Title = "Open Log File";
            openFileDialog1.FileName = "Select log file";

            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                SysLog.Text = "";
                QSPass.BackColor = Color.Transparent;
                QSPass.Text = "Pass/Fail";
                QSCheck.BackColor = Color.Transparent;
                QSCheck.Text = "Pass/Fail";

                FileToOpen.Text = openFileDialog1.FileName;

                // Speichern der letzten geöffneten Datei
                Properties.Settings.Default.LastOpenedFile = openFileDialog1.FileName;
                Properties.Settings.Default.Save();

                // These lists and the GNSS sample frequency are reset before the import, so the
                // following import and plots start from empty state and no data from a previously
                // opened file remains.
                GPSposList.Clear();
                PT1xposList.Clear();
                VxPosList.Clear();
                DSNlist.Clear();
                GnssAccelerationList.Clear();
                gnssVectorDisplayList.Clear();
                gnssAccelerationSampleFrequencyHz = 0.0;


                // The extension is compared ignoring case, so ".TXT" also goes to the text
                // importer. Every other extension, not just .hex, goes to ImportConti40.
                if (string.Equals(Path.GetExtension(FileToOpen.Text), ".txt", StringComparison.OrdinalIgnoreCase))
                {
                    ImportGPStxt.ImportRawTXT(this, FileToOpen.Text, 1);
                }
                else
                {
                    Form1Extensions.ImportConti40(this, FileToOpen.Text, 1);
                }
                // The map is initialised before the route and the plots are drawn on it.
                InitializeMap();
                AddRoute();
                PlotPT1xposList();
                PlotVxPosList();
                PlotSpeedHistogram();
                PlotAccelerationComparisonCharts();
                PlotDSNList();

                // This starting value is overwritten below; only the result of the Math.Max line
                // is used.
                double chartminimum = 100;
                double chartmaximum = 0;
                // Lateral and longitudinal histogram bins are pooled so both charts get one shared
                // scale. A null array counts as empty.
                int[] imuHistogramValues = (IMUlatHisto ?? new int[0])
                    .Concat(IMUlongHisto ?? new int[0])
                    .ToArray();

                if (imuHistogramValues.Length > 0)
                {
                    int[] imuHistogramOrdered = imuHistogramValues
                        .OrderByDescending(x => x)
                        .ToArray();

                    // The second-largest bin sets the scale, so a single dominant bin does not
                    // squash the others. If there is only one bin, that bin is used. Example: bins
                    // {500, 300, 40} give 300.
                    chartmaximum = imuHistogramOrdered.Length > 1
                        ? imuHistogramOrdered[1]
                        : imuHistogramOrdered[0];
                }
                else
                {
                    chartmaximum = 0;
                }

                // Adds 10% headroom and never goes below 100. Example: 300 gives ceil(330) = 330,
                // while a second-largest bin of 80 gives max(100, 88) = 100.
                chartminimum = Math.Max(100, Math.Ceiling(chartmaximum * 1.1));

                PlotIMUlatHistogram(chartminimum);
                PlotIMUlongHistogram(chartminimum);
                // Checkpoints count as reached within 500 m. gpsCoordinates is updated in place
                // with fixok and distanceTo for each checkpoint.
                CompareGPSPositions(GPSposList, ref gpsCoordinates, 500);

            }
            else
            {
                // On cancel the stored path stays unchanged, and the lists from any earlier file
                // are not cleared.
                SysLog.Text = "ERROR: No valid file selected\r\n";
                progressBar1.Value = 0;
                GPScounts.Text = "-/-";
                GPScountNoFix.Text = "-/-";
                FileToOpen.Text = "-/-";
                // Pfad bleibt unverändert → Default-Verzeichnis wird nicht überschrieben
            }
        }

        /// <summary>
        /// Returns the haversine great-circle distance in metres between two points given in
        /// degrees, on a sphere of radius 6,371,000 m. The Atan2 form stays numerically stable for
        /// both tiny and nearly opposite distances. Example: 0.001° of latitude gives 6,371,000 ×
        /// 0.0000174533 ≈ 111.2 m. It is used for route thinning, for checkpoint matching and for
        /// the distance to home.
        /// </summary>
        public double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double φ1 = DegreeToRadian(lat1);
            double λ1 = DegreeToRadian(lon1);
            double φ2 = DegreeToRadian(lat2);
            double λ2 = DegreeToRadian(lon2);

            double dφ = φ2 - φ1;
            double dλ = λ2 - λ1;

            double haversineTerm = Math.Sin(dφ / 2) * Math.Sin(dφ / 2) + Math.Cos(φ1) * Math.Cos(φ2) * Math.Sin(dλ / 2) * Math.Sin(dλ / 2);
            double centralAngle = 2 * Math.Atan2(Math.Sqrt(haversineTerm), Math.Sqrt(1 - haversineTerm));

            double R = 6371000; // Erdradius in Metern
            return R * centralAngle;
        }

        /// <summary>
        /// Returns the distance to HomeLatitude/HomeLongitude. richTextBox1_TextChanged uses it to
        /// fill disttohome for each checkpoint.
        /// </summary>
        public double CalculateDistanceToHome(double latitude, double longitude)
        {
            return CalculateDistance(latitude, longitude, HomeLatitude, HomeLongitude);

        }

        /// <summary>
        /// Converts degrees to radians, for example 180 to π.
        /// </summary>
        static double DegreeToRadian(double degree)
        {
            return degree * (Math.PI / 180.0);
        }

        private void LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Verwende die URL aus dem LinkData-Eigenschaft
            string url = e.Link.LinkData as string;

            // The value read from LinkData is replaced here, so the label's visible text is what
            // gets opened.
            url = linkLabel1.Text;

            if (!string.IsNullOrEmpty(url))
            {
                // UseShellExecute must be true so the operating system hands a URL to its default
                // handler. Without it, Process.Start would try to run the string as a program.
                try
                {
                    // Öffne die URL im Standardbrowser
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Loads a checkpoint document: an XML file whose root holds a &lt;Content&gt; element
        /// containing RTF, the format written by button2_Click. The RTF goes into richTextBox1.
        /// richTextBox1_TextChanged rebuilds gpsCoordinates from the box's lines, so the checkpoint
        /// list follows whatever is loaded here once that event fires.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                // Dateityp-Filter für .xml
                openFileDialog.Filter = "XML-Dateien (*.xml)|*.xml";
                openFileDialog.Title = "XML-Datei öffnen";
                openFileDialog.DefaultExt = "xml"; // Standardmäßig XML als Erweiterung nutzen
                // LastCheckpointDir actually stores a full file path. It is used only if that file
                // still exists, and then the dialog also preselects the file.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.LastCheckpointDir) &&
                    File.Exists(Properties.Settings.Default.LastCheckpointDir))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LastCheckpointDir);
                    openFileDialog.FileName = Path.GetFileName(Properties.Settings.Default.LastCheckpointDir);
                }
                else
                {
                    // Falls kein gespeicherter Pfad existiert, wird ein Standardwert verwendet
                    openFileDialog.InitialDirectory = "C:\\";
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    // Malformed XML, a missing file or invalid RTF all end up in the catch below
                    // and are shown in a message box.
                    try
                    {
                        // Standardmäßig versuchen wir, die Datei als XML zu öffnen
                        XDocument doc = XDocument.Load(openFileDialog.FileName);

                        // Überprüfung, ob es sich um eine gültige Datei handelt
                        XElement rootElement = doc.Root.Element("Content");
                        // The path is saved only after valid content has been loaded, so a failed
                        // load keeps the previous default.
                        if (rootElement != null)
                        {
                            richTextBox1.Rtf = rootElement.Value;  // Lade den RTF-Inhalt
                                                                   // **Letzten geöffneten Pfad speichern**
                            Properties.Settings.Default.LastCheckpointDir = openFileDialog.FileName;
                            Properties.Settings.Default.Save();
                        }
                        else
                        {
                            MessageBox.Show("Ungültige XML-Datei: Kein Inhalt gefunden.", "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Fehler beim Laden: " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Saves the text box's RTF inside &lt;Document&gt;&lt;Content&gt; as CDATA, the layout
        /// that button1_Click reads back. The suggested file name is the current date as yyyyMMdd
        /// followed by "-Checkpoints.xml".
        /// </summary>
        private void button2_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                // Dateityp-Filter für XML
                string timestamp = DateTime.Now.ToString("yyyyMMdd-") + "Checkpoints.xml";

                saveFileDialog.Filter = "XML-Dateien (*.xml)|*.xml";
                saveFileDialog.Title = "XML speichern";
                saveFileDialog.DefaultExt = "xml"; // Standardmäßig XML als Erweiterung nutzen
                saveFileDialog.FileName = timestamp; // Vorgeschlagener Dateiname

                // **Letztes Verzeichnis aus den Einstellungen setzen**
                if (!string.IsNullOrEmpty(Properties.Settings.Default.LastCheckpointDir))
                {
                    // Unlike loading, this does not check whether the stored file still exists; it
                    // only takes its directory.
                    saveFileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LastCheckpointDir);
                }
                else
                {
                    saveFileDialog.InitialDirectory = "C:\\"; // Falls kein Verzeichnis gespeichert ist, Standard setzen
                }

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // RTF in XML speichern
                        XDocument doc = new XDocument(
                            new XElement("Document",
                                new XElement("Content", new XCData(richTextBox1.Rtf))  // RTF in XML-Container
                            )
                        );
                        doc.Save(saveFileDialog.FileName);
                        // Pfad speichern für nächstes Mal
                        Properties.Settings.Default.LastCheckpointDir = saveFileDialog.FileName;
                        Properties.Settings.Default.Save();

                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error saving: " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds gpsCoordinates after every text change. Only lines with exactly three
        /// comma-separated fields, "name,lat,lon", and numbers written with a dot in invariant
        /// culture are taken; all other lines are silently skipped. Example: "CP1, 48.1, 11.5"
        /// gives the checkpoint CP1. A line written with decimal commas, such as "CP1,48,1,11,5",
        /// has five fields and is ignored.
        /// </summary>
        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            // Liste der GPS-Koordinaten
            gpsCoordinates.Clear();

            try
            {
                foreach (var line in richTextBox1.Lines)
                {
                    var parts = line.Split(',');
                    if (parts.Length == 3 &&
                        double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                        double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                    {
                        // tempGPS is a field reused for every line. GPSpos is a struct (it is used
                        // as GPSpos?), so Add stores a copy. Fields not set here keep whatever
                        // tempGPS held before.
                        tempGPS.name = parts[0].Trim();
                        tempGPS.latpos = lat;
                        tempGPS.lonpos = lon;
                        tempGPS.disttohome = CalculateDistanceToHome(lat, lon);
                        gpsCoordinates.Add(tempGPS);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Einlesen: " + ex.Message, "Fehler");
            }

        }

        /// <summary>
        /// Saves the checkbox state to settings right away, so it survives a restart.
        /// </summary>
        private void ShowGaps_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.CfgShowGaps = ShowGaps.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Saves this option to settings right away as CfgLoadCheckpoints.
        /// </summary>
        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            Properties.Settings.Default.CfgLoadCheckpoints = checkBox1.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// For each checkpoint it scans the track in order for the first point within
        /// maxDistanceMeters, then walks forward while the distance keeps falling and records that
        /// local minimum as distanceTo. The result is therefore the closest approach of the first
        /// pass near the checkpoint, not the smallest distance over the whole track. Example with
        /// limit 500 and distances 600, 450, 300, 320, 100: the first hit is 450, then 300; 320 is
        /// larger, so it stops and records 300 m even though 100 comes later.
        /// </summary>
        private void CompareGPSPositions(List<GPSpos> list1, ref List<GPSpos> checkpoints, double maxDistanceMeters)
        {
            bool AllPointsOk = false;

            for (int i1 = 0; i1 < checkpoints.Count; i1++)
            {
                // Read Checkpoint from list. Update list entry later in iteration cylce
                GPSpos point1 = checkpoints[i1];
                point1.fixok = false;
                point1.distanceTo = 0;
                // GPSpos is a struct, so the reset must be written back into the list, or the old
                // fixok and distanceTo would stay.
                checkpoints[i1] = point1;

                // Iterate trough all points of GPSposList
                for (int i2 = 0; i2 < list1.Count; i2++)
                {
                    // Read point from GPS list
                    GPSpos point2 = list1[i2];

                    // Calculate distance between Checkpoint and double detection
                    double distance = CalculateDistance(point1.latpos, point1.lonpos, point2.latpos, point2.lonpos);

                    // If distance is within maxDistanceMeters continue to find richt point
                    if (distance <= maxDistanceMeters)
                    {
                        // Writes one console line per matched checkpoint; this is output only.
                        Console.WriteLine($"Punkt {point1.name} ({point1.latpos}, {point1.lonpos}) ist innerhalb von {distance:F2} m von {point2.name}.");

                        double newdist = distance;
                        double shortest_dist = distance;
                        // Continue to find shortest Distance
                        for (int i3 = i2; i3 < list1.Count; i3++)
                        {
                            // Read point from GPS list
                            point2 = list1[i3];

                            // Calculate distance between Checkpoint and double detection
                            newdist = CalculateDistance(point1.latpos, point1.lonpos, point2.latpos, point2.lonpos);
                            // The walk starts at i2 itself, so the first comparison is equal.
                            // Equal distances continue; only a real increase stops it.
                            if (newdist > shortest_dist)
                            {
                                break;
                            }
                            shortest_dist = newdist;
                        }
                        point1.fixok = true;
                        point1.distanceTo = shortest_dist;

                        checkpoints[i1] = point1;
                        break;
                    }
                }
            }

            // A second pass writes the result of every checkpoint to SysLog and decides the
            // overall pass or fail.
            AllPointsOk = true;

            for (int i = 0; i < checkpoints.Count; i++)

            {
                GPSpos point1 = checkpoints[i];

                if (point1.fixok == true)
                {
                    // "N0" rounds to whole metres with the current culture's thousands separator.
                    SysLog.Text += point1.name + " OK (" + point1.distanceTo.ToString("N0") + " m) " + "\n";
                }
                else
                {
                    SysLog.Text += point1.name + " FAIL" + "\n";
                    AllPointsOk = false;
                }
            }

            if (AllPointsOk == true)
            {
                QSCheck.Text = "Pass";
                QSCheck.BackColor = Color.Green;
            }
            else
            {
                QSCheck.Text = "Fail";
                QSCheck.BackColor = Color.MistyRose;
            }

            // With no checkpoints the loop above leaves "Pass" in place, so this case is checked
            // last and overrides it with "No Entries".
            if (checkpoints.Count == 0)
            {
                QSCheck.Text = "No Entries";
                QSCheck.BackColor = Color.Transparent;
            }
        }
        /// <summary>
        /// Computes the same haversine distance as CalculateDistance, but as a static method that
        /// takes the latitude and longitude differences straight in radians.
        /// </summary>
        private static double HaversineDistance(double lat1, double lon1, double lat2, double lon2)
        {
            const double EarthRadius = 6371e3; // Radius of the Earth in meters
            double phi1 = lat1 * Math.PI / 180;
            double phi2 = lat2 * Math.PI / 180;
            double deltaPhi = (lat2 - lat1) * Math.PI / 180;
            double deltaLambda = (lon2 - lon1) * Math.PI / 180;

            double haversineTerm = Math.Sin(deltaPhi / 2) * Math.Sin(deltaPhi / 2) +
                       Math.Cos(phi1) * Math.Cos(phi2) *
                       Math.Sin(deltaLambda / 2) * Math.Sin(deltaLambda / 2);

            double centralAngle = 2 * Math.Atan2(Math.Sqrt(haversineTerm), Math.Sqrt(1 - haversineTerm));
            double distance = EarthRadius * centralAngle;
            return distance;
        }
        /// <summary>
        /// Converts degrees to radians, the same as DegreeToRadian.
        /// </summary>
        private static double ToRadians(double angle)
        {
            return Math.PI * angle / 180.0;
        }
        /// <summary>
        /// Opens the fixed help page through the shell; any failure is shown in a message box.
        /// </summary>
        private void linkhelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string url = "https://docs.example/help/usage";

            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // Öffne die URL im Standardbrowser
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Opens the checkpoint section of the same help page, in the same way as
        /// linkhelp_LinkClicked.
        /// </summary>
        private void LinkHelpCheck_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            string url = "https://docs.example/help/usage#checkpoint-check";

            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // Öffne die URL im Standardbrowser
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = url,
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// The path is built by joining strings with a backslash. If the grid's DataSource is not a
        /// BindingList&lt;Device&gt;, an empty list is passed on and SaveDeviceData then writes
        /// nothing.
        /// </summary>
        private void btnSave_Click_Click(object sender, EventArgs e)
        {
            string filePath = datastoragepath.Text + "\\devices.xml";
            // Aktuelle Geräteliste aus dem DataGridView holen
            List<Device> devicesToSave = (dataGridViewDevices.DataSource as BindingList<Device>)?.ToList() ?? new List<Device>();

            // Aufruf der SaveDeviceData-Methode
            SaveDeviceData(filePath, devicesToSave);
        }

        /// <summary>
        /// Wraps the devices in a DeviceDataFile with version "1.2". The wrapper holds the same
        /// list, so the UpdateStatus calls made before serialising show up in the saved data. The
        /// file is written only when there is at least one device, so an empty list leaves an
        /// existing devices.xml untouched. FileMode.Create truncates an existing file. Any
        /// exception, whether from UpdateStatus, the path or the serializer, shows the same message
        /// about the path setting.
        /// </summary>
        private void SaveDeviceData(string filePath, List<Device> devices)
        {
            try
            {
                // Erstelle ein wrapper-Objekt, das die Version mitführt
                DeviceDataFile wrapper = new DeviceDataFile
                {
                    Version = "1.2",
                    Devices = devices
                };

                foreach (var device in devices)
                {
                    device.UpdateStatus();
                }

                    if (devices.Count > 0)
                    {
                    XmlSerializer serializer = new XmlSerializer(typeof(DeviceDataFile));
                    using (FileStream fs = new FileStream(filePath, FileMode.Create))
                    {
                        serializer.Serialize(fs, wrapper);
                    }
                    }
            }
            catch
            {

                MessageBox.Show("Please configure a valid path in tab \"Tool Settings\"\n");

            }

        }

        /// <summary>
        /// Writes the whole overview to dataoverview.xml in the storage folder, overwriting it.
        /// While dataOverviewLoadHadIssues is set it refuses to save and shows the warning only
        /// once, until MarkDataOverviewAsRecovered resets both flags. Otherwise each entry goes
        /// through PrepareForSave, which is told whether the file version is current, and the file
        /// is written with dataOverviewFileVersion.
        /// </summary>
        public void SaveDataOverview()
        {
            if (dataOverviewLoadHadIssues)
            {
                if (!dataOverviewSaveBlockedNoticeShown)
                {
                    dataOverviewSaveBlockedNoticeShown = true;
                    MessageBox.Show("Die Datei 'dataoverview.xml' wurde zuvor nur mit Fehlern geladen. Das automatische Speichern ist deshalb blockiert, damit die bestehende Datei nicht versehentlich überschrieben wird.",
                                    "Speichern blockiert",
                                    MessageBoxButtons.OK,
                                    MessageBoxIcon.Warning);
                }

                return;
            }

            try
            {
                string filePath = Path.Combine(datastoragepath.Text, "dataoverview.xml");

                // Null entries, and null results from PrepareForSave, are dropped before writing.
                var sanitizedEntries = dataoverviewlist
                    .Select(entry => entry?.PrepareForSave(DataOverviewXmlSchema.IsCurrentVersion(dataOverviewFileVersion)))
                    .Where(entry => entry != null)
                    .ToList();

                DataOverviewFile fileModel = new DataOverviewFile
                {
                    Version = dataOverviewFileVersion,
                    Entries = sanitizedEntries
                };

                XmlSerializer serializer = new XmlSerializer(typeof(DataOverviewFile));
                using FileStream fs = new FileStream(filePath, FileMode.Create);
                serializer.Serialize(fs, fileModel);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Die Datei 'dataoverview.xml' konnte nicht gespeichert werden.\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
        /// <summary>
        /// The path index is invalidated on every kind of list change. An info file is written only
        /// for added or changed rows; removals and resets write nothing.
        /// </summary>
        private void Dataoverviewlist_ListChanged(object sender, ListChangedEventArgs e)
        {
            InvalidateDataOverviewEntryByPathIndex();

            if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemChanged)
            {
                SaveRowInfoFile(e.NewIndex);
            }
        }

        /// <summary>
        /// The as cast gives null for rows with no bound DataOverview, and SaveRowInfoFile ignores
        /// null.
        /// </summary>
        private void DataOverviewGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || e.RowIndex >= dataOverviewGrid.Rows.Count)
            {
                return;
            }

            var entry = dataOverviewGrid.Rows[e.RowIndex]?.DataBoundItem as DataOverview;
            SaveRowInfoFile(entry);
        }

        /// <summary>
        /// Checks the index against the bound list, not the grid, because e.NewIndex from
        /// ListChanged refers to the list.
        /// </summary>
        private void SaveRowInfoFile(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dataoverviewlist.Count)
            {
                return;
            }

            SaveRowInfoFile(dataoverviewlist[rowIndex]);
        }

        /// <summary>
        /// Writes the entry as a sidecar XML file next to its source file. The name is the source
        /// file name without its extension plus "-info.xml"; for example, folder\run1.hex becomes
        /// folder\run1-info.xml. PrepareForSave is called on the entry, its return value is not
        /// used, and the entry itself is serialised. Every error is swallowed, so a write-protected
        /// folder simply produces no info file.
        /// </summary>
        private void SaveRowInfoFile(DataOverview entry)
        {
            if (entry == null)
            {
                return;
            }

            entry.PrepareForSave(DataOverviewXmlSchema.IsCurrentVersion(entry.Version));

            string sourceFilePath = entry.Dateipfad;
            if (string.IsNullOrWhiteSpace(sourceFilePath))
            {
                return;
            }

            string? dir = Path.GetDirectoryName(sourceFilePath);
            string fileName = Path.GetFileName(sourceFilePath);

            // A bare file name has an empty directory and a root path gives null; in either case
            // nothing is written.
            if (string.IsNullOrWhiteSpace(dir) || string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            string nameWithoutExt = Path.GetFileNameWithoutExtension(fileName);
            string infoFilePath = Path.Combine(dir, nameWithoutExt + "-info.xml");

            try
            {
                var serializer = new XmlSerializer(typeof(DataOverview));

                using var fs = new FileStream(infoFilePath, FileMode.Create);
                serializer.Serialize(fs, entry);
            }
            catch
            {
                // bewusst still
            }
        }

        /// <summary>
        /// Reads devices.xml from the storage folder if it exists. Errors while opening or
        /// deserialising are not caught here and reach the caller. If the file is missing, a demo
        /// device is added directly to deviceListbinding and an empty DeviceDataFile is returned,
        /// so the demo entry is not part of the returned object.
        /// </summary>
        private DeviceDataFile LoadDeviceData()
        {
            string filePath = datastoragepath.Text + "\\devices.xml";
            LogStartup($"LoadDeviceData enter | path={filePath}");

            if (CheckFileExistsWithStartupLog(filePath, "LoadDeviceData"))
            {
                LogStartup("LoadDeviceData before deserialize");
                XmlSerializer serializer = new XmlSerializer(typeof(DeviceDataFile));
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    DeviceDataFile deviceData = (DeviceDataFile)serializer.Deserialize(fs);
                    LogStartup("LoadDeviceData after deserialize");
                    return deviceData;
                }
            }

            deviceListbinding.Add(new Device
            {
                DeviceName = "Demo entry",
                IPAdresse = "192.168.0.1",
                Status = "Offline",
                LastContact = DateTime.Now
            });

            return new DeviceDataFile();
        }

        /// <summary>
        /// Has three outcomes. If the file exists and reads, the entries from the tolerant load are
        /// returned. If reading throws, the issues flag is set, which blocks later saves, a warning
        /// is shown and an empty list is returned. If the file is missing, a version 2.3 demo entry
        /// is added to dataoverviewlist, saved at once so the file is created, and returned in a
        /// copy of the list.
        /// </summary>
        private List<DataOverview> LoadDataOverview()
        {
            string filePath = Path.Combine(datastoragepath.Text, "dataoverview.xml");
            LogStartup($"LoadDataOverview enter | path={filePath}");

            // XML-Datei einlesen, falls vorhanden
            if (CheckFileExistsWithStartupLog(filePath, "LoadDataOverview"))
            {
                try
                {
                    LogStartup("LoadDataOverview before LoadDataOverviewTolerant");
                    var loadedEntries = LoadDataOverviewTolerant(filePath);
                    LogStartup($"LoadDataOverview after LoadDataOverviewTolerant | count={loadedEntries.Count}");
                    return loadedEntries;
                }
                catch (Exception ex)
                {
                    // This flag makes SaveDataOverview refuse to write, so an unreadable file is
                    // not overwritten by an empty list.
                    dataOverviewLoadHadIssues = true;
                    MessageBox.Show("Die Datei 'dataoverview.xml' konnte nicht gelesen werden.\n" + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            else
            {
                // Demo-Eintrag einfügen
                dataOverviewFileVersion = "2.3";
                dataOverviewVersionOutdated = false;

                dataoverviewlist.Add(new DataOverview
                {
                    Version = "2.3",
                    Job = "Demo Job",
                    Set = "Demo",
                    Driver = "Driver ID",
                    Notes = string.Empty,
                    SumGpsG = string.Empty
                }.SanitizeForXml());

                // Snapshots the list before saving, and the return value is a further copy, so the
                // caller never holds dataoverviewlist itself.
                var dataOverviewEntriesForSave = new List<DataOverview>(dataoverviewlist);

                SaveDataOverview();

                var demoEntries = dataOverviewEntriesForSave.ToList();
                LogStartup($"LoadDataOverview exit with demo data | count={demoEntries.Count}");
                return demoEntries;
            }
            return new List<DataOverview>();
        }

        /// <summary>
        /// Reads the whole file and strips characters and character references that are invalid in
        /// XML, counting both. It reads the file version and sets the outdated flag, then
        /// deserialises each &lt;DataOverview&gt; element on its own, so a damaged entry is skipped
        /// instead of failing the whole file. Entries without a Version take the file's version.
        /// Any stripping or skipping sets dataOverviewLoadHadIssues and shows the counts; an
        /// outdated version also asks for a rescan.
        /// </summary>
        private List<DataOverview> LoadDataOverviewTolerant(string filePath)
        {
            string rawContent = File.ReadAllText(filePath);
            string sanitized = RemoveInvalidXmlCharacters(rawContent, out int removedCharacters, out int removedCharacterReferences);

            var serializer = new XmlSerializer(typeof(DataOverview));
            var loadedEntries = new List<DataOverview>();
            int skippedEntries = 0;

            string loadedFileVersion = ExtractDataOverviewFileVersion(sanitized);
            dataOverviewFileVersion = loadedFileVersion;
            dataOverviewVersionOutdated = !DataOverviewXmlSchema.IsCurrentVersion(loadedFileVersion);

            // Singleline lets "." span line breaks, and the lazy ".*?" ends each match at the
            // first closing tag. "\b" keeps the pattern from matching elements whose names only
            // start with DataOverview, such as a <DataOverviewFile> root.
            var matches = System.Text.RegularExpressions.Regex.Matches(
                sanitized,
                @"<DataOverview\b[^>]*>.*?</DataOverview>",
                System.Text.RegularExpressions.RegexOptions.Singleline | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            foreach (System.Text.RegularExpressions.Match match in matches)
            {
                try
                {
                    using var reader = new StringReader(match.Value);
                    if (serializer.Deserialize(reader) is DataOverview entry)
                    {
                        if (string.IsNullOrWhiteSpace(entry.Version))
                        {
                            entry.Version = loadedFileVersion;
                        }

                        loadedEntries.Add(entry);
                    }
                }
                catch
                {
                    // An entry that fails to deserialise is only counted; the counts are reported
                    // below.
                    skippedEntries++;
                }
            }

            if (removedCharacters > 0 || removedCharacterReferences > 0 || skippedEntries > 0)
            {
                dataOverviewLoadHadIssues = true;
                MessageBox.Show(
                    "Die Datei 'dataoverview.xml' enthielt fehlerhafte Inhalte.\n" +
                    $"Entfernte ungültige Zeichen: {removedCharacters}\n" +
                    $"Entfernte ungültige Zeichenreferenzen: {removedCharacterReferences}\n" +
                    $"Übersprungene Einträge: {skippedEntries}\n" +
                    $"Geladene Einträge: {loadedEntries.Count}",
                    "Warnung",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            if (dataOverviewVersionOutdated)
            {
                MessageBox.Show(
                    "The file 'dataoverview.xml' was created with an outdated data version. Please run a re-scan so all values can be recalculated. The 'Notes' entry will be preserved.",
                    "Outdated Data Version",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return loadedEntries;
        }

        /// <summary>
        /// Clears both flags, so saving is allowed again and the blocked-save notice can appear
        /// again later. EndDataScan calls this after a successful scan.
        /// </summary>
        public void MarkDataOverviewAsRecovered()
        {
            dataOverviewLoadHadIssues = false;
            dataOverviewSaveBlockedNoticeShown = false;
        }

        /// <summary>
        /// Sets the file version to "2.3" and clears the outdated flag, so
        /// RequiresDataOverviewRescan returns false from then on.
        /// </summary>
        public void MarkDataOverviewAsCurrentVersion()
        {
            dataOverviewFileVersion = "2.3";
            dataOverviewVersionOutdated = false;
        }

        public bool RequiresDataOverviewRescan()
        {
            return dataOverviewVersionOutdated;
        }

        /// <summary>
        /// Clears any old stop request before marking the scan as running, shows the stop button
        /// and sets the status label. Both controls are checked for null.
        /// </summary>
        public void BeginDataScan()
        {
            stopDataScanRequested = false;
            isDataScanRunning = true;

            if (StopScanButton != null)
            {
                StopScanButton.Enabled = true;
                StopScanButton.Visible = true;
            }

            if (CurrentScanFileLabel != null)
            {
                CurrentScanFileLabel.Text = "Scanning files...";
            }
        }

        /// <summary>
        /// Clears both scan flags, disables the stop button without hiding it and empties the
        /// status label. Only a successful scan lifts the save block, through
        /// MarkDataOverviewAsRecovered.
        /// </summary>
        public void EndDataScan(bool completedSuccessfully)
        {
            isDataScanRunning = false;
            stopDataScanRequested = false;

            if (StopScanButton != null)
            {
                StopScanButton.Enabled = false;
            }

            if (CurrentScanFileLabel != null)
            {
                CurrentScanFileLabel.Text = string.Empty;
            }

            if (completedSuccessfully)
            {
                MarkDataOverviewAsRecovered();
            }
        }

        /// <summary>
        /// Only sets a flag and interrupts nothing. A scan loop has to poll ShouldStopDataScan, and
        /// BeginDataScan and EndDataScan reset the flag.
        /// </summary>
        public void RequestStopDataScan()
        {
            stopDataScanRequested = true;
        }

        public bool ShouldStopDataScan()
        {
            return stopDataScanRequested;
        }

        /// <summary>
        /// Shows the file being scanned as a path relative to the storage folder. A blank relative
        /// path clears the label instead of showing a bare "Reading: ".
        /// </summary>
        public void UpdateCurrentScanFile(string filePath)
        {
            if (CurrentScanFileLabel == null)
            {
                return;
            }

            string relativePath = MakeRelativeToDataStorage(filePath);
            CurrentScanFileLabel.Text = string.IsNullOrWhiteSpace(relativePath)
                ? string.Empty
                : "Reading: " + relativePath;
        }

    }




}
