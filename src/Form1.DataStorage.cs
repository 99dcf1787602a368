/*
 * Loads one recording into the form's shared lists and histogram arrays, then redraws the map, the
 * charts and the IMU histograms from that state. It also parses checkpoint lines from the rich
 * text box into gpsCoordinates and checks a recorded track against them with a haversine distance.
 * It keeps four kinds of XML under the configured data storage folder: devices.xml,
 * dataoverview.xml, dataset-overrides.xml and a per-dataset "-info.xml". Manual dataset edits flow
 * from StoreDataSetOverride into the dataSetOverrides dictionary, keyed by storage-relative path,
 * and are later reapplied to dataoverviewlist entries. Load-issue flags block the later saves of a
 * file that did not load cleanly, so that file is not overwritten.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using System.Xml.Serialization;
using IoPath = System.IO.Path;
using System.Globalization;
using System.Threading.Tasks;


namespace PelvaNix
{
    public partial class Form1 : Form
    {
        private async Task AnalyseSingleFileAsync(string path)
        {
            // Registers the single file for reporting before any state is touched, so that even a
            // failed import below leaves the report pointing at this file.
            SetReportDataSetFilePaths(new[] { path });

            // Vorherigen Datensatz-State löschen
            GPSposList.Clear();
            // Every list and array below is filled by AddRange or by "++" during import, so
            // without this reset a second file's samples and counts would pile on top of the
            // first.
            PowerOnMarkers.Clear();
            SetMarkers.Clear();
            PT1xposList.Clear();
            AnalogSamples.Clear();
            VxPosList.Clear();
            DSNlist.Clear();
            GnssAccelerationList.Clear();
            gnssVectorDisplayList.Clear();
            currentAnalysisVehicleIds.Clear();
            // Zero marks the acceleration sample rate as unknown until an import sets it again.
            gnssAccelerationSampleFrequencyHz = 0.0;

            Array.Clear(NumOfSat, 0, NumOfSat.Length);
            Array.Clear(SpeedHistogram, 0, SpeedHistogram.Length);
            Array.Clear(IMUlatHisto, 0, IMUlatHisto.Length);
            Array.Clear(IMUlongHisto, 0, IMUlongHisto.Length);
            Array.Clear(HistoDist, 0, HistoDist.Length);

            // The extension alone picks the importer: ".csv" is reference data, ".txt" goes to the
            // raw text import, and anything else goes to the CONTI path.
            string extension = IoPath.GetExtension(path);
            bool isReferenceCsv = string.Equals(extension, ".csv", StringComparison.OrdinalIgnoreCase);

            if (isReferenceCsv)
            {
                // The file is read on a worker thread so the window stays responsive. The await
                // resumes on the Windows Forms UI thread, so the controls below can be set
                // directly.
                var rows = await Task.Run(() => ImportReferenceCsv.Read(path));
                GPSposList.AddRange(rows);
                // Each row feeds three outputs at once: the speed-over-time list, the speed
                // histogram and the satellite-count histogram.
                foreach (var row in rows)
                {
                    double speedValue = row.ReferenceSpeedKilometersPerHour.Value;
                    VxPosList.Add(new VxPos
                    {
                        timestamp = row.timestamp,
                        Velocity = speedValue
                    });
                    // Bins are 10 km/h wide and offset by 5, with everything at or above 205
                    // lumped into bin 20. For example, 37 km/h gives floor(32 / 10) = 3 and 204.9
                    // gives 19. Any speed below 15, including negative values from (v - 5) / 10,
                    // is clamped to bin 0.
                    int bin = speedValue >= 205.0
                        ? 20
                        : Math.Max(0, (int)Math.Floor((speedValue - 5.0)
                            / 10.0));
                    SpeedHistogram[bin]++;
                    // The satellite count is clamped into the array, so a count above the last
                    // index lands in the last bin and a negative count lands in bin 0.
                    NumOfSat[Math.Max(0, Math.Min(row.numSats, NumOfSat.Length - 1))]++;
                }

                GNSSdistance.Text = (rows
                    .Sum(sample => sample.ReferenceSpeedKilometersPerHour.Value / 3.6 * 0.1)
                    / 1000.0)
                    .ToString("N1");
                // Average and Max throw InvalidOperationException on an empty sequence, so this
                // branch expects the CSV to yield at least one row.
                SpeedVMean.Text = rows.Average(sample => sample.ReferenceSpeedKilometersPerHour.Value).ToString("N1");
                SpeedVMax.Text = rows.Max(sample => sample.ReferenceSpeedKilometersPerHour.Value).ToString("N1");
                SysLog.Text = "Referenzdaten CSV: " + rows.Count + " Messwerte, 10 Hz. gpsSog: m/s → km/h.\r\n"
                    + "Keine Positionsdaten: keine Kartenroute. Keine Aufnahmezeit: Diagrammzeiten sind relativ ab 00:00 (technisches Bezugsdatum 01.01.2000).";
            }
            else if (string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                // Quansmin-/V360-TXT wird vom standard-konformen V360-/GPRMC-Importpfad verarbeitet.
                RegisterAnalysisVehicleId(path, ImportGPStxt.ImportRawTXT(this, path, 1).Item4);
            }
            else
            {
                // CONTI-XML-Import plus V360-/GPRMC-Fortsetzerdatei desselben Datensatzes.
                RegisterAnalysisVehicleId(path, this.ImportConti40(path, 1).Item4);
            }

            // The map is reset for every file type first; only the route step below differs
            // between CSV and the other formats.
            InitializeMap();

            // CA-420H-Referenzdateien können Geschwindigkeitswerte enthalten, haben aber
            // absichtlich keine GPS-Positionen. Deshalb darf keine leere Kartenroute
            // vorab vorbereitet oder angezeigt werden.
            if (isReferenceCsv)
            {
                // Removes every overlay, including one left over from a previously loaded file, so
                // no stale route stays visible next to reference data.
                gmap.Overlays.Clear();
                ClearMapRouteCaches();
                HideMapRouteLegend();
            }
            else
            {
                AddRoute();
            }

            PlotPT1xposList();
            PlotAnalogSamples();
            PlotVxPosList();
            PlotSpeedHistogram();
            // The comparison charts cover 0 to 100 (units as PlotAccelerationComparisonChartsAsync
            // defines them). When it reports no update, the method ends here, so the DSN plot and
            // both IMU histograms keep their previous drawing.
            bool chartsWereUpdated = await PlotAccelerationComparisonChartsAsync(0.0, 100.0);
            if (!chartsWereUpdated)
            {
                return;
            }
            PlotDSNList();

            // Gemeinsame Skalierung beider IMU-Histogramme: zweitgrößter Wert aus
            // beiden Histogrammen plus 10 %, mindestens jedoch 100.

            const double ImuHistogramMinimumMaxScale = 100;

            double rangeSource = 0;
            // A missing histogram counts as empty, so the scale is computed from whichever
            // histogram exists.
            int[] imuHistogramValues = (IMUlatHisto ?? Array.Empty<int>())
                .Concat(IMUlongHisto ?? Array.Empty<int>())
                .ToArray();
            if (imuHistogramValues.Length != 0)
            {
                // Sorting is descending and keeps duplicates, so element 1 is the second entry and
                // may equal the maximum when two bins tie.
                var topDistinctSampleFrequencies = imuHistogramValues
                    .OrderByDescending(x => x)
                    .ToArray();
                // Taking the second entry keeps a single outlier bin from stretching both charts.
                // With values 300, 120 and 50 the source is 120.
                rangeSource = topDistinctSampleFrequencies.Length > 1
                    ? topDistinctSampleFrequencies[1]
                    : topDistinctSampleFrequencies[0];
            }
            else
            {
                rangeSource = 0;
            }

            // Continuing the example, 120 × 1.1 = 132 gives a scale of 132, while any source up to
            // 90 stays at the floor of 100. Both histograms get the same scale so their bars can
            // be compared directly.
            double maxScale = Math.Max(ImuHistogramMinimumMaxScale, Math.Ceiling(rangeSource * 1.1));
            PlotIMUlatHistogram(maxScale);
            PlotIMUlongHistogram(maxScale);

        }

        /// <summary>
        /// Berechnet die Entfernung zwischen zwei Punkten anhand ihrer Breiten- und Längengrade unter Verwendung der Haversine-Formel.
        /// </summary>
        /// <param name="lat1">Breitengrad des ersten Punkts</param>
        /// <param name="lon1">Längengrad des ersten Punkts</param>
        /// <param name="lat2">Breitengrad des zweiten Punkts</param>
        /// <param name="lon2">Längengrad des zweiten Punkts</param>
        /// <returns>Entfernung zwischen den beiden Punkten in Metern</returns>
        public double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            // All four angles are converted first, because the haversine terms need radians for
            // both the differences and the cosines.
            double lat1Rad = DegreeToRadian(lat1);
            double lon1Rad = DegreeToRadian(lon1);
            double lat2Rad = DegreeToRadian(lat2);
            double lon2Rad = DegreeToRadian(lon2);
            double dLat = lat2Rad - lat1Rad;
            double dLon = lon2Rad - lon1Rad;
            // "a" is the squared half-chord between the points. For two points one degree of
            // latitude apart on the same meridian, a = sin²(0.5°), and c then comes out as π/180.
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) + Math.Cos(lat1Rad) * Math.Cos(lat2Rad) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Atan2 keeps the central angle well defined even when rounding pushes "a" slightly
            // past 1. Continuing the example, c ≈ 0.017453 rad, which gives about 111,195 m.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            double distance = 6371000 * c; // Radius der Erde in Metern
            return distance;
        }

        /// <summary>
        /// Berechnet die Entfernung von einem gegebenen Punkt zur Home-Position anhand der Breiten- und Längengrade.
        /// </summary>
        /// <param name="latitude">Breitengrad des Punkts</param>
        /// <param name="longitude">Längengrad des Punkts</param>
        /// <returns>Entfernung zur Home-Position in Metern</returns>
        public double CalculateDistanceToHome(double latitude, double longitude)
        {
            // Home is taken from the HomeLatitude and HomeLongitude members at call time, so
            // distances follow any later change of the home position.
            return CalculateDistance(latitude, longitude, HomeLatitude, HomeLongitude);
        }

        /// <summary>
        /// Convertiert Grad in Radiant.
        /// </summary>
        /// <param name="degree">Winkel in Grad</param>
        /// <returns>Entsprechender Winkel in Radiant</returns>
        private static double DegreeToRadian(double degree)
        {
            // For example, 180 gives π and 90 gives π/2.
            return degree * (Math.PI / 180.0);
        }

        /// <summary>
        /// Opens a link with the default program. Mono's shell execute on Linux does not hand a URL
        /// on to xdg-open, so there the URL goes to xdg-open directly.
        /// </summary>
        private static void OpenLink(string url)
        {
            if (Type.GetType("Mono.Runtime") != null && Environment.OSVersion.Platform == PlatformID.Unix)
            {
                Process.Start(new ProcessStartInfo("xdg-open", "\"" + url + "\"") { UseShellExecute = false });
                return;
            }

            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Öffnet den im LinkLabel angeklickten Link im Standard-Webbrowser.
        /// </summary>
        /// <param name="sender">Das LinkLabel-Steuerelement, das den Klick-Ereignis ausgelöst hat.</param>
        /// <param name="e">Ereignisargumente, die Informationen über den angeklickten Link enthalten.</param>
        private void LinkLabel_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Versuche, die URL aus den Ereignisdaten zu bekommen
            string url = e.Link.LinkData as string;

            // Die URL wird aus dem Text des LinkLabels genommen
            url = linkLabel1.Text;

            // A blank label text leaves the click without effect rather than starting an empty
            // process.
            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // UseShellExecute makes the Windows shell hand the text to the program
                    // registered for it, for example the default browser for a web address.
                    OpenLink(url);
                }
                catch (Exception ex)
                {
                    // Any failure to launch is shown to the user instead of escaping the event
                    // handler.
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }


        /// <summary>
        /// Öffnet einen XML-Checkpoint-Datei über einen Dateidialog und lädt den Inhalt in ein RichTextBox-Steuerelement.
        /// Überprüft außerdem, ob der Root-Element und ein Kind-Element "Content" vorhanden sind.
        /// </summary>
        /// <param name="sender">Das auslösende Steuerelement.</param>
        /// <param name="e">Ereignisargumente, die den Klick-Event beschreiben.</param>
        private void button1_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog openFileDialog = new OpenFileDialog())
            {
                openFileDialog.Filter = "XML-Dateien (*.xml)|*.xml";
                openFileDialog.Title = "XML-Datei öffnen";
                openFileDialog.DefaultExt = "xml";

                // LastCheckpointDir holds a full file path, not a folder. The dialog preselects
                // that file only if it still exists and otherwise starts at the drive root.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.LastCheckpointDir) && File.Exists(Properties.Settings.Default.LastCheckpointDir))
                {
                    openFileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LastCheckpointDir);
                    openFileDialog.FileName = Path.GetFileName(Properties.Settings.Default.LastCheckpointDir);
                }
                else
                {
                    openFileDialog.InitialDirectory = @"C:\";
                }

                if (openFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // The file must have a root element with a "Content" child whose text is
                        // RTF, which is the layout button2_Click writes.
                        XDocument doc = XDocument.Load(openFileDialog.FileName);
                        var contentElement = doc.Root.Element("Content");

                        if (contentElement != null)
                        {
                            // Assigning invalid RTF throws, and the catch below reports it. The
                            // setting is then not updated, so a broken file is never remembered as
                            // the last one.
                            richTextBox1.Rtf = contentElement.Value; // RTF-Format
                            // Mono raises no TextChanged for Rtf, so the lines are read here.
                            richTextBox1_TextChanged(richTextBox1, EventArgs.Empty);

                            // The setting is saved at once so the next dialog, load or save,
                            // starts from this file.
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
        /// Öffnet einen Speicherdialog zum Speichern der aktuellen Checkpoints als XML-Datei.
        /// Die Datei enthält ein Root-Element "Document" mit einem CDATA-Abschnitt "Content",
        /// in dem der RTF-Text aus der RichTextBox gespeichert wird.
        /// </summary>
        /// <param name="sender">Quell-Control, das das Click-Event ausgelöst hat.</param>
        /// <param name="e">Ereignisargumente des Klicks.</param>

        private void button2_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog saveFileDialog = new SaveFileDialog())
            {
                // The suggested name is today's date in yyyyMMdd form followed by
                // "-Checkpoints.xml".
                string defaultFileName = DateTime.Now.ToString("yyyyMMdd-") + "Checkpoints.xml";
                saveFileDialog.Filter = "XML-Dateien (*.xml)|*.xml";
                saveFileDialog.Title = "XML speichern";
                saveFileDialog.DefaultExt = "xml";
                saveFileDialog.FileName = defaultFileName;

                // Unlike the load dialog, this one does not check that the stored file still
                // exists; it only uses the folder part of that path.
                if (!string.IsNullOrEmpty(Properties.Settings.Default.LastCheckpointDir))
                {
                    saveFileDialog.InitialDirectory = Path.GetDirectoryName(Properties.Settings.Default.LastCheckpointDir);
                }
                else
                {
                    saveFileDialog.InitialDirectory = @"C:\";
                }

                if (saveFileDialog.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        // CDATA stores the RTF markup as-is, and button1_Click reads it back
                        // through the element's Value.
                        XDocument doc = new XDocument(new XElement("Document",
                            new XElement("Content", new XCData(richTextBox1.Rtf))
                        ));

                        doc.Save(saveFileDialog.FileName);

                        // Saving also updates the remembered file, so the next load dialog
                        // preselects what was just written.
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
        /// Ereignis-Handler für die Änderung des Inhalts der RichTextBox, in der Koordinaten eingegeben werden.
        /// Die Methode parst die einzelnen Zeilen auf das erwartete Format "Name, Breite, Länge",
        /// konvertiert die Koordinaten in double und berechnet die Entfernung zur Home-Position.
        /// Falls beim Parsen Fehler auftreten, wird eine Fehlermeldung angezeigt.
        /// </summary>
        /// <param name="sender">Das auslösende Steuerelement.</param>
        /// <param name="e">Ereignisargumente, die den Änderungs-Event beschreiben.</param>

        private void richTextBox1_TextChanged(object sender, EventArgs e)
        {
            // The list is rebuilt from scratch on every keystroke, so it always mirrors exactly
            // the current text.
            gpsCoordinates.Clear();

            try
            {
                // Zeilenweise einlesen
                foreach (var line in richTextBox1.Lines)
                {
                    // A line must split into exactly three parts, so a line with a decimal comma
                    // such as "A, 48,1, 11,5" splits into five parts and is skipped without
                    // notice.
                    var parts = line.Split(',');
                    if (parts.Length == 3)
                    {
                        // Invariant culture requires a decimal point. For example, "Gate A, 48.1,
                        // 11.5" yields the name "Gate A", latitude 48.1 and longitude 11.5,
                        // whatever the system locale is.
                        if (double.TryParse(parts[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double latitude) &&
                            double.TryParse(parts[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double longitude))
                        {
                            tempGPS.name = parts[0].Trim();
                            tempGPS.latpos = latitude;
                            tempGPS.lonpos = longitude;
                            // The distance to home is fixed at parse time and is not recomputed
                            // when the home position changes later.
                            tempGPS.disttohome = CalculateDistanceToHome(latitude, longitude);

                            gpsCoordinates.Add(tempGPS);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Einlesen: " + ex.Message, "Fehler");
            }
        }

        /// <summary>
        /// Handler für die Änderung des "Show gaps" Checkbox-Zustands.
        /// Speichert den Zustand in den persistenten Einstellungen.
        /// </summary>
        /// <param name="sender">Das auslösende Steuerelement.</param>
        /// <param name="e">Ereignisargumente, die die Änderung beschreiben.</param>

        private void ShowGaps_CheckedChanged(object sender, EventArgs e)
        {
            // Each toggle is written to the user settings at once, so the choice survives a crash
            // or an abrupt exit.
            Properties.Settings.Default.CfgShowGaps = ShowGaps.Checked;
            Properties.Settings.Default.Save();
        }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Persisted immediately, like ShowGaps, under the CfgLoadCheckpoints setting.
            Properties.Settings.Default.CfgLoadCheckpoints = checkBox1.Checked;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Vergleicht die GPS-Koordinaten aus empfangenen Positionsdaten mit abgelegten Checkpoints und zeigt an, ob diese innerhalb des angegebenen Distanzwertes sind.
        /// Ergebnisse der Vergleiche werden als OK oder FAIL angezeigt.
        /// </summary>
        /// <param name="list1">Liste der aufgezeichneten GPS-Positionen.</param>
        /// <param name="checkpoints">Liste der Checkpoints; erreichte Checkpoints werden als OK markiert.</param>
        /// <param name="maxDistanceMeters">Maximale Entfernung in Metern, die als passend angesehen wird.</param>
        private void CompareGPSPositions(List<GPSpos> list1, ref List<GPSpos> checkpoints, double maxDistanceMeters)

        {
            bool passAll = false;

            // For each checkpoint the whole track is scanned, so the cost grows with the number of
            // checkpoints times the number of samples.
            for (int ii = 0; ii < checkpoints.Count; ii++)
            {
                GPSpos checkitem = checkpoints[ii];
                // Every check starts from "not reached"; only this run's route can mark it OK.
                checkitem.fixok = false;
                checkitem.distanceTo = 0;

                for (int i = 0; i < list1.Count; i++)
                {
                    GPSpos listitem = list1[i];
                    double distance = CalculateDistance(checkitem.latpos, checkitem.lonpos, listitem.latpos, listitem.lonpos);

                    // The first track sample inside the radius counts as reaching the checkpoint,
                    // and later passes are ignored because of the break below.
                    if (distance <= maxDistanceMeters)
                    {
                        Console.WriteLine($"Punkt {checkitem.name} ({checkitem.latpos}, {checkitem.lonpos}) ist innerhalb von {distance:F2} m von {listitem.name}.");

                        double nextdistance = distance;
                        double prevdistance = distance;
                        // Walks forward from the hit while the distance does not grow, so
                        // prevdistance ends at the closest point of that pass. For example, with
                        // distances 40, 25, 12, 18 and a radius of 50, the walk stops at 18 and
                        // records 12.
                        for (int j = i; j < list1.Count; j++)
                        {
                            listitem = list1[j];
                            nextdistance = CalculateDistance(checkitem.latpos, checkitem.lonpos, listitem.latpos, listitem.lonpos);
                            if (nextdistance > prevdistance)
                            {
                                break;
                            }
                            prevdistance = nextdistance;
                        }
                        checkitem.fixok = true;
                        checkitem.distanceTo = prevdistance;
                        break;
                    }
                }
                checkpoints[ii] = checkitem;
            }

            // Starts as passed and falls to false on the first unmatched checkpoint while the
            // result lines are written.
            passAll = true;
            for (int i = 0; i < checkpoints.Count; i++)
            {
                GPSpos item = checkpoints[i];
                if (item.fixok)
                {
                    // The closest distance is rounded to whole meters for the log line.
                    SysLog.Text += item.name + " OK" + $" ({item.distanceTo:N0} m)" + " \n";
                }
                else
                {
                    SysLog.Text += item.name + " FAIL\n";
                    passAll = false;
                }
            }
            if (passAll)
            {
                QSCheck.Text = "Pass";
                QSCheck.BackColor = Color.Green;
            }
            else
            {
                QSCheck.Text = "Fail";
                QSCheck.BackColor = Color.MistyRose;
            }

            // This check comes last on purpose: an empty list leaves passAll true, and this
            // overrides the "Pass" just set with "No Entries".
            if (checkpoints.Count == 0)
            {
                QSCheck.Text = "No Entries";
                QSCheck.BackColor = Color.Transparent;
            }
        }


        /// <summary>
        /// Berechnet die Haversine-Distanz zwischen zwei geografischen Punkten anhand von Breiten- und Längengrad.
        /// </summary>
        /// <param name="lat1">Breitengrad des ersten Punktes in Grad.</param>
        /// <param name="lon1">Längengrad des ersten Punktes in Grad.</param>
        /// <param name="lat2">Breitengrad des zweiten Punktes in Grad.</param>
        /// <param name="lon2">Längengrad des zweiten Punktes in Grad.</param>
        /// <returns>Die Distanz in Metern zwischen den beiden Punkten.</returns>
        /// <remarks>
        /// Die Berechnung basiert auf der Haversine-Formel, die die Krümmung der Erde berücksichtigt.
        /// Erwartet sind Winkel in Grad, die intern in Radiant umgerechnet werden.
        /// </remarks>
        private static double HaversineDistance(double lat1, double lon1, double lat2, double lon2)
        {
            // The degree differences are converted after subtracting, which gives the same result
            // as CalculateDistance, which converts each angle first.
            double dLat = (lat2 - lat1) * Math.PI / 180.0;
            double dLon = (lon2 - lon1) * Math.PI / 180.0;

            double lat1Rad = lat1 * Math.PI / 180.0;
            double lat2Rad = lat2 * Math.PI / 180.0;

            double sinDLat = Math.Sin(dLat / 2);
            double sinDLon = Math.Sin(dLon / 2);

            double a = sinDLat * sinDLat +
                       Math.Cos(lat1Rad) * Math.Cos(lat2Rad) * sinDLon * sinDLon;

            // Uses the same 6,371,000 m earth radius as CalculateDistance, so both methods agree
            // to rounding.
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            // 6371000 ist der Erdradius in Metern
            return 6371000.0 * c;
        }

        /// <summary>
        /// Wandelt einen Winkel von Grad in Radiant um.
        /// </summary>
        /// <param name="angle">Winkel in Grad</param>
        /// <returns>Winkel in Radiant</returns>
        private static double ToRadians(double angle)
        {
            // Same result as DegreeToRadian; for example, 90 gives π/2.
            return Math.PI * angle / 180.0;
        }


        /// <summary>  
        /// Öffnet den im LinkLabel angeklickten Link im Standard-Browser.  
        /// </summary>  
        /// <param name="sender">Das auslösende Steuerelement.</param>  
        /// <param name="e">Ereignisargumente, die den Click-Event beschreiben.</param>  

        private void linkhelp_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The help target is a fixed address, not the label text.
            string url = "https://docs.example/user-guide";

            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // Opening through the shell lets Windows pick the default browser.
                    OpenLink(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }

        /// <summary>  
        /// Öffnet die im LinkLabel angeklckte Url im Standard-Browser.  
        /// </summary>  
        /// <param name="sender">Das auslösende Steuerelement.</param>  
        /// <param name="e">Ereignisargumente, die den Click-Event beschreiben.</param>  

        private void LinkHelpCheck_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // Points at the checkpoints section of the same user guide as linkhelp_LinkClicked.
            string url = "https://docs.example/user-guide#checkpoints";

            if (!string.IsNullOrEmpty(url))
            {
                try
                {
                    // Uses the same shell launch and the same error message as the other link
                    // handlers.
                    OpenLink(url);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fehler beim Öffnen des Links: " + ex.Message);
                }
            }
        }

        // Event Handler: Speichert
        /// <summary>
        /// Handler für das Speichern der aktuellen Gerätedaten.
        /// </summary>
        private void btnSave_Click_Click(object sender, EventArgs e)
        {
            // The path is joined with a literal backslash, so a storage path that already ends in
            // a backslash yields a double separator.
            string filePath = datastoragepath.Text + @"\" + "devices.xml";
            // If the grid is not bound to a BindingList<Device>, the cast yields null and an empty
            // list is passed on, which SaveDeviceData then does not write.
            var devices = dataGridViewDevices.DataSource as System.ComponentModel.BindingList<Device>;
            List<Device> devicesArray = devices?.ToList() ?? new List<Device>();
            SaveDeviceData(filePath, devicesArray);
        }

        /// <summary>
        /// Speichert die übergebenen Gerätedaten in einer XML-Datei.
        /// </summary>
        /// <param name="filePath">Pfad zur Speicherdatei.</param>
        /// <param name="devices">Liste der Geräte, die gespeichert werden sollen.</param>

        private void SaveDeviceData(string filePath, List<Device> devices)
        {

            try
            {
                // The file version is written as "1.2" on every save.
                var dataFile = new DeviceDataFile
                {
                    Version = "1.2",
                    Devices = devices
                };

                // Status vor dem Speichern aktualisieren
                foreach (var device in devices)
                {
                    // Status is refreshed on every device before writing, so the stored status
                    // matches the time of saving.
                    device.UpdateStatus();
                }

                // An empty list never touches the disk, so clearing the grid cannot wipe an
                // existing devices.xml.
                if (devices.Count > 0)
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(DeviceDataFile));
                    // FileMode.Create truncates any existing file before the new content is
                    // serialized.
                    using (FileStream fs = new FileStream(filePath, FileMode.Create))
                    {
                        serializer.Serialize(fs, dataFile);
                    }
                }
            }
            catch
            {
                // Every failure, including one that is not path related, is reported as a path
                // problem pointing the user to the settings tab.
                MessageBox.Show("Please configure a valid path in tab \"Tool Settings\"\n");
            }
        }

        /// <summary>
        /// Speichert die Data-Overview-Liste als XML-Datei im konfigurierten Datenverzeichnis.
        /// </summary>
        public void SaveDataOverview()
        {
            // After a faulty load, automatic saving is refused so the partly read data cannot
            // replace the file. The warning appears only once, because the notice flag stays set.
            if (dataOverviewLoadHadIssues)
            {
                if (!dataOverviewSaveBlockedNoticeShown)
                {
                    dataOverviewSaveBlockedNoticeShown = true;
                    MessageBox.Show(
                        "Die Datei 'dataoverview.xml' wurde zuvor nur mit Fehlern geladen. Das automatische Speichern ist deshalb blockiert, damit die bestehende Datei nicht versehentlich überschrieben wird.",
                        "Speichern blockiert",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                return;
            }

            try
            {
                var filePath = Path.Combine(datastoragepath.Text, "dataoverview.xml");
                // Null entries are dropped. PrepareForSave is told whether the version loaded from
                // the file is the current schema version, which shapes what each entry writes.
                var entries = dataoverviewlist
                    .Select(entry => entry?.PrepareForSave(DataOverviewXmlSchema.IsCurrentVersion(dataOverviewFileVersion)))
                    .Where(entry => entry != null)
                    .ToList();
                // The file keeps the version it was loaded with rather than being raised to a new
                // one.
                var dataOverviewFile = new DataOverviewFile
                {
                    Version = dataOverviewFileVersion,
                    Entries = entries
                };

                var serializer = new XmlSerializer(typeof(DataOverviewFile));
                using (var fs = new FileStream(filePath, FileMode.Create))
                {
                    // A write or serialization error is reported to the user by the catch below.
                    serializer.Serialize(fs, dataOverviewFile);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fehler beim Speichern von 'dataoverview.xml': " + ex.Message, "Fehler", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private string GetDataSetOverrideFilePath()
        {
            // Null-safe on both the control and its text, and trimmed so a value made only of
            // spaces counts as not configured.
            var dataStoragePath = datastoragepath?.Text?.Trim();
            if (!string.IsNullOrWhiteSpace(dataStoragePath))
            {
                return IoPath.Combine(dataStoragePath, "dataset-overrides.xml");
            }

            // Null tells callers there is no place for the overrides file; SaveDataSetOverrides
            // then returns without writing.
            return null;
        }

        private string GetDataSetOverrideKey(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }

            // The key is the path relative to the data storage folder, so overrides still match
            // after the whole storage folder is moved.
            var resolvedPath = ResolveDataOverviewPath(path);
            var relativePath = MakeRelativeToDataStorage(resolvedPath);
            if (!string.IsNullOrWhiteSpace(relativePath))
            {
                // Forward slashes are turned into the native separator, so "sub/run1.txt" and
                // "sub\run1.txt" give the same key on Windows.
                return relativePath
                    .Replace(IoPath.AltDirectorySeparatorChar, IoPath.DirectorySeparatorChar)
                    .Trim();
            }

            // A path that cannot be made relative to the storage folder gets no key, so no
            // override can be stored for it.
            return null;
        }

        private void LoadDataSetOverrides()
        {
            var filePath = GetDataSetOverrideFilePath();
            // A missing file is a normal first start and not a load problem, so saving stays
            // allowed.
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                dataSetOverridesLoadHadIssues = false;
                return;
            }

            try
            {
                var serializer = new XmlSerializer(typeof(DataSetOverrideFile));
                DataSetOverrideFile dataOverrideFile;
                // Read-only access with shared reading lets the file be read while another reader
                // has it open.
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    dataOverrideFile = (DataSetOverrideFile)serializer.Deserialize(fs);
                }

                // Keys are compared ignoring case, so entries whose paths differ only in case
                // collapse into one, and the last one in the file wins.
                var sanitizedOverrides = new Dictionary<string, DataSetOverride>(StringComparer.OrdinalIgnoreCase);
                var saveRequired = false;

                foreach (var entry in dataOverrideFile?.Entries ?? Enumerable.Empty<DataSetOverride>())
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    // RemoveEmptyValues reports whether it changed the entry; any change marks the
                    // file for rewriting. Entries dropped below for lacking a key or values do not
                    // set this flag on their own.
                    saveRequired |= entry.RemoveEmptyValues();
                    var key = GetDataSetOverrideKey(entry.FilePath);

                    if (string.IsNullOrWhiteSpace(key) || !entry.HasSpecifiedValues)
                    {
                        continue;
                    }

                    // The stored path is replaced by the normalized key, so a later save writes
                    // every entry in one uniform form.
                    entry.FilePath = key;
                    sanitizedOverrides[key] = entry;
                }

                // The live dictionary is replaced only after the whole file has been read, so a
                // load that throws leaves the previous overrides in place.
                dataSetOverrides.Clear();
                foreach (var entry in sanitizedOverrides)
                {
                    dataSetOverrides.Add(entry.Key, entry.Value);
                }

                // The flags are reset before the save below; otherwise SaveDataSetOverrides would
                // still see an older failure and refuse to write.
                dataSetOverridesLoadHadIssues = false;
                dataSetOverridesSaveBlockedNoticeShown = false;

                if (saveRequired)
                {
                    SaveDataSetOverrides();
                }
            }
            catch (Exception ex)
            {
                // The flag blocks later saves so the unreadable file is kept as it is. The error
                // goes only to the startup log.
                dataSetOverridesLoadHadIssues = true;
                StartupDiagnostics.Write("DataSetOverrides.LoadFailed", ex.ToString());
                // Beschädigte Overrides-Datei darf den Gesamt-Start nicht blockieren.
            }
        }

        private void SaveDataSetOverrides()
        {
            if (dataSetOverridesLoadHadIssues)
            {
                if (!dataSetOverridesSaveBlockedNoticeShown)
                {
                    dataSetOverridesSaveBlockedNoticeShown = true;
                    MessageBox.Show(
                        "Die Datei 'dataset-overrides.xml' konnte nicht fehlerfrei geladen werden. Das Speichern manueller Data-Set-Änderungen ist deshalb blockiert, damit die bestehende Datei nicht überschrieben wird.",
                        "Speichern blockiert",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }

                return;
            }

            var filePath = GetDataSetOverrideFilePath();
            // The folder is never created here; without an existing storage folder nothing is
            // written.
            var directory = string.IsNullOrWhiteSpace(filePath) ? null : IoPath.GetDirectoryName(filePath);
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
            {
                return;
            }

            // Writing first to ".tmp" and then swapping the file in means the real file is only
            // replaced by a complete serialization. The ".bak" file keeps the previous content.
            var temporaryFilePath = filePath + ".tmp";
            var backupFilePath = filePath + ".bak";

            try
            {
                // Entries are filtered again and sorted by path, so the file contains only
                // meaningful overrides in a stable order between saves.
                var overrideFile = new DataSetOverrideFile
                {
                    Version = "1.0",
                    Entries = dataSetOverrides.Values
                        .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.FilePath) && entry.HasSpecifiedValues)
                        .OrderBy(entry => entry.FilePath, StringComparer.CurrentCultureIgnoreCase)
                        .ToList()
                };

                var serializer = new XmlSerializer(typeof(DataSetOverrideFile));
                using (var fs = new FileStream(temporaryFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    serializer.Serialize(fs, overrideFile);
                }

                if (File.Exists(filePath))
                {
                    // File.Replace swaps the new file in and moves the old content to the ".bak"
                    // path in one call.
                    File.Replace(temporaryFilePath, filePath, backupFilePath, ignoreMetadataErrors: true);
                }
                else
                {
                    // On the first save there is nothing to replace, so the temporary file is
                    // simply renamed.
                    File.Move(temporaryFilePath, filePath);
                }
            }
            catch (Exception ex)
            {
                StartupDiagnostics.Write("DataSetOverrides.SaveFailed", ex.ToString());
                // Override-Datei ist best effort; ein fehlgeschlagenes Schreiben darf den Rest nicht blockieren.
            }
            finally
            {
                try
                {
                    // After a successful Replace or Move the ".tmp" file is gone, so this only
                    // removes what a failed write left behind.
                    if (File.Exists(temporaryFilePath))
                    {
                        File.Delete(temporaryFilePath);
                    }
                }
                catch
                {
                    // Temporäre Datei wird beim nächsten Lauf neu überschrieben.
                }
            }
        }

        private bool ApplyDataSetOverride(DataOverview entry)
        {
            // A null entry or a path with no key simply yields false.
            var overrideKey = GetDataSetOverrideKey(entry?.Dateipfad);
            if (string.IsNullOrWhiteSpace(overrideKey) ||
                !dataSetOverrides.TryGetValue(overrideKey, out var dataSetOverride))
            {
                return false;
            }

            // SanitizeForXml runs after the override so the applied values can be serialized into
            // the XML files.
            dataSetOverride.ApplyTo(entry);
            entry.SanitizeForXml();
            // True tells callers that this entry actually received an override;
            // ApplyDataSetOverridesAfterImport filters on it.
            return true;
        }

        internal void ApplyDataSetOverridesToAllEntries()
        {
            if (dataoverviewlist == null)
            {
                return;
            }

            foreach (var entry in dataoverviewlist)
            {
                ApplyDataSetOverride(entry);
            }

            // Entries may have changed, so the path index is dropped and the grid and the
            // orientation rows are redrawn from the updated values.
            InvalidateDataOverviewEntryByPathIndex();
            // ResetBindings(false) refreshes the displayed values without rebuilding the grid's
            // columns.
            dataOverviewBindingSource?.ResetBindings(false);
            RefreshDeviceOrientationRows();
        }

        internal void ApplyDataSetOverridesAfterImport()
        {
            ApplyDataSetOverridesToAllEntries();

            // Beim Laden vorhandener Dateien markieren die Zusatzdaten bereits die
            // VEH-/GNSS-Messung. Manuell überschriebene Werte dürfen deshalb nicht
            // ohne Anzeigekontext in alle vorhandenen *-info.xml-Dateien zurückübernommen
            // werden. Neu angelegte Ordner behalten die explizite Überschreibungsdatei als
            // Fallback und erhalten ihre *-info.xml durch den regulären Ordner-Import.
            foreach (var entry in dataoverviewlist.Where(ApplyDataSetOverride))
            {
                SaveRowInfoFile(entry);
            }
        }

        private void StoreDataSetOverride(string filePath, string columnName, DataOverview entry)
        {
            // The key comes from the filePath argument, not from the entry, so the caller decides
            // which dataset the edit belongs to.
            var overrideKey = GetDataSetOverrideKey(filePath);
            if (string.IsNullOrWhiteSpace(overrideKey) || entry == null)
            {
                return;
            }

            dataSetOverrides.TryGetValue(overrideKey, out var currentOverride);

            // columnName selects the single field copied from the entry. Any other column returns
            // early without saving anything.
            switch (columnName)
            {
                case "DataSetJob":
                    // A blank value clears only that field on an existing override and never
                    // creates a new one. A non-blank value creates the override on first use.
                    if (string.IsNullOrWhiteSpace(entry.Job))
                    {
                        currentOverride?.ClearJob();
                    }
                    else
                    {
                        if (currentOverride == null)
                        {
                            currentOverride = new DataSetOverride
                            {
                                FilePath = overrideKey,
                            };

                            dataSetOverrides.Add(overrideKey, currentOverride);
                        }

                        currentOverride.Job = entry.Job;
                    }

                    break;
                case "DataSetSet":
                    if (string.IsNullOrWhiteSpace(entry.Set))
                    {
                        currentOverride?.ClearSet();
                    }
                    else
                    {
                        if (currentOverride == null)
                        {
                            currentOverride = new DataSetOverride
                            {
                                FilePath = overrideKey,
                            };

                            dataSetOverrides.Add(overrideKey, currentOverride);
                        }

                        currentOverride.Set = entry.Set;
                    }

                    break;
                case "DataSetVehicleId":
                    if (string.IsNullOrWhiteSpace(entry.VehicleId))
                    {
                        currentOverride?.ClearVehicleId();
                    }
                    else
                    {
                        if (currentOverride == null)
                        {
                            currentOverride = new DataSetOverride
                            {
                                FilePath = overrideKey,
                            };

                            dataSetOverrides.Add(overrideKey, currentOverride);
                        }

                        currentOverride.VehicleId = entry.VehicleId;
                    }

                    break;
                case "DataSetDriver":
                    if (string.IsNullOrWhiteSpace(entry.Driver))
                    {
                        currentOverride?.ClearDriver();
                    }
                    else
                    {
                        if (currentOverride == null)
                        {
                            currentOverride = new DataSetOverride
                            {
                                FilePath = overrideKey,
                            };

                            dataSetOverrides.Add(overrideKey, currentOverride);
                        }

                        currentOverride.Driver = entry.Driver;
                    }

                    break;
                default:
                    return;
            }

            // When a cleared field was the last one left, the override is removed. For example,
            // clearing Job on an override that had only a Job drops it from the file.
            if (currentOverride != null && !currentOverride.HasSpecifiedValues)
            {
                dataSetOverrides.Remove(overrideKey);
            }

            // The whole file is rewritten on every stored edit, subject to the load-issue block.
            SaveDataSetOverrides();
        }

        /// <summary>
        /// Behandelt Änderungen der Data-Overview-Liste.
        /// Aktualisiert nach jedem Hinzufügen oder Ändern die Info-Datei desselben Data-Sets.
        /// </summary>
        /// <param name="sender">Quellobjekt des Ereignisses.</param>
        /// <param name="e">Ereignisargumente mit Änderungstyp.</param>
        private void Dataoverviewlist_ListChanged(object sender, ListChangedEventArgs e)
        {
            // Any list change, including a removal or a reset, drops the path index and refreshes
            // the orientation rows, but only an added or changed item is written to disk.
            InvalidateDataOverviewEntryByPathIndex();
            RefreshDeviceOrientationRows();

            if (e.ListChangedType == ListChangedType.ItemAdded || e.ListChangedType == ListChangedType.ItemChanged)
            {
                // NewIndex is the position in dataoverviewlist itself; the int overload checks it
                // against the list bounds.
                SaveRowInfoFile(e.NewIndex);
            }
        }

        /// <summary>
        /// Speichert manuell geänderte Data-Set-Felder auch im Grid-EndEdit, falls das
        /// interne Listen-Event in Sortier-/Filteransichten keine eindeutige Zeile liefert.
        /// </summary>
        private void DataOverviewGrid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            // A negative row index comes from header clicks, so it and any index past the last row
            // are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= dataOverviewGrid.Rows.Count)
            {
                return;
            }

            // The new-row placeholder has no DataOverview behind it; the cast then yields null and
            // the save returns at once.
            var entry = dataOverviewGrid.Rows[e.RowIndex]?.DataBoundItem as DataOverview;
            SaveRowInfoFile(entry);
        }

        // Gemeinsame Wrapper-Methode für das Speichern einer Zeile
        private void SaveRowInfoFile(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= dataoverviewlist.Count)
            {
                return;
            }

            SaveRowInfoFile(dataoverviewlist[rowIndex]);
        }

        // Neue Methode: erhält die Info-Datei einer Zeile aktuell.
        private void SaveRowInfoFile(DataOverview entry)
        {
            if (entry == null)
            {
                return;
            }

            // The entry is prepared even when no file is written below, so its in-memory state is
            // normalized either way.
            entry.PrepareForSave(DataOverviewXmlSchema.IsCurrentVersion(entry.Version));
            var path = entry.Dateipfad;
            if (string.IsNullOrWhiteSpace(path))
            {
                return;
            }

            var directory = Path.GetDirectoryName(path);
            var fileName = Path.GetFileName(path);

            if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName))
            {
                return;
            }

            var withoutExtension = Path.GetFileNameWithoutExtension(fileName);
            // The info file sits next to the dataset under the same base name, for example
            // "C:\data\trip1.txt" gives "C:\data\trip1-info.xml".
            var targetPath = Path.Combine(directory, withoutExtension + "-info.xml");

            try
            {
                var serializer = new XmlSerializer(typeof(DataOverview));

                // FileMode.Create overwrites the previous info file, and the empty catch below
                // swallows any failure.
                using (var fs = new FileStream(targetPath, FileMode.Create))
                {
                    serializer.Serialize(fs, entry);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lädt die Geräteliste aus "devices.xml" im konfigurierten Pfad.
        /// Wenn die Datei nicht existiert, wird ein Beispiel-Gerät erstellt und zurückgegeben.
        /// </summary>
        /// <returns>Deserialisiertes <see cref="DeviceDataFile"/>-Objekt.</returns>

        private DeviceDataFile LoadDeviceData()
        {
            // Uses the same backslash-joined path as btnSave_Click_Click, so loading and saving
            // agree on the file.
            string filePath = datastoragepath.Text + @"\" + "devices.xml";
            LogStartup($"LoadDeviceData enter | path={filePath}");

            // Read or deserialization errors are not caught here and reach the caller.
            if (CheckFileExistsWithStartupLog(filePath, "LoadDeviceData"))
            {
                LogStartup("LoadDeviceData before deserialize");
                XmlSerializer serializer = new XmlSerializer(typeof(DeviceDataFile));
                using (FileStream fs = new FileStream(filePath, FileMode.Open))
                {
                    var deserialized = (DeviceDataFile)serializer.Deserialize(fs);
                    LogStartup("LoadDeviceData after deserialize");
                    return deserialized;
                }
            }
            else
            {
                // With no file, the demo device goes straight into the bound list, while the
                // returned file object is empty, so the caller gets no devices from it.
                deviceListbinding.Add(new Device { DeviceName = "Demo entry", IPAdresse = Properties.Settings.Default.DemoDeviceAddress, Status = "Offline", LastContact = DateTime.Now });
                return new DeviceDataFile();
            }
        }


    }


}
