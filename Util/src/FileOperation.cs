using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Util
{
    public static class FileOperation
    {
        /// <summary>
        /// The processes that hold the file open, found through their open file descriptors
        /// (/proc/PID/fd), as far as this process may read them.
        /// </summary>
        public static List<Process> GetProcessesLockingFile(string path)
        {
            var target = Path.GetFullPath(path);
            var processes = new List<Process>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    foreach (var descriptor in Directory.GetFiles($"/proc/{process.Id}/fd"))
                    {
                        var link = new StringBuilder(4096);
                        var length = readlink(descriptor, link, link.Capacity);
                        if (length > 0 && link.ToString(0, length) == target)
                        {
                            processes.Add(process);
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    // A process that ended or whose descriptors cannot be read holds nothing we can see.
                }
            }
            return processes;
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, StringBuilder buffer, int size);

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
