// Stand-in for the Windows service control manager client (System.ServiceProcess.ServiceController).
// A service exists when its key SYSTEM\CurrentControlSet\Services\<name> is in the registry
// stand-in; its start type is that key's "Start" value, as on Windows. The driver service runs while
// its filter is loaded through the driver stand-in's fltlib.dll (stubs/driver/swdriver.c), and Stop
// unloads it; nothing here runs other services, so they read as Stopped.
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace System.ServiceProcess
{
    public enum ServiceStartMode
    {
        Boot = 0,
        System = 1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }

    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController : IDisposable
    {
        public string ServiceName { get; }

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public ServiceStartMode StartType
        {
            get
            {
                using (var key = OpenServiceKey())
                {
                    return key.GetValue("Start") is int start ? (ServiceStartMode)start : ServiceStartMode.Manual;
                }
            }
        }

        public ServiceControllerStatus Status
        {
            get
            {
                OpenServiceKey().Dispose();
                return FilterIsLoaded(ServiceName) ? ServiceControllerStatus.Running : ServiceControllerStatus.Stopped;
            }
        }

        public void Refresh()
        {
        }

        public void Stop()
        {
            OpenServiceKey().Dispose();
            FilterUnload(ServiceName);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            var deadline = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow > deadline)
                {
                    throw new System.TimeoutException($"Service {ServiceName} did not reach {desiredStatus}.");
                }
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
        }

        [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
        private static extern bool FilterIsLoaded(string filterName);

        [DllImport("fltlib.dll", CharSet = CharSet.Unicode)]
        private static extern uint FilterUnload(string filterName);

        private RegistryKey OpenServiceKey() =>
            Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Services\\" + ServiceName)
            ?? throw new InvalidOperationException($"Service {ServiceName} was not found on computer '.'.");
    }
}
