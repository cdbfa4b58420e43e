/*
 * Wraps one native scan instance per scanner, forwarding its callbacks to .NET events and guarding
 * the handle with a per-scanner mutex. The public constructor needs CreateSyncStructures to have
 * run, since it joins the shared barrier, and in one reload-handling mode it subscribes to the
 * static EngineReload field. On a release-for-reload event each subscribed scanner, on a pool
 * thread, drops its instance and waits on the barrier, whose post-phase action reloads the engine
 * once all have arrived; each then recreates its instance, replays Options and registers its
 * callbacks again. The internal constructor adopts an existing handle and skips the instance mutex
 * and the barrier.
 */
using System;
using System.Security.Permissions;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Security;

namespace SavapiNET
{
    public class Scanner : IScanner, IDisposable
    {      
        public SavapiOptions Options { get; set; }

        /// <summary>
        /// InitializeCallbackFunctions must come before RegisterCallbacks, which passes the
        /// delegate fields. The reload handler is kept in a field so Dispose can remove exactly
        /// this scanner's handler; reload events other than the two tested are ignored.
        /// </summary>
        private void ScannerCtorHelper()
        {
            Options = new SavapiOptions(this);
            InitializeCallbackFunctions();
            RegisterCallbacks();

            if (!isOnAccessScanner && Savapi.EngineReloadHandling == EngineReloadHandling.NoRewiringOnReload)
            {
                EngineReload += engineReloadHandler = (sender, args) =>
                {
                    if (args.ReloadEvent == ReloadEvent.ReinitializeScanner)
                    {
                        ReinitializeScanner();
                    }
                    else
                    {
                        if (args.ReloadEvent == ReloadEvent.ReleaseScannerForEngineReload)
                        {
                            ReleaseScannerForEngineReload();
                        }
                    }
                };    
            }
        }
        
        /// <summary>
        /// The global mutex keeps construction from overlapping another scanner's Dispose. The
        /// barrier participant is added last, so a constructor that throws earlier never makes the
        /// barrier wait for it.
        /// </summary>
        public Scanner()
        {
            try
            {
                if (globalMutex != null) 
                    globalMutex.WaitOne();
                CreateSavapiInstance();          
                fileSystemEnumerator = new FileSystemEnumerator();     
                instanceMutex = new Mutex();
                isOnAccessScanner = false;
                ScannerCtorHelper();
                scannersBarrier.AddParticipant();
            }
            finally
            {
                if (globalMutex != null) 
                    globalMutex.ReleaseMutex();                
            }
        }

        // on-access scanner constructor
        internal Scanner(ref IntPtr savapiInstance)
        {                        
            // No instanceMutex is created, so Lock and Release do nothing and the scanner never
            // joins the reload barrier.
            this.savapiInstance = savapiInstance;            
            fileSystemEnumerator = new FileSystemEnumerator();
            isOnAccessScanner = true;
            ScannerCtorHelper();
        }
        
        /// <summary>
        /// Holding instanceMutex for the whole native call keeps a reload or reinitialize from
        /// releasing the handle mid-scan. The native status is returned, not checked, so a failed
        /// scan does not throw.
        /// </summary>
        public Status ScanFile(string filePath)
        {           
            try
            {
                instanceMutex.WaitOne();
                isScanning = true;
                return NativeMethods.SAVAPI_scan(savapiInstance, filePath);                
            }
            finally
            {  
                isScanning = false;
                instanceMutex.ReleaseMutex();                          
            }
        }       

        public void ScanDirectory(string directoryPath, string searchPattern)
        {  
            Util.Wow64Interop.DisableWow64FSRedirection(ref Util.Wow64Interop.Wow64Value);     
            try
            {
                // Each file goes through ScanFile, which takes the mutex per file, so a reload can
                // run between two files. Errors handed back by the enumerator and any exception
                // escaping it are reported through OnReportError, not rethrown.
                fileSystemEnumerator.Enumerate(directoryPath, path => ScanFile(path), ex => TriggerReportError(ex), searchPattern);
            }
            catch (Exception ex)
            {
                TriggerReportError(ex);
            } 
            finally
            {
                Util.Wow64Interop.Wow64RevertWow64FsRedirection(Util.Wow64Interop.Wow64Value);
            }
        }        

