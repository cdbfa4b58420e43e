using System;
using System.IO;
using System.Threading;
using SavapiHelper;
using SavapiNET;
using static SavapiHelper.SavapiScanner;

// Initialises the suite's scanner (engine files from the MotifLib folder beside this program),
// runs a custom scan of the folder given on the command line, prints the states and the
// findings, cleans the first finding into the quarantine, deletes the second, turns on-access on and
// writes an infected file into the watched folder (SAVAPI_STUB_ONACCESS_DIR, when it is set),
// and tries the licence renewal.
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
        if (SavapiScanner.HistoryFile.IssueFiles.Count > 1)
        {
            var second = SavapiScanner.HistoryFile.IssueFiles[1];
            second.Action = CleanAction.Delete;
            SavapiScanner.CleanFile(second);
            Console.WriteLine("deleted: {0}, still there: {1}", second.FileDetails.Name, File.Exists(second.FileDetails.Name));
        }
        Console.WriteLine("quarantine: " + SavapiScanner.Quarantine.Items.Count);
        var watched = Environment.GetEnvironmentVariable("SAVAPI_STUB_ONACCESS_DIR");
        if (watched != null)
        {
            var threat = new ManualResetEvent(false);
            SavapiScanner.ApThreatFound += data =>
            {
                Console.WriteLine("on-access threat: {0} {1}", data.FileDetails.Name, data.MalwareInfo.Name);
                threat.Set();
            };
            Console.WriteLine("on-access started: " + SavapiScanner.OaScanner());
            File.WriteAllText(Path.Combine(watched, "written.txt"), "SECURITY-SUITE-HARMLESS-TEST-PATTERN");
            Console.WriteLine("threat reported: " + threat.WaitOne(5000));
            SavapiScanner.StopOaScan();
            Console.WriteLine("quarantine: " + SavapiScanner.Quarantine.Items.Count);
        }
        SavapiScanner.LicenseErrorExpired(true);
        Console.WriteLine("licence expired: " + Global.LicenseExpired);
        Savapi.Uninitialize();
    }
}
