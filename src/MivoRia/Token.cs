using System;
using System.Runtime.InteropServices;

namespace MivoRia
{
    /// <summary>
    /// Privileges of this process's access token. Only Windows has per-token privileges; elsewhere
    /// there is nothing to adjust and the call succeeds.
    /// </summary>
    public static class Token
    {
        private const uint TOKEN_ADJUST_PRIVILEGES = 0x20;
        private const uint TOKEN_QUERY = 0x8;
        private const uint SE_PRIVILEGE_ENABLED = 0x2;
        private const int ERROR_NOT_ALL_ASSIGNED = 1300;

        // Pack 4: the native LUID is two DWORDs, so it follows PrivilegeCount without padding.
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        private struct TOKEN_PRIVILEGES
        {
            public uint PrivilegeCount;
            public long Luid;
            public uint Attributes;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LookupPrivilegeValueW(string? systemName, string name, out long luid);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr token, bool disableAll, ref TOKEN_PRIVILEGES newState, uint length, IntPtr previous, IntPtr returnLength);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// Enables or disables a privilege (e.g. "SeLoadDriverPrivilege"); false when the token
        /// does not hold it or the call fails.
        /// </summary>
        public static bool AdjustProcessTokenPrivilege(string privilege, bool enable)
        {
            if (!OperatingSystem.IsWindows())
            {
                return true;
            }
            if (!OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, out var token))
            {
                return false;
            }
            try
            {
                if (!LookupPrivilegeValueW(null, privilege, out var luid))
                {
                    return false;
                }
                var state = new TOKEN_PRIVILEGES { PrivilegeCount = 1, Luid = luid, Attributes = enable ? SE_PRIVILEGE_ENABLED : 0 };
                // Succeeds even when the privilege is not held; the last error tells that case.
                return AdjustTokenPrivileges(token, false, ref state, 0, IntPtr.Zero, IntPtr.Zero)
                    && Marshal.GetLastWin32Error() != ERROR_NOT_ALL_ASSIGNED;
            }
            finally
            {
                CloseHandle(token);
            }
        }
    }
}
