// ReSharper disable RedundantUsingDirective
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows.Forms;
using Newtonsoft.Json;
using SavapiNET;
using Setup;
using Timer = System.Timers.Timer;
using Util;


// ReSharper restore RedundantUsingDirective

namespace SavapiHelper
{
    /// <summary>
    /// Connects the application to the SavapiNET engine. It runs on-demand folder scans on a worker
    /// thread and wires the on-access scanner callbacks that quarantine detections and raise
    /// ApThreatFound. It also cleans files, keeps quarantine and history in step, refreshes the
    /// license key file and copies driver files. The static members are shared by every instance,
    /// so the static methods depend on InitializeSavapi having filled SavapiSettings, Quarantine
    /// and History first.
    /// </summary>
    public class SavapiScanner
    {
        /// <summary>
        /// Passed unchanged to Savapi.Initialize. It is static, so every instance initializes the
        /// engine with the same value.
        /// </summary>
        private static uint productId = 12870;

        /// <summary>
        /// Shared by all instances. ScanFolder replaces HistoryFile at the start of each on-demand
        /// scan, and OnReportFileStatus then fills it. InitializeSavapi and InitializeScanner
        /// reload the other three, so a scan sees allow-list and quarantine changes made since the
        /// previous scan.
        /// </summary>
        public static HistoryFile HistoryFile;
        public static Quarantine Quarantine;
        public static AlwaysAllowed AlwaysAllowedList;
        public static History History;

        /// <summary>
        /// The on-demand scanner, or a ScannerPool when scannerInstanceCount is above 1.
        /// CreateNewScanner reuses it while it is non-null. ScanFolder disposes it and sets it to
        /// null at the end of every scan that reaches its end.
        /// </summary>
        public IScanner scanner = null;

        private AppState currentState;
        /// <summary>
        /// Reset to zero at the start of ScanFolder and incremented under lockReport for every file
        /// status reported during that scan.
        /// </summary>
        private int filesScanned;
        private int tick;

        /// <summary>
        /// When true, CreateNewScanner replaces an existing scanner instead of reusing it. The flag
        /// is cleared as soon as a replacement is made.
        /// </summary>
        private bool shouldCreateNewScanner;
        public CancellationToken TokenScanner;
        /// <summary>
        /// InitializeScanner creates a new source for every scan. ScanFolder cancels it when the
        /// folder loop ends, and AbortScan cancels it on request.
        /// </summary>
        public CancellationTokenSource ScannerToken;
        /// <summary>
        /// Static and read by ScanFolder, so the caller sets both before StartScan. With RunType
        /// Scheduler, ScanFolder builds the folder list from GuidScheduler as well as ScanType.
        /// </summary>
        public static ScanTypes ScanType { get; set; }
        public static RunTypes RunType { get; set; }
        /// <summary>
        /// InitializeScanner creates a new one-second timer for each scan. ToggleTimer enables it
        /// for the duration of the folder loop.
        /// </summary>
        public Timer ScanElapsedTimer;

        /// <summary>
        /// The setter raises SavapiStateChanged only when the value differs. Assigning the same
        /// state twice raises one event, so ScanFolder sets ScanFinished and then Started to make
        /// sure listeners see the end of a scan.
        /// </summary>
        public AppState CurrentAvState
        {
            get { return currentState; }
            set
            {
                if (value != currentState)
                {
                    currentState = value;
                    SavapiStatePropertyChanged(this, currentState);
                }
            }
        }
        /// <summary>
        /// Raised on whichever thread changes the state. For scans that is the worker thread
        /// created by StartScan, so handlers that touch UI controls have to marshal to the UI
        /// thread.
        /// </summary>
        public event SavapiStateChangedEventHandler SavapiStateChanged;
        public delegate void SavapiStateChangedEventHandler(object sender, AppState state);

        public delegate void ApThreatFoundHandler(FoundIssuesFileStatusData data);
        /// <summary>
        /// Static, so one subscription covers every on-access scanner instance. OnThreatFound
        /// raises it while holding lockReport, and StartOa raises it directly.
        /// </summary>
        public static event ApThreatFoundHandler ApThreatFound;

        public enum AppState
        {
            Started = 0,
            SavapiInitializing = 1,
            SavapiInitialized = 2,
            ScannerInitialized = 3,
            ScanStarted = 4,
            ScanFinished = 5,
            Error = 6,
            Updating = 7,
            ReloadingEngine = 8,
            ReloadEngineEnded = 9,
            UpdateError = 10,
            UpdateFinished = 11
        }

        /// <summary>
        /// CleanFile treats Recommended as Quarantine. Disinfect and Error have no case in its
        /// switch, so for them CleanResult keeps its earlier value, which is Ignore for records
        /// built by CreateFileStatusDataSer.
        /// </summary>
        public enum CleanAction
        {
            Recommended = -1,
            Quarantine = 0,
            Disinfect = 1,
            Delete = 2,
            Ignore = 3,
            Error = 4
        }

        public enum RunTypes
        {
            ActiveProtection = 0,
            Manual = 1,
            Scheduler = 2
        }

        public enum ScanTypes
        {
            Unknown = -1,
            Quick = 0,
            Deep = 1,
            Custom = 2,
            SingleFile = 3,
            ActiveProtection = 4
        }

        /// <summary>
        /// The null check lets a state change happen with no subscribers without throwing.
        /// </summary>
        private void SavapiStatePropertyChanged(SavapiScanner savapiScanner, AppState appState)
        {
            if (SavapiStateChanged != null)
            {
                SavapiStateChanged(savapiScanner, appState);
            }
        }

        /// <summary>
        /// Checked by ScanFolder only between folders, and reset to false by InitializeScanner.
        /// Stopping a folder that is already being scanned relies on AbortScan calling the
        /// scanner's own AbortScan.
        /// </summary>
        public bool ScanAbortRequestReceived { get; set; }

        /// <summary>
        /// Set by AbortScan only when a scanner existed to abort. InitializeScanner clears it for
        /// the next scan.
        /// </summary>
        public bool WasScanAborted { get; set; }

        /// <summary>
        /// True only when both the engine and its on-access part report initialized after
        /// Savapi.Initialize.
        /// </summary>
        public static bool IsSavapiInitialized { get; set; }

        /// <summary>
        /// Holds the latest message from OnReportError or from the exception caught in ScanFolder;
        /// each new one overwrites the previous.
        /// </summary>
        public string LastOccuredError { get; set; }

