/*
 * Lists and removes saved web logins, cookie files and history entries for the browser this class
 * represents. Logins go through WebCredentialManager, which reports each find through
 * OnLoginFound. Cookies are plain files found in twelve fixed package folders plus every subfolder
 * of the DOMStore roots. History lives in an ESE database at TempFilePath, reached through the
 * ManagedEsent interop. Every history method repeats the same sequence: read the file's page size
 * and set it globally, create an instance named InstanceName with recovery off and circular
 * logging on, attach and exclusively open the file, walk the tables that GetContainerNames
 * returns, then close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Isam.Esent.Interop;
using MessageBox = System.Windows.Forms.MessageBox;

namespace Util.Browser
{
    /// <summary>
    ///     Microsoft Edge browser class for cleaning. It will remove: logins, cookies and history.
    /// </summary>
    public class Edge : Browser
    {
        /// <summary>
        /// Nine DOMStore roots, #!001 to #!009, under the same package folder. GetCookiesFolders
        /// adds every subfolder below each root that exists. Because those subfolder paths contain
        /// "DOMStore", GetCookies reads the files found there as XML rather than as text records.
        /// </summary>
        private static readonly List<string> NewEdgeFolders = new List<string>(new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!001\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!002\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!003\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!004\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!005\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!006\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!007\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!008\MicrosoftEdge\User\Default\DOMStore\",
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) +
            @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!009\MicrosoftEdge\User\Default\DOMStore\"
        });

        /// <summary>
        /// Every history method creates and disposes its own ESE instance under this single name,
        /// so two history calls running at the same time would collide on it.
        /// </summary>
        private static readonly string InstanceName = "{ECA93C8C-D33A-48C5-839D-0049886B54CD}";

        /// <summary>
        /// Path of the ESE history database that every history method attaches and opens
        /// exclusively. Each of those methods returns early, with true, zero or no action, when no
        /// file exists at this path, so it must be set before history is read or changed.
        /// </summary>
        public static string TempFilePath { get; set; }

        /// <summary>
        /// Registers OnLoginFound with the credential manager so each login is reported as it is
        /// found. The logins list and the returned flag both come straight from
        /// GetWebCredentialsWin8, and the manager is disposed when the using block ends.
        /// </summary>
        public override bool GetLogins(out List<Login> logins, CancellationTokenSource cts)
        {
            var domainLogins = new List<string>();
            using (var cm = new WebCredentialManager()) {
                cm.SetEvent(OnLoginFound);
                bool result = cm.GetWebCredentialsWin8(out logins, cts);
                foreach (Login login in logins)
                {
                    if (cts != null && cts.IsCancellationRequested)
                        break;
                    domainLogins.Add(login.Url);
                }
                return result;
            }
        }

        /// <summary>
        /// Deletes every .cookie, .txt and .xml file in the folders from GetCookiesFolders,
        /// including all DOMStore subfolders, without parsing them. Files with other extensions are
        /// left in place.
        /// </summary>
        public override void RemoveAllCookies(CancellationTokenSource ctsClean)
        {
            List<string> foldersCookies = GetCookiesFolders();
            if (foldersCookies == null)
                return;
            foreach (string ieCookiesFolder in foldersCookies)
            {
                // Pumping the message queue and yielding for a millisecond keeps a UI-thread
                // caller responsive, which also lets a cancel button set ctsClean while the loop
                // runs.
                Application.DoEvents();
                Thread.Sleep(1);
                if (ctsClean != null && ctsClean.IsCancellationRequested)
                    return;
                if (!Directory.Exists(ieCookiesFolder))
                    continue;
                // The three extension lists are concatenated, so a folder is scanned three times
                // and each matching file appears once in aFiles.
                var cookieFiles = Directory.GetFiles(ieCookiesFolder, "*.cookie");
                var textFiles = Directory.GetFiles(ieCookiesFolder, "*.txt");
                var xmlFiles = Directory.GetFiles(ieCookiesFolder, "*.xml");
                var aFiles = new List<string>();
                aFiles.AddRange(cookieFiles);
                aFiles.AddRange(textFiles);
                aFiles.AddRange(xmlFiles);
                foreach (string filePath in aFiles) {
                    // The try block wraps each file on its own, so a locked or already-missing
                    // file is logged and the loop moves on to the next file.
                    try {
                        Application.DoEvents();
                        Thread.Sleep(1);
                        // This break leaves only the file loop; the check at the top of the folder
                        // loop then returns on the next folder.
                        if (ctsClean != null && ctsClean.IsCancellationRequested)
                            break;
                        File.Delete(filePath);
                    } catch (Exception ex) {
                        Logger.Write("Edge.RemoveAllCookies(): Error removing cookies: " + ex.Message, ex.StackTrace);
                    }
                }
            }
        }

        /// <summary>
        /// Returns table names of the form "Container_&lt;id&gt;" for every row in the Containers
        /// table whose Name starts with "History". Every history method uses this list as the set
        /// of tables to scan or drop.
        /// </summary>
        public static List<string> GetContainerNames(Session session, JET_DBID dbid)
        {
            List<string> containerNames = new List<string>();
            // Without a Containers table the list stays empty, so callers scan or delete nothing
            // and simply close the database.
            if (!Api.GetTableNames(session, dbid).ContainsByContent("Containers"))
            {
                return containerNames;
            }

            using (Table containerTable = new Table(session, dbid, "Containers", OpenTableGrbit.ReadOnly))
            {
                IDictionary<string, JET_COLUMNID> containerColumnDictionary =
                    Api.GetColumnDictionary(session, containerTable);
                Api.MoveBeforeFirst(session, containerTable);
                while (Api.TryMoveNext(session, containerTable))
                {
                    // Name is read as UTF-16 text. Rows for other container kinds fail the
                    // "History" prefix test and are ignored.
                    var name = Api.RetrieveColumnAsString(session, containerTable, containerColumnDictionary["Name"], Encoding.Unicode);
                    if (name.StartsWith("History"))
                    {
                        var millisertime = Api.RetrieveColumnAsInt64(session, containerTable, containerColumnDictionary["LastAccessTime"]).Value;
                        Int32? containerID = Api.RetrieveColumnAsInt32(session, containerTable, containerColumnDictionary["ContainerId"]);
                        // For example, a ContainerId of 7 gives "Container_7". A null ContainerId
                        // concatenates as an empty string, giving "Container_".
                        containerNames.Add("Container_" + containerID);
                    }
                }
            }
            return containerNames;
        }

        /// <summary>
        /// Fills urls with distinct http(s) addresses from every history container, reporting each
        /// through OnUrlFound. Returns false only when that callback asks to stop; a missing file
        /// or cancellation still returns true with whatever was collected.
        /// </summary>
        public override bool GetHistory(out List<URL> urls, CancellationTokenSource cts)
        {
            urls = new List<URL>();
            var siteList = new List<string>();

            if (!File.Exists(TempFilePath))
                return true;

            if (cts != null && cts.IsCancellationRequested)
                return true;

            int pageSize;
            // The engine's database page size is process-wide, so it is set to the file's own page
            // size before the instance is created; otherwise attaching a file whose page size
            // differs from the current setting would fail.
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;

            using (var instance = new Instance(InstanceName))
            {
                // These instance parameters must be set before Init, because the engine accepts
                // them only while the instance is uninitialised.
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    // Exclusive open means no other session, including a second instance in this
                    // process, can use the file until JetCloseDatabase.
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    var tableNames = GetContainerNames(session, dbid);
                    foreach (var tableName in tableNames)
                    {
                        if (cts != null && cts.IsCancellationRequested)
                            break;
                        // A table that fails to open or read is logged and skipped, so the other
                        // containers are still read.
                        try { 
                            using (var table = new Table(session, dbid, tableName, OpenTableGrbit.ReadOnly))
                            {
                                IDictionary<string, JET_COLUMNID> columnDictionary = Api.GetColumnDictionary(session, table);
                                Api.MoveBeforeFirst(session, table);
                                while (Api.TryMoveNext(session, table))
                                {
                                    // This break ends only the row loop; the check at the top of
                                    // the table loop stops the scan at the next table.
                                    if (cts != null && cts.IsCancellationRequested)
                                        break;
                                    try
                                    {
                                        var url = Api.RetrieveColumnAsString(session, table, columnDictionary["Url"]);
                                        var accessedTime = Api.RetrieveColumnAsInt64(session, table, columnDictionary["AccessedTime"]);
                                        var entryId = Api.RetrieveColumnAsInt32(session, table, columnDictionary["EntryId"]);
                                        // The current time is the fallback when AccessedTime is
                                        // null. Otherwise the stored 64-bit value is treated as a
                                        // FILETIME and converted to local time.
                                        var dateAdded = DateTime.Now;
                                        if (accessedTime.HasValue)
                                        {
                                            dateAdded = DateTime.FromFileTime(accessedTime.Value);
                                        }
                                        if (url.StartsWith("Visited"))
                                        {
                                            url = url.Substring(url.IndexOf('@') + 1).TrimEnd('\0');
                                            if (url.StartsWith("http"))
                                            {
                                                // The duplicate test is case-sensitive and the first
                                                // table to contain an address wins, so the same site
                                                // found in a later container is not reported again.
                                                if (siteList.Contains(url))
                                                    continue;
                                                // entryId.Value throws when EntryId is null. The
                                                // empty catch below then skips that row silently, as
                                                // it does for any other read failure on a row.
                                                var newrow = new URL(entryId.Value, url, null, dateAdded, 0, null);
                                                siteList.Add(url);
                                                urls.Add(newrow);
                                                // Returning here still disposes the table, session
                                                // and instance through the using blocks, but skips
                                                // the JetCloseDatabase call further down.
                                                if (!OnUrlFound(newrow))
                                                    return false;
                                            }
                                        }
                                    }
                                    catch { }
                                }
                            }
                        } catch (Exception ex) {
                          Logger.Write(ex);
                        }
                    }

                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }
            return true;
        }

        /// <summary>
        /// Deletes, from every history container, each row whose cleaned address equals a checked
        /// entry of urls, then removes the matched entries from urls. Returns the number of rows
        /// deleted, not the number of entries, because one address can have rows in several
        /// containers.
        /// </summary>
        public override int ClearHistory(List<URL> urls, CancellationTokenSource ctsClean)
        {
            var cleaned = 0;
            if (!File.Exists(TempFilePath))
                return 0;
            int pageSize;
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;

            var removeList = new List<URL>();
            using (var instance = new Instance(InstanceName))
            {
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    // The work grows as checked entries times containers times rows, since each
                    // checked entry triggers a full scan of every container.
                    foreach (var item in urls)
                    {
                        Application.DoEvents();
                        Thread.Sleep(1);
                        if (ctsClean != null && ctsClean.IsCancellationRequested)
                            break;

                        // Only entries the user has checked are deleted; unchecked entries stay
                        // both in the database and in urls.
                        if (!item.Checked)
                            continue;
                        // Container names are read again for each entry, so a table emptied or
                        // dropped earlier in the loop is simply rescanned or fails to open and is
                        // logged.
                        var tableNames = GetContainerNames(session, dbid);
                        foreach (var tableName in tableNames)
                        {
                            try
                            {
                                Application.DoEvents();
                                Thread.Sleep(1);
                                if (ctsClean != null && ctsClean.IsCancellationRequested)
                                    break;
                                // Updatable is needed for JetDelete. An open failure lands in the
                                // catch below and only that table is skipped.
                                using (var table = new Table(session, dbid, tableName, OpenTableGrbit.Updatable))
                                {
                                    IDictionary<string, JET_COLUMNID> columnDictionary =
                                        Api.GetColumnDictionary(session, table);
                                    Api.MoveBeforeFirst(session, table);
                                    while (Api.TryMoveNext(session, table))
                                    {
                                        try
                                        {
                                            var sitevisited = Api.RetrieveColumnAsString(session, table, columnDictionary["Url"]);
                                            if (sitevisited.StartsWith("Visited"))
                                            {
                                                sitevisited = sitevisited.Substring(sitevisited.IndexOf("@") + 1).TrimEnd('\0');
                                                if (sitevisited.StartsWith("http"))
                                                {
                                                    // Matching here ignores case, unlike the
                                                    // case-sensitive duplicate test in GetHistory, so
                                                    // one entry can delete rows that differ only in
                                                    // letter case.
                                                    if (string.Equals(sitevisited, item.Url,
                                                        StringComparison.InvariantCultureIgnoreCase))
                                                    {
                                                        Api.JetDelete(session, table);
                                                        // The entry is added once per deleted row, so
                                                        // removeList can hold the same entry several times;
                                                        // the extra List.Remove calls just return false.
                                                        removeList.Add(item);
                                                        cleaned++;
                                                    }
                                                }
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("Edge.ClearHistory(): Error reading table: " + tableName, ex.Message);
                            }
                        }
                    }
                    // Entries are removed after all loops finish because changing urls while the
                    // outer foreach enumerates it would throw.
                    foreach (URL url in removeList) {
                        urls.Remove(url);
                    }
                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }
            return cleaned;
        }

        /// <summary>
        /// Asks the credential manager to remove each checked login, then drops those logins from
        /// the list and returns their count. The count reflects attempts made before cancellation,
        /// because the return value of RemoveWebCredential is not read.
        /// </summary>
        public override int RemoveLogins(List<Login> logins, CancellationTokenSource ctsClean)
        {
            var removeLogins = new List<Login>();
            using (var cm = new WebCredentialManager()) {
                foreach (Login login in logins)
                {
                    Application.DoEvents();
                    Thread.Sleep(1);
                    if (ctsClean != null && ctsClean.IsCancellationRequested)
                        break;
                    if (!login.Checked)
                        continue;
                    cm.RemoveWebCredential(login.Url, login.UserName, ctsClean, false); 
                    removeLogins.Add(login);
                }
            }
            // Removal is deferred until after the loop because List.Remove inside the foreach over
            // the same list would invalidate the enumerator.
            foreach (Login mylogin in removeLogins)
            {
                logins.Remove(mylogin);
            }
            return removeLogins.Count;
        }

        /// <summary>
        /// Drops every history container table outright instead of deleting rows, so afterwards no
        /// history rows remain in those tables. The Containers table itself is left as it was.
        /// </summary>
        public override void ClearAllHistory(CancellationTokenSource ctsClean)
        {
            if (!File.Exists(TempFilePath))
                return;
            int pageSize;
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;

            using (var instance = new Instance(InstanceName))
            {
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    var tableNames = GetContainerNames(session, dbid);
                    foreach (var tableName in tableNames)
                    {
                        Application.DoEvents();
                        Thread.Sleep(1);
                        if (ctsClean != null && ctsClean.IsCancellationRequested)
                            break;
                        try
                        {
                            // A table that cannot be dropped, for example one that is already
                            // gone, is logged and the rest are still attempted.
                            Api.JetDeleteTable(session, dbid, tableName);
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Edge.ClearAllHistory(): Error deleting table: " + tableName, ex.Message);
                        }
                    }
                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }
        }

        public override void RemoveAllLogins(CancellationTokenSource ctsClean)
        {
            // Unlike RemoveLogins, no URL or user name is passed and the last argument is true;
            // the manager is disposed when the call returns.
            using (var cm = new WebCredentialManager()) {
                cm.RemoveWebCredential(null, null, ctsClean, true); // remove all logins
            }
        }

        /// <summary>
        /// Deletes history rows matching itemsToRemove under two rules, and stops at the first
        /// matching item so each row is deleted at most once. It takes no cancellation token, and
        /// unlike the other history methods it does not skip non-http addresses.
        /// </summary>
        public override void RemoveFromHistory(List<URL> itemsToRemove)
        {
            if (!File.Exists(TempFilePath))
                return;
            int pageSize;
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;

            using (var instance = new Instance(InstanceName))
            {
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    var tableNames = GetContainerNames(session, dbid);
                    foreach (var tableName in tableNames)
                    {
                        try
                        {
                            using (var table = new Table(session, dbid, tableName, OpenTableGrbit.Updatable))
                            {
                                IDictionary<string, JET_COLUMNID> columnDictionary =
                                    Api.GetColumnDictionary(session, table);
                                Api.MoveBeforeFirst(session, table);
                                while (Api.TryMoveNext(session, table))
                                {
                                    try
                                    {
                                        var url = Api.RetrieveColumnAsString(session, table, columnDictionary["Url"]);
                                        // Null values and rows not starting with "Visited" are
                                        // skipped here, before the '@' split that would otherwise
                                        // throw or produce nonsense.
                                        if (url == null || !url.StartsWith("Visited"))
                                            continue;
                                        url = url.Substring(url.IndexOf('@') + 1).TrimEnd('\0');
                                        foreach (URL item in itemsToRemove)
                                        {
                                            if (!item.Checked && url.Contains(item.Url))
                                            {
                                                Api.JetDelete(session, table);
                                                break;
                                            }
                                            // A checked item needs an exact match, compared
                                            // without regard to case, after both sides pass
                                            // through StringExtensions.TrimUrl.
                                            var trimmedUrl = StringExtensions.TrimUrl(url);
                                            var trimmedItemUrl = StringExtensions.TrimUrl(item.Url);
                                            if (item.Checked && string.Equals(trimmedUrl, trimmedItemUrl, StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                Api.JetDelete(session, table);
                                                break;
                                            }
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Edge.RemoveFromHistory(): Error reading table: " + tableName, ex.Message);
                        }
                    }
                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }
        }

        /// <summary>
        /// Returns every directory below roamingDataPath at any depth, but not roamingDataPath
        /// itself, so files lying directly in a DOMStore root are never scanned. An access error
        /// during the recursive search propagates to the caller.
        /// </summary>
        private static List<string> EnumerateAllFolders(string roamingDataPath)
         {
            var subFolders = new List<string>();
            var directories = Directory.GetDirectories(roamingDataPath, "*.*", SearchOption.AllDirectories);
            foreach (string subFolder in directories)
            {
                if (subFolder != null)
                    subFolders.Add(subFolder);
            }
            return subFolders;
        }

        /// <summary>
        /// Collects at most one CookieInfo per file from every cookie folder, reporting each
        /// through OnCookieFound. Files outside DOMStore paths are parsed as text records; DOMStore
        /// files go to ReadCookiesXml. Returns false only when the callback asks to stop.
        /// </summary>
        public override bool GetCookies(out List<CookieInfo> cookies, CancellationTokenSource cts)
        {
            cookies = new List<CookieInfo>();
            foreach (string ieCookiesFolder in GetCookiesFolders()) {
                if (cts != null && cts.IsCancellationRequested)
                    break;
                if (!Directory.Exists(ieCookiesFolder))
                    continue;
                var cookieFiles = Directory.GetFiles(ieCookiesFolder, "*.cookie");
                var textFiles = Directory.GetFiles(ieCookiesFolder, "*.txt");
                var xmlFiles = Directory.GetFiles(ieCookiesFolder, "*.xml");
                var aFiles = new List<string>();
                aFiles.AddRange(cookieFiles);
                aFiles.AddRange(textFiles);
                aFiles.AddRange(xmlFiles);
                foreach (var fileName in aFiles)
                {
                    if (cts != null && cts.IsCancellationRequested)
                        break;
                    if (!File.Exists(fileName))
                        continue;
                    // The path test decides the format. Cookie folders hold line-based text
                    // records, while anything under a DOMStore root is treated as XML.
                    if (!fileName.Contains("DOMStore")) {
                        using (var reader = new StreamReader(fileName)) {
                            while (!reader.EndOfStream) {
                                if (cts != null && cts.IsCancellationRequested)
                                    break;
                                // A text record is read as three lines: name, value and address.
                                // Running out of lines yields nulls rather than an exception.
                                string name = reader.ReadLine();
                                string data = reader.ReadLine();
                                if (!string.IsNullOrWhiteSpace(data))
                                {
                                    // The value is cleaned of characters that XML forbids and then
                                    // escaped, so it can later be stored in XML without breaking
                                    // it.
                                    data = data.CleanInvalidXmlChars().EscapeXml();
                                }
                                string url = reader.ReadLine();
                                // Drops the address line's final character. For example, "a.test/"
                                // becomes "a.test".
                                if (url != null) url = url.Substring(0, url.Length - 1);
                                // Once a file has an entry, its later records are still read three
                                // lines at a time but are not added, so each file contributes only
                                // its first record.
                                if (cookies.All(ite => ite.DatabasePath != fileName))
                                {
                                    var cookieRow = new CookieInfo(fileName, url, name, data,
                                        Browsers.Edge, fileName);
                                    cookies.Add(cookieRow);
                                    if (OnCookieFound(cookieRow))
                                    {
                                        // After a reported cookie, lines are skipped up to and
                                        // including the "*" terminator, so the next read starts at
                                        // the following record.
                                        while (reader.ReadLine() != "*")
                                        {
                                            if (reader.EndOfStream)
                                                break;
                                            if (cts != null && cts.IsCancellationRequested)
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        // A false from OnCookieFound ends the whole enumeration
                                        // immediately; the reader is disposed and the cookies
                                        // collected so far remain in the list.
                                        return false;
                                    }
                                }
                            }
                        }
                        continue;
                    }
                    // Results from ReadCookiesXml go straight into cookies without passing through
                    // OnCookieFound.
                    ReadCookiesXml(fileName, cookies);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds at most one entry for the file to cookies, whether it parses as XML or not, and
        /// always returns true. The entry's host comes from the file name. Name and value come from
        /// the first element attribute called "name" and the attribute right after it.
        /// </summary>
        public static bool ReadCookiesXml(string fileName, List<CookieInfo> cookies)
        {
            bool XmlLoaded = true;
            string name = string.Empty;
            string data = string.Empty;
            XDocument _xmlFile = null;
            try {
                _xmlFile = XDocument.Load(fileName);
            } catch (XmlException ex) {
                XmlLoaded = false;
                Logger.Write("Not a valid Xml file. Load as file", ex.Message);
                // If the file is not valid XML, a file-only entry with empty name and value is
                // added instead. The else branch below then calls AddCookieAsFile again, which
                // finds the entry already present and adds nothing.
                AddCookieAsFile(fileName, cookies, name, data);
            } catch (Exception ex) {
                XmlLoaded = false;
                Logger.Write("Unable to load Xml file: ", ex.Message);
                AddCookieAsFile(fileName, cookies, name, data);
            }
            try {
                // A document with no root element or no child elements also falls through to a
                // file-only entry.
                if (_xmlFile != null && XmlLoaded && _xmlFile.Root != null && _xmlFile.Root.HasElements) // cookies recovery
                {
                    // name from file name ex: example[1].cookie
                    foreach (XElement xmlElement1 in _xmlFile.Root.Elements()) {
                        IEnumerable<XAttribute> xAttributes = xmlElement1.Attributes();
                        var filled = new List<bool>();
                        filled.Clear();
                        foreach (XAttribute xmlAttribute in xAttributes) {
                            var attributeName = xmlAttribute.Name.LocalName;
                            var attributeValue = xmlAttribute.Value;
                            if (attributeName.Equals("name")) {
                                name = attributeValue;
                                // The value is taken from the attribute that follows "name". When
                                // "name" is the last attribute, NextAttribute is null, the
                                // exception reaches the outer catch, and the file falls back to a
                                // file-only entry.
                                data = xmlAttribute.NextAttribute.Value;
                            }
                            // Two flags are appended for each attribute visited, so the test below
                            // passes as soon as either name or data is non-blank, even before any
                            // "name" attribute has been seen.
                            filled.Add(!string.IsNullOrWhiteSpace(name));
                            filled.Add(!string.IsNullOrWhiteSpace(data));
                            if (filled.Count(v => v) != 0) {
                                var shortName = Path.GetFileName(fileName);
                                if (!string.IsNullOrWhiteSpace(shortName)) {
                                    var baseName = Path.GetFileNameWithoutExtension(shortName);
                                    if (!string.IsNullOrWhiteSpace(baseName) && baseName.Length > 3) {
                                        // Trims three characters from the base name. For example,
                                        // "example[1].cookie" gives base name "example[1]" (10
                                        // characters) and host "example" (7 characters). A base
                                        // name of three characters or fewer yields no entry.
                                        var host = baseName.Substring(0, baseName.Length - 3);
                                        if (!string.IsNullOrWhiteSpace(host)) {
                                            // Only the first qualifying attribute adds a row.
                                            // Later elements in the same file fail this test, so
                                            // their cookies are not listed separately.
                                            if (cookies.All(ite => ite.DatabasePath != fileName)) {
                                                var cookieRow = new CookieInfo(fileName, host, name, data,
                                                    Browsers.Edge, fileName);
                                                cookies.Add(cookieRow);
                                        
                                                // The name, data and flags are reset only after a
                                                // row is added, so values from one element carry
                                                // into the next while nothing has been added.
                                                filled.Clear();
                                                name = string.Empty;
                                                data = string.Empty;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }

                } else {
                    AddCookieAsFile(fileName, cookies, name, data);
                }
            } catch (Exception ex) {
                Logger.Write("ReadCookiesXml: ", ex.Message);
                // Any failure while walking the elements, such as a null NextAttribute, falls back
                // to a file-only entry, so a readable but odd file is still listed once.
                AddCookieAsFile(fileName, cookies, name, data);
            }
            return true;
        }

        /// <summary>
        /// Adds a CookieInfo keyed on fileName, with the host taken from the file name, unless one
        /// already exists for that file. Every path returns true, including swallowed exceptions,
        /// so callers cannot tell whether a row was added.
        /// </summary>
        private static bool AddCookieAsFile(string fileName, List<CookieInfo> cookies, string name, string value) {
            try {
                var shortName = Path.GetFileName(fileName);
                if (string.IsNullOrWhiteSpace(shortName)) {
                    return true;
                }
                var baseName = Path.GetFileNameWithoutExtension(shortName);
                if (string.IsNullOrWhiteSpace(baseName)) {
                    return true;
                }
                if (baseName.Length <= 3) {
                    return true;
                }
                // Same host rule as ReadCookiesXml. For example, "site[2].xml" gives base name
                // "site[2]" and host "site". Base names of three characters or fewer are skipped
                // by the guard above.
                var host = baseName.Substring(0, baseName.Length - 3);
                if (string.IsNullOrWhiteSpace(host)) {
                    return true;
                }
                if (!cookies.All(ite => ite.DatabasePath != fileName)) {
                    return true;
                }
            
                var cookieRow = new CookieInfo(fileName, host, name, value,
                    Browsers.Edge, fileName);
                cookies.Add(cookieRow);
            } catch (Exception) {
            }  
            return true;
        }

        /// <summary>
        /// Builds a fresh list on every call: twelve fixed folders, then all subfolders of each
        /// DOMStore root that exists. Folders in the list need not exist; callers check each one
        /// with Directory.Exists.
        /// </summary>
        private List<string> GetCookiesFolders()
        {
            List<string> folderCookies = new List<string>(new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!001\MicrosoftEdge\Cookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!002\MicrosoftEdge\Cookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!003\MicrosoftEdge\Cookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!004\MicrosoftEdge\Cookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!005\MicrosoftEdge\Cookies",

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!001\INetCookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!002\INetCookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!003\INetCookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!004\INetCookies",
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\#!005\INetCookies",

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\MicrosoftEdge\Cookies",

                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Packages\Microsoft.MicrosoftEdge_8wekyb3d8bbwe\AC\INetCookies"
            });
            List<string> newIeCookiesFolder = new List<string>();
            newIeCookiesFolder.Clear();
            // An error while enumerating one DOMStore root, such as an access denial, ends the
            // loop over roots. Folders gathered before it are still returned.
            try {
                foreach (string path in NewEdgeFolders) {
                    if (!Directory.Exists(path))
                        continue;
                    newIeCookiesFolder = EnumerateAllFolders(path);
                    if (newIeCookiesFolder != null)
                    {
                        foreach (string subFolder in newIeCookiesFolder)
                        {
                            try
                            {
                                if (subFolder != null)
                                    folderCookies.Add(subFolder);
                            }
                            catch (Exception ex)
                            {
                                Logger.Write("Edge.GetCookies(): Error adding cookie: " + ex.Message, ex.StackTrace);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Edge.GetCookies(): Error resolving cookies: " + ex.Message, ex.StackTrace);
            }
            // The result is never null, since folderCookies is created at the start and returned
            // on every path.
            return folderCookies;
        }

        /// <summary>
        /// Counts http(s) rows with the "Visited" prefix across all history containers. It does not
        /// remove duplicates, so it can exceed the number of entries GetHistory returns for the
        /// same file.
        /// </summary>
        public override int GetHistoryCount()
        {
            var count = 0;

            if (!File.Exists(TempFilePath))
                return 0;

            int pageSize;
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;

            using (var instance = new Instance(InstanceName))
            {
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    var tableNames = GetContainerNames(session, dbid);
                    foreach (var tableName in tableNames)
                    {
                        try
                        {
                            // The table is opened Updatable although rows are only read. An open
                            // failure is logged and the count continues with the next container.
                            using (var table = new Table(session, dbid, tableName, OpenTableGrbit.Updatable))
                            {
                                IDictionary<string, JET_COLUMNID> columnDictionary =
                                    Api.GetColumnDictionary(session, table);
                                Api.MoveBeforeFirst(session, table);
                                while (Api.TryMoveNext(session, table))
                                {
                                    try
                                    {
                                        var url = Api.RetrieveColumnAsString(session, table, columnDictionary["Url"]);
                                        if (url.StartsWith("Visited"))
                                        {
                                            url = url.Substring(url.IndexOf("@") + 1).TrimEnd('\0');
                                            if (url.StartsWith("http"))
                                                count++;
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write("Edge.GetHistoryCount(): Error reading table: " + tableName, ex.Message);
                        }
                    }
                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }
            return count;
        }

        /// <summary>
        /// Counts only .xml files, adding CountCharacters('*') for each file's full text. .cookie
        /// and .txt files are ignored, so the total may differ from the number of entries
        /// GetCookies returns.
        /// </summary>
        public override int GetCookiesCount()
        {
            var foldersCookies = GetCookiesFolders();
            var count = 0;
            foreach (string ieCookiesFolder in foldersCookies)
            {
                if (!Directory.Exists(ieCookiesFolder))
                    continue;
                var xmlFiles = Directory.GetFiles(ieCookiesFolder, "*.xml");
                foreach (string xmlFile in xmlFiles)
                {
                    if (File.Exists(xmlFile))
                    {
                        var html = File.ReadAllText(xmlFile);
                        count += html.CountCharacters('*');
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// The credential manager supplies the count and is disposed as soon as it returns.
        /// </summary>
        public override int GetLoginCount()
        {
            using (var cm = new WebCredentialManager()) {
                return cm.GetWebCredentialsCount();
            }
        }

        public override int ReplaceInHistory(List<URL> urlList)
        {
            if (!File.Exists(TempFilePath))
                return 0;
            int pageSize;
            Api.JetGetDatabaseFileInfo(TempFilePath, out pageSize, JET_DbInfo.PageSize);
            SystemParameters.DatabasePageSize = pageSize;
            var count = 0;

            using (var instance = new Instance(InstanceName))
            {
                var instanceParameters = new InstanceParameters(instance)
                {
                    Recovery = false,
                    CircularLog = true
                };
                instance.Init();

                using (var session = new Session(instance))
                {
                    Api.JetAttachDatabase(session, TempFilePath, AttachDatabaseGrbit.None);
                    JET_DBID dbid;
                    Api.JetOpenDatabase(session, TempFilePath, null, out dbid, OpenDatabaseGrbit.Exclusive);
                    var tableNames = GetContainerNames(session, dbid);
                    foreach (var tableName in tableNames)
                    {
                        try
                        {
                            using (var table = new Table(session, dbid, tableName, OpenTableGrbit.Updatable))
                            {
                                IDictionary<string, JET_COLUMNID> columnDictionary = Api.GetColumnDictionary(session, table);
                                Api.MoveBeforeFirst(session, table);
                                while (Api.TryMoveNext(session, table))
                                {
                                    try
                                    {
                                        var oldUrl = Api.RetrieveColumnAsString(session, table, columnDictionary["Url"]);
                                        if (oldUrl == null || !oldUrl.StartsWith("Visited"))
                                            continue;
                                        int index = oldUrl.IndexOf('@') - oldUrl.IndexOf(' ') -1;
                                        var profile = oldUrl.Substring(oldUrl.IndexOf(' ') + 1, index);
                                        oldUrl = oldUrl.Substring(oldUrl.IndexOf('@') + 1).TrimEnd('\0');
                                        foreach (URL url in urlList)
                                        {
                                            // An entry without '|' makes IndexOf return -1 and
                                            // Substring throw. The row-level catch logs it, and
                                            // the remaining entries are not checked against that
                                            // row.
                                            var replaceUrl = url.Url.Substring(0, url.Url.IndexOf('|'));
                                            var profileUrl = url.Url.Substring(url.Url.IndexOf('|') + 1);
                                            // oldUrl is not updated after a rewrite, so if several
                                            // entries share the same "old" part each one rewrites
                                            // the row; the last wins and each adds to the count.
                                            if (string.Equals(replaceUrl, oldUrl, StringComparison.InvariantCultureIgnoreCase))
                                            {
                                                // Each rewrite runs in its own transaction: prepare
                                                // a replace, set the column, update, then commit, so
                                                // every replaced row is committed on its own.
                                                Api.JetBeginTransaction(session);
                                                Api.JetPrepareUpdate(session, table, JET_prep.Replace);
                                                // The new value is written as UTF-16 without the
                                                // trailing NUL characters the old value may have
                                                // had.
                                                var newUrl = $"Visited: {profile}@{profileUrl}";
                                                Api.SetColumn(session, table, columnDictionary["Url"], newUrl, Encoding.Unicode);
                                                Api.JetUpdate(session, table);
                                                Api.JetCommitTransaction(session, CommitTransactionGrbit.None);
                                                OnUrlReplaced(url);
                                                count++;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Write(ex);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Write(ex);
                        }
                    }
                    Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
                }
            }

            return count;
        }

        /// <summary>
        /// Counts the entries for which FileOperation.SilentDelete reports success on the entry's
        /// Id. The cookies list itself is left unchanged.
        /// </summary>
        public override int RemoveCookies(List<CookieInfo> cookies)
        {
            var removed = 0;
            foreach (var cookieInfo in cookies)
            {
                if (FileOperation.SilentDelete(cookieInfo.Id))
                    removed++;
            }
            return removed;
        }

        public override List<string> GetFormDataValues(string fieldName)
        {
            // Form data is fetched through the same CryptoAPI helper used for the older browser's
            // form history; fieldName is passed through as given.
            return CryptoTools.CryptoAPI.GetIEFormDataValues(fieldName);
        }


        public override bool GetProfiles(out List<BrowserProfile> profiles, CancellationTokenSource cts)
        {
            throw new NotImplementedException();
        }

        public override void DeleteProfile(BrowserProfile profile)
        {
            throw new NotImplementedException();
        }

        public override void DeleteAllProfiles(CancellationTokenSource ctsClean)
        {
            throw new NotImplementedException();
        }

        public override int GetProfileCount()
        {
            throw new NotImplementedException();
        }

        public override string ToString()
        {
            return "Microsoft Edge";
        }

        public override Browsers BrowserType => Browsers.Edge;
        
        public override void SaveSession(string destinationFolder, string fileName) {
        }

        public override List<CookieInfo> SaveCookies(string destinationFolder)
        {
            // SaveCookies, ReadCookies and ResetCookies all use this one file name inside
            // destinationFolder, so they operate on the same file.
            string cookiesFile = Path.Combine(destinationFolder, "egcookies.txt");
            return SaveCookies(this, cookiesFile);
        }

        public override List<CookieInfo> ReadCookies(string destinationFolder)
        {
            string cookiesFile = Path.Combine(destinationFolder, "egcookies.txt");
            return ReadCookies(this, cookiesFile);
        }

        public override void ResetCookies(string destinationFolder)
        {
            // File.Delete does nothing when the file is absent, but it throws when
            // destinationFolder itself does not exist.
            File.Delete(Path.Combine(destinationFolder, "egcookies.txt"));
        }
    }
}