        /// <summary>
        /// Takes no mutex, so another thread can call it while ScanFile holds instanceMutex; it
        /// signals the native instance and then tells the enumerator to abort.
        /// </summary>
        public void AbortScan()
        {
            var sigData = new SAVAPI_signal_data();
            Savapi.CheckResult(NativeMethods.SAVAPI_send_signal(savapiInstance, 1u, ref sigData));
            fileSystemEnumerator.AbortEnumerating();
        }

        private void TriggerReportError(Exception exception)
        {
            // Wraps a managed exception as a generic error-level report so it reaches the same
            // OnReportError handlers as native errors.
            OnReportError.SafeInvoke(this, new ErrorEventArgs(new ErrorData { Category = ErrorCategory.Generic, ErrorLevel = ErrorLevel.Error }, exception));
        }

        /// <summary>
        /// Must run before the first public Scanner is constructed; the barrier starts with no
        /// participants and each such scanner adds itself.
        /// </summary>
        public static void CreateSyncStructures()
        {
            // The post-phase action runs once per phase, after every scanner has signalled, so the
            // engine reloads only when no instance is alive. A failed reload still signals its end
            // before it throws, and the exception reaches every SignalAndWait caller as a
            // BarrierPostPhaseException.
            scannersBarrier = new Barrier(0, b =>
            {
                var res = NativeMethods.SAVAPI_reload_engine();
                Savapi.EngineReloaded.SafeInvoke(null, new ReloadEngineEventArgs(ReloadEvent.SignalReloadDone));
                if (res != Status.Success)
                    throw new SavapiException(res);
            });
            globalMutex = new Mutex();
        }

        /// <summary>
        /// The null checks let this run even if CreateSyncStructures never did.
        /// </summary>
        public static void DisposeSyncStructures()
        {
            if (scannersBarrier != null)
                scannersBarrier.Dispose();
            if (globalMutex != null)
                globalMutex.Dispose();
        }

        /// <summary>
        /// Runs on a pool thread so the EngineReload caller is not blocked while the barrier waits.
        /// Waiting on and releasing instanceMutex stay inside one synchronous lambda, because a
        /// Mutex must be released by the thread that took it. The mutex is held across the barrier
        /// wait, so this scanner's scans and option access block until its instance is back.
        /// </summary>
        private async void ReleaseScannerForEngineReload()
        {
            await Task.Run(() =>
            {
                try
                {
                    instanceMutex.WaitOne();
                    UnregisterCallbacks();
                    ReleaseSavapiInstance();
                    // Returns only after every participant has released its instance and the
                    // barrier's post-phase action has reloaded the engine. A failed reload is
                    // reported, and the scanner still gets its instance back.
                    try
                    {
                        scannersBarrier.SignalAndWait();
                    }
                    catch (BarrierPostPhaseException ex)
                    {
                        TriggerReportError(ex);
                    }
                    CreateSavapiInstance();  
                    Options.Reload();
                    RegisterCallbacks();
                }
                finally
                {
                    instanceMutex.ReleaseMutex();
                }

            });
        }

        /// <summary>
        /// Recreates only this scanner's instance, with no barrier or engine reload, on the thread
        /// raising the event, in the same order as the reload path.
        /// </summary>
        private void ReinitializeScanner()
        {
            try
            {
                instanceMutex.WaitOne();
                UnregisterCallbacks();
                ReleaseSavapiInstance();
                CreateSavapiInstance();
                Options.Reload();
                RegisterCallbacks();
            }
            finally
            {
                instanceMutex.ReleaseMutex();
            }
        }

