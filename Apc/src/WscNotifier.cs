/*
 * Reports this product's antivirus state through a native library, driven by a protected Windows
 * service, and keeps that report current. InitializeElamPpl runs the startup steps in order: it
 * installs the driver through ams_setup.exe if the service is missing, starts AMSProtectedService,
 * loads amswsccomm.dll from MotifLibFolder, hooks the native log, authenticates with a key file
 * and registers an executable. After that, Savapi protection changes and updater results both end
 * in UpdateStatus. UpdateStatus pushes requests onto two shared stacks and runs them through one
 * chain of background tasks that retry the native call. CloseElam and UninstallElam reload and
 * re-authenticate if needed, report the state as off, then free the handle kept in
 * _moduleHandleElam.
 */
using ApiSup.Models;
using SavapiHelper;
using SavapiNET;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Threading.Tasks;
using ElamWrapper;
using Setup;
namespace Apc
{
    public static class WscNotifier
    {
        public static readonly CancellationTokenSource CancellationToken = new CancellationTokenSource();
        public static bool IsWscNotifierInitialized = false;
        /// <summary>
        /// Handle from LoadLibrary for amswsccomm.dll. IntPtr.Zero means no load has succeeded.
        /// CloseElam and UninstallElam test it to decide whether to load and authenticate again,
        /// then pass it to FreeLibrary.
        /// </summary>
        private static IntPtr _moduleHandleElam;
        /// <summary>
        /// Sent as product_id in the authentication data along with the key file path.
        /// </summary>
        private const uint  ProductId = 12870;
        private static log_user_data_t_ _logUserDataT;
        /// <summary>
        /// Holds the delegate handed to native code in a static field, so the garbage collector
        /// cannot collect it while the library can still call it. CloseElam clears it only after
        /// FreeLibrary.
        /// </summary>
        private static AMSWSC_LOG_CALLBACK _amswscLogCallback;
        private static string _appDataPath;
        /// <summary>
        /// Display name passed to the native register call. InitializeElamPpl fills it from
        /// GetLastProviderNameIfExist, and RegisterInWsc refuses to run while it is blank.
        /// </summary>
        public static string ProviderName { get; set; }
        /// <summary>
        /// Needs HBEDV.KEY inside MotifLibFolder. If that folder is missing, MotifLibFolder is an
        /// empty string, so the path becomes the bare file name and is checked against the current
        /// directory. The struct goes to native code by ref, and its fields are logged after the
        /// call. Only a native result of 0 counts as success.
        /// </summary>
        public static bool Authenticate()
        {
            LoggerApc.Write("WscNotifier Authenticate");

            try
            {
                string keyPath = Path.Combine(MotifLibFolder, "HBEDV.KEY");

                if (!File.Exists(keyPath))
                {
                    LoggerApc.Write("WscNotifier keyPath does not exists");
                    return false;
                }
                AMSWSC_AUTH_DATA authData = new AMSWSC_AUTH_DATA
                {
                    key_path = keyPath,
                    product_id = ProductId,
                    api_major_version = 1,
                    api_minor_version = 0
                };

                int res = ElamWrapper.NativeMethods.AMSWSC_authenticate(ref authData);
                LoggerApc.Write("WscNotifier Authenticate res: " + res);
                LoggerApc.Write("WscNotifier Authenticate data: " + authData.api_major_version +
                                authData.api_minor_version + authData.key_path +
                                authData.product_id);
                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier Authenticate Exception Message: " + exception.Message +
                                " Stacktrace: " + exception.StackTrace);
            }

