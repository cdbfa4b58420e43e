using System;
using System.IO;
using Util.QuarantineFiles;

// Usage: VaultExample.exe FOLDER PATH
// Adds PATH (a file or a folder) to the files vault FOLDER/Files Vault (the vault's folder name,
// which import looks for), lists the items, exports the vault to a zip, imports that zip into a
// second vault FOLDER/Imported/Files Vault and restores the first vault's items.
class Program
{
    static void Main(string[] args)
    {
        var folder = Path.Combine(Path.GetFullPath(args[0]), "Files Vault");
        var path = Path.GetFullPath(args[1]);
        Directory.CreateDirectory(folder);
        var vault = new QuarantineFiles(folder, "Documents", "Folder", "File");
        if (!vault.IsLoaded) vault.Load(folder);

        var skipped = new System.Collections.Generic.List<string>();
        if (Directory.Exists(path)) vault.AddFolder(path, 0, null, out skipped);
        else vault.Add(path, ItemType.File, "File", 0, p => Console.Write($"{p}% "), out skipped);
        Console.WriteLine($"added {path}, skipped {skipped.Count}, original still there: {File.Exists(path) || Directory.Exists(path)}");
        List("in the vault", vault);

        var zip = Path.Combine(Path.GetTempPath(), "vault-export.zip");
        vault.ExportFilesVaultToZip(zip, null);
        Console.WriteLine($"exported to {zip}");

        var second = Path.Combine(Path.GetFullPath(args[0]), "Imported", "Files Vault");
        Directory.CreateDirectory(second);
        var imported = new QuarantineFiles(second, "Documents", "Folder", "File");
        Console.WriteLine($"imported {imported.ImportFilesVault(zip, null).Count} files into {second}");
        List("in the second vault", imported);

        vault.ExportFilesVaultToFolder(null, null);
        Console.WriteLine($"restored, original back: {File.Exists(path) || Directory.Exists(path)}; items left: {vault.Items.Count}");

        vault.AddGlobalContextMenuItem("VaultExample", "/opt/VaultExample.exe", "vault.ico", "Add to the files vault");
        using (var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shell\VaultExample\command"))
            Console.WriteLine($"Explorer menu command: {key?.GetValue("")}");
        QuarantineFiles.RemoveGlobalContextMenuItem("VaultExample");
        Console.WriteLine($"menu entry removed: {Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"*\shell\VaultExample") == null}");
    }

    static void List(string title, QuarantineFiles vault)
    {
        vault.UpdateTotalsCounters();
        Console.WriteLine($"{title}: {vault.Items.Count} items");
        foreach (var item in vault.Items)
            Console.WriteLine($"  {item.Option} {item.OriginalName} ({item.OriginalSize} bytes) category {vault.Categories.List[item.Category].Name} from {item.OriginalPath}");
    }
}
