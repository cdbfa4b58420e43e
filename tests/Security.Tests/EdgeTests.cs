using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Util.Browser;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The legacy Edge browser's traces, made in a folder that XDG_DATA_HOME (Mono's local
    /// application data folder) points at.
    /// </summary>
    [Collection("Vault")]
    public class EdgeTests : IDisposable
    {
        // One folder for all: Edge reads its DOMStore folders once, when it is first used.
        private static readonly string folder = Path.Combine(Path.GetTempPath(), "EdgeTests");
        private readonly Edge edge;

        public EdgeTests()
        {
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
            edge = new Edge();
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private string NewFile(string path, string text) => TestFiles.Write(folder, path, text);

        [Fact]
        public void HistoryListsVisitedAddressesOfHistoryContainersAndCleansThem()
        {
            Edge.TempFilePath = Path.Combine(folder, "missing.dat");
            Assert.True(edge.GetHistory(out var none, null));
            Assert.Empty(none);

            Edge.TempFilePath = NewFile("WebCacheV01.dat", "");
            var visited = new DateTime(2024, 5, 1, 12, 0, 0);
            using (var connection = new SQLiteConnection("Data Source=" + Edge.TempFilePath))
            {
                connection.Open();
                new SQLiteCommand(
                    "create table Containers (ContainerId, Name, LastAccessTime);" +
                    "insert into Containers values (1, 'History', 0), (2, 'Content', 0);" +
                    "create table Container_1 (EntryId, Url, AccessedTime);" +
                    $"insert into Container_1 values (1, 'Visited: me@https://a.example/', {visited.ToFileTime()}), (2, 'Visited: me@https://b.example/', 0)," +
                    " (3, 'Visited: me@https://a.example/', 0), (4, 'Visited: me@file:///c.txt', 0);" +
                    "create table Container_2 (EntryId, Url, AccessedTime);" +
                    "insert into Container_2 values (5, 'Visited: me@https://d.example/', 0);", connection).ExecuteNonQuery();
            }
            var found = new List<string>();
            edge.UrlFound += url => { found.Add(url.Url); return true; };
            Assert.True(edge.GetHistory(out var urls, null));
            Assert.Equal(new[] { "https://a.example/", "https://b.example/" }, urls.Select(url => url.Url));
            Assert.Equal(found, urls.Select(url => url.Url));
            Assert.Equal(visited, urls[0].Date);
            Assert.Equal(3, edge.GetHistoryCount());

            urls[0].Checked = true;
            Assert.Equal(2, edge.ClearHistory(urls, null));
            Assert.Equal(1, edge.ReplaceInHistory(new List<URL> { new URL(0, "https://B.example/|https://e.example/", null, DateTime.Now, 0, null) }));
            edge.GetHistory(out urls, null);
            Assert.Equal("https://e.example/", urls.Single().Url);
            edge.ClearAllHistory(null);
            Assert.Equal(0, edge.GetHistoryCount());
        }

        [Fact]
        public void CookiesAreReadFromTextAndXmlFilesAndRemoved()
        {
            const string ac = "Packages/Microsoft.MicrosoftEdge_8wekyb3d8bbwe/AC/";
            NewFile(ac + "#!001/MicrosoftEdge/Cookies/me@a.example[1].cookie", "id\n42\na.example/\n0\n*\n");
            NewFile(ac + "INetCookies/me@b.example[1].txt", "lang\nen\nb.example/\n0\n*\n");
            NewFile(ac + "#!002/MicrosoftEdge/User/Default/DOMStore/X1/c.example[1].xml", "<root><item name=\"k\" value=\"v\"/></root>");
            NewFile(ac + "#!002/MicrosoftEdge/User/Default/DOMStore/X1/broken[1].xml", "not xml *");

            Assert.True(edge.GetCookies(out var cookies, null));
            Assert.Equal(new[] { "a.example id=42", "b.example lang=en", "broken =", "c.example k=v" },
                cookies.Select(cookie => $"{cookie.Host} {cookie.Name}={cookie.Value}").OrderBy(text => text));
            Assert.Equal(1, edge.GetCookiesCount());
            Assert.Equal(4, edge.SaveCookies(folder).Count);
            Assert.Equal("a.example", edge.ReadCookies(folder).First().Host);

            Assert.Equal(1, edge.RemoveCookies(cookies.Take(1).ToList()));
            edge.RemoveAllCookies(null);
            Assert.True(edge.GetCookies(out cookies, null));
            Assert.Empty(cookies);
        }

        [Fact]
        public void LoginsComeFromTheWebCredentialVaultAndFormEntriesFromTheRegistry()
        {
            NewFile("Microsoft/Vault/web-credentials", "https://a.example/\tann\tpw1\nhttps://b.example/\tbob\tpw2\n");
            Assert.True(edge.GetLogins(out var logins, null));
            Assert.Equal(new[] { "https://a.example/ ann pw1", "https://b.example/ bob pw2" },
                logins.Select(login => $"{login.Url} {login.UserName} {login.Password}"));
            logins[1].Checked = true;
            Assert.Equal(1, edge.RemoveLogins(logins, null));
            Assert.Equal(1, edge.GetLoginCount());
            edge.RemoveAllLogins(null);
            Assert.Equal(0, edge.GetLoginCount());

            var field = Encoding.Unicode.GetBytes("city\0");
            string name;
            using (var sha = SHA1.Create())
                name = BitConverter.ToString(sha.ComputeHash(field)).Replace("-", "");
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\IntelliForms\Storage1"))
                key.SetValue(name, ProtectedData.Protect(Encoding.Unicode.GetBytes("Paris\0Oslo\0"), field, DataProtectionScope.CurrentUser));
            Assert.Equal(new[] { "Paris", "Oslo" }, edge.GetFormDataValues("City"));
            Assert.Empty(edge.GetFormDataValues("street"));
        }
    }
}
