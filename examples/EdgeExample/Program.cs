using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Isam.Esent.Interop;
using Microsoft.Win32;
using Util.Browser;

// Builds the legacy Edge browser's data in the folder that XDG_DATA_HOME names (Mono's local
// application data folder): a web cache with two history containers, cookie files, stored web
// logins and form entries; lists them through Edge, removes some, lists again, then removes all.
class Program
{
    static readonly Edge Edge = new Edge();

    static void Main()
    {
        string data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        MakeBrowserData(data);
        List();

        Edge.GetHistory(out var urls, null);
        urls.First(url => url.Url.Contains("shop")).Checked = true;
        Console.WriteLine("cleared history rows: " + Edge.ClearHistory(urls, null));
        Edge.RemoveFromHistory(new List<URL> { new URL(0, "news.example", null, DateTime.Now, 0, null) });
        Console.WriteLine("replaced: " + Edge.ReplaceInHistory(new List<URL> { new URL(0, "https://mail.example/|https://mail.example/inbox", null, DateTime.Now, 0, null) }));
        Edge.GetCookies(out var cookies, null);
        Console.WriteLine("cookies saved: " + Edge.SaveCookies(data).Count + ", read back: " + Edge.ReadCookies(data).Count);
        Edge.ResetCookies(data);
        Console.WriteLine("removed cookies: " + Edge.RemoveCookies(cookies.Take(1).ToList()));
        Edge.GetLogins(out var logins, null);
        logins[0].Checked = true;
        Console.WriteLine("removed logins: " + Edge.RemoveLogins(logins, null));
        List();

        Edge.ClearAllHistory(null);
        Edge.RemoveAllCookies(null);
        Edge.RemoveAllLogins(null);
        Console.WriteLine("after removing all: history {0}, cookies {1}, logins {2}", Edge.GetHistoryCount(), Edge.GetCookiesCount(), Edge.GetLoginCount());
    }

    static void List()
    {
        using (var instance = new Instance("EdgeExample"))
        using (var session = new Session(instance))
        {
            Api.JetAttachDatabase(session, Edge.TempFilePath, AttachDatabaseGrbit.None);
            Api.JetOpenDatabase(session, Edge.TempFilePath, null, out var dbid, OpenDatabaseGrbit.None);
            Console.WriteLine("history containers: " + string.Join(", ", Edge.GetContainerNames(session, dbid)));
            Api.JetCloseDatabase(session, dbid, CloseDatabaseGrbit.None);
        }
        Edge.GetHistory(out var urls, null);
        Console.WriteLine("history ({0} rows):", Edge.GetHistoryCount());
        foreach (var url in urls)
            Console.WriteLine("  {0} {1:yyyy-MM-dd}", url.Url, url.Date);
        Edge.GetCookies(out var cookies, null);
        Console.WriteLine("cookies ({0} counted in xml):", Edge.GetCookiesCount());
        foreach (var cookie in cookies)
            Console.WriteLine("  {0} {1}={2} in {3}", cookie.Host, cookie.Name, cookie.Value, Path.GetFileName(cookie.Id));
        Edge.GetLogins(out var logins, null);
        Console.WriteLine("logins ({0}):", Edge.GetLoginCount());
        foreach (var login in logins)
            Console.WriteLine("  {0} {1} {2}", login.Url, login.UserName, login.Password);
        Console.WriteLine("form entries for 'email': " + string.Join(", ", Edge.GetFormDataValues("email")));
    }

    static void MakeBrowserData(string data)
    {
        // The web cache: the ESENT stand-in keeps each table as an SQLite table.
        Edge.TempFilePath = Path.Combine(data, "WebCacheV01.dat");
        File.Delete(Edge.TempFilePath);
        long now = DateTime.Now.ToFileTime();
        using (var connection = new SQLiteConnection("Data Source=" + Edge.TempFilePath))
        {
            connection.Open();
            new SQLiteCommand(
                "create table Containers (ContainerId integer, Name text, LastAccessTime integer);" +
                "insert into Containers values (1, 'History', 0), (2, 'HistoryDaily', 0), (3, 'Content', 0);" +
                "create table Container_1 (EntryId integer, Url text, AccessedTime integer);" +
                $"insert into Container_1 values (1, 'Visited: alice@https://news.example/', {now}), (2, 'Visited: alice@https://shop.example/cart', {now}), (3, 'Visited: alice@file:///C:/notes.txt', {now});" +
                "create table Container_2 (EntryId integer, Url text, AccessedTime integer);" +
                $"insert into Container_2 values (4, 'Visited: alice@https://shop.example/cart', {now}), (5, 'Visited: alice@https://mail.example/', {now});" +
                "create table Container_3 (EntryId integer, Url text, AccessedTime integer);" +
                $"insert into Container_3 values (6, 'Visited: alice@https://cdn.example/', {now});", connection).ExecuteNonQuery();
        }

        string ac = Path.Combine(data, "Packages", "Microsoft.MicrosoftEdge_8wekyb3d8bbwe", "AC");
        string cookies = Directory.CreateDirectory(Path.Combine(ac, "#!001", "MicrosoftEdge", "Cookies")).FullName;
        File.WriteAllText(Path.Combine(cookies, "alice@news.example[1].cookie"), "session\nabc123\nnews.example/\n9728\n0\n0\n0\n0\n*\n");
        File.WriteAllText(Path.Combine(cookies, "alice@shop.example[1].txt"), "cart\n3 items\nshop.example/\n9728\n0\n0\n0\n0\n*\n");
        string dom = Directory.CreateDirectory(Path.Combine(ac, "#!001", "MicrosoftEdge", "User", "Default", "DOMStore", "QX7Z")).FullName;
        File.WriteAllText(Path.Combine(dom, "mail.example[1].xml"), "<root><item name=\"theme\" value=\"dark\" ltime=\"1\" htime=\"2\"/></root><!--*-->\n");

        // The stored web logins, as the vaultcli stand-in keeps them.
        string vault = Directory.CreateDirectory(Path.Combine(data, "Microsoft", "Vault")).FullName;
        File.WriteAllText(Path.Combine(vault, "web-credentials"), "https://mail.example/\talice\tm41l\nhttps://shop.example/\talice.s\tsh0p\n");

        // Form entries for the field "email", protected for the user as Windows keeps them.
        var field = Encoding.Unicode.GetBytes("email\0");
        string valueName;
        using (var sha = SHA1.Create())
            valueName = BitConverter.ToString(sha.ComputeHash(field)).Replace("-", "");
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Internet Explorer\IntelliForms\Storage1"))
            key.SetValue(valueName, ProtectedData.Protect(Encoding.Unicode.GetBytes("alice@mail.example\0alice@work.example\0"), field, DataProtectionScope.CurrentUser));
    }
}
