using System;
using System.IO;
using Apc;
using ElamWrapper;
using Setup;

// Lays out what the installer would put in place (the MotifLib folder in the documents folder
// with the bridge, the key file and the elam_ppl bundle, and the suite's program beside Apc.dll),
// points the update check at the file NEWEST (holding a definitions version) when one is given,
// then takes the Security Center steps: provider name, log callback, authentication,
// registration, states ON and OFF, a substatus, an expiry notice in DAYS, the update check; it
// prints the bridge's state file, unregisters, prepares the uninstall, shuts the protected
// service down, prints the state file again, tries UninstallElam and CloseElam, and prints the log.
class Program
{
    static void Main(string[] args)
    {
        string home = AppDomain.CurrentDomain.BaseDirectory;
        string motifLib = Path.Combine(Helper.DocumentsFolder, "MotifLib");
        Directory.CreateDirectory(Path.Combine(motifLib, "elam_ppl"));
        File.Copy(Path.Combine(home, "MotifLib", "amswsccomm.dll"), Path.Combine(motifLib, "amswsccomm.dll"), true);
        File.WriteAllText(Path.Combine(motifLib, "HBEDV.KEY"), "key");
        string program = Path.Combine(home, LabelSetup.LabelNameNoSpace + ".exe");
        if (!File.Exists(program))
            File.Copy(typeof(Program).Assembly.Location, program);
        if (args.Length > 1)
        {
            var label = new Util.Settings(Path.Combine(Helper.DocumentsFolder, "label.settings"));
            if (File.Exists(Path.Combine(Helper.DocumentsFolder, "label.settings")))
                label.Load();
            label.Set("UpdateLink", new Uri(Path.GetFullPath(args[1])).AbsoluteUri);
        }
        string log = Path.Combine(Helper.DocumentsFolder, "debugApc.log");
        File.Delete(log);
        LoggerApc.Open(log);

        WscNotifier.ProviderName = LabelSetup.LabelName;
        WscNotifier.OpenElamLog();
        Console.WriteLine("authenticate: " + WscNotifier.Authenticate());
        Console.WriteLine("register: " + WscNotifier.RegisterInWsc());
        WscNotifier.UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_ON).Wait();
        WscNotifier.UpdateStatus(WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF, true).Wait();
        Console.WriteLine("substatus: " + WscNotifier.UpdateProtectionSettings(
            WSC_SECURITY_PRODUCT_SUBSTATUS.WSC_SECURITY_PRODUCT_SUBSTATUS_ACTION_RECOMMENDED));
        Console.WriteLine("expiration: " + WscNotifier.NotifyExpiration(int.Parse(args[0])));
        WscNotifier.UpdaterCheckAvailableUpdates();
        Console.WriteLine("update available: " + WscNotifier.UpdateStatus(
            WSC_SECURITY_PRODUCT_STATE.WSC_SECURITY_PRODUCT_STATE_OFF).Wait(30000) + " " + WscNotifier.UpdateAvailable);
        string state = Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".amswsccomm.state");
        Console.WriteLine(File.ReadAllText(state));

        Console.WriteLine("unregister: " + WscNotifier.UnRegisterInWsc());
        Console.WriteLine("prepare uninstall: " + WscNotifier.PrepareUninstall());
        Console.WriteLine("shut down service: " + WscNotifier.ShutDownAmsProtectedService());
        Console.WriteLine(File.ReadAllText(state));
        Console.WriteLine("close: " + WscNotifier.CloseElam());
        Console.WriteLine("uninstall: " + WscNotifier.UninstallElam(log));
        Console.WriteLine(File.ReadAllText(log));
    }
}
