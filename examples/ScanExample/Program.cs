using System;
using System.IO;
using System.Threading;
using SavapiHelper;
using SavapiNET;

// Initialises the suite's scanner (engine files from the MotifLib folder beside this program),
// runs a custom scan of the folder given on the command line, prints the states and the
// findings, cleans the first finding into the quarantine, and tries the licence renewal.
class Program
{
    static void Main(string[] args)
    {
        Savapi.SavapiSdkBinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotifLib");
        var scanner = new SavapiScanner(null);
        scanner.InitializeSavapi();
        var done = new ManualResetEvent(false);
        scanner.SavapiStateChanged += (sender, state) =>
        {
            Console.WriteLine("state: " + state);
            if (state == SavapiScanner.AppState.ScanFinished)
                done.Set();
        };
        File.WriteAllText(SavapiScanner.ScanFolderListFile, args[0]);
        SavapiScanner.ScanType = SavapiScanner.ScanTypes.Custom;
        SavapiScanner.RunType = SavapiScanner.RunTypes.Manual;
        scanner.StartScan();
        done.WaitOne();
        Thread.Sleep(200);
        Console.WriteLine("scanned: " + SavapiScanner.HistoryFile.TotalScanned);
        foreach (var issue in SavapiScanner.HistoryFile.IssueFiles)
            Console.WriteLine("found: {0} {1}", issue.FileDetails.Name, issue.MalwareInfo.Name);
        if (SavapiScanner.HistoryFile.IssueFiles.Count > 0)
        {
            var first = SavapiScanner.HistoryFile.IssueFiles[0];
            SavapiScanner.CleanFile(first);
            Console.WriteLine("cleaned: {0} {1}, still there: {2}", first.FileDetails.Name, first.CleanResult, File.Exists(first.FileDetails.Name));
        }
        SavapiScanner.LicenseErrorExpired(true);
        Console.WriteLine("licence expired: " + Global.LicenseExpired);
        Savapi.Uninitialize();
    }
}
