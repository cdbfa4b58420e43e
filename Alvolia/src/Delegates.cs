/*
 * Declares the category flags a scan or clean can select, and the delegate types for scan, clean,
 * Edge-operation, cookie and login-change callbacks. The callbacks for found URLs, logins, cookies
 * and profiles, and those for collected item counts, changed cookies and finished clean scans,
 * return bool to whoever invokes them. The other callbacks return nothing.
 */
using System.Collections.Generic;
using System;
using Alvolia.Manager;
using Util.Browser;

namespace Alvolia
{
    /// <summary>
    /// The members are distinct powers of two, so they combine with bitwise OR and are tested with
    /// HasFlag or a mask. For example, Cookies | Passwords is 12, and None (0) means that no
    /// category is set.
    /// </summary>
    [Flags] public enum Selection : uint
    {
        None = 0,
        BrowserHistory = 1,
        ImHistory = 2,
        Cookies = 4,
        Passwords = 8,
        Profiles = 16,
        Documents = 32
    }

    public delegate void ScanStartedDelegate(Scanner scanner);
    public delegate void ScanCompletedDelegate(int totalFound);
    public delegate void CleanAllCompletedDelegate();

    public delegate void OnChangeDelegate(Login login);

    public delegate bool ScannerUrlDelegate(Scanner scanner, URL url);
    public delegate bool ScannerLoginFoundDelegate(Scanner scanner, Login login);
    public delegate bool ScannerCookieFoundDelegate(Scanner scanner, CookieInfo cookie);
    public delegate bool ScannerProfileFoundDelegate(Scanner scanner, BrowserProfile profile);

    /// <summary>
    /// Inside the Alvolia namespace the name Action refers to this delegate, which returns bool,
    /// instead of System.Action.
    /// </summary>
    public delegate bool Action();

    public delegate bool CookiesChangedDelegate(List<CookieInfo> newCookies, bool isTimeElapsed);
    public delegate void BeginEdgeOperationDelegate();
    public delegate void EndEdgeOperationDelegate(bool resultOfOperation);
    public delegate void EdgeScanStartedDelegate(Scanner scanner);
    public delegate void ItemCleanedDelegate(Scanner scanner, int deletedCount);
    public delegate void ScannerCompletedDelegate(Scanner scanner);
    public delegate bool ScannerItemCollectedDelegate(Scanner scanner, int count);
    public delegate bool CleanScannerCompletedDelegate(Scanner scanner, int deletedCount);
}
