/*
 * Abstract settings layer that reads and writes named values through the abstract typed get, set
 * and delete methods a subclass implements, and turns raw stored values into validated settings
 * with defaults. It also keeps runtime state that is not persisted: a server-communication
 * suspension flag paired with a manual-reset event, a Serilog level switch, and an uninstall
 * timestamp. Registration builds an idempotency key from the hostname and primary adapter MAC, or
 * from a machine-level environment variable, posts it with the stored token to the registration
 * API, and persists the returned asset id. Sleep and installation mode changes go to the driver,
 * then the subsystem flags, then the store, then an audit-log event. ClientFactory must be
 * assigned before Client, RegisterAsset or SendMetadata are used.
 */
using Microsoft.Extensions.Http;
using Microsoft.Win32;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using MivoRia;
using QuameDor.ApiModels;
using QuameDor.http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using static MivoRia.Win32Interop;

namespace QuameDor
{
    /// <summary>
    /// Subclasses supply the backing store; every getter here treats a false return from the store
    /// as "missing" and falls back to a default.
    /// </summary>
    public abstract class Configuration : IConfiguration
    {
        /// <summary>
        /// Prefix for every log message written by this class.
        /// </summary>
        private static readonly string _moduleName = "Configuration";

        /// <summary>
        /// Returned by GetMaxNumberOfUploaders when the stored value is missing or outside 1..100.
        /// </summary>
        public const uint DefaultMaxNumberOfUploaders = 5;
        /// <summary>
        /// Returned by GetNativeImagesLogLevel when the stored value is missing or above Fatal.
        /// </summary>
        public const LogEventLevel DefaultNativeImagesLogLevel = LogEventLevel.Debug;

        /// <summary>
        /// Value names passed as keys to the abstract Get/Set/DeleteValue methods.
        /// </summary>
        public static readonly string _assetIdName = "AssetId";
        public static readonly string _envIdName = CommonNames.configuration_EnvId;
        public static readonly string _tokenName = CommonNames.configuration_Token;
        public static readonly string _logLevelName = CommonNames.configuration_LogLevel;
        public static readonly string _traceHttpName = "TraceHttp";
        public static readonly string _proxyName = CommonNames.configuration_HttpsProxy;
        public static readonly string _actionIntervalName = "ActionIntervalSeconds";
        public static readonly string _tdtpName = "TDTP";
        public static readonly string _installFolderName = "InstallFolder";
        public static readonly string _subsystemConfigurationName = CommonNames.configuration_SubsystemConfiguration;
        /// <summary>
        /// Environment variable read at machine scope in RegisterAsset; a non-empty value replaces
        /// the hostname@MAC idempotency key.
        /// </summary>
        public static readonly string _registrationKeyEnv = "ALRELIO_REGISTRATION_KEY";

        /// <summary>
        /// Both timestamps are stored and returned as plain strings with no parsing or format
        /// check.
        /// </summary>
        public static readonly string _lastUpdateTime = "LastUpdateTime";
        public static readonly string _lastCriticalErrorTime = "LastCriticalErrorTime";
        
        public static readonly string _ProcessPriorityClass = CommonNames.configuration_ProcessPriorityClass;
        public static readonly string _CPULimit = CommonNames.configuration_CPULimit;
        public static readonly string _IOPSLimit = CommonNames.configuration_IOPSLimit;
        public static readonly string _MBPSLimit = CommonNames.configuration_MBPSLimit;
        public static readonly string _NetLimit = CommonNames.configuration_NetLimit;

        public static readonly string _IoPriorityHint = CommonNames.configuration_IoPriority;

        /// <summary>
        /// Persisted as an int; GetShutdownReason maps any undefined int back to None.
        /// </summary>
        public enum ShutdownReason
        {
            None = 0,
            UninstallPending = 1
        }
        public static readonly string _ShutdownReason = "ShutdownReason";

