// Stand-in for the Microsoft.Diagnostics.Tracing.TraceEvent package (ETW real-time kernel sessions),
// compiled on systems other than Windows. A kernel session polls /proc and reports the process starts
// (a new pid, or an exec), stops (a pid gone) and image loads (the executable and the r-xp file
// mappings of /proc/<pid>/maps) that happen on this system. Only the members ETWWorker uses.

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Microsoft.Diagnostics.Tracing.Parsers;
using Microsoft.Diagnostics.Tracing.Parsers.Kernel;

namespace Microsoft.Diagnostics.Tracing
{
    public abstract class TraceEvent
    {
        public int ProcessID { get; internal set; }
    }

    public class ETWTraceEventSource
    {
        private static readonly TimeSpan _pollInterval = TimeSpan.FromMilliseconds(100);
        // Every this many polls the maps of all processes are read again, for libraries loaded late.
        private const int _sweepEvery = 10;

        private readonly ManualResetEventSlim _stop = new ManualResetEventSlim(false);

        internal KernelTraceEventParser.Keywords Keywords;

        public KernelTraceEventParser Kernel { get; } = new KernelTraceEventParser();

        /// <summary>Raised right before Process returns.</summary>
        public event Action Completed;

        private sealed class Tracked
        {
            public long StartTime;
            public string Exe;
            public ProcessTraceData Data;
            public HashSet<string> Images = new HashSet<string>();
        }

        /// <summary>
        /// Reports the events enabled on the session until the session is stopped. Processes that
        /// already run when it starts are taken as known and not reported.
        /// </summary>
        public bool Process()
        {
            var known = new Dictionary<int, Tracked>();
            Scan(known, false, true);
            for (int poll = 1; !_stop.Wait(_pollInterval); poll++)
            {
                Scan(known, true, poll % _sweepEvery == 0);
            }
            Completed?.Invoke();
            return true;
        }

        /// <summary>Returns false when the source was already stopped.</summary>
        internal bool Stop()
        {
            bool wasRunning = !_stop.IsSet;
            _stop.Set();
            return wasRunning;
        }

        private void Scan(Dictionary<int, Tracked> known, bool report, bool sweep)
        {
            var seen = new HashSet<int>();
            foreach (var dir in Directory.EnumerateDirectories("/proc"))
            {
                if (!int.TryParse(Path.GetFileName(dir), out int pid) ||
                    !ReadStat(pid, out string comm, out int ppid, out int session, out long startTime))
                {
                    continue;
                }
                seen.Add(pid);

                string exe = ReadExe(pid);
                known.TryGetValue(pid, out var p);
                bool readImages = sweep;
                if (p == null || p.StartTime != startTime)
                {
                    // A known pid with another start time was reused by a new process.
                    if (p != null && report)
                    {
                        Raise(KernelTraceEventParser.Keywords.Process, Kernel.RaiseProcessStop, p.Data);
                    }
                    p = new Tracked { StartTime = startTime };
                    known[pid] = p;
                }
                else if (p.Exe == exe || exe == null)
                {
                    // Same exe, or one that no longer resolves (a zombie): the same process.
                    if (readImages)
                    {
                        ReadImages(pid, p, report);
                    }
                    continue;
                }

                // New process, or a known one that ran exec: a start with its image.
                p.Exe = exe;
                p.Images.Clear();
                p.Data = new ProcessTraceData
                {
                    ProcessID = pid,
                    ParentID = ppid,
                    SessionID = session,
                    ImageFileName = exe ?? comm,
                    CommandLine = ReadCommandLine(pid)
                };
                if (report)
                {
                    Raise(KernelTraceEventParser.Keywords.Process, Kernel.RaiseProcessStart, p.Data);
                }
                ReadImages(pid, p, report);
            }

            foreach (var pid in new List<int>(known.Keys))
            {
                if (!seen.Contains(pid))
                {
                    if (report)
                    {
                        Raise(KernelTraceEventParser.Keywords.Process, Kernel.RaiseProcessStop, known[pid].Data);
                    }
                    known.Remove(pid);
                }
            }
        }

