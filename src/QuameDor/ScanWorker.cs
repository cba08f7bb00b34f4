using Microsoft.VisualStudio.Threading;
using Serilog;

namespace QuameDor
{
    /// <summary>
    /// Walks the volumes and queues the files the backscan policy selects.
    /// </summary>
    internal static partial class ScanWorker
    {
        private static readonly string _moduleName = "ScanWorker";

        // Set by a scan action; the scan worker waits on it before a new scan.
        private static readonly AsyncAutoResetEvent _scanStartEvent = new AsyncAutoResetEvent(false);

        // The volumes a scan walks, each with the paths it is mounted at; tests give their own.
        internal static Func<Dictionary<string, List<string>>> GetVolumeMappings { get; set; } = MivoRia.Win32Interop.GetVolumeMappings;

        public static void SignalScanStart()
        {
            Log.Logger.Information($"{_moduleName}: Scan start signalled");
            _scanStartEvent.Set();
        }
    }
}