        public static readonly string _PreferOplocks = CommonNames.configuration_PreferOplocks;
        public static readonly string _PreserveLastAccessTime = CommonNames.configuration_PreserveLastAccessTime;
        public static readonly string _LockFile = CommonNames.configuration_LockFile;
        public static readonly string _apiServerName = CommonNames.configuration_APIServer;

        /// <summary>
        /// Manual-reset, so once set it stays signaled for every waiter until
        /// ResumeServerCommunication resets it.
        /// </summary>
        private readonly ManualResetEvent _serverCommunicationSuspendedEvent = new(initialState: false);
        /// <summary>
        /// Changed together with the event in SuspendServerCommunication and
        /// ResumeServerCommunication; there is no lock around the pair.
        /// </summary>
        private bool serverCommunicationSuspended;
        /// <summary>
        /// Public so loggers can be bound to it; the Information start level is overwritten by
        /// UpdateLogLevel in the constructor.
        /// </summary>
        public LoggingLevelSwitch logLevelSwitch = new(initialMinimumLevel: LogEventLevel.Information);
        /// <summary>
        /// Held in memory only; nothing here writes it to the store.
        /// </summary>
        private long uninstallTimestamp;

        private IHttpClientFactory? _httpClientFactory;

        /// <summary>
        /// AssetPolicy and SubsystemConfiguration are created before ScanConfig, which receives
        /// this instance. UpdateLogLevel calls the abstract GetIntValue, so the subclass override
        /// runs before the subclass constructor body.
        /// </summary>
        public Configuration()
        {
            AssetPolicy = new AssetPolicy();
            SubsystemConfiguration = new();
            ScanConfig = new(this);
            UpdateLogLevel();
        }

        public void SetUninstallTime(long timestamp)
        {
            uninstallTimestamp = timestamp;
        }

        public long GetUninstallTime()
        {
            return uninstallTimestamp;
        }

        /// <summary>
        /// Each getter returns false when the value is absent, and callers then use their own
        /// defaults.
        /// </summary>
        public abstract bool GetStringValue(string valueName, out string value);
        public abstract bool GetIntValue(string valueName, out int value);
        public abstract bool GetLongValue(string valueName, out long value);
        public abstract bool SetValue(string key, object value);

        public abstract bool DeleteValue(string key);

        public abstract string[] GetValueNames();

        /// <summary>
        /// Exposed as a WaitHandle so callers can wait on suspension but cannot set or reset it.
        /// </summary>
        public System.Threading.WaitHandle GetServerCommunicationSuspendedEvent() => _serverCommunicationSuspendedEvent;

        public bool IsServerCommunicationSuspended => serverCommunicationSuspended;

        /// <summary>
        /// Set to true by RegisterAsset after a successful registration.
        /// </summary>
        public bool IsInstallationModePolicyEvaluationPending { get; set; } = false;

        public DateTimeOffset? ServerCommunicationResumeDate { get; set; }

        /// <summary>
        /// The flag and event change only on the first call. Every call recomputes the resume date,
        /// so repeated calls overwrite it.
        /// </summary>
        public void SuspendServerCommunication(object? retryAfter)
        {
            if (!serverCommunicationSuspended)
            {
                serverCommunicationSuspended = true;
                _serverCommunicationSuspendedEvent.Set();
            }

            DateTimeOffset? resume = default;
            if (retryAfter is not null)
            {
                // A TimeSpan is relative to now, e.g. 90 seconds at 10:00:00 gives a resume date
                // of 10:01:30.
                if (retryAfter is TimeSpan ts)
                {
                    resume = DateTimeOffset.Now.AddSeconds(ts.TotalSeconds);
                    Log.Error($"{_moduleName}: Should retry after {ts.TotalSeconds} seconds at {resume}");
                }
                else if (retryAfter is DateTimeOffset rt)
                {
                    Log.Error($"{_moduleName}: Should retry at {rt}");
                    resume = rt;
                }
                else
                {
                    Log.Error(_moduleName + ": Unexpected object type: " + retryAfter.GetType().FullName);
                }
            }

            // A null or unrecognized retryAfter clears any resume date set by an earlier call.
            if (resume is not null)
            {
                ServerCommunicationResumeDate = resume.Value;
            }
            else
            {
                ServerCommunicationResumeDate = default;
            }
        }

