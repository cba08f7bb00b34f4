/*
 * Reads and changes one named service through a ServiceController. Every public operation catches
 * any exception, logs it with the service name and returns false, so callers branch on the bool.
 * When a getter returns false, its out value is only a default. On Windows, the start type is
 * changed through the native service control manager; elsewhere it is written to the service's
 * registry key. Dispose releases the controller held for the object's lifetime.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.ServiceProcess;

namespace MivoRia
{
    /// <summary>
    /// Start type and state of one installed service or driver. Getters return false instead of
    /// throwing when the service cannot be queried.
    /// </summary>
    public class ServiceManager : IDisposable
    {
        private static readonly string _moduleName = "ServiceManager";
        /// <summary>
        /// Bounds StopIf's wait. If the service is not stopped in time, WaitForStatus throws, and
        /// StopIf logs the error and returns false.
        /// </summary>
        private static readonly TimeSpan StopTimeout = TimeSpan.FromSeconds(30);
        private readonly string _serviceName;
        private readonly ServiceController _controller;

        public ServiceManager(string serviceName)
        {
            _serviceName = serviceName;
            _controller = new ServiceController(serviceName);
        }

        public bool GetStartType(out ServiceStartMode startType)
        {
            try
            {
                startType = _controller.StartType;
                return true;
            }
            catch (Exception e)
            {
                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Could not read the start type of {_serviceName}: {e.Message}");
                // Disabled is only a filler for the out value. Callers must check the return
                // before using startType.
                startType = ServiceStartMode.Disabled;
                return false;
            }
        }

        public bool GetState(out ServiceControllerStatus state)
        {
            try
            {
                // ServiceController caches Status after the first read. Refresh makes each call
                // report the service's current state, not an older one.
                _controller.Refresh();
                state = _controller.Status;
                return true;
            }
            catch (Exception e)
            {
                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Could not read the state of {_serviceName}: {e.Message}");
                // Stopped is a filler that goes with the false return, not a state that was read.
                state = ServiceControllerStatus.Stopped;
                return false;
            }
        }

        /// <summary>
        /// On Windows through the service control manager; elsewhere the start type is the
        /// service key's "Start" value, where Windows keeps it too.
        /// </summary>
        public bool SetServiceStartType(ServiceStartMode startType)
        {
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    // Throws a Win32Exception on any native failure, which the catch below turns
                    // into a logged false.
                    SetStartTypeWindows(startType);
                }
                else
                {
                    // Opened writable. A missing key means the service is not installed; it
                    // becomes an exception that is logged below.
                    using (var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + _serviceName, true)
                        ?? throw new InvalidOperationException($"Service {_serviceName} is not installed"))
                    {
                        // Written as a DWORD holding the enum's number. For example, Manual is
                        // stored as 3 and Disabled as 4.
                        key.SetValue("Start", (int)startType, RegistryValueKind.DWord);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Could not set the start type of {_serviceName} to {startType}: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stops the service unless it is already stopped, and waits for it to stop.
        /// </summary>
        public bool StopIf()
        {
            try
            {
                // Refreshes first so a stale cached status cannot lead to skipping a running
                // service or calling Stop on a stopped one.
                _controller.Refresh();
                if (_controller.Status != ServiceControllerStatus.Stopped)
                {
                    // When a stop is already pending, Stop is not sent again; the code only waits
                    // for it.
                    if (_controller.Status != ServiceControllerStatus.StopPending)
                    {
                        _controller.Stop();
                    }
                    // Waits at most StopTimeout. An already stopped service skips the whole block
                    // and returns true at once.
                    _controller.WaitForStatus(ServiceControllerStatus.Stopped, StopTimeout);
                }
                return true;
            }
            catch (Exception e)
            {
                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Could not stop {_serviceName}: {e.Message}");
                return false;
            }
        }

        public void Dispose()
        {
            // Releases the controller; the object must not be used after this.
            _controller.Dispose();
        }

        private void SetStartTypeWindows(ServiceStartMode startType)
        {
            // Connect access is enough to open a service by name. The service itself is then
            // opened with only the right to change its configuration.
            IntPtr scm = OpenSCManagerW(null, null, SC_MANAGER_CONNECT);
            if (scm == IntPtr.Zero)
            {
                // SetLastError on the import keeps the native error so Marshal.GetLastWin32Error
                // can read it right after the failing call.
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                IntPtr service = OpenServiceW(scm, _serviceName, SERVICE_CHANGE_CONFIG);
                if (service == IntPtr.Zero)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                try
                {
                    // SERVICE_NO_CHANGE and the null strings leave every other setting as it is.
                    // The cast relies on ServiceStartMode numbers matching the native start-type
                    // values.
                    if (!ChangeServiceConfigW(service, SERVICE_NO_CHANGE, (uint)startType, SERVICE_NO_CHANGE,
                        null, null, IntPtr.Zero, null, null, null, null))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }
                }
                finally
                {
                    // The nested finally blocks close the service handle before the manager
                    // handle, whether the change worked or threw.
                    CloseServiceHandle(service);
                }
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        private const uint SC_MANAGER_CONNECT = 0x1;
        private const uint SERVICE_CHANGE_CONFIG = 0x2;
        private const uint SERVICE_NO_CHANGE = 0xffffffff;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenSCManagerW(string? machineName, string? databaseName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenServiceW(IntPtr scm, string serviceName, uint access);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool ChangeServiceConfigW(IntPtr service, uint serviceType, uint startType, uint errorControl,
            string? binaryPath, string? loadOrderGroup, IntPtr tagId, string? dependencies, string? startName,
            string? password, string? displayName);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool CloseServiceHandle(IntPtr handle);
    }
}
