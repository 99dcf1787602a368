/*
 * Builds and starts the main window: the constructor creates the designer controls and then,
 * outside the designer only, sets up charts, grids, map helpers and tabs. It also picks the
 * decimal convention from the current culture, restores checkbox states from user settings and
 * wires resize and tab events. Form1_Load runs later and reads the data storage path setting,
 * colours that box by whether the folder exists, and binds the data overview list to its grid. It
 * defers the costly dataset tree scan through BeginInvoke. The shared lists, flags and controls
 * declared at the end are used by the rest of the form's methods.
 */
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Shapes;
using MigraDoc.DocumentObjectModel.Tables;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Data;
using System.DirectoryServices;
using System.Drawing;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Threading;
using System.IO;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Xml.Linq;
using System.Xml.Serialization;
using PelvaNix.Properties;

namespace PelvaNix
{
    [DesignerCategory("Form")]
    public partial class Form1 : System.Windows.Forms.Form
    {
        /// <summary>
        /// Runs the designer setup first, because every step after it touches controls that
        /// InitializeComponent creates. Startup log entries around each stage show where a slow
        /// start spends its time. If the form runs past a fixed cutoff date, the constructor still
        /// builds all controls but hides the tabs and the file-open controls and shows the expired
        /// label instead.
        /// </summary>
        public Form1()
        {
            LogStartup("Form1 ctor enter");
            InitializeComponent();
            LogStartup("Form1 ctor after InitializeComponent");

            // In the Visual Studio designer only the designer-built controls are needed; stopping
            // here keeps the runtime setup (charts, map helpers, grids, settings) from running
            // inside the designer.
            if (LicenseManager.UsageMode == LicenseUsageMode.Designtime)
                return;

            InitializeAccelerationHeatmap();
            InitializeEvaluationTable();
            InitializeMapRouteTooltip();
            InitializeMapRouteLegend();

            // Selects the first colour option when the combo box has items but none is selected,
            // so code that reads SelectedIndex later never sees -1 here; an empty box is left
            // alone.
            if (MapItemColor != null && MapItemColor.SelectedIndex < 0 && MapItemColor.Items.Count > 0)
                MapItemColor.SelectedIndex = 0;

            // Both tabs are removed from the tab control every time, so they never show at runtime
            // even though the designer creates them.
            MainTabs.TabPages.Remove(GarleraIntern);
            MainTabs.TabPages.Remove(this.DataOverview);
            LogStartup("Form1 ctor after tab visibility adjustments");

            ApplyAxisLineStylesToAllCharts(this);
            LogStartup("Form1 ctor after ApplyAxisLineStylesToAllCharts");
            InitDataGridView();
            LogStartup("Form1 ctor after InitDataGridView");
            InitDataOverviewGrid();
            LogStartup("Form1 ctor after InitDataOverviewGrid");
            InitializeDataSetTab();
            InitializeVelocityChartInteractions();
            InitializeDsnChartInteractions();
            InitializeTemperatureChartInteractions();
            LogStartup("Form1 ctor after chart and dataset initialization");

            // Parses "1,000" with the current culture: where the comma is a group separator the
            // result is 1000 and the US convention with a dot decimal sign is chosen; where the
            // comma is the decimal sign the result is 1.0 and the EU convention with a comma is
            // chosen.
            if (Convert.ToDouble("1,000") == 1000.0)
            {
                CountryDecSign = ".";
                CountrySetting = "US";
                CountryCode.Text = "US";
            }
            else
            {
                CountryDecSign = ",";
                CountrySetting = "EU";
                CountryCode.Text = "EU";
            }

            ChartVhisto.Visible = true;
            ChartVhisto.Titles.Clear();
            ChartVhisto.Titles.Add("Speed Histogram");

            // Restores the three checkbox states from saved user settings before any handler below
            // is attached.
            DebugONOFF.Checked = Properties.Settings.Default.DebugOut;
            ShowGaps.Checked = Properties.Settings.Default.CfgShowGaps;
            checkBox1.Checked = Properties.Settings.Default.CfgLoadCheckpoints;

            // Handlers are attached only after the controls are set up, so the setup steps above
            // do not trigger them.
            MainTabs.SelectedIndexChanged += MainTabs_SelectedIndexChanged;
            this.Resize += Form1_Resize;
            tabPage3.SizeChanged += TabPage3_SizeChanged;
            // The splitter distance is applied on Shown rather than here, because the form's final
            // size is known only once it is displayed.
            Shown += Form1_Shown;
            Activated += (s, args) => LogStartup("Form1 Activated");

            // Lays out the chart grid once for the starting size; later layouts come from the
            // Resize and SizeChanged handlers attached above.
            ResizeChartsGrid();
            LogStartup("Form1 ctor after ResizeChartsGrid");

            if (DateTime.Now > new DateTime(2027, 1, 1))
            {
                MainTabs.Visible = false;
                LicenseExpired.Visible = true;
                OpenHex.Visible = false;
                FileToOpen.Visible = false;
                progressBar1.Visible = false;
            }

            LogStartup("Form1 ctor exit");
        }