        /// <summary>
        /// Unconditional, so calling it when not suspended is harmless and still clears the date.
        /// </summary>
        public void ResumeServerCommunication()
        {
            serverCommunicationSuspended = false;
            ServerCommunicationResumeDate = default;
            _serverCommunicationSuspendedEvent.Reset();
        }

        /// <summary>
        /// Replaced in place by callers; the constructor guarantees it is never null at first.
        /// </summary>
        public AssetPolicy AssetPolicy { get; set; }

        /// <summary>
        /// Derived, not stored: any nonzero subsystem flag bit gives ACTIVE, and all-zero flags
        /// give PASSIVE.
        /// </summary>
        public AssetPolicy.ForwarderMode ForwarderMode => SubsystemConfiguration.ToFlags() != 0 ? AssetPolicy.ForwarderMode.ACTIVE : AssetPolicy.ForwarderMode.PASSIVE;

        /// <summary>
        /// Write-only; the only reader is the Client getter.
        /// </summary>
        public IHttpClientFactory? ClientFactory
        {
            set { _httpClientFactory = value; }
        }

        /// <summary>
        /// Each get creates a new named client from the factory. It throws if no factory was
        /// assigned, which RegisterAsset's outer catch turns into a false result.
        /// </summary>
        public HttpClient Client
        {
            get
            {
                if (_httpClientFactory is null)
                {
                    throw new Exception(_moduleName + ": HttpClient factory is not set");
                }

                return _httpClientFactory.CreateClient(HttpConstants.ASSET_NAMED_CLIENT);
            }
        }

        /// <summary>
        /// Holds server-derived subsystem configuration
        /// </summary>
        public SubsystemConfiguration SubsystemConfiguration { get; set; }

        /// <summary>
        /// Holds scanning configuration
        /// </summary>
        public ScanConfiguration ScanConfig { get; set; }

        /// <summary>
        /// Stored flags are applied only when present. The int is cast to uint, so e.g. -1 becomes
        /// 0xFFFFFFFF. The asset policy then loads itself using this instance as its store.
        /// </summary>
        public void LoadPersistedConfig()
        {
            if (GetIntValue(_subsystemConfigurationName, out var flags))
            {
                SubsystemConfiguration.FromFlags((uint)flags);
            }
            AssetPolicy.LoadPersistedAssetPolicy(this);
        }

        /// <summary>
        /// Queries WMI for adapters with both a MAC and a DNS hostname and returns the one with the
        /// lowest Index. ToList materializes the results before the searcher is disposed, and First
        /// throws when nothing matches.
        /// </summary>
        public static ManagementObject GetNetworkInterfaceObject()
        {
            SelectQuery query = new("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE MACAddress != null AND DNSHostname != null");

            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            return searcher.Get().Cast<ManagementObject>().ToList().OrderBy(
                o => (uint)o.Properties["Index"].Value
            ).First();
        }

