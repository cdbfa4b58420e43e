/*
 * Wraps one open registry key handle in the 32-bit view, opened through RegOpenKeyEx with the
 * WOW64 32-bit flag. A root object holds only a hive handle until OpenSubKey opens a path on it.
 * That call also caches the counts and longest name lengths from RegQueryInfoKey, which
 * GetValueNames and GetSubKeyNames then use. Value reads, writes and deletes go through RegHelper
 * or advapi32 on the cached handle, and Export writes the key and its subtree as .reg text. Close
 * and Dispose release the handle and clear the path.
 */
using System;
using System.ComponentModel;
using System.Text;
using System.Runtime.InteropServices;

namespace Util.RegTools
{
    public class RegKey32 : IDisposable
    {
        /// <summary>
        /// Zero until OpenSubKey succeeds, and zero again after Close.
        /// </summary>
        UIntPtr _hKey;
        UIntPtr _hive;
        /// <summary>
        /// These counts and lengths are a snapshot from open time; values or subkeys added later
        /// are not enumerated.
        /// </summary>
        uint _subKeyCount;
        uint _valueCount;
        uint _maxSubKeyLen;
        uint _maxClassLen;
        uint _maxValueNameLen;
        uint _maxValueLen;
        IntPtr _lastWriteTime;

        string _subKey { get; set; }

        StringBuilder _lpClass = new StringBuilder(512);
        /// <summary>
        /// Capacity in chars for the class name; RegQueryInfoKey overwrites it with the length of
        /// the class returned.
        /// </summary>
        uint _classLength = 512;

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern int RegDeleteTree(UIntPtr hKey, string lpSubKey);

        private RegKey32(UIntPtr hive)
        {
            _hive = hive;
        }
        /// <summary>
        /// On an object with no path, opens keyName on its own hive, stores the handle and path in
        /// this object and returns it. On an object that already has a path, opens path\keyName on
        /// a new object from the same hive, so opening "Software" and then "X" gives a separate key
        /// for "Software\X". An open failure returns null and clears the path; a RegQueryInfoKey
        /// failure closes the handle and throws Win32Exception.
        /// </summary>
        public RegKey32 OpenSubKey(string keyName, bool writable = false)
        {

            var samDesired = (int)RegSAM.QueryValue | (int)RegSAM.EnumerateSubKey | (int)RegSAM.Notify | (int)RegSAM.WOW64_32Key | (int)RegSAM.ReadControl;
            // Write access replaces the read mask with AllAccess, still in the 32-bit view.
            if (writable) samDesired = (int)RegSAM.AllAccess | (int)RegSAM.WOW64_32Key;
            if (!string.IsNullOrWhiteSpace(_subKey))
            {
                return OpenHive(_hive).OpenSubKey(_subKey + "\\" + keyName, writable);
            }
            _subKey = keyName;
            var res = RegHelper.RegOpenKeyEx(_hive, _subKey, 0, samDesired, out _hKey);
            if (res != 0)
            {
                _subKey = null;
                return null;
            }

            res = RegHelper.RegQueryInfoKey(
                _hKey,
                _lpClass,
                ref _classLength,
                IntPtr.Zero,
                out _subKeyCount,
                out _maxSubKeyLen,
                out _maxClassLen,
                out _valueCount,
                out _maxValueNameLen,
                out _maxValueLen,
                IntPtr.Zero,
                out _lastWriteTime
                );

            if (res != 0)
            {
                _subKey = null;
                RegHelper.RegCloseKey(_hKey);
                _hKey = UIntPtr.Zero;
                throw new Win32Exception(res);
            }
            return this;
        }

        public int ValueCount
        {
            get { return (int)_valueCount; }
        }

        public int SubKeyCount
        {
            get
            {
                return (int)_subKeyCount;
            }
        }

        public string[] GetValueNames()
        {
            return RegHelper.QueryValueNames(_hKey, _valueCount, _maxValueNameLen);
        }

        public string[] GetSubKeyNames()
        {
            return RegHelper.QuerySubkeyNames(_hKey, _subKeyCount, _maxSubKeyLen);
        }