        private void CreateSavapiInstance()
        {
            // The new handle is written straight into savapiInstance, replacing any earlier one.
            var instanceSettings = new SAVAPI_instance_init();                 
            Savapi.CheckResult(NativeMethods.SAVAPI_create_instance(ref instanceSettings, ref savapiInstance));
        }

        /// <summary>
        /// The attribute lets the catch below also take corrupted-state exceptions such as access
        /// violations from the native call, so a failed release never stops a reload or Dispose.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void ReleaseSavapiInstance()
        {
            try
            {
                Savapi.CheckResult(NativeMethods.SAVAPI_release_instance(ref savapiInstance));
            }
            catch (Exception)
            {
                // possibly releasing an already released instance
            }
        }

        /// <summary>
        /// Registers against the current savapiInstance, so it has to follow CreateSavapiInstance
        /// on every path.
        /// </summary>
        private void RegisterCallbacks()
        {
            RegisterCallback(CallbackTypes.FileStatusReport, reportFileStatusCallback);
            RegisterCallback(CallbackTypes.ErrorReport, reportErrorCallback);
            RegisterCallback(CallbackTypes.PreScan, preScanCallback);
            RegisterCallback(CallbackTypes.ArchiveOpen, archiveOpenCallback);
            RegisterCallback(CallbackTypes.ProgressReport, reportProgressCallback);
            RegisterCallback(CallbackTypes.ContentReport, reportContentCallback);
            RegisterCallback(CallbackTypes.ScanDetailsReport, reportScanDetailsCallback);
            RegisterCallback(CallbackTypes.OnAccessFileResult, onAccessFileResultCallback);
            RegisterCallback(CallbackTypes.ApcScan, apcScanCallback);
        }

        /// <summary>
        /// Null delegate fields are skipped, which covers a finalizer Dispose after construction
        /// failed before InitializeCallbackFunctions.
        /// </summary>
        private void UnregisterCallbacks()
        {
            Callback tmpReportFileStatusCallback = reportFileStatusCallback;
            if (tmpReportFileStatusCallback != null)
                UnregisterCallback(CallbackTypes.FileStatusReport, tmpReportFileStatusCallback);

            Callback tmpReportErrorCallback = reportErrorCallback;
            if (tmpReportErrorCallback != null)
                UnregisterCallback(CallbackTypes.ErrorReport, tmpReportErrorCallback);

            Callback tmpPreScanCallback = preScanCallback;
            if (tmpPreScanCallback != null)
                UnregisterCallback(CallbackTypes.PreScan, tmpPreScanCallback);

            Callback tmpArchiveOpenCallback = archiveOpenCallback;
            if (tmpArchiveOpenCallback != null)
                UnregisterCallback(CallbackTypes.ArchiveOpen, tmpArchiveOpenCallback);

            Callback tmpReportProgressCallback = reportProgressCallback;
            if (tmpReportProgressCallback != null)
                UnregisterCallback(CallbackTypes.ProgressReport, tmpReportProgressCallback);

            Callback tmpReportContentCallback = reportContentCallback;
            if (tmpReportContentCallback != null)
                UnregisterCallback(CallbackTypes.ContentReport, tmpReportContentCallback);

            Callback tmpReportScanDetailsCallback = reportScanDetailsCallback;
            if (tmpReportScanDetailsCallback != null)
                UnregisterCallback(CallbackTypes.ScanDetailsReport, tmpReportScanDetailsCallback);

            Callback tmpOnAccessFileResultCallback = onAccessFileResultCallback;
            if (tmpOnAccessFileResultCallback != null)
                UnregisterCallback(CallbackTypes.OnAccessFileResult, tmpOnAccessFileResultCallback);

            Callback tmpApcScanCallback = apcScanCallback;
            if (tmpApcScanCallback != null)
                UnregisterCallback(CallbackTypes.ApcScan, tmpApcScanCallback);
        }