        /// <summary>
        /// Returns true only after the server accepted the request and the asset id was written to
        /// the store. Every failure path logs and returns false instead of throwing.
        /// </summary>
        public async System.Threading.Tasks.Task<bool> RegisterAsset(System.Threading.CancellationToken cancellationToken)
        {
            string? registrationKey = null;

            var envId = GetEnvId();
            // The token is required. A missing envId only fails at the emptiness check below.
            if (!GetStringValue(_tokenName, out var token))
            {
                Log.Logger.Error(_moduleName + ": Could not get Token, aborting");
                return false;
            }

            if (string.IsNullOrEmpty(envId) || string.IsNullOrEmpty(token))
            {
                Log.Logger.Error(_moduleName + ": EnvId and Token required for registration, aborting");
                return false;
            }


            string hostname = Environment.MachineName;
            try
            {
                // Any exception in this block, including the Remove call when AddressLength is 0,
                // falls back to the machine name alone as the key.
                MivoRia.Win32Interop.IP_ADAPTER_INFO NetInfo;
                MivoRia.Win32Interop.GetPrimaryAdapter(out NetInfo);

                StringBuilder sb = new();
                for (int i = 0; i < NetInfo.AddressLength; i++)
                {
                    // Each byte becomes two hex digits and a colon, e.g. 00 1A 2B gives
                    // "00:1A:2B:", and the trailing colon is removed next.
                    sb.Append(String.Format("{0:X2}:", NetInfo.Address[i]));
                }
                sb.Remove(sb.Length - 1, 1);
                string mac = sb.ToString();
                string currentIp = NetInfo.IpAddressList.IpAddress.Address;

                // Key shape is host@MAC, e.g. "PC1@00:1A:2B:3C:4D:5E".
                registrationKey = hostname + "@" + mac;

                Log.Logger.Information($"{_moduleName}: Registration using MAC: {mac}; hostname: {hostname}; IP: {currentIp}");
            }
            catch (Exception e)
            {
                Log.Logger.Warning(_moduleName + ": Unable to parse MAC address. Using only hostname. Cause: " + e.Message);
                Log.Logger.Warning(_moduleName + ": Registration using MAC: " + hostname);
                registrationKey = Environment.MachineName;
            }

            try
            {
                var payload = new CreateAssetRequest
                {
                    Label = Environment.MachineName,
                    EnvId = new EnvironmentId
                    {
                        Id = envId,
                    },
                };

                // A non-empty machine-level variable takes precedence over the computed
                // hostname@MAC key.
                var runtimeKey = Environment.GetEnvironmentVariable(_registrationKeyEnv, EnvironmentVariableTarget.Machine);
                if (String.IsNullOrEmpty(runtimeKey))
                {
                    runtimeKey = registrationKey;
                }
                else
                {
                    Log.Logger.Information(_moduleName + ": registration key from environment variable " + runtimeKey);
                }

                // The key goes into the query string, so characters such as '@' and ':' are
                // percent-encoded.
                var idempotencyKey = WebUtility.UrlEncode(runtimeKey);

                var content = JsonContent.Create(
                    payload,
                    mediaType: new MediaTypeHeaderValue("application/json")
                    {
                        CharSet = Encoding.UTF8.WebName
                    });

                // URI is the registration API base plus a fixed version segment plus the assets
                // path with the idempotency key.
                using var request = new HttpRequestMessage
                {
                    RequestUri = new Uri(SwellCommon.GetRegistrationAPI() + "/v202112" + "/assets?idempotency_key=" + idempotencyKey),
                    Method = HttpMethod.Post,
                    Content = content,
                };
                // The stored token is sent as the raw Authorization value; no scheme prefix is
                // added here.
                request.Headers.Add("Authorization", token);

                using var createAssetResponseRaw = await Client.SendAsync(request, cancellationToken);

                // On a non-success status, the response body is read and logged with the status
                // code, and the method returns false.
                if (!createAssetResponseRaw.IsSuccessStatusCode)
                {
                    var content_str = await createAssetResponseRaw.Content.ReadAsStringAsync();

                    Log.Logger.Error($"{_moduleName}: Create asset API failed. The response from {SwellCommon.GetRegistrationAPI()} was: {createAssetResponseRaw.StatusCode}: {content_str}");
                    return false;
                }

                Log.Logger.Debug(_moduleName + ": Create asset API call successful");


                CreateAssetResponse? createAssetResponse = null;
                // A body that cannot be deserialized is logged and treated as a failed
                // registration.
                try
                {
                    createAssetResponse = await createAssetResponseRaw.Content.ReadFromJsonAsync<CreateAssetResponse>(cancellationToken: cancellationToken);

                }
                catch (Exception e)
                {
                    Log.Error(_moduleName + ": Unable to de-serialize CreateAssetResponse: " + e.Message);
                    return false;
                }

                Log.Logger.Information(_moduleName + ": service returned asset id " + createAssetResponse.Id.Id);
                // Set before the asset id is persisted, so it stays true even if SetValue fails
                // below.
                IsInstallationModePolicyEvaluationPending = true; // force evaluation on next checkin
                // Persisting the id is what makes IsAssetRegistered and GetAssetId see the
                // registration afterwards.
                if (!SetValue(_assetIdName, createAssetResponse.Id.Id))
                {
                    Log.Logger.Error(_moduleName + ": Registered asset but failed to write to registry (not running as admin perhaps?)");
                    return false;
                }

                return true;

            }
            catch (Exception e)
            {
                // Exceptions caused by cancellation are not logged, but the method still returns
                // false.
                if (!cancellationToken.IsCancellationRequested)
                {
                    Log.Logger.Error($"{_moduleName}: Exception caught while registering at {SwellCommon.GetRegistrationAPI()}: {e}");
                }
            }

            return false;
        }

