using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Alvolia.Manager;
using CustomAction;
using Microsoft.Deployment.WindowsInstaller;
using Util;
using Util.QuarantineFiles;

// Usage: InstallerExample.exe FilesManager|PasswordManager [PATH|TITLE]
// Stands for Windows Installer during an uninstall. With a second argument it first fills the
// vault that the mode names: the file or folder PATH goes into the files vault, or a login record
// TITLE into the logged-on user's password vault. Then it opens a session on the msi.dll
// stand-in with its log in the temp folder, sets CustomActionData, calls the uninstall guard
// action, prints the notice's texts and closes it after two seconds when it shows, and prints the
// session log and the result.
class Program
{
    static void Main(string[] args)
    {
        Console.OutputEncoding = new System.Text.UTF8Encoding(false);
        if (args.Length > 1 && args[0] == "FilesManager")
        {
            var vault = new QuarantineFiles(Setup.Helper.QuarantineFolder, "Documents", "Folder", "File");
            var path = Path.GetFullPath(args[1]);
            var skipped = new List<string>();
            if (Directory.Exists(path)) vault.AddFolder(path, 0, null, out skipped);
            else vault.Add(path, ItemType.File, "File", 0, null, out skipped);
            Console.WriteLine($"files vault: {vault.Items.Count} items");
        }
        else if (args.Length > 1)
        {
            var passwords = new DatabaseDriver(new[] { "All" }, string.Empty, string.Empty);
            passwords.Open(new WindowsLogonUser().SharedSecret);
            passwords.AddRecord(1, args[1], "user", "user@example.com", "secret", "https://example.com", "", "login", "password");
            Console.WriteLine($"password vault: {passwords.GetTotalRecordCount()} records");
            passwords.Close();
        }

        new Thread(CloseNotice) { IsBackground = true }.Start();
        var log = Path.Combine(Path.GetTempPath(), "InstallerExample.log");
        File.Delete(log);
        Installer.EnableLog(InstallLogModes.Info, log);
        using (var session = Installer.OpenPackage("Security.msi", true))
        {
            session["CustomActionData"] = args[0];
            var result = CustomActions.CustomActionByp(session);
            Console.Write(File.ReadAllText(log));
            Console.WriteLine("result: " + result);
        }
    }

    static void CloseNotice()
    {
        Form notice;
        while ((notice = Application.OpenForms.Cast<Form>().FirstOrDefault()) == null)
            Thread.Sleep(100);
        Thread.Sleep(2000);
        notice.Invoke(new Action(() =>
        {
            foreach (Control control in notice.Controls)
                if (!string.IsNullOrEmpty(control.Text))
                    Console.WriteLine("notice: " + control.Text);
            notice.Close();
        }));
    }
}
