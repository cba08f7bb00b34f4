/*
 * Holds the string keys that name configuration settings; each field's value is its own name with
 * the configuration_ prefix removed. The fields are static readonly rather than const, so other
 * assemblies read the value at run time instead of compiling a copy of it into their own code.
 * Changing a value here changes the key that every reader of that field uses.
 */
using System.Security.Permissions;

namespace MivoRia
{
    public class CommonNames
    {
        /// <summary>
        /// A key is matched only by the exact string it holds, so renaming a field is harmless, but
        /// editing a value changes which setting is looked up.
        /// </summary>
        public static readonly string configuration_EnvId = "EnvId";
        public static readonly string configuration_Token = "Token";
        public static readonly string configuration_LogLevel = "LogLevel";
        public static readonly string configuration_HttpsProxy = "HttpsProxy";
        public static readonly string configuration_SubsystemConfiguration = "SubsystemConfiguration";
        public static readonly string configuration_ProcessPriorityClass = "ProcessPriorityClass";
        public static readonly string configuration_CPULimit = "CPULimit";
        public static readonly string configuration_IOPSLimit = "IOPSLimit";
        public static readonly string configuration_MBPSLimit = "MBPSLimit";
        public static readonly string configuration_NetLimit = "NetLimit";
        public static readonly string configuration_IoPriority = "IoPriority";
        public static readonly string configuration_PreferOplocks = "PreferOplocks";
        public static readonly string configuration_DriverOverrides = "DriverOverrides";
        public static readonly string configuration_FullVolumeScan = "FullVolumeScan";
        public static readonly string configuration_PreserveLastAccessTime = "PreserveLastAccessTime";
        public static readonly string configuration_LockFile = "LockFile";
        public static readonly string configuration_InstallationMode = "InstallationMode";
        public static readonly string configuration_APIServer = "APIServer";
        public static readonly string configuration_SkipDotNetNativeImages = "SkipDotNetNativeImages";
        public static readonly string configuration_StoreClrMetadataHeader = "StoreClrMetadataHeader";
        public static readonly string configuration_MaxNumberOfUploaders = "MaxNumberOfUploaders";
        public static readonly string configuration_NativeImagesLogLevel = "NativeImagesLogLevel";
    }
}
