/*
 * Adds automatic directory monitoring to the data export tab of the main form, beside the
 * single-file and selected-files export modes. InitializeAutomaticExportControls builds a third
 * mode button, a read-only watch-path box, a status log with a copy menu and a one-second UI
 * timer. SelectAutomaticExportDirectory fills the watch path. ToggleAutomaticExportMonitoring
 * checks the settings, opens an AutomaticExportQueue on that path and starts the timer, whose
 * AutomaticExportTimer_Tick handler does the per-tick work. Whether monitoring is on depends only
 * on automaticExportCancellation being non-null. automaticExportTickRunning and
 * automaticExportClosing decide how StopAutomaticExportMonitoring disposes the token and whether
 * it touches the UI.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Windows.Forms;
using System.DirectoryServices;
using GMap.NET;
using GMap.NET.WindowsForms;
using GMap.NET.WindowsForms.Markers;
using GMap.NET.WindowsForms.ToolTips;
using System.IO;
using System.ComponentModel;
using System.Threading;
using System.Drawing.Drawing2D;
using System.Windows.Forms.DataVisualization.Charting;
using PdfSharp.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using MigraDoc;
using MigraDoc.Rendering;
using MigraDoc.DocumentObjectModel;
using MigraDoc.DocumentObjectModel.Tables;
using MigraDoc.DocumentObjectModel.Shapes;

namespace PelvaNix
{
    // ===================== Main Form =====================
    [DesignerCategory("Form")]
    public partial class Form1 : Form
    {
        private RadioButton exportAutomaticMode;
        private TextBox automaticExportDirectoryPath;
        private RichTextBox automaticExportStatus;
        /// <summary>
        /// Created stopped in InitializeAutomaticExportControls. ToggleAutomaticExportMonitoring
        /// starts it and StopAutomaticExportMonitoring stops it first, so no tick begins after
        /// monitoring has been switched off.
        /// </summary>
        private System.Windows.Forms.Timer automaticExportTimer;
        /// <summary>
        /// Built fresh on each start from the watch directory text. If its constructor throws, the
        /// field keeps whatever it held before and monitoring does not start.
        /// </summary>
        private AutomaticExportQueue automaticExportQueue;
        /// <summary>
        /// Also serves as the on/off flag. A non-null value means a monitoring session is active,
        /// and StopAutomaticExportMonitoring sets it back to null before cancelling.
        /// </summary>
        private CancellationTokenSource automaticExportCancellation;
        /// <summary>
        /// Read by the start path, which refuses to begin a new session while it is set. Read by
        /// the stop path, which leaves the cancellation source undisposed while a tick is still in
        /// progress.
        /// </summary>
        private bool automaticExportTickRunning;
        /// <summary>
        /// When set, StopAutomaticExportMonitoring cancels the session without touching the export
        /// controls or writing to the status log.
        /// </summary>
        private bool automaticExportClosing;
        private bool isSingleFileAnalysisRunning;
        private const bool ShowLorsatecInternTab = false;
        private const bool ShowDataOverviewTab = false;
        private const int MapRouteColorBucketCount = 49;
        private const double ImuDigitalHalfRange = 32768d;
        private const double ImuAccelerationRangeG = 2d;
        /// <summary>
        /// The defined standard gravity in m/s², the factor that converts a value in g to m/s².
        /// </summary>
        private const double StandardGravityMetersPerSecondSquared = 9.80665;
        private const double MapAccelerationXColorMinimumG = -0.1;
        private const double MapAccelerationXColorMaximumG = 0.1;
        private const double MapAccelerationYColorMinimumG = -0.2;
        private const double MapAccelerationYColorMaximumG = 0.2;
        public GPSpos tempGPS;
        public GPSpos StartGPS;
        public GPSpos EndGPS;
        public PT1xpos tempPT1x;
        public VxPos tempVxPos;
        public DSNEntry tempDSN;
        private GMapOverlay PreviousroutesOverlay;
        private GMapOverlay velocitySelectionOverlay;
        private GMapOverlay mapMarkersOverlay;
        private MapRouteColorMode currentMapRouteColorMode;
        private bool buildingMapRoute;
        private double gnssAccelerationSampleFrequencyHz;
        private DataGridViewColumn dataOverviewSortColumn;
        private ListSortDirection dataOverviewSortDirection;
        private SplitContainer dataSetSplitContainer;
        private TableLayoutPanel dataSetLayoutPanel;
        private Panel dataSetToolbarPanel;
        private Panel dataSetSummaryPanel;
        private TreeView dataSetTreeView;
        private DataGridView dataSetGrid;
        private Button velocityResetZoomButton;
        private Button dsnResetZoomButton;
        private Button temperatureResetZoomButton;
        private ComboBox velocityDateZoomComboBox;
        private ComboBox dsnDateZoomComboBox;
        private ComboBox temperatureDateZoomComboBox;
        private TabPage graphTabAccelerationLongitudinal;
        private TabPage graphTabAccelerationLateral;
        private Chart chartAccelerationLongitudinal;
        private Chart chartAccelerationLateral;
        private AccelerationHeatmapControl accelerationHeatmapControl;
        private TabPage graphTabAccelerationSections;
        private AccelerationSectionPlotControl accelerationSectionPlotControl;
        private EvaluationTableControl evaluationTableControl;
        private CancellationTokenSource evaluationCancellationTokenSource;
        private bool isMapGraphGenerationRunning;
        private long analysisImportTotalBytes;
        private long analysisImportCompletedBytes;
        private long analysisImportCurrentFileBytes;
        private int analysisImportCurrentFile;
        private int analysisImportFileCount;
        private Panel velocitySelectionPopupPanel;
        private Label velocitySelectionPopupLabel;
        private System.Windows.Forms.Timer velocitySelectionPopupTimer;
        private System.Drawing.Font imuLatHistogramLabelFont;
        private System.Drawing.Font imuLongHistogramLabelFont;
        private System.Drawing.Font speedHistogramLabelFont;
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
        private System.Drawing.Font createDataSetMapButtonPrimaryFont;
        private System.Drawing.Font createDataSetMapButtonDefaultFont;
        private bool suppressDataSetAfterCheck;
        private const int MinVelocityDisplayPoints = 800;
        private const int MaxVelocityDisplayPoints = 4000;
        private const int DataSetInitialLeftPaneWidth = 240;
        private const int ChartDateZoomSelectorWidth = 110;
        private const int ChartDateZoomControlSpacing = 6;
        private bool updatingVelocityChartView;
        private bool updatingTemperatureChartView;
        private bool syncingSharedTimeAxisView;
        private bool updatingChartDateZoomSelectors;
        private bool dataSetInitialSplitterDistanceApplied;
        private bool isFastGraphImportActive;
        private bool dataOverviewLoadHadIssues;
        private bool dataOverviewSaveBlockedNoticeShown;
        private bool dataOverviewVersionOutdated;
        private bool dataSetOverridesLoadHadIssues;
        private bool dataSetOverridesSaveBlockedNoticeShown;
        private bool stopDataScanRequested;
        private bool isDataScanRunning;
        private bool deviceServicesInitialized;
        private bool deviceDataLoaded;
        private bool dataSetTreeLoaded;
        private bool mapInitialized;
        private bool checkpointDataLoaded;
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
        private Point lastMapToolTipLookupLocation;
        private const int MapToolTipMinimumMovePixels = 5;
        private const double MapToolTipSpatialCellDegrees = 0.001;
        private Point velocityChartMouseDownLocation;
        private bool velocityChartMouseDownActive;
        private bool velocityChartDragSelectionActive;
        private bool velocityChartSelectionGestureActive;
        private bool velocityChartSuppressNextClickPopup;
        private DateTime? selectedChartDateZoomDate;
        private VxPos selectedVelocityPopupSample;
        private GPSpos selectedVelocityPopupMapPosition;
        private bool hasSelectedVelocityPopupMapPosition;
        private const int VelocityChartClickTolerancePixels = 3;
        private DataGridView deviceOrientationGrid;
        private bool deviceOrientationLoadHadIssues;
        private UdpListenerService udpService;
        public const double HomeLatitude = 52d;
        public const double HomeLongitude = 9.6;
        private System.Windows.Forms.Timer refreshTimer;
        private System.Windows.Forms.Timer ftpSyncTimer;
        private System.ComponentModel.IContainer components;
        public TabControl MainTabs;
        private Button analyseSingleFileButton;
        private TableLayoutPanel singleFileOutputs;
        private GroupBox singleFileSummaryGroup;
        private TableLayoutPanel singleFileSummaryValues;
        private GroupBox singleFileMessagesGroup;
        private GroupBox singleFileVersionsGroup;
        private TextBox singleFileVersionsTextBox;
        private GroupBox singleFileImuGroup;
        private TextBox singleFileImuTextBox;
        private GroupBox singleFilePt100Group;
        private TextBox singleFilePt100TextBox;
        private GroupBox singleFileAnalogGroup;
        private TextBox singleFileAnalogTextBox;
        private GroupBox singleFileDwoGroup;
        private TextBox singleFileDwoTextBox;
        private GroupBox singleFileDebugGroup;
        private TextBox singleFileDebugTextBox;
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
        private Label label6;
        public Label GNSSdistance;
        private Label label8;
        private TabPage tabPage3;
        private Label label16;
        private LinkLabel linkLabel1;
        private TabPage DataExport;
        private FlowLayoutPanel exportSourceModePanel;
        private RadioButton exportSingleFileMode;
        private RadioButton exportSelectedFilesMode;
        private Button selectExportFile;
        private TextBox exportSingleFilePath;
        public RichTextBox SysLog;
        private Label label31;
        public Label SpeedVMean;
        private Label label34;
        private Label label26;
        private Label label27;
        public Label PT1average;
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
        private Label label32;
        public Label SpeedVMax;
        private Label label38;
        private Label label40;
        public Label QSscore;
        private Label label39;
        private Label label37;
        private Label label41;
        public Label QSPass;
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
        private GroupBox temperatureChartSourcesGroup;
        private CheckBox temperatureSourceAuto;
        private CheckBox temperatureSourceMax;
        private CheckBox temperatureSourceAdc;
        private TabPage ToolSettings;
        private Label QSCheck;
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
        private CheckBox SaveTemperature;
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
        private TabPage GraphTabAnalog;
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
        private CheckBox SaveDatasetInfo;
        private TabControl tabControl2;
        private TabPage tabPage1;
        private TabPage tabPage4;
        private ComboBox calculationVersionComboBox;
        private Chart ChartAnalog;
        private bool updatingAnalogChartView;
        private ComboBox imuExportUnitComboBox;

        /// <summary>
        /// False before InitializeAutomaticExportControls has created the radio button, so callers
        /// can query the mode at any time without a null check. After that it is true only while
        /// the third mode button is checked.
        /// </summary>
        private bool IsAutomaticExport => exportAutomaticMode != null && exportAutomaticMode.Checked;
        /// <summary>
        /// Tied to the cancellation source rather than to the radio button or the timer. Selecting
        /// the automatic mode alone does not mean monitoring is running; only a successful
        /// ToggleAutomaticExportMonitoring makes this true.
        /// </summary>
        private bool IsMonitoringExports => automaticExportCancellation != null;

        /// <summary>
        /// Needs exportSourceModePanel, exportSingleFilePath and DataExport to exist already,
        /// because it reads their layout and adds controls to them. Calling it before those
        /// controls are built throws a NullReferenceException. It creates controls but starts
        /// nothing; the timer stays stopped until monitoring is switched on.
        /// </summary>
        private void InitializeAutomaticExportControls() {
            // Widens the mode panel so the new button, added after the two existing modes, fits on
            // the same row.
            exportSourceModePanel.Width = 970;
            // Button appearance makes the radio button look like the other mode selectors.
            // TabIndex 2 places it after the first two modes in keyboard order.
            exportAutomaticMode = new RadioButton { Name = "exportAutomaticMode", Text = "3) Monitor directory automatically", Appearance = Appearance.Button, AutoSize = true, TabIndex = 2, UseVisualStyleBackColor = true };
            exportSourceModePanel.Controls.Add(exportAutomaticMode);
            // Joins the mode change logic, so checking or unchecking this button goes through
            // ExportSourceModeChanged.
            exportAutomaticMode.CheckedChanged += ExportSourceModeChanged;
            // Copies the location and size of the single-file path box, so both boxes occupy the
            // same spot on the tab. It starts hidden. ReadOnly blocks typing, so in this code the
            // path text is set only by SelectAutomaticExportDirectory.
            automaticExportDirectoryPath = new TextBox { Name = "automaticExportDirectoryPath", ReadOnly = true, BackColor = SystemColors.Window, Location = exportSingleFilePath.Location, Size = exportSingleFilePath.Size, Visible = false, TabIndex = 3 };
            // Anchored on all four sides so the log grows and shrinks with the tab page.
            // ShortcutsEnabled keeps keyboard copy and select-all working on the read-only box.
            // HideSelection set to false keeps the highlighted text visible while the context menu
            // has focus, so the user can see what Copy selection will take.
            automaticExportStatus = new RichTextBox {
                Name = "automaticExportStatus", ReadOnly = true, BackColor = SystemColors.Window,
                Location = new Point(459, 105), Size = new Size(546, 369),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                Visible = false, TabIndex = 4, ShortcutsEnabled = true, HideSelection = false
            };
            // A form without designer components may have a null container. Creating one here lets
            // the context menu and timer be registered with the form's component container instead
            // of being left as loose objects.
            if (components == null) components = new System.ComponentModel.Container();
            ContextMenuStrip statusMenu = new ContextMenuStrip(components);
            // The anonymous delegates ignore sender and event arguments and act directly on the
            // status box. Copy takes only the current selection and copies nothing if the
            // selection is empty.
            statusMenu.Items.Add("Copy selection", null, delegate { automaticExportStatus.Copy(); });
            statusMenu.Items.Add("Select all", null, delegate { automaticExportStatus.SelectAll(); });
            // Unlike the first two entries, this one goes through CopyAutomaticExportLog, which
            // takes the whole log rather than the selection.
            statusMenu.Items.Add("Copy entire log", null, CopyAutomaticExportLog);
            automaticExportStatus.ContextMenuStrip = statusMenu;
            // The path box and log are added straight to the tab page rather than to the mode
            // panel, so their fixed locations are relative to the DataExport page.
            DataExport.Controls.Add(automaticExportDirectoryPath);
            DataExport.Controls.Add(automaticExportStatus);
            if (components == null) components = new System.ComponentModel.Container();
            // A Windows Forms timer raises Tick on the UI thread. Its handler can therefore touch
            // controls directly, but long work inside it blocks the form. An interval of 1000 ms
            // gives one check per second once started.
            automaticExportTimer = new System.Windows.Forms.Timer(components) { Interval = 1000 };
            automaticExportTimer.Tick += AutomaticExportTimer_Tick;
        }



        /// <summary>
        /// Opens the folder dialog at the current watch directory if it exists, otherwise at the
        /// data storage path if that exists, otherwise at the dialog's default. For example, with
        /// an empty watch path and a valid storage path, the dialog opens at the storage path.
        /// Cancelling leaves the watch path unchanged. The using declaration disposes the dialog
        /// when the method returns. Changing the path does not affect a session already running,
        /// because the queue was built from the path as it stood at start.
        /// </summary>
        private void SelectAutomaticExportDirectory() {
            using FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select directory to monitor for HEX files" };
            if (Directory.Exists(automaticExportDirectoryPath.Text)) dialog.SelectedPath = automaticExportDirectoryPath.Text;
            else if (Directory.Exists(datastoragepath.Text)) dialog.SelectedPath = datastoragepath.Text;
            if (dialog.ShowDialog(this) == DialogResult.OK) automaticExportDirectoryPath.Text = dialog.SelectedPath;
        }

        /// <summary>
        /// The same action both starts and stops monitoring, decided by IsMonitoringExports. A
        /// start runs its checks in order and returns at the first failure. At that point the
        /// cancellation source has not been created, so a failed start leaves monitoring off with
        /// no timer running.
        /// </summary>
        private void ToggleAutomaticExportMonitoring() {
            // Stopping needs none of the checks below, so a user can always leave monitoring even
            // while other work is busy.
            if (IsMonitoringExports) { StopAutomaticExportMonitoring(); return; }
            // Refuses to start while a previous tick is still finishing, a manual export is
            // running, map or graph generation is running, or a fast import is active. Each of
            // these would compete with automatic exports for the same export and progress state.
            if (automaticExportTickRunning || isExportRunning || isMapGraphGenerationRunning || IsFastGraphImportActive) {
                MessageBox.Show("Please wait for the current operation to finish.", "Export busy");
                return;
            }
            if (!Directory.Exists(automaticExportDirectoryPath.Text)) { MessageBox.Show("Please select an existing directory to monitor.", "No watch directory"); return; }
            // At least one of the IMU, GPS or PT100 export boxes must be checked. Otherwise every
            // detected file would be processed with nothing to write.
            if (!exportIMU.Checked && !exportGPS.Checked && !ExportPT100.Checked) { MessageBox.Show("Please select at least one export type first.", "No Export Type"); return; }
            if (string.IsNullOrWhiteSpace(exportdir.Text)) { MessageBox.Show("Please choose a target directory first.", "No target directory"); return; }
            // CreateDirectory does nothing if the folder already exists and builds any missing
            // parent folders. It throws on an invalid path or denied access, and the exception
            // message is shown to the user. Checking the target this early means a bad target is
            // reported now rather than on the first detected file.
            try { Directory.CreateDirectory(exportdir.Text); }
            catch (Exception ex) { MessageBox.Show("Cannot open target directory: " + ex.Message, "Export Error"); return; }
            // The queue is created only after all setting checks pass. If the watch directory
            // cannot be opened, the start is abandoned before any session state changes.
            try { automaticExportQueue = new AutomaticExportQueue(automaticExportDirectoryPath.Text); }
            catch (Exception ex) { MessageBox.Show("Cannot open watch directory: " + ex.Message, "Export Error"); return; }
            // Creating the source is the step that turns IsMonitoringExports true. It must come
            // after every check that can fail, or a failed start would leave the form believing it
            // is monitoring.
            automaticExportCancellation = new CancellationTokenSource();
            // Clears a stop request left over from an earlier scan or export, so it does not abort
            // the first file this session processes.
            stopDataScanRequested = false;
            // Runs after the cancellation source exists, so the control update already sees
            // monitoring as active.
            UpdateExportSourceControls();
            // Marks the start button while monitoring is on. StopAutomaticExportMonitoring
            // restores the normal look.
            SetStartExportButtonVisualState(System.Drawing.Color.Khaki);
            AppendAutomaticExportStatus("Monitoring started. Existing HEX files ignored; only new or changed files will be processed after 5 seconds stable and exclusive read access.");
            // Started last, so the first tick, about one second later, finds the queue, token and
            // flags all in place.
            automaticExportTimer.Start();
        }

        /// <summary>
        /// Safe to call when monitoring never started: the timer access and every cancellation use
        /// are null-conditional. Stopping the timer first prevents a new tick from starting partway
        /// through the teardown.
        /// </summary>
        private void StopAutomaticExportMonitoring() {
            automaticExportTimer?.Stop();
            // Takes a local copy and clears the field before cancelling. IsMonitoringExports is
            // false from this point, and any later call here finds nothing left to cancel a second
            // time.
            CancellationTokenSource cancellation = automaticExportCancellation;
            automaticExportCancellation = null;
            // Cancel signals every holder of the token, so a tick that is checking it can stop
            // early.
            cancellation?.Cancel();
            // If a tick is still running it may still read the token, and reading a disposed
            // source's token throws ObjectDisposedException. In that case the source is not
            // disposed here.
            if (!automaticExportTickRunning) cancellation?.Dispose();
            // Cancelling the token does not stop an export already under way, so a running export
            // is also asked to stop through the shared data scan stop request.
            if (isExportRunning) RequestStopDataScan();
            // During form closing, or after disposal, controls may already be torn down. Session
            // state is still cleared above, but the export controls, start button and log are left
            // alone.
            if (!automaticExportClosing && !IsDisposed) {
                UpdateExportSourceControls();
                ResetStartExportButtonVisualState();
                AppendAutomaticExportStatus("Monitoring stopped.");
            }
        }
    }
}