        /// <summary>
        /// With the value 1, CreateNewScanner builds a single scanner; any value above 1 makes it
        /// build a ScannerPool of that many instances.
        /// </summary>
        private int scannerInstanceCount = 1;
        private int _count;
        /// <summary>
        /// Carries malware records from ScannerOnReportFileStatus to OnThreatFound.
        /// OnScannerInitCallback replaces it each time an on-access instance is set up, so records
        /// queued before that are no longer reachable.
        /// </summary>
        private static BlockingCollection<FoundIssuesFileStatusData> _infectedFiles;
        /// <summary>
        /// CreateFileStatusDataSer shortens longer names with SquashPath. A 300-character path, for
        /// example, is squashed to fit 250.
        /// </summary>
        public const int MaxPath = 250;// _MAX_PATH value

        /// <summary>
        /// Built in InitializeSavapi from a temporary scanner. ScanFolder, SetScannerOptions,
        /// OaScanner and CleanFile all read it, so InitializeSavapi must have run before any of
        /// them.
        /// </summary>
        public static SavapiSettings SavapiSettings { get; set; }

        /// <summary>
        /// Both times are set by ToggleTimer. ScanFolder uses their difference as the history
        /// duration.
        /// </summary>
        public DateTime ScanStartTime { get; set; }

        public DateTime ScanStopTime { get; set; }

        /// <summary>
        /// The window argument is not used. Because currentState already defaults to Started (0),
        /// this assignment raises no SavapiStateChanged event.
        /// </summary>
        public SavapiScanner(Form mainWindow)
        {
            CurrentAvState = AppState.Started;
        }

        /// <summary>
        /// Must run once before StartScan or the on-access methods. If Savapi.Initialize throws,
        /// the stack trace is logged and the exception is rethrown, so none of the later setup
        /// happens. Otherwise the order is: engine hooks, settings, allow list, quarantine,
        /// history, on-access scanners, then extensions and exclusions.
        /// </summary>
        public void InitializeSavapi()
        {
            try
            {
                Savapi.Initialize(productId, ProtectionCloud.Disabled, OnAccessScan.Enabled, default(EngineReloadHandling));
            }
            catch (Exception ex)
            {
                LoggerSavapi.Write("SavapiInitialize ", 152, " EXCEPTION: ", ex.StackTrace);
                throw;
            }

            IsSavapiInitialized = Savapi.IsInitialized && Savapi.IsOnAccessInitialized;

            Savapi.OnLoggerMessage += Savapi_OnLoggerMessage;

            Savapi.EngineReloaded += OnEngineReloadedEvent;

            // A scanner is needed only to read the engine settings. It is disposed at once and
            // never stored in the scanner field.
            var scanner = Savapi.CreateScanner();

            SavapiSettings = new SavapiSettings(scanner);
            
            DestroyScanner(scanner);

            AlwaysAllowedList = AlwaysAllowed.Load();

            Quarantine = new Quarantine();
            // When loading from metadata reports failure, the same folder is loaded through
            // Quarantine.Load instead.
            if (!Quarantine.TryLoadFromMetadata(QuarantineFolder))
            {
                Quarantine.Load(QuarantineFolder);
            }


            History = new History(HistoryFolder);

            // Subscribed before OnAccessCreateScanners so that the instances created by that call
            // reach OnScannerInitCallback and get their handlers.
            Savapi.OnAccessScannerInitCallback += OnScannerInitCallback;
            Savapi.OnAccessCreateScanners();

            // If the assembly location has no directory part, this is empty and the app-folder
            // exclusion becomes the bare pattern "\*.*".
            string myAppFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
            
            Savapi.onAccess.ScanAtFileChanges = true;
            Savapi.onAccess.ScanNetworkDrives = true;

            Savapi.onAccess.ScanTimeout = 0;

            // Runs here because SavapiSettings and Savapi.onAccess now both exist; before that it
            // would return without doing anything.
            SetOnAccessScannerExtensions();

            // A semicolon-separated list of folder wildcards, each ending in "\*.*". It covers the
            // documents folder, the label folders under common and roaming application data, and
            // the application folder.
            string miscExceptions =
                $"{Helper.DocumentsFolder}\\*.*;{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), LabelSetup.LabelName)}\\*.*;{Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), LabelSetup.LabelName)}\\*.*;{myAppFolder}\\*.*;";
            // A semicolon-separated list of executable paths built from the application folder.
            // The engine receives it as the processes whose file accesses are not scanned.
            string miscExceptionsProc =
                $"{Path.Combine(myAppFolder, LabelSetup.LabelNameNoSpace + ".exe")};{Path.Combine(myAppFolder, "InstCtrl.exe")};{Path.Combine(myAppFolder, "Push.exe")};{Path.Combine(myAppFolder, "SecDel.exe")};" +
                $"{Path.Combine(myAppFolder, "TaskTool.exe")};{Path.Combine(myAppFolder, "schedc10.exe")};{Path.Combine(myAppFolder, "DeviceManagerControl.exe")};{Path.Combine(myAppFolder, "cntxmarg.exe")};" +
                $"{Path.Combine(myAppFolder, "trialnotification.exe")};{Path.Combine(myAppFolder, "vpnctrl.exe")};{Path.Combine(myAppFolder, "\\openvpn\\x86\\openvpn.exe")};" +
                $"{Path.Combine(myAppFolder, "\\x86\\DecryptTool.exe")};{Path.Combine(myAppFolder, "\\x64\\DecryptTool.exe")};";

            //Tell the engine to ignore the required files
            Savapi.onAccess.ExceptedFiles = miscExceptions;

            //Tell the engine to ignore the required processes
            Savapi.onAccess.ExceptedProcesses = miscExceptionsProc;
        }

        /// <summary>
        /// Returns without changes when the settings, their extension list or the on-access object
        /// is missing. When ScanAllFiles is true the list is set to an empty string; otherwise it
        /// is the allowed-extension string from the settings. It is public so it can be rerun after
        /// settings change.
        /// </summary>
        public static void SetOnAccessScannerExtensions()
        {
            if (SavapiSettings?.Extensions == null || Savapi.onAccess == null)
                return;

            var extensionString = !SavapiSettings.ScanAllFiles
                ? SavapiSettings.Extensions.ToAllowedExtensionsString()
                : string.Empty;

            Savapi.onAccess.ExtensionsList = extensionString;
        }

        #region Scanning


        /// <summary>
        /// Returns at once. The scan runs on a new thread that is given this instance as its
        /// argument. Any exception from InitializeScanner or ScanFolder is logged, and the state is
        /// forced to ScanFinished and then Started, so listeners still see the scan end.
        /// </summary>
        public void StartScan()
        {

            var t = new Thread(o =>
            {
                try
                {
                    InitializeScanner(o);
                    ScanFolder(o);
                }
                catch (Exception ex)
                {
                    LoggerSavapi.Write("SavapiScanner ", 214, " EXCEPTION: ", ex.StackTrace);

                    CurrentAvState = AppState.ScanFinished;
                    CurrentAvState = AppState.Started;
                }
                
            });
            t.Start(this);
        }

