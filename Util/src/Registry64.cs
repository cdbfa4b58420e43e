/*
 * Gives registry access by full key name, such as HKEY_LOCAL_MACHINE\Software\X, on top of
 * RegKey64, always passing RegSAM.WOW64_64Key. GetValue and SetValue split the name into a hive
 * handle and a subkey path, then call RegKey64's static open-and-read or open-and-write helpers.
 */
using System;
using Microsoft.Win32;

namespace Util
{
    //http://pinvoke.net/default.aspx/Enums.RegistryRights
    //http://pinvoke.net/default.aspx/advapi32.RegQueryValueEx
    public static class Registry64
    {
        /// <summary>
        /// Unopened hive instances shared by all callers; the first OpenSubKey on one turns that
        /// shared object into the opened key until it is closed.
        /// </summary>
        public static RegKey64 LocalMachine = RegKey64.OpenHive(RegHive.HKEY_LOCAL_MACHINE);

        public static RegKey64 CurrentUser = RegKey64.OpenHive(RegHive.HKEY_CURRENT_USER);

        public static object GetValue(string fullKeyName, string valueName)
        {
            SplitFullKeyName(fullKeyName, out var hHive, out var subKey);
            return RegKey64.GetRegKey(hHive, subKey, RegSAM.WOW64_64Key, valueName);
        }

        public static void SetValue(string fullKeyName, string valueName, object value, RegistryValueKind type)
        {
            SplitFullKeyName(fullKeyName, out var hHive, out var subKey);
            RegKey64.SetRegKey(hHive, subKey, RegSAM.WOW64_64Key, valueName, type, value);
        }

        /// <summary>
        /// Splits at the first backslash, so HKEY_CURRENT_USER\A\B gives hive HKEY_CURRENT_USER and
        /// subKey A\B. A name with no backslash makes IndexOf return -1, and Substring then throws.
        /// Any hive name other than the two matched falls back to the current user hive.
        /// </summary>
        private static void SplitFullKeyName(string fullKeyName, out UIntPtr hHive, out string subKey)
        {
            int i = fullKeyName.IndexOf('\\');
            string hive = fullKeyName.Substring(0, i);
            subKey = fullKeyName.Substring(i + 1);

            switch (hive)
            {
                case "HKEY_LOCAL_MACHINE":
                    hHive = RegHive.HKEY_LOCAL_MACHINE;
                    break;
                case "HKEY_CURRENT_USER":
                    hHive = RegHive.HKEY_CURRENT_USER;
                    break;
                default:
                    hHive = RegHive.HKEY_CURRENT_USER;
                    break;
            }

        }
    }
}
