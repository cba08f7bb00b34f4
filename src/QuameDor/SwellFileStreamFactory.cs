using Microsoft.Win32.SafeHandles;
using MivoRia;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace QuameDor
{
    /// <summary>
    /// Opens files for the scanner's one-pass reads with the service's I/O settings.
    /// </summary>
    public static class SwellFileStreamFactory
    {
        public static IoPriorityHint IoPriorityHint { get; set; } = IoPriorityHint.Normal;

        /// <summary>
        /// The configured choice, or null when the configuration has none.
        /// </summary>
        public static bool? PreferOplocksConfigured { get; set; }

        /// <summary>
        /// Yield to other programs: the reader lets them write, rename or delete the file it
        /// reads, as an opportunistic lock would. On unless configured off.
        /// </summary>
        public static bool PreferOplocks => PreferOplocksConfigured ?? true;

        /// <summary>
        /// Puts the file's last access time back when the stream is closed.
        /// </summary>
        public static bool PreserveLastAccessTime { get; set; }

        public static FileStream SequentialReaderFactory(string filename)
        {
            var share = PreferOplocks ? FileShare.ReadWrite | FileShare.Delete : FileShare.Read;
            FileStream stream = PreserveLastAccessTime
                ? new AccessTimePreservingStream(filename, share)
                : new FileStream(filename, FileMode.Open, FileAccess.Read, share, 4096, FileOptions.SequentialScan);

            if (OperatingSystem.IsWindows() && IoPriorityHint != IoPriorityHint.Normal)
            {
                // Only Windows has a per-handle priority; a refusal leaves the read at normal priority.
                var hint = (int)IoPriorityHint;
                SetFileInformationByHandle(stream.SafeFileHandle, FileIoPriorityHintInfo, ref hint, sizeof(int));
            }
            return stream;
        }

        private sealed class AccessTimePreservingStream : FileStream
        {
            private readonly string _path;
            private readonly DateTime _lastAccessUtc;

            public AccessTimePreservingStream(string path, FileShare share)
                : base(path, FileMode.Open, FileAccess.Read, share, 4096, FileOptions.SequentialScan)
            {
                _path = path;
                _lastAccessUtc = File.GetLastAccessTimeUtc(path);
            }

            protected override void Dispose(bool disposing)
            {
                base.Dispose(disposing);
                try
                {
                    File.SetLastAccessTimeUtc(_path, _lastAccessUtc);
                }
                catch (Exception e)
                {
                    Serilog.Log.Logger.Debug($"SwellFileStreamFactory: Could not restore the last access time of {_path}: {e.Message}");
                }
            }
        }

        private const int FileIoPriorityHintInfo = 12;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetFileInformationByHandle(SafeFileHandle file, int infoClass, ref int info, int size);
    }
}