        /// <summary>
        /// Prepares the instance passed as data; anything other than a SavapiScanner is ignored.
        /// The scanner is created before SetScannerOptions because the options are written onto it.
        /// A reused scanner still gets the current settings, and a fresh token source is made for
        /// every scan.
        /// </summary>
        public void InitializeScanner(object data)
        {
            SavapiScanner savapiScanner = data as SavapiScanner;

            if (savapiScanner == null)
                return;

            savapiScanner.ScanAbortRequestReceived = false;
            savapiScanner.InitializeTimer();
            savapiScanner.CreateNewScanner();
            savapiScanner.SetScannerOptions();
            savapiScanner.WasScanAborted = false;

            //This creates a new token source and new token
            savapiScanner.ScannerToken = new CancellationTokenSource();
            savapiScanner.TokenScanner = ScannerToken.Token;

            savapiScanner.CurrentAvState = AppState.ScannerInitialized;

            // Reloaded on every scan, as in InitializeSavapi, so allow-list and quarantine changes
            // made while idle take effect.
            AlwaysAllowedList = AlwaysAllowed.Load();

            Quarantine = new Quarantine();
            if (!Quarantine.TryLoadFromMetadata(QuarantineFolder))
            {
                Quarantine.Load(QuarantineFolder);
            }

            History = new History(HistoryFolder);
        }
        
        private void InitializeTimer()
        {
            ScanElapsedTimer = new Timer {Interval = 1000};
        }

        /// <summary>
        /// Runs the scan on the StartScan thread. It sets ScanStarted, builds the folder list and a
        /// new HistoryFile, scans folder by folder, then records the times and disposes the
        /// scanner. A missing scanner returns before any state change.
        /// </summary>
        void ScanFolder(object data)
        {
            SavapiScanner savapiScanner = data as SavapiScanner;
            if (savapiScanner == null)
                return;

            IScanner scanner = savapiScanner.scanner;
            if (scanner == null)
                return;

            savapiScanner.CurrentAvState = AppState.ScanStarted;
            savapiScanner.filesScanned = 0;

            //foldersToScan
            List<string> foldersToScan = (RunType != RunTypes.Scheduler ? new ScanType(ScanType) : new ScanType(ScanType, GuidScheduler)).Folders;

            // Replaces the previous scan's record. OnReportFileStatus writes into this object
            // while the folders are scanned.
            HistoryFile = new HistoryFile
            {
                ScanType = ScanType,
                RunType = RunType,
                DefinitionsVersion = SavapiSettings.VdfVersion.ToString()
            };

            // The value before the change is stored in the static Wow64Value, which DeleteFile
            // also writes.
            Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);

            // Records ScanStartTime and starts the elapsed timer.
            ToggleTimer(savapiScanner, true);

            try
            {
                foreach (var folderPath in foldersToScan)
                {
                    // The abort flag is checked only before each folder, so after AbortScan no
                    // further folders are started.
                    if (savapiScanner.ScanAbortRequestReceived)
                        break;

                    // An entry "folder|pattern" is split at its first '|'. For example,
                    // "C:\Data|*.doc" scans "C:\Data" with "*.doc". Entries without '|' are
                    // scanned with "*".
                    if (folderPath.Contains('|'))
                    {
                        scanner.ScanDirectory(folderPath.Remove(folderPath.IndexOf('|')), folderPath.Substring(folderPath.IndexOf('|') + 1));
                    }
                    else
                    {
                        scanner.ScanDirectory(folderPath, "*");
                    }
                }
            }
            catch (SavapiException se)
            {
                savapiScanner.LastOccuredError = se.Message;
                savapiScanner.CurrentAvState = AppState.Error;
            }
            catch (IOException ioe)
            {
                savapiScanner.LastOccuredError = ioe.Message;
                savapiScanner.CurrentAvState = AppState.Error;
            }

            // Cancelled whether the loop finished, broke on abort, or failed with an error.
            savapiScanner.ScannerToken?.Cancel();

            ToggleTimer(savapiScanner, false);

            // ToggleTimer has just set ScanStopTime. For example, a start at 10:00:00 and a stop
            // at 10:02:30 give a duration of 2 minutes 30 seconds.
            SavapiSettings.LastScan = ScanStopTime; //set last scan to the current time
            HistoryFile.Duration = (ScanStopTime) - (ScanStartTime);

            // ScanFinished is raised before the scanner is disposed. Started is raised afterwards,
            // so a state of Started means no on-demand scanner is held.
            savapiScanner.CurrentAvState = AppState.ScanFinished;
            DestroyScanner();
            CurrentAvState = AppState.Started;
        }

        /// <summary>
        /// The start or stop time is always recorded on this instance. A null savapiScanner only
        /// skips the timer.
        /// </summary>
        private void ToggleTimer(SavapiScanner savapiScanner, bool enable)
        {
            if (enable) ScanStartTime = DateTime.Now; else ScanStopTime = DateTime.Now;

            if (savapiScanner != null)
                savapiScanner.ScanElapsedTimer.Enabled = enable;
        }

        #endregion Scanning

        #region SavApiScannerCreationAndSettings

        /// <summary>
        /// Does nothing while a scanner exists and no replacement was requested. Otherwise it
        /// disposes the old scanner before creating the new one. Event handlers are attached only
        /// to new scanners, so a reused scanner is not subscribed twice.
        /// </summary>
        private void CreateNewScanner()
        {
            if (!NeedNewScanner()) 
                return;

            shouldCreateNewScanner = false;

            DestroyScanner();

            scanner = !IsScannerPool 
                ? Savapi.CreateScanner() 
                : new ScannerPool(scannerInstanceCount);

            SetEventHandlers();
        }

        private bool IsScannerPool
        {
            get { return scannerInstanceCount > 1; }
        }

        /// <summary>
        /// A replacement is needed either when there is no scanner or when shouldCreateNewScanner
        /// was set.
        /// </summary>
        private bool NeedNewScanner()
        {
            return scanner == null || shouldCreateNewScanner;
        }

