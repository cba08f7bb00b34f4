/*
 * Answers host questions for the service: the adapter to report, the proxy settings, the volumes
 * with their mount paths, and opening a file by its file-system id. Each method stands alone and
 * keeps no state between calls. GetVolumes is just the keys of GetVolumeMappings. The native
 * helpers at the end hold the P/Invoke declarations, the struct layouts and the handle types those
 * methods pass to Windows. Handles opened here are released by SafeHandle disposal or, for proxy
 * strings, by TakeGlobalString.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace MivoRia
{
    /// <summary>
    /// I/O priority a reader asks for on its file handles (Windows FILE_IO_PRIORITY_HINT).
    /// </summary>
    public enum IoPriorityHint
    {
        VeryLow = 0,
        Low = 1,
        Normal = 2,
    }

    /// <summary>
    /// Host facts the service needs: network adapter, proxies, volumes and file identity. Portable
    /// .NET APIs where they serve; Windows calls only where Windows alone has the answer.
    /// </summary>
    public static class Win32Interop
    {
        /// <summary>
        /// Plain managed structs without a layout attribute. GetPrimaryAdapter fills them in code
        /// rather than through a native call.
        /// </summary>
        public struct IP_ADDRESS_STRING
        {
            public string Address;
        }

        public struct IP_ADDR_STRING
        {
            public IP_ADDRESS_STRING IpAddress;
        }

        public struct IP_ADAPTER_INFO
        {
            public uint AddressLength;
            /// <summary>
            /// The raw hardware address bytes; AddressLength is set to their count, for example 6
            /// for an Ethernet MAC.
            /// </summary>
            public byte[] Address;
            public IP_ADDR_STRING IpAddressList;
        }

        /// <summary>
        /// The first working non-loopback adapter with a hardware address and an IPv4 address.
        /// Throws when there is none.
        /// </summary>
        public static void GetPrimaryAdapter(out IP_ADAPTER_INFO adapterInfo)
        {
            // Interfaces are tried in the order the runtime lists them, so "first" means first in
            // that order.
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Only interfaces that are up are used; loopback and tunnel interfaces never count
                // as the primary adapter.
                if (nic.OperationalStatus != OperationalStatus.Up ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                {
                    continue;
                }
                // An interface without a hardware address yields an empty array, which the check
                // below skips.
                var mac = nic.GetPhysicalAddress().GetAddressBytes();
                // Takes the first IPv4 unicast address. An interface with only IPv6 addresses gets
                // null here and is skipped.
                var ipv4 = nic.GetIPProperties().UnicastAddresses
                    .FirstOrDefault(a => a.Address.AddressFamily == AddressFamily.InterNetwork);
                if (mac.Length == 0 || ipv4 is null)
                {
                    continue;
                }
                adapterInfo = new IP_ADAPTER_INFO
                {
                    AddressLength = (uint)mac.Length,
                    Address = mac,
                    IpAddressList = new IP_ADDR_STRING { IpAddress = new IP_ADDRESS_STRING { Address = ipv4.Address.ToString() } },
                };
                // Returning here is what makes the first matching interface win.
                return;
            }
            // Reached when nothing qualified, including when there are no interfaces at all.
            throw new InvalidOperationException("No network adapter with a hardware and an IPv4 address");
        }

        /// <summary>
        /// The user's (WinINet) and the machine's (WinHTTP) proxy settings; null when unset or
        /// when the system has neither. Never throws.
        /// </summary>
        public static void CheckSystemProxies(out string? wininetProxy, out string? winhttpProxy)
        {
            // Both outs are set before any early return, so a caller on any system, and after any
            // caught failure, gets defined values.
            wininetProxy = null;
            winhttpProxy = null;
            if (!OperatingSystem.IsWindows())
            {
                return;
            }
            try
            {
                var ie = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();
                if (WinHttpGetIEProxyConfigForCurrentUser(ref ie))
                {
                    // WinHTTP allocates these strings and the caller has to free them.
                    // TakeGlobalString copies each one and then frees it.
                    wininetProxy = TakeGlobalString(ie.lpszProxy);
                    var autoConfig = TakeGlobalString(ie.lpszAutoConfigUrl);
                    // The bypass list is not used, but it still goes through TakeGlobalString so
                    // its buffer is freed.
                    TakeGlobalString(ie.lpszProxyBypass);
                    // With no fixed proxy but an auto-config URL, the result is "autoconfig "
                    // followed by that URL.
                    if (wininetProxy is null && autoConfig is not null)
                    {
                        wininetProxy = "autoconfig " + autoConfig;
                    }
                }
                var info = new WINHTTP_PROXY_INFO();
                if (WinHttpGetDefaultProxyConfiguration(ref info))
                {
                    winhttpProxy = TakeGlobalString(info.lpszProxy);
                    TakeGlobalString(info.lpszProxyBypass);
                }
            }
            catch (Exception e)
            {
                // Logged only at Debug. The outs keep whatever was set before the exception, so
                // wininetProxy may be filled while winhttpProxy stays null.
                SwellLogger.Log(SwellLogLevel.Debug, "Win32Interop: CheckSystemProxies failed: " + e.Message);
            }
        }

        /// <summary>
        /// Volume names of the form \\?\Volume{GUID}\.
        /// </summary>
        public static string[] GetVolumes() => GetVolumeMappings().Keys.ToArray();

        /// <summary>
        /// Each volume name (\\?\Volume{GUID}\) with the paths it is mounted at, each ending in a
        /// separator. Off Windows every mounted disk file system gets a volume name made from its
        /// mount point, so the same mount keeps the same name.
        /// </summary>
        public static Dictionary<string, List<string>> GetVolumeMappings()
        {
            // Keys compare without case, so two spellings of one volume name share an entry.
            var mappings = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            if (OperatingSystem.IsWindows())
            {
                var name = new StringBuilder(MaxPath);
                // The using declaration closes the search handle through FindVolumeClose when the
                // method returns or throws.
                using var find = FindFirstVolumeW(name, MaxPath);
                if (find.IsInvalid)
                {
                    // An invalid first handle means not even one volume could be listed, so this
                    // throws instead of returning an empty map.
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                do
                {
                    // Each FindNextVolumeW call overwrites the same builder, so the name is copied
                    // with ToString inside the loop. The loop ends when FindNextVolumeW returns
                    // false.
                    mappings[name.ToString()] = GetVolumePathNames(name.ToString());
                } while (FindNextVolumeW(find, name, MaxPath));
                return mappings;
            }

            foreach (var drive in DriveInfo.GetDrives())
            {
                if (drive.DriveType != DriveType.Fixed && drive.DriveType != DriveType.Removable)
                {
                    continue;
                }
                // Makes every mount point end in '/'. For example, "/mnt/data" becomes
                // "/mnt/data/", which fixes the text that is hashed below.
                var mountPoint = drive.Name.EndsWith('/') ? drive.Name : drive.Name + "/";
                // MD5 gives exactly the 16 bytes a Guid needs, so the same mount path always
                // produces the same name, across calls and restarts.
                var guid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(mountPoint)));
                // Shaped like a Windows volume name; the doubled braces in the interpolated string
                // produce literal braces around the Guid.
                mappings[$"\\\\?\\Volume{{{guid}}}\\"] = new List<string> { mountPoint };
            }
            return mappings;
        }

        /// <summary>
        /// Opens a file by its file-system id (8 or 16 bytes) on the volume holding
        /// <paramref name="filename"/>, wherever the file now is. Windows only: other systems
        /// offer no open-by-id to services, and callers fall back to the name.
        /// </summary>
        public static FileStream OpenFileByFileId(string filename, byte[] fileId)
        {
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Opening a file by id needs Windows");
            }
            if (fileId is null || (fileId.Length != 8 && fileId.Length != 16))
            {
                throw new ArgumentException("A file id has 8 or 16 bytes", nameof(fileId));
            }
            // The root names the volume; for example, "C:\data\a.txt" gives "C:\". A path with no
            // root is rejected here.
            var root = Path.GetPathRoot(filename) ?? throw new ArgumentException("No volume in " + filename);
            // Access 0 with backup semantics opens the volume root only as a hint for
            // OpenFileById, not for reading it.
            using var volume = CreateFileW(root, 0, FileShareAll, IntPtr.Zero, OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
            if (volume.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // Pads to 16 bytes so both id sizes fill Low and High. An 8-byte id leaves High zero.
            var padded = new byte[16];
            fileId.CopyTo(padded, 0);
            // dwSize is the marshalled size of this struct. The two ulongs hold the 8- or 16-byte
            // id in the machine's byte order.
            var descriptor = new FILE_ID_DESCRIPTOR
            {
                dwSize = (uint)Marshal.SizeOf<FILE_ID_DESCRIPTOR>(),
                Type = fileId.Length == 8 ? FileIdType : ExtendedFileIdType,
                Low = BitConverter.ToUInt64(padded, 0),
                High = BitConverter.ToUInt64(padded, 8),
            };
            // The volume handle is disposed when this method returns. The file handle is handed to
            // the returned FileStream, whose disposal closes it.
            var handle = OpenFileById(volume, ref descriptor, GenericRead, FileShareAll, IntPtr.Zero, FileFlagBackupSemantics);
            if (handle.IsInvalid)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return new FileStream(handle, FileAccess.Read);
        }

        /// <summary>
        /// The current full path of an open file.
        /// </summary>
        public static string GetPathFromHandle(SafeFileHandle handle)
        {
            var path = new StringBuilder(MaxPath);
            // If the buffer is too small, the call returns the size it needs instead of copying.
            // For example, a 1500-character path returns 1501 and is then read again into a larger
            // buffer.
            uint length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
            if (length > path.Capacity)
            {
                path.Capacity = (int)length;
                length = GetFinalPathNameByHandleW(handle, path, (uint)path.Capacity, 0);
            }
            // Zero is the failure result of either call.
            if (length == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            // With flags 0 the path is normalised and usually begins with the "\\?\" prefix.
            return path.ToString();
        }

        /// <summary>
        /// Returns an empty list instead of throwing when the volume's paths cannot be read. An
        /// unmounted volume also has none.
        /// </summary>
        private static List<string> GetVolumePathNames(string volumeName)
        {
            var buffer = new char[MaxPath];
            // On failure `needed` holds the required size in chars, and the call is retried once
            // at exactly that size. Any failure leads to that retry, not only a buffer that was
            // too small.
            if (!GetVolumePathNamesForVolumeNameW(volumeName, buffer, (uint)buffer.Length, out uint needed))
            {
                buffer = new char[needed];
                if (!GetVolumePathNamesForVolumeNameW(volumeName, buffer, (uint)buffer.Length, out needed))
                {
                    return new List<string>();
                }
            }
            // A list of strings each closed by a zero, ended by an empty one.
            return new string(buffer, 0, (int)needed).Split('\0', StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        /// <summary>
        /// After this call the pointer is freed and must not be used again. Both a null pointer and
        /// an empty string give null.
        /// </summary>
        private static string? TakeGlobalString(IntPtr p)
        {
            if (p == IntPtr.Zero)
            {
                return null;
            }
            var s = Marshal.PtrToStringUni(p);
            GlobalFree(p);
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>
        /// Size in chars of the first buffer given to the volume and path calls; those that can
        /// report a larger need are grown from there.
        /// </summary>
        private const int MaxPath = 1024;
        private const uint GenericRead = 0x80000000;
        private const uint FileShareAll = 0x7;
        private const uint OpenExisting = 3;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint FileIdType = 0;
        private const uint ExtendedFileIdType = 2;

        /// <summary>
        /// Sequential layout so the fields reach the native call in declaration order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FILE_ID_DESCRIPTOR
        {
            public uint dwSize;
            public uint Type;
            public ulong Low;
            public ulong High;
        }

        /// <summary>
        /// The bool field marshals as a 4-byte BOOL by default, which keeps the pointer fields at
        /// their native offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            public IntPtr lpszAutoConfigUrl;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINHTTP_PROXY_INFO
        {
            public uint dwAccessType;
            public IntPtr lpszProxy;
            public IntPtr lpszProxyBypass;
        }

        /// <summary>
        /// base(true) makes the handle owned, so ReleaseHandle ends the volume search with
        /// FindVolumeClose when the handle is disposed.
        /// </summary>
        private sealed class SafeFindVolumeHandle : SafeHandleZeroOrMinusOneIsInvalid
        {
            public SafeFindVolumeHandle() : base(true) { }
            protected override bool ReleaseHandle() => FindVolumeClose(handle);
        }

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG config);

        [DllImport("winhttp.dll", SetLastError = true)]
        private static extern bool WinHttpGetDefaultProxyConfiguration(ref WINHTTP_PROXY_INFO info);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GlobalFree(IntPtr hMem);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFindVolumeHandle FindFirstVolumeW(StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool FindNextVolumeW(SafeFindVolumeHandle find, StringBuilder volumeName, int length);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool FindVolumeClose(IntPtr find);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool GetVolumePathNamesForVolumeNameW(string volumeName, [Out] char[] pathNames, uint length, out uint returnLength);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern SafeFileHandle CreateFileW(string fileName, uint access, uint share, IntPtr security, uint creation, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern SafeFileHandle OpenFileById(SafeFileHandle volumeHint, ref FILE_ID_DESCRIPTOR fileId, uint access, uint share, IntPtr security, uint flags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, StringBuilder path, uint length, uint flags);
    }
}
