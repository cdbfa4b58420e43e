/*
 * Stores login records and a tree of categories in a password-protected SQLite file, keeps a copy
 * of that file in a backup folder, and carries encrypted recovery data (password, e-mail,
 * question, answer) as a length-prefixed trailer appended after the database bytes. The order of
 * calls matters: Open strips the trailer off the file before SQLite opens it, and Close puts it
 * back and copies the file only after the connection is gone, so the database engine never sees
 * the extra bytes. While the connection is open, every category change rebuilds an in-memory tree
 * in _categories. Records are read one at a time through a single shared reader, which fills
 * CurrentRecord. Deleted items go under one category flagged Bin = 1, whose Id is cached in
 * _deletedCategoryId.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Setup;
using Util;
using Util.CryptoTools;

namespace Alvolia.Manager
{
    public class DatabaseDriver : IDisposable
    {
        /// <summary>
        /// One shared instance serves all drivers; it derives the SQLite password from the user's
        /// password in CreateDatabase, Open and ChangePassword, so all three must pass their
        /// argument through it the same way.
        /// </summary>
        private readonly static Crypto Crypter = new Crypto(0);
        private string _GroupDeleted;
        private string _ToolTipNodeDeleted;
        /// <summary>
        /// Static, so every new driver overwrites it and CreateDatabase (static) uses whichever
        /// names the latest constructor passed. Entry 0 also replaces the stored name of category
        /// Id 1 when categories are read.
        /// </summary>
        private static string[] _categoryNames;

        public static readonly string LocalAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        /// <summary>
        /// Resolves to
        /// &lt;LocalAppData&gt;\&lt;LabelNameNoSpace&gt;\&lt;LabelNameNoSpace&gt;_Store.dll. Open,
        /// CreateDatabase, the rescue-data reader and MakeBackup all work on this one path.
        /// </summary>
        public static string DatabaseFile => Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace, LabelSetup.LabelNameNoSpace + "_Store.dll");

        public static string BackupDatabaseFile
        {
            get
            {
                // Reading this property creates the backup folder as a side effect, so File.Create
                // in MakeBackup never fails on a missing directory.
                var backupFolder = Path.Combine(LocalAppData, LabelSetup.LabelNameNoSpace, "Backup");
                if (!Directory.Exists(backupFolder)) Directory.CreateDirectory(backupFolder);
                return Path.Combine(backupFolder, LabelSetup.LabelNameNoSpace + "_Store.dll");
            }
        }

        private string _databaseFile = string.Empty;
        /// <summary>
        /// Separates the four encrypted strings in the rescue trailer. ReadRescueData splits on it,
        /// so none of the encrypted values may contain this text.
        /// </summary>
        private const string Delimiter = "__del__";

        private SQLiteConnection _sqlCon;
        /// <summary>
        /// The one reader shared by BeginReadFromCategory, BeginRecordRead and the GetNext methods,
        /// so only one record scan can run at a time. Starting a new scan replaces this field
        /// without closing the old reader.
        /// </summary>
        private SQLiteDataReader _reader;
        private string _password;

        /// <summary>
        /// Filled from the rescue trailer by Open and written back into it by Close through
        /// SaveRescueData.
        /// </summary>
        public string _email,_question,_answer;
        /// <summary>
        /// Id of the recycle-bin category (the row with Bin = 1), or 0 when none exists yet. Open
        /// loads it, the MoveToBin methods create it on demand, and DeleteCategory resets it.
        /// </summary>
        private int _deletedCategoryId;
        /// <summary>
        /// Holds the row built by the last successful GetNextRecord or GetNextFromCategory call.
        /// </summary>
        private Record _record;
        /// <summary>
        /// Holds only the root categories; each child hangs off its parent's Children list.
        /// UpdateCategories rebuilds it after every category change.
        /// </summary>
        private List<Category> _categories;

        /// <summary>
        /// Column names handed out through Columns and ColumnCount; About is not among them.
        /// </summary>
        private static string[] columns =
        {
            "Title", "Login", "Password","Email", "Url","DateCreated", "DateModified", "UserElement", "PassElement"
        };

        /// <summary>
        /// Only stores the settings and opens the shared log; it does not touch the database. The
        /// two strings become the name and tooltip of the bin category when MoveCategoryToBin has
        /// to create it.
        /// </summary>
        public DatabaseDriver(string[] categories, string groupDeleted, string toolTipNodeDeleted,bool customAction = false)
        {
            _categoryNames = categories;
            _GroupDeleted = groupDeleted;
            _ToolTipNodeDeleted = toolTipNodeDeleted;
            _customAction = customAction;
            OpenLogger(customAction);
        }

        public string Password => _password;
        public string RescueEmail { get => _email; set => _email = value; }
        public string Question { get => _question; set => _question = value; }
        public string Answer { get => _answer; set => _answer = value; }
        public int DeletedID => _deletedCategoryId;

        /// <summary>
        /// Checks _reader before returning _record, so it returns null once a scan has closed its
        /// reader. It dereferences _reader, so a scan must have been started first.
        /// </summary>
        public Record CurrentRecord
        {
            get
            {
                if (_reader.IsClosed) return null;
                return _record;
            }
        }

        public bool IsOpen => _sqlCon != null;

        public string[] Columns => columns;

        public int ColumnCount => columns.Length;

        /// <summary>
        /// The Category and Data text columns are NOT NULL, so every string bound into an INSERT or
        /// UPDATE goes through this and null becomes an empty string.
        /// </summary>
        private static string Text(string value) => value ?? string.Empty;

        /// <summary>
        /// Creates a new empty file at DatabaseFile, sets its key through the connection string,
        /// builds both tables, and seeds one root category per entry of _categoryNames. It returns
        /// false on any exception, and the created file may already exist on disk by then. Note
        /// that a null _categoryNames makes the foreach throw, which lands in the catch.
        /// </summary>
        public static bool CreateDatabase(string password)
        {
            var ask = (!string.IsNullOrWhiteSpace(password)) ? " true " : " no password!!!";
            Logger.Write("CreateDatabase : password?:" + ask);
            

            SQLiteConnection db = null;
            try
            {
                string databaseFile = DatabaseFile;
                SQLiteConnection.CreateFile(databaseFile);
                // Only the transformed value reaches SQLite. Open applies the same transformation
                // to the raw password, so the two keys match.
                password = Crypter.Xor(password);
                
                db = new SQLiteConnection($"Data Source={databaseFile};Version=3;Password = {password}");
                db.Open();

               
                // System.Data.SQLite runs both CREATE statements from this one command. In Data
                // the column order is fixed because every reader in this class reads by position:
                // 0 DataId, 1 Title, 2 Login, 3 Password, 4 Email, 5 Url, 6 About, 7 DateCreated,
                // 8 DateModified, 9 Id (category), 10 UserElement, 11 PassElement.
                using (var cmd = new SQLiteCommand(@"CREATE TABLE Category (
					Id INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL, 
					Name TEXT NOT NULL,
					Tooltip TEXT NOT NULL,
					Bin INTEGER(1) NOT NULL,
					Image INTEGER NULL,
					ParentId INTEGER NULL,
					CONSTRAINT parent_category_fk FOREIGN KEY (ParentId) REFERENCES Category(Id) ON DELETE CASCADE ON UPDATE CASCADE);

					CREATE  TABLE Data (
					DataId INTEGER PRIMARY KEY  AUTOINCREMENT  NOT NULL, 
					Title TEXT NOT NULL, 
					Login TEXT NOT NULL, 
					Password TEXT NOT NULL, 
					Email TEXT NOT NULL, 
					Url TEXT NOT NULL,
					About TEXT NOT NULL,
					DateCreated INTEGER(64) NOT NULL,
					DateModified INTEGER(64) NOT NULL,
					Id INTEGER NULL,
					UserElement,
					PassElement,
					CONSTRAINT parent_category_data_fk FOREIGN KEY (Id) REFERENCES Category(Id) ON DELETE CASCADE ON UPDATE CASCADE)", db))
                {
                    cmd.ExecuteNonQuery();

                    // AUTOINCREMENT starts at 1, so with names {"A","B"} the seeds get Id 1 = "A"
                    // and Id 2 = "B". GetCategoryList relies on the first name landing in Id 1.
                    // The same command object is reused, so its parameters are cleared before each
                    // insert.
                    foreach (var category in _categoryNames)
                    {
                        cmd.CommandText =
                            "INSERT INTO Category (Name, Tooltip, Bin) VALUES (@name, '', 0)";
                        cmd.Parameters.Clear();
                        cmd.Parameters.AddWithValue("@name", Text(category));
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write("CreateDatabase: " + ex.Message, ex.StackTrace);
                return false;
            }
            finally
            {
                db?.Close();
            }

            return true;
        }

        /// <summary>
        /// Rekeys the live connection when one is open. Otherwise it opens with oldPassword (which
        /// strips the rescue trailer), rekeys, then closes (which writes the trailer back and
        /// refreshes the backup). If that Open fails, nothing changes and no error is reported. In
        /// both branches _password afterwards holds newPassword exactly as given.
        /// </summary>
        public void ChangePassword(string newPassword,string oldPassword)
        {
            if (IsOpen)
            {
                // The new key goes through the same transformation as in Open, so a later
                // Open(newPassword) derives the same SQLite password.
                _sqlCon.ChangePassword(Crypter.Xor(newPassword));
                _password = newPassword;
            }
            else
            {
               
                if (Open(oldPassword,false))
                {
                    _sqlCon.ChangePassword(Crypter.Xor(newPassword));
                    _password = newPassword;
                    Close(false,false);
                }
            }
        }

        /// <summary>
        /// Returns a flat list straight from the table in row order, with no parent links set;
        /// FillCategoryTree builds the links. A NULL ParentId is returned as 0, which the rest of
        /// the class treats as "root".
        /// </summary>
        public List<Category> GetCategoryList()
        {
            var list = new List<Category>();
            using (var cmd = _sqlCon.CreateCommand())
            {
                cmd.CommandText = "SELECT Id, Name, Tooltip, Bin, ParentId FROM Category";
                var reader = cmd.ExecuteReader();

                try
                {
                    while (reader.Read())
                    {
                        var id = reader.GetInt32(0);
                        var name = reader.GetString(1);
                        var tooltip = reader.GetString(2);
                        var bin = reader.GetBoolean(3);
                        var parentId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4);
                        // Id 1 is the first seeded category. Its stored name is replaced with the
                        // current first entry of _categoryNames, so changing that entry renames it
                        // on every read without writing to the database.
                        if (id == 1 && _categoryNames != null)
                        {
                            name = _categoryNames[0];
                        }

                        list.Add(new Category(id, name, tooltip, bin, parentId));
                    }

                    reader.Close();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex.Message, ex.StackTrace);
                    throw;
                }
            }

            return list;
        }

        /// <summary>
        /// Discards the cached tree and rebuilds it from the database. Every method that changes
        /// categories calls this, so _categories stays in step with the Category table.
        /// </summary>
        private void UpdateCategories()
        {
            if (_categories == null)
            {
                _categories = new List<Category>();
            }
            else
            {
                _categories.Clear();
            }

            FillCategoryTree(GetCategoryList(), 0);
        }

        /// <summary>
        /// Searches only the root level of the cached tree, with an exact, case-sensitive match. A
        /// name used only by a nested category returns false, and so does any name before the first
        /// Open.
        /// </summary>
        public bool HasCategory(string text)
        {
            if (_categories != null)
                if (_categories.Find((n) => n.Name == text) != null)
                    return true;
            return false;
        }

        public void UpdateCategory(int categoryId, string name, string tooltip)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText =
                        $"UPDATE `Category` SET `Name` = @name, `Tooltip` = @tooltip WHERE `Id` = {categoryId}";
                    cmd.Parameters.AddWithValue("@name", Text(name));
                    cmd.Parameters.AddWithValue("@tooltip", Text(tooltip));
                    cmd.ExecuteNonQuery();
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// As in UpdateCategory(int, int), parentId 0 is stored as NULL, which makes the category a
        /// root.
        /// </summary>
        public void UpdateCategory(int categoryId, string name, string tooltip, int parentId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText =
                        $"UPDATE `Category` SET `Name` = @name, `Tooltip` = @tooltip, `ParentId` = @parentId WHERE `Id` = {categoryId}";
                    cmd.Parameters.AddWithValue("@name", Text(name));
                    cmd.Parameters.AddWithValue("@tooltip", Text(tooltip));
                    cmd.Parameters.AddWithValue("@parentId", parentId != 0 ? (object)parentId : DBNull.Value);
                    cmd.ExecuteNonQuery();
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Turns parentId 0 into NULL, which makes the category a root. The SQL is the same as
        /// MoveCategory's.
        /// </summary>
        public void UpdateCategory(int categoryId, int parentId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = parentId != 0
                        ? $"UPDATE Category SET ParentId = {parentId} WHERE Id = {categoryId}"
                        : $"UPDATE Category SET ParentId = NULL WHERE Id = {categoryId}";
                    cmd.ExecuteNonQuery();
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Walks the flat list recursively, one index per call, so the recursion depth equals the
        /// number of categories. Roots go into _categories, and every other category is attached to
        /// the first entry whose Id equals its ParentId.
        /// </summary>
        private void FillCategoryTree(List<Category> list, int startIndex)
        {
            if (startIndex == list.Count)
                return;

            var category = list[startIndex];

            if (category.ParentId == 0)
            {
                _categories.Add(category);
            }
            else
            {
                // Searches the whole list rather than only earlier entries, so a child listed
                // before its parent is still attached. Because the Category objects are shared,
                // the parent later brings its children into the tree. A category whose parent Id
                // matches no row is attached nowhere and drops out of the tree.
                foreach (var parent in list)
                {
                    if (category.ParentId != parent.Id) continue;

                    category.Parent = parent;
                    parent.Children.Add(category);
                    break;
                }
            }

            FillCategoryTree(list, startIndex + 1);
        }

        /// <summary>
        /// Copies the database file byte for byte, including any rescue trailer already appended,
        /// over the previous backup. Close calls it only after the connection is disposed, so the
        /// file is not in use.
        /// </summary>
        private void MakeBackup()
        {
            Logger.Write("MakeBackup()");
            if (File.Exists(DatabaseFile))
            {
                Logger.Write("MakeBackup(): File.Exists(DatabaseFile)");
                using (var input = File.OpenRead(DatabaseFile))
                using (var output = File.Create(BackupDatabaseFile))
                {
                    var buffer = new byte[1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                        output.Write(buffer, 0, read);
                }
            }
        }

        /// <summary>
        /// Overwrites DatabaseFile with the backup copy and returns true, or returns false when no
        /// backup exists. Open uses it when the main file is missing.
        /// </summary>
        private bool RestoreBackup()
        {
            Logger.Write("RestoreBackup()");
            if (File.Exists(BackupDatabaseFile))
            {
                Logger.Write("RestoreBackup(): "+ BackupDatabaseFile);
                using (var input = File.OpenRead(BackupDatabaseFile))
                using (var output = File.Create(DatabaseFile))
                {
                    var buffer = new byte[1024];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) != 0)
                        output.Write(buffer, 0, read);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// When the file is missing it first tries the backup, then creates a new database, and in
        /// both cases retries Open. With the file present it strips the rescue trailer (unless
        /// skipInfo), closes any earlier connection, and opens with foreign keys on. It then loads
        /// the bin Id and builds the category tree. It returns false when a missing file cannot be
        /// recreated, when _customAction is set and the file is absent, or when opening fails.
        /// </summary>
        public bool Open(string password, bool skipInfo = false)
        {
            var ask = (!string.IsNullOrWhiteSpace(password)) ? " true " : " no password ";
            Logger.Write("Opening database..."+ask+" skipInfo? "+skipInfo);

            string databaseFile = DatabaseFile;

            bool fileExists = File.Exists(databaseFile);
            // With _customAction set, a missing file is never restored or created; the call just
            // fails.
            if (_customAction && !fileExists) return false;

            try
            {
                Logger.Write("Open(): file exists?: " + fileExists);

                if (!fileExists)
                {
                    if (RestoreBackup())
                    {
                        Logger.Write("Open(): RestoreBackup() returned bool value: " + RestoreBackup());
                        // This retry passes no skipInfo, so it always reads and strips the rescue
                        // trailer of the restored copy.
                        return Open(password);
                    }

                    Logger.Write("Open(): UPDATE WINDOWS INTEGRATED SECURTY: ");
                    // Runs only when there is no file and no backup. The recursive call then opens
                    // the new file, which has no rescue trailer, so ReadRescueData finds nothing
                    // and returns 0.
                    bool createdDatabase = CreateDatabase(password);
                    if (createdDatabase)
                    {
                        Logger.Write("Open(): CreateDatabase returned value: " + createdDatabase);
                        return Open(password,skipInfo);
                    }
                    Logger.Write("Open(): CreateDatabase returned value: " + createdDatabase);
                    return false;
                }

                if(!skipInfo)
                {
                    Logger.Write("Open(): !skipInfo: " + skipInfo);
                    // This has to happen before SQLite opens the file, because it truncates the
                    // appended trailer (removeInfo defaults to true) and leaves only database
                    // bytes. The fields it fills are written back by SaveRescueData when Close runs
                    // with skipInfo false.
                    ReadRescueData(out _password,out _email ,out _question,out _answer);
                }

                // This branch only logs; the next block closes the old connection either way.
                if (IsOpen && string.Equals(databaseFile, _databaseFile, StringComparison.CurrentCultureIgnoreCase))
                {
                    Logger.Write("Open(): Already open.");
                }

                if(IsOpen)
                    {
                    Logger.Write("Open(): IsOpen");
                    // skipInfo true keeps Close from appending rescue data to the file about to be
                    // reopened. A backup is still made.
                    Close(true);
                    }

                // From here on, the local password and, after a successful open, _password hold
                // the transformed value rather than the argument as given.
                password = Crypter.Xor(password);
                string connectionString =
                    $"Data Source={databaseFile};Version=3;Password={password};foreign keys = true";
                _sqlCon = new SQLiteConnection(connectionString);
                _databaseFile = databaseFile;
                _sqlCon.Open();

                using (var cmd = _sqlCon.CreateCommand())
                {
                    //Check DeletedCategory 	
                    cmd.CommandText = "SELECT Id FROM Category WHERE Bin = 1";
                    // With no bin row, ExecuteScalar returns null rather than DBNull. That passes
                    // the check below, and Convert.ToInt32(null) yields 0, so both paths leave
                    // _deletedCategoryId at 0 when there is no bin.
                    object result = cmd.ExecuteScalar();
                    _password = password;
                    if (result != DBNull.Value)
                    {
                        _deletedCategoryId = Convert.ToInt32(result);
                    }
                    else
                    {
                        _deletedCategoryId = 0;
                    }
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write("Open(): Exception "+ex.StackTrace);
                var isGone = Close(skipInfo);
                Logger.Write("Open(): Exception database closed?" + isGone);
                return false;
            }
            return true;
        }

        

        private readonly bool _customAction;

        /// <summary>
        /// Opens the shared static Logger once per process: under the documents folder normally, or
        /// the temp folder when customAction is set. Any failure is swallowed, so logging never
        /// stops construction.
        /// </summary>
        private static void OpenLogger(bool customAction)
        {
            try
            {
                var logginPath = string.Empty;
                if (!customAction)
                {
                    logginPath = Path.Combine(Helper.DocumentsFolder, "debugDatabase.log");
                }else logginPath = Path.Combine(Path.GetTempPath(), "debugDatabase.log");

                if(!Logger.IsOpen)
                    Logger.Open(logginPath);
            }
            catch(Exception)
            {
            }
        }

        /// <summary>
        /// Passes isNew as skipInfo, so a new database skips reading the rescue trailer. On success
        /// it puts the given e-mail in place of whatever the trailer supplied. fileName is not
        /// used; the path always comes from DatabaseFile.
        /// </summary>
        public bool Open(string fileName, string password, string email,bool isNew = false)
        {
            var done = Open(password,isNew);
            if (done)
            {
                _email = email;
            }
            return done;
        }

        /// <summary>
        /// Order matters: first the reader and connection are released, then the rescue trailer is
        /// appended, then the file is copied to the backup. Both the append and the copy need the
        /// file free of SQLite. It returns false, leaving _sqlCon set, if disposing the reader or
        /// connection throws. Failures while saving or backing up are only logged, and it still
        /// returns true.
        /// </summary>
        public bool Close(bool skipInfo = false,bool skipBackup = false)
        {
            Logger.Write("Close Database");
            // With no connection it returns at once, so no rescue data is written and no backup is
            // taken.
            if (_sqlCon == null) return true;

            try
            {
                if (_reader != null)
                {
                    _reader.Close();
                    _reader.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Write("Close Database _reader: "+ex.StackTrace);
                return false;
            }

            try
            {
                _sqlCon.Close();
                _sqlCon.Dispose();
            }
            catch (Exception ex)
            {
                Logger.Write("Close Database _sqlCon: " + ex.StackTrace);
                return false;
            }

            try
            {
                _reader = null;
                _sqlCon = null;
            }
            catch (Exception ex)
            {
                Logger.Write("Close Database null: " + ex.StackTrace);
                return false;
            }

            var ask = string.IsNullOrWhiteSpace(_databaseFile);
            Logger.Write("Close Database IsNullOrWhiteSpace(_databaseFile): "+ask);
            // _databaseFile is set once Open hands the file to SQLite, so an open that fails there
            // (a wrong password) still writes back the trailer it stripped.
            if (ask) return true;

            try
            {
                // SaveRescueData appends to _databaseFile, so it must run before that field is
                // cleared on the next line.
                if (!skipInfo)
                {
                    SaveRescueData();
                }
            }
            catch (Exception)
            {
                Logger.Write("Close Database SaveResueData.");
            }
            

            _databaseFile = null;

            try
            {
                if (!skipBackup)
                {
                    MakeBackup();
                }
            }
            catch (Exception)
            {
                Logger.Write("Close Database MakeBackup.");
            }
                
            Logger.Write("Close Database return true");
            return true;
        }

        /// <summary>
        /// Returns the new category's Id, or -1 on any failure. parentId 0 inserts a root with
        /// ParentId NULL.
        /// </summary>
        public int AddCategory(string name, string tooltip, int parentId)
        {
            var newCategoryId = -1;
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    if (parentId == 0)
                    {
                        cmd.CommandText = "INSERT INTO `Category` (`Name`, `Tooltip`, `Bin`) VALUES (@name, @tooltip, 0)";
                        cmd.Parameters.AddWithValue("@name", Text(name));
                        cmd.Parameters.AddWithValue("@tooltip", Text(tooltip));
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText = $"INSERT INTO `Category` (`Name`, `Tooltip`, `ParentId`, `Bin`) VALUES (@name, @tooltip, {parentId}, 0)";
                        cmd.Parameters.AddWithValue("@name", Text(name));
                        cmd.Parameters.AddWithValue("@tooltip", Text(tooltip));
                        cmd.ExecuteNonQuery();
                    }

                    cmd.Parameters.Clear();
                    // With AUTOINCREMENT, Ids only grow, so max(Id) straight after the insert is
                    // the row just added.
                    cmd.CommandText = "SELECT max(Id) FROM Category";
                    newCategoryId = Convert.ToInt32(cmd.ExecuteScalar());
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                return -1;
            }

            return newCategoryId;
        }

        /// <summary>
        /// categoryId 0 leaves the Id column NULL, which is how uncategorized records are stored
        /// and later found with "Id IS NULL". Failures are only logged and never rethrown.
        /// </summary>
        public void AddRecord(int categoryId, string title, string login, string email, string password, string url, string about,string userElement, string passElement)
        {
            try
            {
                // Dates are stored as DateTime.ToBinary values in the INTEGER columns and read
                // back with DateTime.FromBinary. A new record gets the same value for created and
                // modified.
                var binDate = DateTime.Now.ToBinary();
                using (var cmd = _sqlCon.CreateCommand())
                {
                    if (categoryId == 0)
                    {
                        var columns = "`Title`, `Login`, `Email`, `Password`, `Url`, `About`, `DateCreated`, `DateModified`, `UserElement`, `PassElement`";
                        cmd.CommandText = $"INSERT INTO `Data` ({columns}) VALUES (@title, @login, @email, @password, @url, @about, {binDate}, {binDate}, @userElement, @passElement)";
                    }
                    else
                    {
                        var columns = "`Title`, `Login`, `Email`, `Password`, `Url`, `About`, `DateCreated`, `DateModified`, `Id`, `UserElement`, `PassElement`";
                        cmd.CommandText = $"INSERT INTO `Data` ({columns}) VALUES (@title, @login, @email, @password, @url, @about, {binDate}, {binDate}, {categoryId}, @userElement, @passElement)";
                        
                    }

                    cmd.Parameters.AddWithValue("@title", Text(title));
                    cmd.Parameters.AddWithValue("@login", Text(login));
                    cmd.Parameters.AddWithValue("@email", Text(email));
                    cmd.Parameters.AddWithValue("@password", Text(password));
                    cmd.Parameters.AddWithValue("@url", Text(url));
                    cmd.Parameters.AddWithValue("@about", Text(about));
                    cmd.Parameters.AddWithValue("@userElement", Text(userElement));
                    cmd.Parameters.AddWithValue("@passElement", Text(passElement));
                    cmd.ExecuteNonQuery();
                }

                //after success
                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                
            }
        }

        /// <summary>
        /// Because Open enables foreign keys, ON DELETE CASCADE also removes all descendant
        /// categories and every record in them. Errors are only logged.
        /// </summary>
        public void DeleteCategory(int categoryId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = $"DELETE FROM Category WHERE Id = {categoryId}";
                    cmd.ExecuteNonQuery();
                }

                // Deleting the bin itself clears the cached Id, so the next MoveToBin call creates
                // a new bin.
                if (categoryId == _deletedCategoryId) _deletedCategoryId = 0;
                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                
            }
        }

        public void RemoveEmptyCategories()
        {
        }

        /// <summary>
        /// Removes a record completely, unlike MoveRecordToBin. Errors are only logged.
        /// </summary>
        public void DeleteRecord(int id)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = $"DELETE FROM Data WHERE DataId = {id}";
                    cmd.ExecuteNonQuery();
                }
                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                
            }
        }

        public void UpdateRecord(int id, string column, string newValue)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    // column is placed in the SQL text as is, not bound, so it must be a real Data
                    // column name such as one from Columns. Each call also sets DateModified to
                    // the current time.
                    cmd.CommandText = 
                        $"UPDATE Data SET {column} = @value, DateModified = {DateTime.Now.ToBinary()} WHERE DataId = {id}";
                    cmd.Parameters.AddWithValue("@value", Text(newValue));
                    cmd.ExecuteNonQuery();
                }

                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                
            }
        }

        /// <summary>
        /// Rewrites every editable text field and DateModified but leaves the category, UserElement
        /// and PassElement as they are. Errors are only logged.
        /// </summary>
        public void UpdateRecord(int id, string newTitle, string newLogin, string newPassword, string newEmail, string newUrl ,string newAbout )
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = 
                        $"UPDATE Data SET `Title` = @title, `Login` = @login, `Password` = @password, `Email` = @email, `Url` = @url , `About` = @about, `DateModified` = {DateTime.Now.ToBinary()}  WHERE DataId = {id}";
                    cmd.Parameters.AddWithValue("@title", Text(newTitle));
                    cmd.Parameters.AddWithValue("@login", Text(newLogin));
                    cmd.Parameters.AddWithValue("@password", Text(newPassword));
                    cmd.Parameters.AddWithValue("@email", Text(newEmail));
                    cmd.Parameters.AddWithValue("@url", Text(newUrl));
                    cmd.Parameters.AddWithValue("@about", Text(newAbout));
                    cmd.ExecuteNonQuery();
                }

                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
            }
        }

        public void MoveRecord(int dataId, int newCategoryId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    // newCategoryId 0 stores NULL, making the record uncategorized. This method
                    // does not rebuild the category tree, since records are not part of it.
                    cmd.CommandText = newCategoryId == 0
                        ? $"UPDATE Data SET Id = NULL WHERE DataId = {dataId}"
                        : $"UPDATE Data SET Id = {newCategoryId} WHERE DataId = {dataId}";
                    cmd.ExecuteNonQuery();
                }
                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// newParentId 0 makes the category a root (NULL parent). The cached tree is rebuilt
        /// afterwards, and MoveCategoryToBin relies on that.
        /// </summary>
        public void MoveCategory(int categoryId, int newParentId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    if (newParentId == 0)
                    {
                        cmd.CommandText = $"UPDATE Category SET ParentId = NULL WHERE Id = {categoryId}";
                    }
                    else
                    {
                        cmd.CommandText = $"UPDATE Category SET ParentId = {newParentId} WHERE Id = {categoryId}";
                    }
                    cmd.ExecuteNonQuery();
                }

                UpdateCategories();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Empties the Data table, bin contents included, and leaves categories alone.
        /// </summary>
        public void DeleteAllRecords()
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Data";
                    cmd.ExecuteNonQuery();
                }
                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        public void DeleteAllRecordsFromCategory(int categoryId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    // Only direct members are removed; records in subcategories stay. categoryId 0
                    // matches no row, because NULL never equals 0.
                    cmd.CommandText = $"DELETE FROM Data WHERE Id = {categoryId}";
                    cmd.ExecuteNonQuery();
                }

                MicrosoftEdgeDatabaseSync();
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Moves a category under the bin, creating the bin first (Bin = 1, with the constructor's
        /// name and tooltip) if none exists. The whole subtree comes along because only this one
        /// ParentId changes.
        /// </summary>
        public void MoveCategoryToBin(int categoryId)
        {
            try
            {
                if (_deletedCategoryId != 0)
                {
                    MoveCategory(categoryId, _deletedCategoryId);
                }
                else
                {
                    using (var cmd = _sqlCon.CreateCommand())
                    {
                        cmd.CommandText =
                            "INSERT INTO Category (Name, Tooltip, Bin) VALUES (@name, @tooltip, 1)";
                        cmd.Parameters.AddWithValue("@name", Text(_GroupDeleted));
                        cmd.Parameters.AddWithValue("@tooltip", Text(_ToolTipNodeDeleted));
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        // sqlite_sequence holds the last AUTOINCREMENT value given out for
                        // Category, which is the Id of the bin row just inserted.
                        cmd.CommandText =
                            "SELECT seq FROM sqlite_sequence WHERE name = 'Category'";
                        var result = cmd.ExecuteScalar();
                        _deletedCategoryId = Convert.ToInt32(result);
                    }
                    MoveCategory(categoryId, _deletedCategoryId);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Creates the bin the same way as MoveCategoryToBin when needed, but with the literal
        /// tooltip 'Deleted'. Unlike MoveCategoryToBin it does not rebuild the cached tree, so a
        /// new bin appears in _categories only after the next category change.
        /// </summary>
        public void MoveRecordToBin(int dataId)
        {
            try
            {
                if (_deletedCategoryId != 0)
                {
                    MoveRecord(dataId, _deletedCategoryId);
                }
                else
                {
                    using (var cmd = _sqlCon.CreateCommand())
                    {
                        cmd.CommandText = "INSERT INTO Category (Name, Tooltip, Bin) VALUES (@name, 'Deleted', 1)";
                        cmd.Parameters.AddWithValue("@name", Text(_GroupDeleted));
                        cmd.ExecuteNonQuery();
                        cmd.Parameters.Clear();
                        cmd.CommandText =
                            "SELECT seq FROM sqlite_sequence WHERE name = 'Category'";
                        var result = cmd.ExecuteScalar();
                        _deletedCategoryId = Convert.ToInt32(result);
                    }
                    MoveRecord(dataId, _deletedCategoryId);
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Starts a scan of one category's direct records into the shared _reader, to be read with
        /// GetNextFromCategory. categoryId 0 selects uncategorized records.
        /// </summary>
        public void BeginReadFromCategory(int categoryId)
        {
            using (var cmd = _sqlCon.CreateCommand())
            {
                try
                {
                    if (categoryId == 0)
                    {
                        cmd.CommandText = $"SELECT * FROM Data WHERE Id IS NULL";
                    }
                    else
                    {
                        cmd.CommandText = $"SELECT * FROM Data WHERE Id = {categoryId}";
                    }

                    _reader = cmd.ExecuteReader();
                }
                catch (Exception ex)
                {
                    Logger.Write(ex.Message, ex.StackTrace);
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts a scan of every record, to be read with GetNextRecord, which skips anything
        /// inside the bin.
        /// </summary>
        public void BeginRecordRead()
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM Data";
                    _reader = cmd.ExecuteReader();
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Reports whether a category is the bin or nested anywhere under it, by walking the
        /// ParentId chain upward one query per level. Example: bin Id 5, category 7 with parent 6,
        /// and 6 with parent 5 gives 7 → 6 → 5 → true.
        /// </summary>
        public bool IsDeleted(int categoryId)
        {
            if (categoryId == 0)
                return false;

            if (_deletedCategoryId == 0)
                return false;

            if (categoryId == _deletedCategoryId)
                return true;

            using (var cmd = _sqlCon.CreateCommand())
            {
                cmd.CommandText = $"SELECT ParentId FROM Category WHERE Id = {categoryId}";
                var result = cmd.ExecuteScalar();
                try
                {
                    // At a root, ParentId is NULL and ExecuteScalar gives DBNull. Convert.ToInt32
                    // throws on that and the catch returns false. For an unknown Id it gives null,
                    // which converts to 0 and also ends in false.
                    return IsDeleted(Convert.ToInt32(result));
                }
                catch 
                {
                    return false; 
                }
            }
        }

        /// <summary>
        /// Advances the shared reader to the next record outside the bin and fills _record. On the
        /// end of the rows it closes the reader, nulls it and returns false. Each skipped bin
        /// record adds one level of recursion.
        /// </summary>
        public bool GetNextRecord()
        {
            if (_reader == null || _reader.IsClosed) return false;
            try
            {
                if (!_reader.Read())
                {
                    _reader.Close();
                    _reader = null;
                    return false;
                }

                // Column 9 is Data.Id, the category. NULL becomes 0, so uncategorized records are
                // never treated as deleted.
                var categoryId = _reader.IsDBNull(9) ? 0 : _reader.GetInt32(9);

                if (IsDeleted(categoryId))
                {
                    return GetNextRecord();
                }

                _record = new Record(_reader.GetInt32(0), _reader.GetString(1), _reader.GetString(2),
                    _reader.GetString(3), _reader.GetString(4), _reader.GetString(5), _reader.GetString(6),
                    DateTime.FromBinary(_reader.GetInt64(7)), DateTime.FromBinary(_reader.GetInt64(8)), categoryId, _reader.GetString(10), _reader.GetString(11));
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }

            return true;
        } 

        /// <summary>
        /// Same row mapping as GetNextRecord but with no bin filter, and it expects a scan started
        /// by BeginReadFromCategory, since it does not check _reader for null.
        /// </summary>
        public bool GetNextFromCategory()
        {
            try
            {
                if (!_reader.Read())
                {
                    _reader.Close();
                    _reader = null;
                    return false;
                }

                _record = new Record(_reader.GetInt32(0), _reader.GetString(1), _reader.GetString(2),
                    _reader.GetString(3), _reader.GetString(4), _reader.GetString(5), _reader.GetString(6),
                    DateTime.FromBinary(_reader.GetInt64(7)), DateTime.FromBinary(_reader.GetInt64(8)),
                    _reader.IsDBNull(9) ? 0 : _reader.GetInt32(9), _reader.GetString(10), _reader.GetString(11));
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }

            return true;
        }

        /// <summary>
        /// Returns the record with that DataId, or null when none exists. It uses its own reader,
        /// so it does not disturb a scan running on _reader.
        /// </summary>
        public Record GetRecord(int id)
        {
            Record record = null;

            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = $"SELECT * FROM Data WHERE DataId = {id}";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            record = new Record(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6),
                                DateTime.FromBinary(reader.GetInt64(7)), DateTime.FromBinary(reader.GetInt64(8)),
                                reader.IsDBNull(9) ? 0 : reader.GetInt32(9), reader.GetString(10), reader.GetString(11));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }

            return record;
        }

        /// <summary>
        /// Depth-first search below parent. A match sets result through the ref, and the search
        /// stops at that level as soon as a match is found.
        /// </summary>
        private void FindCategory(int categoryId, Category parent, ref Category result)
        {
            if (parent == null)
                return;

            if (parent.Id == categoryId)
            {
                result = parent;
                return;
            }

            foreach (var child in parent.Children)
            {
                if (child.Id == categoryId)
                {
                    result = child;
                    return;
                }

                FindCategory(categoryId, child, ref result);
            }
        }

        /// <summary>
        /// Searches the cached tree root by root and stops at the first hit. It returns null for an
        /// unknown Id, and it needs a prior Open because _categories is null until then.
        /// </summary>
        public Category GetCategory(int id)
        {
            Category category = null;

            for (int i = 0; i < _categories.Count; i++)
            {
                FindCategory(id, _categories[i], ref category);
                if (category != null) break;
            }

            return category;
        }

        public Record GetLastRecord()
        {
            Record record = null;

            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    // Picks the row with the highest DataId, which under AUTOINCREMENT is the one
                    // inserted most recently. An empty table gives a NULL max, which matches
                    // nothing, so null is returned.
                    cmd.CommandText = @"Select * FROM Data WHERE (DataId = (SELECT max(DataId) FROM Data))";
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            record = new Record(reader.GetInt32(0), reader.GetString(1), reader.GetString(2),
                                reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetString(6),
                                DateTime.FromBinary(reader.GetInt64(7)), DateTime.FromBinary(reader.GetInt64(8)),
                                reader.IsDBNull(9) ? 0 : reader.GetInt32(9), reader.GetString(10), reader.GetString(11));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }

            return record;
        }

        /// <summary>
        /// Counts the category's own records plus, when asked, those of every descendant, recursing
        /// through Children in the cached tree. Bin records are counted like any others.
        /// </summary>
        public int GetRecordCount(Category category, bool includeSubcategories)
        {
            int count = GetRecordCount(category.Id);
            if (includeSubcategories)
            {
                for (int i = 0; i < category.Children.Count; i++)
                {
                    count += GetRecordCount(category.Children[i], true);
                }
            }

           
            return count;
        }

        public int GetRecordCount(int categoryId, bool includeSubcategories = false)
        {
            // Category 0 with subcategories counts every record in the database, because every
            // category, bin included, counts as under the unnamed root. Without subcategories, 0
            // counts only uncategorized records.
            if (categoryId == 0 & includeSubcategories)
            {
                return GetTotalRecordCount();
            }

            if (includeSubcategories)
            {
                return GetRecordCount(GetCategory(categoryId), true);
            }

            return GetRecordCount(categoryId);
        }

        private int GetRecordCount(int categoryId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    // A category Id compared with "=" never matches NULL, so uncategorized records
                    // need the separate IS NULL form.
                    cmd.CommandText =
                        categoryId == 0
                            ? "SELECT COUNT(DataId) FROM Data WHERE Id IS NULL"
                            : $"SELECT COUNT(DataId) FROM Data WHERE Id = {categoryId}";

                    var result = cmd.ExecuteScalar();
                    return result != DBNull.Value ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        public int GetTotalRecordCount()
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = "SELECT COUNT(DataId) FROM Data";
                    var result = cmd.ExecuteScalar();
                    return result != DBNull.Value ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// Counts only direct children. Category 0 counts the root categories.
        /// </summary>
        public int GetCategoryCount(int categoryId)
        {
            try
            {
                using (var cmd = _sqlCon.CreateCommand())
                {
                    cmd.CommandText = categoryId == 0
                        ? $"SELECT COUNT(Id) FROM Category WHERE ParentId IS NULL"
                        : $"SELECT COUNT(Id) FROM Category WHERE ParentId = {categoryId}";

                    var result = cmd.ExecuteScalar();
                    return result != DBNull.Value ? Convert.ToInt32(result) : 0;
                }
            }
            catch (Exception ex)
            {
                Logger.Write(ex.Message, ex.StackTrace);
                throw;
            }
        }

        /// <summary>
        /// The file ends with [UTF-8 payload][one length byte]. Example: a 180-byte payload is
        /// followed by the byte 180, making a 181-byte trailer, and the method returns 181. It
        /// returns 0 whenever there is no usable trailer or anything throws. Since the length is a
        /// single byte, the payload it can locate is at most 255 bytes.
        /// </summary>
        public static int ReadRescueData(out string password, out string email,out string question , out string answer, bool removeInfo = true)
        {
            Logger.Write("ReadRescueData(): ");
            password = email = question = null;
            answer = null;
            string[] result;
            int length;
            try
            {
                using (var fileStream = new FileStream(DatabaseFile, FileMode.Open, FileAccess.ReadWrite))
                {
                    // Reads the final byte of the file as the payload length. A 0 there means
                    // there is no trailer.
                    fileStream.Seek(-1, SeekOrigin.End);
                    length = fileStream.ReadByte();
                    if (length <= 0) return 0;

                    // Steps back over the payload and the length byte itself, hence length + 1.
                    fileStream.Seek(-length - 1, SeekOrigin.End);
                    var buffer = new byte[length];
                    fileStream.Read(buffer, 0, length);

                    // At least two parts are needed to continue, but four are read below. With two
                    // or three parts the indexing throws, and the catch returns 0.
                    result = Encoding.UTF8.GetString(buffer).Split(new[] { Delimiter }, StringSplitOptions.RemoveEmptyEntries);
                    if (result.Length < 2)
                        return 0;

                    if (removeInfo)
                    {
                        // Cuts the trailer off so that SQLite is handed only database bytes. This
                        // happens before decryption, so if decryption fails the file is still left
                        // without the trailer.
                        fileStream.SetLength(fileStream.Length - (length + 1));
                    }
                }

                password = Crypto.DecryptStringAes(result[0]);
                email = Crypto.DecryptStringAes(result[1]);
                question = Crypto.DecryptStringAes(result[2]);
                answer = Crypto.DecryptStringAes(result[3]);
                return length +1;
            }
            catch (Exception ex)
            {
                Logger.Write("ReadRescueData(): exception "+ex.StackTrace);
                return 0;
            }
        }

        /// <summary>
        /// Appends the trailer that ReadRescueData expects: the four AES-encrypted values joined by
        /// Delimiter, then one byte holding the payload length. It writes nothing unless all four
        /// values are non-empty, and it must run while no connection holds the file.
        /// </summary>
        private void SaveRescueData()
        {
            Logger.Write("SaveResueData()");
            if (_password == null || _email == null ||
                _password.Length == 0 || _email.Length == 0 ||
                _question == null || _answer == null ||
                _question.Length == 0 || _answer.Length == 0)
                    return;

            string write = Crypto.EncryptStringAes(_password) + Delimiter +
                           Crypto.EncryptStringAes(_email) + Delimiter +
                           Crypto.EncryptStringAes(_question) + Delimiter +
                           Crypto.EncryptStringAes(_answer);


            var buffer = Encoding.UTF8.GetBytes(write);
            using (var fileStream = new FileStream(_databaseFile, FileMode.Append, FileAccess.Write))
            {
                fileStream.Write(buffer, 0, buffer.Length);
                // Casting to byte keeps only the low 8 bits of the payload length, so the length
                // byte is exact only for payloads of up to 255 bytes.
                fileStream.WriteByte((byte)buffer.Length);
            }
        }

        /// <summary>
        /// Envelope for DataToJson's output: a type tag and the encrypted payload string.
        /// </summary>
        internal class JsonFormat
        {
            public string type;
            public string value;
        }

        /// <summary>
        /// Collects the records of every category into one list, serializes it, encrypts the text
        /// with CryptoJS-formatted AES, and wraps it in a JsonFormat tagged "creeds". Uncategorized
        /// records (Id NULL) are not included because only real category Ids are scanned. Returns
        /// an empty string when closed or on any error.
        /// </summary>
        private string DataToJson()
        {
            if (!IsOpen) return String.Empty;
            try
            {
                List<Record> listRecords = new List<Record>();
                // Each category's scan runs to completion before the next BeginReadFromCategory
                // replaces the shared reader.
                foreach (var category in this.GetCategoryList())
                {
                    this.BeginReadFromCategory(category.Id);
                    while (GetNextFromCategory())
                    {
                        listRecords.Add(this.CurrentRecord);
                    }
                }

                string encoded = Crypto.EncryptStringAES_CryptoJS_Formated(Serializer.SerializeObject(listRecords));
                return Serializer.SerializeObject(new JsonFormat { type = "creeds", value = encoded });
            }
            catch(Exception ex)
            {
                Logger.Write("DatabaseDriver.cs", 1195, ex.Message, ex.StackTrace);
                return string.Empty;
            }
        }

        private void MicrosoftEdgeDatabaseSync()
        {
        }

        public void SyncDatabaseWithMSEdge()
        {
            MicrosoftEdgeDatabaseSync();
        }

        /// <summary>
        /// Closes without writing rescue data or taking a backup, unlike Close() with its default
        /// arguments.
        /// </summary>
        public void Dispose()
        {
            Close(skipInfo: true,skipBackup:true);
        }
    }
}
