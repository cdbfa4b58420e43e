using System;
using System.IO;

namespace Setup
{
    public static class LabelSetup
    {
        public const string LabelName = "Security";
        public const string LabelNameNoSpace = "Security";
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
    }
}
