using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Runtime.CompilerServices;

namespace MivoRia
{
    /// <summary>
    /// Finds the CodeIntegrity.cat catalog of a packaged app under a WindowsApps folder and checks
    /// whether it lists a given member tag.
    /// </summary>
    public class WindowsAppCatalogFinder
    {
        private const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;
        private const uint CRYPTCAT_OPEN_EXISTING = 0x00000004;
        private const uint CRYPTCAT_VERSION_1 = 0x00000100;
        private const uint CRYPTCAT_VERSION_2 = 0x00000200;
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CryptCATOpen(
            [MarshalAs(UnmanagedType.LPWStr)] string pwszFileName,
            uint fdwOpenFlags,
            IntPtr hProv,
            uint dwPublicVersion,
            uint dwEncodingType);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CryptCATClose(IntPtr hCatalog);

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CryptCATGetMemberInfo(
            IntPtr hCatalog,
            [MarshalAs(UnmanagedType.LPWStr)] string pwszReferenceTag);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFileAttributes(string lpFileName);

        /// <summary>
        /// Attempts to find the Windows App Catalog file for a given file path
        /// </summary>
        /// <param name="inputFileName">The full path to the file to check</param>
        /// <param name="catalogMemberTag">The tag to search for in the catalog</param>
        /// <param name="catalogFileName">If found, receives the full path to the catalog file</param>
        /// <returns>True if a catalog exists for this file in WindowsApps, false otherwise</returns>
        public static bool FindWindowsAppCatalog(string inputFileName, string catalogMemberTag, out string catalogFileName)
        {
            // The out parameter must be assigned before any early return.
            catalogFileName = null;

            // First check if the file is in a WindowsApps directory
            if (string.IsNullOrEmpty(inputFileName))
            {
                return false;
            }

            // Convert to lowercase for case-insensitive comparison
            string lowerCasePath = inputFileName.ToLowerInvariant();

            // Look for "\windowsapps" in the path
            int windowsAppsIndex = lowerCasePath.IndexOf(@"\windowsapps\", StringComparison.OrdinalIgnoreCase);
            // Matching includes both backslashes, so a folder merely starting with "windowsapps"
            // is not taken as a match.
            if (windowsAppsIndex == -1)
            {
                return false; // Not in WindowsApps directory
            }

            // Extract the package name (next directory after \windowsapps\)
            int packageNameStart = windowsAppsIndex + @"\WindowsApps\".Length;
            // A file sitting directly in WindowsApps, with no package folder after it, has no
            // further backslash and is rejected.
            int packageNameEnd = inputFileName.IndexOf('\\', packageNameStart);

            if (packageNameEnd == -1)
            {
                return false; // Malformed path
            }            

            // Build the path to the catalog
            string windowsAppPath = inputFileName.Substring(0, packageNameEnd + 1);
            string appCatalogString = Path.Combine(windowsAppPath, "AppxMetadata", "CodeIntegrity.cat");

            if (!File.Exists(appCatalogString))
            {
                return false;
            }
            if(FindCatalogEntry(appCatalogString, catalogMemberTag))
            {
                catalogFileName = appCatalogString;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks if a specific file is tagged in a catalog file
        /// </summary>
        /// <param name="catalogFilePath">Path to the CodeIntegrity.cat file</param>
        /// <param name="catalogMemberTag">The tag to search for in the catalog</param>
        /// <returns>True if the file is tagged in the catalog, false otherwise</returns>
        public static bool FindCatalogEntry(string catalogFilePath, string catalogMemberTag)
        {
            // Empty arguments are rejected before any native call is made.
            if (string.IsNullOrEmpty(catalogFilePath) || string.IsNullOrEmpty(catalogMemberTag))
            {
                return false;
            }

            // Check if the catalog file exists
            if (!File.Exists(catalogFilePath))
            {
                return false;
            }

            IntPtr catalogHandle = IntPtr.Zero;
            bool isTagged = false;

            try
            {
                // Open the catalog
                catalogHandle = CryptCATOpen(
                    catalogFilePath,
                    CRYPTCAT_OPEN_EXISTING,
                    IntPtr.Zero,
                    CRYPTCAT_VERSION_1,
                    0);

                // An invalid handle means the open failed. The error is read straight away, before any
                // other call can overwrite the last-error value.
                if (catalogHandle == IntPtr.Zero || catalogHandle == INVALID_HANDLE_VALUE)
                {
                    catalogHandle = IntPtr.Zero;
                    int error = Marshal.GetLastWin32Error();
                    Console.WriteLine($"CryptCATOpen Error: 0x{error:X8}");
                    return false;
                }                    
                // Look up the tag in the catalog
                IntPtr hash = CryptCATGetMemberInfo(catalogHandle, catalogMemberTag);
                if (hash != IntPtr.Zero)
                {
                    isTagged = true;
                }
                return isTagged;
            }
            finally
            {
                // Clean up resources
                if (catalogHandle != IntPtr.Zero)
                {
                    if (!CryptCATClose(catalogHandle))
                    {
                        int error = Marshal.GetLastWin32Error();
                        Console.WriteLine($"CryptCATClose Error: 0x{error:X8}");
                    }
                }             
            }
        }

        /// <summary>
        /// Checks if a file is signed using Windows App signing
        /// </summary>
        /// <param name="filePath">Full path to the file to check</param>
        /// <returns>True if the file is signed with Windows App signing, false otherwise</returns>
        public static bool IsWindowsAppFileSigned(string filePath, string fileAuthenticodeHash)
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            {
                return false;
            }

            string catalogFilePath;

            // First, check if we can find a Windows App catalog for this file
            if (!FindWindowsAppCatalog(filePath, fileAuthenticodeHash, out catalogFilePath))
            {
                return false; // No catalog file found
            }

            // The catalog lists the file; it vouches for it only when its own signature is valid
            // and chains to a trusted root.
            return IsCatalogSignatureTrusted(catalogFilePath);
        }

        private static bool IsCatalogSignatureTrusted(string catalogFilePath)
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = catalogFilePath
            };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            try
            {
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var trustData = new WINTRUST_DATA
                {
                    cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY
                };
                var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                int result = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref trustData);
                trustData.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref trustData);
                return result == 0;
            }
            finally
            {
                Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfoPtr);
            }
        }
    }

    public class WindowsAppCatalogInfo
    {
        public string FilePath { get; set; }
        public bool IsWindowsApp { get; set; }
        public bool HasCatalog { get; set; }
        public string CatalogPath { get; set; }
        public bool CatalogExists { get; set; }
    }

}