        /// <summary>
        /// Disposes the scanner field and clears it, but only when it implements IDisposable;
        /// otherwise the field is left as it is.
        /// </summary>
        void DestroyScanner()
        {
            if (scanner is IDisposable)
            {
                ((IDisposable)scanner).Dispose();
                scanner = null;
            }
        }
        /// <summary>
        /// Used for the temporary scanner in InitializeSavapi. It disposes the given scanner but
        /// does not touch the scanner field.
        /// </summary>
        void DestroyScanner(Scanner savapiScanner)
        {
            if (savapiScanner != null)
            {
                ((IDisposable)savapiScanner).Dispose();
                savapiScanner = null;
            }
        }

        /// <summary>
        /// Copies every scan option from SavapiSettings onto the current scanner, so both must be
        /// non-null. That is why InitializeScanner calls it after CreateNewScanner.
        /// </summary>
        private void SetScannerOptions()
        {
            scanner.Options.ScanArchive = SavapiSettings.ScanArchive;
            scanner.Options.ScanProgress = SavapiSettings.ScanProgress;
            scanner.Options.ArchiveMaxCount = SavapiSettings.ArchiveMaxCount;
            scanner.Options.ArchiveMaxRatio = SavapiSettings.ArchiveMaxRatio;
            scanner.Options.ArchiveMaxRecursion = SavapiSettings.ArchiveMaxRecursion;
            scanner.Options.ArchiveMaxSize = SavapiSettings.ArchiveMaxSize;
            scanner.Options.Fpc = SavapiSettings.Fpc;
            scanner.Options.HeuristicMacroDetection = SavapiSettings.HeuristicMacroDetection;
            scanner.Options.HeuristicLevel = SavapiSettings.HeuristicLevel;
            scanner.Options.ScanMode = SavapiSettings.ScanMode;
        }

        private void SetEventHandlers()
        {
            scanner.OnReportFileStatus += OnReportFileStatus;
            scanner.OnReportError += OnReportError;
        }

        #endregion SavApiScannerCreationAndSettings

        /// <summary>
        /// The flag is set first, so ScanFolder stops at the next folder even if there is no
        /// scanner. The token is cancelled and WasScanAborted is set only when a scanner was found.
        /// </summary>
        public void AbortScan()
        {
            ScanAbortRequestReceived = true;

            // The scan thread may drop the scanner meanwhile, so it is read once.
            var currentScanner = scanner;
            if (currentScanner == null)
                return;

            ScannerToken?.Cancel();

            currentScanner.AbortScan();
            WasScanAborted = true;
        }

        #region SavApiScannerEventHandlers

        /// <summary>
        /// Public form of DestroyScanner, with the same IDisposable check and clearing of the
        /// field.
        /// </summary>
        public void DisposeScanner()
        {
            if (scanner is IDisposable)
            {
                ((IDisposable)scanner).Dispose();
                scanner = null;
            }
        }
        /// <summary>
        /// A report with no exception sets LastOccuredError to null.
        /// </summary>
        private void OnReportError(object sender, SavapiNET.ErrorEventArgs e)
        {
            LastOccuredError = e.Exception?.Message;
        }
        /// <summary>
        /// Counts each reported file in filesScanned and in HistoryFile.TotalScanned. Malware
        /// results are also added to the issue list, with names squashed by
        /// CreateFileStatusDataSer. Both updates happen under lockReport, the static lock that
        /// OnThreatFound also takes.
        /// </summary>
        private void OnReportFileStatus(object sender, FileStatusEventArgs e)
        {
            var status = e.FileStatusData;
            lock (lockReport)
            {
                filesScanned++;
                HistoryFile.TotalScanned++;
                if (status.ScanAnswer == ScanStatus.Malware)
                    HistoryFile.IssueFiles.Add(CreateFileStatusDataSer(status.ScanAnswer, status.FileDetails.Name, status.MalwareInfo.Name, status.MalwareInfo.Type, status.MalwareInfo.Message));
            }
        }
        /// <summary>
        /// Only the two reload events change the state; any other reload event leaves it as it was.
        /// </summary>
        private void OnEngineReloadedEvent(object sender, ReloadEngineEventArgs e)
        {
            if (e.ReloadEvent == ReloadEvent.ReloadStarted)
                CurrentAvState = AppState.ReloadingEngine;
            else if (e.ReloadEvent == ReloadEvent.SignalReloadDone)
                CurrentAvState = AppState.ReloadEngineEnded;
        }
        private void Savapi_OnLoggerMessage(object sender, LoggerEventArgs e)
        {
            LoggerSavapi.Write("OnLoggerMessage " + e.LogMessage + " sender " + sender);
        }
        /// <summary>
        /// Every read creates the folder under the documents folder when it is missing, so merely
        /// reading this property can create a directory.
        /// </summary>
        public static string QuarantineFolder
        {
            get
            {
                string sQuarantineFolderPath = Path.Combine(Helper.DocumentsFolder, "Quarantine");
                //check if quarantine folder exists and create it if not
                if (!Directory.Exists(sQuarantineFolderPath))
                {
                    Directory.CreateDirectory(sQuarantineFolderPath);
                }
                return sQuarantineFolderPath;
            }
        }
        public static string HistoryFolder
        {
            get
            {
                string sHistoryFolderPath = Path.Combine(Helper.DocumentsFolder, "History");
                //check if history folder exists and create it if not
                if (!Directory.Exists(sHistoryFolderPath))
                {
                    Directory.CreateDirectory(sHistoryFolderPath);
                }
                return sHistoryFolderPath;
            }
        }
        public static string MotifLibFolder
        {
            get
            {
                string sMotifLibFolderPath = Path.Combine(Helper.DocumentsFolder, "MotifLib");
                //check if motif library folder exists and create it if not
                if (!Directory.Exists(sMotifLibFolderPath))
                {
                    Directory.CreateDirectory(sMotifLibFolderPath);
                }
                return sMotifLibFolderPath;
            }
        }
        /// <summary>
        /// Unlike the other folder properties, this one does not create its folder. It returns an
        /// empty string when the folder is missing, although reading MotifLibFolder on the way
        /// still creates the parent.
        /// </summary>
        public static string DriverFolder
        {
            get
            {
                string sOnAccessFolderPath = Path.Combine(MotifLibFolder, "on_access");
                if (!Directory.Exists(sOnAccessFolderPath))
                {
                    return string.Empty;
                }
                return sOnAccessFolderPath;
            }
        }
        /// <summary>
        /// Only builds the path; nothing is created or checked here.
        /// </summary>
        public static string ScanFolderListFile
        {
            get
            {
                return Path.Combine(Helper.DocumentsFolder, "FoldersToScan");
            }
        }
        public static string ScanFolderListFileSchedulerPrefix
        {
            get
            {
                return Path.Combine(Helper.DocumentsFolder, "FoldersToSchedule");
            }
        }
        /// <summary>
        /// Read by ScanFolder only when RunType is Scheduler.
        /// </summary>
        public Guid GuidScheduler { get; set; }

