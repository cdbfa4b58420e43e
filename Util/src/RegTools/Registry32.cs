/*
 * Static entry points that read, write and open keys in the 32-bit registry view, given a full key
 * name or a hive. GetValue and SetValue open a raw handle for a single call through RegHelper with
 * the WOW64 32-bit flag, while OpenRegKey and OpenSubKey return RegKey32 objects.
 */
using System;
using Microsoft.Win32;


namespace Util.RegTools
{
    /// <summary>
    /// Entry points over the 32-bit view. The three root objects are shared by all callers, and
    /// OpenSubKey on a root reuses that same object; OpenRegKey opens from a root of its own.
    /// </summary>
    public static class Registry32
    {
        public static RegKey32 LocalMachine = RegKey32.OpenHive(RegHive.LocalMachine);
        public static RegKey32 CurrentUser = RegKey32.OpenHive(RegHive.CurrentUser);
        public static RegKey32 ClassesRoot = RegKey32.OpenHive(RegHive.ClassesRoot);

        public static object GetValue(string fullKeyName, string valueName)
        {
            // Returns null when the key cannot be opened, and also when the key opens but the
            // value is missing, since no default is passed.
            return RegHelper.GetRegKeyValue(fullKeyName, RegSAM.WOW64_32Key, valueName);
        }

        public static void SetValue(string fullKeyName, string valueName, object value, RegistryValueKind type)
        {
            RegHelper.SplitFullKeyName(fullKeyName, out var hive, out var key);
            // The key must already exist, because SetRegKeyValue opens without creating and
            // otherwise throws Win32Exception.
            RegHelper.SetRegKeyValue(hive, key, RegSAM.WOW64_32Key, valueName, type, value);
        }

        public static RegKey32 OpenRegKey(RegHiveType hive, string key, bool writable = false)
        {
            switch (hive)
            {
                case RegHiveType.CurrentUser:
                    return RegKey32.OpenHive(RegHive.CurrentUser).OpenSubKey(key, writable);
                case RegHiveType.LocalMachine:
                    return RegKey32.OpenHive(RegHive.LocalMachine).OpenSubKey(key, writable);
                default:
                    throw new ArgumentException("Argument is out of range", "hive");
            }
        }
        public static RegKey32 OpenSubKey(string fullKeyName)
        {
            RegHelper.SplitFullKeyName(fullKeyName, out var hHive, out var k);
            var hiveType = (RegHiveType)hHive.ToUInt32();
            // The key is opened read-only; OpenRegKey throws ArgumentException for any hive value
            // other than its two cases.
            return OpenRegKey(hiveType, k);
        }



    }
}
