/*
 * Stand-in for ManagedEsent (Microsoft.Isam.Esent.Interop), the managed face of the Windows
 * database engine ESENT, with only the types and calls that Util.Browser.Edge makes. ESENT is not
 * to be had here: the database is an SQLite file, each ESENT table an SQLite table of the same
 * name and columns, and a cursor walks a table's rows in rowid order. Instances, their parameters
 * and the global page size change nothing; JetGetDatabaseFileInfo reads the page size from the
 * SQLite file's header.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text;

namespace Microsoft.Isam.Esent.Interop
{
    public enum JET_DbInfo { PageSize }
    public enum AttachDatabaseGrbit { None }
    public enum OpenDatabaseGrbit { None, Exclusive }
    public enum CloseDatabaseGrbit { None }
    public enum OpenTableGrbit { ReadOnly, Updatable }
    public enum JET_prep { Replace }
    public enum CommitTransactionGrbit { None }

    public struct JET_DBID
    {
        internal int Value;
    }

    public struct JET_COLUMNID
    {
        internal string Name;
    }

    public static class SystemParameters
    {
        public static int DatabasePageSize { get; set; }
    }

    public class Instance : IDisposable
    {
        public Instance(string name)
        {
        }

        public void Init()
        {
        }

        public void Dispose()
        {
        }
    }

    public class InstanceParameters
    {
        public InstanceParameters(Instance instance)
        {
        }

        public bool Recovery { get; set; }
        public bool CircularLog { get; set; }
    }

    /// <summary>A session holds the databases it opened, by JET_DBID, and its open transaction.</summary>
    public class Session : IDisposable
    {
        internal readonly List<SQLiteConnection> Databases = new List<SQLiteConnection>();
        internal readonly HashSet<string> Attached = new HashSet<string>();
        internal SQLiteTransaction Transaction;

        public Session(Instance instance)
        {
        }

        internal SQLiteCommand Command(JET_DBID dbid, string sql, params object[] values)
        {
            var command = new SQLiteCommand(sql, Databases[dbid.Value], Transaction);
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i]);
            return command;
        }

        public void Dispose()
        {
            foreach (var database in Databases)
                database?.Dispose();
        }
    }

    /// <summary>A cursor on a table: the rowids read at MoveBeforeFirst and the current one.</summary>
    public class Table : IDisposable
    {
        internal readonly Session Session;
        internal readonly JET_DBID Dbid;
        internal readonly string Name;
        internal List<long> Rows = new List<long>();
        internal int Current = -1;
        internal Dictionary<string, object> Update;

        public Table(Session session, JET_DBID dbid, string name, OpenTableGrbit grbit)
        {
            Session = session;
            Dbid = dbid;
            Name = name;
            if (!Api.GetTableNames(session, dbid).Contains(name))
                throw new EsentObjectNotFoundException(name);
        }

        internal string Quoted => "\"" + Name.Replace("\"", "\"\"") + "\"";

        internal object Read(JET_COLUMNID column)
        {
            using (var command = Session.Command(Dbid, $"SELECT \"{column.Name}\" FROM {Quoted} WHERE rowid = @p0", Rows[Current]))
            {
                var value = command.ExecuteScalar();
                return value is DBNull ? null : value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class EsentObjectNotFoundException : Exception
    {
        public EsentObjectNotFoundException(string name) : base("No such table: " + name)
        {
        }
    }

    public static class Api
    {
        public static void JetGetDatabaseFileInfo(string databaseName, out int value, JET_DbInfo infoLevel)
        {
            var header = new byte[18];
            using (var file = File.OpenRead(databaseName))
                file.Read(header, 0, header.Length);
            value = header[16] << 8 | header[17];
            if (value == 1)
                value = 65536;
        }

        public static void JetAttachDatabase(Session session, string database, AttachDatabaseGrbit grbit)
        {
            if (!File.Exists(database))
                throw new FileNotFoundException("No database file", database);
            session.Attached.Add(Path.GetFullPath(database));
        }

        public static void JetOpenDatabase(Session session, string database, string connect, out JET_DBID dbid, OpenDatabaseGrbit grbit)
        {
            if (!session.Attached.Contains(Path.GetFullPath(database)))
                throw new InvalidOperationException("The database is not attached: " + database);
            var connection = new SQLiteConnection("Data Source=" + database);
            connection.Open();
            session.Databases.Add(connection);
            dbid = new JET_DBID { Value = session.Databases.Count - 1 };
        }

        public static void JetCloseDatabase(Session session, JET_DBID dbid, CloseDatabaseGrbit grbit)
        {
            session.Databases[dbid.Value].Dispose();
            session.Databases[dbid.Value] = null;
        }

        public static IEnumerable<string> GetTableNames(Session session, JET_DBID dbid)
        {
            var names = new List<string>();
            using (var command = session.Command(dbid, "SELECT name FROM sqlite_master WHERE type = 'table'"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    names.Add(reader.GetString(0));
            return names;
        }

        public static IDictionary<string, JET_COLUMNID> GetColumnDictionary(Session session, Table table)
        {
            var columns = new Dictionary<string, JET_COLUMNID>(StringComparer.OrdinalIgnoreCase);
            using (var command = session.Command(table.Dbid, $"PRAGMA table_info({table.Quoted})"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    columns[reader.GetString(1)] = new JET_COLUMNID { Name = reader.GetString(1) };
            return columns;
        }

        public static void MoveBeforeFirst(Session session, Table table)
        {
            table.Rows = new List<long>();
            using (var command = session.Command(table.Dbid, $"SELECT rowid FROM {table.Quoted} ORDER BY rowid"))
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                    table.Rows.Add(reader.GetInt64(0));
            table.Current = -1;
        }

        public static bool TryMoveNext(Session session, Table table)
        {
            if (table.Current >= table.Rows.Count)
                return false;
            return ++table.Current < table.Rows.Count;
        }

        public static string RetrieveColumnAsString(Session session, Table table, JET_COLUMNID column)
        {
            return RetrieveColumnAsString(session, table, column, Encoding.Unicode);
        }

        public static string RetrieveColumnAsString(Session session, Table table, JET_COLUMNID column, Encoding encoding)
        {
            var value = table.Read(column);
            return value is byte[] bytes ? encoding.GetString(bytes) : value?.ToString();
        }

        public static long? RetrieveColumnAsInt64(Session session, Table table, JET_COLUMNID column)
        {
            var value = table.Read(column);
            return value == null ? (long?)null : Convert.ToInt64(value);
        }

        public static int? RetrieveColumnAsInt32(Session session, Table table, JET_COLUMNID column)
        {
            var value = table.Read(column);
            return value == null ? (int?)null : Convert.ToInt32(value);
        }

        /// <summary>Deletes the current row; the cursor stays on its place.</summary>
        public static void JetDelete(Session session, Table table)
        {
            using (var command = session.Command(table.Dbid, $"DELETE FROM {table.Quoted} WHERE rowid = @p0", table.Rows[table.Current]))
                command.ExecuteNonQuery();
        }

        public static void JetDeleteTable(Session session, JET_DBID dbid, string table)
        {
            using (var command = session.Command(dbid, $"DROP TABLE \"{table.Replace("\"", "\"\"")}\""))
                command.ExecuteNonQuery();
        }

        /// <summary>As in ESENT, an update is prepared only inside a transaction.</summary>
        public static void JetPrepareUpdate(Session session, Table table, JET_prep prep)
        {
            if (session.Transaction == null)
                throw new InvalidOperationException("Not in a transaction");
            table.Update = new Dictionary<string, object>();
        }

        public static void SetColumn(Session session, Table table, JET_COLUMNID column, string data, Encoding encoding)
        {
            table.Update[column.Name] = data;
        }

        /// <summary>Writes the columns set since JetPrepareUpdate to the current row.</summary>
        public static void JetUpdate(Session session, Table table)
        {
            var names = new List<string>(table.Update.Keys);
            var values = new List<object>();
            var sets = new List<string>();
            foreach (var name in names)
            {
                sets.Add($"\"{name}\" = @p{values.Count}");
                values.Add(table.Update[name]);
            }
            values.Add(table.Rows[table.Current]);
            using (var command = session.Command(table.Dbid, $"UPDATE {table.Quoted} SET {string.Join(", ", sets)} WHERE rowid = @p{values.Count - 1}", values.ToArray()))
                command.ExecuteNonQuery();
            table.Update = null;
        }

        public static void JetBeginTransaction(Session session)
        {
            session.Transaction = session.Databases.Find(database => database != null)?.BeginTransaction();
        }

        public static void JetCommitTransaction(Session session, CommitTransactionGrbit grbit)
        {
            session.Transaction?.Commit();
            session.Transaction = null;
        }
    }
}