        /// <summary>
        /// Registered means the store holds a non-empty asset id.
        /// </summary>
        public bool IsAssetRegistered()
        {
            var assetId = GetAssetId();
            return !String.IsNullOrEmpty(assetId);
        }

        public string? GetAssetId()
        {
            if (!GetStringValue(_assetIdName, out var assetId))
            {
                return null;
            }

            return assetId;
        }

        public string? GetEnvId()
        {
            if (!GetStringValue(_envIdName, out var envId))
            {
                return null;
            }

            return envId;
        }

        public bool HttpTraceEnabled { get; set; }

        /// <summary>
        /// Updates the logging level switch and HTTP tracing
        /// </summary>
        /// <returns>Updated logging level</returns>
        public LogEventLevel UpdateLogLevel()
        {
            // An unreadable or out-of-range level falls back to Information through GetLogLevel.
            // TraceHttp enables tracing only when it is greater than 0, and a missing value
            // disables it.
            logLevelSwitch.MinimumLevel = GetLogLevel();
            if (!GetIntValue(_traceHttpName, out var value))
            {
                HttpTraceEnabled = false;
            }
            else
            {
                HttpTraceEnabled = (0 < value);
            }

            return logLevelSwitch.MinimumLevel;
        }

        /// <summary>
        /// Serilog levels run from Verbose (0) to Fatal (5), e.g. a stored 1 gives Debug, and 7 or
        /// -1 gives Information.
        /// </summary>
        public LogEventLevel GetLogLevel()
        {
            if (!GetIntValue(_logLevelName, out var value))
            {
                return LogEventLevel.Information;
            }
            var level = (LogEventLevel)value;
            if (level < LogEventLevel.Verbose || level > LogEventLevel.Fatal)
            {
                return LogEventLevel.Information;
            }

            return level;
        }

