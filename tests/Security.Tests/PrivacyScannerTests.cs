using System;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using Alvolia;
using Microsoft.Win32;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The privacy-trace scanners on traces made in a folder of their own, which APPDATA,
    /// LOCALAPPDATA and XDG_DATA_HOME (the trash) point at.
    /// </summary>
    [Collection("Vault")]
    public class PrivacyScannerTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly CancellationTokenSource cts = new CancellationTokenSource();

        public PrivacyScannerTests()
        {
            foreach (var name in new[] { "APPDATA", "LOCALAPPDATA", "XDG_DATA_HOME" })
                Environment.SetEnvironmentVariable(name, Directory.CreateDirectory(Path.Combine(folder, name)).FullName);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string NewFile(string path, string text) => TestFiles.Write(folder, path, text);

        private void Database(string path, string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + NewFile(path, "")))
            {
                connection.Open();
                new SQLiteCommand(sql, connection).ExecuteNonQuery();
            }
        }

        [Fact]
        public void RecycleBinCountsAndEmptiesTheTrash()
        {
            NewFile(@"XDG_DATA_HOME/Trash/files/a.txt", "a");
            NewFile(@"XDG_DATA_HOME/Trash/files/dir/b.txt", "b");
            NewFile(@"XDG_DATA_HOME/Trash/info/a.txt.trashinfo", "[Trash Info]");
            var scanner = new RecycleScanner();
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(2, scanner.Count);
            scanner.Delete(cts);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(folder, "XDG_DATA_HOME/Trash/files")));
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(0, scanner.Count);
        }

        [Fact]
        public void RegistryScannerLeavesMruListOutAndStopsWhenAsked()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\RunMRU"))
            {
                key.SetValue("a", "notepad");
                key.SetValue("b", "calc");
                key.SetValue("MRUList", "ab");
            }
            var scanner = new RunHistScanner();
            scanner.ItemCollected += (sender, count) => count < 2;
            Assert.False(scanner.Analyse(cts));
            scanner = new RunHistScanner();
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(2, scanner.Count);
            Assert.EndsWith(@"\a", scanner.Rezultati[0].Value);
            Assert.Equal(3, scanner.Delete(cts));
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(0, scanner.Count);
        }

        [Fact]
        public void SkypeScannerReadsAllThreeLayoutsAndEmptiesThem()
        {
            Database(@"APPDATA/Skype/alice/main.db",
                "create table messages (author, from_dispname, body_xml, dialog_partner, timestamp, chatmsg_status);" +
                "insert into messages values ('alice', 'Alice', '', 'bob', 1700000000, 2);" +
                "insert into messages values ('alice', 'Alice', '', 'bob', 1700000000, 1);");
            var store = @"LOCALAPPDATA/Packages/Microsoft.SkypeApp_x/LocalState/";
            Database(store + "live/skype.db",
                "create table messages (author, json, originalarrivaltime integer, sendingstatus);" +
                "insert into messages values ('bob', null, 1700000000000000, 2);");
            Database(store + "S4l-bob.db", "create table messagesv12 (nsp_data); insert into messagesv12 values ('{}');");
            var scanner = new SkypeScanner();
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(3, scanner.Count);
            Assert.Equal(4, scanner.Delete(cts));
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(0, scanner.Count);
        }

        [Fact]
        public void TrillianScannerCountsMessageLinesAndACancelStopsIt()
        {
            NewFile(@"APPDATA/Trillian/users/me/chat.log", "Session Start (bob)\nbob: hi\nme: hey\nSession Close (bob)\n");
            NewFile(@"APPDATA/Trillian/users/me/only-markers.log", "Session Start (eve)\nSession Close (eve)\n");
            var scanner = new TrillianScanner();
            Assert.True(scanner.Analyse(cts));
            Assert.Equal(2, scanner.Count);
            Assert.Equal(2, scanner.Delete(cts));
            Assert.True(File.Exists(Path.Combine(folder, @"APPDATA/Trillian/users/me/only-markers.log")));

            NewFile(@"APPDATA/Trillian/users/me/chat.log", "bob: hi\n");
            cts.Cancel();
            Assert.False(new TrillianScanner().Analyse(cts));
        }

        [Fact]
        public void TempScannerTakesOnlyFilesUnusedForADay()
        {
            var old = NewFile("old.tmp", "old");
            var recent = NewFile("recent.tmp", "new");
            File.SetLastWriteTime(old, DateTime.Now.AddHours(-48));
            File.SetLastAccessTime(old, DateTime.Now.AddHours(-48));
            var scanner = new WindowsTempScanner();
            Assert.True(scanner.Analyse(cts));
            Assert.Contains(scanner.TempFiles, file => file.Path == old);
            Assert.DoesNotContain(scanner.TempFiles, file => file.Path == recent);
        }
    }
}
