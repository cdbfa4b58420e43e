using Util.QuarantineFiles;

namespace Util
{
    public delegate void ProgressDelegate(int percentage);

    public class FileDetails
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public ItemType Option { get; set; }
    }

    public class FileStatusData
    {
        public FileDetails FileDetails { get; set; }
    }
}
