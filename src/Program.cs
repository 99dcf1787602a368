/*
 * Sets up startup logging, hooks the global exception events, migrates user settings and then runs
 * the main form. A log line is written before and after each startup step, so the last line shows
 * where startup stopped. StartupDiagnostics keeps two log paths, one in the temp folder and one
 * beside the executable. Initialize must run first, because Write does nothing while both paths
 * are unset. Every logging call swallows its own exceptions.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PelvaNix
{
    internal static class StartupDiagnostics
    {
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Starts when the class is first used, so the elapsed milliseconds count from that moment,
        /// not from process start.
        /// </summary>
        private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();
        private static readonly bool Enabled = true;
        private static string tempLogFilePath;
        private static string executableLogFilePath;

        /// <summary>
        /// Returns only the temp-folder path, never the one beside the executable.
        /// </summary>
        public static string LogFilePath
        {
            get { return tempLogFilePath; }
        }

        public static void Initialize()
        {
            if (!Enabled)
            {
                return;
            }

            try
            {
                // The temp file name holds the local start time and the process id, so separate
                // runs get separate files. The file beside the executable has a fixed name and is
                // reused by every run.
                tempLogFilePath = Path.Combine(
                    Path.GetTempPath(),
                    string.Format(
                        "GARLERA_R117_Startup_{0:yyyyMMdd_HHmmss}_{1}.log",
                        DateTime.Now,
                        Process.GetCurrentProcess().Id));

                string executableDirectory = Path.GetDirectoryName(Application.ExecutablePath);
                executableLogFilePath = string.IsNullOrWhiteSpace(executableDirectory)
                    ? null
                    : Path.Combine(executableDirectory, "GARLERA_R117_Startup_release.log");

                if (!string.IsNullOrWhiteSpace(tempLogFilePath))
                {
                    // Writing an empty string creates or truncates each file, so later appends
                    // start from an empty log.
                    File.WriteAllText(tempLogFilePath, string.Empty);
                }
                if (!string.IsNullOrWhiteSpace(executableLogFilePath))
                {
                    File.WriteAllText(executableLogFilePath, string.Empty);
                }
                Write("StartupDiagnostics", "initialized");
            }
            catch
            {
                // Diagnostics must never become a reason for startup to fail.
            }
        }

        public static void Write(string scope, string message)
        {
            if (!Enabled)
            {
                return;
            }

            try
            {
                if (string.IsNullOrWhiteSpace(tempLogFilePath) &&
                    string.IsNullOrWhiteSpace(executableLogFilePath))
                {
                    return;
                }

                // Each line holds the local time, then the elapsed milliseconds right-aligned in
                // eight characters with no decimals, then the scope and the message, separated by
                // bars.
                string line = string.Format(
                    "{0:yyyy-MM-dd HH:mm:ss.fff} | +{1,8:0} ms | {2} | {3}{4}",
                    DateTime.Now,
                    Stopwatch.Elapsed.TotalMilliseconds,
                    scope,
                    message,
                    Environment.NewLine);

                // Exception handlers can call Write from other threads, so appends to both files
                // are serialized.
                lock (SyncRoot)
                {
                    if (!string.IsNullOrWhiteSpace(tempLogFilePath))
                    {
                        File.AppendAllText(tempLogFilePath, line);
                    }
                    if (!string.IsNullOrWhiteSpace(executableLogFilePath))
                    {
                        File.AppendAllText(executableLogFilePath, line);
                    }
                }
            }
            catch
            {
                // Diagnostics must never influence application behavior.
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            StartupDiagnostics.Initialize();
            StartupDiagnostics.Write("Program.Main", "enter");
            StartupDiagnostics.Write("Program.Main", "Executable=" + Application.ExecutablePath);
            StartupDiagnostics.Write("Program.Main", "StartupPath=" + Application.StartupPath);
            StartupDiagnostics.Write("Program.Main", "CurrentDirectory=" + Environment.CurrentDirectory);

            // The handlers are attached before settings migration and form creation, so failures
            // there are logged too. Once a ThreadException handler is attached, Windows Forms
            // passes UI-thread exceptions to it instead of showing its default error dialog.
            Application.ThreadException += (sender, args) =>
            {
                StartupDiagnostics.Write("Application.ThreadException", args.Exception.ToString());
            };
            // ExceptionObject can be null, hence the fallback text.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                StartupDiagnostics.Write(
                    "AppDomain.UnhandledException",
                    args.ExceptionObject?.ToString() ?? "unknown");
            };
            TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                StartupDiagnostics.Write(
                    "TaskScheduler.UnobservedTaskException",
                    args.Exception.ToString());
            };

            // Upgrade settings from previous version
            UpgradeUserSettings(Properties.Settings.Default);

            StartupDiagnostics.Write("Program.Main", "before EnableVisualStyles");
            Application.EnableVisualStyles();
            StartupDiagnostics.Write("Program.Main", "after EnableVisualStyles");
            StartupDiagnostics.Write("Program.Main", "before SetCompatibleTextRenderingDefault");
            Application.SetCompatibleTextRenderingDefault(false);
            StartupDiagnostics.Write("Program.Main", "after SetCompatibleTextRenderingDefault");

            StartupDiagnostics.Write("Program.Main", "before new Form1");
            Form1 mainForm = new Form1();
            StartupDiagnostics.Write("Program.Main", "after new Form1");

            StartupDiagnostics.Write("Program.Main", "before Application.Run");
            Application.Run(mainForm);
            // Reached only after the main form has closed and the message loop has ended.
            StartupDiagnostics.Write("Program.Main", "after Application.Run");
        }

        private static void UpgradeUserSettings(Properties.Settings settings)
        {
            try
            {
                // Upgrade runs only while UpgradeRequired is set; clearing and saving the flag
                // afterwards stops later starts from repeating the migration.
                if (!settings.UpgradeRequired)
                {
                    return;
                }

                settings.Upgrade();
                settings.UpgradeRequired = false;
                settings.Save();
                StartupDiagnostics.Write("Settings.Upgrade", "User settings migration completed.");
            }
            catch (Exception exception)
            {
                StartupDiagnostics.Write("Settings.UpgradeFailed", exception.ToString());
            }
        }
    }
}
