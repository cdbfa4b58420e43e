using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Setup;

namespace SavapiHelper
{
    /// <summary>
    /// The folders a scan of each type goes through; a folder may carry "|pattern".
    /// </summary>
    public class ScanType
    {
        public ScanType(SavapiScanner.ScanTypes type)
        {
            Folders = FoldersOf(type, SavapiScanner.ScanFolderListFile);
        }

        public ScanType(SavapiScanner.ScanTypes type, Guid scheduler)
        {
            Folders = FoldersOf(type, SavapiScanner.ScanFolderListFileSchedulerPrefix + scheduler);
        }

        public List<string> Folders { get; }

        private static List<string> FoldersOf(SavapiScanner.ScanTypes type, string listFile)
        {
            switch (type)
            {
                case SavapiScanner.ScanTypes.Quick:
                    return new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.MyDocuments, Environment.SpecialFolder.ApplicationData, Environment.SpecialFolder.LocalApplicationData }
                        .Select(Environment.GetFolderPath).Append(Path.GetTempPath()).Where(Directory.Exists).Distinct().ToList();
                case SavapiScanner.ScanTypes.Deep:
                    return DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName).ToList();
                case SavapiScanner.ScanTypes.Custom:
                    return File.Exists(listFile) ? File.ReadAllLines(listFile).Where(l => !string.IsNullOrWhiteSpace(l)).ToList() : new List<string>();
                default:
                    return new List<string>();
            }
        }
    }

    /// <summary>
    /// The suite's own files, which on-access lets through.
    /// </summary>
    public static class SpecialFiles
    {
        public static bool IsOnWhiteList(string file)
        {
            var own = new[] { Helper.DocumentsFolder, AppDomain.CurrentDomain.BaseDirectory };
            return own.Any(folder => file.StartsWith(folder.TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase));
        }
    }

    public static class PathExtensions
    {
        /// <summary>
        /// Shortens a path to at most max characters by putting "..." in its middle.
        /// </summary>
        public static string SquashPath(this string path, int max)
        {
            if (path.Length <= max)
                return path;
            int keep = (max - 3) / 2;
            return path.Substring(0, keep) + "..." + path.Substring(path.Length - (max - 3 - keep));
        }
    }

    /// <summary>
    /// Leaves a file that cannot be deleted now to be deleted when the system restarts.
    /// </summary>
    public static class DeleteOnReboot
    {
        private const int MovefileDelayUntilReboot = 4;

        [DllImport("kernel32.dll", EntryPoint = "MoveFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool MoveFileEx(string existingFileName, string newFileName, int flags);

        public static bool Delete(string path)
        {
            return MoveFileEx(path, null, MovefileDelayUntilReboot);
        }
    }

    public static class SysInfo
    {
        public static bool Is64BitOS => Environment.Is64BitOperatingSystem;
        public static bool IsWin10 => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 10;
        public static bool IsEightAndAbove => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 2);
    }
}
