namespace SavapiNET
{
    /// <summary>
    /// Answers of the engine's functions; 0 is success.
    /// </summary>
    public enum Status
    {
        Success = 0,
        Busy = 1,
        BufferTooSmall = 2,
        InvalidParameter = 3,
        NotInitialized = 4,
        NotFound = 5,
        Error = 6
    }

    /// <summary>
    /// The engine's option numbers, as the engine stand-in numbers them.
    /// </summary>
    public enum Options
    {
        SAVAPI_OPTION_APC_CONNECTION_TIMEOUT = 0,
        SAVAPI_OPTION_APC_FILE_EXTENSIONS_CHECK_ONLY = 1,
        SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY = 2,
        SAVAPI_OPTION_ARCHIVE_MAX_COUNT = 3,
        SAVAPI_OPTION_ARCHIVE_MAX_RATIO = 4,
        SAVAPI_OPTION_ARCHIVE_MAX_REC = 5,
        SAVAPI_OPTION_ARCHIVE_MAX_SIZE = 6,
        SAVAPI_OPTION_ARCHIVE_SCAN = 7,
        SAVAPI_OPTION_AVE_VERSION = 8,
        SAVAPI_OPTION_DESCR_ADSPY = 9,
        SAVAPI_OPTION_DESCR_ADWARE = 10,
        SAVAPI_OPTION_DESCR_APPL = 11,
        SAVAPI_OPTION_DESCR_BDC = 12,
        SAVAPI_OPTION_DESCR_DIAL = 13,
        SAVAPI_OPTION_DESCR_GAME = 14,
        SAVAPI_OPTION_DESCR_HIDDENEXT = 15,
        SAVAPI_OPTION_DESCR_JOKE = 16,
        SAVAPI_OPTION_DESCR_PCK = 17,
        SAVAPI_OPTION_DESCR_PFS = 18,
        SAVAPI_OPTION_DESCR_PHISH = 19,
        SAVAPI_OPTION_DESCR_PUA = 20,
        SAVAPI_OPTION_DESCR_SPR = 21,
        SAVAPI_OPTION_DETECT_ADSPY = 22,
        SAVAPI_OPTION_DETECT_ADWARE = 23,
        SAVAPI_OPTION_DETECT_ALLTYPES = 24,
        SAVAPI_OPTION_DETECT_APPL = 25,
        SAVAPI_OPTION_DETECT_BDC = 26,
        SAVAPI_OPTION_DETECT_DIAL = 27,
        SAVAPI_OPTION_DETECT_GAME = 28,
        SAVAPI_OPTION_DETECT_HIDDENEXT = 29,
        SAVAPI_OPTION_DETECT_JOKE = 30,
        SAVAPI_OPTION_DETECT_PCK = 31,
        SAVAPI_OPTION_DETECT_PFS = 32,
        SAVAPI_OPTION_DETECT_PHISH = 33,
        SAVAPI_OPTION_DETECT_PUA = 34,
        SAVAPI_OPTION_DETECT_SPR = 35,
        SAVAPI_OPTION_EXPIRE = 36,
        SAVAPI_OPTION_FPC = 37,
        SAVAPI_OPTION_FPC_TIMEOUT = 38,
        SAVAPI_OPTION_HEUR_LEVEL = 39,
        SAVAPI_OPTION_HEUR_MACRO = 40,
        SAVAPI_OPTION_MAILBOX_SCAN = 41,
        SAVAPI_OPTION_MALWARE_NAMES_FILE = 42,
        SAVAPI_OPTION_MIME_SCAN = 43,
        SAVAPI_OPTION_NOTIFY_ALERTURL = 44,
        SAVAPI_OPTION_NOTIFY_OFFICE = 45,
        SAVAPI_OPTION_NOTIFY_OFFICE_MACRO = 46,
        SAVAPI_OPTION_NOTIFY_REPAIR = 47,
        SAVAPI_OPTION_PGP_SCAN = 48,
        SAVAPI_OPTION_PID = 49,
        SAVAPI_OPTION_REPAIR = 50,
        SAVAPI_OPTION_REPORT_ENCRYPTED_MIME = 51,
        SAVAPI_OPTION_SAVAPI = 52,
        SAVAPI_OPTION_SCAN_MODE = 53,
        SAVAPI_OPTION_SCAN_PROGRESS = 54,
        SAVAPI_OPTION_SCAN_TEMP = 55,
        SAVAPI_OPTION_SCAN_TIMEOUT = 56,
        SAVAPI_OPTION_SELECTABLE_DETECT = 57,
        SAVAPI_OPTION_VDFSIGCOUNT = 58,
        SAVAPI_OPTION_VDF_DATE = 59,
        SAVAPI_OPTION_VDF_VERSION = 60,
    }

    public enum CallbackTypes
    {
        FileStatusReport = 0,
        ErrorReport = 1,
        PreScan = 2,
        ArchiveOpen = 3,
        ProgressReport = 4,
        ContentReport = 5,
        ScanDetailsReport = 6,
        OnAccessFileResult = 7,
        ApcScan = 8
    }

    public enum LoggingLevel
    {
        Debug = 0,
        Info = 1,
        Warning = 2,
        Error = 3
    }

    public enum ReloadEvent
    {
        ReloadStarted,
        ReleaseScannerForEngineReload,
        ReinitializeScanner,
        SignalReloadDone
    }

    public enum EngineReloadHandling
    {
        Automatic,
        NoRewiringOnReload
    }

    public enum ProtectionCloud
    {
        Disabled,
        Enabled
    }

    public enum OnAccessScan
    {
        Disabled,
        Enabled
    }

    public enum ApcScanMode
    {
        CheckOnly = 0
    }

    public enum ErrorCategory
    {
        Generic = 0
    }

    public enum ErrorLevel
    {
        Error = 0
    }

    public enum FileStatusCallbackReply
    {
        Ignore = 0
    }

    public enum ErrorCallbackReply
    {
        Ignore = 0
    }

    public enum ProgressCallbackReply
    {
        Continue = 0
    }

    public enum ScanDetailsCallbackReply
    {
        Continue = 0
    }

    public enum ContentCallbackReply
    {
        Continue = 0
    }

    public enum OnAccessScanAction
    {
        Allow = 0,
        Deny = 1
    }

    public enum ApcScanResult
    {
        Continue = 0
    }

    public enum HeuristicDetectionLevels
    {
        Off = 0,
        Low = 1,
        Medium = 2,
        High = 3
    }

    public enum DetectionCategory
    {
        AdvertisingSpy,
        ApplicationOfDubiousOrigin,
        BackdoorControlSoftware,
        Dialer,
        Game,
        HiddenExtension,
        JokeProgram,
        Compression,
        Phishing,
        SecurityViolation,
        Adwertisement,
        PotentialFraudulentSoftware,
        PotentialUnwantedApplication
    }

    public enum NotifyCategory
    {
        Repair,
        Office,
        OfficeMacro,
        AlertUrl
    }
}
