/*
 * Keeps a vault of files and folders. Each added file is hashed with MD5 and encrypted through
 * FileCrypto into a GUID-named file in the destination folder, with the item's serialized record
 * embedded, and then the original is deleted. Folders become a tree of item records, where a
 * child's RootDirectory holds its parent's QuarantinePath. The in-memory _items list holds these
 * records and is written to metadata/items.bin as length-prefixed records after most changes;
 * TryLoadFromMetadata or Load rebuilds it. Items can be restored by decrypting them back to
 * OriginalPath, exported to a password-protected zip, or imported from such a zip with fresh GUID
 * names, while WorkingDirectory and the DirectoryPaths stack decide which records are Visible
 * during browsing.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Util.CryptoTools;

namespace Util.QuarantineFiles
{
    /// <summary>
    /// Enumerating yields the live _items list, and Dispose deletes unreferenced vault files rather
    /// than releasing handles.
    /// </summary>
    public class QuarantineFiles : IEnumerable<QuarantineItem>, IDisposable
    {
        /// <summary>
        /// When true, RestoreFromQuarantine moves any existing file at the target path to a
        /// numbered name before writing, instead of overwriting it.
        /// </summary>
        public bool fromUninstall;

        /// <summary>
        /// Vault root, set by Load or TryLoadFromMetadata; every GUID-named encrypted file, the
        /// metadata folder and editing copies are placed directly inside it.
        /// </summary>
        private string _destinationFolder;
        /// <summary>
        /// Holds both file and folder records; files inside a quarantined folder have Visible false
        /// and a RootDirectory equal to their folder's QuarantinePath.
        /// </summary>
        private List<QuarantineItem> _items = new List<QuarantineItem>();
        /// <summary>
        /// Always the vault path plus "metadata"; Load compares subdirectories against this exact
        /// string to skip it.
        /// </summary>
        private string _metadataFolder;
        private QuarantineCategories _categories;

        /// <summary>
        /// The same value is passed to every FileCrypto encrypt and decrypt call in this class and
        /// set as the zip password on export and import.
        /// </summary>
        public static readonly string Salt = "SALT_PLACEHOLDER";
        private const string MetadataFileName = "items.bin";
        /// <summary>
        /// 128 KiB buffer used when copying data into and out of zip entries.
        /// </summary>
        private const int BUFFER_SIZE = 131072;
        /// <summary>
        /// Inserted before the extension by NextAvailableFilename, and {0} later takes the counter,
        /// so "a.txt" becomes the pattern "a ({0}).txt".
        /// </summary>
        private static string numberPattern = " ({0})";
        /// <summary>
        /// Set true by Load and by a successful TryLoadFromMetadata, and false at the start of
        /// LoadAsync or when reading the metadata throws.
        /// </summary>
        public bool IsLoaded { get; private set; }
        /// <summary>
        /// Holds a single handler, replaced rather than added to by SetOnLoadEvent, and raised only
        /// by LoadAsync's completion callback.
        /// </summary>
        private event Action LoadCompleted;

        /// <summary>
        /// Categories must exist before UpdateTotalsCounters, which iterates them, and the metadata
        /// load runs first so the counts reflect loaded items. Setting WorkingDirectory last marks
        /// only items whose RootDirectory equals the vault root as Visible. If no items.bin exists,
        /// _items stays empty and the folder is not scanned.
        /// </summary>
        public QuarantineFiles(string destinationFolder, string defaultCategory, string folderType, string folderContent)
        {
            FolderType = folderType;
            FolderContent = folderContent;

            _categories = new QuarantineCategories(destinationFolder, defaultCategory);
            TryLoadFromMetadata(destinationFolder);
            UpdateTotalsCounters();

            WorkingDirectory = destinationFolder;
        }

        private string _workingDir;

        /// <summary>
        /// The setter recomputes Visible for every item by exact string equality with
        /// RootDirectory. For example, with value vault\G1, an item whose RootDirectory is vault\G1
        /// becomes visible, but one with RootDirectory vault\G1\G2 does not.
        /// </summary>
        public string WorkingDirectory
        {
            get => _workingDir;
            set
            {
                _workingDir = value;
                foreach (var item in _items)
                {
                    item.Visible = item.RootDirectory == value;
                }
            }
        }


        /// <summary>
        /// Add and AddFolder check this before touching anything, and an excluded path is returned
        /// in skipped.
        /// </summary>
        public QuarantineExclusion exclusion = new QuarantineExclusion();

        /// <summary>
        /// Type label given to folder records, both those created by AddFolder and directories
        /// found by Load; FolderContent labels the files stored inside a quarantined folder.
        /// </summary>
        private string FolderType;
        private string FolderContent;

        /// <summary>
        /// Navigation depth, where 0 is the vault root; MoveDirectoryDown and MoveDirectoryUp keep
        /// it in step with DirectoryPaths, and new items get Visible = (DirectoryLevel == 0).
        /// </summary>
        public int DirectoryLevel = 0;
        /// <summary>
        /// Stack of earlier WorkingDirectory values, with the most recent at the end.
        /// </summary>
        public List<string> DirectoryPaths = new List<string>();

        /// <summary>
        /// Must follow a MoveDirectoryDown; with an empty stack the index is -1 and the list
        /// indexer throws ArgumentOutOfRangeException after DirectoryLevel has already been
        /// decremented.
        /// </summary>
        public void MoveDirectoryUp()
        {
            DirectoryLevel--;
            var index = DirectoryPaths.Count - 1;
            WorkingDirectory = DirectoryPaths[index];
            DirectoryPaths.RemoveAt(index);
        }

        /// <summary>
        /// Pushes the current directory before switching so MoveDirectoryUp can return to it.
        /// </summary>
        public void MoveDirectoryDown(string path)
        {
            DirectoryLevel++;
            DirectoryPaths.Add(WorkingDirectory);
            WorkingDirectory = path;
        }

        /// <summary>
        /// Leaves _categories, _destinationFolder and WorkingDirectory unset, so members that read
        /// categories or vault paths need the other constructor or a load first.
        /// </summary>
        public QuarantineFiles()
        {
        }

        /// <summary>
        /// Replaces any handler set earlier.
        /// </summary>
        public void SetOnLoadEvent(Action loadCompleted)
        {
            LoadCompleted = loadCompleted;
        }

        /// <summary>
        /// Rebuilds the list by scanning the vault instead of reading items.bin. A top-level file
        /// becomes an item only if its embedded header deserializes, and each subdirectory other
        /// than metadata becomes a folder-typed record in category 0 with only its name set. Totals
        /// are zeroed first and then incremented here for every item, folders included, whereas
        /// UpdateTotalsCounters counts only files. The method ends by rewriting items.bin from the
        /// rebuilt list.
        /// </summary>
        public void Load(string destinationFolder)
        {
            _destinationFolder = destinationFolder;
            _metadataFolder = Path.Combine(_destinationFolder, "metadata");
            _items.Clear();
            UpdateTotalsCounters();

            // Only top-level files are examined; files inside subfolders are not turned into
            // items.
            foreach (string file in Directory.GetFiles(destinationFolder))
            {
                // GetHeader returns null for missing, unreadable or unparsable files, so those
                // fail the pattern test and are ignored.
                object header = GetHeader(file);
                if (header is QuarantineItem item)
                {
                    // Category is used as a position in _categories.List; a value past its end
                    // throws and stops the scan.
                    _categories.List[item.Category].total++;
                    _items.Add(item);
                }
            }

            foreach (string directory in Directory.GetDirectories(destinationFolder))
            {
                if (directory != _metadataFolder)
                {
                    // Directory entries get no OriginalPath, QuarantinePath or RealFilePath, only
                    // a name, the folder type and category 0.
                    QuarantineItem item = new QuarantineItem()
                    {
                        OriginalName = Path.GetFileName(directory),
                        Type = FolderType,
                        OriginalSize = 0,
                        Category = 0
                    };
                    _categories.List[item.Category].total++;
                    _items.Add(item);
                }
            }

            // Persisting here lets the next TryLoadFromMetadata read the rebuilt list.
            SerializeItems();
            IsLoaded = true;
        }

        /// <summary>
        /// Reads items.bin as a run of [Int32 length][record bytes] entries written by
        /// SerializeItems. The vault and metadata paths are set even when this returns false, so a
        /// later SerializeItems writes to the right place. A missing file returns false and leaves
        /// _items untouched, while a failure to open or read returns false and sets IsLoaded false.
        /// </summary>
        public bool TryLoadFromMetadata(string destinationFolder)
        {
            try
            {
                //initial config
                _destinationFolder = destinationFolder;
                _metadataFolder = Path.Combine(_destinationFolder, "metadata");

                string metadataPath = Path.Combine(_metadataFolder, MetadataFileName);

                //check for file
                if (!File.Exists(metadataPath))
                {
                    return false;
                }

                var quarantinedItems = new List<QuarantineItem>();

                using (FileStream fileStream = File.Open(metadataPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (BinaryReader binReader = new BinaryReader(fileStream))
                {
                    // The loop stops at the first entry that cannot be read or deserialized, and
                    // all entries read before it are kept.
                    while (true)
                    {
                        try
                        {
                            // At end of file ReadInt32 throws EndOfStreamException, and the catch
                            // below turns that into the normal exit.
                            int itemLength = binReader.ReadInt32();
                            byte[] itemBytes = binReader.ReadBytes(itemLength);
                            quarantinedItems.Add(QuarantineItem.Deserialize(itemBytes));
                        }
                        catch
                        {
                            break;
                        }
                    }
                }

                // Replaces the list rather than merging, so any items held before are discarded.
                _items = quarantinedItems;
                IsLoaded = true;
                return true;
            }
            catch
            {
                IsLoaded = false;
            }

            return false;
        }

        /// <summary>
        /// Overwrites items.bin with every current item as a 4-byte little-endian length from
        /// BinaryWriter followed by the record bytes, which is the format TryLoadFromMetadata and
        /// ExtractZip read back. Any IO failure is caught and returns false; callers in this class
        /// ignore the result.
        /// </summary>
        public bool SerializeItems()
        {
            try
            {
                // Created on demand so the first save after a fresh vault succeeds.
                if (!Directory.Exists(_metadataFolder))
                {
                    Directory.CreateDirectory(_metadataFolder);
                }

                using (FileStream fileStream = File.Create(Path.Combine(_metadataFolder, MetadataFileName)))
                using (BinaryWriter binWriter = new BinaryWriter(fileStream))
                {
                    foreach (var item in _items)
                    {
                        byte[] bytes = item.Serialize();
                        binWriter.Write(bytes.Length);
                        binWriter.Write(bytes);
                    }
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs Load on a thread-pool thread through delegate BeginInvoke, which works only on .NET
        /// Framework, and OnLoadCompleted then runs on that worker thread, not the caller's.
        /// </summary>
        public void LoadAsync(string destinationFolder)
        {
            IsLoaded = false;
            Action<string> action = Load;
            action.BeginInvoke(destinationFolder, OnLoadCompleted, null);
        }

        /// <summary>
        /// EndInvoke rethrows any exception from Load on the worker thread, and in that case
        /// LoadCompleted is not raised.
        /// </summary>
        private void OnLoadCompleted(IAsyncResult result)
        {
            ((Action<string>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
            LoadCompleted?.Invoke();
        }

        public List<QuarantineItem> Items => _items;
        public QuarantineCategories Categories => _categories;

        /// <summary>
        /// One past the Id of the category GetLast returns; for example, a last Id of 4 gives 5.
        /// </summary>
        public int GetNextCategoryIndex => _categories.GetLast().Id + 1;

        /// <summary>
        /// Returns the record embedded at the start of an encrypted vault file, or null when the
        /// file is missing, too short or fails to open or parse.
        /// </summary>
        private object GetHeader(string quarantinedFile)
        {
            if (!File.Exists(quarantinedFile))
            {
                return null;
            }

            try
            {
                using (FileStream fr = new FileStream(quarantinedFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    return GetFromHeader(fr);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Quarantines one file. The MD5 and the record are built before encryption because the
        /// serialized record goes into FIleEncrypt and is stored in the output, where GetHeader
        /// reads it back. The original is deleted only after encryption returns, and the item is
        /// added and items.bin rewritten only after that. Excluded, missing or unopenable files are
        /// listed in skipped, and other exceptions are only logged.
        /// </summary>
        public void Add(FileStatusData data, int categoryIndex, ProgressDelegate callback, out List<string> skipped)
        {
            skipped = new System.Collections.Generic.List<string>();
            var file = data.FileDetails.Name;

            if (exclusion.IsExcluded(file))
            {
                skipped.Add(file);
                return;
            }

            try
            {
                if (!File.Exists(file))
                {
                    skipped.Add(file);
                    return;
                }

                // The whole file is read once here for the hash and again later by the encryption.
                byte[] hash = null;
                using (MD5 md5 = MD5.Create())
                using (FileStream inFile = File.OpenRead(file))
                {
                    hash = md5.ComputeHash(inFile);
                }

                // GUID name with no extension; for top-level files QuarantinePath and RealFilePath
                // are the same path, unlike files stored inside folders.
                var fileInfo = new FileInfo(file);
                //unique quarantine name
                var quarantinePath = _destinationFolder + "\\" + Guid.NewGuid().ToString();

                QuarantineItem item = new QuarantineItem()
                {
                    OriginalName = fileInfo.Name,
                    OriginalPath = fileInfo.FullName,
                    OriginalSize = fileInfo.Length,
                    QuarantinePath = quarantinePath,
                    RealFilePath = quarantinePath,
                    Type = data.FileDetails.Type,
                    DateAdded = DateTime.Now.ToBinary(),
                    Md5 = BitConverter.ToString(hash),
                    Category = categoryIndex,
                    Option = data.FileDetails.Option,
                    RootDirectory = _destinationFolder,
                    Visible = DirectoryLevel == 0
                };

                try
                {
                    // Opening for ReadWrite with FileShare.Read fails while another process holds
                    // the file open for writing, and that failure is what sends a locked file to
                    // skipped.
                    using (var inFile = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                    using (var outFile = new FileStream(quarantinePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (FileCrypto fileCrypto = new CryptoTools.FileCrypto())
                        {
                            fileCrypto.FIleEncrypt(inFile, outFile, Salt, callback, item.Serialize());
                        }
                    }
                    // Deletion sits inside the same try, so if it fails the file goes to skipped
                    // and no record is added.
                    File.Delete(file);
                }
                catch
                {
                    //Could not open file (Locked Files, etc.)
                    skipped.Add(file);
                    return;
                }

                _items.Add(item);

                // Recounts before persisting so the category totals include the new file.
                UpdateTotalsCounters();
                SerializeItems();
            }
            catch (Exception exc)
            {
                Logger.Write($"File \"{file}\" failed to encrypt, {exc.Message}", false);
            }
        }

        /// <summary>
        /// Wraps a bare path into FileStatusData and delegates; the inner call reassigns skipped,
        /// so the list created here is replaced.
        /// </summary>
        public void Add(string path, ItemType option, string type, int categoryIndex, ProgressDelegate callback, out List<string> skipped)
        {
            skipped = new System.Collections.Generic.List<string>();

            var data = new FileStatusData
            {
                FileDetails = new FileDetails
                {
                    Name = path,
                    Type = type,
                    Option = option
                }
            };

            Add(data, categoryIndex, callback, out skipped);
        }

        /// <summary>
        /// Quarantines a folder tree under a fresh GUID; an excluded folder ends up in skipped, and
        /// a folder that does not exist returns an empty skipped with no change.
        /// </summary>
        public void AddFolder(string folder, int categoryIndex, ProgressDelegate callback, out List<string> skipped)
        {
            skipped = new System.Collections.Generic.List<string>();

            if (exclusion.IsExcluded(folder))
            {
                skipped.Add(folder);
                return;
            }

            if (Directory.Exists(folder))
            {
                string name = Path.GetFileName(folder);

                string guidedName = Guid.NewGuid().ToString();
                string quarantinedFolder = Path.Combine(_destinationFolder, guidedName);

                // At the top level, destinationFolder and realPath are both vault\GUID and root is
                // the vault itself, so the folder record has the vault as its RootDirectory.
                ProcessCryptFolder(folder, quarantinedFolder, quarantinedFolder, categoryIndex, name, DirectoryLevel == 0, _destinationFolder, callback, out skipped);
            }
        }

        /// <summary>
        /// Recursively records the folder, encrypts its direct files and then descends into each
        /// subfolder, gathering skipped paths from all levels. Two paths run through the recursion:
        /// destinationFolder nests GUIDs (vault\G1\G2) and serves as the key children store as
        /// RootDirectory, while realPath and the files' RealFilePath stay flat (vault\G2). No
        /// directories are created for the nested paths. For example, folder A with subfolder B
        /// gives A the QuarantinePath vault\G1 and B the QuarantinePath vault\G1\G2 with
        /// RootDirectory vault\G1.
        /// </summary>
        private void ProcessCryptFolder(string originalFolder, string destinationFolder, string realPath, int categoryIndex, string name, bool isTop, string root, ProgressDelegate callback, out List<string> skipped)
        {
            skipped = new System.Collections.Generic.List<string>();

            try
            {
                CryptoFolder(name, destinationFolder, realPath, originalFolder, categoryIndex, root, isTop);

                // Only direct files are taken here; deeper files are reached through the recursion
                // below.
                string[] filesToEncrypt = Directory.GetFiles(originalFolder, "*", SearchOption.TopDirectoryOnly);
                List<string> notEncryptedContent = new System.Collections.Generic.List<string>();
                CryptoFolderContent(filesToEncrypt, destinationFolder, realPath, categoryIndex, callback, out notEncryptedContent);
                skipped.AddRange(notEncryptedContent);

                foreach (var subFolder in Directory.GetDirectories(originalFolder, "*", SearchOption.TopDirectoryOnly))
                {
                    var folderName = Path.GetFileName(subFolder);

                    string guidedName = Guid.NewGuid().ToString();
                    string destSubFolder = Path.Combine(destinationFolder, guidedName);
                    // Flat real path for the subfolder record, sharing its GUID with the nested
                    // destSubFolder.
                    string fPath = Path.Combine(_destinationFolder, guidedName);

                    List<string> skippedSubFiles = new System.Collections.Generic.List<string>();
                    ProcessCryptFolder(subFolder, destSubFolder, fPath, categoryIndex, folderName, false, destinationFolder, callback, out skippedSubFiles);
                    skipped.AddRange(skippedSubFiles);
                }

                // A folder that still holds a skipped file stays, with that file.
                if (skipped.Count == 0)
                    Directory.Delete(originalFolder, true);
            }
            catch (Exception exc)
            {
                Logger.Write($"Folder \"{originalFolder}\" failed to encrypt, {exc.Message}", false);
            }
        }

        /// <summary>
        /// Adds a folder record with zero size and an empty Md5 and saves at once, so the folder is
        /// in items.bin even if its contents later fail.
        /// </summary>
        private void CryptoFolder(string name, string destinationFolder, string realPath, string originalPath, int categoryIndex, string root, bool visible)
        {
            QuarantineItem item = new QuarantineItem()
            {
                OriginalName = name,
                OriginalPath = originalPath,
                OriginalSize = 0,
                QuarantinePath = destinationFolder,
                RealFilePath = realPath,
                Type = FolderType,
                DateAdded = DateTime.Now.ToBinary(),
                Md5 = string.Empty,
                Category = categoryIndex,
                Option = ItemType.Folder,
                RootDirectory = root,
                Visible = visible
            };
            _items.Add(item);
            SerializeItems();
        }

        /// <summary>
        /// Encrypts each given file into a flat GUID file in the vault, with a QuarantinePath and
        /// RootDirectory under the nested rootDir so lookups by RootDirectory find it as that
        /// folder's child. Files that cannot be hashed or opened are skipped and the loop moves on.
        /// Records are added one at a time, but totals and items.bin are updated only once, after
        /// the loop.
        /// </summary>
        private void CryptoFolderContent(string[] filesToEncrypt, string rootDir, string realPath, int categoryIndex, ProgressDelegate callback, out List<string> skipped)
        {
            skipped = new System.Collections.Generic.List<string>();

            try
            {
                foreach (var file in filesToEncrypt)
                {
                    byte[] hash = null;
                    try
                    {
                        using (MD5 md5 = MD5.Create())
                        using (FileStream inFile = File.OpenRead(file))
                        {
                            hash = md5.ComputeHash(inFile);
                        }
                    }
                    catch
                    {
                        //Could not open file (Locked Files, etc.)
                        skipped.Add(file);
                        continue;
                    }

                    var fileInfo = new FileInfo(file);

                    // One GUID serves both the nested logical path and the flat real path, so both
                    // end in the same segment.
                    string guidedName = Guid.NewGuid().ToString();
                    string destination = Path.Combine(rootDir, guidedName);
                    string fPath = Path.Combine(_destinationFolder, guidedName);

                    QuarantineItem item = new QuarantineItem()
                    {
                        OriginalName = fileInfo.Name,
                        OriginalPath = fileInfo.FullName,
                        OriginalSize = fileInfo.Length,
                        QuarantinePath = destination,
                        RealFilePath = fPath,
                        Type = FolderContent,
                        DateAdded = DateTime.Now.ToBinary(),
                        Md5 = BitConverter.ToString(hash),
                        Category = categoryIndex,
                        Option = ItemType.File,
                        RootDirectory = rootDir,
                        Visible = false
                    };

                    try
                    {
                        // Same locked-file test as in Add: an opening failure here sends the file
                        // to skipped.
                        using (var inFile = new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                        using (var outFile = new FileStream(fPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                        {
                            using (FileCrypto fileCrypto = new CryptoTools.FileCrypto())
                            {
                                fileCrypto.FIleEncrypt(inFile, outFile, Salt, callback, item.Serialize());
                            }
                        }
                        File.Delete(file);
                    }
                    catch
                    {
                        //Could not open file (Locked Files, etc.)
                        skipped.Add(file);
                        continue;
                    }
                    // Added only after successful encryption and deletion of the original.
                    _items.Add(item);
                }

                UpdateTotalsCounters();
                SerializeItems();
            }
            catch (Exception exc)
            {
                Logger.Write($"Folder content \"{rootDir}\" failed to encrypt, {exc.Message}", false);
            }
        }

        /// <summary>
        /// Restores one file by removing every record with this QuarantinePath, decrypting
        /// RealFilePath to OriginalPath, deleting the vault file and saving. If the vault file is
        /// already gone, the record is still dropped from memory but items.bin is not rewritten
        /// here. Exceptions are logged, not thrown.
        /// </summary>
        public void Restore(QuarantineItem item, ProgressDelegate callback = null)
        {
            try
            {
                string originalPath = item.OriginalPath;
                string quarantinePath = item.QuarantinePath;

                // Removal comes before the file check and the decryption.
                _items.RemoveAll((i) =>
                {
                    return string.Equals(i.QuarantinePath, quarantinePath);
                });

                if (!File.Exists(item.RealFilePath))
                {
                    return;
                }

                UpdateTotalsCounters();
                RestoreFromQuarantine(originalPath, item.RealFilePath, callback);
                // Deletes the encrypted file; the list search inside Delete finds nothing, since
                // the record was removed above.
                Delete(item.RealFilePath);
                SerializeItems();
            }
            catch (Exception exc)
            {
                Logger.Write($"File \"{item.OriginalName}\" failed to restore, {exc.Message}", false);
            }
        }

        /// <summary>
        /// Recreates the folder's original directory, then restores every item whose RootDirectory
        /// equals or contains this folder's QuarantinePath. Because nested QuarantinePaths extend
        /// their parent's, this covers all descendants. Subfolder records also go through Restore,
        /// which removes them and then returns early, as no file exists at their flat RealFilePath.
        /// Finally the folder's own record is removed and items.bin is rewritten.
        /// </summary>
        public void RestoreFolder(QuarantineItem item, ProgressDelegate callback = null)
        {
            try
            {
                Directory.CreateDirectory(item.OriginalPath);

                // FindAll returns a separate list, so Restore can remove entries from _items
                // during this loop without breaking the enumeration.
                foreach (var x in _items.FindAll((p) => p.RootDirectory == item.QuarantinePath || p.RootDirectory.Contains(item.QuarantinePath)))
                {
                    if (x.Option == ItemType.File)
                    {
                        Restore(x, callback);
                    }
                    else if (x.Option == ItemType.Folder)
                    {
                        // Creates empty subfolders too, since Restore itself only creates
                        // directories for files it writes.
                        Directory.CreateDirectory(x.OriginalPath);
                        Restore(x, callback);
                    }
                }

                if (Directory.Exists(item.RealFilePath))
                {
                    Directory.Delete(item.RealFilePath, true);
                }

                _items.Remove(item);
                SerializeItems();
            }
            catch (Exception exc)
            {
                Logger.Write($"Folder \"{item.OriginalName}\" failed to restore, {exc.Message}", false);
            }
        }

        /// <summary>
        /// When browsing inside a folder, walks WorkingDirectory up to the root with
        /// Directory.GetParent. If a record's QuarantinePath matches the path reached at level 1,
        /// the change goes to that top folder instead of the passed item. Starting at level 2 in
        /// vault\G1\G2, the first step gives vault\G1 at level 1, which matches the top folder
        /// record. Folder changes also set the category of every descendant found by RootDirectory.
        /// Neither totals nor items.bin are updated here.
        /// </summary>
        public void ChangeCategory(QuarantineItem item, QuarantineCategory changeTo)
        {
            if (DirectoryLevel > 0)
            {
                QuarantineItem folderItem = null;

                while (DirectoryLevel != 0)
                {
                    DirectoryInfo directoryInfo = Directory.GetParent(WorkingDirectory);
                    DirectoryLevel--;
                    WorkingDirectory = directoryInfo.FullName;
                    if (DirectoryLevel == 1)
                    {
                        var data = _items.FindAll((p) => p.QuarantinePath == WorkingDirectory);
                        if (data.Count > 0)
                        {
                            folderItem = data[0];
                        }
                    }
                }

                if (folderItem != null)
                {
                    ChangeCategory(folderItem, changeTo);
                    return;
                }
            }

            if (item.Option == ItemType.File)
            {
                item.Category = changeTo.Id;
            }
            else if (item.Option == ItemType.Folder)
            {
                // Uses the same equals-or-contains RootDirectory test as RestoreFolder, so every
                // descendant level is included.
                _items.FindAll((p) => (p.RootDirectory == item.QuarantinePath || p.RootDirectory.Contains(item.QuarantinePath))).ForEach((p) => p.Category = changeTo.Id);
                item.Category = changeTo.Id;
            }
        }

        /// <summary>
        /// Deletes the encrypted file and removes the first equal record; breaking right after
        /// Remove keeps the foreach from touching the changed list. If File.Delete throws, the
        /// record stays, and errors are swallowed.
        /// </summary>
        public void Delete(QuarantineItem item)
        {
            try
            {
                File.Delete(item.RealFilePath);
                foreach (var i in _items)
                {
                    if (item.Equals(i))
                    {
                        _items.Remove(item);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as the item overload, but matches RealFilePath without regard to case.
        /// </summary>
        public void Delete(string path)
        {
            try
            {
                File.Delete(path);
                foreach (var i in _items)
                {
                    if (string.Equals(i.RealFilePath, path, StringComparison.CurrentCultureIgnoreCase))
                    {
                        _items.Remove(i);
                        break;
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Decrypts to a plain copy named OriginalName in the vault root and returns its path so it
        /// can be opened for editing; CloseFileFromEditing with the same item encrypts it back and
        /// removes the copy. Exceptions propagate, and items sharing an OriginalName share this
        /// path.
        /// </summary>
        public string OpenFileForEditing(QuarantineItem item)
        {
            string path = Path.Combine(_destinationFolder, item.OriginalName);

            using (var inFile = new FileStream(item.RealFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var outFile = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
            {
                using (var fileCrypto = new CryptoTools.FileCrypto())
                {
                    fileCrypto.DecryptFile(inFile, outFile, Salt, null);
                }
            }

            return path;
        }

        /// <summary>
        /// Encrypts the edited copy over RealFilePath, embedding the record as it was before Md5
        /// and OriginalSize change, then updates those two fields from the edited bytes. It waits
        /// in 200 ms steps until no process holds the copy and then deletes it. On an exception it
        /// logs and keeps retrying SilentDelete on the copy. The updated fields are not saved to
        /// items.bin here.
        /// </summary>
        public void CloseFileFromEditing(QuarantineItem item)
        {
            string path = Path.Combine(_destinationFolder, item.OriginalName);

            try
            {
                using (var inFile = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    using (var outFile = new FileStream(item.RealFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                    {
                        using (var fileCrypto = new CryptoTools.FileCrypto())
                        {
                            fileCrypto.FIleEncrypt(inFile, outFile, Salt, null, item.Serialize());
                        }

                        using (MD5 md5 = MD5.Create())
                        {
                            // Rewinds so the hash covers the whole file, wherever encryption left
                            // the stream position.
                            inFile.Position = 0;
                            byte[] hash = md5.ComputeHash(inFile);
                            item.Md5 = BitConverter.ToString(hash);
                        }

                        item.OriginalSize = inFile.Length;
                    }
                }

                // Waits for editors still holding the plain copy before deleting it.
                while (QuarantineProcess.IsFileInUse(path))
                {
                    System.Threading.Thread.Sleep(200);
                }
                File.Delete(path);
                Logger.Write("File closed " + path, false);
            }
            catch (Exception exc)
            {
                Logger.Write($"File \"{item.OriginalName}\" failed to close, {exc.Message}", false);

                if (File.Exists(path))
                {
                    while (FileOperation.SilentDelete(path) == false)
                    {
                        System.Threading.Thread.Sleep(200);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a free numbered name beside path: "C:\d\a.txt" becomes the pattern "C:\d\a
        /// ({0}).txt", and if "a (1).txt" exists but "a (2).txt" does not, the result is "C:\d\a
        /// (2).txt". A path without an extension gets the suffix appended. LastIndexOf places the
        /// suffix before the final extension.
        /// </summary>
        private static string NextAvailableFilename(string path)
        {
            if (!Path.HasExtension(path))
                return GetNextFilename(path + numberPattern);

            return GetNextFilename(path.Insert(path.LastIndexOf(Path.GetExtension(path)), numberPattern));
        }

        /// <summary>
        /// Treats existing numbered files as a run starting at 1. It doubles max until a missing
        /// index appears and then binary-searches between min, which exists, and max, which does
        /// not. With 1 to 5 present, max goes 2, 4, 8 with min 4; pivot 6 is missing so max is 6,
        /// pivot 5 exists so min is 5, and the result is index 6. With gaps it returns some free
        /// index, not always the lowest.
        /// </summary>
        private static string GetNextFilename(string pattern)
        {
            string tmp = string.Format(pattern, 1);

            // A pattern without {0} formats to itself, which is how a missing placeholder is
            // detected.
            if (tmp == pattern)
                throw new ArgumentException("The pattern must include an index place-holder", "pattern");

            if (!File.Exists(tmp))
                return tmp; // short-circuit if no matches

            int min = 1, max = 2; // min is inclusive, max is exclusive/untested

            //exponentially back off
            while (File.Exists(string.Format(pattern, max)))
            {
                min = max;
                max *= 2;
            }

            //binary
            while (max != min + 1)
            {
                int pivot = (max + min) / 2;
                if (File.Exists(string.Format(pattern, pivot)))
                    min = pivot;
                else
                    max = pivot;
            }

            return string.Format(pattern, max);
        }

        /// <summary>
        /// Decrypts quarantineFile to filePath, creating the parent directory first. An existing
        /// target is overwritten by FileMode.Create unless fromUninstall is set, in which case it
        /// is moved to a numbered name first.
        /// </summary>
        private void RestoreFromQuarantine(string filePath, string quarantineFile, ProgressDelegate callback)
        {
            using (var inFile = new FileStream(quarantineFile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                var outputPath = filePath;
                var outputFolder = Path.GetDirectoryName(outputPath);
                if (!Directory.Exists(outputFolder))
                {
                    Directory.CreateDirectory(outputFolder);
                }

                if (fromUninstall && File.Exists(outputPath))
                {
                    var name = NextAvailableFilename(outputPath);
                    File.Move(outputPath, name);
                }

                using (var outFile = new FileStream(outputPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
                {
                    using (var fileCrypto = new CryptoTools.FileCrypto())
                    {
                        fileCrypto.DecryptFile(inFile, outFile, Salt, callback);
                    }
                }
            }
        }

        /// <summary>
        /// Expects the file to start with a 4-byte length in machine byte order, followed by that
        /// many record bytes. A short read of either part returns null, and a negative length
        /// throws when the array is created, which GetHeader catches.
        /// </summary>
        private static QuarantineItem GetFromHeader(FileStream fr)
        {
            byte[] headerLengthBytes = new byte[4];
            if (fr.Read(headerLengthBytes, 0, 4) != 4)
            {
                return null;
            }
            int headerLength = BitConverter.ToInt32(headerLengthBytes, 0);

            byte[] headerBytes = new byte[headerLength];
            if (fr.Read(headerBytes, 0, headerLength) == headerLength)
            {
                return QuarantineItem.Deserialize(headerBytes);
            }

            return null;
        }

        /// <summary>
        /// Sets each category's total to the number of File items whose Category equals its Id.
        /// Folder records and null entries are not counted. Here categories are matched by Id,
        /// whereas Load uses Category as a list position.
        /// </summary>
        public void UpdateTotalsCounters()
        {
            foreach (QuarantineCategory item in _categories.List)
            {
                item.total = 0;
            }

            foreach (QuarantineCategory category in _categories.List)
            {
                foreach (QuarantineItem item in _items)
                {
                    if (item != null)
                    {
                        if (item.Category == category.Id && item.Option == ItemType.File)
                        {
                            category.total++;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Deletes every top-level vault file whose path no record holds as RealFilePath, such as a
        /// leftover plain editing copy. Subdirectories, including metadata, are left alone, and
        /// paths are compared case-sensitively.
        /// </summary>
        private void PerformCleanup()
        {
            if (string.IsNullOrWhiteSpace(_destinationFolder) || !Directory.Exists(_destinationFolder))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(_destinationFolder))
            {
                bool delete = true;
                foreach (QuarantineItem quarantineItem in _items)
                {
                    if (quarantineItem.RealFilePath == file)
                    {
                        delete = false;
                        break;
                    }
                }
                if (delete)
                {
                    FileOperation.SilentDelete(file);
                }
            }
        }

        /// <summary>
        /// Restores every visible top-level item, either to its original location or, when an
        /// export folder is given, into that folder. It first climbs back to the root so that
        /// Visible marks root entries. It loops over a copy because Restore and RestoreFolder
        /// remove from _items. Returns true only when no records remain afterwards.
        /// </summary>
        public bool ExportFilesVaultToFolder(string filesVaultExportDir, ProgressDelegate callback)
        {
            bool exchangingDirectory = false;

            if (!string.IsNullOrWhiteSpace(filesVaultExportDir))
            {
                exchangingDirectory = true;
                if (!Directory.Exists(filesVaultExportDir))
                {
                    Directory.CreateDirectory(filesVaultExportDir);
                }
            }

            // Ends at level 0 with WorkingDirectory back at the first pushed path, which refreshes
            // Visible.
            while (DirectoryLevel != 0 && DirectoryLevel > 0)
            {
                MoveDirectoryUp();
            }

            QuarantineItem[] items = new QuarantineItem[_items.Count];
            _items.CopyTo(items);

            foreach (var item in items)
            {
                if (item.Visible)
                {
                    if (item.Option == ItemType.File)
                    {
                        if (exchangingDirectory)
                        {
                            var old_directory = Path.GetDirectoryName(item.OriginalPath);
                            if (old_directory != null)
                            {
                                // Replace swaps every occurrence of the directory text, so
                                // C:\a\x.txt with export folder D:\out becomes D:\out\x.txt; the
                                // record itself is changed.
                                item.OriginalPath = item.OriginalPath.Replace(old_directory, filesVaultExportDir);
                            }
                            Restore(item, callback);
                        }
                        else
                        {
                            Restore(item, callback);
                        }
                    }
                    else if (item.Option == ItemType.Folder)
                    {
                        if (exchangingDirectory)
                        {
                            RestoreFolder(item, filesVaultExportDir, callback);
                        }
                        else
                        {
                            RestoreFolder(item, callback);
                        }
                    }
                }
            }

            return _items.Count == 0;
        }

        /// <summary>
        /// Walks up from path looking for originalPath as an ancestor and, when found, returns
        /// originalPath's parent so replacing it keeps the folder's own name. For C:\a\F\sub\x.txt
        /// with originalPath C:\a\F it returns C:\a, and the file maps to D:\out\F\sub\x.txt. If no
        /// ancestor matches it returns the root of path, the last value before GetDirectoryName
        /// gives null.
        /// </summary>
        private static string GetLastEqualRootFolder(string path, string originalPath)
        {
            while (true)
            {
                var parent = Path.GetDirectoryName(path);
                if (string.IsNullOrEmpty(parent))
                    break;

                if (string.Equals(parent, originalPath))
                {
                    path = Path.GetDirectoryName(parent);
                    break;
                }
                else
                {
                    path = parent;
                }
            }

            return path;
        }

        /// <summary>
        /// Export variant: moves each descendant's OriginalPath into the export folder and restores
        /// it. It creates no directories up front; RestoreFromQuarantine creates each file's parent
        /// folder as it writes.
        /// </summary>
        private void RestoreFolder(QuarantineItem item, string filesVaultExportDir, ProgressDelegate callback)
        {
            try
            {
                var items = _items.FindAll((p) => p.RootDirectory == item.QuarantinePath || p.RootDirectory.Contains(item.QuarantinePath));

                var old_dir_path = item.OriginalPath;

                foreach (var x in items)
                {
                    var lastEqualParent = GetLastEqualRootFolder(x.OriginalPath, old_dir_path);
                    if (lastEqualParent != null)
                    {
                        // The record itself is changed before Restore removes it from the list.
                        x.OriginalPath = x.OriginalPath.Replace(lastEqualParent, filesVaultExportDir);
                    }
                    Restore(x, callback);
                }

                if (Directory.Exists(item.RealFilePath))
                {
                    Directory.Delete(item.RealFilePath, true);
                }

                _items.Remove(item);
                SerializeItems();
            }
            catch (Exception exc)
            {
                Logger.Write($"Folder \"{item.OriginalName}\" failed to restore, {exc.Message}", false);
            }
        }

        /// <summary>
        /// Zips every file under the vault recursively, metadata/items.bin included; entries use
        /// bare file names, so items.bin ends up at the archive root, where ExtractZip looks for
        /// it.
        /// </summary>
        public void ExportFilesVaultToZip(string zipPath, ProgressDelegate callback)
        {
            var files = Directory.GetFiles(_destinationFolder, "*", SearchOption.AllDirectories);
            CreateZipArchive(zipPath, callback, files);
        }

        public List<string> ImportFilesVault(string extractPath, ProgressDelegate callback)
        {
            return ExtractZip(extractPath, callback);
        }

        /// <summary>
        /// Floors an integer percentage; 3 of 8 gives 37.
        /// </summary>
        private static int Percent(int progress, int fileSize)
        {
            return (int)Math.Floor((double)(progress * 100) / fileSize);
        }

        /// <summary>
        /// Writes each file as an entry named by its file name only, with the archive password set
        /// and compression level 5. The archive file itself is skipped if it appears among the
        /// inputs, and the callback gets progress after each file.
        /// </summary>
        private void CreateZipArchive(string zipFilePath, ProgressDelegate callback, params string[] files)
        {
            using (var stream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zipFilePath)))
            {
                stream.SetLevel(5); //Compression
                stream.Password = Salt;
                byte[] buffer = new byte[BUFFER_SIZE];
                int processed = 0;

                foreach (var file in files)
                {
                    if (!file.Equals(zipFilePath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        var entry = new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(file))
                        {
                            DateTime = DateTime.Now
                        };

                        stream.PutNextEntry(entry);

                        using (var fileStream = File.OpenRead(file))
                        {
                            int sourceBytes;
                            while ((sourceBytes = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                stream.Write(buffer, 0, sourceBytes);
                            }
                        }

                        // Progress counts files, not bytes.
                        int percentage = Percent(++processed, files.Length);
                        callback?.Invoke(percentage);
                    }
                }

                stream.Close();
                stream.Finish();
            }
        }

        /// <summary>
        /// Imports an export in three passes, reopening the zip each time because ZipInputStream
        /// reads forward only. Pass one reads categories.bin, adds unknown categories and maps zip
        /// ids to local ids in cat_from and cat_to. Pass two reads items.bin, remaps categories,
        /// skips duplicates, prefixes clashing names with COPY-, moves paths into this vault and
        /// gives new items fresh GUID file names in old_ids and new_ids. Pass three extracts the
        /// other entries under those names. Returns the names written.
        /// </summary>
        private List<string> ExtractZip(string filePath, ProgressDelegate callback)
        {
            List<string> extractedFiles = new List<string>();
            List<string> overwrite = new List<string>();
            List<int> cat_from = new List<int>();
            List<int> cat_to = new List<int>();

            List<string> old_ids = new List<string>();
            List<string> new_ids = new List<string>();

            // Copies the list, not the category objects, which stay shared.
            List<QuarantineCategory> safeCopy = new List<QuarantineCategory>(_categories.List);

            try
            {
                using (var zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(filePath)))
                {
                    zipStream.Password = Salt;

                    ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;
                    while ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        int size = BUFFER_SIZE;

                        if (theEntry.Name == "categories.bin")
                        {
                            // categories.bin is written into the vault only long enough to be
                            // read, then deleted below.
                            string destination = Path.Combine(_destinationFolder, theEntry.Name);
                            using (FileStream streamWriter = File.Create(destination, size))
                            {
                                byte[] data = new byte[size];
                                while ((size = zipStream.Read(data, 0, data.Length)) > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                            }

                            using (StreamReader sr = File.OpenText(destination))
                            {
                                string s;
                                while ((s = sr.ReadLine()) != null)
                                {
                                    QuarantineCategory temp = new QuarantineCategory();
                                    // Each line holds an encrypted name and an id separated by
                                    // ';', and the name goes through Crypto.DecryptStringAes.
                                    string[] items = s.Split(';');

                                    // avoid error with not existing categories
                                    if (items.Length < 1)
                                        break;

                                    temp.Name = CryptoTools.Crypto.DecryptStringAes(items[0]);
                                    temp.Id = Convert.ToInt32(items[1]);

                                    if (!_categories.HasCategory(temp.Name))
                                    {
                                        // if this category doesnt exist, get the next id and add it to the collection of categories
                                        QuarantineCategory added = new QuarantineCategory();
                                        added.Name = temp.Name;
                                        // With local ids 0 to 3 the new category gets 4, and the
                                        // pair below then maps the zip's id for it to 4.
                                        added.Id = _categories.GetLast().Id + 1;
                                        _categories.List.Add(added);
                                    }

                                    // Always true after the add above; it records the pair mapping
                                    // the zip id to the local id with the same name.
                                    if (_categories.HasCategory(temp.Name))
                                    {
                                        // add `id` from the zip first
                                        cat_from.Add(temp.Id);

                                        // now add id from our categories collection
                                        foreach (QuarantineCategory ct in _categories.List)
                                        {
                                            if (ct.Name == temp.Name)
                                            {
                                                cat_to.Add(ct.Id);
                                                break;
                                            }
                                        }
                                    }
                                }
                            }

                            var attempts = 20;
                            // Tries SilentDelete up to 20 times, pausing 100 ms between tries.
                            while (File.Exists(destination) && !FileOperation.SilentDelete(destination) && (--attempts > 0))
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            // Only the first categories.bin entry is handled; break ends pass one.
                            break;
                        }
                    }
                }

                using (var zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(filePath)))
                {
                    zipStream.Password = Salt;

                    ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;
                    while ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        int size = BUFFER_SIZE;

                        if (theEntry.Name == MetadataFileName)
                        {
                            var destination = Path.Combine(_destinationFolder, theEntry.Name);

                            using (FileStream streamWriter = File.Create(destination, size))
                            {
                                byte[] data = new byte[size];
                                while ((size = zipStream.Read(data, 0, data.Length)) > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                            }

                            List<QuarantineItem> q_items = new List<QuarantineItem>();

                            using (FileStream fileStream = File.Open(destination, FileMode.Open, FileAccess.Read, FileShare.Read))
                            using (BinaryReader binReader = new BinaryReader(fileStream))
                            {
                                while (true)
                                {
                                    try
                                    {
                                        int itemLength = binReader.ReadInt32();
                                        var quarantinedItem = QuarantineItem.Deserialize(binReader.ReadBytes(itemLength));

                                        bool doesExist = false;
                                        // If the same zip id was mapped twice, LastIndexOf takes
                                        // the latest mapping.
                                        if (cat_from.LastIndexOf(quarantinedItem.Category) != -1)
                                        {
                                            int index = cat_from.LastIndexOf(quarantinedItem.Category);
                                            quarantinedItem.Category = cat_to[index];
                                        }

                                        // Stops at the first record with the same name and
                                        // category: an equal MD5 marks the item as already
                                        // present, and otherwise the imported copy is renamed.
                                        foreach (QuarantineItem qi in _items)
                                        {
                                            if (qi.OriginalName == quarantinedItem.OriginalName &&
                                                qi.Category == quarantinedItem.Category)
                                            {
                                                if (qi.Md5 == quarantinedItem.Md5)
                                                {
                                                    doesExist = true;
                                                }
                                                else
                                                {
                                                    quarantinedItem.OriginalName = "COPY-" + qi.OriginalName;
                                                }
                                                break;
                                            }
                                        }

                                        // Moves the paths into this vault before the GUID
                                        // rewriting below.
                                        quarantinedItem = ChangeEnvironmentPaths(quarantinedItem);

                                        // file_name is the GUID name this item's encrypted file
                                        // has inside the zip.
                                        var fileInfo = new FileInfo(quarantinedItem.RealFilePath);
                                        string file_id = Guid.NewGuid().ToString();
                                        string file_name = fileInfo.Name;

                                        // Items already present are not imported, and their entry
                                        // name is kept so pass three does not extract it.
                                        if (doesExist)
                                        {
                                            overwrite.Add(file_name);
                                            continue;
                                        }

                                        old_ids.Add(file_name);
                                        new_ids.Add(file_id);

                                        // Applies every mapping gathered so far, not just this
                                        // item's, so a content item also picks up its parent
                                        // folder's new GUID. This works because CryptoFolder adds
                                        // a folder before its contents, so parents come earlier in
                                        // items.bin. With parent G1→N1 and child G5→N5,
                                        // QuarantinePath vault\G1\G5 becomes vault\N1\N5.
                                        for (int i = 0; i < old_ids.Count; i++)
                                        {
                                            quarantinedItem.RealFilePath = quarantinedItem.RealFilePath.Replace(old_ids[i], new_ids[i]);
                                            quarantinedItem.QuarantinePath = quarantinedItem.QuarantinePath.Replace(old_ids[i], new_ids[i]);
                                            quarantinedItem.RootDirectory = quarantinedItem.RootDirectory.Replace(old_ids[i], new_ids[i]);
                                        }

                                        q_items.Add(quarantinedItem);
                                    }
                                    catch
                                    {
                                        // End of file or a bad entry ends pass two, and the items
                                        // read before it are kept.
                                        break;
                                    }
                                }
                            }

                            // The merged records are added only in memory; items.bin is not
                            // rewritten in this method.
                            if (q_items.Count > 0)
                            {
                                _items.AddRange(q_items);
                            }

                            var attempts = 20;
                            while (File.Exists(destination) && !FileOperation.SilentDelete(destination) && (--attempts > 0))
                            {
                                System.Threading.Thread.Sleep(100);
                            }
                            break;
                        }
                    }
                }

                using (var zipStream = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(filePath)))
                {
                    zipStream.Password = Salt;

                    ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;

                    while ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        int size = BUFFER_SIZE;
                        // Skips the two metadata entries and the entries of items already present.
                        if (theEntry.Name != MetadataFileName && theEntry.Name != "categories.bin" && !overwrite.Contains(theEntry.Name))
                        {
                            string nameToUse = theEntry.Name;
                            // Renames the entry to its fresh GUID so the file matches its record's
                            // RealFilePath; entries not listed in items.bin keep their zip names.
                            if (old_ids.Contains(nameToUse))
                            {
                                int index = old_ids.LastIndexOf(nameToUse);
                                nameToUse = new_ids[index];
                            }

                            var destinationFile = Path.Combine(_destinationFolder, nameToUse);

                            // Skips any entry whose name resolves outside the vault folder, for
                            // example one with ".." segments.
                            if (!IsWithinDestinationFolder(destinationFile))
                            {
                                continue;
                            }

                            // Existing files are never overwritten and are not counted as
                            // extracted.
                            if (!File.Exists(destinationFile))
                            {
                                extractedFiles.Add(nameToUse);
                                using (FileStream streamWriter = File.Create(destinationFile, size))
                                {
                                    byte[] data = new byte[size];
                                    while ((size = zipStream.Read(data, 0, data.Length)) > 0)
                                    {
                                        streamWriter.Write(data, 0, size);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Logger.Write($"Skipping extraction of {filePath} due to error: {exc.Message}", false);
            }

            //No files added to our Files vault, revert.
            if (extractedFiles.Count == 0)
            {
                _categories.List.Clear();
                _categories.List.AddRange(safeCopy);
            }

            return extractedFiles;
        }

        /// <summary>
        /// Builds the vault root as a full path ending in exactly one separator, so C:\Vault2\x
        /// does not count as inside C:\Vault. The prefix test ignores case, as Windows paths do.
        /// </summary>
        private bool IsWithinDestinationFolder(string path)
        {
            string root = Path.GetFullPath(Path.Combine(_destinationFolder ?? string.Empty, "."))
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Changes and returns the same instance.
        /// </summary>
        private QuarantineItem ChangeEnvironmentPaths(QuarantineItem item)
        {
            item.QuarantinePath = GetNewPath(item.QuarantinePath);
            item.RealFilePath = GetNewPath(item.RealFilePath);
            item.RootDirectory = GetNewPath(item.RootDirectory);

            return item;
        }

        /// <summary>
        /// Keeps the text after the last "Files Vault" and joins it to this vault's folder, so
        /// D:\Old\Files Vault\G1\G2 becomes &lt;vault&gt;\G1\G2. If that text is absent,
        /// LastIndexOf gives -1 and index becomes 10, so the first ten characters are cut instead.
        /// The search is case-sensitive.
        /// </summary>
        private string GetNewPath(string old)
        {
            var find_this = "Files Vault";

            int index = old.LastIndexOf(find_this) + find_this.Length;
            int length = old.Length - index;
            string text = old.Substring(index, length).TrimStart(new char[] { '\\' });

            return Path.Combine(_destinationFolder, text);
        }

        /// <summary>
        /// Linear search comparing QuarantinePath without regard to case under the current culture;
        /// returns null when nothing matches.
        /// </summary>
        public QuarantineItem GetItem(string quarantinePath)
        {
            foreach (var item in _items)
            {
                if (string.Equals(quarantinePath, item.QuarantinePath, StringComparison.CurrentCultureIgnoreCase))
                {
                    return item;
                }
            }
            return null;
        }

        #region IEnumerable

        /// <summary>
        /// Enumerates the live list, so adding or removing items while enumerating throws
        /// InvalidOperationException.
        /// </summary>
        public IEnumerator<QuarantineItem> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Runs only the cleanup of unreferenced top-level vault files.
        /// </summary>
        public void Dispose()
        {
            PerformCleanup();
        }

        #endregion

        /// <summary>
        /// Registers a shell verb for every file type under
        /// HKEY_CLASSES_ROOT\*\shell\&lt;label&gt;; its command runs path with "addfile" and the
        /// selected file, where Explorer replaces %1 with that file's path. Writing there normally
        /// needs administrator rights, and failures are logged.
        /// </summary>
        public void AddGlobalContextMenuItem(string labelName, string path, string iconPath, string contextText)
        {
            try
            {
                string key = string.Format("*\\shell\\{0}", labelName);
                RegistryKey registryKey = Registry.ClassesRoot;
                registryKey = registryKey.CreateSubKey(key);
                if (registryKey != null)
                {
                    registryKey.SetValue("", contextText, RegistryValueKind.ExpandString);
                    registryKey.SetValue("Icon", iconPath, RegistryValueKind.ExpandString);
                    registryKey.SetValue("MultiSelectModel", "Player", RegistryValueKind.ExpandString);
                    RegistryKey cmdPath = registryKey.CreateSubKey("command");
                    // Quotes the executable and argument so paths with spaces stay whole.
                    cmdPath.SetValue("", "\"" + path + "\" \"addfile\" \"%1\"", RegistryValueKind.ExpandString);
                    cmdPath.Close();
                    registryKey.Close();
                }
            }
            catch (Exception exc)
            {
                Logger.Write("Quarantine.AddGlobalContextMenuItem.File: ", 1190, exc.Message, exc.StackTrace);
            }
        }

        /// <summary>
        /// Removes both the file verb and the folder verb that use this label.
        /// </summary>
        public static void RemoveGlobalContextMenuItem(string labelName)
        {
            RemoveFileContextMenu(labelName);
            RemoveFolderContextMenu(labelName);
        }

        private static void RemoveFileContextMenu(string labelName)
        {
            try
            {
                string key = string.Format("*\\shell\\{0}", labelName);
                // DeleteSubKeyTree throws when the key is missing, and that is logged and ignored.
                Registry.ClassesRoot.DeleteSubKeyTree(key);
            }
            catch (Exception exc)
            {
                Logger.Write("Quarantine.AddGlobalContextMenuItem.File: ", 1230, exc.Message, exc.StackTrace);
            }
        }

        public static void RemoveFolderContextMenu(string labelName)
        {
            try
            {
                // Same removal for the verb registered on directories.
                string key = string.Format("Directory\\shell\\{0}", labelName);
                Registry.ClassesRoot.DeleteSubKeyTree(key);
            }
            catch (Exception exc)
            {
                Logger.Write("Quarantine.AddGlobalContextMenuItem.Folder: ", 1240, exc.Message, exc.StackTrace);
            }
        }
    }
}
