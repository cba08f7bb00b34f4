/*
 * Controls the kernel driver's service start mode and running state from policy, and wraps the
 * native driver handle that the rest of the agent uses for events, file locks, tracing and
 * statistics. ReEvaluateDriverState reads the policy through IsDriverAllowedToRun and then calls
 * EnableDriverIf or DisableDriverIf, which change the service through ServiceManager and
 * FilterManager. OpenDriverConnectionIf opens the handle and checks the protocol version before
 * other calls can reach the driver. The handle-based methods check IsDriverConnected and return
 * failure while no handle is open. One shared _lock guards the handle and the service changes, and
 * a byte of alert flags makes each kind of failure alert go out once until the enable decision
 * changes.
 */
using System;
using System.Runtime.InteropServices;
using MivoRia;
using Serilog;
using QuameDor.Actions;
using System.IO;
using System.Threading;
using QuameDor.ApiModels;

namespace QuameDor
{
    /// <summary>
    /// Process-wide single instance obtained through GetInstance, because the constructor is
    /// private.
    /// </summary>
    public class DriverConnection
    {
        private const string _moduleName = "DriverConnection";
        /// <summary>
        /// Set once by GetInstance through CompareExchange and read without a lock after that.
        /// </summary>
        private static DriverConnection _instance;

        /// <summary>
        /// Each value is a distinct bit, so both failures can be recorded together, for example
        /// 0x01 | 0x02 = 0x03 in _driverStateAlerts.
        /// </summary>
        private enum DriverStateAlerts : byte
        {
            None = 0x00,
            ConnectFailed = 0x01,
            ConfigurationFailed = 0x02
        }

        /// <summary>
        /// Gives FileLocker access to the private DoLockFile and _pathTracker through the
        /// IFileLockHost interface, without making them public on DriverConnection.
        /// </summary>
        private class FileLockHostAdapter : FileLocker.IFileLockHost
        {
            private DriverConnection _driverConnection;
            public FileLockHostAdapter(DriverConnection driverConnection) 
            {
                this._driverConnection = driverConnection;
            }

            public bool IsDriverConnected()
            {
                return this._driverConnection.IsDriverConnected();
            }

            public bool LockFile(string fileName, bool bLock)
            {
                return this._driverConnection.DoLockFile(fileName, bLock);
            }

            public PathTracker PathTracker
            {
                get
                {
                    return this._driverConnection._pathTracker;
                }
            }
        }

        /// <summary>
        /// Monitor lock shared by the handle and service-state methods. A C# lock can be taken
        /// again by the thread that holds it, so ReEvaluateDriverState can hold it while
        /// EnableDriverIf or DisableDriverIf lock it again, and OpenDriverConnectionIf can call
        /// CloseDriverConnection inside it.
        /// </summary>
        private object _lock { get; set; } = new object();

        private FileLockHostAdapter _fileLockHost = null;

        private PathTracker _pathTracker = new PathTracker();

        /// <summary>
        /// Last enable decision acted on. When a new decision differs from this value,
        /// ReEvaluateDriverState sends the audit event and the metadata.
        /// </summary>
        private bool _previousSendDriverState = false;
        /// <summary>
        /// Bitmask of the DriverStateAlerts already reported since the last ClearDriverStateAlerts.
        /// </summary>
        private byte _driverStateAlerts = 0x00;

        // Attributes to interact with the driver
        private IntPtr _driverHandle = DriverLibrary.INVALID_HANDLE_VALUE;

        // Kernel log attributes
        private static int _logEnabled = 0;
        /// <summary>
        /// Level passed to SWTraceControl when tracing is enabled. It starts at Error and is
        /// changed by UpdateKernelTraceLevel.
        /// </summary>
        private ulong _driverTraceLevel = (ulong)DriverLibrary.TraceLevel.Error;

        // Access to the configuration
        private Configuration _configuration { get; set; }
        /// <summary>
        /// Token passed to _configuration.SendMetadata when the driver enable decision changes.
        /// </summary>
        public CancellationToken CancellationToken { get; set; }

