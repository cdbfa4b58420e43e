using System.IO;

namespace Util
{
    public static class FileOperation
    {
        /// <summary>
        /// Deletes the file, answering false instead of throwing when it cannot.
        /// </summary>
        public static bool SilentDelete(string path)
        {
            try
            {
                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
