using System.IO;

namespace Security.Tests
{
    internal static class TestFiles
    {
        /// <summary>Writes text to path under folder, making the folders it needs; gives the full path.</summary>
        internal static string Write(string folder, string path, string text)
        {
            path = Path.Combine(folder, path);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }
    }
}