        /// <summary>
        /// Each delegate is kept in a field so it stays reachable while native code holds it; a
        /// delegate passed to native code with no managed reference can be collected.
        /// </summary>
        private void InitializeCallbackFunctions()
        {
            reportFileStatusCallback = ReportFileStatusCallback;
            reportErrorCallback = ReportErrorCallback;
            preScanCallback = PreScanCallback;
            archiveOpenCallback = ArchiveOpenCallback;
            reportProgressCallback = ReportProgressCallback;
            reportContentCallback = ReportContentCallback;
            reportScanDetailsCallback = ReportScanDetailsCallback;
            onAccessFileResultCallback = OnAccessFileResultCallback;
            apcScanCallback = ApcScanCallback;
        }

        private void RegisterCallback(CallbackTypes callbackName, Callback callback)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_register_callback(savapiInstance, callbackName, callback));            
        }

        /// <summary>
        /// Failures, including corrupted-state exceptions the attribute makes catchable, are only
        /// traced, so teardown goes on to the remaining callbacks.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        [SecurityCritical]
        private void UnregisterCallback(CallbackTypes callbackName, Callback callback)
        {
            try
            {
                if (callback != null)
                    Savapi.CheckResult(NativeMethods.SAVAPI_unregister_callback(savapiInstance, callbackName, callback));
            }
            catch (Exception)
            {
                LoggingHelper.TraceMessage("UnregisterCallback: callbackName" + callbackName);
            }
        }       

        private int ReportFileStatusCallback(ref CallbackData data)
        {
            OnReportFileStatus.SafeInvoke(this, new FileStatusEventArgs(data));
            return (int)FileStatusCallbackReply.Ignore;
        }

        private int ReportErrorCallback(ref CallbackData data)
        {
            OnReportError.SafeInvoke(this, new ErrorEventArgs(data));
            return (int)ErrorCallbackReply.Ignore;
        }

        private int PreScanCallback(ref CallbackData data)
        {
            var args = new PreScanEventArgs(data) { Cancel = false};
            OnPreScan.SafeInvoke(this, args);
            // Cancel starts false; Convert.ToInt32 turns it into 1 if a handler set it, else 0.
            return Convert.ToInt32(args.Cancel);
        }

        private int ArchiveOpenCallback(ref CallbackData data)
        {
            var args = new OpenArchiveEventArgs(data) { Cancel = false };
            OnArchiveOpen.SafeInvoke(this, args);
            return Convert.ToInt32(args.Cancel);
        }

        private int ReportProgressCallback(ref CallbackData data)
        {
            OnReportProgress.SafeInvoke(this, new ReportProgressEventArgs(data));
            return (int)ProgressCallbackReply.Continue;
        }

        private int ReportScanDetailsCallback(ref CallbackData data)
        {
            OnReportScanDetails.SafeInvoke(this, new ReportScanDetailsEventArgs(data));
            return (int) ScanDetailsCallbackReply.Continue;
        }

        private int ReportContentCallback(ref CallbackData data)
        {
            OnReportContent.SafeInvoke(this, new ReportContentEventArgs(data));
            return (int)ContentCallbackReply.Continue;
        }        

        private int OnAccessFileResultCallback(ref CallbackData data)
        {
            // The reply is the action the handlers leave in the args, Allow if none changes it.
            var args = new OnAccessFileResultEventArgs(data) { OnAccessScanAction = OnAccessScanAction.Allow };
            OnAccessFileResult.SafeInvoke(this, args);
            return Convert.ToInt32(args.OnAccessScanAction);
        }

        private int ApcScanCallback(ref CallbackData data)
        {
            var args = new ApcScanEventArgs(data) { ApcScanResult = ApcScanResult.Continue };
            OnApcScan.SafeInvoke(this, args);
            return Convert.ToInt32(args.ApcScanResult);
        }
       
        public bool IsScanning()
        {
            return isScanning;
        }

        public IntPtr GetSavapiInstance()
        {
            // The handle changes whenever the instance is recreated, so callers read it under
            // Lock, as SavapiOptions does.
            return savapiInstance;
        }

        public void Lock()
        {
            // On-access scanners have no instanceMutex. Lock and Release must run on the same
            // thread, since only the owning thread can release a Mutex.
            if (isOnAccessScanner)
                return;            
            instanceMutex.WaitOne();
        }

        public void Release()
        {                        
            if (isOnAccessScanner)
                return;
            instanceMutex.ReleaseMutex();
        }     

        public event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        public event EventHandler<ErrorEventArgs> OnReportError;
        public event EventHandler<PreScanEventArgs> OnPreScan;
        public event EventHandler<OpenArchiveEventArgs> OnArchiveOpen;
        public event EventHandler<ReportProgressEventArgs> OnReportProgress;
        public event EventHandler<ReportContentEventArgs> OnReportContent;
        public event EventHandler<ReportScanDetailsEventArgs> OnReportScanDetails;
        public event EventHandler<OnAccessFileResultEventArgs> OnAccessFileResult;
        public event EventHandler<ApcScanEventArgs> OnApcScan;
        /// <summary>
        /// A static field shared by every scanner; each subscribed scanner adds its own handler.
        /// </summary>
        public static EventHandler<ReloadEngineEventArgs> EngineReload;   
        
        public void Dispose()
        {            
            // The IsClosed checks let Dispose run after DisposeSyncStructures has closed the
            // global mutex.
            if (globalMutex != null && !globalMutex.SafeWaitHandle.IsClosed)
                globalMutex.WaitOne();

            UnregisterCallbacks();           
            // An on-access scanner only drops its callbacks; its instance is not released here.
            if (!isOnAccessScanner)
            {                
                ReleaseSavapiInstance();                
                try
                {
                    // Removing the participant keeps the next reload phase from waiting on a
                    // scanner that is gone.
                    scannersBarrier.RemoveParticipant();
                }
                catch (Exception)
                {
                    // ignore exceptions thrown by barrier synchronization
                }
                // EngineReload is static, so only this scanner's handler is taken off it.
                EngineReload -= engineReloadHandler;
                if (instanceMutex != null && !instanceMutex.SafeWaitHandle.IsClosed)
                    instanceMutex.Dispose();
            }

            if (globalMutex != null && !globalMutex.SafeWaitHandle.IsClosed)
                globalMutex.ReleaseMutex();

            // Keeps the finalizer from running Dispose again after an explicit call.
            GC.SuppressFinalize(this);
        }

        ~Scanner()
        {
            Dispose();
        }

        /// <summary>
        /// Replaced on every CreateSavapiInstance, so it stays stable only while instanceMutex is
        /// held.
        /// </summary>
        private IntPtr savapiInstance;   
        private EventHandler<ReloadEngineEventArgs> engineReloadHandler;

        // file system
        private readonly FileSystemEnumerator fileSystemEnumerator;

        // callbacks
        private Callback reportFileStatusCallback;
        private Callback reportErrorCallback;
        private Callback preScanCallback;
        private Callback archiveOpenCallback;
        private Callback reportProgressCallback;
        private Callback reportContentCallback;
        private Callback reportScanDetailsCallback;
        private Callback onAccessFileResultCallback;
        private Callback apcScanCallback;

        // synchronization data
        private bool isScanning;
        /// <summary>
        /// Set once by the constructor; when true, instanceMutex is null and no barrier participant
        /// exists.
        /// </summary>
        private bool isOnAccessScanner;
        private static Barrier scannersBarrier;        
        public static Mutex globalMutex;
        private Mutex instanceMutex;

        // users meta info
        public ScannerUserData userData;
    }
}
