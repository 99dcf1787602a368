/*
 * Starts the Windows Forms application: it sets up startup diagnostics, registers logging handlers
 * for unhandled exceptions on the UI thread, other threads and unobserved tasks, and then runs the
 * main form. Each startup step writes a marker before and after it, so the diagnostics show the
 * last step that was reached.
 */
using System;
using System.Windows.Forms;

namespace PelvaNix
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // Diagnostics are set up before anything else so that the following steps and handlers
            // can write to them.
            StartupDiagnostics.Initialize();
            StartupDiagnostics.Write("Program.Main", "enter");
            StartupDiagnostics.Write("Program.Main", $"Executable={Application.ExecutablePath}");
            StartupDiagnostics.Write("Program.Main", $"StartupPath={Application.StartupPath}");
            StartupDiagnostics.Write("Program.Main", $"CurrentDirectory={Environment.CurrentDirectory}");

            // Registered before the form is created, so exceptions from its constructor and the
            // message loop are logged; with this handler attached, Windows Forms routes UI-thread
            // exceptions to it instead of its default error dialog.
            Application.ThreadException += (sender, args) =>
            {
                StartupDiagnostics.Write("Application.ThreadException", args.Exception.ToString());
            };
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                StartupDiagnostics.Write("AppDomain.UnhandledException", args.ExceptionObject?.ToString() ?? "unknown");
            };
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (sender, args) =>
            {
                StartupDiagnostics.Write("TaskScheduler.UnobservedTaskException", args.Exception.ToString());
            };

            StartupDiagnostics.Write("Program.Main", "before EnableVisualStyles");
            Application.EnableVisualStyles();
            StartupDiagnostics.Write("Program.Main", "after EnableVisualStyles");
            StartupDiagnostics.Write("Program.Main", "before SetCompatibleTextRenderingDefault");
            // Must run before the first window is created, which is why it comes before new Form1.
            Application.SetCompatibleTextRenderingDefault(false);
            StartupDiagnostics.Write("Program.Main", "after SetCompatibleTextRenderingDefault");
            StartupDiagnostics.Write("Program.Main", "before new Form1");
            var mainForm = new Form1();
            StartupDiagnostics.Write("Program.Main", "after new Form1");
            StartupDiagnostics.Write("Program.Main", "before Application.Run");
            // Blocks until the main form closes; the following marker records a normal shutdown.
            Application.Run(mainForm);
            StartupDiagnostics.Write("Program.Main", "after Application.Run");
        }
    }
}
