using System;
using System.IO;
using SavapiNET;

// Initialises the engine from the MotifLib folder beside this program, scans the folder given on
// the command line and prints each file's answer and malware name.
class Program
{
    static void Main(string[] args)
    {
        Savapi.SavapiSdkBinPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MotifLib");
        Savapi.Initialize(12870, ProtectionCloud.Disabled, OnAccessScan.Disabled);
        Console.WriteLine(Savapi.EngineVersion);
        using (Scanner scanner = Savapi.CreateScanner())
        {
            scanner.OnReportFileStatus += (sender, e) => Console.WriteLine("{0}: {1} {2}", e.FileName,
                e.FileStatusData.ScanAnswer, e.FileStatusData.MalwareInfo.Name);
            scanner.OnReportError += (sender, e) => Console.WriteLine("error: {0}", e.Exception.Message);
            scanner.ScanDirectory(args[0], args.Length > 1 ? args[1] : "*");
        }
        Savapi.Uninitialize();
    }
}