            return false;
        }
        /// <summary>
        /// Three things are checked in order, each returning false without a native call if
        /// missing: the elam_ppl bundle folder, an executable named LabelSetup.LabelNameNoSpace
        /// plus ".exe" in this assembly's directory, and a non-blank ProviderName.
        /// </summary>
        public static bool RegisterInWsc()
        {
            LoggerApc.Write("WscNotifier RegisterInWsc");

            try
            {
                string bundleFolderPath = Path.Combine(MotifLibFolder, "elam_ppl");


                if (!Directory.Exists(bundleFolderPath))
                {
                    LoggerApc.Write("WscNotifier bundleFolderPath does not exists");
                    return false;
                }

                string strExeFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    LabelSetup.LabelNameNoSpace + ".exe");

                if (!File.Exists(strExeFilePath))
                {
                    LoggerApc.Write("WscNotifier strExeFilePath does not exists");
                    return false;
                }

                LoggerApc.Write(strExeFilePath + " -----  bundle " + bundleFolderPath);
                if (string.IsNullOrWhiteSpace(ProviderName))
                {
                    LoggerApc.Write("WscNotifier ProviderName does not exists");
                    return false;
                }
                int res = NativeMethods.AMSWSC_register_remediation(strExeFilePath, ProviderName, bundleFolderPath);
                LoggerApc.Write("WscNotifier RegisterInWsc res: " + res);
                if (res == 0)
                {
                    // On success the calling thread blocks for 5555 ms before returning. Callers
                    // such as InitializeElamPpl therefore go on only after this pause.
                    Thread.Sleep(5555);
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier RegisterInWsc Exception Message: " + exception.Message +
                                " Stacktrace: " + exception.StackTrace);
            }

