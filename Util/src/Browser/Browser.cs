using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Util.Browser
{
    /// <summary>
    /// A browser whose traces can be listed and removed: history, cookies, saved logins, form
    /// data and profiles. The listing methods report each find through the events, and stop when a
    /// listener answers false.
    /// </summary>
    public abstract class Browser
    {
        public event Func<URL, bool> UrlFound;
        public event Func<CookieInfo, bool> CookieFound;
        public event Func<Login, bool> LoginFound;
        public event Action<URL> UrlReplaced;

        public abstract Browsers BrowserType { get; }

        public abstract bool GetHistory(out List<URL> urls, CancellationTokenSource cts);
        public abstract int GetHistoryCount();
        public abstract int ClearHistory(List<URL> urls, CancellationTokenSource ctsClean);
        public abstract void ClearAllHistory(CancellationTokenSource ctsClean);
        public abstract void RemoveFromHistory(List<URL> itemsToRemove);
        /// <summary>Each item's Url is "old|new": the old address is replaced by the new one.</summary>
        public abstract int ReplaceInHistory(List<URL> urlList);

        public abstract bool GetCookies(out List<CookieInfo> cookies, CancellationTokenSource cts);
        public abstract int GetCookiesCount();
        public abstract int RemoveCookies(List<CookieInfo> cookies);
        public abstract void RemoveAllCookies(CancellationTokenSource ctsClean);
        public abstract List<CookieInfo> SaveCookies(string destinationFolder);
        public abstract List<CookieInfo> ReadCookies(string destinationFolder);
        public abstract void ResetCookies(string destinationFolder);

        public abstract bool GetLogins(out List<Login> logins, CancellationTokenSource cts);
        public abstract int GetLoginCount();
        public abstract int RemoveLogins(List<Login> logins, CancellationTokenSource ctsClean);
        public abstract void RemoveAllLogins(CancellationTokenSource ctsClean);

        public abstract List<string> GetFormDataValues(string fieldName);

        public abstract bool GetProfiles(out List<BrowserProfile> profiles, CancellationTokenSource cts);
        public abstract int GetProfileCount();
        public abstract void DeleteProfile(BrowserProfile profile);
        public abstract void DeleteAllProfiles(CancellationTokenSource ctsClean);
        public abstract void SaveSession(string destinationFolder, string fileName);

        protected bool OnUrlFound(URL url)
        {
            return UrlFound?.Invoke(url) ?? true;
        }

        protected bool OnCookieFound(CookieInfo cookie)
        {
            return CookieFound?.Invoke(cookie) ?? true;
        }

        protected bool OnLoginFound(Login login)
        {
            return LoginFound?.Invoke(login) ?? true;
        }

        protected void OnUrlReplaced(URL url)
        {
            UrlReplaced?.Invoke(url);
        }

        /// <summary>
        /// Lists the browser's cookies and keeps them in file, one a line: the file that holds
        /// it, host, name and value, separated by tabs.
        /// </summary>
        protected static List<CookieInfo> SaveCookies(Browser browser, string file)
        {
            browser.GetCookies(out var cookies, null);
            File.WriteAllLines(file, cookies.Select(cookie => string.Join("\t", cookie.Id, cookie.Host, cookie.Name, cookie.Value)));
            return cookies;
        }

        /// <summary>The cookies that SaveCookies kept in file; none when there is no file.</summary>
        protected static List<CookieInfo> ReadCookies(Browser browser, string file)
        {
            if (!File.Exists(file))
                return new List<CookieInfo>();
            return File.ReadAllLines(file).Select(line => line.Split('\t'))
                .Select(part => new CookieInfo(part[0], part[1], part[2], part[3], browser.BrowserType, part[0])).ToList();
        }
    }
}
