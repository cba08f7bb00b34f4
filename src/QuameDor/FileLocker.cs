/*
 * Keeps a reference count of locks on each file, through a host that owns a driver connection and
 * a PathTracker. LockFile adds a reference and asks the driver to lock only when the count becomes
 * 1. Each success returns a FileLocker that holds the host and the file name. Unlock removes a
 * reference, asks the driver to unlock only when the count reaches 0, and then drops the host so
 * that the same FileLocker can't release twice.
 */
using Serilog;

namespace QuameDor
{
    public class FileLocker
    {
        public interface IFileLockHost
        {
            public bool IsDriverConnected();
            public bool LockFile(string fileName, bool bLock);
            public PathTracker PathTracker { get; }
        }

        private IFileLockHost? _host;
        private string _fileName;

        internal FileLocker(IFileLockHost host, string fileName)
        {
            _host = host;
            _fileName = fileName;
        }

        public void Unlock()
        {
            if (_host == null)
            {
                Log.Logger.Error($"UnlockFile: Failed to unlock {_fileName} due to invalid state)");
                return;
            }

            int refCount = _host.PathTracker.RemoveReference(_fileName);
            Log.Logger.Debug($"{nameof(LockFile)}: File {_fileName} has been unlocked; {refCount} reader(s) remain");
            // Only the release that takes the count to 0 asks the driver to unlock; while other
            // readers remain the file stays locked.
            bool success = 0 < refCount || _host.LockFile(_fileName, false);
            // Clearing the host sends any later Unlock on this instance down the invalid-state
            // branch, so a second reference is not removed.
            _host = null;

            if (!success)
            {
                Log.Logger.Error($"UnlockFile: Failed to unlock {_fileName})");
                return;
            }
        }

        static public FileLocker? LockFile(IFileLockHost host, string FileName)
        {
            if (!host.IsDriverConnected())
            {
                Log.Logger.Verbose($"{nameof(LockFile)}: Failed to lock {FileName}: driver not connected");
                return null;
            }

            int refCount = host.PathTracker.AddReference(FileName);
            // A count of 1 means this caller is the first reader, so the driver lock is taken; if
            // that fails, the reference just added is rolled back. A count of 2 or more means the
            // file is already locked, and only a new FileLocker is handed out.
            if (1 == refCount)
            {
                bool success = host.LockFile(FileName, true);
                if (!success)
                {
                    host.PathTracker.RemoveReference(FileName);
                    return null;
                }
            }
            else if (0 >= refCount)
            {
                Log.Logger.Error($"{nameof(LockFile)}: Failed to lock {FileName} due to invalid refcount ({refCount})");
                return null;
            }

            Log.Logger.Debug($"{nameof(LockFile)}: File {FileName} is locked with {refCount} reader(s)");
            return new FileLocker(host, FileName);
        }
    }
}
