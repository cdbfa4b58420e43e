/*
 * Finds and removes usage traces through scanners that share one contract. Analyse fills a count
 * or list and reports the running total to OnItemCollected; a false reply stops the scan and
 * Analyse returns false. Delete removes the findings, returns how many went and resets the
 * counters. Count, Rezultati and SerializeFileName feed progress, listing and the per-scanner
 * report file. The file and database scanners delete only what their last Analyse listed, so
 * Analyse must run first. The registry and recycle-bin scanners re-read the system when they
 * delete.
 */
namespace Alvolia
{
    using System;
    using System.Collections.Generic;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using System.Threading;
    using global::Setup;
    using Microsoft.Win32;
    using Util;

    /// <summary>
    /// Gets the recycle-bin item total and empties the bin through shell32 rather than walking
    /// files, so it keeps only a number and no per-item records.
    /// </summary>
    public class RecycleScanner : Scanner
    {
        /// <summary>
        /// Delete combines all three flags so the shell empties the bin with no confirmation
        /// dialog, no progress window and no sound.
        /// </summary>
        [Flags]
        private enum RecycleFlags : uint
        {
            SHERB_NOCONFIRMATION = 0x00000001,
            SHERB_NOPROGRESSUI = 0x00000002,
            SHERB_NOSOUND = 0x00000004
        }

        /// <summary>
        /// The managed layout must match the native structure field for field, because
        /// SHQueryRecycleBin fills it in place through the ref parameter.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        public struct SHQUERYRBINFO
        {
            public int cbSize;    // size of the struct
            public ulong i64Size; // size of all recycle bin
            public ulong i64NumItems; // number of items in recycle bin
        }

        /// <summary>
        /// Holds the item total from the last query; Analyse narrows it from ulong to int, and
        /// Clear and Delete set it back to 0.
        /// </summary>
        public int No;
        private List<LocalRecords> _rezultati;

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern int SHQueryRecycleBin([MarshalAs(UnmanagedType.LPTStr)] string pszRootPath, ref SHQUERYRBINFO pSHQueryRBInfo);

        [DllImport("Shell32.dll", CharSet = CharSet.None, ExactSpelling = false)]
        private static extern int SHEmptyRecycleBin(IntPtr hwnd, string psrRootPath, RecycleFlags dwFlags);

        [DllImport("Shell32.dll", ExactSpelling = false)]
        private static extern IntPtr SHUpdateRecycleBinIcon();

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            try
            {
                var rbinfo = new SHQUERYRBINFO();
                // cbSize must hold the marshalled size of the struct before the call, or the shell
                // rejects the structure.
                rbinfo.cbSize = Marshal.SizeOf(rbinfo.GetType());

                // A null root path asks for the combined totals over the recycle bins of every
                // drive.
                SHQueryRecycleBin(null, ref rbinfo);
                No = (int)rbinfo.i64NumItems;
                // Reports progress only once, with the whole total, because the bin is never
                // enumerated item by item.
                if (!OnItemCollected(No))
                    return false;
                Helper.WriteLog($"Recycle bin: {Count} items");
            }
            catch (Exception e)
            {
                Logger.Write("a116 scan:", e.Message);
            }
            return true;
        }

        public override int Count => No;

        public override int Delete(CancellationTokenSource ctsClean)
        {
            try
            {
                // A null root path empties the bins on all drives at once; any nonzero HRESULT
                // counts as failure.
                var result =
                    (uint)
                        SHEmptyRecycleBin(IntPtr.Zero, null,
                                          RecycleFlags.SHERB_NOCONFIRMATION | RecycleFlags.SHERB_NOPROGRESSUI |
                                          RecycleFlags.SHERB_NOSOUND);
                if (result != 0u)
                {
                    // The fallback removes only the system drive's $Recycle.bin folder through a
                    // hidden cmd.exe, so bins on other drives are left as they are.
                    Logger.Write($"Error while trying to empty RecycleBin: HRESULT = {Convert.ToString(result)} trying to delete another way...", false);
                    
                    // Empty manually
                    var psi = new ProcessStartInfo
                    {
                        Arguments = "/Q  /C \"rd /s /q %systemdrive%\\$Recycle.bin\"",
                        FileName = "cmd.exe",
                        CreateNoWindow = true
                    };
                    try
                    {
                        // Waits for cmd to exit so the icon refresh below runs after the folder is
                        // gone.
                        using (var s = Process.Start(psi))
                        {
                            s.WaitForExit();
                        }
                        SHUpdateRecycleBinIcon();
                        Logger.Write("Cleaned with success.", false);
                    }
                    catch (Exception e)
                    {
                        Logger.Write($"Failed to empty RecycleBin: {e.Message}", e.StackTrace);
                    }
                }
            }
            catch (AccessViolationException e)
            {
                // Only AccessViolationException is caught here; any other exception from the shell
                // call passes to the caller.
                Logger.Write("a116;", e.Message);
            }
            // Every path returns 0, so callers get no count of removed items from this scanner.
            No = 0;
            return 0;
        }

