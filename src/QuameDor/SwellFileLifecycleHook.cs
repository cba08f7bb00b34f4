using System.IO;
using System.Linq;
using System.Text;
using Serilog.Sinks.File;

namespace QuameDor
{
    /// <summary>
    /// Follows the service log's file sink: the file written now and the one before it, where
    /// ServiceWorker looks for the crash line of the previous run.
    /// </summary>
    public class SwellFileLifecycleHook : FileLifecycleHooks
    {
        private static readonly SwellFileLifecycleHook _instance = new SwellFileLifecycleHook();

        public static SwellFileLifecycleHook GetInstance() => _instance;

        public string CurrentFilePath { get; private set; }

        public string PreviousFilePath { get; private set; }

        public override Stream OnFileOpened(string path, Stream underlyingStream, Encoding encoding)
        {
            if (CurrentFilePath == null)
            {
                // First open of this run: the previous file is the newest other log of the sink
                // (quamedor.log, quamedor_001.log, ...) left by an earlier run.
                string name = Path.GetFileNameWithoutExtension(path).Split('_')[0];
                PreviousFilePath = new DirectoryInfo(Path.GetDirectoryName(path))
                    .GetFiles(name + "*" + Path.GetExtension(path))
                    .Where(f => f.FullName != Path.GetFullPath(path))
                    .OrderByDescending(f => f.LastWriteTimeUtc)
                    .FirstOrDefault()?.FullName;
            }
            else if (CurrentFilePath != path)
            {
                PreviousFilePath = CurrentFilePath;
            }
            CurrentFilePath = path;
            return base.OnFileOpened(path, underlyingStream, encoding);
        }

        public override void OnFileDeleting(string path)
        {
            if (PreviousFilePath == path)
            {
                PreviousFilePath = null;
            }
            base.OnFileDeleting(path);
        }
    }
}