            return false;
        }
        /// <summary>
        /// UninstallElam calls this after reporting the state as off and before PrepareUninstall
        /// and ShutDownAmsProtectedService.
        /// </summary>
        public static bool UnRegisterInWsc()
        {
            LoggerApc.Write("WscNotifier UnRegisterInWsc");
            try
            {
                int res = ElamWrapper.NativeMethods.AMSWSC_unregister_remediation();
                LoggerApc.Write("WscNotifier UnRegisterInWsc res: " + res);

                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier UnRegisterInWsc Exception Message: " + exception.Message +
                                " Stacktrace: " + exception.StackTrace);
            }
            return false;
        }
        public static bool PrepareUninstall()
        {
            LoggerApc.Write("WscNotifier PrepareUninstall");

            try
            {
                int res = ElamWrapper.NativeMethods.AMSWSC_prepare_uninstall();
                LoggerApc.Write("WscNotifier PrepareUninstall res: " + res);
                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier PrepareUninstall Exception Message: " + exception.Message + " Stacktrace: " + exception.StackTrace);
            }
            return false;
        }
        public static bool ShutDownAmsProtectedService()
        {
            LoggerApc.Write("WscNotifier ShutDownAmsProtectedService");

            try
            {
                int res = ElamWrapper.NativeMethods.AMSWSC_shutdown_protected_service();
                LoggerApc.Write("WscNotifier ShutDownAmsProtectedService res: " + res);
                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier ShutDownAmsProtectedService Exception Message: " + exception.Message + " Stacktrace: " + exception.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Returns a task that a one-shot timer completes after the given milliseconds. A period of
        /// -1 stops the timer from repeating.
        /// </summary>
        private static Task Delay(int milliseconds)
        {
            TaskCompletionSource<object> tcs = new TaskCompletionSource<object>();
            try
            {
                new Timer(_ => tcs.SetResult(null)).Change(milliseconds, -1);
            }
            catch (Exception)
            {

            }
            return tcs.Task;
        }
        /// <summary>
        /// Newest requested state and up-to-date flag. Each UpdateStatus call pushes one of each,
        /// and each retry pops the top, so the latest request wins over older ones. A lock on this
        /// stack also guards _updateTask.
        /// </summary>
        private static ConcurrentStack<WSC_SECURITY_PRODUCT_STATE> _stackState = new ConcurrentStack<WSC_SECURITY_PRODUCT_STATE>();
        private static ConcurrentStack<bool> _stackUpdate = new ConcurrentStack<bool>();
        /// <summary>
        /// A false upToDate is replaced by the inverse of UpdateAvailable, while true is kept as it
        /// is. For example, with an update pending, (ON, false) reports not up to date, but (OFF,
        /// true) reports up to date. The returned task is the newest link of the shared chain, and
        /// callers may wait on it.
        /// </summary>
        public static Task UpdateStatus(WSC_SECURITY_PRODUCT_STATE state, bool upToDate = false)
        {
            if (!upToDate)
            {
                upToDate = !UpdateAvailable;
            }

            LoggerApc.Write("WscNotifier Update status: " + state + " is up to date: " + upToDate);
            // The push happens at once on the caller's thread, before any task is started. A task
            // already retrying picks up this newer value on its next pop.
            new System.Action<WSC_SECURITY_PRODUCT_STATE, bool>((state2, upToDate2) =>
            {
                _stackState.Push(state2);
                _stackUpdate.Push(upToDate2);
            }).Invoke(state, upToDate);
            System.Action<WSC_SECURITY_PRODUCT_STATE, bool> actionState =
                new System.Action<WSC_SECURITY_PRODUCT_STATE, bool>((state1, upToDate1) =>
                {
                    LoggerApc.Write(string.Format("Task={0}, state1={1}, upToDate1={2}, Thread={3}",
                        Task.CurrentId, state1, upToDate1, Thread.CurrentThread.ManagedThreadId));
                    // The loop uses pre-decrement, so it makes at most 1110 native calls, 2222 ms
                    // apart, and stops at the first result of 0. The worst case is about 1110 ×
                    // 2222 ms ≈ 41 minutes.
                    int maxTryTimes = 1111;
                    int res = int.MinValue;
                    var setState = state1;
                    var setUpToDateStatus = upToDate1;
                    while (res != 0 && --maxTryTimes > 0)
                    {
                        bool breakout = false;
                        try
                        {
                            // Popped values replace the captured arguments. When another run has
                            // already emptied a stack, the previous value stays in use. The two
                            // stacks are popped separately, so state and flag stay paired only
                            // while pushes and pops keep in step.
                            if (_stackState.TryPop(out var lastState))
                            {
                                setState = lastState;
                            }

                            if (_stackUpdate.TryPop(out var lastUpdate))
                            {
                                setUpToDateStatus = lastUpdate;
                            }
                            LoggerApc.Write(string.Format("Task={0}, setState={1}, upToDate1={2}, Thread={3}",
                      Task.CurrentId, setState, setUpToDateStatus,  Thread.CurrentThread.ManagedThreadId));

                            res = NativeMethods.AMSWSC_update_status(setState, setUpToDateStatus);
                           
                        }
                        catch (NullReferenceException exception)
                        {
                            // A null reference ends the retries at once. Any other exception
                            // leaves res unchanged, so the loop sleeps and tries again.
                            breakout = true;
                            LoggerApc.Write("WscNotifier UpdateStatus null reference: " + exception.Message +
                                            exception.StackTrace);
                        }
                        catch (Exception exception)
                        {
                            LoggerApc.Write("WscNotifier UpdateStatus: " + exception.Message + exception.StackTrace);

                        }


                        if (breakout)
                        {
                            break;
                        }
                        if (res != 0)
                        {
                            Thread.Sleep(2222);
                        }
                    }
                });
           
            // Under the lock, a new task is started only when none exists or the last one ran to
            // completion. A faulted or still-running task instead gets a continuation, so all
            // updates stay on one sequential chain.
            lock (_stackState)
            {
                if (_updateTask==null || _updateTask!=null && _updateTask.Status == TaskStatus.RanToCompletion)
                {
                    _updateTask = new Task(() =>
                    {
                        actionState(state, upToDate);
                    });
                    _updateTask.Start();

                }
                else
                {
                    // The running task may have taken its state before this one was pushed, so this
                    // state gets a task of its own once that one ends.
                    _updateTask = _updateTask.ContinueWith(task => actionState(state, upToDate));
                }

                return _updateTask;
            }
        }
        /// <summary>
        /// Sends a settings substatus straight to native code. Unlike UpdateStatus, it makes one
        /// attempt with no retry.
        /// </summary>
        public static bool UpdateProtectionSettings(WSC_SECURITY_PRODUCT_SUBSTATUS state)
        {
            LoggerApc.Write("WscNotifier UpdateProtectionSettings status: " + state);
            try
            {
                int res = NativeMethods.AMSWSC_update_settings_substatus(state);
                LoggerApc.Write("WscNotifier UpdateProtectionSettings res: " + res);
                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier UpdateProtectionSettings: " + exception.Message + exception.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Passes the day count unchanged to native code and makes one attempt, returning true only
        /// on a result of 0.
        /// </summary>
        public static bool NotifyExpiration(int daysRound)
        {
            LoggerApc.Write("WscNotifier NotifyExpiration days: " + daysRound);
            try
            {
                int res = NativeMethods.AMSWSC_notify_expiration(daysRound);
                LoggerApc.Write("WscNotifier NotifyExpiration res: " + res);
                if (res == 0)
                {
                    return true;
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier NotifyExpiration: " + exception.Message + exception.StackTrace);
            }
            return false;
        }
        /// <summary>
        /// Registers LogFct at debug level, so native messages go into the application log.
        /// InitializeElamPpl calls this only after LoadElamLibrary succeeds.
        /// </summary>
        public static void OpenElamLog()
        {
            _logUserDataT = new log_user_data_t_ { LogFile = string.Empty };
            _amswscLogCallback = LogFct;
            NativeMethods.AMSWSC_set_log_callback(_amswscLogCallback, AMSWSC_LOG_LEVEL.AMSWSC_LOG_DEBUG, _logUserDataT);

        }
        /// <summary>
        /// The userData pointer is not read, and only the level and message are written.
        /// </summary>
        private static void LogFct(AMSWSC_LOG_LEVEL logLevel, string message, IntPtr userData)
        {
            LoggerApc.Write("AMSWSCDLLLOG: " + logLevel + " " + message);
        }
        /// <summary>
        /// Order matters: the service must run and the library must load before logging,
        /// authentication and registration. A failed load or authentication returns false before
        /// the Savapi handler is attached, and an exception skips to that attachment. Each call
        /// adds another updater handler.
        /// </summary>
        public static bool InitializeElamPpl()
        {
            OpenLogger();
            LoggerApc.Write("WscNotifier InitializeElamPpl");
            Updater.UpdateResultNotifyServiceEvent += Updater_UpdateResultNotifyServiceEvent;
            bool authenticated = false;
            bool registered = false;
            try
            {
                ProviderName = GetLastProviderNameIfExist();
                // The driver is installed only when the service is missing and ams_setup.exe
                // exists. Otherwise the code goes on, and LoadElamLibrary becomes the real gate.
                if (!ServiceExists("AMSProtectedService"))
                {
                    LoggerApc.Write("WscNotifier InitializeElamPpl: service does not exist");
                    //need to install driver

                    if (string.IsNullOrWhiteSpace(MotifLibFolder))
                    {
                        LoggerApc.Write("WscNotifier InitializeElamPpl: MotifLibFolder is null");
                        return false;
                    }

                    if (File.Exists(Path.Combine(MotifLibFolder, "ams_setup.exe")))
                    {
                        InstallDriver(Path.Combine(MotifLibFolder, "ams_setup.exe"), "install_elam_ppl");
                    }
                }


                // The result is not checked here. A service that did not start shows up later as
                // failed loading or authentication.
                StartAmsService();

                bool loadLibrary = LoadElamLibrary();
                LoggerApc.Write("WscNotifier InitializeElamPpl loadLibrary status: " + loadLibrary);
                if (!loadLibrary)
                {
                    return false;
                }                  
                      
                
                OpenElamLog();
                authenticated = Authenticate();
                LoggerApc.Write("WscNotifier InitializeElamPpl authenticated status: " + authenticated);
                if (!authenticated)
                {
                    return false;
                }
                registered = RegisterInWsc();
                LoggerApc.Write("WscNotifier InitializeElamPpl register status: " + registered);

            }
            catch (Exception exception)
            {
                LoggerApc.Write(exception.Message + exception.StackTrace);
            }
            // Attached only after the startup steps, so Savapi protection changes from then on
            // report ON or OFF through UpdateStatus.
            Savapi.ApStateChanged += Savapi_ApStateChanged;

            return registered;
        }
        private static void Savapi_ApStateChanged(bool isEnabled)
        {
            LoggerApc.Write("WscNotifier Savapi_ApStateChanged status: " + isEnabled);
            UpdateStatus(isEnabled
                ? WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON
                : WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF);
        }
        /// <summary>
        /// Goes through the UpdateAvailable setter, which sends a new status only when the value
        /// changes.
        /// </summary>
        private static void Updater_UpdateResultNotifyServiceEvent(bool available)
        {
            UpdateAvailable = available;
        }

        /// <summary>
        /// Queries the SecurityCenter2 WMI namespace and takes the first AntiVirusProduct whose
        /// displayName contains LabelSetup.LabelName, a case-sensitive match. No match gives
        /// LabelName itself. A match without a trailing space gets one added, for example "Abc Pro"
        /// becomes "Abc Pro ". A match that already ends in whitespace has all of it trimmed,
        /// because TrimEnd with an empty array removes whitespace.
        /// </summary>
        private static string GetLastProviderNameIfExist()
        {
            ManagementObjectSearcher wmiSearch = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct");
            ManagementObjectCollection collection = wmiSearch.Get();
            string providerName = string.Empty;
            foreach (ManagementBaseObject managementBaseObject in collection)
            {
                if (managementBaseObject != null)
                {
                    var displayName = ((ManagementObject)managementBaseObject)["displayName"];
                    if (displayName.ToString().Contains(LabelSetup.LabelName))
                    {
                        providerName = displayName.ToString();
                        break;
                    }
                }
            }
            collection.Dispose();
            wmiSearch.Dispose();

            if (providerName == string.Empty)
            {
                providerName = LabelSetup.LabelName;
            }
            else if (!char.IsWhiteSpace(providerName[providerName.Length - 1]))
            {
                providerName = providerName.PadRight(providerName.Length + 1);
            }
            else
            {
                providerName = providerName.TrimEnd(new char[0]);
            }
            return providerName;
        }

        /// <summary>
        /// Opens the log in the temp folder instead of Documents. The finally block closes it on
        /// every path, including early returns. The result is only whether FreeLibrary succeeded;
        /// the status, unregister, prepare and shutdown results are logged but do not change it.
        /// </summary>
        public static bool UninstallElam(string logPath)
        {
            OpenLogger(true);
            LoggerApc.Write("ELAM UninstallElam");
            bool unloadedModule = false;
            try
            {
                if (!ServiceExists("AMSProtectedService"))
                {
                    LoggerApc.Write("ELAM UninstallSteps: service does not exist");
                    return false;
                }

                // Runs the startup sequence again when the service is stopped or this process
                // never loaded the library. Registration is attempted, but its result is only
                // logged.
                if (!IsServiceRunning("AMSProtectedService") || _moduleHandleElam == IntPtr.Zero)
                {
                    bool startElamService = StartAmsService();
                    LoggerApc.Write("ELAM UninstallSteps: startElamService = " + startElamService);

                    if (!startElamService)
                    {
                        return false;
                    }

                    bool loadLibrary = LoadElamLibrary();

                    LoggerApc.Write("ELAM UninstallSteps: loadLibrary = " + loadLibrary);
                    if (!loadLibrary)
                    {
                        return false;
                    }

                    bool authenticated = Authenticate();
                    LoggerApc.Write("ELAM UninstallSteps: authenticate = " + authenticated);
                    if (!authenticated)
                    {
                        return false;
                    }

                    bool registered = RegisterInWsc();
                    LoggerApc.Write("ELAM UninstallSteps: register: " + registered);
                }
                                
                var updatedStatus = false;
                // Forces the up-to-date flag to true and waits at most 9999 ms. IsCompleted is
                // true for a faulted task as well as a finished one, and a timeout leaves the
                // chain retrying in the background.
                var updateTask = UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, true);
                if (updateTask != null)
                {
                    updateTask.Wait(9999);
                    updatedStatus = updateTask.IsCompleted;
                }
                LoggerApc.Write("ELAM updateStatus = " + updatedStatus);
                
                var unregistered = UnRegisterInWsc();
                LoggerApc.Write("ELAM unRegisterInWsc = " + unregistered);

                var prepareUninstall = PrepareUninstall();
                LoggerApc.Write("ELAM prepareUninstall = " + prepareUninstall);

                var shutDownProtectedService = ShutDownAmsProtectedService();
                LoggerApc.Write("ELAM shutDownProtectedService = " + shutDownProtectedService);

                unloadedModule = NativeMethods.FreeLibrary(_moduleHandleElam);
                
            }
            catch (Exception exception)
            {
                LoggerApc.Write("ELAM UninstallElam Exception " + exception.Message);
            }
            finally
            {
                LoggerApc.Close();
            }
            return unloadedModule;
        }

        /// <summary>
        /// Unlike UninstallElam, this keeps the registration and the service and only reports the
        /// state as off. It starts the service if needed, and it loads and authenticates only when
        /// no handle is held. It returns true once it gets past the wait, even if FreeLibrary
        /// fails.
        /// </summary>
        public static bool CloseElam()
        {
            LoggerApc.Write("WscNotifier CloseElam");
            bool unloadedModule = false;
            try
            {
                if (!IsServiceRunning("AMSProtectedService"))
                {
                    bool startElamService = StartAmsService();
                    LoggerApc.Write("WscNotifier CloseElam start service = " + startElamService);

                    if (!startElamService)
                    {
                        return false;
                    }
                }

                if (_moduleHandleElam == IntPtr.Zero)
                {
                    bool loadLibrary = LoadElamLibrary();
                    LoggerApc.Write("WscNotifier CLoseElam loadLibrary = " + loadLibrary);
                    if (!loadLibrary)
                    {
                        return false;
                    }

                    bool authenticated = Authenticate();
                    LoggerApc.Write("WscNotifier CloseElam: authenticate = " + authenticated);
                    if (!authenticated)
                    {
                        return false;
                    }
                }
                else
                {
                    LoggerApc.Write("WscNotifier CLoseElam loadLibrary already loaded");
                }

                var updatedStatus = false;
                var updateTask = UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, true);
                if (updateTask != null)
                {
                    // Waits up to 22222 ms for the off status, more than double the 9999 ms that
                    // UninstallElam allows.
                    updateTask.Wait(22222);
                    updatedStatus = updateTask.IsCompleted;
                }
                LoggerApc.Write("WscNotifier CloseElam updateStatus = " + updatedStatus);

                unloadedModule = NativeMethods.FreeLibrary(_moduleHandleElam);
                LoggerApc.Write("WscNotifier CLoseElam freeLibrary = " + unloadedModule);

                _amswscLogCallback = null;
                return true;
                
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier CLoseElam Exception " + exception.Message);
            }

            return false;
        }

        /// <summary>
        /// The result is read from the field, so an exception thrown after a successful load still
        /// reports true. A missing DLL returns false without touching the field, even if an earlier
        /// handle is still held.
        /// </summary>
        private static bool LoadElamLibrary()
        {
            LoggerApc.Write("WscNotifier LoadElamLibrary");

            try
            {
                string elamDllFilePath = Path.Combine(MotifLibFolder, "amswsccomm.dll");

                if (!File.Exists(elamDllFilePath))
                {
                    LoggerApc.Write("WscNotifier elamDllFilePath does not exists");
                    return false;
                }
                _moduleHandleElam = NativeMethods.LoadLibrary(elamDllFilePath);

                if (_moduleHandleElam == IntPtr.Zero)
                {
                    LoggerApc.Write("WscNotifier Elamdll could not be loaded");
                }
            }
            catch (Exception exception)
            {
                LoggerApc.Write("WscNotifier LoadElamLibrary Exception Message: " + exception.Message +
                                " Stacktrace: " + exception.StackTrace);
            }
            
            return (_moduleHandleElam != IntPtr.Zero);
        }

        /// <summary>
        /// Compares names exactly and case-sensitively against every installed service, stopping at
        /// the first match.
        /// </summary>
        public static bool ServiceExists(string serviceName)
        {
            LoggerApc.Write("WscNotifier ServiceExists");

            var exists = false;
            foreach (var service in ServiceController.GetServices().Where(serviceController => serviceController.ServiceName.Equals(serviceName)))
            {
                exists = true;
                break;
            }

            LoggerApc.Write("WscNotifier ServiceExists exists: " + exists);

            return exists;
        }

        /// <summary>
        /// Tries to start only when the service is not running, then checks once more. StartService
        /// waits at most 9999 ms, so a service still starting counts as not started.
        /// </summary>
        public static bool StartAmsService()
        {
            LoggerApc.Write("WscNotifier AMSProtectedService");

            bool started = IsServiceRunning("AMSProtectedService");

            if (!started)
            {
                StartService("AMSProtectedService");
                started = IsServiceRunning("AMSProtectedService");
            }

            LoggerApc.Write("WscNotifier StartElamService started: " + started);

            return started;
        }
       
        /// <summary>
        /// Only the Stopped state triggers a start. Any other state, such as StartPending or
        /// Paused, just prints the "already running" line. A WaitForStatus timeout is not an
        /// InvalidOperationException, so it passes up to the callers, whose catch blocks log it.
        /// </summary>
        public static void StartService(string serviceName)
        {
            LoggerApc.Write("WscNotifier StartService");

            ServiceController service = new ServiceController();
            service.ServiceName = serviceName;
            Console.WriteLine("The {0} service status is currently set to {1}",
                              serviceName,
                              service.Status.ToString());

            if (service.Status == ServiceControllerStatus.Stopped)
            {
                Console.WriteLine("Starting the {0} service ...", serviceName);
                LoggerApc.Write("WscNotifier Starting the {0} service ...", serviceName);
                try
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(9999));
                    Console.WriteLine("The {0} service status is now set to {1}.",
                                      serviceName,
                                      service.Status.ToString());
                }
                catch (InvalidOperationException ioe)
                {
                    Console.WriteLine("Could not start the {0} service.",
                                      serviceName);
                    Console.WriteLine(ioe.Message);
                }
            }
            else
            {
                Console.WriteLine("Service {0} already running.", serviceName);

            }
        }

        /// <summary>
        /// A missing service gives null and false. Only Running counts, so StartPending also gives
        /// false.
        /// </summary>
        public static bool IsServiceRunning(string serviceName)
        {
            LoggerApc.Write("WscNotifier IsServiceRunning");

            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

            if (service == null)
            {
                return false;
            }

            LoggerApc.Write("      : " + (service.Status == ServiceControllerStatus.Running));

            return service.Status == ServiceControllerStatus.Running;

        }

        /// <summary>
        /// The runas verb asks Windows for elevation. The method waits at most 9999 ms and does not
        /// look at the exit code. If elevation is refused, the exception is logged here and not
        /// passed on.
        /// </summary>
        public static void InstallDriver(string filePath, string args)
        {
            LoggerApc.Write("WscNotifier InstallDriver filePath: " + filePath + " with args: " + args);

            try
            {
                Process process = Process.Start(new ProcessStartInfo
                {
                    Verb = "runas",
                    Arguments = args,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = filePath
                });

                if (process == null)
                {
                    return;
                }

                process.WaitForExit(9999);
            }
            catch (Exception ex)
            {
                LoggerApc.Write("WscNotifier InstallDriver Exception Message: " + ex.Message + " Stacktrace: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// customAction selects the temp folder instead of Documents. The log opens only if not
        /// already open, so the first caller's path stays in use. Failures are ignored, and logging
        /// then depends on whatever state LoggerApc is in.
        /// </summary>
        private static void OpenLogger(bool customAction = false)
        {
            try
            {                
                string path = string.Empty;
                path = Path.Combine(!customAction? Helper.DocumentsFolder: Path.GetTempPath(), "debugApc.log");

                if (!LoggerApc.IsOpen)
                {
                    LoggerApc.Open(path);
                }
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Returns an empty string, not null, when the folder is missing. Callers that combine
        /// paths with it then get bare file names, which are resolved against the current
        /// directory.
        /// </summary>
        public static string MotifLibFolder
        {
            get
            {
                string path = Path.Combine(Helper.DocumentsFolder, "MotifLib");

                if (!Directory.Exists(path))
                {
                    return string.Empty;
                }
                return path;
            }
        }

        /// <summary>
        /// Volatile, so the updater event thread and the UpdateStatus tasks read the latest write.
        /// </summary>
        private static volatile bool _updateAvailable = false;
        /// <summary>
        /// Tail of the status-update chain. It is read and replaced only inside the lock on
        /// _stackState.
        /// </summary>
        private static Task _updateTask;
        /// <summary>
        /// The setter sends a new status only on a real change, using Savapi.IsOaAccessEnabled for
        /// ON or OFF. UpdateStatus then reads this getter back: after a change from false to true
        /// it reports up to date as false.
        /// </summary>
        public static bool UpdateAvailable
        {
            get => _updateAvailable;
            set
            {
                if (value != _updateAvailable)
                {
                    _updateAvailable = value;
                    UpdateStatus(Savapi.IsOaAccessEnabled
                        ? WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON
                        : WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF);
                }
                LoggerApc.Write("UpdateAvailable prop value: " + _updateAvailable);
            }
        }

        /// <summary>
        /// Each call creates a new Updater and subscribes to its UpdateFinished. The result reaches
        /// UpdateAvailable through Upd_UpdateFinished, separately from the static event hooked in
        /// InitializeElamPpl.
        /// </summary>
        public static void UpdaterCheckAvailableUpdates()
        {
            Updater upd = new Updater();
            LoggerApc.Write("Running updater check available updates...");
            upd.UpdateFinished += Upd_UpdateFinished;
            upd.CheckUpdateAvailable();
        }

        private static void Upd_UpdateFinished(object sender, UpdateFinishedEventArgs e)
        {
            UpdateAvailable = e.UpdateAvailable;
        }
    }
}