        #endregion SavApiScannerEventHandlers


        #region OnAccess

        /// <summary>
        /// Runs once for each on-access instance. It replaces the shared _infectedFiles queue,
        /// wires the pre-scan, status and result handlers, and turns archive scanning on regardless
        /// of SavapiSettings.
        /// </summary>
        private static void OnScannerInitCallback(object sender, OnAccessInstanceEventArgs args)
        {
            _infectedFiles = new BlockingCollection<FoundIssuesFileStatusData>(new NoDuplicatesConcurrentQueue<FoundIssuesFileStatusData>());
            args.scanner.OnPreScan += ScannerOnPreScan;
            args.scanner.OnReportFileStatus += ScannerOnReportFileStatus;
            args.scanner.OnAccessFileResult += ScannerOnAccessFileResult;
            args.scanner.Options.ScanArchive = true;
        }

        /// <summary>
        /// Works as a toggle. If protection is enabled in settings and on-access is off, it starts
        /// on-access. If on-access is already running, it stops it even when protection is enabled.
        /// With protection disabled and on-access off, nothing happens and false is returned.
        /// Otherwise the result of the start or stop call is returned.
        /// </summary>
        public static bool OaScanner()
        {
            var currentState = false;
            if (SavapiSettings.ApEnabled && !Savapi.IsOaAccessEnabled)
            {
                currentState = Savapi.OnAccessStartScan();
                LoggerSavapi.Write("OnAccess scanner started." + currentState);
            }
            else if (Savapi.IsOaAccessEnabled)
            {
                currentState = Savapi.OnAccessStopScan();
                LoggerSavapi.Write("OnAccess scanner stopped." + currentState);
            }

            return currentState;
        }

        /// <summary>
        /// Stops on-access scanning without checking whether it is running or enabled.
        /// </summary>
        public static void StopOaScan()
        {
            Savapi.OnAccessStopScan();
            LoggerSavapi.Write("OnAccess scanner stopped.");
        }

        /// <summary>
        /// Relies on malwareFound having been cleared by ScannerOnPreScan and set by
        /// ScannerOnReportFileStatus for this same file. The access is denied only after
        /// OnThreatFound returns, so quarantine and the ApThreatFound handlers run first.
        /// </summary>
        private static void ScannerOnAccessFileResult(object sender, OnAccessFileResultEventArgs args)
        {
            var currentScanner = (Scanner) sender;
            if (currentScanner.userData.malwareFound)
            {
                LoggerSavapi.Write($"ALERT! File <{args.OnAccessFileResult.Filename}> is infected with the malware <{currentScanner.userData.malwareName}>");
                OnThreatFound(args, currentScanner.userData);
                
                //Lets send the OnAccessScanAction.Deny status
                args.OnAccessScanAction = OnAccessScanAction.Deny;
            }
        }

        /// <summary>
        /// Clears the per-instance flag before each file so that a detection in the previous file
        /// does not deny access to this one.
        /// </summary>
        private static void ScannerOnPreScan(object sender, PreScanEventArgs args)
        {
            var currentScanner = (Scanner)sender;
            if (currentScanner == null)
                return;

            currentScanner.userData.malwareFound = false;
        }

        /// <summary>
        /// Stores the detection on the reporting instance's userData, where
        /// ScannerOnAccessFileResult reads it. It also queues a record in _infectedFiles for
        /// OnThreatFound. Files that are not malware are ignored.
        /// </summary>
        private static void ScannerOnReportFileStatus(object sender, FileStatusEventArgs fileStatusEventArgs)
        {
            var currentScanner = (Scanner)sender;
            if (currentScanner == null)
                return;

            var path = fileStatusEventArgs.FileStatusData.FileDetails.Name;

            var answer = fileStatusEventArgs.FileStatusData.ScanAnswer;

            if (answer == ScanStatus.Malware)
            {
                LoggerSavapi.Write("ScannerOnReportFileStatus: " + path + " Status: " + answer);

                currentScanner.userData.malwareFound = true;
                var malwareName = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;
                currentScanner.userData.malwareName = malwareName;

                var type = fileStatusEventArgs.FileStatusData.MalwareInfo.Name;
                var issueData = CreateFileStatusDataSer(fileStatusEventArgs.FileStatusData.ScanAnswer, path, type, fileStatusEventArgs.FileStatusData.MalwareInfo.Type, fileStatusEventArgs.FileStatusData.MalwareInfo.Message);
                AddItem(_infectedFiles, issueData);
            }

        }

        /// <summary>
        /// Logs only archives whose details report FileType.File.
        /// </summary>
        private static void ScannerOnArchiveOpen(object sender, OpenArchiveEventArgs e)
        {
            var filePath = e.OpenArchiveData.FileDetails.Name;
            if (e.OpenArchiveData.FileDetails.Type == FileType.File)
            {
                LoggerSavapi.Write("ScannerOnArchiveOpen: " + filePath);
            }
        }

        /// <summary>
        /// Takes one record from _infectedFiles without matching it to this file. With no record,
        /// the name, type and message are empty and the result is Unsupported. Files matching an
        /// AlwaysAllowed item or the SpecialFiles white list return before quarantine and before
        /// ApThreatFound. A failed quarantine is logged and the event is still raised.
        /// </summary>
        private static void OnThreatFound(OnAccessFileResultEventArgs fileStatusEventArgs, ScannerUserData scannerUserData)
        {
            LoggerSavapi.Write("OnThreatFound: FILE" + fileStatusEventArgs.OnAccessFileResult.Filename + " MALWARE NAME: " + scannerUserData.malwareName);

            lock (lockReport)
            {
                FoundIssuesFileStatusData data;
                RemoveItem(_infectedFiles, out data);


                var file = fileStatusEventArgs.OnAccessFileResult.Filename;
                var name = data != null ? data.MalwareInfo.Name : string.Empty;
                var result = data != null ? data.ScanAnswer : ScanStatus.Unsupported;
                var type = data != null ? data.MalwareInfo.Type : string.Empty;
                var message = data != null ? data.MalwareInfo.Message : string.Empty;

                FoundIssuesFileStatusData issueData;

                // A null item list means nothing is allowed, so the check is skipped.
                if (AlwaysAllowed.Items != null)
                {
                    foreach (var item in AlwaysAllowed.Items)
                    {
                        if (!item.Match(file))
                            continue;
                        return;
                    }
                }

                if (SpecialFiles.IsOnWhiteList(file))
                    return;

                issueData = CreateFileStatusDataSer(result, file, name, type, message);
                // ScannedSoFar is set to 1 because each on-access detection covers a single file.
                issueData.ScannedSoFar = 1;

                try
                {
                    Quarantine?.Add(issueData);
                }
                catch (Exception ex)
                {
                    LoggerSavapi.Write($"File \"{file}\" could not be quarantined: {ex.Message}");
                }

                ApThreatFound?.Invoke(issueData);
            }
        }
        /// <summary>
        /// The name is shortened only when it is longer than MaxPath. CleanResult starts as Ignore
        /// until CleanFile sets a real result.
        /// </summary>
        private static FoundIssuesFileStatusData CreateFileStatusDataSer(ScanStatus result, string fileName, string virusName, string type, string message)
        {
            if (fileName.Length > MaxPath)
                fileName = fileName.SquashPath(MaxPath);
            var fsd = new FoundIssuesFileStatusData
            {
                FileDetails = new FileDetails { Name = fileName },
                MalwareInfo = new MalwareInfo { Name = virusName, Type = type, Message = message },
                ScanAnswer = result,
                CleanResult = CleanAction.Ignore
            };
            return fsd;
        }

