using Util.QuarantineFiles;

namespace Util
{
    public delegate void ProgressDelegate(int percentage);

    /// <summary>
    /// The engine's answer for a scanned file.
    /// </summary>
    public enum ScanStatus
    {
        Clean = 0,
        Malware = 1,
        Unsupported = 2
    }

    public class FileDetails
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public ItemType Option { get; set; }
    }

    public class MalwareInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Message { get; set; }
    }

    public class FileStatusData
    {
        public FileDetails FileDetails { get; set; }
        public ScanStatus ScanAnswer { get; set; }
        public MalwareInfo MalwareInfo { get; set; }
    }
}
