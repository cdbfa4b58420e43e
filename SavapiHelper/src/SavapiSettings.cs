using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SavapiNET;
using Setup;
using Util;

namespace SavapiHelper
{
    /// <summary>
    /// The scan settings, kept with Util.Settings in the documents folder; a setting never saved
    /// reads as the engine's own value from the scanner it was made with.
    /// </summary>
    public class SavapiSettings
    {
        private static readonly string SettingsFile = Path.Combine(Helper.DocumentsFolder, "savapi.settings");
        private readonly Settings settings = new Settings(SettingsFile);

        public SavapiSettings(Scanner scanner)
        {
            var engine = scanner.Options;
            VdfVersion = engine.VdfVersion;
            if (File.Exists(SettingsFile))
                settings.Load();
            ScanArchive = Read(nameof(ScanArchive), engine.ScanArchive);
            ScanProgress = Read(nameof(ScanProgress), engine.ScanProgress);
            ArchiveMaxCount = Read(nameof(ArchiveMaxCount), engine.ArchiveMaxCount);
            ArchiveMaxRatio = Read(nameof(ArchiveMaxRatio), engine.ArchiveMaxRatio);
            ArchiveMaxRecursion = Read(nameof(ArchiveMaxRecursion), engine.ArchiveMaxRecursion);
            ArchiveMaxSize = Read(nameof(ArchiveMaxSize), engine.ArchiveMaxSize);
            Fpc = Read(nameof(Fpc), engine.Fpc);
            HeuristicMacroDetection = Read(nameof(HeuristicMacroDetection), engine.HeuristicMacroDetection);
            HeuristicLevel = (HeuristicDetectionLevels)Read(nameof(HeuristicLevel), (uint)engine.HeuristicLevel);
            ScanMode = settings.Get(nameof(ScanMode), engine.ScanMode);
            ApEnabled = Read(nameof(ApEnabled), true);
            ScanAllFiles = Read(nameof(ScanAllFiles), true);
            Extensions = new ScanExtensions(settings.Get(nameof(Extensions), string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private T Read<T>(string key, T engineValue)
        {
            var text = settings.Get(key);
            return text == null ? engineValue : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
        }

        public Version VdfVersion { get; }
        public bool ScanArchive { get; set; }
        public bool ScanProgress { get; set; }
        public uint ArchiveMaxCount { get; set; }
        public uint ArchiveMaxRatio { get; set; }
        public uint ArchiveMaxRecursion { get; set; }
        public uint ArchiveMaxSize { get; set; }
        public bool Fpc { get; set; }
        public bool HeuristicMacroDetection { get; set; }
        public HeuristicDetectionLevels HeuristicLevel { get; set; }
        public string ScanMode { get; set; }
        public bool ApEnabled { get; set; }
        public bool ScanAllFiles { get; set; }
        public ScanExtensions Extensions { get; }

        public DateTime LastScan
        {
            get { return DateTime.TryParse(settings.Get(nameof(LastScan)), CultureInfo.InvariantCulture, DateTimeStyles.None, out var last) ? last : DateTime.MinValue; }
            set { settings.Set(nameof(LastScan), value.ToString("o", CultureInfo.InvariantCulture)); }
        }
    }

    /// <summary>
    /// The extensions on-access scans when not every file is scanned.
    /// </summary>
    public class ScanExtensions : List<string>
    {
        public ScanExtensions(IEnumerable<string> extensions) : base(extensions)
        {
        }

        public string ToAllowedExtensionsString()
        {
            return string.Join(";", this.Select(e => e.TrimStart('*', '.')));
        }
    }

    /// <summary>
    /// Paths the user always allows: a file itself, or everything under a folder.
    /// </summary>
    public class AlwaysAllowed
    {
        public static string FilePath => System.IO.Path.Combine(Helper.DocumentsFolder, "AlwaysAllowed.json");

        public static List<AlwaysAllowed> Items { get; private set; }

        public string Path { get; set; }

        public bool Match(string file)
        {
            var path = Path.TrimEnd('\\', '/');
            return file.Equals(path, StringComparison.OrdinalIgnoreCase)
                || file.StartsWith(path + "\\", StringComparison.OrdinalIgnoreCase)
                || file.StartsWith(path + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static AlwaysAllowed Load()
        {
            Items = File.Exists(FilePath)
                ? Serializer.DeserializeObject<List<AlwaysAllowed>>(File.ReadAllText(FilePath))
                : new List<AlwaysAllowed>();
            return new AlwaysAllowed();
        }
    }
}
