/*
 * Declares the P/Invoke entry points of the native driver library, the service name used to
 * control the driver, and the handle, status, trace level and flag values that DriverConnection
 * uses. Every function except SWOpenDriver takes the handle that SWOpenDriver returns and gives
 * back a uint status, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace QuameDor
{
    public static class DriverLibrary
    {
        private const string DriverLibraryName = "SWLib.dll";
        public const string DRIVER_SERVICE_NAME = "swagent";

        /// <summary>
        /// Same value as the Win32 INVALID_HANDLE_VALUE (-1). DriverConnection uses it both as the
        /// failure result of SWOpenDriver and as its marker for not connected.
        /// </summary>
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Only this import sets SetLastError, so Marshal.GetLastWin32Error is meaningful only
        /// after SWOpenDriver.
        /// </summary>
        [DllImport(DriverLibraryName, EntryPoint = "SWOpenDriver", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern IntPtr SWOpenDriver();

        [DllImport(DriverLibraryName, EntryPoint = "SWCloseDriver", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWCloseDriver(IntPtr DriverHandle);

        /// <summary>
        /// Marshaled as a stdcall function pointer. The managed delegate must stay referenced for
        /// as long as native code may call it, or it can be garbage-collected.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        public delegate void EventCallback(IntPtr agentEvent);

        [DllImport(DriverLibraryName, EntryPoint = "SWRetrieveEvents", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWRetrieveEvents(IntPtr DriverHandle, EventCallback callbackFunction);

        [DllImport(DriverLibraryName, EntryPoint = "SWDisconnectReceiver", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWDisconnectReceiver(IntPtr DriverHandle);

        /// <summary>
        /// The bool parameters here and in SWLockFile and SWEnableSleepMode use default marshaling,
        /// a 4-byte Win32 BOOL.
        /// </summary>
        [DllImport(DriverLibraryName, EntryPoint = "SWSetTamperProtectState", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWSetTamperProtectState(IntPtr DriverHandle, bool ProtectState);

        [DllImport(DriverLibraryName, EntryPoint = "SWInitializeDriverComm", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWInitializeDriverComm(IntPtr DriverHandle, ref ulong ServiceProtocolVersion, ref ulong DriverProtocolVersion);
        
        /// <summary>
        /// logFileName is an unmanaged string pointer that the caller allocates and frees.
        /// DriverConnection passes level None and flags 0 to turn tracing off.
        /// </summary>
        [DllImport(DriverLibraryName, EntryPoint = "SWTraceControl", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWTraceControl(IntPtr DriverHandle, IntPtr logFileName , ulong Tracelevel, ulong TraceFlags);
        
        [DllImport(DriverLibraryName, EntryPoint = "SWLockFile", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWLockFile(IntPtr DriverHandle, IntPtr fileName , bool bLock);
        
        [DllImport(DriverLibraryName, EntryPoint = "SWOpenFileAllowConcurrentReaders", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWOpenFileAllowConcurrentReaders(IntPtr DriverHandle, IntPtr fileName);
        
        [DllImport(DriverLibraryName, EntryPoint = "SWSyncExtensions", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWSyncExtensions(IntPtr DriverHandle, string ExtensionList);

        [DllImport(DriverLibraryName, EntryPoint = "SWPrintDiagnostics", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWPrintDiagnostics(IntPtr DriverHandle, ulong Flags);

        [DllImport(DriverLibraryName, EntryPoint = "SWEnableSleepMode", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWEnableSleepMode(IntPtr DriverHandle, bool bEnable);

        /// <summary>
        /// Sequential layout of three 64-bit fields, 24 bytes in total, which GetStatistics passes
        /// as bufferLenBytes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DriverStatistics
        {
            public long TotalEventsProcessed;
            public long TotalEventsDropped;
            public long EventQueueSize;
        }

        [DllImport(DriverLibraryName, EntryPoint = "SWGetDriverStatistics", CallingConvention = CallingConvention.StdCall)]
        public static extern uint SWGetDriverStatistics(IntPtr handle, int bufferLenBytes, out DriverStatistics counters);

        /// <summary>
        /// Win32 error code values. DriverConnection also returns
        /// ERROR_DEVICE_FEATURE_NOT_SUPPORTED for a failed protocol check and when no handle is
        /// open.
        /// </summary>
        public enum ReturnCodes
        {
            ERROR_SUCCESS = 0,
            ERROR_INVALID_HANDLE = 6,
            ERROR_INVALID_DATA = 13,
            ERROR_OUTOFMEMORY = 14,
            ERROR_MORE_DATA = 234,
            ERROR_DEVICE_FEATURE_NOT_SUPPORTED = 0x13c,
        }

        /// <summary>
        /// Ordered by verbosity from None, the lowest, to Verbose, the highest. The numeric value
        /// is what SWTraceControl receives.
        /// </summary>
        public enum TraceLevel
        {
            None = 0,
            Critical = 1,
            Error = 2,
            Warning = 3,
            Information = 4,
            Verbose = 5
        }
        
        public static class PrintDiagnosticsFlags
        {
            public const ulong ResetCounters = 0x00000001u;
        }
    }
}
