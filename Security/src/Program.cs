using System;
using System.Collections.Generic;
using System.IO;
using Alvolia.Manager;
using Setup;
using Util;
using Util.QuarantineFiles;

namespace Security
{
    /// <summary>
    /// The suite's program (LabelSetup.LabelNameNoSpace + ".exe"), as far as the uninstall guard
    /// starts it: "decrypt" restores the files vault's items to where they came from,
    /// "exportuninstall" writes the password vault's records as CSV to a file in the documents
    /// folder.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            switch (args.Length > 0 ? args[0] : string.Empty)
            {
                case "decrypt":
                    var vault = new QuarantineFiles(Helper.QuarantineFolder, null, null, null);
                    var items = vault.Items.Count;
                    var restored = vault.ExportFilesVaultToFolder(null, null);
                    Console.WriteLine($"decrypt: {items} items restored: {restored}");
                    return restored ? 0 : 1;
                case "exportuninstall":
                    var passwords = new DatabaseDriver(new[] { "All" }, string.Empty, string.Empty);
                    if (!passwords.Open(new WindowsLogonUser().SharedSecret))
                        return 1;
                    var lines = new List<string>();
                    passwords.BeginRecordRead();
                    while (passwords.GetNextRecord())
                        lines.Add(passwords.CurrentRecord.ToCsvString(passwords.GetCategoryList()));
                    passwords.Close();
                    var file = Path.Combine(Helper.DocumentsFolder, "Passwords.csv");
                    File.WriteAllLines(file, lines);
                    Console.WriteLine($"exportuninstall: {lines.Count} records written to {file}");
                    return 0;
            }
            Console.WriteLine("usage: Security.exe decrypt|exportuninstall");
            return 2;
        }
    }
}