        private void Form1_Shown(object sender, EventArgs e)
        {
            LogStartup("Form1 Shown");
            ApplyInitialDataSetSplitterDistance();
        }

        /// <summary>
        /// Shows the raw selection in the label and lists only the file names in the text box.
        /// Example: "C:\a\one.hex; C:\b\two.hex" is split at ';', trimmed and reduced to the two
        /// lines "one.hex" and "two.hex"; empty parts such as a trailing ';' are dropped.
        /// </summary>
        public void UpdateSelectedFileLabel(string filePath)
        {
            selectedfile.Text = "Selected file: " + filePath;
            var fileNames = filePath
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(path => path.Trim())
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Select(path => System.IO.Path.GetFileName(path));
            FileListTextBox.Text = string.Join(Environment.NewLine, fileNames);
        }

        /// <summary>
        /// Loads the checkpoint file stored in the LastCheckpointDir setting if that setting is not
        /// empty and the file exists; otherwise it only writes log entries.
        /// </summary>
        private void LoadLastUsedFile()
        {
            string lastFile = Properties.Settings.Default.LastCheckpointDir;
            LogStartup("LoadLastUsedFile enter | LastCheckpointDir=" + lastFile);
            // The && stops an empty setting before File.Exists is called, so no existence check is
            // logged for an empty path.
            if (!string.IsNullOrEmpty(lastFile) && CheckFileExistsWithStartupLog(lastFile, "LoadLastUsedFile"))
            {
                try
                {
                    LogStartup("LoadLastUsedFile before LoadGPSFromXml");
                    LoadGPSFromXml(lastFile);
                    LogStartup("LoadLastUsedFile after LoadGPSFromXml");
                }
                catch (Exception ex)
                {
                    // Any failure while reading or parsing the file ends here as a message box, so
                    // startup goes on without checkpoint text.
                    System.Windows.Forms.MessageBox.Show("Fehler beim Laden der letzten Datei: " + ex.Message, "Fehler");
                }
            }
            LogStartup("LoadLastUsedFile exit");
        }

