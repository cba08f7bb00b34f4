/*
 * Starts or stops a file-system minifilter by name through the fltlib.dll FilterLoad and
 * FilterUnload calls. Each method first asks Token.AdjustProcessTokenPrivilege to enable
 * SeLoadDriverPrivilege for the process, makes the call, and then disables the privilege again in
 * a finally block. A filter that is already in the requested state counts as success, so either
 * method can be called repeatedly. The result is a bool, and the reason for a failure appears only
 * in the log.
 */
using System;
using System.Runtime.InteropServices;

namespace MivoRia
{
    public class FilterManager
    {
        private const string _moduleName = "FilterManager";

        public const string AlrelioFilterName = "swagent";

        /// <summary>
        /// The imports return the HRESULT as an unsigned value, so zero means success and the
        /// failure codes compare as uint literals.
        /// </summary>
        [DllImport("fltlib.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 FilterLoad([MarshalAs(UnmanagedType.LPWStr)] string filterName);

        [DllImport("fltlib.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern UInt32 FilterUnload([MarshalAs(UnmanagedType.LPWStr)] string filterName);

        public static bool EnsureFilterIsRunning(string filtername)
        {
            // If the privilege cannot be enabled, the method returns before the try, so FilterLoad
            // is never called and the finally never tries to disable the privilege.
            if (!Token.AdjustProcessTokenPrivilege("SeLoadDriverPrivilege", true))
            {
                SwellLogger.Log(SwellLogLevel.Error, "FilterManager: EnsureFilterIsRunning - Could not enable SeLoadDriverPrivilege");
                return false;
            }

            // The finally runs on every return and on any exception from the native call, so the
            // privilege is held only while FilterLoad runs.
            try
            {
                UInt32 hr = FilterLoad(filtername);
                if (hr == 0)
                {
                    SwellLogger.Log(SwellLogLevel.Information, "FilterManager: Successfully loaded filter " + filtername);
                    return true;
                }
                else if (hr == 0x800700B7u /* HRESULT_FROM_WIN32(ERROR_ALREADY_EXISTS) */
                    || hr == 0x80070420u /* HRESULT_FROM_WIN32(ERROR_SERVICE_ALREADY_RUNNING) */)
                {
                    SwellLogger.Log(SwellLogLevel.Information, "FilterManager: " + filtername + " already running");
                    return true;
                }

                // The code is printed as bare hex with no prefix; for example, hr = 0x801F0001 is
                // logged as 801F0001.
                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Failed to load filter {filtername}. Error code: {hr.ToString("X")}");
                return false;

            }
            finally
            {
                // A failure to drop the privilege is only logged at Debug level and does not
                // change the value already being returned.
                if (!Token.AdjustProcessTokenPrivilege("SeLoadDriverPrivilege", false))
                {
                    SwellLogger.Log(SwellLogLevel.Debug, "FilterManager: EnsureFilterIsRunning - Could not disable SeLoadDriverPrivilege");
                }
            }
        }

        /// <summary>
        /// Mirrors EnsureFilterIsRunning, including enabling the same privilege first, but uses
        /// FilterUnload instead.
        /// </summary>
        public static bool EnsureFilterIsStopped(string filtername)
        {
            if (!Token.AdjustProcessTokenPrivilege("SeLoadDriverPrivilege", true))
            {
                SwellLogger.Log(SwellLogLevel.Error, "FilterManager: EnsureFilterIsStopped - Could not enable SeLoadDriverPrivilege");
                return false;
            }

            try
            {
                UInt32 hr = FilterUnload(filtername);
                if (hr == 0)
                {
                    SwellLogger.Log(SwellLogLevel.Information, "FilterManager: Successfully unloaded filter " + filtername);
                    return true;
                }
                else if (hr == 0x801F0013u /* ERROR_FLT_FILTER_NOT_FOUND */)
                {
                    SwellLogger.Log(SwellLogLevel.Information, "FilterManager: " + filtername + " is not running");
                    return true;
                }

                SwellLogger.Log(SwellLogLevel.Error, $"{_moduleName}: Failed to unload filter {filtername}. Error code: {hr.ToString("X")}");
                return false;

            }
            finally
            {
                if (!Token.AdjustProcessTokenPrivilege("SeLoadDriverPrivilege", false))
                {
                    SwellLogger.Log(SwellLogLevel.Debug, "FilterManager: EnsureFilterIsRunning - Could not disable SeLoadDriverPrivilege");
                }
            }
        }

    }
}