        private void Raise<T>(KernelTraceEventParser.Keywords keyword, Action<T> raise, T data)
        {
            if ((Keywords & keyword) != 0)
            {
                raise(data);
            }
        }

        /// <summary>Reports the executable and each r-xp file mapping not yet reported for the process.</summary>
        private void ReadImages(int pid, Tracked p, bool report)
        {
            if ((Keywords & KernelTraceEventParser.Keywords.ImageLoad) == 0)
            {
                return;
            }

            var files = new List<string>();
            if (p.Exe != null)
            {
                files.Add(p.Exe);
            }
            try
            {
                foreach (var line in File.ReadLines($"/proc/{pid}/maps"))
                {
                    // address perms offset dev inode pathname
                    var parts = line.Split(' ', 6, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 6 && parts[1] == "r-xp")
                    {
                        files.Add(parts[5].Trim());
                    }
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // The process is gone or not ours to read: only its executable is reported.
            }

            foreach (var file in files)
            {
                if (!file.StartsWith('/') || file.EndsWith(" (deleted)") || !p.Images.Add(file) || !report)
                {
                    continue;
                }
                Kernel.RaiseImageLoad(new ImageLoadTraceData { ProcessID = pid, FileName = file });
            }
        }

        /// <summary>Reads comm, ppid, session and start time (fields 2, 4, 6, 22) of /proc/pid/stat.</summary>
        private static bool ReadStat(int pid, out string comm, out int ppid, out int session, out long startTime)
        {
            comm = null;
            ppid = session = 0;
            startTime = 0;
            string stat;
            try
            {
                stat = File.ReadAllText($"/proc/{pid}/stat");
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return false;
            }

            // comm is in parentheses and may itself hold spaces and parentheses.
            int open = stat.IndexOf('(');
            int close = stat.LastIndexOf(')');
            if (open < 0 || close < open)
            {
                return false;
            }
            comm = stat.Substring(open + 1, close - open - 1);
            var fields = stat.Substring(close + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return fields.Length > 19 &&
                int.TryParse(fields[1], out ppid) &&
                int.TryParse(fields[3], out session) &&
                long.TryParse(fields[19], out startTime);
        }

        private static string ReadExe(int pid)
        {
            try
            {
                return new FileInfo($"/proc/{pid}/exe").LinkTarget;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }

        private static string ReadCommandLine(int pid)
        {
            try
            {
                return File.ReadAllText($"/proc/{pid}/cmdline").TrimEnd('\0').Replace('\0', ' ');
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Session
{
    public class TraceEventSession : IDisposable
    {
        public TraceEventSession(string sessionName)
        {
        }

        public ETWTraceEventSource Source { get; } = new ETWTraceEventSource();

        /// <summary>Adds the kernel events of the keywords to those Source reports.</summary>
        public bool EnableKernelProvider(KernelTraceEventParser.Keywords flags)
        {
            Source.Keywords |= flags;
            return false;
        }

        /// <summary>Makes Source.Process return; false when the session was already stopped.</summary>
        public bool Stop(bool noThrow = false)
        {
            return Source.Stop();
        }

        public void Dispose()
        {
            Source.Stop();
        }
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers
{
    public class KernelTraceEventParser
    {
        [Flags]
        public enum Keywords : long
        {
            Process = 0x1,
            ImageLoad = 0x2,
        }

        public event Action<ProcessTraceData> ProcessStart;
        public event Action<ProcessTraceData> ProcessStop;
        public event Action<ImageLoadTraceData> ImageLoad;

        internal void RaiseProcessStart(ProcessTraceData data) => ProcessStart?.Invoke(data);
        internal void RaiseProcessStop(ProcessTraceData data) => ProcessStop?.Invoke(data);
        internal void RaiseImageLoad(ImageLoadTraceData data) => ImageLoad?.Invoke(data);
    }
}

namespace Microsoft.Diagnostics.Tracing.Parsers.Kernel
{
    public class ProcessTraceData : TraceEvent
    {
        public string ImageFileName { get; internal set; }
        public int ParentID { get; internal set; }
        public int SessionID { get; internal set; }
        public string CommandLine { get; internal set; }
    }

    public class ImageLoadTraceData : TraceEvent
    {
        public string FileName { get; internal set; }
    }
}
