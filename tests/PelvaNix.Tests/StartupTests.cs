/*
 * Initializes the startup log through reflection, opens the main form on an empty folder and waits
 * until the log records that the form was shown. It then checks that the log has a line for the
 * constructor's exit and contains no exception. It also checks that the tab control is visible,
 * that the licence-expired label is hidden, and the captions of the first three tabs.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace PelvaNix.Tests
{
    public class StartupTests
    {
        [Fact]
        public void MainWindowOpensBehindTheLicenceCheckAndLogsItsStart()
        {
            Type diagnostics = typeof(Form1).Assembly.GetType("PelvaNix.StartupDiagnostics");
            diagnostics.GetMethod("Initialize").Invoke(null, null);
            string log = (string)diagnostics.GetProperty("LogFilePath").GetValue(null);

            Form1 form = Ui.Open(Ui.NewFolder());
            Ui.WaitFor(() => File.ReadAllText(log).Contains("Form1 Shown"));

            string[] lines = File.ReadAllLines(log);
            Assert.Contains(lines, line => line.EndsWith("| Form1 ctor exit"));
            Assert.DoesNotContain(lines, line => line.Contains("Exception"));
            Assert.True(Ui.Run(() => Ui.Field<TabControl>(form, "MainTabs").Visible));
            Assert.False(Ui.Run(() => Ui.Field<Label>(form, "LicenseExpired").Visible));
            Assert.Equal(new[] { "Data Set", "Single File", "Route map" },
                Ui.Run(() => new[] { 0, 1, 2 }.Select(i => Ui.Field<TabControl>(form, "MainTabs").TabPages[i].Text).ToArray()));
            Ui.Close(form);
        }
    }
}