        #region BlockingCollectionOperations

        /// <summary>
        /// Returns false instead of throwing when the collection no longer accepts items.
        /// </summary>
        static bool AddItem<T>(BlockingCollection<T> blockingCollection, T item)
        {
            try
            {
                return blockingCollection.TryAdd(item);
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }

        /// <summary>
        /// Does not wait. It returns false with data set to default when the collection is empty or
        /// has stopped accepting items.
        /// </summary>
        static bool RemoveItem<T>(BlockingCollection<T> blockingCollection, out T data)
        {
            try
            {
                return blockingCollection.TryTake(out data);
            }
            catch (InvalidOperationException)
            {
                data = default(T);
                return false;
            }
        }

        #endregion BlockingCollectionOperations

        /// <summary>
        /// Applies the chosen action and logs the result. It then writes a one-file history record
        /// and reloads the quarantine on two tasks, waiting for both. The method always returns
        /// after at most about 33 seconds of waiting, even if the tasks are still running.
        /// </summary>
        public static void CleanFile(FoundIssuesFileStatusData data)
        {
            var filePath = data.FileDetails.Name;

            // Recommended is mapped to Quarantine before the switch, so it follows the quarantine
            // path.
            switch (data.Action == CleanAction.Recommended ? CleanAction.Quarantine : data.Action)
            {
                case CleanAction.Quarantine:
                    data.CleanResult = QuarantineFile(data) 
                            ? CleanAction.Quarantine 
                            : CleanAction.Error;
                    break;
                case CleanAction.Delete:
                    data.CleanResult = DeleteFile(data) 
                        ? CleanAction.Delete 
                        : CleanAction.Error;
                    break;
                case CleanAction.Ignore:
                    Task.Factory.StartNew(() =>
                    {

                    });
                    data.CleanResult = CleanAction.Ignore;
                    break;
            }

            LoggerSavapi.Write("FILE: " + filePath + " CLEANING RESULT: " + data.CleanResult);

            // Writes a history record for this file alone. CleanedCount is 1 only when the result
            // is Quarantine or Delete; Error and Ignore leave it at 0. A failure to save is logged
            // and does not reach the caller.
            var historyTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    HistoryFile historyFile = new HistoryFile
                    {
                        ScanType = ScanTypes.SingleFile,
                        RunType = RunTypes.ActiveProtection,
                        DefinitionsVersion = SavapiSettings.VdfVersion.ToString()
                    };

                    historyFile.IssueFiles.Add(data);
                    historyFile.TotalScanned = 1;
                    if (data.CleanResult != CleanAction.Error && data.CleanResult != CleanAction.Ignore)
                    {
                        historyFile.CleanedCount = 1;
                    }
                    if (History != null)
                    {
                        History.Add(historyFile);
                        try
                        {
                            History.Save();
                        }
                        catch (Exception e)
                        {
                            LoggerSavapi.Write("CLEAN FILE(): FAILED TO SAVE HISTORY FILE: " + e.Message);
                        }
                    }
                }
                catch (Exception e)
                {
                    LoggerSavapi.Write("CleanFile: history ", 784, e.StackTrace, e.Message);
                }
            });
            
            // Reloads the quarantine from disk so that an entry added by QuarantineFile is
            // reflected in the Quarantine object.
            var quarantineTask = Task.Factory.StartNew(() =>
            {
                try
                {
                    Quarantine?.Load(QuarantineFolder);
                }
                catch (Exception e)
                {
                    LoggerSavapi.Write("CleanFile: quarantine ", 796, e.StackTrace, e.Message);
                }

            });

            var tasks = new List<Task>() { historyTask, quarantineTask };
            try
            {
                // With a timeout, WaitAll returns false instead of throwing when time runs out.
                // The completion state of each task is logged so a timeout can be seen afterwards.
                Task.WaitAll(tasks.ToArray(), 33000);
                if (tasks.Count > 0)
                {
                    for (var i = 0; i < tasks.Count; i++)
                    {
                        var completed = tasks[i].IsCompleted;
                        LoggerSavapi.Write($"CleanFile Task status result: {i} is completed: {completed}");
                    }
                }
            }
            catch (Exception exception)
            {
                LoggerSavapi.Write("CleanFile TASKS: ", 803, exception.StackTrace, exception.Message);
            }
            LoggerSavapi.Write("FILE: " + filePath + " FINISHED ");
        }

        /// <summary>
        /// Adds the file to the quarantine unless an item with the same original path is already
        /// there, then deletes the original. If the delete fails, the file is scheduled for removal
        /// at reboot and false is returned, even though the quarantine entry was already added.
        /// </summary>
        public static bool QuarantineFile(FoundIssuesFileStatusData data)
        {
            var filePath = data.FileDetails.Name;
            if (Quarantine != null && !Quarantine.Items.Exists(item => item.OriginalPath == filePath))
                Quarantine.Add(data);
            if (!FileOperation.SilentDelete(filePath))
            {
                #region DeleteOnReboot
                LoggerSavapi.Write($"File \"{filePath}\" is locked and cannot be deleted. Removal scheduled on next system reboot.");
                /*schedule */
                DeleteOnReboot.Delete(filePath);
                return false;
                #endregion DeleteOnReboot
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// First removes quarantine items with the same original path; ToList takes a copy so items
        /// can be deleted while iterating. Then it deletes the file with redirection disabled. Up
        /// to 20 attempts are made with 100 ms pauses, about 1.9 seconds in all. If the file still
        /// exists, it is scheduled for deletion at reboot and false is returned.
        /// </summary>
        public static bool DeleteFile(FoundIssuesFileStatusData data)
        {
            if (Quarantine?.Items != null)
            {
                foreach (var item in Quarantine.Items.ToList().Where(item => item.OriginalPath.Equals(data.FileDetails.Name)))
                {
                    Quarantine.Delete(item);
                }
            }

            var path = data.FileDetails.Name;
            Wow64Interop.DisableWow64FSRedirection(ref Wow64Value);
            var attempts = 20;
            // Tracing the loop: each failure decrements attempts, from 19 down to 0. The 20th
            // failed attempt reaches 0 and ends the loop without a further pause.
            while (!FileOperation.SilentDelete(path) && (--attempts > 0))
            {
                Thread.Sleep(100);
            }

            // Checked before redirection is restored, so it looks at the same path the delete
            // attempts used.
            var exists = File.Exists(path);
            Wow64Interop.Wow64RevertWow64FsRedirection(Wow64Value);

            if (exists)
            {
                #region DeleteOnReboot
                LoggerSavapi.Write($"File \"{path}\" is locked and cannot be deleted. Removal scheduled on next system reboot.");
                /*delete on reboot*/
                DeleteOnReboot.Delete(path);
                return false;
                #endregion DeleteOnReboot
            }
            LoggerSavapi.Write($"Deleted file: {path}");
            return true;
        }

        /// <summary>
        /// Holds the redirection state saved by DisableWow64FSRedirection. It is static, so
        /// ScanFolder and DeleteFile write the same value.
        /// </summary>
        public static IntPtr Wow64Value = IntPtr.Zero;
        /// <summary>
        /// One static lock shared by OnReportFileStatus and OnThreatFound.
        /// </summary>
        static object lockReport = new object();
        
        /// <summary>
        /// Copies avgio.dll from DriverFolder\win64 or win32, then win8 or win7, into the
        /// application folder. Any missing folder or source file ends the method quietly. With
        /// checkVersion false the copy always overwrites. With true it copies only when the
        /// destination is missing, the source version is higher, or reading the versions failed,
        /// since willCopy stays true in those cases.
        /// </summary>
        public static void CopyAvgio(bool checkVersion = false)
        {
            string filename = "avgio.dll";
            var driverLocation = DriverFolder;
            if (!Directory.Exists(driverLocation))
                return;

            string secondDir = Path.Combine(driverLocation, SysInfo.Is64BitOS ? @"win64" : @"win32");

            if (!Directory.Exists(secondDir))
                return;

            string systemFolder = SysInfo.IsWin10 || SysInfo.IsEightAndAbove ? Path.Combine(secondDir, @"win8") : Path.Combine(secondDir, @"win7");

            if (!Directory.Exists(systemFolder))
                return;

            string sourceFolder = systemFolder;

            string destinationFolder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            if (!Directory.Exists(destinationFolder))
                return;

            string sourceFile = Path.Combine(sourceFolder, filename);
            string destinationFile = Path.Combine(destinationFolder, filename);

            if (!File.Exists(sourceFile))
            {
                Logger.Write("CopyAvgio: file is missing");
                return;
            }
            bool willCopy = true;
            try
            {
                if (File.Exists(sourceFile) && File.Exists(destinationFile))
                {
                    FileVersionInfo fvSource = FileVersionInfo.GetVersionInfo(sourceFile);
                    FileVersionInfo fvDestination = FileVersionInfo.GetVersionInfo(destinationFile);
                    willCopy = CompareVersions(fvSource.FileVersion, fvDestination.FileVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.Write("CopyAvgio: " + ex.StackTrace);
            }
            if (!checkVersion)
            {
                File.Copy(sourceFile, destinationFile, true);
                return;
            }
            if(willCopy)
                File.Copy(sourceFile, destinationFile, true);
        }

        public static bool CompareVersions(string strA, string strB)//strA downloaded, strB local file
        {
            Logger.Write("File Version downloaded: " + strA + " local: " + strB);
            var versionA = new Version(strA.Replace(",", "."));
            var versionB = new Version(strB.Replace(",", "."));
            if (versionA.CompareTo(versionB) > 0)
            {
                Logger.Write("File Version downloaded is newer than local file version");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the device services whose display name contains any of the three substrings. The
        /// comparison is case-sensitive.
        /// </summary>
        public static HashSet<ServiceController> EnumAllDriverServices()
        {
            var services = new HashSet<ServiceController>();
            ServiceController[] scServices = ServiceController.GetDevices();

            foreach (ServiceController controller in scServices)
            {
                if (controller.DisplayName.Contains("avkmg") || controller.DisplayName.Contains("avipbb") || controller.DisplayName.Contains("avgntfl"))
                {
                    services.Add(controller);
                }
            }

            return services;
        }

        /// <summary>
        /// Rewrites one known prefix to a full Windows path. For example,
        /// "\SystemRoot\System32\x.sys" becomes "C:\Windows\System32\x.sys" and "\??\C:\x.sys"
        /// becomes "C:\x.sys". Other paths are returned unchanged.
        /// </summary>
        private static string FixPath(string oldPath)
        {
            string path = oldPath;
            if (oldPath.StartsWith(@"\SystemRoot\"))
            {
                path = oldPath.Replace(@"\SystemRoot\", @"C:\Windows\");
            }
            else if (oldPath.StartsWith(@"system32\"))
            {
                path = oldPath.Replace(@"system32\", @"C:\Windows\System32\");
            }
            else if (oldPath.StartsWith(@"System32\"))
            {
                path = oldPath.Replace(@"System32\", @"C:\Windows\System32\");
            }
            else if (oldPath.StartsWith(@"\??\"))
            {
                path = oldPath.Replace(@"\??\", "");
            }

            return path;
        }

        /// <summary>
        /// A plain holder that groups a path with its status, malware names and the raw
        /// FileStatusData.
        /// </summary>
        public struct FileStatus
        {
            public string Path { get; set; }
            public string Status { get; set; }
            public string MalwareType { get; set; }
            public string Malware { get; set; }
            public FileStatusData FileStatusData { get; set; }
        }

        #endregion OnAccess
        #region LICENSE

        /// <summary>
        /// Marks the license as expired and clears the flag only when a new license was downloaded
        /// and installed.
        /// </summary>
        public static void LicenseErrorExpired(bool expired)
        {
            Global.LicenseExpired = expired;
            Util.Logger.Write("Updater ErrorExpired: " + expired);
            if (DownloadAndInstallNewLicense(false))
            {
                Global.LicenseExpired = false;
            }
        }
        /// <summary>
        /// Posts the computer id, the registered key and label data to the back-office link. The
        /// reply body must be exactly "1". The new key file is then downloaded into the quarantine
        /// folder, the current key is backed up, and the download is moved into the SDK folder. Any
        /// exception causes one retry of the whole sequence with secondTime set.
        /// </summary>
        public static bool DownloadAndInstallNewLicense(bool secondTime)
        {
            bool ret;
            var computerID = Helper.ComputerId;
            var key = string.Empty;
            if (Helper.RegisteredKey != null && !string.IsNullOrWhiteSpace(Helper.RegisteredKey.ToString()))
                key = Helper.RegisteredKey.ToString();

            WebRequest request = WebRequest.Create(LabelSetup.BackofficeLink);

            string postData = string.Format("avr=1&newlicense=1&labelid={0}&mac={1}&key={2}&mark={3}&appver={4}",
                    10001, computerID, key, LabelSetup.GetCustom1Key(), Helper.VersionString);

            byte[] byteArray = Encoding.UTF8.GetBytes(postData);

            request.Method = "POST";
            request.Timeout = 5000;
            request.ContentType = "application/x-www-form-urlencoded";
            request.ContentLength = byteArray.Length;
            Stream dataStream;

            try
            {
                dataStream = request.GetRequestStream();
                dataStream.Write(byteArray, 0, byteArray.Length);
                using (var response = request.GetResponse())
                {
                    using (dataStream = response.GetResponseStream())
                    using (var sr = new StreamReader(dataStream))
                    {
                        // The comparison is exact, so a reply such as "1" followed by a newline
                        // counts as a refusal.
                        if (sr.ReadToEnd() != "1")
                            return false;

                        // Any earlier download with the same name is removed first. If that delete
                        // fails, the method returns false.
                        string downloadLocation = Path.Combine(QuarantineFolder, "HBEDV.KEY");
                        if (File.Exists(downloadLocation))
                        {
                            try
                            {
                                File.Delete(downloadLocation);
                            }
                            catch (Exception)
                            {
                                return false;
                            }
                        }

                        WebClient webClient = new WebClient();
                        webClient.DownloadFile(LabelSetup.LicenseLink, downloadLocation);
                        if (!File.Exists(downloadLocation))
                            return false;

                        // The backup is tried a second time after a failure. The new key is
                        // installed only once a backup exists.
                        bool backedUpOldKey = BackupOldKey();
                        if (!backedUpOldKey)
                            backedUpOldKey = BackupOldKey();

                        if (!backedUpOldKey)
                            return false;
                        ret = WriteNewKey(downloadLocation);
                    }
                }
            }
            catch (Exception)
            {
                // Covers network errors, the 5000 ms timeout and file errors alike. Only the first
                // call retries, so at most two attempts are made.
                if (!secondTime)
                    return DownloadAndInstallNewLicense(true);
                return false;
            }
            return ret;
        }
        /// <summary>
        /// If a backup already exists in roaming application data, it returns true without copying,
        /// so an earlier backup is kept. Otherwise it copies the SDK key there without overwriting
        /// and confirms the file exists.
        /// </summary>
        static bool BackupOldKey()
        {
            if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HBEDV.KEY")))
            {
                return true;
            }

            try
            {
                File.Copy(Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "HBEDV.KEY"));
                if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "HBEDV.KEY")))
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Deletes the current key in the SDK folder and moves the download into its place. If the
        /// move fails after the delete, the SDK folder has no key until RestoreOldKey copies the
        /// backup back.
        /// </summary>
        static bool WriteNewKey(string dlLocation)
        {
            if (File.Exists(Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY")))
            {
                try
                {
                    File.Delete(Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
                }
                catch
                {
                    return false;
                }
            }
            try
            {
                File.Move(dlLocation, Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
            }
            catch
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Puts the backed-up key back in the SDK folder. Every failure is ignored without logging.
        /// </summary>
        public void RestoreOldKey()
        {
            if (File.Exists(Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY")))
            {
                try
                {
                    File.Delete(Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
                }
                catch
                {
                    return;
                }
            }
            try
            {
                File.Copy(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "HBEDV.KEY"),
                    Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY"));
            }
            catch
            {

            }
        }
        #endregion

        #region Driver

        /// <summary>
        /// The runas verb asks the system to start the installer elevated. It waits at most 9999 ms
        /// for the process. Errors, including a refused elevation, are logged and not passed on.
        /// </summary>
        public static void InstallDriver(string filePath, string args)
        {
            try
            {
                using (Process proc = Process.Start(new ProcessStartInfo
                {
                    Verb = "runas",
                    Arguments = args,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    CreateNoWindow = true,
                    FileName = filePath
                }))
                {

                    // Process.Start can return null, which the null-conditional call tolerates.
                    proc?.WaitForExit(9999);
                }
            }
            catch(Exception e)
            {
                Util.LoggerSavapi.Write("SavapiScanner.InstallDriver():", 993, e.Message, e.StackTrace);
                return;
            }
        }

        #endregion Driver


        /// <summary>
        /// When customAction is true, the log goes in the temp folder instead of the documents
        /// folder. An already open log is left as it is, and any failure is ignored.
        /// </summary>
        public static void OpenLogger(bool customAction = false)
        {
            try
            {
                string loggerPath = string.Empty;
                loggerPath = Path.Combine(!customAction ? Helper.DocumentsFolder : Path.GetTempPath(), "debugAv.log");
                if(!LoggerSavapi.IsOpen)
                    LoggerSavapi.Open(loggerPath);
            }
            catch (Exception)
            {
                return;
            }
        }

        /// <summary>
        /// Takes a process name without its extension, as GetProcessesByName expects. An
        /// enumeration error is logged and counted as not running.
        /// </summary>
        public static bool IfRunningAtAll(string process)
        {
            Process[] pl = null;
            try
            {
                pl = Process.GetProcessesByName(process);
            }
            catch (Exception e)
            {
                Logger.Write("IfRunningAtAll", e.StackTrace);
                return false;
            }

            if (pl.Length == 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Raises ApThreatFound with a made-up malware record, skipping quarantine and the
        /// allow-list checks. The names carry the call count, so the second call produces "TEST2"
        /// and "VIRUS2".
        /// </summary>
        public void StartOa()
        {
            _count++;
            const string path = @"D:\VIRUS\pe_lab_bds.exe";
            var data = CreateFileStatusDataSer(ScanStatus.Malware, path, "TEST" + _count, "VIRUS" + _count, "OVO JE SAMO TEST");
            data.ScannedSoFar = 1;
            ApThreatFound?.Invoke(data);
        }
    }
}
