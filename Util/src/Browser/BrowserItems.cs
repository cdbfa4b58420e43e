using System;

namespace Util.Browser
{
    // What the browser cleaners find, as the scanner delegates (003 Recover.cs) pass them on.
    public enum Browsers
    {
        Edge
    }

    /// <summary>A visited address from a browser's history; Checked marks it for cleaning.</summary>
    public class URL
    {
        public URL(int id, string url, string title, DateTime date, int visitCount, string profile)
        {
            Id = id;
            Url = url;
            Title = title;
            Date = date;
            VisitCount = visitCount;
            Profile = profile;
        }

        public int Id { get; }
        public string Url { get; set; }
        public string Title { get; }
        public DateTime Date { get; }
        public int VisitCount { get; }
        public string Profile { get; }
        public bool Checked { get; set; }
    }

    /// <summary>A saved login: the site, the user name and the password.</summary>
    public class Login
    {
        public Login(string url, string userName, string password)
        {
            Url = url;
            UserName = userName;
            Password = password;
        }

        public string Url { get; }
        public string UserName { get; }
        public string Password { get; }
        public bool Checked { get; set; }
    }

    /// <summary>A cookie: Id is the file that holds it, which deleting the cookie removes.</summary>
    public class CookieInfo
    {
        public CookieInfo(string id, string host, string name, string value, Browsers browser, string databasePath)
        {
            Id = id;
            Host = host;
            Name = name;
            Value = value;
            Browser = browser;
            DatabasePath = databasePath;
        }

        public string Id { get; }
        public string Host { get; }
        public string Name { get; }
        public string Value { get; }
        public Browsers Browser { get; }
        public string DatabasePath { get; }
    }

    public class BrowserProfile
    {
    }
}
