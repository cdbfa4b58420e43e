/*
 * Wraps the native SAVAPI scanning library in one static class that loads the native module,
 * initialises the core engine, the protection cloud (APC) and on-access scanning, and tears them
 * down again. Initialize must run first: it builds the native init structure from a
 * SavapiGlobalInitProperties object and stores those properties only once every step has
 * succeeded, which is what IsInitialized checks. On-access work then goes through
 * OnAccessCreateScanners, whose native callbacks pair each native handle with a managed Scanner in
 * a mutex-guarded list, and through OnAccessStartScan and OnAccessStopScan, which change the state
 * reported by ApStateChanged. Engine reloads and native log messages reach callers as managed
 * events, and each native status is checked by CheckResult or CheckResultEx.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ConstrainedExecution;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Threading;

namespace SavapiNET
{
    public static class Savapi
    {
        /// <summary>
        /// Delegate list behind the OnLoggerMessage event; LoggerCallback raises it for each native
        /// log message.
        /// </summary>
        private static EventHandler<LoggerEventArgs> onLoggerMessage;
        /// <summary>
        /// Kept in a static field so the delegate handed to native code stays referenced and is not
        /// garbage collected while the library can still call it.
        /// </summary>
        private static LogCallback logCallback;
        private static bool oaInitialized;
        private static bool apcInitialized;
        private static LoggingLevel logLevel = LoggingLevel.Error;
        /// <summary>
        /// Computed once when the class is first used, e.g. a documents folder of C:\Docs gives
        /// C:\Docs\MotifLib; the setter can change it before Initialize.
        /// </summary>
        private static string _savapiSdkBinPath =
           string.Format("{0}\\MotifLib", Setup.Helper.DocumentsFolder);
        /// <summary>
        /// Non-zero only when Initialize loaded savapi.dll explicitly, so Uninitialize frees just
        /// that handle.
        /// </summary>
        private static IntPtr savapiModuleHandle = IntPtr.Zero;

        public delegate void ReportApStateChangedDelegate(bool isEnabled);

        internal static SavapiGlobalOptions globalOptions = new SavapiGlobalOptions();

        static SavapiGlobalInitProperties globalInitProperties;

        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerInitCallback;
        
        public static event EventHandler<OnAccessInstanceEventArgs> OnAccessScannerUninitCallback;

        public static event ReportApStateChangedDelegate ApStateChanged;
        /// <summary>
        /// Like logCallback, these fields keep the callback delegates referenced for as long as
        /// native code may invoke them.
        /// </summary>
        static OnAccessInstanceCallback oaInitCallback;
        static OnAccessInstanceCallback oaUninitCallback;

        public static event EventHandler<LoggerEventArgs> OnLoggerMessage
        {
            // subscribe to the logger event
            add { AddLoggerEventHandler(value); }
            // unsubscribe from the logger event
            remove { RemoveLoggerEventHandler(value); }
        }

        // wrapper for global log level member
        public static LoggingLevel LogLevel
        {
            // read log level
            get { return logLevel; }
            // save log level
            set
            {
                // Skipping equal values avoids a needless native re-registration.
                if (logLevel != value)
                {
                    logLevel = value;
                    // Before the first logger handler is added there is no callback yet; the level
                    // is passed in when that handler registers it.
                    if (logCallback != null)
                        RegisterLoggerCallback();
                }
            }
        }

        public static bool IsInitialized
        {
            // Set only as the last step of Initialize and cleared by Uninitialize, so a partly
            // failed Initialize still reads as not initialised.
            get { return globalInitProperties != null; }
        }

        public static bool IsOnAccessInitialized
        {
            get { return oaInitialized; }
        }

        public static bool IsApcInitialized
        {
            get { return apcInitialized; }
        }

        public static OnAccess onAccess;
        public static FalsePositiveControl falsePositiveControl;

        public static SavapiGlobalInitProperties GlobalInitProperties { get { return globalInitProperties; } }

        /// <summary>
        /// Created in Initialize; callbacks add and remove pairs under onAccessPtrScannersMutex
        /// because the engine calls them from its own threads.
        /// </summary>
        static List<OnAccessPtrScanners> onAccessPtrScanners; // wrapper to get access to scanner that was created in C# 

        public static string SavapiSdkBinPath { get { return _savapiSdkBinPath; } set { _savapiSdkBinPath = value; } }

        /// <summary>
        /// Created in OnAccessCreateScanners before the native call that may start invoking the
        /// callbacks, and disposed in Uninitialize.
        /// </summary>
        static Mutex onAccessPtrScannersMutex; 

        public static Version Version {
            get{
                SAVAPI_version savapiVersion = new SAVAPI_version();
                CheckResult(NativeMethods.SAVAPI_get_version(ref savapiVersion));
                // Each native field is cast to int to fit System.Version's major, minor, build and
                // revision slots.
                return new Version((int)savapiVersion.major, (int)savapiVersion.minor, (int)savapiVersion.build_major, (int)savapiVersion.build_minor);
            }
        }

        public static String EngineVersion
        {
            get
            {
                SAVAPI_version engineVersion = new SAVAPI_version();
                SAVAPI_version enginePackVersion = new SAVAPI_version();
                SAVAPI_version vdfVersion = new SAVAPI_version();
                CheckResult(NativeMethods.SAVAPI_engine_versions_get(ref engineVersion,
                                                                     ref enginePackVersion,
                                                                     ref vdfVersion));
                Version engine = new Version((int)engineVersion.major,    (int)engineVersion.minor,    (int)engineVersion.build_major, (int)engineVersion.build_minor);
                Version enginePack = new Version((int)enginePackVersion.major,(int)enginePackVersion.minor,(int)enginePackVersion.build_major, (int)enginePackVersion.build_minor);
                Version vdf = new Version((int)vdfVersion.major,       (int)vdfVersion.minor,       (int)vdfVersion.build_major,    (int)vdfVersion.build_minor);
                return String.Format("{4}{0}{3}{5}{1}{3}{6}{2}", engine, enginePack, vdf, Environment.NewLine, "Engine version: ", "Engine pack: ", "VDF version: ");
            }
        }

        /// <summary>
        /// Set from the Initialize argument; callers read it to decide how to react to reloads.
        /// </summary>
        public static EngineReloadHandling EngineReloadHandling
        {
            get;
            private set;
        }

        public static Version VdfVersion
        {
            get
            {
                try
                {
                    SAVAPI_version engineVersion = new SAVAPI_version();
                    SAVAPI_version enginePackVersion = new SAVAPI_version();
                    SAVAPI_version vdfVersion = new SAVAPI_version();
                    CheckResult(NativeMethods.SAVAPI_engine_versions_get(ref engineVersion,
                                                                         ref enginePackVersion,
                                                                         ref vdfVersion));
                    return new Version((int)vdfVersion.major, (int)vdfVersion.minor, (int)vdfVersion.build_major, (int)vdfVersion.build_minor);
                }
#pragma warning disable 0168
                catch (Exception ex)
                {
                
                }
#pragma warning restore 0168
                // Any failure reading the native versions, such as calling this before Initialize,
                // yields this fixed fallback version instead of an exception.
                return new Version("8.20.21.22");
            }
        }

        public static void RestartEngine()
        {
            // Listeners are told the reload began before the native call so they can pause their
            // work.
            EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReloadStarted));
            Status status = NativeMethods.SAVAPI_reload_engine();
            // SignalReloadDone is raised on both paths, before the throw here, so listeners
            // waiting for the end of a reload are never left waiting.
            if (status != Status.Success)
            {
                EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
                throw new SavapiException(status);
            }
            EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
        }

        /// <summary>
        /// A public delegate field, not an event, so any caller can also assign or invoke it.
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReloaded;

        // methods
        /// <summary>
        /// provides access to given setting
        /// </summary>
        /// <param name="productId">product identifier passed to the engine</param>
        /// <param name="protectionCloud">user agreement to use protection cloud</param>
        /// <param name="onAccessScan">user agreement to use on-access scan option</param>
        /// <param name="engineReloadHandling">how engine reloads are handled</param>
        public static void Initialize(uint productId,
                                      ProtectionCloud protectionCloud = ProtectionCloud.Enabled,
                                      OnAccessScan onAccessScan = OnAccessScan.Disabled,
                                      EngineReloadHandling engineReloadHandling = EngineReloadHandling.Automatic)
        {
            // The logger is opened here only; callers of the other overload must open it
            // themselves.
            LoggingHelper.OpenLogger();
            Initialize(new SavapiGlobalInitProperties {ProductId = productId}, protectionCloud, onAccessScan, engineReloadHandling);
        }

        public static void Initialize(SavapiGlobalInitProperties globalInitProps,
                                      ProtectionCloud protectionCloud,
                                      OnAccessScan onAccessScan,
                                      EngineReloadHandling engineReloadHandling)
        {
            // Fresh objects replace any from an earlier Initialize, including the on-access
            // scanner list.
            onAccess = new OnAccess();
           falsePositiveControl = new FalsePositiveControl();
            onAccessPtrScanners = new List<OnAccessPtrScanners>();
            EngineReloadHandling = engineReloadHandling;

            GlobalInitProperties savapiGlobalInitProperties = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = globalInitProps.ApiMajorVersion,
                ApiMinorVersion = globalInitProps.ApiMinorVersion,
                EngineDirectoryPath = globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName
            };
            // A pending time of 0 and 16 worker threads are passed to the native on-access
            // initialisation.
            OnAccessInitData onAccessInitData = new OnAccessInitData
            {
                scmPendingTime  = 0,
                threadsNumber = 16
            };
            // The protection cloud runs in check-only mode with its library and certificates taken
            // from the SDK folder, retrying once after one unit of blackout timeout.
            ApcInitData apcInitData = new ApcInitData
            {
                ScanMode = ApcScanMode.CheckOnly,
                LibraryPath = _savapiSdkBinPath,
                CertificatePath = _savapiSdkBinPath,
                BlackoutRetries = 1,
                BlackoutTimeout = 1
            };

            // When the SDK folder differs from the application folder, savapi.dll is loaded from
            // it explicitly so the module is in the process before the first native call below;
            // otherwise no handle is kept.
            if (_savapiSdkBinPath != AppDomain.CurrentDomain.BaseDirectory)
            {
                String savapiDllLibPath = Path.Combine(_savapiSdkBinPath, "savapi.dll");
                savapiModuleHandle = NativeMethods.LoadLibrary(savapiDllLibPath);
                if (savapiModuleHandle == IntPtr.Zero)
                {
                    throw new FileNotFoundException("The SAVAPI binary could not be loaded", savapiDllLibPath);
                }
            }

            // initialize Core
            CheckResult(NativeMethods.SAVAPI_initialize(ref savapiGlobalInitProperties));
            // Scanner synchronisation objects are created only after the core starts; Uninitialize
            // disposes them.
            Scanner.CreateSyncStructures();

            // APC uses CheckResult, so a Busy status is only logged and apcInitialized still
            // becomes true.
            if (protectionCloud == ProtectionCloud.Enabled)
            {
                CheckResult(NativeMethods.SAVAPI_APC_initialize(ref apcInitData));
                apcInitialized = true;
            }
            if (onAccessScan == OnAccessScan.Enabled)
            {
                // On-access uses CheckResultEx, so any status other than Success, Busy included,
                // throws and oaInitialized stays false.
                CheckResultEx(NativeMethods.SAVAPI_OA_initialize(ref onAccessInitData));
                oaInitialized = true;
            }

            // Stored last: an exception in any earlier step leaves IsInitialized false.
            globalInitProperties = globalInitProps;
        }

        private static int OnAccessInitCallback(IntPtr savapi_fd)
        {
            // The Scanner made for this handle travels in eventArgs.scanner, so subscribers can hook
            // its events. Whatever is there afterwards gets stored.
            var eventArgs = new OnAccessInstanceEventArgs(ref savapi_fd) { scanner = CreateScanner(savapi_fd) };
            OnAccessScannerInitCallback.SafeInvoke(null, eventArgs);

            // The mutex serialises list changes against OnAccessUninitCallback running on another
            // native thread.
            onAccessPtrScannersMutex.WaitOne();
            onAccessPtrScanners.Add(new OnAccessPtrScanners()
                                        {savapi_fd = savapi_fd, scanner = eventArgs.scanner});
            onAccessPtrScannersMutex.ReleaseMutex();
                        
            // Zero is returned to the native library after the scanner is stored.
            return 0;
        }

        /// <summary>
        /// Native callback raised when the engine drops an on-access instance; it removes the pair,
        /// tells subscribers, then disposes the scanner.
        /// </summary>
        private static int OnAccessUninitCallback(IntPtr savapi_fd)
        {

            onAccessPtrScannersMutex.WaitOne();
            // Find returns null for a handle that was never registered. The pair leaves the list
            // here, so a handle the engine reuses finds its new scanner.
            OnAccessPtrScanners onAccessPtrScanner = onAccessPtrScanners.Find(val => val.savapi_fd == savapi_fd);
            onAccessPtrScanners.Remove(onAccessPtrScanner);
            onAccessPtrScannersMutex.ReleaseMutex();



            // Subscribers receive the scanner before its disposal on the next lines, so they can
            // unhook its events.
            var eventArgs = new OnAccessInstanceEventArgs(ref onAccessPtrScanner.scanner);
            OnAccessScannerUninitCallback.SafeInvoke(null, eventArgs);

            onAccessPtrScanner.scanner.Dispose(); // this is position where the Scanner object is disposed
            return 0;
        }

        // create Scanner objects and pair it with system scanners
        public static bool OnAccessCreateScanners()
        {
            // The delegates are saved in static fields before being passed to native code so they
            // outlive this call.
            oaInitCallback = OnAccessInitCallback;
            oaUninitCallback = OnAccessUninitCallback;
            // Must exist before SAVAPI_OA_create_instances, since the engine may invoke
            // OnAccessInitCallback during that call.
            onAccessPtrScannersMutex = new Mutex();
            Status result = NativeMethods.SAVAPI_OA_create_instances(oaInitCallback, oaUninitCallback);   
            // The flag records success directly; CheckResult below only logs failures, because its
            // exception is caught.
            IsOaScannerCreated = result == Status.Success;
            try
            {
                CheckResult(result);
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("CheckResult? "+ ex.Message, "OnAccessCreateScanners", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 445);
            }
            return IsOaScannerCreated;
        }

        private static object lockOnAccess = new object();
        /// <summary>
        /// Starts on-access scanning under lockOnAccess so start and stop cannot interleave, and
        /// returns the resulting enabled flag.
        /// </summary>
        public static bool OnAccessStartScan()
        {
            Status result;
            lock (lockOnAccess)
            {
                LoggingHelper.TraceMessage($"OnAccessStartScan IsOaAccessEnabled = {IsOaAccessEnabled}"
                    , "OnAccessStartScan", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 458);
                result = NativeMethods.SAVAPI_OA_start_scan();
                // The flag is set to true only when the native call succeeds. A failure is
                // logged, and the flag keeps its value.
                if (result == Status.Success)
                    IsOaAccessEnabled = true;
                LoggingHelper.TraceMessage($"IsOaAccessEnabled? {IsOaAccessEnabled}"
                    , "OnAccessStartScan", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 462);
                try
                {
                    CheckResult(result);
                }
                catch (Exception ex)
                {
                    LoggingHelper.TraceMessage("CheckResult? " + ex.Message, "OnAccessStartScan", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 469);
                }
            }
            return IsOaAccessEnabled;
        }

        private static bool _isOaAccessEnabled = false;

        public static bool IsOaAccessEnabled { 
            get
            {
                return _isOaAccessEnabled;
            }
            set
            {
                // Only a real change raises ApStateChanged, so repeated starts or stops do not
                // notify listeners twice.
                if (value != _isOaAccessEnabled)
                {
                    _isOaAccessEnabled = value;
                    ApStateChanged?.Invoke(value);
                }
            } 
        }

        /// <summary>
        /// Written by OnAccessCreateScanners from the native result.
        /// </summary>
        public static bool IsOaScannerCreated { get; set; }

        // stop scanning
        public static bool OnAccessStopScan()
        {
            Status result;

            lock (lockOnAccess)
            {

                LoggingHelper.TraceMessage($"OnAccessStopScan IsOaAccessEnabled = {IsOaAccessEnabled}"
                    , "OnAccessStopScan", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 501);
                // The flag is cleared whatever the native result, so listeners see the scanner as
                // off even if stopping failed.
                result = NativeMethods.SAVAPI_OA_stop_scan();
                IsOaAccessEnabled = false;
                try
                {
                    CheckResult(result);
                }
                catch (Exception ex)
                {
                    LoggingHelper.TraceMessage("CheckResult? " +  ex.Message, "OnAccessStopScan", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 513);
                }
            }
            return IsOaAccessEnabled;
        }

        public static void ReloadEngine()
        {
            EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReloadStarted));
            Status status = Status.Success;
            // Engine files are moved to another directory and the engine is reloaded from there;
            // the helper is disposed when the block ends.
            using (EngineReloadHelper engineReload = new EngineReloadHelper(globalInitProperties.EngineDirectoryPath))
            {
                engineReload.MoveEngineFiles();
               
                // A shallow clone keeps the product id and key file while only the two directory
                // paths are redirected.
                SavapiGlobalInitProperties engineInitProperties = globalInitProperties.Clone();
                engineInitProperties.EngineDirectoryPath = engineReload.MovedDirectory;
                engineInitProperties.VdfsDirectoryPath = engineReload.MovedDirectory;
                
                status = ReloadEngine(engineInitProperties);
              
               
            }
            // Scanners are signalled under Scanner.globalMutex so the notification does not race
            // with scanner setup or teardown.
            Scanner.globalMutex.WaitOne();
            try
            {
                if (status != Status.Success)
                {
                    // When the reload fails, scanners are told to release, and the barrier they
                    // meet at reloads the engine and raises SignalReloadDone. With no scanner to
                    // tell, SignalReloadDone is raised here.
                    if (Scanner.EngineReload == null)
                        EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
                    Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReleaseScannerForEngineReload));
                    return;
                }
    
                // On success, scanners are told to reinitialise against the new engine and then
                // SignalReloadDone ends the reload.
                Scanner.EngineReload.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.ReinitializeScanner));
                EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
            }
            finally
            {
               
                Scanner.globalMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Reloads the native engine from the given paths and returns the status instead of
        /// throwing; the API version fields are passed as 0, unlike in Initialize.
        /// </summary>
        public static Status ReloadEngine(SavapiGlobalInitProperties globalInitProps)
        {
            GlobalInitProperties savapiGlobalInitProperties = new GlobalInitProperties
            {
                ProgramType = globalInitProps.ProductId,
                ApiMajorVersion = 0,
                ApiMinorVersion = 0,
                EngineDirectoryPath = globalInitProps.EngineDirectoryPath,
                VdfDirectoryPath = globalInitProps.VdfsDirectoryPath,
                KeyFileName = globalInitProps.KeyFileName

            };
            return NativeMethods.SAVAPI_reload_engine_ex(ref savapiGlobalInitProperties);
            
        }

        /// <summary>
        /// cleans all previously initialized settings
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        public static void Uninitialize()
        {
            // if the Activate Protection is enabled or disabled then this is a proper practice
            // to stop it here. even if the ap was turned off - stopping it one more time will 
            // not do anything. on the other side - if the ap was turned on - this way
            // we will avoid memory leak
            try
            {
                // Stages are torn down in reverse order of Initialize (on-access, then APC, then
                // core), each in its own try, so one failure does not stop the rest.
                if (oaInitialized)
                {

                    oaInitialized = false;
                    CheckResult(NativeMethods.SAVAPI_OA_uninitialize());
                    // The mutex exists only if OnAccessCreateScanners ran.
                    onAccessPtrScannersMutex.Dispose();

                }
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("Uninitialize OA" + ex.Message, "Uninitialize", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 612);
            }

           
            
            try
            {
                // Each initialised flag is cleared as its teardown starts, so a second Uninitialize
                // does not try it again.
                if (apcInitialized)
                {
                    apcInitialized = false;
                    CheckResult(NativeMethods.SAVAPI_APC_uninitialize());
                }
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("Uninitialize APC" + ex.Message, "Uninitialize", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 625);
            }
            
            // The core is always uninitialised, whatever Initialize managed to set up; any failure
            // is only logged.
            try
            {
                CheckResult(NativeMethods.SAVAPI_uninitialize());
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("Uninitialize S" + ex.Message, "Uninitialize", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 635);
            }

            // FreeLibrary runs after every native uninitialise call, since those need the module
            // loaded.
            if (savapiModuleHandle!= IntPtr.Zero)
            {
                NativeMethods.FreeLibrary(savapiModuleHandle);
                savapiModuleHandle = IntPtr.Zero;
            }

            // free memory that is used by syn obejcts
            Scanner.DisposeSyncStructures();
            // Clearing this makes IsInitialized false, so Initialize can run again.
            globalInitProperties = null;
        }

        public static Scanner CreateScanner()
        {
            return new Scanner();
        }

        /// <summary>
        /// Wraps a native on-access handle in a managed Scanner; used only by OnAccessInitCallback.
        /// </summary>
        private static Scanner CreateScanner(IntPtr savapi_fd)
        {
            return new Scanner(ref savapi_fd);
        }

        private static void RegisterLoggerCallback()
        {
            // Passes the current LogLevel, so calling this again after a level change updates the
            // native filter.
            CheckResult(NativeMethods.SAVAPI_set_log_callback(logCallback, LogLevel, 0));
        }

        private static void LoggerCallback(LoggingLevel loggingLevel, String loggingMessage, IntPtr userData)
        {
            // if logging callback will be hooked then throw signal to the event
            onLoggerMessage.SafeInvoke(null, new LoggerEventArgs(loggingLevel, loggingMessage));

        }

        // on delete event object has to be checked if is not null
        private static void RemoveLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            // Removing the last handler leaves the native callback registered; LoggerCallback then
            // forwards messages to no handlers.
            if (onLoggerMessage != null)
            {
                onLoggerMessage -= value;
            }
        }

        // on add event object is checked if is not null
        private static void AddLoggerEventHandler(EventHandler<LoggerEventArgs> value)
        {
            // The native callback is registered only when the first handler arrives, so the
            // library does not produce log messages nobody listens to.
            if (onLoggerMessage == null)
            {
                logCallback = LoggerCallback;
                RegisterLoggerCallback();
            }
            onLoggerMessage += value;
        }

        // check operation result and throw exception if needed
        internal static void CheckResult(Status status)
        {
            // A Busy status is logged but not thrown, so callers carry on as if the call had
            // succeeded.
            if (status != Status.Success)
            {
                LoggingHelper.TraceMessage("Master throw CheckResult: "+ status.ToString(), "CheckResult", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 695);
                if (status != Status.Busy)
                {

                    throw new SavapiException(status);
                }
            }
        }

        /// <summary>
        /// Strict variant used where Busy must count as failure: every status other than Success
        /// throws.
        /// </summary>
        internal static void CheckResultEx(Status status)
        {
            if (status != Status.Success)
            {
                LoggingHelper.TraceMessage("Master throw CheckResult: " + status.ToString(), "CheckResultEx", "D:\\B\\IT-V\\Activate Privacy\\Savapi\\Savapi.cs", 705);
                throw new SavapiException(status);

            }
        }

        // Extract malware names into the given directory
        public static void ExtractMalwareNames(string directory)
        {
            // Failures throw a SavapiException through CheckResult, except Busy.
            CheckResult(NativeMethods.SAVAPI_extract_malware_names(directory));
        }

        // Return path for malware names file
        public static String GetMalwareNamesFile()
        {
            // A temporary scanner is created just to read one option and is disposed when the
            // block ends.
            using (Scanner scanner = CreateScanner())
            {
                return scanner != null ? scanner.Options.SavapiGetString(Options.SAVAPI_OPTION_MALWARE_NAMES_FILE) : null;
            }

        }

        public static string GetKeyExpiration()
        {
            try
            {
                using (Scanner scanner = CreateScanner())
                {
                    // Same pattern as GetMalwareNamesFile, but any exception, such as calling
                    // before Initialize, makes the method return null.
                    return scanner != null ? scanner.Options.SavapiGetString(Options.SAVAPI_OPTION_EXPIRE) : null;
                }
            }
#pragma warning disable 0168
            catch (Exception ex)
            {
                return null;
#pragma warning restore 0168
            }
        }
    }
}