        /// <summary>
        /// Accepts 0..100 inclusive; a missing or out-of-range value returns 0.
        /// </summary>
        public int GetCPULimit()
        {
            if (!GetIntValue(_CPULimit, out var value))
            {
                return 0;
            }
            if (value < 0 || value > 100)
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Any nonzero stored value means true; a missing value means false.
        /// </summary>
        public bool GetPreserveLastAccessTime()
        {
            if (!GetIntValue(_PreserveLastAccessTime, out var value))
            {
                return false;
            }
            return value != 0;
        }

        /// <summary>
        /// Unlike its neighbours, a missing value defaults to true here.
        /// </summary>
        public bool GetSkipDotNetNativeImages()
        {
            if (!GetIntValue(CommonNames.configuration_SkipDotNetNativeImages, out var value))
            {
                return true;
            }
            return value != 0;
        }

        public bool GetStoreClrMetadataHeader()
        {
            if (!GetIntValue(CommonNames.configuration_StoreClrMetadataHeader, out var value))
            {
                return false;
            }
            return value != 0;
        }
        
        /// <summary>
        /// A negative stored value is clamped to 0 before the cast to uint.
        /// </summary>
        public uint GetNetLimit()
        {
            if (!GetIntValue(_NetLimit, out var value))
            {
                return 0;
            }
            if (value < 0)
            {
                return 0;
            }

            return (uint)value;
        }

        /// <summary>
        /// Gets the disk IO limit.
        /// </summary>
        /// <param name="maxIOPS">Maximum 8k blocks per second.</param>
        /// <param name="maxMBPS">Maximum MB/s.</param>
        public void GetDiskIoLimit(out int maxIOPS, out int maxMBPS)
        {
            // The two values are read independently, and each missing one becomes 0. There is no
            // range check, so stored negatives are returned as they are.
            var hasIops = GetIntValue(_IOPSLimit, out maxIOPS);
            var hasMbps = GetIntValue(_MBPSLimit, out maxMBPS);

            if (!hasIops)
            {
                maxIOPS = 0;
            }
            if (!hasMbps)
            {
                maxMBPS = 0;
            }
        }

        public ShutdownReason GetShutdownReason()
        {
            if (!GetIntValue(_ShutdownReason, out var value))
            {
                return ShutdownReason.None;
            }

            // Only the defined values 0 and 1 pass; any other stored int is logged and reported as
            // None.
            if (!Enum.IsDefined(typeof(ShutdownReason), value))
            {
                Log.Error($"{_moduleName}: Failed to parse: {value}");
                return ShutdownReason.None;
            }

            return (ShutdownReason)value;
        }

        /// <summary>
        /// Deletes only when a value exists. The DeleteValue result is ignored, and store
        /// exceptions are logged rather than propagated.
        /// </summary>
        public void ResetShutdownReason()
        {
            try
            {
                if (GetIntValue(_ShutdownReason, out _))
                {
                    DeleteValue(_ShutdownReason);
                }
            }
            catch (Exception e)
            {
                Log.Error(_moduleName + ": Failed to reset shutdown reason: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the stored value without validation; a missing value gives 0.
        /// </summary>
        public int GetActionIntervalSeconds()
        {
            if (!GetIntValue(_actionIntervalName, out var value))
            {
                return 0;
            }

            return value;
        }

        /// <summary>
        /// Null means missing; an empty stored string is returned as it is.
        /// </summary>
        public string? GetInstallFolder()
        {
            if (!GetStringValue(_installFolderName, out var installFolder))
            {
                return null;
            }

            return installFolder;
        }

        public string? GetLastUpdateTime()
        {
            if (!GetStringValue(_lastUpdateTime, out var lastUpdateTime))
            {
                return null;
            }

            return lastUpdateTime;
        }

        public bool SetLastUpdateTime(string lastUpdateTime)
        {
            return SetValue(_lastUpdateTime, lastUpdateTime);
        }

        public string? GetLastCriticalErrorTime()
        {
            if (!GetStringValue(_lastCriticalErrorTime, out var lastCriticalErrorTime))
            {
                return null;
            }

            return lastCriticalErrorTime;
        }

        public bool SetLastCriticalErrorTime(string lastCriticalErrorTime)
        {
            return SetValue(_lastCriticalErrorTime, lastCriticalErrorTime);
        }

        /// <summary>
        /// Accepts 1..100 inclusive, e.g. 0 or 150 gives the default of 5.
        /// </summary>
        public uint GetMaxNumberOfUploaders()
        {
            if (!GetIntValue(CommonNames.configuration_MaxNumberOfUploaders, out var num_of_uploaders))
            {
                return DefaultMaxNumberOfUploaders;
            }
            if (num_of_uploaders < 1 || num_of_uploaders > 100)
            {
                return DefaultMaxNumberOfUploaders;
            }

            return (uint)num_of_uploaders;
        }

        /// <summary>
        /// Only values above Fatal are rejected, e.g. 9 gives Debug and 3 gives Warning.
        /// </summary>
        public LogEventLevel GetNativeImagesLogLevel()
        {
            if (!GetIntValue(CommonNames.configuration_NativeImagesLogLevel, out var level))
            {
                return DefaultNativeImagesLogLevel;
            }
            if (level > (int)LogEventLevel.Fatal)
            {
                return DefaultNativeImagesLogLevel;
            }

            return (LogEventLevel)level;
        }

        /// <summary>
        /// Delete the access token from configuration
        /// </summary>
        public void PurgeRegistrationParams()
        {
            // Once the token is deleted, RegisterAsset fails at its token check until a new token
            // is stored.
            DeleteValue(_tokenName);
        }

        /// <summary>
        /// Indicate that this service has validated the TDTP information
        /// </summary>
        public void RemoveTDTPMarker()
        {
            // Deletes the stored TDTP value; the DeleteValue result is not returned.
            DeleteValue(_tdtpName);
        }

        public string GetSwellVersion()
        {
            string fullCurrentPath = AppContext.BaseDirectory;
            // The path is built by appending the file name directly to AppContext.BaseDirectory,
            // and FileVersion can be null when the file carries no version resource.
            return System.Diagnostics.FileVersionInfo.GetVersionInfo(fullCurrentPath + "quamedor.exe").FileVersion;
        }

        /// <summary>
        /// Virtual so subclasses can replace the upload. The default passes this configuration to
        /// the AssetMetadataApi singleton along with a fresh client from Client.
        /// </summary>
        public virtual async System.Threading.Tasks.Task<bool> SendMetadata(System.Threading.CancellationToken cancellationToken)
        {
            var api = AssetMetadataApi.GetInstance(this);

            return await api.UploadMetadata(Client, cancellationToken);
        }

        /// <summary>
        /// A driver failure returns false before the subsystems or the store are touched; with no
        /// driver connected, the driver step is skipped. Store failures are only logged, and the
        /// method still returns true.
        /// </summary>
        public bool EnableSleepMode(bool enable)
        {
            // if we are connected load with driver
            if (DriverConnection.GetInstance().IsDriverConnected())
            {
                var success = DriverConnection.GetInstance().SWEnableSleepMode(enable);
                if (success)
                {
                    Log.Logger.Information($"{_moduleName}: Successfully set driver sleep mode to {enable}");
                }
                else
                {
                    Log.Logger.Error($"{_moduleName}: Failed to set driver sleep mode to {enable}");
                    return false;
                }
            }

            // update subsystems
            SubsystemConfiguration.EnableSleepMode(enable);

            // store result in registry
            if (enable)
            {
                // if enabling sleep mode, store the subsytem configuration in registry
                var success = SetValue(_subsystemConfigurationName, SubsystemConfiguration.ToFlags());
                // Failure is logged only, so the in-memory subsystem state and the store can
                // disagree until the next successful write.
                if (!success)
                {
                    Log.Logger.Error(_moduleName + ": EnableSleepMode() failed to update configuration settings");
                }
            }
            else
            {
                // if disabling sleep mode, remove the subsystem configuration in the registry
                var success = DeleteValue(_subsystemConfigurationName);
                // Same as above: the subsystems are already switched even if the stored flags
                // remain.
                if (!success)
                {
                    Log.Logger.Error(_moduleName + ": EnableSleepMode() failed to delete configuration settings");
                }
            }

            // The audit event is queued whatever the store outcome was.
            ForwarderEventsQueue.GetInstance().AddAuditLogSleepMode(enable);

            return true;
        }

        /// <summary>
        /// The StoreInstallationMode result is ignored. PASSIVE enables sleep mode, while ACTIVE
        /// and UNSPECIFIED disable it.
        /// </summary>
        public bool SetInstallationMode(AssetPolicy.ForwarderMode newMode)
        {
            StoreInstallationMode(newMode);
            return EnableSleepMode(AssetPolicy.ForwarderMode.PASSIVE == newMode);
        }

        /// <summary>
        /// Retrieve ProcessPriorityClass from registry, or normal, if not defined
        /// </summary>
        public System.Diagnostics.ProcessPriorityClass GetDesiredProcessPriorityClass()
        {
            // Parsing trims the value and ignores case. Only Idle, BelowNormal and AboveNormal are
            // accepted, so e.g. " idle " gives Idle, while "High", "RealTime" or text that does
            // not parse gives Normal.
            var klass = System.Diagnostics.ProcessPriorityClass.Normal;
            if (GetStringValue(_ProcessPriorityClass, out var value))
            {
                value = value.Trim();
                if (System.Enum.TryParse<System.Diagnostics.ProcessPriorityClass>(value, true, out var new_klass))
                {
                    switch (new_klass)
                    {
                        case System.Diagnostics.ProcessPriorityClass.Idle:
                        case System.Diagnostics.ProcessPriorityClass.AboveNormal:
                        case System.Diagnostics.ProcessPriorityClass.BelowNormal:
                            {
                                klass = new_klass;
                                break;
                            }
                    }
                }
            }
            return klass;
        }

        /// <summary>
        /// Retrieve IoPriorityHint from registry, or normal, if not defined
        /// </summary>
        public IoPriorityHint GetDesiredIoPriorityHint()
        {
            // Any name that parses, ignoring case and surrounding spaces, is accepted; text that
            // does not parse gives Normal.
            var iopriority = IoPriorityHint.Normal;
            if (GetStringValue(_IoPriorityHint, out var value))
            {
                value = value.Trim();
                if (System.Enum.TryParse<IoPriorityHint>(value, true, out var new_ioHint))
                {
                    iopriority = new_ioHint;
                }
            }
            return iopriority;
        }

        /// <summary>
        /// Known modes are written as their int value. Any other value is logged and returns false
        /// without writing.
        /// </summary>
        public bool StoreInstallationMode(AssetPolicy.ForwarderMode eInstallationMode)
        {
            var int_value = 0;
            switch (eInstallationMode)
            {
                case AssetPolicy.ForwarderMode.UNSPECIFIED:
                    int_value = (int)AssetPolicy.ForwarderMode.UNSPECIFIED;
                    break;
                case AssetPolicy.ForwarderMode.PASSIVE:
                    int_value = (int)AssetPolicy.ForwarderMode.PASSIVE;
                    break;
                case AssetPolicy.ForwarderMode.ACTIVE:
                    int_value = (int)AssetPolicy.ForwarderMode.ACTIVE;
                    break;
                default:
                    Log.Error($"{_moduleName}: Unknown sleep mode: {(int)eInstallationMode}");
                    return false;
            }

            return SetValue(CommonNames.configuration_InstallationMode, int_value);
        }

        public bool LoadInstallationMode(out AssetPolicy.ForwarderMode eInstallationMode)
        {
            var int_value = 0;
            var res = GetIntValue(CommonNames.configuration_InstallationMode, out int_value);
            // The stored int is checked with IsDefined against ForwarderOverrideType and then cast
            // to ForwarderMode. A missing or rejected value yields UNSPECIFIED and false.
            if (res && System.Enum.IsDefined(typeof(ForwarderOverrideType), (ForwarderOverrideType)int_value))
            {
                eInstallationMode = (AssetPolicy.ForwarderMode)int_value;
                return true;
            }

            eInstallationMode = AssetPolicy.ForwarderMode.UNSPECIFIED;
            return false;
        }

        /// <summary>
        /// Returns the store's DeleteValue result unchanged.
        /// </summary>
        public bool RemoveInstallationMode()
        {
            return DeleteValue(CommonNames.configuration_InstallationMode);
        }

        /// <summary>
        /// The return value says whether the setting exists. A positive value means true, and zero
        /// or negative means false.
        /// </summary>
        public bool GetPreferOplocks(out bool preferOplocks)
        {
            if (GetIntValue(_PreferOplocks, out var value))
            {
                preferOplocks = value > 0;
                return true;
            }
            preferOplocks = false;
            return false;
        }

        /// <summary>
        /// Implemented by the subclass for its own store.
        /// </summary>
        public abstract bool CopyValueToDriverCache(string key);
    }
}