        /// <summary>
        /// Clears gpsCoordinates, then reads the XML file named by the LastCheckpointDir setting
        /// and puts the text of the root's Content element into the rich text box as RTF.
        /// </summary>
        private void LoadGPSFromXml(string filePath)
        {
            gpsCoordinates.Clear();
            try
            {
                // If the document has no Content element under the root, the else branch warns the
                // user and leaves the rich text box unchanged.
                XElement content = XDocument.Load(Properties.Settings.Default.LastCheckpointDir).Root.Element("Content");
                if (content != null)
                {
                    richTextBox1.Rtf = content.Value;
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Ungültige XML-Datei: Kein Inhalt gefunden.",
                        "Fehler",
                        System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the caller's catch in LoadLastUsedFile shows the error to
                // the user.
                throw;
            }
        }

        /// <summary>
        /// Sends each message to the shared StartupDiagnostics writer under the "Form1" source
        /// name; every startup trace in this form goes through here.
        /// </summary>
        private void LogStartup(string message)
        {
            StartupDiagnostics.Write("Form1", message);
        }

        /// <summary>
        /// Logs before and after Directory.Exists, so a call that hangs (for example on an
        /// unreachable network path) leaves a start entry without a matching end entry in the
        /// startup log.
        /// </summary>
        private bool CheckDirectoryExistsWithStartupLog(string path, string context)
        {
            LogStartup(context + " | Directory.Exists start | path=" + path);
            bool exists = Directory.Exists(path);
            LogStartup(context + " | Directory.Exists end | exists=" + exists + " | path=" + path);
            return exists;
        }

        /// <summary>
        /// Same paired logging as the directory check, for File.Exists.
        /// </summary>
        private bool CheckFileExistsWithStartupLog(string path, string context)
        {
            LogStartup(context + " | File.Exists start | path=" + path);
            bool exists = File.Exists(path);
            LogStartup(context + " | File.Exists end | exists=" + exists + " | path=" + path);
            return exists;
        }

        /// <summary>
        /// Tells whether a path names only a drive or share root. Both the full path and its root
        /// have trailing separators trimmed before a case-insensitive compare. Example: "C:\"
        /// becomes "C:" and its root "C:\" also becomes "C:", so the result is true; "C:\Data\"
        /// becomes "C:\Data", which differs from "C:", so the result is false. Null or whitespace
        /// gives false.
        /// </summary>
        private bool IsRootDataStoragePath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return false;

            try
            {
                string fullPath = System.IO.Path.GetFullPath(path).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                string root = System.IO.Path.GetPathRoot(fullPath)?.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                return !string.IsNullOrWhiteSpace(root)
                    && string.Equals(fullPath, root, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Values that cannot be interpreted as a path are not treated as a root.
                return false;
            }
        }

        /// <summary>
        /// Warns that the automatic dataset scan is blocked for a root path and then switches to
        /// the Tool Settings tab so the user can choose a subfolder.
        /// </summary>
        private void ShowRootPathAutoLoadWarning()
        {
            // The warning appears at most once per run of the form.
            if (rootPathAutoLoadWarningShown)
                return;

            // The flag is set before the modal box opens, so a second call made while the box is
            // open returns at once and does not stack another warning.
            rootPathAutoLoadWarningShown = true;
            System.Windows.Forms.MessageBox.Show(
                "The data storage path is set to a drive root. Automatic dataset loading is disabled for root paths because scanning the entire drive can block the user interface. Please choose a specific subfolder in Tool Settings.",
                "Automatic Dataset Loading Disabled",
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);

            if (ToolSettings != null)
                MainTabs.SelectedTab = ToolSettings;
        }

        /// <summary>
        /// Shows the stored data storage path, green if the folder exists and pink if not. When the
        /// path is missing it also selects the Tool Settings tab. It then binds the data overview
        /// entries to their grid and schedules the dataset tree check for after the form has
        /// finished loading.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e)
        {
            LogStartup("Form1_Load enter");
            LogStartup("Form1_Load before reading DataDir setting");
            datastoragepath.Text = Properties.Settings.Default.DataDir;
            LogStartup("Form1_Load after reading DataDir setting | DataDir=" + datastoragepath.Text);
            // IsNullOrWhiteSpace is tested first, so an empty setting goes straight to the pink
            // branch without a Directory.Exists call.
            if (!string.IsNullOrWhiteSpace(datastoragepath.Text)
                && CheckDirectoryExistsWithStartupLog(datastoragepath.Text, "Form1_Load DataDir"))
            {
                datastoragepath.BackColor = System.Drawing.Color.LightGreen;
            }
            else
            {
                foreach (TabPage page in MainTabs.TabPages)
                {
                    // The settings tab is found by its caption text; if no tab has exactly this
                    // text, no tab is selected and only the colour changes.
                    if (page.Text == "Tool Settings")
                    {
                        MainTabs.SelectedTab = page;
                        break;
                    }
                }

                datastoragepath.BackColor = System.Drawing.Color.MistyRose;

            }

            LogStartup("Form1_Load before LoadDataOverview");
            // The entries loaded from storage replace the empty list created by the field
            // initializer. The path index is marked for rebuild next, because its entries would
            // otherwise point into the old list.
            var loadedOverview = LoadDataOverview();
            LogStartup("Form1_Load after LoadDataOverview | count=" + loadedOverview.Count);
            dataoverviewlist = new BindingList<DataOverview>(loadedOverview);
            InvalidateDataOverviewEntryByPathIndex();
            // ListChanged is attached to the new list before binding, so edits made through the
            // grid reach the handler.
            dataoverviewlist.ListChanged += Dataoverviewlist_ListChanged;
            dataOverviewBindingSource.DataSource = dataoverviewlist;
            dataOverviewGrid.DataSource = dataOverviewBindingSource;

            // The null check allows for the dataset tab controls not having been created.
            if (dataSetStatusLabel != null)
                dataSetStatusLabel.Text = "Dataset tree not loaded yet. Open the tab and click Refresh if needed.";

            // UI responsiveness: Avoid heavy dataset-directory scans during startup
            // until the user explicitly opens the DataSet tab or triggers Refresh.
            this.BeginInvoke(new System.Action(() =>
            {
                LogStartup("Form1_Load BeginInvoke enter");
                // The queued action runs only after the current message finishes. It loads the
                // dataset tree only if the DataSet tab is selected at that moment and the form has
                // not been disposed; otherwise loading waits until the user opens the tab or
                // presses Refresh.
                if (!this.IsDisposed && MainTabs != null && MainTabs.SelectedTab == DataSet)
                {
                    // A drive-root data path would mean scanning the whole drive on the UI thread,
                    // so it gets the one-time warning instead of a load.
                    if (IsRootDataStoragePath(datastoragepath.Text))
                    {
                        LogStartup("Form1_Load BeginInvoke blocked | root data storage path");
                        ShowRootPathAutoLoadWarning();
                    }
                    else
                    {
                        LogStartup("Form1_Load BeginInvoke before EnsureDataSetTreeLoaded");
                        EnsureDataSetTreeLoaded();
                        LogStartup("Form1_Load BeginInvoke after EnsureDataSetTreeLoaded");
                    }
                }
                LogStartup("Form1_Load BeginInvoke exit");
            }));

            LogStartup("Form1_Load exit");
        }

        /// <summary>
        /// "US" or "EU", set in the constructor from the culture test; CountryDecSign holds the
        /// matching decimal sign, "." or ",".
        /// </summary>
        public string CountrySetting;
        public string CountryDecSign;
        public List<GPSpos> GPSposList = new List<GPSpos>();
        public GPSpos tempGPS;
        public List<GPSpos> GPSposRef = new List<GPSpos>();
        public List<GPSpos> GPSposRef2 = new List<GPSpos>();
        public GPSpos StartGPS;
        public GPSpos EndGPS;
        /// <summary>
        /// Cleared on every checkpoint file load.
        /// </summary>
        private List<GPSpos> gpsCoordinates = new List<GPSpos>(); // Liste für GPS-Koordinaten
        public List<PT1xpos> PT1xposList = new List<PT1xpos>();
        public PT1xpos tempPT1x;
        public List<VxPos> VxPosList = new List<VxPos>();
        public VxPos tempVxPos;
        public List<DSNEntry> DSNlist = new List<DSNEntry>();
        public List<GnssAccelerationEntry> GnssAccelerationList = new List<GnssAccelerationEntry>();
        private List<GnssAccelerationEntry> gnssVectorDisplayList = new List<GnssAccelerationEntry>();
        /// <summary>
        /// Fixed-length arrays whose sizes are set here; code that fills them must keep its indexes
        /// within these bounds.
        /// </summary>
        public int[] NumOfSat= new int[25];
        public int[] SpeedHistogram = new int[21];
        public int[] IMUlongHisto = new int[21];
        public int[] IMUlatHisto = new int[21];
        public int[] HistoDist = new int[20];
        public DSNEntry tempDSN;
        private GMapOverlay PreviousroutesOverlay;

        /// <summary>
        /// Starts as an empty list so the field is never null before Form1_Load replaces it with
        /// the loaded entries.
        /// </summary>
        public BindingList<DataOverview> dataoverviewlist = new BindingList<DataOverview>();
        /// <summary>
        /// Lookup from path to overview entry, ignoring case. It is paired with a dirty flag that
        /// starts true, so the index counts as out of date until it is first rebuilt.
        /// </summary>
        private Dictionary<string, DataOverview> dataOverviewEntryByPathIndex = new Dictionary<string, DataOverview>(StringComparer.OrdinalIgnoreCase);
        private bool dataOverviewEntryByPathIndexDirty = true;
        /// <summary>
        /// Starts empty, so no base path counts as already indexed.
        /// </summary>
        private string dataOverviewEntryByPathIndexBasePath = string.Empty;
        private string dataOverviewFileVersion = "2.3";
        public BindingSource dataOverviewBindingSource = new BindingSource();
        private GMapOverlay velocitySelectionOverlay;
        private double gnssAccelerationSampleFrequencyHz;
        private List<GPSpos> mapTooltipPositions = new List<GPSpos>();
        private List<VxPos> mapTooltipVelocitySamples = new List<VxPos>();
        private List<DSNEntry> mapTooltipDsnSamples = new List<DSNEntry>();
        private List<PT1xpos> mapTooltipTemperatureSamples = new List<PT1xpos>();

        private BindingList<Device> deviceListbinding = new BindingList<Device>();
        /// <summary>
        /// Remembers the grid column and direction the data overview was last sorted by.
        /// </summary>
        DataGridViewColumn dataOverviewSortColumn;
        ListSortDirection dataOverviewSortDirection;
        private const bool ShowLorsatecInternTab = false;
        private const bool ShowDataOverviewTab = false;
        // ---------------------------------------------------------------------
        // Data Set tab UI
        // ---------------------------------------------------------------------
        private SplitContainer dataSetSplitContainer;
        private TableLayoutPanel dataSetLayoutPanel;
        private Panel dataSetToolbarPanel;
        private Panel dataSetSummaryPanel;
        private TreeView dataSetTreeView;
        private DataGridView dataSetGrid;
        private Label dataSetStatusLabel;
        private Label dataSetSummaryLabel;
        private ComboBox dataSetGroupingComboBox;
        private Button refreshDataSetButton;
        private Button expandDataSetButton;
        private Button collapseDataSetButton;
        private Button scanAllDataSetButton;
        private Button reScanDataSetButton;
        private Button createDataSetMapButton;
        private Button exportDataSetButton;
        private Button velocityResetZoomButton;
        private Button dsnResetZoomButton;
        private Button temperatureResetZoomButton;
        private System.Drawing.Font createDataSetMapButtonPrimaryFont;
        private System.Drawing.Font createDataSetMapButtonDefaultFont;
        /// <summary>
        /// Guard flag for the dataset tree's AfterCheck handling, to suppress handling while checks
        /// are changed.
        /// </summary>
        private bool suppressDataSetAfterCheck;
        private System.Drawing.Font imuLatHistogramLabelFont;
        private System.Drawing.Font imuLongHistogramLabelFont;
        private System.Drawing.Font speedHistogramLabelFont;

        private ComboBox velocityDateZoomComboBox;
        private ComboBox dsnDateZoomComboBox;
        private ComboBox temperatureDateZoomComboBox;
        private TabPage graphTabAccelerationLongitudinal;
        private TabPage graphTabAccelerationLateral;
        private Chart chartAccelerationLongitudinal;
        private Chart chartAccelerationLateral;
        private AccelerationHeatmapControl accelerationHeatmapControl;
        private EvaluationTableControl evaluationTableControl;
        private Panel velocitySelectionPopupPanel;
        private Label velocitySelectionPopupLabel;
        private System.Windows.Forms.Timer velocitySelectionPopupTimer;
        /// <summary>
        /// Bounds, in points, for how many velocity samples are drawn on the chart.
        /// </summary>
        private const int MinVelocityDisplayPoints = 800;
        private const int MaxVelocityDisplayPoints = 4000;
        /// <summary>
        /// Initial width in pixels of the dataset tab's left pane, applied once the form is shown.
        /// </summary>
        private const int DataSetInitialLeftPaneWidth = 240;
        private const int ChartDateZoomSelectorWidth = 110;
        private const int ChartDateZoomControlSpacing = 6;
        /// <summary>
        /// Re-entrancy guards: each is set while code changes a chart view or the date selectors,
        /// so the change events it causes are not handled again.
        /// </summary>
        private bool updatingVelocityChartView;
        private bool syncingSharedTimeAxisView;
        private bool updatingChartDateZoomSelectors;
        private bool dataSetInitialSplitterDistanceApplied;
        private bool isFastGraphImportActive;
        private bool dataOverviewLoadHadIssues;
        private bool dataOverviewSaveBlockedNoticeShown;
        private bool dataOverviewVersionOutdated;
        /// <summary>
        /// Set to ask a running data scan to stop; isDataScanRunning tells whether a scan is in
        /// progress.
        /// </summary>
        private bool stopDataScanRequested;
        private bool isDataScanRunning;
        private bool deviceServicesInitialized;
        private bool deviceDataLoaded;
        /// <summary>
        /// Lazy-load markers for parts of the form that load only when first needed, such as the
        /// dataset tree, the map and the checkpoint data.
        /// </summary>
        private bool dataSetTreeLoaded;
        private bool mapInitialized;
        private bool checkpointDataLoaded;
        /// <summary>
        /// Keeps the root path warning to a single showing; set only in
        /// ShowRootPathAutoLoadWarning.
        /// </summary>
        private bool rootPathAutoLoadWarningShown;
        private bool isExportRunning;
        private ToolTip mapRouteToolTip;
        private Panel mapRouteLegendPanel;
        private Panel mapRouteLegendGradientPanel;
        private Label mapRouteLegendTitleLabel;
        private Label mapRouteLegendMinLabel;
        private Label mapRouteLegendMidLabel;
        private Label mapRouteLegendMaxLabel;
        private MapRouteColorMode mapRouteLegendColorMode;
        private GMapRoute hoveredMapRoute;
        private Point lastMapMouseLocation;
        private Point velocityChartMouseDownLocation;
        private bool velocityChartMouseDownActive;
        private bool velocityChartDragSelectionActive;
        private bool velocityChartSelectionGestureActive;
        private bool velocityChartSuppressNextClickPopup;
        /// <summary>
        /// Null while no single date is chosen for chart zooming.
        /// </summary>
        private DateTime? selectedChartDateZoomDate;
        private VxPos selectedVelocityPopupSample;
        private GPSpos selectedVelocityPopupMapPosition;
        private bool hasSelectedVelocityPopupMapPosition;
        /// <summary>
        /// Number of colour steps used for map route colouring.
        /// </summary>
        private const int MapRouteColorBucketCount = 49;
        private const int VelocityChartClickTolerancePixels = 3;
        private const double ImuDigitalHalfRange = 32768.0;
        private const double ImuAccelerationRangeG = 2.0;
        /// <summary>
        /// Standard gravity in metres per second squared, the factor between values in g and in
        /// m/s².
        /// </summary>
        private const double StandardGravityMetersPerSecondSquared = 9.80665;
        private const double MapAccelerationColorMinimumG = 0.0;
        /// <summary>
        /// Colour scale bounds in g for acceleration colouring on the map: X runs from -0.10 to
        /// 0.10 and Y from the 0.0 minimum up to 0.20.
        /// </summary>
        private const double MapAccelerationXColorMinimumG = -0.10;
        private const double MapAccelerationXColorMaximumG = 0.10;
        private const double MapAccelerationYColorMaximumG = 0.20;
        /// <summary>
        /// Null until the device services are started.
        /// </summary>
        private UdpListenerService udpService = null;
        public const double HomeLatitude = 52.0;
        public const double HomeLongitude = 9.6;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.Timer ftpSyncTimer;
        /// <summary>
        /// IP addresses whose FTP sync is in progress; being a set, each address is stored once.
        /// </summary>
        private HashSet<string> runningFtpIps = new HashSet<string>();

        // ---------------------------------------------------------------------
        // Designer controls
        // ---------------------------------------------------------------------
        private IContainer components;
        public TabControl MainTabs;
        private TabPage SingleFile;
        private TabPage tabPage2;
        private GMapControl gmap;
        private OpenFileDialog openFileDialog1;
        private Label label1;
        private DirectorySearcher directorySearcher1;
        private Button OpenHex;
        public TextBox FileToOpen;
        public ProgressBar progressBar1;
        public ProgressBar exportprogress;
        private Button StopScanButton;
        private Label CurrentScanFileLabel;
        private Label CountryCode;
        private Label label6;
        public Label GNSSdistance;
        private Label label8;
        private TabPage tabPage3;
        private Label label12;
        private Label label11;
        private Label speedacc;
        private Label speeddec;
        private Label label15;
        private Label label14;
        private Label speedconst;
        private Label label16;
        private LinkLabel linkLabel1;
        private TabPage DataExport;
        private Label label20;
        public RichTextBox SysLog;
        private Label label35;
        private Label label31;
        public Label SpeedVMean;
        private Label label33;
        private Label label34;
        private Label label30;
        private Label label29;
        private Label label28;
        private Label label26;
        private Label label27;
        public Label PT1average;
        private Label label23;
        private TabPage dataqualtiy;
        private Label label22;
        public Label IMUcounts;
        private Label label24;
        private Label label25;
        private Label label21;
        public Label PT1xCounts;
        private Label label19;
        private Label label18;
        private Label label7;
        private Label label4;
        private Label label3;
        public Label GPScountNoFix;
        private Label label2;
        public Label GPScounts;
        public Label GPSCountLabel;
        private Label label36;
        private Label label32;
        public Label SpeedVMax;
        private Label label38;
        private Label label40;
        public Label QSscore;
        private Label label39;
        private Label label37;
        private Label label41;
        public Label QSPass;
        private Label label42;
        private Label label9;
        private Label label10;
        public Label GNSSgap;
        private TabPage checkpoints;
        private RichTextBox richTextBox1;
        private Label label43;
        private Button button2;
        private Button button1;
        private Label label44;
        private Label label45;
        private CheckBox ShowGaps;
        private CheckBox checkBox1;
        private TabPage ToolSettings;
        private Label QSCheck;
        private Label label46;
        private Label label5;
        private Label LicenseExpired;
        private LinkLabel LinkHelpCheck;
        private LinkLabel linkhelp;
        private Label label47;
        public Label PT1xError;
        private Label label49;
        private TabPage Devices;
        private DataGridView dataGridViewDevices;
        private Label label48;
        private Button btnSave_Click;
        private TextBox localpathX;
        private Button button3;
        private Label label50;
        private Label label51;
        private Label label52;
        private Label label53;
        private Button ChangeDir;
        public TextBox datastoragepath;
        public TabPage DataOverview;
        public DataGridView dataOverviewGrid;
        private Label label54;
        private Button updatedata;
        public TextBox Fillwith;
        private Button fill;
        private Button DelRow;
        private Label label58;
        public TextBox filterDriver;
        private Label label57;
        public TextBox filterSet;
        private Label label56;
        public TextBox filterJob;
        private Button clearFilter;
        private Button applyFilter;
        private Label label55;
        private Button button4;
        private Button button5;
        private Label label59;
        private Label label60;
        public TextBox filterDate;
        private Label label62;
        private Label label61;
        private Button createMap;
        public CheckBox DebugONOFF;
        private Label selectedfile;
        private TabControl GraphTab;
        private TabPage GraphTabVelocityList;
        private Chart ChartVlist;
        private Chart ChartVhisto;
        private Chart ChartDSN;
        private Chart ChartIMUlat;
        private Chart ChartIMUlong;
        private TabPage GraphTabSpeedHistogram;
        private TabPage GraphTabDSN;
        private TabPage GraphTabIMULong;
        private TabPage GraphTabIMULat;
        private TabPage ReportOutput;
        private Label label13;
        private Button SavePDF;
        private CheckBox SaveIMUlat;
        private CheckBox SaveIMUlong;
        private CheckBox SaveSpeed;
        private Label label65;
        private CheckBox SaveVelocity;
        private RichTextBox PDFnotes;
        private Label label64;
        private Label label63;
        public TextBox PDFHeadline;
        private CheckBox SaveMaps;
        private Button Restart;
        private Label label66;
        private TabPage tabPage5;
        private RichTextBox FileListTextBox;
        private Label label67;
        public CheckBox removecache;
        private TabPage GraphTabPT1x;
        private Chart ChartPT1list;
        private TabPage GarleraIntern;
        private Label label70;
        private Label label68;
        public Label GPSUniqueID;
        private Label label69;
        public Label GPSUniID;
        private Chart ChartGPSCal;
        private Label label71;
        public Label MaxDevfromHome;
        private Label label73;
        public Label AverDevfromHome;
        private Label label72;
        public Label TimeToFix;
        public Button button6;
        private TabControl tabControl1;
        private TabPage tabPage6;
        private TabPage tabPage7;
        private Chart chart1;
        private TabPage tabPage8;
        private Chart chart2;
        private TabPage tabPage9;
        private Chart chart3;
        private TabPage tabPage10;
        private TabPage tabPage11;
        private TabPage tabPage12;
        private Chart chart6;
        public Label centerLAT;
        public Label centerLON;
        private Label label75;
        private Label label74;
        private Label label76;
        public Label gpsrateHz;
        public CheckBox dynamiccal;
        public CheckBox staticcal;
        private Label label78;
        private Label label77;
        private Button updateNinox;
        public Label testduration;
        private Label label79;
        public Label Withinrange;
        private Label label81;
        public Label testtime;
        public Label testdate;
        private Label label80;
        private Label label82;
        private Chart chart4;
        public Label AverGap;
        private Label label84;
        private Chart chart5;
        public Label AverSat;
        private Label label85;
        public Button button7;
        private Label label83;
        public Label DynMaxGap;
        public Button button8;
        private Label label86;
        public Label DynTravelDist;
        public Label LoggerFW;
        private Label label88;
        public Label label87;
        private TabPage DataSet;
        public Label LoggerFWVersion;
        private Label label17;
        public CheckBox exportIMU;
        public CheckBox GroupFiles;
        private Button button10;
        private Button FindExportDir;
        public TextBox exportdir;
        private Label label89;
        public CheckBox ExportPT100;
        public CheckBox exportGPS;
        private RichTextBox ExportList;
        private Label label90;
        private RadioButton radioButton2;
        private RadioButton radioButton1;
        private Label label91;
        private ComboBox MapItemColor;
        private Label label92;
        private TabPage GraphTabHeatmap;
        private CheckBox SaveHeatmap;
        private TabPage GraphTabEval;
        private CheckBox SaveEvaluation;
        private CheckBox SaveGVector;
    }
}