        string HiveToString()
        {
            // The hive handle is truncated to int to match RegistryHive, so 0x80000002 becomes the
            // int for LocalMachine. Any other hive gives null, and Name then begins with a
            // backslash.
            var hiveType = (Microsoft.Win32.RegistryHive)(int)_hive.ToUInt64();
            switch (hiveType)
            {
                case Microsoft.Win32.RegistryHive.LocalMachine:
                    return "HKEY_LOCAL_MACHINE";
                case Microsoft.Win32.RegistryHive.CurrentUser:
                    return "HKEY_CURRENT_USER";
                case Microsoft.Win32.RegistryHive.ClassesRoot:
                    return "HKEY_CLASSES_ROOT";
            }
            return null;
        }

        public string Name
        {
            get
            {
                // After Close the path is null, so Name gives only the hive and a backslash.
                return HiveToString() + "\\" + _subKey;
            }
        }

        public object GetValue(string valueName, out Microsoft.Win32.RegistryValueKind type, string defaultValue = null)
        {
            return RegHelper.GetRegistryValue(_hKey, valueName, defaultValue, out type);
        }

        public object GetValue(string valueName, string defaultValue = null)
        {
            Microsoft.Win32.RegistryValueKind type;
            return RegHelper.GetRegistryValue(_hKey, valueName, defaultValue, out type);
        }

        public void SetValue(string valueName, object value, Microsoft.Win32.RegistryValueKind valueKind)
        {
            RegHelper.SetRegistryKeyValue(_hKey, valueName, valueKind, value);
        }


        public void Dispose()
        {
            Close();
        }


        public void Close()
        {
            if (_hKey != UIntPtr.Zero)
            {
                RegHelper.RegCloseKey(_hKey);
                _hKey = UIntPtr.Zero;
            }
            _subKey = null;
        }
        public override string ToString()
        {
            return Name;
        }

        public void DeleteSubKey(string subKey)
        {
            // Deletes from the 32-bit view; RegDeleteKeyEx fails on a key that still has subkeys,
            // so use DeleteSubKeyTree for those.
            int returnvalue = RegHelper.RegDeleteKeyEx(_hKey, subKey, RegSAM.WOW64_32Key, 0);
            if (returnvalue != 0)
            {
                throw new Win32Exception(returnvalue, "Error deleting registry key: " + this.Name);
            }
        }

        public void DeleteValue(string valueName)
        {
            int returnvalue = RegHelper.RegDeleteValue(_hKey, valueName);
            if (returnvalue != 0)
            {
                throw new Win32Exception(returnvalue, "Error deleting value: \"" + valueName + "\" for Registry key: " + this.Name);
            }
        }

        public void DeleteSubKeyTree(string subKey)
        {
            // Removes subKey with all of its values and descendants.
            int returnvalue = RegDeleteTree(_hKey, subKey);
            if (returnvalue != 0)
            {
                throw new Win32Exception(returnvalue, "Error deleting subkey tree: " + this.Name);
            }
        }

        internal static RegKey32 OpenHive(UIntPtr hive)
        {
            return new RegKey32(hive);
        }

        /* Exports the key and its subkeys in .reg file format */
        public string Export(bool encryptContent = false)
        {
            StringBuilder sb = new StringBuilder();
            // The version line comes first because ImportKey skips every line before the first
            // header.
            sb.AppendFormat("Windows Registry Editor Version 5.00{0}{0}", Environment.NewLine);
            ExportKey(sb);
            return sb.ToString();
        }


        /// <summary>
        /// Writes the header, then one line per value, a blank line, and then each subkey
        /// recursively, depth first. Values come from GetValue with a null default, so a value that
        /// cannot be read reaches ValueToString as null.
        /// </summary>
        void ExportKey(StringBuilder content)
        {
            content.AppendFormat("[{0}]{1}", Name, Environment.NewLine);
            foreach (var valueName in GetValueNames())
            {
                var val = GetValue(valueName, out var type);
                content.Append(RegHelper.ValueToString(valueName, val, type));
                content.AppendLine();
            }
            content.AppendLine();
            foreach (var subName in GetSubKeyNames())
            {
                // On a non-root key, OpenSubKey opens a separate object, so disposing it leaves
                // this key open. A subkey that cannot be opened is left out.
                using (var reg = this.OpenSubKey(subName, false))
                {
                    reg?.ExportKey(content);
                }
            }
        }
    }
}
