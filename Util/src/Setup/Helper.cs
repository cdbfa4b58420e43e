using System;
using System.IO;

namespace Setup
{
    public static class LabelSetup
    {
        public const string LabelName = "Security";
        public const string LabelNameNoSpace = "Security";

        /// <summary>
        /// The label's servers and marks, kept in label.settings in the documents folder; the
        /// servers point at this machine unless set there.
        /// </summary>
        internal static Util.Settings Label
        {
            get
            {
                var file = Path.Combine(Helper.DocumentsFolder, "label.settings");
                var settings = new Util.Settings(file);
                if (File.Exists(file))
                    settings.Load();
                return settings;
            }
        }

        public static string BackofficeLink => Label.Get("BackofficeLink", "http://127.0.0.1:8731/backoffice");
        public static string LicenseLink => Label.Get("LicenseLink", "http://127.0.0.1:8731/license");
        /// <summary>Where the newest definitions (VDF) version is published, as plain text.</summary>
        public static string UpdateLink => Label.Get("UpdateLink", "http://127.0.0.1:8731/update");

        public static string GetCustom1Key()
        {
            return Label.Get("Custom1", string.Empty);
        }
    }

    public static class Helper
    {
        /// <summary>
        /// The suite's own folder under the user's documents; it is created when missing.
        /// </summary>
        public static string DocumentsFolder
        {
            get
            {
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), LabelSetup.LabelName);
                Directory.CreateDirectory(folder);
                return folder;
            }
        }

        /// <summary>
        /// The licence key the user registered, or null before one is.
        /// </summary>
        public static object RegisteredKey
        {
            get
            {
                return LabelSetup.Label.Get("RegisteredKey");
            }
        }

        public static string ComputerId => Environment.MachineName;

        /// <summary>
        /// Where the privacy scanners keep their reports, under the documents folder; created when
        /// missing.
        /// </summary>
        public static string DocumentsFolderReport => Directory.CreateDirectory(Path.Combine(DocumentsFolder, "Reports")).FullName;

        /// <summary>
        /// The files that could not be deleted, one path a line; the temp files scanner retries
        /// and then skips them.
        /// </summary>
        public static string BlacklistPath => Path.Combine(DocumentsFolder, "blacklist.txt");

        public static void WriteBlacklistFile(string path)
        {
            File.AppendAllText(BlacklistPath, path + Environment.NewLine);
        }

        public static void WriteLog(string message)
        {
            Util.Logger.Write(message);
        }

        /// <summary>
        /// The files vault's folder under the documents folder; created when missing.
        /// </summary>
        public static string QuarantineFolder => Directory.CreateDirectory(Path.Combine(DocumentsFolder, "Files Vault")).FullName;

        /// <summary>
        /// The language of the user's interface as its two-letter name ("fr", "de"), English when
        /// the culture names none.
        /// </summary>
        public static string MyCultureInfo()
        {
            var culture = System.Globalization.CultureInfo.CurrentUICulture;
            return culture.Name == string.Empty ? "en" : culture.TwoLetterISOLanguageName;
        }

        public static string VersionString => (System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Helper).Assembly).GetName().Version.ToString();
    }
}
