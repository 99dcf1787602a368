/*
 * Holds startup diagnostics state: a lock object, a stopwatch and two log paths, with LogFilePath
 * exposing the temporary one.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace PelvaNix
{
    internal static class StartupDiagnostics
    {
        private const bool Enabled = false;
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Started during type initialization, so elapsed time counts from the first use of this
        /// class.
        /// </summary>
        private static readonly Stopwatch Stopwatch = Stopwatch.StartNew();
        private static string tempLogFilePath;
        private static string executableLogFilePath;

        public static string LogFilePath => tempLogFilePath;

        public static void Initialize()
        {
        }

        public static void Write(string scope, string message)
        {
        }
    }
}
