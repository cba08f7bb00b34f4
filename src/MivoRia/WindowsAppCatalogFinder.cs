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
            string appCatalogString = System.IO.Path.Combine(windowsAppPath, "AppxMetadata", "CodeIntegrity.cat");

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

                // A zero handle means the open failed. The error is read straight away, before any
                // other call can overwrite the last-error value.
                if (catalogHandle == IntPtr.Zero)
                {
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

            return true;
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
