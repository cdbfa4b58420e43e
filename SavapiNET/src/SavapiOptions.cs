/*
 * Exposes the native scanner's configuration as typed properties, each reading or writing one
 * option as text through the scanner's handle. Booleans travel as "1" and "0" and numbers as
 * decimal text. A failed read comes back empty: string getters return it as is, bool and number
 * getters throw, and the date and version getters either use a default or fail to parse. Each
 * successful set is recorded in modifiedOptions, and Reload writes those values again after the
 * scanner recreates its native instance, so settings carry over an engine reload.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SavapiNET
{
    public class SavapiOptions
    {
        /// <summary>
        /// Leaves scanner null, while every base get and set helper goes through scanner; those
        /// helpers are virtual.
        /// </summary>
        internal SavapiOptions()
        {
            modifiedOptions = new Dictionary<Options, string>();
        }

        internal SavapiOptions(Scanner scanner)
        {
            this.scanner = scanner;
            modifiedOptions = new Dictionary<Options, string>();
        }

        /// <summary>
        /// The scanner calls this after recreating its instance while it already holds its instance
        /// mutex, hence the no-lock setter. The list is copied first because each replayed set
        /// writes its key back into modifiedOptions. If Savapi.CheckResult throws for one replayed
        /// set, the options after it are not applied.
        /// </summary>
        public void Reload()
        {
            modifiedOptions.ToList().ForEach(pair => SavapiSetStringNoLock(pair.Key, pair.Value));
        } 

        public bool ScanArchive
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_ARCHIVE_SCAN, value); }
        }

        public uint ArchiveMaxSize
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_SIZE, value); }
        }

        public uint ArchiveMaxRecursion
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_REC, value); }
        }

        public uint ArchiveMaxRatio
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_RATIO, value); }
        }

        public uint ArchiveMaxCount
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_ARCHIVE_MAX_COUNT, value); }
        }

        public bool ReportEncryptedMime
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_REPORT_ENCRYPTED_MIME, value); }
        }

        public bool MailboxScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_MAILBOX_SCAN, value); }
        }

        public bool HeuristicMacroDetection
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_HEUR_MACRO); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_HEUR_MACRO, value); }
        }

        public HeuristicDetectionLevels HeuristicLevel
        {
            // The cast accepts any number the engine reports, whether or not it names a defined
            // level.
            get { return (HeuristicDetectionLevels)SavapiGetInt(Options.SAVAPI_OPTION_HEUR_LEVEL); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_HEUR_LEVEL, (uint)value); }
        }
        public string TempDirectory
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_TEMP); }
            set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_TEMP, value); }
        }
        public uint ScanTimeout
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_SCAN_TIMEOUT, value); }
        }
        public bool Repair
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_REPAIR); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_REPAIR, value); }
        }
        public string ScanMode
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_SCAN_MODE); }
            set { SavapiSetString(Options.SAVAPI_OPTION_SCAN_MODE, value); }
        }
        public bool MimeScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_MIME_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_MIME_SCAN, value); }
        }
        public bool PgpScan
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_PGP_SCAN); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_PGP_SCAN, value); }
        }
       
        public bool ScanProgress
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_SCAN_PROGRESS, value); }
        }

        public uint ApcConnectionTimeout
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_APC_CONNECTION_TIMEOUT, value); }
        }

        public bool Fpc
        {
            get { return SavapiGetBool(Options.SAVAPI_OPTION_FPC); }
            set { SavapiSetBool(Options.SAVAPI_OPTION_FPC, value); }
        }

        public uint FpcTimeout
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_FPC_TIMEOUT); }
            set { SavapiSetInt(Options.SAVAPI_OPTION_FPC_TIMEOUT, value); }
        }

        public string ApcFileExtensionsPolicy
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY); }
            set { SavapiSetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_POLICY, value); }
        }

        public string ApcFileExtensionsCheckOnly
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_CHECK_ONLY); }
            set { SavapiSetString(Options.SAVAPI_OPTION_APC_FILE_EXTENSIONS_CHECK_ONLY, value); }
        }

        public Version SavapiVersion
        {
            get
            {
                string versionStr = SavapiGetString(Options.SAVAPI_OPTION_SAVAPI);
                // An empty reply, which is also what a failed read gives, yields version 0.0;
                // otherwise the text needs at least major and minor parts, as "5" alone makes the
                // Version constructor throw.
                return String.IsNullOrEmpty(versionStr) ? new Version() : new Version(versionStr);
            }
        }

        public Version SavapiEngineVersion
        {
            // An empty reply from a failed read reaches the Version constructor, which throws
            // ArgumentException for it.
            get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_AVE_VERSION)); }
        }

        public Version VdfVersion
        {
            get { return new Version(SavapiGetString(Options.SAVAPI_OPTION_VDF_VERSION)); }
        }

        public string SavapiProcessId
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_PID); }
        }

        public DateTime SavapiExpirationData
        {
            get
            {
                string dateStr = SavapiGetString(Options.SAVAPI_OPTION_EXPIRE);
                // Replies of eight or more characters are parsed as a four-digit year, two-digit
                // month and two-digit day; ParseExact throws FormatException for anything longer.
                if (dateStr != null && dateStr.Length >= 8)
                    return DateTime.ParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture);
                // A shorter, null or empty reply, including a failed read, counts as no expiry.
                return DateTime.MaxValue;
            }
        }

        public DateTime VdfExpirationData
        {
            // There is no length check here, so an empty reply from a failed read makes ParseExact
            // throw FormatException.
            get { return DateTime.ParseExact(SavapiGetString(Options.SAVAPI_OPTION_VDF_DATE), "yyyyMMdd", CultureInfo.InvariantCulture); }
        }

        public uint VdfNumberOfSignatures
        {
            get { return SavapiGetInt(Options.SAVAPI_OPTION_VDFSIGCOUNT); }
        }

        public string SelectableDetect
        {
            get { return SavapiGetString(Options.SAVAPI_OPTION_SELECTABLE_DETECT); }
        }

        /// <summary>
        /// Any category outside the thirteen mapped ones throws ArgumentException before a native
        /// call is made.
        /// </summary>
        public string GetDescription(DetectionCategory category)
        {
            return SavapiGetString(CategoryToSavapiDescription(category));
        }

        public void EnableCategory(DetectionCategory category, bool enable)
        {
            SavapiSetBool(CategoryToSavapiDetectOption(category), enable);
        }

        public void EnableAllCategories()
        {
            // Only the all-types option is written; the per-category options are left alone, so
            // IsCategoryEnabled still reports what the engine returns for each.
            SavapiSetBool(Options.SAVAPI_OPTION_DETECT_ALLTYPES, true);
        }

        public bool IsCategoryEnabled(DetectionCategory category)
        {
            return SavapiGetBool(CategoryToSavapiDetectOption(category));
        }

        public void EnableNotify(NotifyCategory category, bool enable)
        {
            SavapiSetBool(CategoryToSavapiNotifyCategory(category), enable);
        }

        public bool IsNotifyEnabled(NotifyCategory category)
        {
            return SavapiGetBool(CategoryToSavapiNotifyCategory(category));
        }
        
        /// <summary>
        /// Lists the same thirteen categories as CategoryToSavapiDetectOption, so a new category
        /// needs a case in both or its description and detect calls throw ArgumentException.
        /// </summary>
        private static Options CategoryToSavapiDescription(DetectionCategory category)
        {
            switch (category)
            {
                case DetectionCategory.AdvertisingSpy:
                    return Options.SAVAPI_OPTION_DESCR_ADSPY;
                case DetectionCategory.ApplicationOfDubiousOrigin:
                    return Options.SAVAPI_OPTION_DESCR_APPL;
                case DetectionCategory.BackdoorControlSoftware:
                    return Options.SAVAPI_OPTION_DESCR_BDC;
                case DetectionCategory.Dialer:
                    return Options.SAVAPI_OPTION_DESCR_DIAL;
                case DetectionCategory.Game:
                    return Options.SAVAPI_OPTION_DESCR_GAME;
                case DetectionCategory.HiddenExtension:
                    return Options.SAVAPI_OPTION_DESCR_HIDDENEXT;
                case DetectionCategory.JokeProgram:
                    return Options.SAVAPI_OPTION_DESCR_JOKE;
                case DetectionCategory.Compression:
                    return Options.SAVAPI_OPTION_DESCR_PCK;
                case DetectionCategory.Phishing:
                    return Options.SAVAPI_OPTION_DESCR_PHISH;
                case DetectionCategory.SecurityViolation:
                    return Options.SAVAPI_OPTION_DESCR_SPR;
                case DetectionCategory.Adwertisement:
                    return Options.SAVAPI_OPTION_DESCR_ADWARE;
                case DetectionCategory.PotentialFraudulentSoftware:
                    return Options.SAVAPI_OPTION_DESCR_PFS;
                case DetectionCategory.PotentialUnwantedApplication:
                    return Options.SAVAPI_OPTION_DESCR_PUA;
                default:
                    throw new ArgumentException();
            }
        }

        private static Options CategoryToSavapiDetectOption(DetectionCategory category)
        {
            switch (category)
            {
                case DetectionCategory.AdvertisingSpy:
                    return Options.SAVAPI_OPTION_DETECT_ADSPY;
                case DetectionCategory.ApplicationOfDubiousOrigin:
                    return Options.SAVAPI_OPTION_DETECT_APPL;
                case DetectionCategory.BackdoorControlSoftware:
                    return Options.SAVAPI_OPTION_DETECT_BDC;
                case DetectionCategory.Dialer:
                    return Options.SAVAPI_OPTION_DETECT_DIAL;
                case DetectionCategory.Game:
                    return Options.SAVAPI_OPTION_DETECT_GAME;
                case DetectionCategory.HiddenExtension:
                    return Options.SAVAPI_OPTION_DETECT_HIDDENEXT;
                case DetectionCategory.JokeProgram:
                    return Options.SAVAPI_OPTION_DETECT_JOKE;
                case DetectionCategory.Compression:
                    return Options.SAVAPI_OPTION_DETECT_PCK;
                case DetectionCategory.Phishing:
                    return Options.SAVAPI_OPTION_DETECT_PHISH;
                case DetectionCategory.SecurityViolation:
                    return Options.SAVAPI_OPTION_DETECT_SPR;
                case DetectionCategory.Adwertisement:
                    return Options.SAVAPI_OPTION_DETECT_ADWARE;
                case DetectionCategory.PotentialFraudulentSoftware:
                    return Options.SAVAPI_OPTION_DETECT_PFS;
                case DetectionCategory.PotentialUnwantedApplication:
                    return Options.SAVAPI_OPTION_DETECT_PUA;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Any value other than the four mapped ones, including an undefined number cast to the
        /// enum, throws ArgumentException.
        /// </summary>
        private static Options CategoryToSavapiNotifyCategory(NotifyCategory category)
        {
            switch (category)
            {
                case NotifyCategory.Repair:
                    return Options.SAVAPI_OPTION_NOTIFY_REPAIR;
                case NotifyCategory.Office:
                    return Options.SAVAPI_OPTION_NOTIFY_OFFICE;
                case NotifyCategory.OfficeMacro:
                    return Options.SAVAPI_OPTION_NOTIFY_OFFICE_MACRO;
                case NotifyCategory.AlertUrl:
                    return Options.SAVAPI_OPTION_NOTIFY_ALERTURL;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Starts with room for 32 characters; a longer value costs a second native call.
        /// </summary>
        internal string SavapiGetString(Options option)
        {
            return SavapiGetString(option, 32);            
        } 
      
        /// <summary>
        /// Holds the scanner lock across both native calls, and the finally releases it even if a
        /// call throws; Lock does nothing for on-access scanners. On BufferTooSmall the builder
        /// grows to the size written back into bufferSize and the get is retried once. Any final
        /// status other than zero, including a second BufferTooSmall, returns String.Empty, so
        /// callers cannot tell a failed read from an empty value.
        /// </summary>
        internal virtual string SavapiGetString(Options option, uint initialBufferSize)
        {
            UInt32 bufferSize = initialBufferSize;
            StringBuilder sb = new StringBuilder((int)initialBufferSize);
            Status res;
            try
            {
                scanner.Lock();
                res = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, sb, ref bufferSize);
                if (res == Status.BufferTooSmall)
                {
                    sb.Capacity = (int)bufferSize;
                    res = NativeMethods.SAVAPI_get(scanner.GetSavapiInstance(), option, sb, ref bufferSize);
                }
            }
            finally
            {
                scanner.Release();
            }
            return res != 0 ? String.Empty : sb.ToString();
        }

        /// <summary>
        /// Only "1" reads as true; any other non-empty reply, such as "0" or "true", reads as
        /// false, and empty throws a plain Exception.
        /// </summary>
        private bool SavapiGetBool(Options option)
        {
            string str = SavapiGetString(option);
            if (String.IsNullOrEmpty(str))
                throw new Exception();
            return str == "1";
        }

        /// <summary>
        /// Convert.ToUInt32 throws FormatException for non-numeric text and OverflowException
        /// outside the uint range, for example "-1" or "4294967296".
        /// </summary>
        private uint SavapiGetInt(Options option)
        {
            string str = SavapiGetString(option);
            if (String.IsNullOrEmpty(str))
                throw new Exception();
            return Convert.ToUInt32(str);
        }  

        /// <summary>
        /// Keyed by option, so setting the same option twice leaves only the latest value for
        /// Reload.
        /// </summary>
        internal virtual void SavapiSetString(Options option, string value)
        {
            Status res;
            try
            {
                scanner.Lock();
                res = NativeMethods.SAVAPI_set(scanner.GetSavapiInstance(), option, value);                
                Savapi.CheckResult(res);
                // Recorded after the result check, so a check that throws leaves nothing to replay
                // on Reload, and under the lock, so a reload replays a whole list.
                SaveAsModifiedOption(option, value);
            }
            finally
            {
                scanner.Release();
            }
        }

        /// <summary>
        /// The caller must already hold the scanner lock, as Reload's caller does; writing an
        /// existing key again leaves the dictionary's size unchanged.
        /// </summary>
        internal virtual void SavapiSetStringNoLock(Options option, string value)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_set(scanner.GetSavapiInstance(), option, value));
            SaveAsModifiedOption(option, value);
        }

        private void SaveAsModifiedOption(Options option, string value)
        {
            modifiedOptions[option] = value;
        }

        private void SavapiSetBool(Options option, bool value)
        {
            // Writes the same "1" and "0" that SavapiGetBool tests for.
            SavapiSetString(option, value ? "1" : "0");
        }

        private void SavapiSetInt(Options option, UInt32 value)
        {
            SavapiSetString(option, value.ToString());
        }

        private Scanner scanner;
        /// <summary>
        /// Latest value per option, kept across instance recreation and never cleared here, so
        /// Reload replays every option ever set on this object.
        /// </summary>
        private readonly Dictionary<Options, string> modifiedOptions; 
    }
}