        private DriverConnection()
        {
            // Get my configuration
            _configuration = RegistryConfiguration.Instance;
            // Seeds the previous decision with the current one, so the first ReEvaluateDriverState
            // sends an audit event only if the decision has changed since construction.
            _previousSendDriverState = this.IsDriverAllowedToRun();
            _fileLockHost = new FileLockHostAdapter(this);
        }

        /// <summary>
        /// Releases the native handle when the instance is collected. CloseDriverConnection does
        /// nothing if no handle is open.
        /// </summary>
        ~DriverConnection()
        {
            CloseDriverConnection();
        }

        public static DriverConnection GetInstance()
        {
            if(_instance == null)
            {
                // If two threads race here, only the first CompareExchange stores its instance.
                // The other new DriverConnection is dropped, and because it never opened a handle,
                // its finalizer closes nothing.
                System.Threading.Interlocked.CompareExchange(ref _instance, new DriverConnection(), null);
            }

            return _instance;
        }

        /// <summary>
        /// Returns true only when every gate passes, checked in this order: policy consumed,
        /// install mode not passive, realtime scan enabled in the asset policy, realtime processing
        /// enabled in the subsystem configuration, and no DriverDisable override.
        /// </summary>
        public bool IsDriverAllowedToRun()
        {
            // WaitOne(0) tests the event without blocking. Until the policy has been consumed, the
            // driver counts as not allowed.
            if (!FileSelection.PolicyConsumedEvent.WaitOne(0))
            {
                return false;
            }

            AssetPolicy.ForwarderMode mode;
            // If the installation mode cannot be loaded, this gate is skipped and the later checks
            // decide.
            if (_configuration.LoadInstallationMode(out mode))
            {
                // If we're in passive mode, always disable the driver, in case it has been installed
                if (AssetPolicy.ForwarderMode.PASSIVE == mode)
                {
                    return false;
                }
            }

            if (!_configuration.AssetPolicy.RealtimeScanEnabled)
            {
                return false;
            }
            
            if (!_configuration.SubsystemConfiguration.RealtimeProcessingEnabled)
            {
                return false;
            }

            int checkDriverRun;
            // An override value other than DriverDisable, or no override at all, leaves the driver
            // allowed.
            if (GetDriverOverrides(out checkDriverRun))
            {
                if (checkDriverRun == (int)DriverOverrides.DriverDisable)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Looks in the asset policy first, then in the configuration under the enum member's name.
        /// Returns false with iVal 0 when neither has a value, so callers can tell a missing
        /// override from an explicit 0.
        /// </summary>
        public bool GetDriverOverrides(out int iVal)
        {
            if (_configuration.AssetPolicy.GetOverride(ForwarderOverrideType.DriverOverrides, out iVal))
            {
                return true;
            }

            // Backup plan, check the file directly
            if (_configuration.GetIntValue(ForwarderOverrideType.DriverOverrides.ToString(), out iVal))
            {
                return true;
            }

            // We end up here if nothing was found.  Return the default (0)
            iVal = 0;
            return false;
        }

        /// <summary>
        /// True if driver load/unload state has been enforced since startup
        /// Driver state is controlled by DriverConnection. 
        /// </summary>
        public bool IsDriverRunningStateEnforced { get; set; }

        /// <summary>
        /// Returns true only the first time a flag is set since the last clear, so each kind of
        /// failure raises one alert. Example: stored 0x01 and flag 0x02 give 0x02 &amp; 0x01 = 0,
        /// which is not 0x02, so the store becomes 0x03 and the method returns true; a second call
        /// gives 0x02 &amp; 0x03 = 0x02 and returns false.
        /// </summary>
        private bool CompareAndSetDriverStateAlert(DriverStateAlerts driverStateAlerts)
        {
            if (((byte)driverStateAlerts) == ((byte)driverStateAlerts & this._driverStateAlerts))
            {
                return false;
            }

            // Record the fact the error has been sent
            this._driverStateAlerts |= (byte)driverStateAlerts;
            return true;
        }

        private void ClearDriverStateAlerts()
        {
            this._driverStateAlerts = 0x00;
        }

        
        /// <summary>
        /// Applies the current policy to the driver service and returns whether the enable or
        /// disable step succeeded. The decision, the service change and the audit all happen under
        /// _lock, so concurrent callers cannot interleave them. The error log is written after the
        /// lock is released.
        /// </summary>
        public bool ReEvaluateDriverState()
        {
            bool success = true;
            bool enableDrv;
            
            lock(_lock)
            {
                enableDrv = IsDriverAllowedToRun();

                Log.Logger.Debug($"{_moduleName}: Evaluating driver state - enable is {enableDrv}");

                if (enableDrv)
                {
                    success = this.EnableDriverIf();
                }
                else
                {
                    success = this.DisableDriverIf();
                }

                // Add a driver state change alert on change
                if (_previousSendDriverState != enableDrv)
                {
                    // Clearing the alerts when the decision flips lets failures under the new
                    // state raise alerts again. The audit event records the new decision, and the
                    // metadata is then sent.
                    ClearDriverStateAlerts();
                    ForwarderEventsQueue.GetInstance().AddAuditDriverState(enableDrv);
                    _configuration.SendMetadata(CancellationToken);
                }

                _previousSendDriverState = enableDrv;
                // Set even when the enable or disable step failed, so it records that an
                // evaluation ran, not that it succeeded.
                IsDriverRunningStateEnforced = true;
            }
            
            if (!success)
            {
                Log.Logger.Error($"{_moduleName}: ReEvaluateDriverState failed - enable is {enableDrv}");
            }

            return success;
        }

        /// <summary>
        /// Allows the driver to run if it's not disabled.
        /// </summary>
        private bool EnableDriverIf()
        {
            // Every failure inside throws, and the catch turns it into a false result. It raises
            // at most one ConfigurationFailed alert, shared with DisableDriverIf, until the alerts
            // are cleared.
            bool success = true;

            try
            {
                lock(_lock)
                {
                    using (var serviceManager = new ServiceManager(DriverLibrary.DRIVER_SERVICE_NAME))
                    {
                        // Restore driver start mode to demand if driver is disabled
                        System.ServiceProcess.ServiceStartMode startType;
                        if (!serviceManager.GetStartType(out startType))
                        {
                            throw new Exception("Could not get driver start type.");
                        }

                        System.ServiceProcess.ServiceControllerStatus svcState;
                        if(!serviceManager.GetState(out svcState))
                        {
                            throw new Exception("Could not get driver state.");
                        }

                        // Automatic and Manual start types are moved to System. Boot and System
                        // are left as they are, and a Disabled start type is never changed here.
                        if((startType != System.ServiceProcess.ServiceStartMode.Boot) &&
                            (startType != System.ServiceProcess.ServiceStartMode.System) &&
                            (startType != System.ServiceProcess.ServiceStartMode.Disabled))
                        {   
                            Log.Logger.Information($"{_moduleName}: EnableDriverIf - {DriverLibrary.DRIVER_SERVICE_NAME} start type: {startType}, state: {svcState}");
                            var targetStartMode = System.ServiceProcess.ServiceStartMode.System;
                            if(!serviceManager.SetServiceStartType(targetStartMode))
                            {
                            throw new Exception($"Could not set service type to {targetStartMode}.");
                            }
                            
                            Log.Logger.Information($"{_moduleName}: SetServiceStartType to {targetStartMode}.");
                        }

                        // A driver that is not running is loaded through
                        // FilterManager.EnsureFilterIsRunning; a driver that is already running
                        // needs no start.
                        if (svcState != System.ServiceProcess.ServiceControllerStatus.Running)
                        {
                            if (startType == System.ServiceProcess.ServiceStartMode.Disabled) 
                            {
                                // we should never get here due to the check above, but we 
                                // can log just in case.
                                throw new Exception("Not starting driver - it is marked as disabled.");
                            }

                            if(!FilterManager.EnsureFilterIsRunning(DriverLibrary.DRIVER_SERVICE_NAME))
                            {
                                throw new Exception("Could not load the driver.");
                            }
                        
                        }
                        
                    }
                }
            }
            catch(Exception e)
            {
                success = false;

                // Passes true here, where DisableDriverIf passes false for the same alert.
                if (CompareAndSetDriverStateAlert(DriverStateAlerts.ConfigurationFailed))
                {
                    ForwarderEventsQueue.GetInstance().AddAlertDriverConfigurationFailed(e.Message, true);
                }
            }

            return success;
        }

        /// <summary>
        /// Disallows the driver from running if it's enabled.
        /// </summary>
        private bool DisableDriverIf()
        {
            // Same error handling as EnableDriverIf: any thrown failure becomes false plus at most
            // one ConfigurationFailed alert until the alerts are cleared.
            bool success = true;

            try
            {
                lock(_lock)
                {
                    using (var serviceManager = new ServiceManager(DriverLibrary.DRIVER_SERVICE_NAME))
                    {
                        System.ServiceProcess.ServiceStartMode startType;
                        if (!serviceManager.GetStartType(out startType))
                        {
                            throw new Exception("Could not get driver start type.");
                        }

                        System.ServiceProcess.ServiceControllerStatus svcState;
                        if(!serviceManager.GetState(out svcState))
                        {
                            throw new Exception("Could not get driver state.");
                        }
                        
                        // Boot, System and Automatic start types are changed to Manual. Manual and
                        // Disabled are left as they are.
                        if((startType != System.ServiceProcess.ServiceStartMode.Disabled) &&
                        (startType != System.ServiceProcess.ServiceStartMode.Manual))
                        {
                            // Disable driver for next boot
                            Log.Logger.Information($"{_moduleName}: DisableDriverIf - {DriverLibrary.DRIVER_SERVICE_NAME} start type: {startType}, state: {svcState}");
                            var targetStartType = System.ServiceProcess.ServiceStartMode.Manual;
                            if (!serviceManager.SetServiceStartType(targetStartType)) 
                            {
                                throw new Exception($"Could not set the driver state to {targetStartType}.");
                            }
                        }

                        // If driver is still running, stop it or fail
                        if(svcState != System.ServiceProcess.ServiceControllerStatus.Stopped)
                        {
                            // The && short-circuits, so ServiceManager.StopIf is tried only when
                            // the filter manager could not stop the driver. The method throws only
                            // if both attempts fail.
                            if(!FilterManager.EnsureFilterIsStopped(DriverLibrary.DRIVER_SERVICE_NAME) && !serviceManager.StopIf())
                            {
                                throw new Exception("Could not unload or stop the driver.");
                            }
                        }
                        
                    }
                }
            }
            catch(Exception e)
            {
                success = false;

                if (CompareAndSetDriverStateAlert(DriverStateAlerts.ConfigurationFailed))
                {
                    ForwarderEventsQueue.GetInstance().AddAlertDriverConfigurationFailed(e.Message, false);
                }
            }

            return success;
        }
        
        /// <summary>
        /// Reads the handle under _lock. True means OpenDriverConnectionIf has succeeded and no
        /// close has happened since.
        /// </summary>
        public bool IsDriverConnected()
        {
            lock(_lock) 
            {
                return _driverHandle != DriverLibrary.INVALID_HANDLE_VALUE;
            }
        }

        /// <summary>
        /// Returns ERROR_SUCCESS when a handle is already open or has just been opened and
        /// initialized. Returns the Win32 error from SWOpenDriver when opening fails, or
        /// ERROR_DEVICE_FEATURE_NOT_SUPPORTED when initialization fails, in which case the handle
        /// is closed again. The method acts only while no handle is open, so repeated calls are
        /// harmless.
        /// </summary>
        public uint OpenDriverConnectionIf()
        {
            uint lastError = (uint)DriverLibrary.ReturnCodes.ERROR_SUCCESS;
            lock(_lock)
            {
                if (_driverHandle == DriverLibrary.INVALID_HANDLE_VALUE)
                {
                    Log.Logger.Debug("DriverConnection: Attempting to open driver handle");

                    _driverHandle = DriverLibrary.SWOpenDriver();
                    if (_driverHandle == DriverLibrary.INVALID_HANDLE_VALUE) 
                    {
                        // GetLastWin32Error gives a meaningful value here because SWOpenDriver is
                        // imported with SetLastError = true. It is read right after the call,
                        // before another native call can overwrite it.
                        lastError = (uint)Marshal.GetLastWin32Error();

                        //record the fact the error has been sent
                        if (CompareAndSetDriverStateAlert(DriverStateAlerts.ConnectFailed))
                        {
                            ForwarderEventsQueue.GetInstance().AddAlertDriverConnectFailed("Could not connect to driver.", lastError, 0, 0);
                        }
                    }
                    else if (!InitializeDriverCommPort())
                    {
                        //ERROR_DEVICE_FEATURE_NOT_SUPPORTED  - this return code is used to 
                        //indicate protocol version mismatch.
                        // We do not alert here since initialize driver logic will 
                        // do that.
                        lastError = (uint)DriverLibrary.ReturnCodes.ERROR_DEVICE_FEATURE_NOT_SUPPORTED;
                        // Closing leaves _driverHandle invalid, so a later call retries both the
                        // open and the initialization.
                        CloseDriverConnection();
                    } 
                    else
                    {
                        Log.Logger.Information("DriverConnection: Driver handle opened and initialized");
                    }
                }
            }

            return lastError;
        }

        /// <summary>
        /// Exchanges protocol versions with the driver through the ref arguments and fails if the
        /// call fails or the two versions differ; for example, service 3 and driver 2 fail even
        /// with ERROR_SUCCESS. Kernel trace setup runs only after a good exchange, and its failure
        /// is logged without failing initialization.
        /// </summary>
        private bool InitializeDriverCommPort()
        {
            ulong serviceVersion = 0, driverVersion = 0;

            var initializeStatus = DriverLibrary.SWInitializeDriverComm(_driverHandle, ref serviceVersion, ref driverVersion);
            if(initializeStatus != (uint)DriverLibrary.ReturnCodes.ERROR_SUCCESS || serviceVersion != driverVersion)
            {
                if (CompareAndSetDriverStateAlert(DriverStateAlerts.ConnectFailed))
                {
                    ForwarderEventsQueue.GetInstance().AddAlertDriverConnectFailed("Could not initialize driver.", initializeStatus, serviceVersion, driverVersion);
                }

                return false;
            }

            if (!SWEnableKernelTrace(true))
            {
                Log.Logger.Error("DriverConnection: Failed to configure kernel logs");
            }

            return true;
        }

        /// <summary>
        /// Resetting the handle to INVALID_HANDLE_VALUE after SWCloseDriver makes a second call do
        /// nothing.
        /// </summary>
        public void CloseDriverConnection()
        {
            lock(_lock)
            {
                if (_driverHandle != DriverLibrary.INVALID_HANDLE_VALUE)
                {
                    Log.Logger.Debug("DriverConnection: Closing driver connection");
                    DriverLibrary.SWCloseDriver(_driverHandle);
                    _driverHandle = DriverLibrary.INVALID_HANDLE_VALUE;
                }
            }
        }

        // Called because the cancellationToken is cancelled, we want to break the loop waiting in the driver to retrieve events
        public void CancelRetrieveEventsCallback()
        {
            Log.Logger.Debug("DriverConnection: Token has been cancelled, disconnecting receiver");
            DriverLibrary.SWDisconnectReceiver(_driverHandle);
        }

        /// <summary>
        /// Returns ERROR_DEVICE_FEATURE_NOT_SUPPORTED without calling the driver when no handle is
        /// open. Otherwise it returns the SWRetrieveEvents code. IsDriverConnected has already
        /// released _lock before that native call, so other methods can use the connection while
        /// the call waits.
        /// </summary>
        public uint RetrieveEvents(DriverLibrary.EventCallback eventCallback)
        {
            uint retVal = (uint)DriverLibrary.ReturnCodes.ERROR_DEVICE_FEATURE_NOT_SUPPORTED;
            //Checking driver connection does not deadlock.
            if (IsDriverConnected())
            {
                retVal = DriverLibrary.SWRetrieveEvents(_driverHandle,eventCallback);
                Log.Logger.Verbose($"{_moduleName}: SWRetrieveEvents returned {retVal}");
            }

            return retVal;
        }

        /// <summary>
        /// A native return of 0 is success, and any other code is logged and reported as false.
        /// When not connected, the method returns false without calling the driver.
        /// </summary>
        public bool SetAntitamperState(bool State)
        {
            bool success = false;
            if (IsDriverConnected())
            {
                uint returnCode = DriverLibrary.SWSetTamperProtectState(_driverHandle, State);
                if (returnCode != 0)
                {
                    Log.Logger.Error($"{_moduleName}: Failed to tell driver to set tamper protection to {State}");
                }
                else
                {
                    success = true;
                }
            }

            return success;
        }
        /// <summary>
        /// Passes the ResetCounters flag to the driver. UpdateKernelTraceLevel also calls this when
        /// the level changes to Error.
        /// </summary>
        public bool SWPrintDiagnostics()
        {
            bool success = IsDriverConnected();

            if(success)
            {
                uint returnCode = DriverLibrary.SWPrintDiagnostics(_driverHandle, DriverLibrary.PrintDiagnosticsFlags.ResetCounters);
                if (returnCode != 0)
                {
                    Log.Logger.Error("DriverConnection: Failed to print diagnostics");
                    success = false;
                }
            }
            
            return success;
        }

        
        /// <summary>
        /// Copies the name to unmanaged memory for SWLockFile and frees it in finally, even when
        /// the call fails. It is reached only through FileLockHostAdapter and does not check the
        /// connection itself. bLock selects locking or unlocking.
        /// </summary>
        private bool DoLockFile(string FileName, bool bLock)
        {
            var cfName = Marshal.StringToHGlobalAuto(FileName);
            try{
                uint returnCode = DriverLibrary.SWLockFile(_driverHandle, cfName, bLock);
                if (returnCode != 0)
                {
                    Log.Logger.Error($"{_moduleName}::{nameof(DoLockFile)}: Failed to  {(bLock ? "lock" : "unlock")} file {FileName}, Error: {returnCode}");
                    return false;
                }
            }finally{
                Marshal.FreeHGlobal(cfName);
            }

            return true;
        }
        /// <summary>
        /// Builds the FileLocker under _lock, so lock requests from different threads reach the
        /// driver one at a time. The result can be null, and callers check for that.
        /// </summary>
        public FileLocker SWLockFile(string FileName)
        {
            lock (_lock)
            {
                return FileLocker.LockFile(_fileLockHost, FileName);
            }
        }
        /// <summary>
        /// Returns null when not connected, when the exclusive lock fails, or when the driver
        /// refuses concurrent readers. In the last case the lock is released first, so the file is
        /// not left locked. On success, the returned locker still holds the exclusive lock.
        /// </summary>
        public FileLocker SWLockFileAllowConcurrentReaders(string FileName)
        {
            if(!IsDriverConnected())
            {
                return null;
            }

            // Lock the file exclusively
            var locker = SWLockFile(FileName);
            if (locker == null)
            {
                return null;
            }

            var cFileName = Marshal.StringToHGlobalAuto(FileName);
            
            try
            {
                // Tell driver to allow access to the file
                uint returnCode = DriverLibrary.SWOpenFileAllowConcurrentReaders(_driverHandle, cFileName);
                if( returnCode != 0 ) {
                    // Unlock the file, if we can't open it for this process then there
                    //  is no point in keeping the lock
                    locker.Unlock();
                    Log.Logger.Error($"{_moduleName}: Failed to open the file for concurrent readers. {FileName}, Error: {returnCode}");
                    return null;
                }
            }
            finally
            {
                Marshal.FreeHGlobal(cFileName);
            }

            return locker;
        }
        
        /// <summary>
        /// Passing in false turns off driver sleep mode, passing in true turns
        /// driver sleep mode back on.
        /// </summary>
        public bool SWEnableSleepMode(bool bEnabled)
        {
            // When not connected, the method returns false without calling the driver.
            if(!IsDriverConnected())
            {
                return false;
            }

            uint returnCode = DriverLibrary.SWEnableSleepMode(_driverHandle, bEnabled);
            if (returnCode != 0)
            {
                Log.Logger.Error($"{_moduleName}: Failed to set sleep mode to {bEnabled}. Error {returnCode}");
                return false;
            }

            return true;
        }

        public bool SWSyncExtensions(string extensions)
        {
            // Same pattern as sleep mode: returns false when not connected, and logs a nonzero
            // return code and returns false.
            if (!IsDriverConnected())
            {
                return false;
            }

            Log.Logger.Debug("DriverConnection: Sending extension list = " + extensions);
            // The string is marshaled as UTF-16 because the import declares CharSet.Unicode.
            uint returnCode = DriverLibrary.SWSyncExtensions(_driverHandle, extensions);
            if (returnCode != 0)
            {
                Log.Logger.Error($"{_moduleName}: Failed to sync extensions. Error {returnCode}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Updates the kernel trace level used to filter data received from the kernel
        /// and sent to the logs.
        /// </summary>
        /// <param name="iTraceLevel">Set to MivoRia.TraceLevel</param>
        public void UpdateKernelTraceLevel(int iTraceLevel)
        {
            // Convert.ToUInt64 throws OverflowException for a negative int, so a negative level
            // never reaches the field.
            ulong newTraceLevel = Convert.ToUInt64(iTraceLevel);

            // Only a change of level does anything. Example: from 2 (Error) to 5 (Verbose), the
            // field becomes 5 and, when connected, tracing is turned off and then on, so
            // SWTraceControl receives level 5. Changing back to 2 instead prints driver
            // diagnostics and runs log collection without reconfiguring tracing.
            if (newTraceLevel != _driverTraceLevel)
            {
                _driverTraceLevel = newTraceLevel;

                if (_driverTraceLevel == (ulong)DriverLibrary.TraceLevel.Error)
                {
                    SWPrintDiagnostics();

                    DiagnosticCollectionAction.RunLogCollection();
                }
                else
                {
                    // Reset the kernel logging in case the driver got restarted and the logs need a refresh
                    SWEnableKernelTrace(false);
                    SWEnableKernelTrace(true);
                }
            }
        }

        /// <summary>
        /// Moves source to destination, deleting an existing destination first because
        /// FileInfo.MoveTo(string) throws when the target exists. A missing source does nothing,
        /// and any IO or permission error is logged and swallowed, so rotation never throws.
        /// </summary>
        private void RenameLog(string source, string destination)
        {
            var sourceInfo = new FileInfo(source);

            try
            {
                // Always attempt to move the file as we might have to create it.
                var destInfo = new FileInfo(destination);

                if(sourceInfo.Exists)
                {
                    // Ensure destination does not exit
                    if(destInfo.Exists)
                    {
                        destInfo.Delete();
                    }

                    sourceInfo.MoveTo(destination);
                }
            }
            catch (Exception e)
            {
                //trouble renaming log (someone doesn't have access/permissions)
                Log.Logger.Error("Rename failed: {0}", e.ToString());
            }
        }

        /// <summary>
        /// Keeps up to two older kernel logs. The loop runs once with i = 2, moving log 1 to log 2
        /// and replacing any old log 2; the head log then moves to log 1. Moving the oldest first
        /// keeps log 1 from being overwritten before it is moved. Nothing rotates when the head log
        /// is missing or empty.
        /// </summary>
        private void RotateKernelLogs()
        {
            var head = SwellCommon.CreateLogFileName(SwellCommon.LogFileType.Kernel);
            var headInfo = new FileInfo(head);

            //if files do not exists don't rename them 
            if( headInfo.Exists && (0 < headInfo.Length) )
            {
                // Rotate logs starting with oldest (2) first, decrementing to 1
                for( uint i = 2; i > 1; i-- )
                {
                    var dest = SwellCommon.CreateLogFileName(SwellCommon.LogFileType.Kernel, i);
                    var src  = SwellCommon.CreateLogFileName(SwellCommon.LogFileType.Kernel, i - 1);
                    RenameLog(src, dest);
                }

                RenameLog(head, SwellCommon.CreateLogFileName(SwellCommon.LogFileType.Kernel, 1));
            }
        }

        /// <summary>
        /// Configures the kernel tracing session to log the events in our DDL to the local 
        /// computer. The events are filtered by verbosity level.
        /// </summary>
        /// <param name="enable">must be true or false to enable or disable logging, respectively.</param>
        public bool SWEnableKernelTrace(bool enable)
        {
            // Without a handle, nothing is configured and _logEnabled stays unchanged.
            if (!IsDriverConnected())
            {
                return false;
            }

            // CompareExchange switches _logEnabled from the opposite value to the requested one in
            // one atomic step, so only one caller per change reconfigures the driver. Example:
            // enable true with _logEnabled 0 stores 1 and returns 0, which equals iDisabled, so
            // the driver is configured; with _logEnabled already 1, it returns 1 and the block is
            // skipped.
            int iEnabled = enable ? 1:0;
            int iDisabled = enable ? 0:1;

            // If the states aren't different, do nothing.
            if(iDisabled == Interlocked.CompareExchange(ref _logEnabled, iEnabled , iDisabled ))
            {
                // Rotation runs before the driver is pointed at the head log path, so earlier
                // output is moved aside first.
                if(enable)
                {
                    // Everytime the logs are enabled, rotate logs if they exist
                    RotateKernelLogs();
                }

                // Configure the driver's logging level and output file path
                var path = SwellCommon.CreateLogFileName(SwellCommon.LogFileType.Kernel);
                var pPath = Marshal.StringToHGlobalAuto(path);

                try
                {
                    // Enabling passes the stored level and all flag bits (~0). Disabling passes
                    // TraceLevel.None and no flags with the same path.
                    uint returnCode = DriverLibrary.SWTraceControl(_driverHandle, 
                        pPath, 
                        enable ? _driverTraceLevel : (ulong)DriverLibrary.TraceLevel.None,
                        enable ? ~(ulong)0 : 0);
                    if (returnCode != 0)
                    {
                        Log.Logger.Error($"{_moduleName}: Failed to configure kernel tracing: {returnCode}");
                        // _logEnabled was switched above; a failed driver call switches it back, so
                        // the next request configures the driver again.
                        Interlocked.Exchange(ref _logEnabled, iDisabled);
                        return false;
                    }
                }
                finally
                {
                    Marshal.FreeHGlobal(pPath);
                }
            }

            // Also reached when the requested state was already in effect, so this log line and
            // the true result do not mean the driver was called.
            Log.Logger.Information($"{_moduleName}: Configured kernel tracing. enable: {enable}, level: {_driverTraceLevel}");

            return true;
        }

        /// <summary>
        /// The buffer length is the marshaled size of DriverStatistics, three 64-bit fields or 24
        /// bytes. When not connected, statistics is set to a zeroed struct because an out parameter
        /// must be assigned on every path.
        /// </summary>
        public bool GetStatistics(out DriverLibrary.DriverStatistics statistics)
        {
            bool success = IsDriverConnected();

            if (success)
            {
                int bufferLen = Marshal.SizeOf(typeof(DriverLibrary.DriverStatistics));
                uint returnCode = DriverLibrary.SWGetDriverStatistics(_driverHandle, bufferLen, out statistics);
                if (returnCode != 0)
                {
                    success = false;
                }
            }
            else
            {
                statistics = new DriverLibrary.DriverStatistics();
            }

            return success;
        }
    }
}
