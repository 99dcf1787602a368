// The main window's designed layout.
namespace PelvaNix
{
    partial class Form1
    {
        /// <summary>
        /// Disposes the designer components together with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose call; components is
            // still null if InitializeComponent never ran.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Layout stays suspended while children are added and is resumed at the end, so positions
        /// are computed once.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea1 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea2 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea3 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea4 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea5 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea6 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea7 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea8 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea9 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea2");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea10 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea3");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea11 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea12 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            System.Windows.Forms.DataVisualization.Charting.ChartArea chartArea13 = new System.Windows.Forms.DataVisualization.Charting.ChartArea("ChartArea1");
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.directorySearcher1 = new System.DirectoryServices.DirectorySearcher();
            this.LicenseExpired = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.FileToOpen = new System.Windows.Forms.TextBox();
            this.OpenHex = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.StopScanButton = new System.Windows.Forms.Button();
            this.linkhelp = new System.Windows.Forms.LinkLabel();
            this.CurrentScanFileLabel = new System.Windows.Forms.Label();
            this.MainTabs = new System.Windows.Forms.TabControl();
            this.DataSet = new System.Windows.Forms.TabPage();
            this.SingleFile = new System.Windows.Forms.TabPage();
            this.analyseSingleFileButton = new System.Windows.Forms.Button();
            this.singleFileOutputs = new System.Windows.Forms.TableLayoutPanel();
            this.singleFileSummaryGroup = new System.Windows.Forms.GroupBox();
            this.singleFileSummaryValues = new System.Windows.Forms.TableLayoutPanel();
            this.label6 = new System.Windows.Forms.Label();
            this.GNSSdistance = new System.Windows.Forms.Label();
            this.label31 = new System.Windows.Forms.Label();
            this.SpeedVMean = new System.Windows.Forms.Label();
            this.label32 = new System.Windows.Forms.Label();
            this.SpeedVMax = new System.Windows.Forms.Label();
            this.label27 = new System.Windows.Forms.Label();
            this.PT1average = new System.Windows.Forms.Label();
            this.LoggerFW = new System.Windows.Forms.Label();
            this.LoggerFWVersion = new System.Windows.Forms.Label();
            this.label41 = new System.Windows.Forms.Label();
            this.QSPass = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.QSCheck = new System.Windows.Forms.Label();
            this.singleFileMessagesGroup = new System.Windows.Forms.GroupBox();
            this.SysLog = new System.Windows.Forms.RichTextBox();
            this.singleFileVersionsGroup = new System.Windows.Forms.GroupBox();
            this.singleFileVersionsTextBox = new System.Windows.Forms.TextBox();
            this.singleFileImuGroup = new System.Windows.Forms.GroupBox();
            this.singleFileImuTextBox = new System.Windows.Forms.TextBox();
            this.singleFilePt100Group = new System.Windows.Forms.GroupBox();
            this.singleFilePt100TextBox = new System.Windows.Forms.TextBox();
            this.singleFileAnalogGroup = new System.Windows.Forms.GroupBox();
            this.singleFileAnalogTextBox = new System.Windows.Forms.TextBox();
            this.singleFileDwoGroup = new System.Windows.Forms.GroupBox();
            this.singleFileDwoTextBox = new System.Windows.Forms.TextBox();
            this.singleFileDebugGroup = new System.Windows.Forms.GroupBox();
            this.singleFileDebugTextBox = new System.Windows.Forms.TextBox();
            this.tabPage2 = new System.Windows.Forms.TabPage();
            this.label91 = new System.Windows.Forms.Label();
            this.MapItemColor = new System.Windows.Forms.ComboBox();
            this.ShowGaps = new System.Windows.Forms.CheckBox();
            this.label92 = new System.Windows.Forms.Label();
            this.gmap = new GMap.NET.WindowsForms.GMapControl();
            this.tabPage3 = new System.Windows.Forms.TabPage();
            this.GraphTab = new System.Windows.Forms.TabControl();
            this.GraphTabVelocityList = new System.Windows.Forms.TabPage();
            this.ChartVlist = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabDSN = new System.Windows.Forms.TabPage();
            this.ChartDSN = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabPT1x = new System.Windows.Forms.TabPage();
            this.ChartPT1list = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabHeatmap = new System.Windows.Forms.TabPage();
            this.GraphTabEval = new System.Windows.Forms.TabPage();
            this.GraphTabSpeedHistogram = new System.Windows.Forms.TabPage();
            this.ChartVhisto = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabIMULong = new System.Windows.Forms.TabPage();
            this.ChartIMUlong = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabIMULat = new System.Windows.Forms.TabPage();
            this.ChartIMUlat = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.GraphTabAnalog = new System.Windows.Forms.TabPage();
            this.dataqualtiy = new System.Windows.Forms.TabPage();
            this.label22 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.GPSCountLabel = new System.Windows.Forms.Label();
            this.GPScounts = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.GPScountNoFix = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.GNSSgap = new System.Windows.Forms.Label();
            this.label10 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.label21 = new System.Windows.Forms.Label();
            this.IMUcounts = new System.Windows.Forms.Label();
            this.label7 = new System.Windows.Forms.Label();
            this.label19 = new System.Windows.Forms.Label();
            this.PT1xCounts = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.label47 = new System.Windows.Forms.Label();
            this.PT1xError = new System.Windows.Forms.Label();
            this.label49 = new System.Windows.Forms.Label();
            this.label37 = new System.Windows.Forms.Label();
            this.label38 = new System.Windows.Forms.Label();
            this.QSscore = new System.Windows.Forms.Label();
            this.label40 = new System.Windows.Forms.Label();
            this.label39 = new System.Windows.Forms.Label();
            this.label26 = new System.Windows.Forms.Label();
            this.label34 = new System.Windows.Forms.Label();
            this.checkpoints = new System.Windows.Forms.TabPage();
            this.label43 = new System.Windows.Forms.Label();
            this.richTextBox1 = new System.Windows.Forms.RichTextBox();
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.checkBox1 = new System.Windows.Forms.CheckBox();
            this.LinkHelpCheck = new System.Windows.Forms.LinkLabel();
            this.label44 = new System.Windows.Forms.Label();
            this.label45 = new System.Windows.Forms.Label();
            this.ReportOutput = new System.Windows.Forms.TabPage();
            this.label13 = new System.Windows.Forms.Label();
            this.label63 = new System.Windows.Forms.Label();
            this.PDFHeadline = new System.Windows.Forms.TextBox();
            this.label64 = new System.Windows.Forms.Label();
            this.PDFnotes = new System.Windows.Forms.RichTextBox();
            this.label65 = new System.Windows.Forms.Label();
            this.SaveMaps = new System.Windows.Forms.CheckBox();
            this.SaveVelocity = new System.Windows.Forms.CheckBox();
            this.SaveTemperature = new System.Windows.Forms.CheckBox();
            this.SaveGVector = new System.Windows.Forms.CheckBox();
            this.SaveSpeed = new System.Windows.Forms.CheckBox();
            this.SaveIMUlong = new System.Windows.Forms.CheckBox();
            this.SaveIMUlat = new System.Windows.Forms.CheckBox();
            this.SaveHeatmap = new System.Windows.Forms.CheckBox();
            this.SaveEvaluation = new System.Windows.Forms.CheckBox();
            this.SaveDatasetInfo = new System.Windows.Forms.CheckBox();
            this.SavePDF = new System.Windows.Forms.Button();
            this.label66 = new System.Windows.Forms.Label();
            this.DataExport = new System.Windows.Forms.TabPage();
            this.exportSourceModePanel = new System.Windows.Forms.FlowLayoutPanel();
            this.exportSingleFileMode = new System.Windows.Forms.RadioButton();
            this.exportSelectedFilesMode = new System.Windows.Forms.RadioButton();
            this.label89 = new System.Windows.Forms.Label();
            this.exportdir = new System.Windows.Forms.TextBox();
            this.FindExportDir = new System.Windows.Forms.Button();
            this.label90 = new System.Windows.Forms.Label();
            this.exportSingleFilePath = new System.Windows.Forms.TextBox();
            this.selectExportFile = new System.Windows.Forms.Button();
            this.ExportList = new System.Windows.Forms.RichTextBox();
            this.exportIMU = new System.Windows.Forms.CheckBox();
            this.exportGPS = new System.Windows.Forms.CheckBox();
            this.ExportPT100 = new System.Windows.Forms.CheckBox();
            this.GroupFiles = new System.Windows.Forms.CheckBox();
            this.radioButton1 = new System.Windows.Forms.RadioButton();
            this.radioButton2 = new System.Windows.Forms.RadioButton();
            this.button10 = new System.Windows.Forms.Button();
            this.exportprogress = new System.Windows.Forms.ProgressBar();
            this.Devices = new System.Windows.Forms.TabPage();
            this.tabControl2 = new System.Windows.Forms.TabControl();
            this.tabPage1 = new System.Windows.Forms.TabPage();
            this.btnSave_Click = new System.Windows.Forms.Button();
            this.button3 = new System.Windows.Forms.Button();
            this.label48 = new System.Windows.Forms.Label();
            this.localpathX = new System.Windows.Forms.TextBox();
            this.dataGridViewDevices = new System.Windows.Forms.DataGridView();
            this.tabPage4 = new System.Windows.Forms.TabPage();
            this.tabPage5 = new System.Windows.Forms.TabPage();
            this.label67 = new System.Windows.Forms.Label();
            this.selectedfile = new System.Windows.Forms.Label();
            this.FileListTextBox = new System.Windows.Forms.RichTextBox();
            this.ToolSettings = new System.Windows.Forms.TabPage();
            this.label53 = new System.Windows.Forms.Label();
            this.datastoragepath = new System.Windows.Forms.TextBox();
            this.ChangeDir = new System.Windows.Forms.Button();
            this.Restart = new System.Windows.Forms.Button();
            this.DebugONOFF = new System.Windows.Forms.CheckBox();
            this.removecache = new System.Windows.Forms.CheckBox();
            this.temperatureChartSourcesGroup = new System.Windows.Forms.GroupBox();
            this.temperatureSourceAuto = new System.Windows.Forms.CheckBox();
            this.temperatureSourceMax = new System.Windows.Forms.CheckBox();
            this.temperatureSourceAdc = new System.Windows.Forms.CheckBox();
            this.label52 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.linkLabel1 = new System.Windows.Forms.LinkLabel();
            this.label50 = new System.Windows.Forms.Label();
            this.label51 = new System.Windows.Forms.Label();
            this.DataOverview = new System.Windows.Forms.TabPage();
            this.label55 = new System.Windows.Forms.Label();
            this.label56 = new System.Windows.Forms.Label();
            this.filterJob = new System.Windows.Forms.TextBox();
            this.label57 = new System.Windows.Forms.Label();
            this.filterSet = new System.Windows.Forms.TextBox();
            this.label58 = new System.Windows.Forms.Label();
            this.filterDriver = new System.Windows.Forms.TextBox();
            this.label60 = new System.Windows.Forms.Label();
            this.filterDate = new System.Windows.Forms.TextBox();
            this.applyFilter = new System.Windows.Forms.Button();
            this.clearFilter = new System.Windows.Forms.Button();
            this.label59 = new System.Windows.Forms.Label();
            this.label54 = new System.Windows.Forms.Label();
            this.Fillwith = new System.Windows.Forms.TextBox();
            this.fill = new System.Windows.Forms.Button();
            this.DelRow = new System.Windows.Forms.Button();
            this.label61 = new System.Windows.Forms.Label();
            this.updatedata = new System.Windows.Forms.Button();
            this.createMap = new System.Windows.Forms.Button();
            this.label62 = new System.Windows.Forms.Label();
            this.button4 = new System.Windows.Forms.Button();
            this.button5 = new System.Windows.Forms.Button();
            this.dataOverviewGrid = new System.Windows.Forms.DataGridView();
            this.GarleraIntern = new System.Windows.Forms.TabPage();
            this.label70 = new System.Windows.Forms.Label();
            this.staticcal = new System.Windows.Forms.CheckBox();
            this.dynamiccal = new System.Windows.Forms.CheckBox();
            this.label68 = new System.Windows.Forms.Label();
            this.GPSUniqueID = new System.Windows.Forms.Label();
            this.label69 = new System.Windows.Forms.Label();
            this.GPSUniID = new System.Windows.Forms.Label();
            this.label80 = new System.Windows.Forms.Label();
            this.testdate = new System.Windows.Forms.Label();
            this.label82 = new System.Windows.Forms.Label();
            this.testtime = new System.Windows.Forms.Label();
            this.label79 = new System.Windows.Forms.Label();
            this.testduration = new System.Windows.Forms.Label();
            this.label76 = new System.Windows.Forms.Label();
            this.gpsrateHz = new System.Windows.Forms.Label();
            this.label72 = new System.Windows.Forms.Label();
            this.TimeToFix = new System.Windows.Forms.Label();
            this.label85 = new System.Windows.Forms.Label();
            this.AverSat = new System.Windows.Forms.Label();
            this.label77 = new System.Windows.Forms.Label();
            this.label75 = new System.Windows.Forms.Label();
            this.centerLAT = new System.Windows.Forms.Label();
            this.label74 = new System.Windows.Forms.Label();
            this.centerLON = new System.Windows.Forms.Label();
            this.label71 = new System.Windows.Forms.Label();
            this.MaxDevfromHome = new System.Windows.Forms.Label();
            this.label73 = new System.Windows.Forms.Label();
            this.AverDevfromHome = new System.Windows.Forms.Label();
            this.label81 = new System.Windows.Forms.Label();
            this.Withinrange = new System.Windows.Forms.Label();
            this.label78 = new System.Windows.Forms.Label();
            this.label84 = new System.Windows.Forms.Label();
            this.AverGap = new System.Windows.Forms.Label();
            this.label87 = new System.Windows.Forms.Label();
            this.label83 = new System.Windows.Forms.Label();
            this.DynMaxGap = new System.Windows.Forms.Label();
            this.label88 = new System.Windows.Forms.Label();
            this.label86 = new System.Windows.Forms.Label();
            this.DynTravelDist = new System.Windows.Forms.Label();
            this.button6 = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            this.button8 = new System.Windows.Forms.Button();
            this.updateNinox = new System.Windows.Forms.Button();
            this.tabControl1 = new System.Windows.Forms.TabControl();
            this.tabPage6 = new System.Windows.Forms.TabPage();
            this.ChartGPSCal = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage7 = new System.Windows.Forms.TabPage();
            this.chart1 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage8 = new System.Windows.Forms.TabPage();
            this.chart2 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage9 = new System.Windows.Forms.TabPage();
            this.chart3 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage10 = new System.Windows.Forms.TabPage();
            this.chart4 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage11 = new System.Windows.Forms.TabPage();
            this.chart5 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.tabPage12 = new System.Windows.Forms.TabPage();
            this.chart6 = new System.Windows.Forms.DataVisualization.Charting.Chart();
            this.MainTabs.SuspendLayout();
            this.SingleFile.SuspendLayout();
            this.singleFileOutputs.SuspendLayout();
            this.singleFileSummaryGroup.SuspendLayout();
            this.singleFileSummaryValues.SuspendLayout();
            this.singleFileMessagesGroup.SuspendLayout();
            this.singleFileVersionsGroup.SuspendLayout();
            this.singleFileImuGroup.SuspendLayout();
            this.singleFilePt100Group.SuspendLayout();
            this.singleFileAnalogGroup.SuspendLayout();
            this.singleFileDwoGroup.SuspendLayout();
            this.singleFileDebugGroup.SuspendLayout();
            this.tabPage2.SuspendLayout();
            this.tabPage3.SuspendLayout();
            this.GraphTab.SuspendLayout();
            this.GraphTabVelocityList.SuspendLayout();
            this.GraphTabDSN.SuspendLayout();
            this.GraphTabPT1x.SuspendLayout();
            this.GraphTabSpeedHistogram.SuspendLayout();
            this.GraphTabIMULong.SuspendLayout();
            this.GraphTabIMULat.SuspendLayout();
            this.dataqualtiy.SuspendLayout();
            this.checkpoints.SuspendLayout();
            this.ReportOutput.SuspendLayout();
            this.DataExport.SuspendLayout();
            this.exportSourceModePanel.SuspendLayout();
            this.Devices.SuspendLayout();
            this.tabControl2.SuspendLayout();
            this.tabPage1.SuspendLayout();
            this.tabPage5.SuspendLayout();
            this.ToolSettings.SuspendLayout();
            this.temperatureChartSourcesGroup.SuspendLayout();
            this.DataOverview.SuspendLayout();
            this.GarleraIntern.SuspendLayout();
            this.tabControl1.SuspendLayout();
            this.tabPage6.SuspendLayout();
            this.tabPage7.SuspendLayout();
            this.tabPage8.SuspendLayout();
            this.tabPage9.SuspendLayout();
            this.tabPage10.SuspendLayout();
            this.tabPage11.SuspendLayout();
            this.tabPage12.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewDevices)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataOverviewGrid)).BeginInit();
            this.SuspendLayout();
            // 
            // LicenseExpired
            // 
            this.LicenseExpired.AutoSize = true;
            this.LicenseExpired.Font = new System.Drawing.Font("Microsoft Sans Serif", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.LicenseExpired.ForeColor = System.Drawing.Color.Red;
            this.LicenseExpired.Location = new System.Drawing.Point(12, 90);
            this.LicenseExpired.Name = "LicenseExpired";
            this.LicenseExpired.TabIndex = 0;
            this.LicenseExpired.Text = "The licence of this free version has expired (valid until 01.04.2027).";
            this.LicenseExpired.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(12, 15);
            this.label1.Name = "label1";
            this.label1.TabIndex = 1;
            this.label1.Text = "Log file:";
            // 
            // FileToOpen
            // 
            this.FileToOpen.Location = new System.Drawing.Point(70, 12);
            this.FileToOpen.Name = "FileToOpen";
            this.FileToOpen.Size = new System.Drawing.Size(560, 20);
            this.FileToOpen.TabIndex = 2;
            this.FileToOpen.Text = "-/-";
            // 
            // OpenHex
            // 
            this.OpenHex.Location = new System.Drawing.Point(636, 10);
            this.OpenHex.Name = "OpenHex";
            this.OpenHex.Size = new System.Drawing.Size(90, 23);
            this.OpenHex.TabIndex = 3;
            this.OpenHex.Text = "Open...";
            this.OpenHex.UseVisualStyleBackColor = true;
            this.OpenHex.Click += new System.EventHandler(this.OpenHex_Click);
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(740, 11);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(300, 20);
            this.progressBar1.TabIndex = 4;
            // 
            // StopScanButton
            // 
            this.StopScanButton.Enabled = false;
            this.StopScanButton.Location = new System.Drawing.Point(1046, 10);
            this.StopScanButton.Name = "StopScanButton";
            this.StopScanButton.Size = new System.Drawing.Size(90, 23);
            this.StopScanButton.TabIndex = 5;
            this.StopScanButton.Text = "Stop";
            this.StopScanButton.UseVisualStyleBackColor = true;
            this.StopScanButton.Click += new System.EventHandler(this.StopScanButton_Click);
            // 
            // linkhelp
            // 
            this.linkhelp.AutoSize = true;
            this.linkhelp.Location = new System.Drawing.Point(1150, 15);
            this.linkhelp.Name = "linkhelp";
            this.linkhelp.TabIndex = 6;
            this.linkhelp.TabStop = true;
            this.linkhelp.Text = "Help";
            this.linkhelp.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkhelp_LinkClicked);
            // 
            // CurrentScanFileLabel
            // 
            this.CurrentScanFileLabel.Location = new System.Drawing.Point(12, 38);
            this.CurrentScanFileLabel.Name = "CurrentScanFileLabel";
            this.CurrentScanFileLabel.Size = new System.Drawing.Size(1376, 16);
            this.CurrentScanFileLabel.TabIndex = 7;
            this.CurrentScanFileLabel.Text = "";
            // 
            // MainTabs
            // 
            this.MainTabs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.MainTabs.Controls.Add(this.DataSet);
            this.MainTabs.Controls.Add(this.SingleFile);
            this.MainTabs.Controls.Add(this.tabPage2);
            this.MainTabs.Controls.Add(this.tabPage3);
            this.MainTabs.Controls.Add(this.dataqualtiy);
            this.MainTabs.Controls.Add(this.checkpoints);
            this.MainTabs.Controls.Add(this.ReportOutput);
            this.MainTabs.Controls.Add(this.DataExport);
            this.MainTabs.Controls.Add(this.Devices);
            this.MainTabs.Controls.Add(this.tabPage5);
            this.MainTabs.Controls.Add(this.ToolSettings);
            this.MainTabs.Controls.Add(this.DataOverview);
            this.MainTabs.Controls.Add(this.GarleraIntern);
            this.MainTabs.Location = new System.Drawing.Point(0, 58);
            this.MainTabs.Name = "MainTabs";
            this.MainTabs.SelectedIndex = 0;
            this.MainTabs.Size = new System.Drawing.Size(1400, 842);
            this.MainTabs.TabIndex = 8;
            // 
            // DataSet
            // 
            this.DataSet.Location = new System.Drawing.Point(4, 22);
            this.DataSet.Name = "DataSet";
            this.DataSet.Padding = new System.Windows.Forms.Padding(3);
            this.DataSet.Size = new System.Drawing.Size(1392, 816);
            this.DataSet.TabIndex = 0;
            this.DataSet.Text = "Data Set";
            this.DataSet.UseVisualStyleBackColor = true;
            // 
            // SingleFile
            // 
            this.SingleFile.Controls.Add(this.analyseSingleFileButton);
            this.SingleFile.Controls.Add(this.singleFileOutputs);
            this.SingleFile.Location = new System.Drawing.Point(4, 22);
            this.SingleFile.Name = "SingleFile";
            this.SingleFile.Padding = new System.Windows.Forms.Padding(3);
            this.SingleFile.Size = new System.Drawing.Size(1392, 816);
            this.SingleFile.TabIndex = 1;
            this.SingleFile.Text = "Single File";
            this.SingleFile.UseVisualStyleBackColor = true;
            // 
            // analyseSingleFileButton
            // 
            this.analyseSingleFileButton.Enabled = false;
            this.analyseSingleFileButton.Location = new System.Drawing.Point(6, 6);
            this.analyseSingleFileButton.Name = "analyseSingleFileButton";
            this.analyseSingleFileButton.Size = new System.Drawing.Size(120, 23);
            this.analyseSingleFileButton.TabIndex = 0;
            this.analyseSingleFileButton.Text = "Analyse file";
            this.analyseSingleFileButton.UseVisualStyleBackColor = true;
            this.analyseSingleFileButton.Click += new System.EventHandler(this.AnalyseSingleFile_Click);
            // 
            // singleFileOutputs
            // 
            this.singleFileOutputs.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.singleFileOutputs.ColumnCount = 2;
            this.singleFileOutputs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.singleFileOutputs.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.singleFileOutputs.Controls.Add(this.singleFileSummaryGroup, 0, 0);
            this.singleFileOutputs.Controls.Add(this.singleFileMessagesGroup, 1, 0);
            this.singleFileOutputs.Controls.Add(this.singleFileVersionsGroup, 0, 1);
            this.singleFileOutputs.Controls.Add(this.singleFileImuGroup, 1, 1);
            this.singleFileOutputs.Controls.Add(this.singleFilePt100Group, 0, 2);
            this.singleFileOutputs.Controls.Add(this.singleFileAnalogGroup, 1, 2);
            this.singleFileOutputs.Controls.Add(this.singleFileDwoGroup, 0, 3);
            this.singleFileOutputs.Controls.Add(this.singleFileDebugGroup, 1, 3);
            this.singleFileOutputs.Location = new System.Drawing.Point(6, 35);
            this.singleFileOutputs.Name = "singleFileOutputs";
            this.singleFileOutputs.RowCount = 4;
            this.singleFileOutputs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.singleFileOutputs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.singleFileOutputs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.singleFileOutputs.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 25F));
            this.singleFileOutputs.Size = new System.Drawing.Size(1380, 775);
            this.singleFileOutputs.TabIndex = 1;
            // 
            // singleFileSummaryGroup
            // 
            this.singleFileSummaryGroup.Controls.Add(this.singleFileSummaryValues);
            this.singleFileSummaryGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileSummaryGroup.Location = new System.Drawing.Point(3, 3);
            this.singleFileSummaryGroup.Name = "singleFileSummaryGroup";
            this.singleFileSummaryGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileSummaryGroup.TabIndex = 0;
            this.singleFileSummaryGroup.Text = "Summary";
            // 
            // singleFileSummaryValues
            // 
            this.singleFileSummaryValues.ColumnCount = 2;
            this.singleFileSummaryValues.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 150F));
            this.singleFileSummaryValues.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.singleFileSummaryValues.Controls.Add(this.label6, 0, 0);
            this.singleFileSummaryValues.Controls.Add(this.GNSSdistance, 1, 0);
            this.singleFileSummaryValues.Controls.Add(this.label31, 0, 1);
            this.singleFileSummaryValues.Controls.Add(this.SpeedVMean, 1, 1);
            this.singleFileSummaryValues.Controls.Add(this.label32, 0, 2);
            this.singleFileSummaryValues.Controls.Add(this.SpeedVMax, 1, 2);
            this.singleFileSummaryValues.Controls.Add(this.label27, 0, 3);
            this.singleFileSummaryValues.Controls.Add(this.PT1average, 1, 3);
            this.singleFileSummaryValues.Controls.Add(this.LoggerFW, 0, 4);
            this.singleFileSummaryValues.Controls.Add(this.LoggerFWVersion, 1, 4);
            this.singleFileSummaryValues.Controls.Add(this.label41, 0, 5);
            this.singleFileSummaryValues.Controls.Add(this.QSPass, 1, 5);
            this.singleFileSummaryValues.Controls.Add(this.label8, 0, 6);
            this.singleFileSummaryValues.Controls.Add(this.QSCheck, 1, 6);
            this.singleFileSummaryValues.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileSummaryValues.Location = new System.Drawing.Point(3, 16);
            this.singleFileSummaryValues.Name = "singleFileSummaryValues";
            this.singleFileSummaryValues.RowCount = 8;
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.singleFileSummaryValues.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.singleFileSummaryValues.Size = new System.Drawing.Size(678, 168);
            this.singleFileSummaryValues.TabIndex = 0;
            // 
            // label6
            // 
            this.label6.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(3, 4);
            this.label6.Name = "label6";
            this.label6.TabIndex = 0;
            this.label6.Text = "Distance (km):";
            // 
            // GNSSdistance
            // 
            this.GNSSdistance.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.GNSSdistance.AutoSize = true;
            this.GNSSdistance.Location = new System.Drawing.Point(153, 4);
            this.GNSSdistance.Name = "GNSSdistance";
            this.GNSSdistance.TabIndex = 1;
            this.GNSSdistance.Text = "-/-";
            // 
            // label31
            // 
            this.label31.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label31.AutoSize = true;
            this.label31.Location = new System.Drawing.Point(3, 26);
            this.label31.Name = "label31";
            this.label31.TabIndex = 2;
            this.label31.Text = "V-Mean (km/h):";
            // 
            // SpeedVMean
            // 
            this.SpeedVMean.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.SpeedVMean.AutoSize = true;
            this.SpeedVMean.Location = new System.Drawing.Point(153, 26);
            this.SpeedVMean.Name = "SpeedVMean";
            this.SpeedVMean.TabIndex = 3;
            this.SpeedVMean.Text = "-/-";
            // 
            // label32
            // 
            this.label32.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label32.AutoSize = true;
            this.label32.Location = new System.Drawing.Point(3, 48);
            this.label32.Name = "label32";
            this.label32.TabIndex = 4;
            this.label32.Text = "V-Max (km/h):";
            // 
            // SpeedVMax
            // 
            this.SpeedVMax.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.SpeedVMax.AutoSize = true;
            this.SpeedVMax.Location = new System.Drawing.Point(153, 48);
            this.SpeedVMax.Name = "SpeedVMax";
            this.SpeedVMax.TabIndex = 5;
            this.SpeedVMax.Text = "-/-";
            // 
            // label27
            // 
            this.label27.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point(3, 70);
            this.label27.Name = "label27";
            this.label27.TabIndex = 6;
            this.label27.Text = "Temp. average (°C):";
            // 
            // PT1average
            // 
            this.PT1average.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.PT1average.AutoSize = true;
            this.PT1average.Location = new System.Drawing.Point(153, 70);
            this.PT1average.Name = "PT1average";
            this.PT1average.TabIndex = 7;
            this.PT1average.Text = "-/-";
            // 
            // LoggerFW
            // 
            this.LoggerFW.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.LoggerFW.AutoSize = true;
            this.LoggerFW.Location = new System.Drawing.Point(3, 92);
            this.LoggerFW.Name = "LoggerFW";
            this.LoggerFW.TabIndex = 8;
            this.LoggerFW.Text = "Logger firmware:";
            // 
            // LoggerFWVersion
            // 
            this.LoggerFWVersion.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.LoggerFWVersion.AutoSize = true;
            this.LoggerFWVersion.Location = new System.Drawing.Point(153, 92);
            this.LoggerFWVersion.Name = "LoggerFWVersion";
            this.LoggerFWVersion.TabIndex = 9;
            this.LoggerFWVersion.Text = "-/-";
            // 
            // label41
            // 
            this.label41.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label41.AutoSize = true;
            this.label41.Location = new System.Drawing.Point(3, 114);
            this.label41.Name = "label41";
            this.label41.TabIndex = 10;
            this.label41.Text = "GNSS quality:";
            // 
            // QSPass
            // 
            this.QSPass.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.QSPass.AutoSize = true;
            this.QSPass.Location = new System.Drawing.Point(153, 114);
            this.QSPass.Name = "QSPass";
            this.QSPass.TabIndex = 11;
            this.QSPass.Text = "Pass/Fail";
            // 
            // label8
            // 
            this.label8.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(3, 136);
            this.label8.Name = "label8";
            this.label8.TabIndex = 12;
            this.label8.Text = "Checkpoints:";
            // 
            // QSCheck
            // 
            this.QSCheck.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.QSCheck.AutoSize = true;
            this.QSCheck.Location = new System.Drawing.Point(153, 136);
            this.QSCheck.Name = "QSCheck";
            this.QSCheck.TabIndex = 13;
            this.QSCheck.Text = "Pass/Fail";
            // 
            // singleFileMessagesGroup
            // 
            this.singleFileMessagesGroup.Controls.Add(this.SysLog);
            this.singleFileMessagesGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileMessagesGroup.Location = new System.Drawing.Point(693, 3);
            this.singleFileMessagesGroup.Name = "singleFileMessagesGroup";
            this.singleFileMessagesGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileMessagesGroup.TabIndex = 1;
            this.singleFileMessagesGroup.Text = "Messages";
            // 
            // SysLog
            // 
            this.SysLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.SysLog.Location = new System.Drawing.Point(3, 16);
            this.SysLog.Name = "SysLog";
            this.SysLog.ReadOnly = true;
            this.SysLog.Size = new System.Drawing.Size(678, 168);
            this.SysLog.TabIndex = 0;
            this.SysLog.Text = "";
            // 
            // singleFileVersionsGroup
            // 
            this.singleFileVersionsGroup.Controls.Add(this.singleFileVersionsTextBox);
            this.singleFileVersionsGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileVersionsGroup.Location = new System.Drawing.Point(3, 196);
            this.singleFileVersionsGroup.Name = "singleFileVersionsGroup";
            this.singleFileVersionsGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileVersionsGroup.TabIndex = 2;
            this.singleFileVersionsGroup.Text = "Versions";
            // 
            // singleFileVersionsTextBox
            // 
            this.singleFileVersionsTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileVersionsTextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFileVersionsTextBox.Multiline = true;
            this.singleFileVersionsTextBox.Name = "singleFileVersionsTextBox";
            this.singleFileVersionsTextBox.ReadOnly = true;
            this.singleFileVersionsTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFileVersionsTextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFileVersionsTextBox.TabIndex = 0;
            this.singleFileVersionsTextBox.WordWrap = false;
            // 
            // singleFileImuGroup
            // 
            this.singleFileImuGroup.Controls.Add(this.singleFileImuTextBox);
            this.singleFileImuGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileImuGroup.Location = new System.Drawing.Point(693, 196);
            this.singleFileImuGroup.Name = "singleFileImuGroup";
            this.singleFileImuGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileImuGroup.TabIndex = 3;
            this.singleFileImuGroup.Text = "IMU";
            // 
            // singleFileImuTextBox
            // 
            this.singleFileImuTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileImuTextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFileImuTextBox.Multiline = true;
            this.singleFileImuTextBox.Name = "singleFileImuTextBox";
            this.singleFileImuTextBox.ReadOnly = true;
            this.singleFileImuTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFileImuTextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFileImuTextBox.TabIndex = 0;
            this.singleFileImuTextBox.WordWrap = false;
            // 
            // singleFilePt100Group
            // 
            this.singleFilePt100Group.Controls.Add(this.singleFilePt100TextBox);
            this.singleFilePt100Group.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFilePt100Group.Location = new System.Drawing.Point(3, 389);
            this.singleFilePt100Group.Name = "singleFilePt100Group";
            this.singleFilePt100Group.Size = new System.Drawing.Size(684, 187);
            this.singleFilePt100Group.TabIndex = 4;
            this.singleFilePt100Group.Text = "PT100";
            // 
            // singleFilePt100TextBox
            // 
            this.singleFilePt100TextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFilePt100TextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFilePt100TextBox.Multiline = true;
            this.singleFilePt100TextBox.Name = "singleFilePt100TextBox";
            this.singleFilePt100TextBox.ReadOnly = true;
            this.singleFilePt100TextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFilePt100TextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFilePt100TextBox.TabIndex = 0;
            this.singleFilePt100TextBox.WordWrap = false;
            // 
            // singleFileAnalogGroup
            // 
            this.singleFileAnalogGroup.Controls.Add(this.singleFileAnalogTextBox);
            this.singleFileAnalogGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileAnalogGroup.Location = new System.Drawing.Point(693, 389);
            this.singleFileAnalogGroup.Name = "singleFileAnalogGroup";
            this.singleFileAnalogGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileAnalogGroup.TabIndex = 5;
            this.singleFileAnalogGroup.Text = "Analog";
            // 
            // singleFileAnalogTextBox
            // 
            this.singleFileAnalogTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileAnalogTextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFileAnalogTextBox.Multiline = true;
            this.singleFileAnalogTextBox.Name = "singleFileAnalogTextBox";
            this.singleFileAnalogTextBox.ReadOnly = true;
            this.singleFileAnalogTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFileAnalogTextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFileAnalogTextBox.TabIndex = 0;
            this.singleFileAnalogTextBox.WordWrap = false;
            // 
            // singleFileDwoGroup
            // 
            this.singleFileDwoGroup.Controls.Add(this.singleFileDwoTextBox);
            this.singleFileDwoGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileDwoGroup.Location = new System.Drawing.Point(3, 582);
            this.singleFileDwoGroup.Name = "singleFileDwoGroup";
            this.singleFileDwoGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileDwoGroup.TabIndex = 6;
            this.singleFileDwoGroup.Text = "DWO";
            // 
            // singleFileDwoTextBox
            // 
            this.singleFileDwoTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileDwoTextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFileDwoTextBox.Multiline = true;
            this.singleFileDwoTextBox.Name = "singleFileDwoTextBox";
            this.singleFileDwoTextBox.ReadOnly = true;
            this.singleFileDwoTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFileDwoTextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFileDwoTextBox.TabIndex = 0;
            this.singleFileDwoTextBox.WordWrap = false;
            // 
            // singleFileDebugGroup
            // 
            this.singleFileDebugGroup.Controls.Add(this.singleFileDebugTextBox);
            this.singleFileDebugGroup.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileDebugGroup.Location = new System.Drawing.Point(693, 582);
            this.singleFileDebugGroup.Name = "singleFileDebugGroup";
            this.singleFileDebugGroup.Size = new System.Drawing.Size(684, 187);
            this.singleFileDebugGroup.TabIndex = 7;
            this.singleFileDebugGroup.Text = "Debug ($GNTXT)";
            // 
            // singleFileDebugTextBox
            // 
            this.singleFileDebugTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.singleFileDebugTextBox.Location = new System.Drawing.Point(3, 16);
            this.singleFileDebugTextBox.Multiline = true;
            this.singleFileDebugTextBox.Name = "singleFileDebugTextBox";
            this.singleFileDebugTextBox.ReadOnly = true;
            this.singleFileDebugTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.singleFileDebugTextBox.Size = new System.Drawing.Size(678, 168);
            this.singleFileDebugTextBox.TabIndex = 0;
            this.singleFileDebugTextBox.WordWrap = false;
            // 
            // tabPage2
            // 
            this.tabPage2.Controls.Add(this.label91);
            this.tabPage2.Controls.Add(this.MapItemColor);
            this.tabPage2.Controls.Add(this.ShowGaps);
            this.tabPage2.Controls.Add(this.label92);
            this.tabPage2.Controls.Add(this.gmap);
            this.tabPage2.Location = new System.Drawing.Point(4, 22);
            this.tabPage2.Name = "tabPage2";
            this.tabPage2.Padding = new System.Windows.Forms.Padding(3, 36, 3, 3);
            this.tabPage2.Size = new System.Drawing.Size(1392, 816);
            this.tabPage2.TabIndex = 2;
            this.tabPage2.Text = "Route map";
            this.tabPage2.UseVisualStyleBackColor = true;
            // 
            // label91
            // 
            this.label91.AutoSize = true;
            this.label91.Location = new System.Drawing.Point(6, 12);
            this.label91.Name = "label91";
            this.label91.TabIndex = 0;
            this.label91.Text = "Route colour:";
            // 
            // MapItemColor
            // 
            this.MapItemColor.FormattingEnabled = true;
            this.MapItemColor.Items.AddRange(new object[] {
                        "Speed",
                        "Acc-X",
                        "Acc-Y",
                        "Acc-Z",
                        "Temp"});
            this.MapItemColor.Location = new System.Drawing.Point(90, 8);
            this.MapItemColor.Name = "MapItemColor";
            this.MapItemColor.Size = new System.Drawing.Size(120, 21);
            this.MapItemColor.TabIndex = 1;
            // 
            // ShowGaps
            // 
            this.ShowGaps.AutoSize = true;
            this.ShowGaps.Location = new System.Drawing.Point(230, 10);
            this.ShowGaps.Name = "ShowGaps";
            this.ShowGaps.TabIndex = 2;
            this.ShowGaps.Text = "Show GNSS gaps";
            this.ShowGaps.UseVisualStyleBackColor = true;
            this.ShowGaps.CheckedChanged += new System.EventHandler(this.ShowGaps_CheckedChanged);
            // 
            // label92
            // 
            this.label92.AutoSize = true;
            this.label92.Location = new System.Drawing.Point(360, 12);
            this.label92.Name = "label92";
            this.label92.TabIndex = 3;
            this.label92.Text = "Colour and gaps apply the next time the route is drawn.";
            // 
            // gmap
            // 
            this.gmap.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gmap.Location = new System.Drawing.Point(3, 36);
            this.gmap.Name = "gmap";
            this.gmap.Size = new System.Drawing.Size(1386, 777);
            this.gmap.TabIndex = 4;
            // 
            // tabPage3
            // 
            this.tabPage3.Controls.Add(this.GraphTab);
            this.tabPage3.Location = new System.Drawing.Point(4, 22);
            this.tabPage3.Name = "tabPage3";
            this.tabPage3.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage3.Size = new System.Drawing.Size(1392, 816);
            this.tabPage3.TabIndex = 3;
            this.tabPage3.Text = "Graphs";
            this.tabPage3.UseVisualStyleBackColor = true;
            // 
            // GraphTab
            // 
            this.GraphTab.Controls.Add(this.GraphTabVelocityList);
            this.GraphTab.Controls.Add(this.GraphTabDSN);
            this.GraphTab.Controls.Add(this.GraphTabPT1x);
            this.GraphTab.Controls.Add(this.GraphTabHeatmap);
            this.GraphTab.Controls.Add(this.GraphTabEval);
            this.GraphTab.Controls.Add(this.GraphTabSpeedHistogram);
            this.GraphTab.Controls.Add(this.GraphTabIMULong);
            this.GraphTab.Controls.Add(this.GraphTabIMULat);
            this.GraphTab.Controls.Add(this.GraphTabAnalog);
            this.GraphTab.Dock = System.Windows.Forms.DockStyle.Fill;
            this.GraphTab.Location = new System.Drawing.Point(3, 3);
            this.GraphTab.Name = "GraphTab";
            this.GraphTab.SelectedIndex = 0;
            this.GraphTab.Size = new System.Drawing.Size(1386, 810);
            this.GraphTab.TabIndex = 0;
            // 
            // GraphTabVelocityList
            // 
            this.GraphTabVelocityList.Controls.Add(this.ChartVlist);
            this.GraphTabVelocityList.Location = new System.Drawing.Point(4, 22);
            this.GraphTabVelocityList.Name = "GraphTabVelocityList";
            this.GraphTabVelocityList.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabVelocityList.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabVelocityList.TabIndex = 0;
            this.GraphTabVelocityList.Text = "Velocity";
            this.GraphTabVelocityList.UseVisualStyleBackColor = true;
            // 
            // ChartVlist
            // 
            this.ChartVlist.ChartAreas.Add(chartArea1);
            this.ChartVlist.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartVlist.Location = new System.Drawing.Point(3, 3);
            this.ChartVlist.Name = "ChartVlist";
            this.ChartVlist.Size = new System.Drawing.Size(1372, 778);
            this.ChartVlist.TabIndex = 0;
            // 
            // GraphTabDSN
            // 
            this.GraphTabDSN.Controls.Add(this.ChartDSN);
            this.GraphTabDSN.Location = new System.Drawing.Point(4, 22);
            this.GraphTabDSN.Name = "GraphTabDSN";
            this.GraphTabDSN.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabDSN.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabDSN.TabIndex = 1;
            this.GraphTabDSN.Text = "G-Vector";
            this.GraphTabDSN.UseVisualStyleBackColor = true;
            // 
            // ChartDSN
            // 
            this.ChartDSN.ChartAreas.Add(chartArea2);
            this.ChartDSN.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartDSN.Location = new System.Drawing.Point(3, 3);
            this.ChartDSN.Name = "ChartDSN";
            this.ChartDSN.Size = new System.Drawing.Size(1372, 778);
            this.ChartDSN.TabIndex = 0;
            // 
            // GraphTabPT1x
            // 
            this.GraphTabPT1x.Controls.Add(this.ChartPT1list);
            this.GraphTabPT1x.Location = new System.Drawing.Point(4, 22);
            this.GraphTabPT1x.Name = "GraphTabPT1x";
            this.GraphTabPT1x.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabPT1x.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabPT1x.TabIndex = 2;
            this.GraphTabPT1x.Text = "Temperature";
            this.GraphTabPT1x.UseVisualStyleBackColor = true;
            // 
            // ChartPT1list
            // 
            this.ChartPT1list.ChartAreas.Add(chartArea3);
            this.ChartPT1list.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartPT1list.Location = new System.Drawing.Point(3, 3);
            this.ChartPT1list.Name = "ChartPT1list";
            this.ChartPT1list.Size = new System.Drawing.Size(1372, 778);
            this.ChartPT1list.TabIndex = 0;
            // 
            // GraphTabHeatmap
            // 
            this.GraphTabHeatmap.Location = new System.Drawing.Point(4, 22);
            this.GraphTabHeatmap.Name = "GraphTabHeatmap";
            this.GraphTabHeatmap.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabHeatmap.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabHeatmap.TabIndex = 3;
            this.GraphTabHeatmap.Text = "Heatmap";
            this.GraphTabHeatmap.UseVisualStyleBackColor = true;
            // 
            // GraphTabEval
            // 
            this.GraphTabEval.Location = new System.Drawing.Point(4, 22);
            this.GraphTabEval.Name = "GraphTabEval";
            this.GraphTabEval.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabEval.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabEval.TabIndex = 4;
            this.GraphTabEval.Text = "Evaluation";
            this.GraphTabEval.UseVisualStyleBackColor = true;
            // 
            // GraphTabSpeedHistogram
            // 
            this.GraphTabSpeedHistogram.Controls.Add(this.ChartVhisto);
            this.GraphTabSpeedHistogram.Location = new System.Drawing.Point(4, 22);
            this.GraphTabSpeedHistogram.Name = "GraphTabSpeedHistogram";
            this.GraphTabSpeedHistogram.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabSpeedHistogram.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabSpeedHistogram.TabIndex = 5;
            this.GraphTabSpeedHistogram.Text = "Speed Histogram";
            this.GraphTabSpeedHistogram.UseVisualStyleBackColor = true;
            // 
            // ChartVhisto
            // 
            this.ChartVhisto.ChartAreas.Add(chartArea4);
            this.ChartVhisto.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartVhisto.Location = new System.Drawing.Point(3, 3);
            this.ChartVhisto.Name = "ChartVhisto";
            this.ChartVhisto.Size = new System.Drawing.Size(1372, 778);
            this.ChartVhisto.TabIndex = 0;
            // 
            // GraphTabIMULong
            // 
            this.GraphTabIMULong.Controls.Add(this.ChartIMUlong);
            this.GraphTabIMULong.Location = new System.Drawing.Point(4, 22);
            this.GraphTabIMULong.Name = "GraphTabIMULong";
            this.GraphTabIMULong.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabIMULong.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabIMULong.TabIndex = 6;
            this.GraphTabIMULong.Text = "IMU Long";
            this.GraphTabIMULong.UseVisualStyleBackColor = true;
            // 
            // ChartIMUlong
            // 
            this.ChartIMUlong.ChartAreas.Add(chartArea5);
            this.ChartIMUlong.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartIMUlong.Location = new System.Drawing.Point(3, 3);
            this.ChartIMUlong.Name = "ChartIMUlong";
            this.ChartIMUlong.Size = new System.Drawing.Size(1372, 778);
            this.ChartIMUlong.TabIndex = 0;
            // 
            // GraphTabIMULat
            // 
            this.GraphTabIMULat.Controls.Add(this.ChartIMUlat);
            this.GraphTabIMULat.Location = new System.Drawing.Point(4, 22);
            this.GraphTabIMULat.Name = "GraphTabIMULat";
            this.GraphTabIMULat.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabIMULat.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabIMULat.TabIndex = 7;
            this.GraphTabIMULat.Text = "IMU Lat";
            this.GraphTabIMULat.UseVisualStyleBackColor = true;
            // 
            // ChartIMUlat
            // 
            this.ChartIMUlat.ChartAreas.Add(chartArea6);
            this.ChartIMUlat.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartIMUlat.Location = new System.Drawing.Point(3, 3);
            this.ChartIMUlat.Name = "ChartIMUlat";
            this.ChartIMUlat.Size = new System.Drawing.Size(1372, 778);
            this.ChartIMUlat.TabIndex = 0;
            // 
            // GraphTabAnalog
            // 
            this.GraphTabAnalog.Location = new System.Drawing.Point(4, 22);
            this.GraphTabAnalog.Name = "GraphTabAnalog";
            this.GraphTabAnalog.Padding = new System.Windows.Forms.Padding(3);
            this.GraphTabAnalog.Size = new System.Drawing.Size(1378, 784);
            this.GraphTabAnalog.TabIndex = 8;
            this.GraphTabAnalog.Text = "Analog";
            this.GraphTabAnalog.UseVisualStyleBackColor = true;
            // 
            // dataqualtiy
            // 
            this.dataqualtiy.Controls.Add(this.label22);
            this.dataqualtiy.Controls.Add(this.label24);
            this.dataqualtiy.Controls.Add(this.GPSCountLabel);
            this.dataqualtiy.Controls.Add(this.GPScounts);
            this.dataqualtiy.Controls.Add(this.label3);
            this.dataqualtiy.Controls.Add(this.label2);
            this.dataqualtiy.Controls.Add(this.GPScountNoFix);
            this.dataqualtiy.Controls.Add(this.label4);
            this.dataqualtiy.Controls.Add(this.label9);
            this.dataqualtiy.Controls.Add(this.GNSSgap);
            this.dataqualtiy.Controls.Add(this.label10);
            this.dataqualtiy.Controls.Add(this.label25);
            this.dataqualtiy.Controls.Add(this.label21);
            this.dataqualtiy.Controls.Add(this.IMUcounts);
            this.dataqualtiy.Controls.Add(this.label7);
            this.dataqualtiy.Controls.Add(this.label19);
            this.dataqualtiy.Controls.Add(this.PT1xCounts);
            this.dataqualtiy.Controls.Add(this.label18);
            this.dataqualtiy.Controls.Add(this.label47);
            this.dataqualtiy.Controls.Add(this.PT1xError);
            this.dataqualtiy.Controls.Add(this.label49);
            this.dataqualtiy.Controls.Add(this.label37);
            this.dataqualtiy.Controls.Add(this.label38);
            this.dataqualtiy.Controls.Add(this.QSscore);
            this.dataqualtiy.Controls.Add(this.label40);
            this.dataqualtiy.Controls.Add(this.label39);
            this.dataqualtiy.Controls.Add(this.label26);
            this.dataqualtiy.Controls.Add(this.label34);
            this.dataqualtiy.Location = new System.Drawing.Point(4, 22);
            this.dataqualtiy.Name = "dataqualtiy";
            this.dataqualtiy.Padding = new System.Windows.Forms.Padding(3);
            this.dataqualtiy.Size = new System.Drawing.Size(1392, 816);
            this.dataqualtiy.TabIndex = 4;
            this.dataqualtiy.Text = "Data Quality";
            this.dataqualtiy.UseVisualStyleBackColor = true;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label22.Location = new System.Drawing.Point(20, 20);
            this.label22.Name = "label22";
            this.label22.TabIndex = 0;
            this.label22.Text = "Data quality of the last analysis";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label24.Location = new System.Drawing.Point(20, 50);
            this.label24.Name = "label24";
            this.label24.TabIndex = 1;
            this.label24.Text = "GNSS";
            // 
            // GPSCountLabel
            // 
            this.GPSCountLabel.AutoSize = true;
            this.GPSCountLabel.Location = new System.Drawing.Point(40, 75);
            this.GPSCountLabel.Name = "GPSCountLabel";
            this.GPSCountLabel.TabIndex = 2;
            this.GPSCountLabel.Text = "Positions with fix:";
            // 
            // GPScounts
            // 
            this.GPScounts.AutoSize = true;
            this.GPScounts.Location = new System.Drawing.Point(220, 75);
            this.GPScounts.Name = "GPScounts";
            this.GPScounts.TabIndex = 3;
            this.GPScounts.Text = "-/-";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(320, 75);
            this.label3.Name = "label3";
            this.label3.TabIndex = 4;
            this.label3.Text = "samples";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(40, 100);
            this.label2.Name = "label2";
            this.label2.TabIndex = 5;
            this.label2.Text = "Positions without fix:";
            // 
            // GPScountNoFix
            // 
            this.GPScountNoFix.AutoSize = true;
            this.GPScountNoFix.Location = new System.Drawing.Point(220, 100);
            this.GPScountNoFix.Name = "GPScountNoFix";
            this.GPScountNoFix.TabIndex = 6;
            this.GPScountNoFix.Text = "-/-";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(320, 100);
            this.label4.Name = "label4";
            this.label4.TabIndex = 7;
            this.label4.Text = "samples";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(40, 125);
            this.label9.Name = "label9";
            this.label9.TabIndex = 8;
            this.label9.Text = "Distance in gaps:";
            // 
            // GNSSgap
            // 
            this.GNSSgap.AutoSize = true;
            this.GNSSgap.Location = new System.Drawing.Point(220, 125);
            this.GNSSgap.Name = "GNSSgap";
            this.GNSSgap.TabIndex = 9;
            this.GNSSgap.Text = "-/-";
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(320, 125);
            this.label10.Name = "label10";
            this.label10.TabIndex = 10;
            this.label10.Text = "m";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label25.Location = new System.Drawing.Point(20, 160);
            this.label25.Name = "label25";
            this.label25.TabIndex = 11;
            this.label25.Text = "IMU and temperature";
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point(40, 185);
            this.label21.Name = "label21";
            this.label21.TabIndex = 12;
            this.label21.Text = "IMU samples:";
            // 
            // IMUcounts
            // 
            this.IMUcounts.AutoSize = true;
            this.IMUcounts.Location = new System.Drawing.Point(220, 185);
            this.IMUcounts.Name = "IMUcounts";
            this.IMUcounts.TabIndex = 13;
            this.IMUcounts.Text = "-/-";
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(320, 185);
            this.label7.Name = "label7";
            this.label7.TabIndex = 14;
            this.label7.Text = "samples";
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point(40, 210);
            this.label19.Name = "label19";
            this.label19.TabIndex = 15;
            this.label19.Text = "PT100 samples:";
            // 
            // PT1xCounts
            // 
            this.PT1xCounts.AutoSize = true;
            this.PT1xCounts.Location = new System.Drawing.Point(220, 210);
            this.PT1xCounts.Name = "PT1xCounts";
            this.PT1xCounts.TabIndex = 16;
            this.PT1xCounts.Text = "-/-";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point(320, 210);
            this.label18.Name = "label18";
            this.label18.TabIndex = 17;
            this.label18.Text = "samples";
            // 
            // label47
            // 
            this.label47.AutoSize = true;
            this.label47.Location = new System.Drawing.Point(40, 235);
            this.label47.Name = "label47";
            this.label47.TabIndex = 18;
            this.label47.Text = "PT100 read errors:";
            // 
            // PT1xError
            // 
            this.PT1xError.AutoSize = true;
            this.PT1xError.Location = new System.Drawing.Point(220, 235);
            this.PT1xError.Name = "PT1xError";
            this.PT1xError.TabIndex = 19;
            this.PT1xError.Text = "-/-";
            // 
            // label49
            // 
            this.label49.AutoSize = true;
            this.label49.Location = new System.Drawing.Point(320, 235);
            this.label49.Name = "label49";
            this.label49.TabIndex = 20;
            this.label49.Text = "records";
            // 
            // label37
            // 
            this.label37.AutoSize = true;
            this.label37.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label37.Location = new System.Drawing.Point(20, 270);
            this.label37.Name = "label37";
            this.label37.TabIndex = 21;
            this.label37.Text = "Quality score";
            // 
            // label38
            // 
            this.label38.AutoSize = true;
            this.label38.Location = new System.Drawing.Point(40, 295);
            this.label38.Name = "label38";
            this.label38.TabIndex = 22;
            this.label38.Text = "QS score:";
            // 
            // QSscore
            // 
            this.QSscore.AutoSize = true;
            this.QSscore.Location = new System.Drawing.Point(220, 295);
            this.QSscore.Name = "QSscore";
            this.QSscore.TabIndex = 23;
            this.QSscore.Text = "-/-";
            // 
            // label40
            // 
            this.label40.AutoSize = true;
            this.label40.Location = new System.Drawing.Point(320, 295);
            this.label40.Name = "label40";
            this.label40.TabIndex = 24;
            this.label40.Text = "%";
            // 
            // label39
            // 
            this.label39.AutoSize = true;
            this.label39.Location = new System.Drawing.Point(40, 320);
            this.label39.Name = "label39";
            this.label39.TabIndex = 25;
            this.label39.Text = "Share of the driven distance outside GNSS gaps; above 90 % counts as Pass.";
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point(20, 360);
            this.label26.Name = "label26";
            this.label26.TabIndex = 26;
            this.label26.Text = "The values are filled in by the last analysis of a file or data set.";
            // 
            // label34
            // 
            this.label34.AutoSize = true;
            this.label34.Location = new System.Drawing.Point(20, 385);
            this.label34.Name = "label34";
            this.label34.TabIndex = 27;
            this.label34.Text = "-/- means that no value is available yet.";
            // 
            // checkpoints
            // 
            this.checkpoints.Controls.Add(this.label43);
            this.checkpoints.Controls.Add(this.richTextBox1);
            this.checkpoints.Controls.Add(this.button1);
            this.checkpoints.Controls.Add(this.button2);
            this.checkpoints.Controls.Add(this.checkBox1);
            this.checkpoints.Controls.Add(this.LinkHelpCheck);
            this.checkpoints.Controls.Add(this.label44);
            this.checkpoints.Controls.Add(this.label45);
            this.checkpoints.Location = new System.Drawing.Point(4, 22);
            this.checkpoints.Name = "checkpoints";
            this.checkpoints.Padding = new System.Windows.Forms.Padding(3);
            this.checkpoints.Size = new System.Drawing.Size(1392, 816);
            this.checkpoints.TabIndex = 5;
            this.checkpoints.Text = "Checkpoints";
            this.checkpoints.UseVisualStyleBackColor = true;
            // 
            // label43
            // 
            this.label43.AutoSize = true;
            this.label43.Location = new System.Drawing.Point(6, 9);
            this.label43.Name = "label43";
            this.label43.TabIndex = 0;
            this.label43.Text = "Checkpoints, one per line: Name, Latitude, Longitude (decimal point)";
            // 
            // richTextBox1
            // 
            this.richTextBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.richTextBox1.Location = new System.Drawing.Point(6, 30);
            this.richTextBox1.Name = "richTextBox1";
            this.richTextBox1.Size = new System.Drawing.Size(600, 520);
            this.richTextBox1.TabIndex = 1;
            this.richTextBox1.Text = "";
            this.richTextBox1.TextChanged += new System.EventHandler(this.richTextBox1_TextChanged);
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(620, 30);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(140, 23);
            this.button1.TabIndex = 2;
            this.button1.Text = "Load checkpoints...";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(620, 59);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(140, 23);
            this.button2.TabIndex = 3;
            this.button2.Text = "Save checkpoints...";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // checkBox1
            // 
            this.checkBox1.AutoSize = true;
            this.checkBox1.Location = new System.Drawing.Point(620, 95);
            this.checkBox1.Name = "checkBox1";
            this.checkBox1.TabIndex = 4;
            this.checkBox1.Text = "Load the last checkpoint file when this tab opens";
            this.checkBox1.UseVisualStyleBackColor = true;
            this.checkBox1.CheckedChanged += new System.EventHandler(this.checkBox1_CheckedChanged);
            // 
            // LinkHelpCheck
            // 
            this.LinkHelpCheck.AutoSize = true;
            this.LinkHelpCheck.Location = new System.Drawing.Point(620, 125);
            this.LinkHelpCheck.Name = "LinkHelpCheck";
            this.LinkHelpCheck.TabIndex = 5;
            this.LinkHelpCheck.TabStop = true;
            this.LinkHelpCheck.Text = "Help on checkpoints";
            this.LinkHelpCheck.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkHelpCheck_LinkClicked);
            // 
            // label44
            // 
            this.label44.AutoSize = true;
            this.label44.Location = new System.Drawing.Point(620, 160);
            this.label44.Name = "label44";
            this.label44.TabIndex = 6;
            this.label44.Text = "Example: Gate A, 48.1234, 11.5678";
            // 
            // label45
            // 
            this.label45.AutoSize = true;
            this.label45.Location = new System.Drawing.Point(620, 185);
            this.label45.Name = "label45";
            this.label45.TabIndex = 7;
            this.label45.Text = "After an analysis each checkpoint is reported as OK or FAIL in the system log.";
            // 
            // ReportOutput
            // 
            this.ReportOutput.Controls.Add(this.label13);
            this.ReportOutput.Controls.Add(this.label63);
            this.ReportOutput.Controls.Add(this.PDFHeadline);
            this.ReportOutput.Controls.Add(this.label64);
            this.ReportOutput.Controls.Add(this.PDFnotes);
            this.ReportOutput.Controls.Add(this.label65);
            this.ReportOutput.Controls.Add(this.SaveMaps);
            this.ReportOutput.Controls.Add(this.SaveVelocity);
            this.ReportOutput.Controls.Add(this.SaveTemperature);
            this.ReportOutput.Controls.Add(this.SaveGVector);
            this.ReportOutput.Controls.Add(this.SaveSpeed);
            this.ReportOutput.Controls.Add(this.SaveIMUlong);
            this.ReportOutput.Controls.Add(this.SaveIMUlat);
            this.ReportOutput.Controls.Add(this.SaveHeatmap);
            this.ReportOutput.Controls.Add(this.SaveEvaluation);
            this.ReportOutput.Controls.Add(this.SaveDatasetInfo);
            this.ReportOutput.Controls.Add(this.SavePDF);
            this.ReportOutput.Controls.Add(this.label66);
            this.ReportOutput.Location = new System.Drawing.Point(4, 22);
            this.ReportOutput.Name = "ReportOutput";
            this.ReportOutput.Padding = new System.Windows.Forms.Padding(3);
            this.ReportOutput.Size = new System.Drawing.Size(1392, 816);
            this.ReportOutput.TabIndex = 6;
            this.ReportOutput.Text = "Report";
            this.ReportOutput.UseVisualStyleBackColor = true;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label13.Location = new System.Drawing.Point(14, 14);
            this.label13.Name = "label13";
            this.label13.TabIndex = 0;
            this.label13.Text = "PDF report";
            // 
            // label63
            // 
            this.label63.AutoSize = true;
            this.label63.Location = new System.Drawing.Point(14, 44);
            this.label63.Name = "label63";
            this.label63.TabIndex = 1;
            this.label63.Text = "Headline:";
            // 
            // PDFHeadline
            // 
            this.PDFHeadline.Location = new System.Drawing.Point(100, 41);
            this.PDFHeadline.Name = "PDFHeadline";
            this.PDFHeadline.Size = new System.Drawing.Size(500, 20);
            this.PDFHeadline.TabIndex = 2;
            // 
            // label64
            // 
            this.label64.AutoSize = true;
            this.label64.Location = new System.Drawing.Point(14, 72);
            this.label64.Name = "label64";
            this.label64.TabIndex = 3;
            this.label64.Text = "Notes:";
            // 
            // PDFnotes
            // 
            this.PDFnotes.Location = new System.Drawing.Point(100, 70);
            this.PDFnotes.Name = "PDFnotes";
            this.PDFnotes.Size = new System.Drawing.Size(500, 150);
            this.PDFnotes.TabIndex = 4;
            this.PDFnotes.Text = "";
            // 
            // label65
            // 
            this.label65.AutoSize = true;
            this.label65.Location = new System.Drawing.Point(640, 44);
            this.label65.Name = "label65";
            this.label65.TabIndex = 5;
            this.label65.Text = "Include in the report:";
            // 
            // SaveMaps
            // 
            this.SaveMaps.AutoSize = true;
            this.SaveMaps.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveMaps.Checked = true;
            this.SaveMaps.Location = new System.Drawing.Point(640, 68);
            this.SaveMaps.Name = "SaveMaps";
            this.SaveMaps.TabIndex = 6;
            this.SaveMaps.Text = "Route map";
            this.SaveMaps.UseVisualStyleBackColor = true;
            // 
            // SaveVelocity
            // 
            this.SaveVelocity.AutoSize = true;
            this.SaveVelocity.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveVelocity.Checked = true;
            this.SaveVelocity.Location = new System.Drawing.Point(640, 92);
            this.SaveVelocity.Name = "SaveVelocity";
            this.SaveVelocity.TabIndex = 7;
            this.SaveVelocity.Text = "Velocity";
            this.SaveVelocity.UseVisualStyleBackColor = true;
            // 
            // SaveTemperature
            // 
            this.SaveTemperature.AutoSize = true;
            this.SaveTemperature.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveTemperature.Checked = true;
            this.SaveTemperature.Location = new System.Drawing.Point(640, 116);
            this.SaveTemperature.Name = "SaveTemperature";
            this.SaveTemperature.TabIndex = 8;
            this.SaveTemperature.Text = "Temperature";
            this.SaveTemperature.UseVisualStyleBackColor = true;
            // 
            // SaveGVector
            // 
            this.SaveGVector.AutoSize = true;
            this.SaveGVector.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveGVector.Checked = true;
            this.SaveGVector.Location = new System.Drawing.Point(640, 140);
            this.SaveGVector.Name = "SaveGVector";
            this.SaveGVector.TabIndex = 9;
            this.SaveGVector.Text = "G-Vector";
            this.SaveGVector.UseVisualStyleBackColor = true;
            // 
            // SaveSpeed
            // 
            this.SaveSpeed.AutoSize = true;
            this.SaveSpeed.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveSpeed.Checked = true;
            this.SaveSpeed.Location = new System.Drawing.Point(640, 164);
            this.SaveSpeed.Name = "SaveSpeed";
            this.SaveSpeed.TabIndex = 10;
            this.SaveSpeed.Text = "Speed histogram";
            this.SaveSpeed.UseVisualStyleBackColor = true;
            // 
            // SaveIMUlong
            // 
            this.SaveIMUlong.AutoSize = true;
            this.SaveIMUlong.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveIMUlong.Checked = true;
            this.SaveIMUlong.Location = new System.Drawing.Point(640, 188);
            this.SaveIMUlong.Name = "SaveIMUlong";
            this.SaveIMUlong.TabIndex = 11;
            this.SaveIMUlong.Text = "IMU longitudinal";
            this.SaveIMUlong.UseVisualStyleBackColor = true;
            // 
            // SaveIMUlat
            // 
            this.SaveIMUlat.AutoSize = true;
            this.SaveIMUlat.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveIMUlat.Checked = true;
            this.SaveIMUlat.Location = new System.Drawing.Point(640, 212);
            this.SaveIMUlat.Name = "SaveIMUlat";
            this.SaveIMUlat.TabIndex = 12;
            this.SaveIMUlat.Text = "IMU lateral";
            this.SaveIMUlat.UseVisualStyleBackColor = true;
            // 
            // SaveHeatmap
            // 
            this.SaveHeatmap.AutoSize = true;
            this.SaveHeatmap.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveHeatmap.Checked = true;
            this.SaveHeatmap.Location = new System.Drawing.Point(640, 236);
            this.SaveHeatmap.Name = "SaveHeatmap";
            this.SaveHeatmap.TabIndex = 13;
            this.SaveHeatmap.Text = "Acceleration heatmap";
            this.SaveHeatmap.UseVisualStyleBackColor = true;
            // 
            // SaveEvaluation
            // 
            this.SaveEvaluation.AutoSize = true;
            this.SaveEvaluation.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveEvaluation.Checked = true;
            this.SaveEvaluation.Location = new System.Drawing.Point(640, 260);
            this.SaveEvaluation.Name = "SaveEvaluation";
            this.SaveEvaluation.TabIndex = 14;
            this.SaveEvaluation.Text = "Evaluation table";
            this.SaveEvaluation.UseVisualStyleBackColor = true;
            // 
            // SaveDatasetInfo
            // 
            this.SaveDatasetInfo.AutoSize = true;
            this.SaveDatasetInfo.CheckState = System.Windows.Forms.CheckState.Checked;
            this.SaveDatasetInfo.Checked = true;
            this.SaveDatasetInfo.Location = new System.Drawing.Point(640, 284);
            this.SaveDatasetInfo.Name = "SaveDatasetInfo";
            this.SaveDatasetInfo.TabIndex = 15;
            this.SaveDatasetInfo.Text = "Used data sets";
            this.SaveDatasetInfo.UseVisualStyleBackColor = true;
            // 
            // SavePDF
            // 
            this.SavePDF.Location = new System.Drawing.Point(100, 236);
            this.SavePDF.Name = "SavePDF";
            this.SavePDF.Size = new System.Drawing.Size(160, 30);
            this.SavePDF.TabIndex = 16;
            this.SavePDF.Text = "Save PDF report...";
            this.SavePDF.UseVisualStyleBackColor = true;
            this.SavePDF.Click += new System.EventHandler(this.SavePDF_Click);
            // 
            // label66
            // 
            this.label66.AutoSize = true;
            this.label66.Location = new System.Drawing.Point(270, 245);
            this.label66.Name = "label66";
            this.label66.TabIndex = 17;
            this.label66.Text = "The report uses the map and the graphs of the current analysis.";
            // 
            // DataExport
            // 
            this.DataExport.Controls.Add(this.exportSourceModePanel);
            this.DataExport.Controls.Add(this.label89);
            this.DataExport.Controls.Add(this.exportdir);
            this.DataExport.Controls.Add(this.FindExportDir);
            this.DataExport.Controls.Add(this.label90);
            this.DataExport.Controls.Add(this.exportSingleFilePath);
            this.DataExport.Controls.Add(this.selectExportFile);
            this.DataExport.Controls.Add(this.ExportList);
            this.DataExport.Controls.Add(this.exportIMU);
            this.DataExport.Controls.Add(this.exportGPS);
            this.DataExport.Controls.Add(this.ExportPT100);
            this.DataExport.Controls.Add(this.GroupFiles);
            this.DataExport.Controls.Add(this.radioButton1);
            this.DataExport.Controls.Add(this.radioButton2);
            this.DataExport.Controls.Add(this.button10);
            this.DataExport.Controls.Add(this.exportprogress);
            this.DataExport.Location = new System.Drawing.Point(4, 22);
            this.DataExport.Name = "DataExport";
            this.DataExport.Padding = new System.Windows.Forms.Padding(3);
            this.DataExport.Size = new System.Drawing.Size(1392, 816);
            this.DataExport.TabIndex = 7;
            this.DataExport.Text = "Data Export";
            this.DataExport.UseVisualStyleBackColor = true;
            // 
            // exportSourceModePanel
            // 
            this.exportSourceModePanel.Controls.Add(this.exportSingleFileMode);
            this.exportSourceModePanel.Controls.Add(this.exportSelectedFilesMode);
            this.exportSourceModePanel.Location = new System.Drawing.Point(14, 14);
            this.exportSourceModePanel.Name = "exportSourceModePanel";
            this.exportSourceModePanel.Size = new System.Drawing.Size(600, 32);
            this.exportSourceModePanel.TabIndex = 0;
            // 
            // exportSingleFileMode
            // 
            this.exportSingleFileMode.Appearance = System.Windows.Forms.Appearance.Button;
            this.exportSingleFileMode.AutoSize = true;
            this.exportSingleFileMode.Location = new System.Drawing.Point(3, 3);
            this.exportSingleFileMode.Name = "exportSingleFileMode";
            this.exportSingleFileMode.Size = new System.Drawing.Size(90, 23);
            this.exportSingleFileMode.TabIndex = 0;
            this.exportSingleFileMode.TabStop = true;
            this.exportSingleFileMode.Text = "1) Single file";
            this.exportSingleFileMode.UseVisualStyleBackColor = true;
            // 
            // exportSelectedFilesMode
            // 
            this.exportSelectedFilesMode.Appearance = System.Windows.Forms.Appearance.Button;
            this.exportSelectedFilesMode.AutoSize = true;
            this.exportSelectedFilesMode.Location = new System.Drawing.Point(99, 3);
            this.exportSelectedFilesMode.Name = "exportSelectedFilesMode";
            this.exportSelectedFilesMode.Size = new System.Drawing.Size(170, 23);
            this.exportSelectedFilesMode.TabIndex = 1;
            this.exportSelectedFilesMode.TabStop = true;
            this.exportSelectedFilesMode.Text = "2) Selected files in 'Data Set'";
            this.exportSelectedFilesMode.UseVisualStyleBackColor = true;
            // 
            // label89
            // 
            this.label89.AutoSize = true;
            this.label89.Location = new System.Drawing.Point(14, 60);
            this.label89.Name = "label89";
            this.label89.TabIndex = 1;
            this.label89.Text = "Target directory:";
            // 
            // exportdir
            // 
            this.exportdir.Location = new System.Drawing.Point(14, 78);
            this.exportdir.Name = "exportdir";
            this.exportdir.Size = new System.Drawing.Size(330, 20);
            this.exportdir.TabIndex = 2;
            // 
            // FindExportDir
            // 
            this.FindExportDir.Location = new System.Drawing.Point(350, 77);
            this.FindExportDir.Name = "FindExportDir";
            this.FindExportDir.Size = new System.Drawing.Size(90, 23);
            this.FindExportDir.TabIndex = 3;
            this.FindExportDir.Text = "Browse...";
            this.FindExportDir.UseVisualStyleBackColor = true;
            // 
            // label90
            // 
            this.label90.AutoSize = true;
            this.label90.Location = new System.Drawing.Point(459, 60);
            this.label90.Name = "label90";
            this.label90.TabIndex = 4;
            this.label90.Text = "Selected files in 'Data Set'";
            // 
            // exportSingleFilePath
            // 
            this.exportSingleFilePath.Location = new System.Drawing.Point(459, 78);
            this.exportSingleFilePath.Name = "exportSingleFilePath";
            this.exportSingleFilePath.Size = new System.Drawing.Size(450, 20);
            this.exportSingleFilePath.TabIndex = 5;
            // 
            // selectExportFile
            // 
            this.selectExportFile.Location = new System.Drawing.Point(915, 77);
            this.selectExportFile.Name = "selectExportFile";
            this.selectExportFile.Size = new System.Drawing.Size(90, 23);
            this.selectExportFile.TabIndex = 6;
            this.selectExportFile.Text = "Select file...";
            this.selectExportFile.UseVisualStyleBackColor = true;
            // 
            // ExportList
            // 
            this.ExportList.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.ExportList.Location = new System.Drawing.Point(459, 105);
            this.ExportList.Name = "ExportList";
            this.ExportList.ReadOnly = true;
            this.ExportList.Size = new System.Drawing.Size(546, 369);
            this.ExportList.TabIndex = 7;
            this.ExportList.Text = "";
            // 
            // exportIMU
            // 
            this.exportIMU.AutoSize = true;
            this.exportIMU.Location = new System.Drawing.Point(20, 322);
            this.exportIMU.Name = "exportIMU";
            this.exportIMU.TabIndex = 8;
            this.exportIMU.Text = "IMU";
            this.exportIMU.UseVisualStyleBackColor = true;
            // 
            // exportGPS
            // 
            this.exportGPS.AutoSize = true;
            this.exportGPS.Location = new System.Drawing.Point(20, 347);
            this.exportGPS.Name = "exportGPS";
            this.exportGPS.TabIndex = 9;
            this.exportGPS.Text = "GPS";
            this.exportGPS.UseVisualStyleBackColor = true;
            // 
            // ExportPT100
            // 
            this.ExportPT100.AutoSize = true;
            this.ExportPT100.Location = new System.Drawing.Point(20, 372);
            this.ExportPT100.Name = "ExportPT100";
            this.ExportPT100.TabIndex = 10;
            this.ExportPT100.Text = "PT100";
            this.ExportPT100.UseVisualStyleBackColor = true;
            // 
            // GroupFiles
            // 
            this.GroupFiles.AutoSize = true;
            this.GroupFiles.Location = new System.Drawing.Point(20, 397);
            this.GroupFiles.Name = "GroupFiles";
            this.GroupFiles.TabIndex = 11;
            this.GroupFiles.Text = "Group files";
            this.GroupFiles.UseVisualStyleBackColor = true;
            // 
            // radioButton1
            // 
            this.radioButton1.AutoSize = true;
            this.radioButton1.Location = new System.Drawing.Point(20, 430);
            this.radioButton1.Name = "radioButton1";
            this.radioButton1.TabIndex = 12;
            this.radioButton1.TabStop = true;
            this.radioButton1.Text = "Comma (,)";
            this.radioButton1.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            this.radioButton2.AutoSize = true;
            this.radioButton2.Location = new System.Drawing.Point(140, 430);
            this.radioButton2.Name = "radioButton2";
            this.radioButton2.TabIndex = 13;
            this.radioButton2.TabStop = true;
            this.radioButton2.Text = "Semicolon (;)";
            this.radioButton2.UseVisualStyleBackColor = true;
            // 
            // button10
            // 
            this.button10.Location = new System.Drawing.Point(20, 460);
            this.button10.Name = "button10";
            this.button10.Size = new System.Drawing.Size(160, 30);
            this.button10.TabIndex = 14;
            this.button10.Text = "Start Export";
            this.button10.UseVisualStyleBackColor = true;
            // 
            // exportprogress
            // 
            this.exportprogress.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.exportprogress.Location = new System.Drawing.Point(14, 495);
            this.exportprogress.Name = "exportprogress";
            this.exportprogress.Size = new System.Drawing.Size(991, 20);
            this.exportprogress.TabIndex = 15;
            // 
            // Devices
            // 
            this.Devices.Controls.Add(this.tabControl2);
            this.Devices.Location = new System.Drawing.Point(4, 22);
            this.Devices.Name = "Devices";
            this.Devices.Padding = new System.Windows.Forms.Padding(3);
            this.Devices.Size = new System.Drawing.Size(1392, 816);
            this.Devices.TabIndex = 8;
            this.Devices.Text = "Devices";
            this.Devices.UseVisualStyleBackColor = true;
            // 
            // tabControl2
            // 
            this.tabControl2.Controls.Add(this.tabPage1);
            this.tabControl2.Controls.Add(this.tabPage4);
            this.tabControl2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabControl2.Location = new System.Drawing.Point(3, 3);
            this.tabControl2.Name = "tabControl2";
            this.tabControl2.SelectedIndex = 0;
            this.tabControl2.Size = new System.Drawing.Size(1386, 810);
            this.tabControl2.TabIndex = 0;
            // 
            // tabPage1
            // 
            this.tabPage1.Controls.Add(this.btnSave_Click);
            this.tabPage1.Controls.Add(this.button3);
            this.tabPage1.Controls.Add(this.label48);
            this.tabPage1.Controls.Add(this.localpathX);
            this.tabPage1.Controls.Add(this.dataGridViewDevices);
            this.tabPage1.Location = new System.Drawing.Point(4, 22);
            this.tabPage1.Name = "tabPage1";
            this.tabPage1.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage1.Size = new System.Drawing.Size(1378, 784);
            this.tabPage1.TabIndex = 0;
            this.tabPage1.Text = "Device list";
            this.tabPage1.UseVisualStyleBackColor = true;
            // 
            // btnSave_Click
            // 
            this.btnSave_Click.Location = new System.Drawing.Point(6, 6);
            this.btnSave_Click.Name = "btnSave_Click";
            this.btnSave_Click.Size = new System.Drawing.Size(120, 23);
            this.btnSave_Click.TabIndex = 0;
            this.btnSave_Click.Text = "Save devices";
            this.btnSave_Click.UseVisualStyleBackColor = true;
            this.btnSave_Click.Click += new System.EventHandler(this.btnSave_Click_Click);
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(132, 6);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(120, 23);
            this.button3.TabIndex = 1;
            this.button3.Text = "Remove device";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // label48
            // 
            this.label48.AutoSize = true;
            this.label48.Location = new System.Drawing.Point(270, 11);
            this.label48.Name = "label48";
            this.label48.TabIndex = 2;
            this.label48.Text = "Local path:";
            // 
            // localpathX
            // 
            this.localpathX.Location = new System.Drawing.Point(340, 8);
            this.localpathX.Name = "localpathX";
            this.localpathX.Size = new System.Drawing.Size(400, 20);
            this.localpathX.TabIndex = 3;
            // 
            // dataGridViewDevices
            // 
            this.dataGridViewDevices.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            // Devices come from UDP or devices.xml, not from a new row.
            this.dataGridViewDevices.AllowUserToAddRows = false;
            this.dataGridViewDevices.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridViewDevices.Location = new System.Drawing.Point(6, 35);
            this.dataGridViewDevices.Name = "dataGridViewDevices";
            this.dataGridViewDevices.Size = new System.Drawing.Size(1366, 743);
            this.dataGridViewDevices.TabIndex = 4;
            // 
            // tabPage4
            // 
            this.tabPage4.Location = new System.Drawing.Point(4, 22);
            this.tabPage4.Name = "tabPage4";
            this.tabPage4.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage4.Size = new System.Drawing.Size(1378, 784);
            this.tabPage4.TabIndex = 1;
            this.tabPage4.Text = "Orientation";
            this.tabPage4.UseVisualStyleBackColor = true;
            // 
            // tabPage5
            // 
            this.tabPage5.Controls.Add(this.label67);
            this.tabPage5.Controls.Add(this.selectedfile);
            this.tabPage5.Controls.Add(this.FileListTextBox);
            this.tabPage5.Location = new System.Drawing.Point(4, 22);
            this.tabPage5.Name = "tabPage5";
            this.tabPage5.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage5.Size = new System.Drawing.Size(1392, 816);
            this.tabPage5.TabIndex = 9;
            this.tabPage5.Text = "Files";
            this.tabPage5.UseVisualStyleBackColor = true;
            // 
            // label67
            // 
            this.label67.AutoSize = true;
            this.label67.Location = new System.Drawing.Point(6, 9);
            this.label67.Name = "label67";
            this.label67.TabIndex = 0;
            this.label67.Text = "Files of the current selection:";
            // 
            // selectedfile
            // 
            this.selectedfile.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.selectedfile.Location = new System.Drawing.Point(6, 30);
            this.selectedfile.Name = "selectedfile";
            this.selectedfile.Size = new System.Drawing.Size(1380, 16);
            this.selectedfile.TabIndex = 1;
            this.selectedfile.Text = "Selected file:";
            // 
            // FileListTextBox
            // 
            this.FileListTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.FileListTextBox.Location = new System.Drawing.Point(6, 52);
            this.FileListTextBox.Name = "FileListTextBox";
            this.FileListTextBox.ReadOnly = true;
            this.FileListTextBox.Size = new System.Drawing.Size(1380, 758);
            this.FileListTextBox.TabIndex = 2;
            this.FileListTextBox.Text = "";
            // 
            // ToolSettings
            // 
            this.ToolSettings.Controls.Add(this.label53);
            this.ToolSettings.Controls.Add(this.datastoragepath);
            this.ToolSettings.Controls.Add(this.ChangeDir);
            this.ToolSettings.Controls.Add(this.Restart);
            this.ToolSettings.Controls.Add(this.DebugONOFF);
            this.ToolSettings.Controls.Add(this.removecache);
            this.ToolSettings.Controls.Add(this.temperatureChartSourcesGroup);
            this.ToolSettings.Controls.Add(this.label52);
            this.ToolSettings.Controls.Add(this.label5);
            this.ToolSettings.Controls.Add(this.label16);
            this.ToolSettings.Controls.Add(this.linkLabel1);
            this.ToolSettings.Controls.Add(this.label50);
            this.ToolSettings.Controls.Add(this.label51);
            this.ToolSettings.Location = new System.Drawing.Point(4, 22);
            this.ToolSettings.Name = "ToolSettings";
            this.ToolSettings.Padding = new System.Windows.Forms.Padding(3);
            this.ToolSettings.Size = new System.Drawing.Size(1392, 816);
            this.ToolSettings.TabIndex = 10;
            this.ToolSettings.Text = "Tool Settings";
            this.ToolSettings.UseVisualStyleBackColor = true;
            // 
            // label53
            // 
            this.label53.AutoSize = true;
            this.label53.Location = new System.Drawing.Point(14, 14);
            this.label53.Name = "label53";
            this.label53.TabIndex = 0;
            this.label53.Text = "Data storage path:";
            // 
            // datastoragepath
            // 
            this.datastoragepath.Location = new System.Drawing.Point(14, 34);
            this.datastoragepath.Name = "datastoragepath";
            this.datastoragepath.Size = new System.Drawing.Size(450, 20);
            this.datastoragepath.TabIndex = 1;
            this.datastoragepath.TextChanged += new System.EventHandler(this.datastoragepath_TextChanged);
            // 
            // ChangeDir
            // 
            this.ChangeDir.Location = new System.Drawing.Point(470, 32);
            this.ChangeDir.Name = "ChangeDir";
            this.ChangeDir.Size = new System.Drawing.Size(90, 23);
            this.ChangeDir.TabIndex = 2;
            this.ChangeDir.Text = "Browse...";
            this.ChangeDir.UseVisualStyleBackColor = true;
            this.ChangeDir.Click += new System.EventHandler(this.ChangeDir_Click);
            // 
            // Restart
            // 
            this.Restart.Location = new System.Drawing.Point(566, 32);
            this.Restart.Name = "Restart";
            this.Restart.Size = new System.Drawing.Size(90, 23);
            this.Restart.TabIndex = 3;
            this.Restart.Text = "Restart";
            this.Restart.UseVisualStyleBackColor = true;
            this.Restart.Visible = false;
            this.Restart.Click += new System.EventHandler(this.Form1_Load);
            // 
            // DebugONOFF
            // 
            this.DebugONOFF.AutoSize = true;
            this.DebugONOFF.Location = new System.Drawing.Point(14, 70);
            this.DebugONOFF.Name = "DebugONOFF";
            this.DebugONOFF.TabIndex = 4;
            this.DebugONOFF.Text = "Debug output";
            this.DebugONOFF.UseVisualStyleBackColor = true;
            this.DebugONOFF.CheckedChanged += new System.EventHandler(this.DebugONOFF_CheckedChanged);
            // 
            // removecache
            // 
            this.removecache.AutoSize = true;
            this.removecache.Location = new System.Drawing.Point(14, 95);
            this.removecache.Name = "removecache";
            this.removecache.TabIndex = 5;
            this.removecache.Text = "Ignore cached info files (rescan all files)";
            this.removecache.UseVisualStyleBackColor = true;
            // 
            // temperatureChartSourcesGroup
            // 
            this.temperatureChartSourcesGroup.Controls.Add(this.temperatureSourceAuto);
            this.temperatureChartSourcesGroup.Controls.Add(this.temperatureSourceMax);
            this.temperatureChartSourcesGroup.Controls.Add(this.temperatureSourceAdc);
            this.temperatureChartSourcesGroup.Location = new System.Drawing.Point(14, 246);
            this.temperatureChartSourcesGroup.Name = "temperatureChartSourcesGroup";
            this.temperatureChartSourcesGroup.Size = new System.Drawing.Size(550, 96);
            this.temperatureChartSourcesGroup.TabIndex = 6;
            this.temperatureChartSourcesGroup.Text = "Temperature chart sources";
            // 
            // temperatureSourceAuto
            // 
            this.temperatureSourceAuto.AutoSize = true;
            this.temperatureSourceAuto.Location = new System.Drawing.Point(12, 22);
            this.temperatureSourceAuto.Name = "temperatureSourceAuto";
            this.temperatureSourceAuto.TabIndex = 0;
            this.temperatureSourceAuto.Text = "Auto";
            this.temperatureSourceAuto.UseVisualStyleBackColor = true;
            // 
            // temperatureSourceMax
            // 
            this.temperatureSourceMax.AutoSize = true;
            this.temperatureSourceMax.Location = new System.Drawing.Point(12, 45);
            this.temperatureSourceMax.Name = "temperatureSourceMax";
            this.temperatureSourceMax.TabIndex = 1;
            this.temperatureSourceMax.Text = "0x56 (MAX31865)";
            this.temperatureSourceMax.UseVisualStyleBackColor = true;
            // 
            // temperatureSourceAdc
            // 
            this.temperatureSourceAdc.AutoSize = true;
            this.temperatureSourceAdc.Location = new System.Drawing.Point(12, 68);
            this.temperatureSourceAdc.Name = "temperatureSourceAdc";
            this.temperatureSourceAdc.TabIndex = 2;
            this.temperatureSourceAdc.Text = "0x4F (ADC)";
            this.temperatureSourceAdc.UseVisualStyleBackColor = true;
            // 
            // label52
            // 
            this.label52.AutoSize = true;
            this.label52.Location = new System.Drawing.Point(14, 430);
            this.label52.Name = "label52";
            this.label52.TabIndex = 7;
            this.label52.Text = "Licence:";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(80, 430);
            this.label5.Name = "label5";
            this.label5.TabIndex = 8;
            this.label5.Text = "Free version, valid until 01.04.2027.";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(700, 14);
            this.label16.Name = "label16";
            this.label16.TabIndex = 9;
            this.label16.Text = "Documentation:";
            // 
            // linkLabel1
            // 
            this.linkLabel1.AutoSize = true;
            this.linkLabel1.Location = new System.Drawing.Point(790, 14);
            this.linkLabel1.Name = "linkLabel1";
            this.linkLabel1.TabIndex = 10;
            this.linkLabel1.TabStop = true;
            this.linkLabel1.Text = "https://docs.example/user-guide#tool-settings";
            this.linkLabel1.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.LinkLabel_LinkClicked);
            // 
            // label50
            // 
            this.label50.AutoSize = true;
            this.label50.Location = new System.Drawing.Point(700, 40);
            this.label50.Name = "label50";
            this.label50.TabIndex = 11;
            this.label50.Text = "The data storage path holds the log files and dataoverview.xml.";
            // 
            // label51
            // 
            this.label51.AutoSize = true;
            this.label51.Location = new System.Drawing.Point(700, 62);
            this.label51.Name = "label51";
            this.label51.TabIndex = 12;
            this.label51.Text = "A new path is saved as soon as the folder exists.";
            // 
            // DataOverview
            // 
            this.DataOverview.Controls.Add(this.label55);
            this.DataOverview.Controls.Add(this.label56);
            this.DataOverview.Controls.Add(this.filterJob);
            this.DataOverview.Controls.Add(this.label57);
            this.DataOverview.Controls.Add(this.filterSet);
            this.DataOverview.Controls.Add(this.label58);
            this.DataOverview.Controls.Add(this.filterDriver);
            this.DataOverview.Controls.Add(this.label60);
            this.DataOverview.Controls.Add(this.filterDate);
            this.DataOverview.Controls.Add(this.applyFilter);
            this.DataOverview.Controls.Add(this.clearFilter);
            this.DataOverview.Controls.Add(this.label59);
            this.DataOverview.Controls.Add(this.label54);
            this.DataOverview.Controls.Add(this.Fillwith);
            this.DataOverview.Controls.Add(this.fill);
            this.DataOverview.Controls.Add(this.DelRow);
            this.DataOverview.Controls.Add(this.label61);
            this.DataOverview.Controls.Add(this.updatedata);
            this.DataOverview.Controls.Add(this.createMap);
            this.DataOverview.Controls.Add(this.label62);
            this.DataOverview.Controls.Add(this.button4);
            this.DataOverview.Controls.Add(this.button5);
            this.DataOverview.Controls.Add(this.dataOverviewGrid);
            this.DataOverview.Location = new System.Drawing.Point(4, 22);
            this.DataOverview.Name = "DataOverview";
            this.DataOverview.Padding = new System.Windows.Forms.Padding(3);
            this.DataOverview.Size = new System.Drawing.Size(1392, 816);
            this.DataOverview.TabIndex = 11;
            this.DataOverview.Text = "Data Overview";
            this.DataOverview.UseVisualStyleBackColor = true;
            // 
            // label55
            // 
            this.label55.AutoSize = true;
            this.label55.Location = new System.Drawing.Point(6, 9);
            this.label55.Name = "label55";
            this.label55.TabIndex = 0;
            this.label55.Text = "Filter:";
            // 
            // label56
            // 
            this.label56.AutoSize = true;
            this.label56.Location = new System.Drawing.Point(60, 9);
            this.label56.Name = "label56";
            this.label56.TabIndex = 1;
            this.label56.Text = "Job";
            // 
            // filterJob
            // 
            this.filterJob.Location = new System.Drawing.Point(95, 6);
            this.filterJob.Name = "filterJob";
            this.filterJob.Size = new System.Drawing.Size(100, 20);
            this.filterJob.TabIndex = 2;
            // 
            // label57
            // 
            this.label57.AutoSize = true;
            this.label57.Location = new System.Drawing.Point(205, 9);
            this.label57.Name = "label57";
            this.label57.TabIndex = 3;
            this.label57.Text = "Set";
            // 
            // filterSet
            // 
            this.filterSet.Location = new System.Drawing.Point(235, 6);
            this.filterSet.Name = "filterSet";
            this.filterSet.Size = new System.Drawing.Size(100, 20);
            this.filterSet.TabIndex = 4;
            // 
            // label58
            // 
            this.label58.AutoSize = true;
            this.label58.Location = new System.Drawing.Point(345, 9);
            this.label58.Name = "label58";
            this.label58.TabIndex = 5;
            this.label58.Text = "Driver";
            // 
            // filterDriver
            // 
            this.filterDriver.Location = new System.Drawing.Point(390, 6);
            this.filterDriver.Name = "filterDriver";
            this.filterDriver.Size = new System.Drawing.Size(100, 20);
            this.filterDriver.TabIndex = 6;
            // 
            // label60
            // 
            this.label60.AutoSize = true;
            this.label60.Location = new System.Drawing.Point(500, 9);
            this.label60.Name = "label60";
            this.label60.TabIndex = 7;
            this.label60.Text = "Date";
            // 
            // filterDate
            // 
            this.filterDate.Location = new System.Drawing.Point(535, 6);
            this.filterDate.Name = "filterDate";
            this.filterDate.Size = new System.Drawing.Size(100, 20);
            this.filterDate.TabIndex = 8;
            // 
            // applyFilter
            // 
            this.applyFilter.Location = new System.Drawing.Point(645, 5);
            this.applyFilter.Name = "applyFilter";
            this.applyFilter.Size = new System.Drawing.Size(90, 23);
            this.applyFilter.TabIndex = 9;
            this.applyFilter.Text = "Apply filter";
            this.applyFilter.UseVisualStyleBackColor = true;
            this.applyFilter.Click += new System.EventHandler(this.applyFilter_Click);
            // 
            // clearFilter
            // 
            this.clearFilter.Location = new System.Drawing.Point(741, 5);
            this.clearFilter.Name = "clearFilter";
            this.clearFilter.Size = new System.Drawing.Size(90, 23);
            this.clearFilter.TabIndex = 10;
            this.clearFilter.Text = "Clear filter";
            this.clearFilter.UseVisualStyleBackColor = true;
            this.clearFilter.Click += new System.EventHandler(this.clearFilter_Click);
            // 
            // label59
            // 
            this.label59.AutoSize = true;
            this.label59.Location = new System.Drawing.Point(6, 38);
            this.label59.Name = "label59";
            this.label59.TabIndex = 11;
            this.label59.Text = "Edit:";
            // 
            // label54
            // 
            this.label54.AutoSize = true;
            this.label54.Location = new System.Drawing.Point(60, 38);
            this.label54.Name = "label54";
            this.label54.TabIndex = 12;
            this.label54.Text = "Fill with:";
            // 
            // Fillwith
            // 
            this.Fillwith.Location = new System.Drawing.Point(115, 35);
            this.Fillwith.Name = "Fillwith";
            this.Fillwith.Size = new System.Drawing.Size(120, 20);
            this.Fillwith.TabIndex = 13;
            // 
            // fill
            // 
            this.fill.Location = new System.Drawing.Point(241, 34);
            this.fill.Name = "fill";
            this.fill.Size = new System.Drawing.Size(60, 23);
            this.fill.TabIndex = 14;
            this.fill.Text = "Fill";
            this.fill.UseVisualStyleBackColor = true;
            this.fill.Click += new System.EventHandler(this.fill_Click);
            // 
            // DelRow
            // 
            this.DelRow.Location = new System.Drawing.Point(307, 34);
            this.DelRow.Name = "DelRow";
            this.DelRow.Size = new System.Drawing.Size(90, 23);
            this.DelRow.TabIndex = 15;
            this.DelRow.Text = "Delete rows";
            this.DelRow.UseVisualStyleBackColor = true;
            this.DelRow.Click += new System.EventHandler(this.DelRow_Click);
            // 
            // label61
            // 
            this.label61.AutoSize = true;
            this.label61.Location = new System.Drawing.Point(410, 38);
            this.label61.Name = "label61";
            this.label61.TabIndex = 16;
            this.label61.Text = "Data:";
            // 
            // updatedata
            // 
            this.updatedata.Location = new System.Drawing.Point(450, 34);
            this.updatedata.Name = "updatedata";
            this.updatedata.Size = new System.Drawing.Size(100, 23);
            this.updatedata.TabIndex = 17;
            this.updatedata.Text = "Update data";
            this.updatedata.UseVisualStyleBackColor = true;
            this.updatedata.Click += new System.EventHandler(this.button4_Click);
            // 
            // createMap
            // 
            this.createMap.Location = new System.Drawing.Point(556, 34);
            this.createMap.Name = "createMap";
            this.createMap.Size = new System.Drawing.Size(150, 23);
            this.createMap.TabIndex = 18;
            this.createMap.Text = "Create map and graphs";
            this.createMap.UseVisualStyleBackColor = true;
            this.createMap.Click += new System.EventHandler(this.createMap_Click);
            // 
            // label62
            // 
            this.label62.AutoSize = true;
            this.label62.Location = new System.Drawing.Point(720, 38);
            this.label62.Name = "label62";
            this.label62.TabIndex = 19;
            this.label62.Text = "List:";
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(760, 34);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(90, 23);
            this.button4.TabIndex = 20;
            this.button4.Text = "Save list";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click_1);
            // 
            // button5
            // 
            this.button5.Location = new System.Drawing.Point(856, 34);
            this.button5.Name = "button5";
            this.button5.Size = new System.Drawing.Size(90, 23);
            this.button5.TabIndex = 21;
            this.button5.Text = "Clear list";
            this.button5.UseVisualStyleBackColor = true;
            this.button5.Click += new System.EventHandler(this.button5_Click);
            // 
            // dataOverviewGrid
            // 
            this.dataOverviewGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.dataOverviewGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataOverviewGrid.Location = new System.Drawing.Point(6, 64);
            this.dataOverviewGrid.Name = "dataOverviewGrid";
            this.dataOverviewGrid.Size = new System.Drawing.Size(1380, 746);
            this.dataOverviewGrid.TabIndex = 22;
            // 
            // GarleraIntern
            // 
            this.GarleraIntern.Controls.Add(this.label70);
            this.GarleraIntern.Controls.Add(this.staticcal);
            this.GarleraIntern.Controls.Add(this.dynamiccal);
            this.GarleraIntern.Controls.Add(this.label68);
            this.GarleraIntern.Controls.Add(this.GPSUniqueID);
            this.GarleraIntern.Controls.Add(this.label69);
            this.GarleraIntern.Controls.Add(this.GPSUniID);
            this.GarleraIntern.Controls.Add(this.label80);
            this.GarleraIntern.Controls.Add(this.testdate);
            this.GarleraIntern.Controls.Add(this.label82);
            this.GarleraIntern.Controls.Add(this.testtime);
            this.GarleraIntern.Controls.Add(this.label79);
            this.GarleraIntern.Controls.Add(this.testduration);
            this.GarleraIntern.Controls.Add(this.label76);
            this.GarleraIntern.Controls.Add(this.gpsrateHz);
            this.GarleraIntern.Controls.Add(this.label72);
            this.GarleraIntern.Controls.Add(this.TimeToFix);
            this.GarleraIntern.Controls.Add(this.label85);
            this.GarleraIntern.Controls.Add(this.AverSat);
            this.GarleraIntern.Controls.Add(this.label77);
            this.GarleraIntern.Controls.Add(this.label75);
            this.GarleraIntern.Controls.Add(this.centerLAT);
            this.GarleraIntern.Controls.Add(this.label74);
            this.GarleraIntern.Controls.Add(this.centerLON);
            this.GarleraIntern.Controls.Add(this.label71);
            this.GarleraIntern.Controls.Add(this.MaxDevfromHome);
            this.GarleraIntern.Controls.Add(this.label73);
            this.GarleraIntern.Controls.Add(this.AverDevfromHome);
            this.GarleraIntern.Controls.Add(this.label81);
            this.GarleraIntern.Controls.Add(this.Withinrange);
            this.GarleraIntern.Controls.Add(this.label78);
            this.GarleraIntern.Controls.Add(this.label84);
            this.GarleraIntern.Controls.Add(this.AverGap);
            this.GarleraIntern.Controls.Add(this.label87);
            this.GarleraIntern.Controls.Add(this.label83);
            this.GarleraIntern.Controls.Add(this.DynMaxGap);
            this.GarleraIntern.Controls.Add(this.label88);
            this.GarleraIntern.Controls.Add(this.label86);
            this.GarleraIntern.Controls.Add(this.DynTravelDist);
            this.GarleraIntern.Controls.Add(this.button6);
            this.GarleraIntern.Controls.Add(this.button7);
            this.GarleraIntern.Controls.Add(this.button8);
            this.GarleraIntern.Controls.Add(this.updateNinox);
            this.GarleraIntern.Controls.Add(this.tabControl1);
            this.GarleraIntern.Location = new System.Drawing.Point(4, 22);
            this.GarleraIntern.Name = "GarleraIntern";
            this.GarleraIntern.Padding = new System.Windows.Forms.Padding(3);
            this.GarleraIntern.Size = new System.Drawing.Size(1392, 816);
            this.GarleraIntern.TabIndex = 12;
            this.GarleraIntern.Text = "Intern";
            this.GarleraIntern.UseVisualStyleBackColor = true;
            // 
            // label70
            // 
            this.label70.AutoSize = true;
            this.label70.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label70.Location = new System.Drawing.Point(14, 14);
            this.label70.Name = "label70";
            this.label70.TabIndex = 0;
            this.label70.Text = "GPS calibration";
            // 
            // staticcal
            // 
            this.staticcal.AutoSize = true;
            this.staticcal.Location = new System.Drawing.Point(14, 40);
            this.staticcal.Name = "staticcal";
            this.staticcal.TabIndex = 1;
            this.staticcal.Text = "Static test";
            this.staticcal.UseVisualStyleBackColor = true;
            // 
            // dynamiccal
            // 
            this.dynamiccal.AutoSize = true;
            this.dynamiccal.Location = new System.Drawing.Point(120, 40);
            this.dynamiccal.Name = "dynamiccal";
            this.dynamiccal.TabIndex = 2;
            this.dynamiccal.Text = "Dynamic test";
            this.dynamiccal.UseVisualStyleBackColor = true;
            // 
            // label68
            // 
            this.label68.AutoSize = true;
            this.label68.Location = new System.Drawing.Point(14, 70);
            this.label68.Name = "label68";
            this.label68.TabIndex = 3;
            this.label68.Text = "GPS unique ID:";
            // 
            // GPSUniqueID
            // 
            this.GPSUniqueID.AutoSize = true;
            this.GPSUniqueID.Location = new System.Drawing.Point(160, 70);
            this.GPSUniqueID.Name = "GPSUniqueID";
            this.GPSUniqueID.TabIndex = 4;
            this.GPSUniqueID.Text = "-/-";
            // 
            // label69
            // 
            this.label69.AutoSize = true;
            this.label69.Location = new System.Drawing.Point(14, 92);
            this.label69.Name = "label69";
            this.label69.TabIndex = 5;
            this.label69.Text = "GPS ID (report folder):";
            // 
            // GPSUniID
            // 
            this.GPSUniID.AutoSize = true;
            this.GPSUniID.Location = new System.Drawing.Point(160, 92);
            this.GPSUniID.Name = "GPSUniID";
            this.GPSUniID.TabIndex = 6;
            this.GPSUniID.Text = "-/-";
            // 
            // label80
            // 
            this.label80.AutoSize = true;
            this.label80.Location = new System.Drawing.Point(14, 114);
            this.label80.Name = "label80";
            this.label80.TabIndex = 7;
            this.label80.Text = "Test date:";
            // 
            // testdate
            // 
            this.testdate.AutoSize = true;
            this.testdate.Location = new System.Drawing.Point(160, 114);
            this.testdate.Name = "testdate";
            this.testdate.TabIndex = 8;
            this.testdate.Text = "-/-";
            // 
            // label82
            // 
            this.label82.AutoSize = true;
            this.label82.Location = new System.Drawing.Point(14, 136);
            this.label82.Name = "label82";
            this.label82.TabIndex = 9;
            this.label82.Text = "Test time:";
            // 
            // testtime
            // 
            this.testtime.AutoSize = true;
            this.testtime.Location = new System.Drawing.Point(160, 136);
            this.testtime.Name = "testtime";
            this.testtime.TabIndex = 10;
            this.testtime.Text = "-/-";
            // 
            // label79
            // 
            this.label79.AutoSize = true;
            this.label79.Location = new System.Drawing.Point(14, 158);
            this.label79.Name = "label79";
            this.label79.TabIndex = 11;
            this.label79.Text = "Test duration:";
            // 
            // testduration
            // 
            this.testduration.AutoSize = true;
            this.testduration.Location = new System.Drawing.Point(160, 158);
            this.testduration.Name = "testduration";
            this.testduration.TabIndex = 12;
            this.testduration.Text = "-/-";
            // 
            // label76
            // 
            this.label76.AutoSize = true;
            this.label76.Location = new System.Drawing.Point(14, 180);
            this.label76.Name = "label76";
            this.label76.TabIndex = 13;
            this.label76.Text = "Data rate:";
            // 
            // gpsrateHz
            // 
            this.gpsrateHz.AutoSize = true;
            this.gpsrateHz.Location = new System.Drawing.Point(160, 180);
            this.gpsrateHz.Name = "gpsrateHz";
            this.gpsrateHz.TabIndex = 14;
            this.gpsrateHz.Text = "-/-";
            // 
            // label72
            // 
            this.label72.AutoSize = true;
            this.label72.Location = new System.Drawing.Point(14, 202);
            this.label72.Name = "label72";
            this.label72.TabIndex = 15;
            this.label72.Text = "Time to fix:";
            // 
            // TimeToFix
            // 
            this.TimeToFix.AutoSize = true;
            this.TimeToFix.Location = new System.Drawing.Point(160, 202);
            this.TimeToFix.Name = "TimeToFix";
            this.TimeToFix.TabIndex = 16;
            this.TimeToFix.Text = "-/-";
            // 
            // label85
            // 
            this.label85.AutoSize = true;
            this.label85.Location = new System.Drawing.Point(14, 224);
            this.label85.Name = "label85";
            this.label85.TabIndex = 17;
            this.label85.Text = "Aver. satellites:";
            // 
            // AverSat
            // 
            this.AverSat.AutoSize = true;
            this.AverSat.Location = new System.Drawing.Point(160, 224);
            this.AverSat.Name = "AverSat";
            this.AverSat.TabIndex = 18;
            this.AverSat.Text = "-/-";
            // 
            // label77
            // 
            this.label77.AutoSize = true;
            this.label77.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label77.Location = new System.Drawing.Point(14, 256);
            this.label77.Name = "label77";
            this.label77.TabIndex = 19;
            this.label77.Text = "Static test";
            // 
            // label75
            // 
            this.label75.AutoSize = true;
            this.label75.Location = new System.Drawing.Point(14, 280);
            this.label75.Name = "label75";
            this.label75.TabIndex = 20;
            this.label75.Text = "Center latitude:";
            // 
            // centerLAT
            // 
            this.centerLAT.AutoSize = true;
            this.centerLAT.Location = new System.Drawing.Point(160, 280);
            this.centerLAT.Name = "centerLAT";
            this.centerLAT.TabIndex = 21;
            this.centerLAT.Text = "-/-";
            // 
            // label74
            // 
            this.label74.AutoSize = true;
            this.label74.Location = new System.Drawing.Point(14, 302);
            this.label74.Name = "label74";
            this.label74.TabIndex = 22;
            this.label74.Text = "Center longitude:";
            // 
            // centerLON
            // 
            this.centerLON.AutoSize = true;
            this.centerLON.Location = new System.Drawing.Point(160, 302);
            this.centerLON.Name = "centerLON";
            this.centerLON.TabIndex = 23;
            this.centerLON.Text = "-/-";
            // 
            // label71
            // 
            this.label71.AutoSize = true;
            this.label71.Location = new System.Drawing.Point(14, 324);
            this.label71.Name = "label71";
            this.label71.TabIndex = 24;
            this.label71.Text = "Max. deviation:";
            // 
            // MaxDevfromHome
            // 
            this.MaxDevfromHome.AutoSize = true;
            this.MaxDevfromHome.Location = new System.Drawing.Point(160, 324);
            this.MaxDevfromHome.Name = "MaxDevfromHome";
            this.MaxDevfromHome.TabIndex = 25;
            this.MaxDevfromHome.Text = "-/-";
            // 
            // label73
            // 
            this.label73.AutoSize = true;
            this.label73.Location = new System.Drawing.Point(14, 346);
            this.label73.Name = "label73";
            this.label73.TabIndex = 26;
            this.label73.Text = "Aver. deviation:";
            // 
            // AverDevfromHome
            // 
            this.AverDevfromHome.AutoSize = true;
            this.AverDevfromHome.Location = new System.Drawing.Point(160, 346);
            this.AverDevfromHome.Name = "AverDevfromHome";
            this.AverDevfromHome.TabIndex = 27;
            this.AverDevfromHome.Text = "-/-";
            // 
            // label81
            // 
            this.label81.AutoSize = true;
            this.label81.Location = new System.Drawing.Point(14, 368);
            this.label81.Name = "label81";
            this.label81.TabIndex = 28;
            this.label81.Text = "Within range:";
            // 
            // Withinrange
            // 
            this.Withinrange.AutoSize = true;
            this.Withinrange.Location = new System.Drawing.Point(160, 368);
            this.Withinrange.Name = "Withinrange";
            this.Withinrange.TabIndex = 29;
            this.Withinrange.Text = "-/-";
            // 
            // label78
            // 
            this.label78.AutoSize = true;
            this.label78.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label78.Location = new System.Drawing.Point(14, 400);
            this.label78.Name = "label78";
            this.label78.TabIndex = 30;
            this.label78.Text = "Dynamic test";
            // 
            // label84
            // 
            this.label84.AutoSize = true;
            this.label84.Location = new System.Drawing.Point(14, 424);
            this.label84.Name = "label84";
            this.label84.TabIndex = 31;
            this.label84.Text = "Aver. gap:";
            // 
            // AverGap
            // 
            this.AverGap.AutoSize = true;
            this.AverGap.Location = new System.Drawing.Point(160, 424);
            this.AverGap.Name = "AverGap";
            this.AverGap.TabIndex = 32;
            this.AverGap.Text = "-/-";
            // 
            // label87
            // 
            this.label87.AutoSize = true;
            this.label87.Location = new System.Drawing.Point(215, 424);
            this.label87.Name = "label87";
            this.label87.TabIndex = 33;
            this.label87.Text = "m";
            // 
            // label83
            // 
            this.label83.AutoSize = true;
            this.label83.Location = new System.Drawing.Point(14, 446);
            this.label83.Name = "label83";
            this.label83.TabIndex = 34;
            this.label83.Text = "Max. gap:";
            // 
            // DynMaxGap
            // 
            this.DynMaxGap.AutoSize = true;
            this.DynMaxGap.Location = new System.Drawing.Point(160, 446);
            this.DynMaxGap.Name = "DynMaxGap";
            this.DynMaxGap.TabIndex = 35;
            this.DynMaxGap.Text = "-/-";
            // 
            // label88
            // 
            this.label88.AutoSize = true;
            this.label88.Location = new System.Drawing.Point(215, 446);
            this.label88.Name = "label88";
            this.label88.TabIndex = 36;
            this.label88.Text = "m";
            // 
            // label86
            // 
            this.label86.AutoSize = true;
            this.label86.Location = new System.Drawing.Point(14, 468);
            this.label86.Name = "label86";
            this.label86.TabIndex = 37;
            this.label86.Text = "Travel distance (m):";
            // 
            // DynTravelDist
            // 
            this.DynTravelDist.AutoSize = true;
            this.DynTravelDist.Location = new System.Drawing.Point(160, 468);
            this.DynTravelDist.Name = "DynTravelDist";
            this.DynTravelDist.TabIndex = 38;
            this.DynTravelDist.Text = "-/-";
            // 
            // button6
            // 
            this.button6.Location = new System.Drawing.Point(14, 505);
            this.button6.Name = "button6";
            this.button6.Size = new System.Drawing.Size(180, 23);
            this.button6.TabIndex = 39;
            this.button6.Text = "Save static test report";
            this.button6.UseVisualStyleBackColor = true;
            this.button6.Click += new System.EventHandler(this.button6_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(200, 505);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(180, 23);
            this.button7.TabIndex = 40;
            this.button7.Text = "Save dynamic test report";
            this.button7.UseVisualStyleBackColor = true;
            // 
            // button8
            // 
            this.button8.Location = new System.Drawing.Point(14, 534);
            this.button8.Name = "button8";
            this.button8.Size = new System.Drawing.Size(180, 23);
            this.button8.TabIndex = 41;
            this.button8.Text = "Not in use";
            this.button8.UseVisualStyleBackColor = true;
            // 
            // updateNinox
            // 
            this.updateNinox.Location = new System.Drawing.Point(200, 534);
            this.updateNinox.Name = "updateNinox";
            this.updateNinox.Size = new System.Drawing.Size(180, 23);
            this.updateNinox.TabIndex = 42;
            this.updateNinox.Text = "Update Ninox";
            this.updateNinox.UseVisualStyleBackColor = true;
            // 
            // tabControl1
            // 
            this.tabControl1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tabControl1.Controls.Add(this.tabPage6);
            this.tabControl1.Controls.Add(this.tabPage7);
            this.tabControl1.Controls.Add(this.tabPage8);
            this.tabControl1.Controls.Add(this.tabPage9);
            this.tabControl1.Controls.Add(this.tabPage10);
            this.tabControl1.Controls.Add(this.tabPage11);
            this.tabControl1.Controls.Add(this.tabPage12);
            this.tabControl1.Location = new System.Drawing.Point(420, 14);
            this.tabControl1.Name = "tabControl1";
            this.tabControl1.SelectedIndex = 0;
            this.tabControl1.Size = new System.Drawing.Size(960, 790);
            this.tabControl1.TabIndex = 43;
            // 
            // tabPage6
            // 
            this.tabPage6.Controls.Add(this.ChartGPSCal);
            this.tabPage6.Location = new System.Drawing.Point(4, 22);
            this.tabPage6.Name = "tabPage6";
            this.tabPage6.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage6.Size = new System.Drawing.Size(952, 764);
            this.tabPage6.TabIndex = 0;
            this.tabPage6.Text = "Deviation (m)";
            this.tabPage6.UseVisualStyleBackColor = true;
            // 
            // ChartGPSCal
            // 
            this.ChartGPSCal.ChartAreas.Add(chartArea7);
            this.ChartGPSCal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ChartGPSCal.Location = new System.Drawing.Point(3, 3);
            this.ChartGPSCal.Name = "ChartGPSCal";
            this.ChartGPSCal.Size = new System.Drawing.Size(946, 758);
            this.ChartGPSCal.TabIndex = 0;
            // 
            // tabPage7
            // 
            this.tabPage7.Controls.Add(this.chart1);
            this.tabPage7.Location = new System.Drawing.Point(4, 22);
            this.tabPage7.Name = "tabPage7";
            this.tabPage7.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage7.Size = new System.Drawing.Size(952, 764);
            this.tabPage7.TabIndex = 1;
            this.tabPage7.Text = "Deviation / time";
            this.tabPage7.UseVisualStyleBackColor = true;
            // 
            // chart1
            // 
            this.chart1.ChartAreas.Add(chartArea8);
            this.chart1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart1.Location = new System.Drawing.Point(3, 3);
            this.chart1.Name = "chart1";
            this.chart1.Size = new System.Drawing.Size(946, 758);
            this.chart1.TabIndex = 0;
            // 
            // tabPage8
            // 
            this.tabPage8.Controls.Add(this.chart2);
            this.tabPage8.Location = new System.Drawing.Point(4, 22);
            this.tabPage8.Name = "tabPage8";
            this.tabPage8.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage8.Size = new System.Drawing.Size(952, 764);
            this.tabPage8.TabIndex = 2;
            this.tabPage8.Text = "Satellites histogram";
            this.tabPage8.UseVisualStyleBackColor = true;
            // 
            // chart2
            // 
            this.chart2.ChartAreas.Add(chartArea9);
            this.chart2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart2.Location = new System.Drawing.Point(3, 3);
            this.chart2.Name = "chart2";
            this.chart2.Size = new System.Drawing.Size(946, 758);
            this.chart2.TabIndex = 0;
            // 
            // tabPage9
            // 
            this.tabPage9.Controls.Add(this.chart3);
            this.tabPage9.Location = new System.Drawing.Point(4, 22);
            this.tabPage9.Name = "tabPage9";
            this.tabPage9.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage9.Size = new System.Drawing.Size(952, 764);
            this.tabPage9.TabIndex = 3;
            this.tabPage9.Text = "Satellites / time";
            this.tabPage9.UseVisualStyleBackColor = true;
            // 
            // chart3
            // 
            this.chart3.ChartAreas.Add(chartArea10);
            this.chart3.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart3.Location = new System.Drawing.Point(3, 3);
            this.chart3.Name = "chart3";
            this.chart3.Size = new System.Drawing.Size(946, 758);
            this.chart3.TabIndex = 0;
            // 
            // tabPage10
            // 
            this.tabPage10.Controls.Add(this.chart4);
            this.tabPage10.Location = new System.Drawing.Point(4, 22);
            this.tabPage10.Name = "tabPage10";
            this.tabPage10.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage10.Size = new System.Drawing.Size(952, 764);
            this.tabPage10.TabIndex = 4;
            this.tabPage10.Text = "Distance / time";
            this.tabPage10.UseVisualStyleBackColor = true;
            // 
            // chart4
            // 
            this.chart4.ChartAreas.Add(chartArea11);
            this.chart4.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart4.Location = new System.Drawing.Point(3, 3);
            this.chart4.Name = "chart4";
            this.chart4.Size = new System.Drawing.Size(946, 758);
            this.chart4.TabIndex = 0;
            // 
            // tabPage11
            // 
            this.tabPage11.Controls.Add(this.chart5);
            this.tabPage11.Location = new System.Drawing.Point(4, 22);
            this.tabPage11.Name = "tabPage11";
            this.tabPage11.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage11.Size = new System.Drawing.Size(952, 764);
            this.tabPage11.TabIndex = 5;
            this.tabPage11.Text = "GPS positions";
            this.tabPage11.UseVisualStyleBackColor = true;
            // 
            // chart5
            // 
            this.chart5.ChartAreas.Add(chartArea12);
            this.chart5.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart5.Location = new System.Drawing.Point(3, 3);
            this.chart5.Name = "chart5";
            this.chart5.Size = new System.Drawing.Size(946, 758);
            this.chart5.TabIndex = 0;
            // 
            // tabPage12
            // 
            this.tabPage12.Controls.Add(this.chart6);
            this.tabPage12.Location = new System.Drawing.Point(4, 22);
            this.tabPage12.Name = "tabPage12";
            this.tabPage12.Padding = new System.Windows.Forms.Padding(3);
            this.tabPage12.Size = new System.Drawing.Size(952, 764);
            this.tabPage12.TabIndex = 6;
            this.tabPage12.Text = "Chart 6";
            this.tabPage12.UseVisualStyleBackColor = true;
            // 
            // chart6
            // 
            this.chart6.ChartAreas.Add(chartArea13);
            this.chart6.Dock = System.Windows.Forms.DockStyle.Fill;
            this.chart6.Location = new System.Drawing.Point(3, 3);
            this.chart6.Name = "chart6";
            this.chart6.Size = new System.Drawing.Size(946, 758);
            this.chart6.TabIndex = 0;
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.FileName = "openFileDialog1";
            // 
            // directorySearcher1
            // 
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(1400, 900);
            this.Controls.Add(this.LicenseExpired);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.FileToOpen);
            this.Controls.Add(this.OpenHex);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.StopScanButton);
            this.Controls.Add(this.linkhelp);
            this.Controls.Add(this.CurrentScanFileLabel);
            this.Controls.Add(this.MainTabs);
            this.MinimumSize = new System.Drawing.Size(1024, 700);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "PelvaNix";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.MainTabs.ResumeLayout(false);
            this.SingleFile.ResumeLayout(false);
            this.singleFileOutputs.ResumeLayout(false);
            this.singleFileSummaryGroup.ResumeLayout(false);
            this.singleFileSummaryValues.ResumeLayout(false);
            this.singleFileSummaryValues.PerformLayout();
            this.singleFileMessagesGroup.ResumeLayout(false);
            this.singleFileVersionsGroup.ResumeLayout(false);
            this.singleFileImuGroup.ResumeLayout(false);
            this.singleFilePt100Group.ResumeLayout(false);
            this.singleFileAnalogGroup.ResumeLayout(false);
            this.singleFileDwoGroup.ResumeLayout(false);
            this.singleFileDebugGroup.ResumeLayout(false);
            this.tabPage2.ResumeLayout(false);
            this.tabPage2.PerformLayout();
            this.tabPage3.ResumeLayout(false);
            this.GraphTab.ResumeLayout(false);
            this.GraphTabVelocityList.ResumeLayout(false);
            this.GraphTabDSN.ResumeLayout(false);
            this.GraphTabPT1x.ResumeLayout(false);
            this.GraphTabSpeedHistogram.ResumeLayout(false);
            this.GraphTabIMULong.ResumeLayout(false);
            this.GraphTabIMULat.ResumeLayout(false);
            this.dataqualtiy.ResumeLayout(false);
            this.dataqualtiy.PerformLayout();
            this.checkpoints.ResumeLayout(false);
            this.checkpoints.PerformLayout();
            this.ReportOutput.ResumeLayout(false);
            this.ReportOutput.PerformLayout();
            this.DataExport.ResumeLayout(false);
            this.DataExport.PerformLayout();
            this.exportSourceModePanel.ResumeLayout(false);
            this.exportSourceModePanel.PerformLayout();
            this.Devices.ResumeLayout(false);
            this.tabControl2.ResumeLayout(false);
            this.tabPage1.ResumeLayout(false);
            this.tabPage1.PerformLayout();
            this.tabPage5.ResumeLayout(false);
            this.tabPage5.PerformLayout();
            this.ToolSettings.ResumeLayout(false);
            this.ToolSettings.PerformLayout();
            this.temperatureChartSourcesGroup.ResumeLayout(false);
            this.temperatureChartSourcesGroup.PerformLayout();
            this.DataOverview.ResumeLayout(false);
            this.DataOverview.PerformLayout();
            this.GarleraIntern.ResumeLayout(false);
            this.GarleraIntern.PerformLayout();
            this.tabControl1.ResumeLayout(false);
            this.tabPage6.ResumeLayout(false);
            this.tabPage7.ResumeLayout(false);
            this.tabPage8.ResumeLayout(false);
            this.tabPage9.ResumeLayout(false);
            this.tabPage10.ResumeLayout(false);
            this.tabPage11.ResumeLayout(false);
            this.tabPage12.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridViewDevices)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dataOverviewGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
