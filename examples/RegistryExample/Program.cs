using System;
using Microsoft.Win32;
using Util;
using Util.RegTools;

// Sets values of each kind under the key given on the command line (such as
// HKEY_CURRENT_USER\Software\RegistryExample) and under its subkey Sub, reads them through the
// 64-bit and 32-bit views, exports the key, deletes it, imports the text and prints the values again.
class Program
{
    static void Main(string[] args)
    {
        string key = args[0];
        RegHelper.SplitFullKeyName(key, out var hive, out var subKey);
        RegistryKey root = hive == Util.RegTools.RegHive.LocalMachine ? Registry.LocalMachine : Registry.CurrentUser;
        using (var created = root.CreateSubKey(subKey))
        {
            created.SetValue("Paths", new[] { "one", "two" }, RegistryValueKind.MultiString);
            created.SetValue("Home", "%HOME%\\data", RegistryValueKind.ExpandString);
            created.CreateSubKey("Sub").Close();
        }
        Registry32.SetValue(key, "Text", "hello \"registry\"", RegistryValueKind.String);
        Registry64.SetValue(key, "Count", 42, RegistryValueKind.DWord);
        Registry32.SetValue(key, "Big", 1L << 40, RegistryValueKind.QWord);
        Registry64.SetValue(key, "Bytes", new byte[] { 1, 2, 254, 255 }, RegistryValueKind.Binary);
        Registry32.SetValue(key + "\\Sub", "Inner", "inside", RegistryValueKind.String);

        Console.WriteLine("64-bit view: Text={0} Count={1} Big={2}", Registry64.GetValue(key, "Text"),
            Registry64.GetValue(key, "Count"), Registry64.GetValue(key, "Big"));
        var key64 = (hive == Util.RegTools.RegHive.LocalMachine ? Registry64.LocalMachine : Registry64.CurrentUser).OpenSubKey(subKey);
        Console.WriteLine("{0}: {1} values ({2}), {3} subkeys ({4}), Bytes={5}", key64.Name, key64.ValueCount,
            string.Join(",", key64.GetValueNames()), key64.SubKeyCount, string.Join(",", key64.GetSubKeyNames()),
            BitConverter.ToString((byte[])key64.GetValue("Bytes")));
        key64.Close();
        Console.WriteLine("32-bit view: Text={0} Inner={1}", Registry32.GetValue(key, "Text"), Registry32.GetValue(key + "\\Sub", "Inner"));
        Print(key);

        string exported;
        using (var key32 = Registry32.OpenSubKey(key))
            exported = key32.Export();
        Console.WriteLine(exported);

        int cut = subKey.LastIndexOf('\\');
        using (var parent = Registry32.OpenSubKey(key.Substring(0, key.Length - subKey.Length + cut)))
            parent.DeleteSubKeyTree(subKey.Substring(cut + 1));
        Console.WriteLine("deleted: {0}", Registry32.OpenSubKey(key) == null);

        RegHelper.ImportKey(exported, false);
        Console.WriteLine("imported:");
        Print(key);

        using (var key32 = Registry32.OpenRegKey((RegHiveType)hive.ToUInt32(), subKey, true))
        {
            key32.DeleteValue("Text");
            key32.DeleteSubKey("Sub");
        }
        Console.WriteLine("after DeleteValue(Text) and DeleteSubKey(Sub):");
        Print(key);
    }

    static void Print(string key)
    {
        using (var key32 = Registry32.OpenSubKey(key))
        {
            Console.WriteLine("{0}: {1} values, subkeys: {2}", key32.Name, key32.ValueCount, string.Join(",", key32.GetSubKeyNames()));
            foreach (var name in key32.GetValueNames())
            {
                var value = key32.GetValue(name, out var kind);
                Console.WriteLine("  {0} ({1}) = {2}", name, kind, value is byte[] bytes ? BitConverter.ToString(bytes) : value);
            }
        }
    }
}