        /// <summary>
        /// Static so the report file name is known without an instance; SerializeFileName returns
        /// the same value.
        /// </summary>
        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a116");

        public override string SerializeFileName => GetSerializeName;

        public override List<LocalRecords> Rezultati => _rezultati;
        public override void Clear()
        {
            // The base state is cleared first, then the cached total is dropped.
            base.Clear();
            No = 0;
        }
    }

    /// <summary>
    /// Gives subclasses a shared scan and wipe over the value names of registry keys under
    /// HKEY_CURRENT_USER. A subclass only fills Keys in its constructor and may add names to
    /// ExcludedList. Analyse turns each value name that is not excluded into one record, titled
    /// with ToString().
    /// </summary>
    [Serializable]
    [System.Reflection.Obfuscation(Exclude = false, Feature = "-rename")]
    public abstract class RegistryScanner : Scanner
    {
        /// <summary>
        /// Paths relative to HKEY_CURRENT_USER; each subclass constructor must set this, because
        /// Analyse and Delete enumerate it.
        /// </summary>
        protected List<string> Keys;
        public int No;
        private readonly List<LocalRecords> _rezultati;

        /// <summary>
        /// One entry per counted value; Rezultati exposes this list and Delete empties it.
        /// </summary>
        public List<LocalRecords> Records = new List<LocalRecords>();
        public readonly string BaseRegKey = "";
        public readonly string SubRegKey = "";

        protected RegistryScanner()
        {
            // Every registry scanner starts with the base-class EventOnEvery set to 1.
            EventOnEvery = 1;
        }

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            // The counter restarts on each scan, while Records keeps any entries added earlier.
            No = 0;
            foreach (var key in Keys)
            {
                using (var regkey = Registry.CurrentUser.OpenSubKey(key))
                {
                    // A key that does not exist for this user adds no items and is not an error.
                    if (regkey == null)
                        continue;
                    foreach (var valueKey in regkey.GetValueNames())
                    {
                        if (!ExcludedList.Contains(valueKey))
                        {
                            No++;
                            // The value text is the key's full name joined to the value name, for
                            // example "HKEY_CURRENT_USER\...\RunMRU\a" for a value named "a".
                            var r = new LocalRecords(ToString(), $"{regkey}\\{valueKey}");
                            Records.Add(r);
                            // The running total No goes to OnItemCollected after each item, so a
                            // cancel takes effect between values.
                            if (!OnItemCollected(No))
                                return false;
                        }
                    }
                }
            }
            Helper.WriteLog($"{this}: {No} items");
            return true;
        }

        /// <summary>
        /// Re-reads each key in writable mode instead of using Records, so values added after the
        /// scan are removed too. Unlike Analyse, this loop does not check ExcludedList, so every
        /// value under the key is deleted and counted in i.
        /// </summary>
        public override int Delete(CancellationTokenSource ctsClean)
        {
            var i = 0;
            try
            {
                foreach (var key in Keys)
                {
                    using (var regkey = Registry.CurrentUser.OpenSubKey(key, true))
                    {
                        if (regkey == null)
                            continue;
                        foreach (var valueKey in regkey.GetValueNames())
                            try
                            {
                                regkey.DeleteValue(valueKey);
                                i++;
                            }
                            catch (Exception e)
                            {
                                Logger.Write("a104|a114|a115|a117a120|a122 - minor", e.Message);
                            }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("a104|a114|a115|a117a120|a122", e.Message);
            }
            // The count and records are reset even when some deletions failed, so the next Analyse
            // starts from the live registry.
            No = 0;
            Records.Clear();
            return i;
        }

        public override int Count => No;

        public override void Clear()
        {
            base.Clear();
            No = 0;
        }

        /// <summary>
        /// Returns a copy of RegKeyPath; the subclasses shown override this with a fixed label, and
        /// that label becomes each record's title.
        /// </summary>
        public override string ToString() => string.Copy(RegKeyPath);

        /// <summary>
        /// Joins the two parts with a backslash when both are set; for example, BaseRegKey "A" and
        /// SubRegKey "B" give "A\B", BaseRegKey alone gives "A", and a blank BaseRegKey gives an
        /// empty string even when SubRegKey is set.
        /// </summary>
        private string RegKeyPath
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(BaseRegKey) && !string.IsNullOrWhiteSpace(SubRegKey))
                    return $"{BaseRegKey}\\{SubRegKey}";
                if (!string.IsNullOrWhiteSpace(BaseRegKey))
                    return $"{BaseRegKey}";
                return string.Empty;
            }
        }

        public override List<LocalRecords> Rezultati => Records;
    }

    /// <summary>
    /// Targets the Run dialog history key and labels its records "Run history".
    /// </summary>
    public class RunHistScanner : RegistryScanner
    {
        public RunHistScanner()
        {
            Keys = new List<string>
            {
                //HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU
                "Software\\\\Microsoft\\\\Windows\\\\CurrentVersion\\\\Explorer\\\\RunMRU"
            };
            // MRUList holds the order of the entries rather than an entry, so the scan leaves it
            // out of the count.
            ExcludedList.Add("MRUList");
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a117");

        public override string SerializeFileName => GetSerializeName;

        public override string ToString() => "Run history";
    }

    /// <summary>
    /// Collects chat messages from three on-disk layouts: account folders under APPDATA, skype.db
    /// files in store packages, and profile databases matching a wildcard. Each database is read
    /// through a temp copy. Rows become Chat entries, and only their number is used. The source
    /// paths go to FoundFiles or FoundProfiles, which pick the DELETE statement used for each.
    /// </summary>
    public class SkypeScanner : ImScanner
    {
        /// <summary>
        /// Original database paths whose messages table had counted rows; Delete clears that table
        /// in each.
        /// </summary>
        public List<string> FoundFiles = new List<string>();
        /// <summary>
        /// Original profile database paths; Delete clears their messagesv12 table.
        /// </summary>
        public List<string> FoundProfiles = new List<string>();
        /// <summary>
        /// One entry per counted message across all three scans; Count comes from here.
        /// </summary>
        public List<Chat> Chats = new List<Chat>();

        private List<LocalRecords> _rezultati;

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            FoundFiles.Clear();
            // One temp path is shared by all three scans; each copy overwrites it, and each scan's
            // finally deletes it.
            var tmpDbFile = PathExtensions.GetTempFileName(Path.GetTempPath(), MethodBase.GetCurrentMethod());
            var ok1 = ScanFolder($"{Environment.GetEnvironmentVariable("APPDATA")}\\Skype", tmpDbFile);

            var ok2 = false;
            var ok3 = false;
            var pkgFolder = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Packages");
            // Every folder matching Microsoft.SkypeApp_* gets its LocalState folder scanned by
            // both store-layout readers.
            if (Directory.Exists(pkgFolder))
            {
                foreach (var dir in Directory.GetDirectories(pkgFolder, "Microsoft.SkypeApp_*", SearchOption.TopDirectoryOnly))
                {
                    var baseFolder = Path.Combine(dir, "LocalState");
                    ok2 = ScanFolderWindowsStore(baseFolder, tmpDbFile);
                    ok3 = ScanFolderWindowsStoreProfile(baseFolder, tmpDbFile);
                }
            }

            Helper.WriteLog($"Skype: {Count} items");

            // Returns true unless all three scans returned false; a scan returns false only when
            // OnItemCollected asks it to stop.
            return ok1 || ok2 || ok3;
        }

        /// <summary>
        /// Treats each subfolder of baseFolder as an account folder, reads its main.db, then
        /// recurses into it. For example, APPDATA\Skype\alice\main.db is read at the first level,
        /// and the recursive call then looks inside the subfolders of alice. A missing folder
        /// counts as a finished scan.
        /// </summary>
        private bool ScanFolder(string baseFolder, string tmpDbFile)
        {
            if (!Directory.Exists(baseFolder))
                return true;
            try
            {
                foreach (var acc in Directory.GetDirectories(baseFolder))
                {
                    foreach (var dbFile in Directory.GetFiles(acc, "main.db"))
                    {
                        // Reads a copy, so the original database is never opened during the scan.
                        File.Copy(dbFile, tmpDbFile, true);
                        File.SetAttributes(tmpDbFile, FileAttributes.Temporary);
                        using (var cn = OpenConnection(tmpDbFile))
                        {
                            // Skype for desktop
                            using (var cmd = cn.CreateCommand())
                            {
                               // OpenConnection returns an unopened connection, so it is opened
                               // through the command before the query.
                               cmd.Connection.Open();
                                // body_xml is selected but never read; each Chat is stored with a
                                // placeholder body.
                                cmd.CommandText = "select author, from_dispname, body_xml, dialog_partner, datetime(timestamp,'unixepoch') as time, chatmsg_status from messages;";
                                using (var reader = cmd.ExecuteReader())
                                    while (reader.Read())
                                    {
                                        var status = Util.TypeConversion.IntOrNull(reader["chatmsg_status"]);
                                        if (status == null || status.Value == 1) // "added-to-chat"
                                            continue;
                                        var sender = (string) reader["from_dispname"];
                                        var partner = reader["dialog_partner"] is DBNull ? string.Empty : (string) reader["dialog_partner"];
                                        // SQLite's datetime with 'unixepoch' turns epoch seconds
                                        // into text that Convert.ToDateTime parses; for example, 0
                                        // becomes "1970-01-01 00:00:00", which is UTC.
                                        var time = Convert.ToDateTime(reader["time"]);
                                        Chats.Add(new Chat(sender, partner, time, "dummy_body"));
                                        // Stores the original path rather than the temp copy, so
                                        // Delete edits the real database.
                                        FoundFiles.AddIfUnique(dbFile);
                                        // Passes the running total across all scans so far, not
                                        // the count for this file.
                                        if (!OnItemCollected(Chats.Count))
                                            return false;
                                    }
                            }
                        }
                    }
                    if (!ScanFolder(acc, tmpDbFile))
                        return false;
                }
            }
            catch (Exception e)
            {
                Logger.Write("a118", e.Message);
            }
            finally
            {
                // Runs on early returns too, so no temp copy is left behind after a cancel.
                FileOperation.SilentDelete(tmpDbFile);
            }
            return true;
        }

        private bool ScanFolderWindowsStore(string baseFolder, string tmpDbFile)
        {
            if (!Directory.Exists(baseFolder))
                return true;
            try
            {
                // Searches the whole LocalState tree, so skype.db files at any depth are read.
                foreach (var dbFile in Directory.GetFiles(baseFolder, "skype.db", SearchOption.AllDirectories))
                {
                    File.Copy(dbFile, tmpDbFile, true);
                    File.SetAttributes(tmpDbFile, FileAttributes.Temporary);
                    using (var cn = OpenConnection(tmpDbFile))
                    {
                        // Skype for Windows Store
                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.Connection.Open();
                            cmd.CommandText = "select author, json, originalarrivaltime, sendingstatus from messages;";
                            using (var reader = cmd.ExecuteReader())
                                while (reader.Read())
                                {
                                    var status = Util.TypeConversion.IntOrNull(reader["sendingstatus"]);
                                    if (status == null || status.Value == 1) // "added-to-chat"
                                        continue;
                                    var sender = (string) reader["author"];
                                    // The raw json column stands in as the partner text; a NULL
                                    // becomes an empty string.
                                    var partner = reader["json"] is DBNull ? string.Empty : (string) reader["json"];
                                    var time = Time.FromFirefoxTime((long) reader["originalarrivaltime"]);
                                    Chats.Add(new Chat(sender, partner, time, "dummy_body"));
                                    FoundFiles.AddIfUnique(dbFile);
                                    if (!OnItemCollected(Chats.Count))
                                        return false;
                                }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("a118", e.Message);
            }
            finally
            {
                FileOperation.SilentDelete(tmpDbFile);
            }
            return true;
        }

        private bool ScanFolderWindowsStoreProfile(string baseFolder, string tmpDbFile)
        {
            if (!Directory.Exists(baseFolder))
                return true;
            try
            {
                // The trailing wildcard also matches names that continue past ".db", so every such
                // file is copied and queried.
                foreach (var dbFile in Directory.GetFiles(baseFolder, "*S4l-*.db*", SearchOption.AllDirectories))
                {
                    File.Copy(dbFile, tmpDbFile, true);
                    File.SetAttributes(tmpDbFile, FileAttributes.Temporary);
                    using (var cn = OpenConnection(tmpDbFile))
                    {
                        // Skype for Windows Store
                        using (var cmd = cn.CreateCommand())
                        {
                            cmd.Connection.Open();
                            cmd.CommandText = "select * from messagesv12";
                            using (var reader = cmd.ExecuteReader())
                                while (reader.Read())
                                {
                                    if (reader["nsp_data"] != null)
                                    {
                                        // Each row becomes a placeholder Chat stamped with the
                                        // current time, because only the row count is used.
                                        Chats.Add(new Chat("dummy_sender", "dummy_partner", DateTime.Now, "dummy_body"));
                                        FoundProfiles.AddIfUnique(dbFile);
                                        if (!OnItemCollected(Chats.Count))
                                            return false;
                                    }
                                }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Write("a118", e.Message);
            }
            finally
            {
                FileOperation.SilentDelete(tmpDbFile);
            }
            return true;
        }


        public override int Count => Chats.Count;

        /// <summary>
        /// Opens the original databases directly and removes every row from the table that matches
        /// the list. ret adds up the row counts from ExecuteNonQuery; for example, files with 120
        /// and 30 rows return 150. Missing files are skipped, and a failure in one file is logged
        /// and does not stop the others.
        /// </summary>
        public override int Delete(CancellationTokenSource ctsClean)
        {
            var ret = 0;
            foreach (var file in FoundFiles)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        using (var cn = OpenConnection(file))
                        {
                            using (var cmd = cn.CreateCommand())
                            {
                                cmd.Connection.Open();
                                cmd.CommandText = "delete from messages";
                                ret += cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("a118", e.Message);
                    }
                }
            }
            foreach (var file in FoundProfiles)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        using (var cn = OpenConnection(file))
                        {
                            using (var cmd = cn.CreateCommand())
                            {
                                cmd.Connection.Open();
                                cmd.CommandText = "delete from messagesv12";
                                ret += cmd.ExecuteNonQuery();
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("a118", e.Message);
                    }
                }
            }

            // The chat list is emptied so Count drops to zero after deletion.
            Chats.Clear();
            No = 0;
            return ret;
        }

        public override void Clear()
        {
            base.Clear();
            Chats.Clear();
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a118");

        public override string SerializeFileName => GetSerializeName;

        public override List<LocalRecords> Rezultati => _rezultati;

        /// <summary>
        /// Quotes the path in the connection string, so spaces in it do not break the Data Source
        /// value.
        /// </summary>
        private SQLiteConnection OpenConnection(string dbPath) => new SQLiteConnection($"Data Source=\"{dbPath}\";Version=3;");
    }

    public class TrillianScanner : ImScanner
    {
        public List<string> FoundFiles = new List<string>();
        private List<LocalRecords> _rezultati;

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            FoundFiles.Clear();
            var ok = ScanFolder($"{Environment.GetEnvironmentVariable("APPDATA")}\\Trillian\\users");
            Helper.WriteLog($"Trillian: {Count} items");
            return ok;
        }

        /// <summary>
        /// Counts message lines in a temp copy of the log, skipping lines that start with "Session
        /// Start" or "Session Close". For example, a start marker, two messages and a close marker
        /// give 2.
        /// </summary>
        private int CountLines(string filePath)
        {
            var records = 0;
            var tmpFile = PathExtensions.GetTempFileName(Path.GetTempPath(), MethodBase.GetCurrentMethod());
            try
            {
                File.Copy(filePath, tmpFile, true);
                File.SetAttributes(tmpFile, FileAttributes.Temporary);
                var lines = File.ReadAllLines(tmpFile);
                foreach (var line in lines)
                {
                    if (!line.StartsWith("Session Start") && !line.StartsWith("Session Close"))
                        records++;
                }
            }
            catch (IOException e)
            {
                Logger.Write(e.Message, false);
                Logger.Write("\t\t-------------------------------------------------------");

                // On an IOException, such as the file being in use, this only logs the processes
                // that lock the original. Process.Close releases this program's handle and leaves
                // the process running, and the result stays 0 because counting had not begun.
                var processesLocking = FileOperation.GetProcessesLockingFile(filePath);
                Logger.Write($"Processes locking the file: {processesLocking.Count}");
                foreach (var process in processesLocking)
                {
                    Logger.Write($"\t\t\t{process.ProcessName}, Id = {process.Id}", false);
                    process.Close();
                }
            }
            catch (Exception e)
            {
                Logger.Write("a119", e.ToString());
            }
            finally
            {
                FileOperation.SilentDelete(tmpFile);
            }
            return records;
        }

        /// <summary>
        /// Looks only at files inside subdirectories of baseFolder, then recurses into each one.
        /// For example, users\bob\a.log is read at the first level, users\bob\logs\b.log inside the
        /// call for bob, and a log lying directly in users is never read.
        /// </summary>
        private bool ScanFolder(string baseFolder)
        {
            if (!Directory.Exists(baseFolder))
                return true;
            foreach (var subDir in Directory.GetDirectories(baseFolder))
            {
                foreach (var file in Directory.GetFiles(subDir, "*.log"))
                {
                    try
                    {
                        var count = CountLines(file);
                        // Logs that hold only session markers are neither counted nor listed, so
                        // Delete leaves them.
                        if (count > 0)
                        {
                            // No builds up the message-line total over all logs and is the figure
                            // sent to OnItemCollected.
                            No += count;
                            FoundFiles.Add(file);
                            if (!OnItemCollected(No))
                                return false;
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.Write("a119: ", e.ToString());
                    }
                }
                if (!ScanFolder(subDir))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Counts each log's lines again before deleting it, because nothing is left to count
        /// afterwards. i grows only when a delete succeeds.
        /// </summary>
        public override int Delete(CancellationTokenSource ctsClean)
        {
            var i = 0;
            foreach (var file in FoundFiles)
            {
                if (File.Exists(file))
                {
                    var count = CountLines(file);
                    try
                    {
                        File.Delete(file);
                        i += count;
                    }
                    catch (IOException e)
                    {
                        Logger.Write(e.Message, false);
                        Logger.Write("\t\t-------------------------------------------------------");

                        var processesLocking = FileOperation.GetProcessesLockingFile(file);
                        Logger.Write($"Processes locking the file: {processesLocking.Count}");
                        // try to kill the trillian.exe if the process locking the log file
                        foreach (var process in processesLocking)
                        {
                            Logger.Write($"\t\t\t{process.ProcessName}, Id = {process.Id}", false);
                            try
                            {
                                Logger.Write($"Trying to kill tke process... ");
                                process.Kill();
                                // Waits for the process to end, so its handle is released before
                                // the retry below.
                                process.WaitForExit();
                                process.Close();
                                Logger.Write("Process closed with success.");
                            }
                            catch (Exception exx)
                            {
                                Logger.Write($"Error in closing process: {exx.Message}");
                            }

                        }
                        // try to delete the log file now that process has been closed
                        try
                        {
                            Logger.Write("Trying to delete file again...");
                            File.Delete(file);
                            Logger.Write($"Deleted: {file}");
                            i += count;
                        }
                        catch (Exception ex1)
                        {
                            Logger.Write("Failed to delete: " + file + ";\r\n\tReason: " + ex1.Message);
                        }

                    }
                    catch (Exception e)
                    {
                        Logger.Write($"a119 - Error in deleting records: {e}", false);
                    }
                }
            }
            // The total resets even if some files stayed, and FoundFiles is not emptied here.
            No = 0;
            return i;
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a119");

        public override string SerializeFileName => GetSerializeName;

        public override List<LocalRecords> Rezultati => _rezultati;
    }

    /// <summary>
    /// Lists the recent URL and recent file keys; with no exclusions, every value under them counts
    /// as an item.
    /// </summary>
    public class WindowsMediaScanner : RegistryScanner
    {
        public WindowsMediaScanner()
        {
            Keys = new List<string>
            {
                @"Software\Microsoft\MediaPlayer\Player\RecentURLList",
                @"Software\Microsoft\MediaPlayer\Player\RecentFileList"
            };
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a120");

        public override string SerializeFileName => GetSerializeName;

        public override string ToString() => "Windows media";
    }

    /// <summary>
    /// Walks the user's temp folder and collects files last written or read more than 24 hours ago
    /// that are readable, not locked and not blacklisted. The blacklist file carries failed
    /// deletions from one run to the next.
    /// </summary>
    public class WindowsTempScanner : Scanner
    {
        /// <summary>
        /// Files chosen for deletion; Count, Rezultati and Delete read this list.
        /// </summary>
        public List<FileItem> TempFiles = new List<FileItem>();
        /// <summary>
        /// Paths whose earlier deletion failed and still fails; the walk skips them.
        /// </summary>
        public List<string> Blacklist = new List<string>();

        /// <summary>
        /// Static, so all instances share the last temp path that Analyse resolved.
        /// </summary>
        private static string _tempPath;
        /// <summary>
        /// Gathers every subdirectory the walk enters.
        /// </summary>
        private readonly List<DirectoryInfo> _folders = new List<DirectoryInfo>();
        private readonly List<LocalRecords> _records = new List<LocalRecords>();

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            TempFiles.Clear();
            TempFiles = new List<FileItem>();
            // The blacklist is rebuilt before the walk, so paths that could not be deleted last
            // time get another try and are skipped only if they still resist.
            FillBlacklist();
            _tempPath = Path.GetTempPath();
            var dir = new DirectoryInfo(_tempPath);
            var ok = FullDirList(dir, "*");
            Helper.WriteLog($"Temporary files: {Count} items");
            return ok;
        }

        /// <summary>
        /// Retries each path in the blacklist file and keeps the ones for which SilentDelete
        /// returns false, then writes the file back with only those. For example, three listed
        /// paths, one of which deletes now, leave a file with two lines. With no file, the list
        /// stays empty.
        /// </summary>
        private void FillBlacklist()
        {
            Blacklist.Clear();
            if (!File.Exists(Helper.BlacklistPath))
                return;
            foreach (var fn in File.ReadAllLines(Helper.BlacklistPath))
                if (!FileOperation.SilentDelete(fn))
                    Blacklist.Add(fn);
            File.WriteAllLines(Helper.BlacklistPath, Blacklist.ToArray());
        }

        /// <summary>
        /// Reports true when the file cannot be taken for exclusive use. A read-only file is copied
        /// to name+".tmp", the original is deleted, and the copy is moved back. Any other file is
        /// opened for writing with FileShare.None, which fails while another handle is open, for
        /// example a sharing violation from a program that is running. Any exception reports the
        /// file as locked.
        /// </summary>
        public static bool IsFileLocked(string fileName)
        {
            FileStream stream = null;
            var lockedFilePath = fileName + ".tmp";
            try
            {
                var fi = new FileInfo(fileName);
                if (fi.IsReadOnly )
                {
                    // if readonly then while opening there will be "already in use" exception so do this way...
                    try
                    {
                        fi.CopyTo(lockedFilePath,true);
                        fi.Delete();
                        File.Move(lockedFilePath, fileName);
                    }
                    catch
                    {
                        // If the copy-delete-move sequence fails partway, the leftover .tmp copy
                        // is cleared of attributes and removed before the file is reported as
                        // locked.
                        if (File.Exists(lockedFilePath))
                        {
                            File.SetAttributes(lockedFilePath, FileAttributes.Normal);
                            File.Delete(lockedFilePath);
                        }
                        return true;
                    }
                }
                else
                {
                    stream = new FileStream(fileName, FileMode.Open, FileAccess.Write, FileShare.None);
                }
            }
            catch (Exception)
            {
                return true;
            }
            finally
            {
                stream?.Close();
            }

            //file is not locked 
            return false;
        }

        /// <summary>
        /// Collects matching files in dir, then recurses into every subdirectory. If listing dir's
        /// files throws, that directory and its subtree are abandoned and true is returned, so the
        /// rest of the walk goes on.
        /// </summary>
        private bool FullDirList(DirectoryInfo dir,string searchPattern)
        {
            //list the files
            try
            {
                foreach (var f in dir.GetFiles(searchPattern))
                {
                    try
                    {
                        // A file that fails the read-permission demand is skipped, not treated as
                        // an error.
                        var permissionSet = new FileIOPermission(FileIOPermissionAccess.Read, f.FullName);
                        permissionSet.Demand();
                    }
                    catch
                    {
                        continue;
                    }


                    // Uses the later of the write and access times; a file written 30 hours ago
                    // but read 10 hours ago counts as 10 hours old and is kept.
                    var time = f.LastWriteTime > f.LastAccessTime ? f.LastWriteTime : f.LastAccessTime;
                    if (!IsFileLocked(f.FullName) && !Blacklist.Contains(f.FullName))
                    {
                        var interval = DateTime.Now - time;
                        if (interval.TotalHours > 24)
                        {
                            // The FileItem stores LastAccessTime, not the later time used for the
                            // age test.
                            TempFiles.Add(new FileItem(f.FullName, f.LastAccessTime));
                            if (!OnItemCollected(TempFiles.Count))
                                return false;
                        }
                    }
                }
            }
            catch
            {
                return true;
            }
            //list all the other subdirectories found
            foreach (var d in dir.GetDirectories())
            {
                _folders.Add(d);
                FullDirList(d,searchPattern);
            }
            return true;
        }

        public override int Count => TempFiles.Count;

        /// <summary>
        /// Rebuilds the record list from TempFiles on every read, so it always matches the latest
        /// scan or deletion.
        /// </summary>
        public override List<LocalRecords> Rezultati
        {
            get
            {
                _records?.Clear();

                foreach (var fi in TempFiles)
                {
                    var r = new LocalRecords
                    {
                        Title = "Windows Temporary Files",
                        Value = fi.Path
                    };
                    _records?.Add(r);
                }
                return _records;
            }
        }

        /// <summary>
        /// Deletes each collected path and counts successes. A failed path goes to
        /// Helper.WriteBlacklistFile, so the next FillBlacklist retries it and, if it still fails,
        /// the walk skips it.
        /// </summary>
        public override int Delete(CancellationTokenSource ctsClean)
        {
            var i = 0;
            foreach (var fi in TempFiles)
                try
                {
                    File.Delete(fi.Path);
                    i++;
                }
                catch (Exception e)
                {
                    Helper.WriteBlacklistFile(fi.Path);
                    Logger.Write("a121: ", e.Message);
                }
            // Both lists are emptied even if some deletions failed, since those paths now live in
            // the blacklist.
            TempFiles.Clear();
            _records?.Clear();
            return i;
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a121");

        public override string SerializeFileName => GetSerializeName;
        public override void Clear()
        {
            base.Clear();
            TempFiles.Clear();
        }
    }

    /// <summary>
    /// Lists the single recent-files key and labels its records "Wordpad recent".
    /// </summary>
    public class WordpadRecentScanner : RegistryScanner
    {
        public WordpadRecentScanner()
        {
            Keys = new List<string>
            {
                "Software\\Microsoft\\Windows\\CurrentVersion\\Applets\\Wordpad\\Recent File List"
            };
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a122");

        public override string SerializeFileName => GetSerializeName;

        public override string ToString() => "Wordpad recent";
    }

    /// <summary>
    /// Finds nothing: Analyse only logs the base Count, Delete just resets No and returns 0, and
    /// Rezultati is never filled.
    /// </summary>
    [Serializable]
    public class YahooScanner : ImScanner
    {
        private List<LocalRecords> _rezultati;

        public override bool Analyse(CancellationTokenSource cts)
        {
            base.Analyse(cts);
            Helper.WriteLog($"Yahoo: {Count} items");
            return true;
        }

        public override int Delete(CancellationTokenSource ctsClean)
        {
            No = 0;
            return 0;
        }

        public static string GetSerializeName => SerializeName(Helper.DocumentsFolderReport, "a123");

        public override string SerializeFileName => GetSerializeName;

        public override List<LocalRecords> Rezultati => _rezultati;
    }
}
