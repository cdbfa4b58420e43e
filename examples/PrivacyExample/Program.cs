using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Alvolia;
using Microsoft.Win32;

// Makes usage traces in the folders that APPDATA, LOCALAPPDATA, TMPDIR and XDG_DATA_HOME name
// (the trash, Skype databases in all three layouts, Trillian logs, old temp files) and in the
// registry (run history, media and Wordpad lists), then runs each privacy scanner's Analyse and
// Delete and prints what it found and removed.
class Program
{
    static void Main()
    {
        MakeTraces();
        var scanners = new Scanner[]
        {
            new RecycleScanner(), new RunHistScanner(), new WindowsMediaScanner(), new WordpadRecentScanner(),
            new SkypeScanner(), new TrillianScanner(), new WindowsTempScanner(), new YahooScanner()
        };
        foreach (var scanner in scanners)
        {
            int reported = 0;
            scanner.ItemCollected += (sender, count) => { reported = count; return true; };
            var cts = new CancellationTokenSource();
            Console.WriteLine("{0}: analyse {1}, count {2}, last reported {3}", scanner.GetType().Name, scanner.Analyse(cts), scanner.Count, reported);
            foreach (var record in scanner.Rezultati ?? new List<LocalRecords>())
                Console.WriteLine("  {0}: {1}", record.Title, record.Value);
            Console.WriteLine("  deleted {0}, count now {1}", scanner.Delete(cts), scanner.Count);
        }
    }

    static void MakeTraces()
    {
        string trash = Path.Combine(Environment.GetEnvironmentVariable("XDG_DATA_HOME"), "Trash");
        Directory.CreateDirectory(Path.Combine(trash, "files", "folder"));
        Directory.CreateDirectory(Path.Combine(trash, "info"));
        File.WriteAllText(Path.Combine(trash, "files", "note.txt"), "deleted note");
        File.WriteAllText(Path.Combine(trash, "files", "folder", "inner.txt"), "inner");
        File.WriteAllText(Path.Combine(trash, "info", "note.txt.trashinfo"), "[Trash Info]\nPath=/tmp/note.txt\n");

        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"))
        {
            key.SetValue("a", "notepad\\1");
            key.SetValue("b", "calc\\1");
            key.SetValue("MRUList", "ab");
        }
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\MediaPlayer\Player\RecentFileList"))
            key.SetValue("File0", @"C:\Music\song.mp3");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Applets\Wordpad\Recent File List"))
            key.SetValue("File1", @"C:\Docs\letter.rtf");

        string appData = Environment.GetEnvironmentVariable("APPDATA");
        Database(Path.Combine(appData, "Skype", "alice", "main.db"),
            "create table messages (author, from_dispname, body_xml, dialog_partner, timestamp, chatmsg_status);" +
            "insert into messages values ('alice', 'Alice', '<b>hi</b>', 'bob', 1700000000, 2);" +
            "insert into messages values ('alice', 'Alice', '', 'bob', 1700000100, 1);");
        string store = Path.Combine(Environment.GetEnvironmentVariable("LOCALAPPDATA"), "Packages", "Microsoft.SkypeApp_kzf8qxf38zg5c", "LocalState");
        Database(Path.Combine(store, "live#3abob", "skype.db"),
            "create table messages (author, json, originalarrivaltime integer, sendingstatus);" +
            "insert into messages values ('bob', '{}', 1700000000000000, 2);");
        Database(Path.Combine(store, "S4l-bob.db"),
            "create table messagesv12 (nsp_pk, nsp_data);" +
            "insert into messagesv12 values ('m1', '{}'); insert into messagesv12 values ('m2', '{}');");

        string logs = Path.Combine(appData, "Trillian", "users", "default");
        Directory.CreateDirectory(Path.Combine(logs, "logs"));
        File.WriteAllText(Path.Combine(logs, "chat.log"), "Session Start (bob)\nbob: hi\nme: hello\nSession Close (bob)\n");
        File.WriteAllText(Path.Combine(logs, "logs", "old.log"), "Session Start (eve)\neve: ping\n");

        string temp = Path.GetTempPath();
        foreach (var name in new[] { "old.tmp", Path.Combine("cache", "old.dat"), "new.tmp" })
        {
            var path = Path.Combine(temp, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, name);
            if (name == "new.tmp")
                continue;
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-48));
            File.SetLastAccessTime(path, DateTime.Now.AddHours(-48));
        }
    }

    static void Database(string file, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.Delete(file);
        using (var connection = new SQLiteConnection("Data Source=" + file))
        {
            connection.Open();
            using (var command = new SQLiteCommand(sql, connection))
                command.ExecuteNonQuery();
        }
    }
}
