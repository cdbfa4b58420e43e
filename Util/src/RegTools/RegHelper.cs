/*
 * Wraps the advapi32 registry functions and converts between registry values and the .reg text
 * format. Reads and writes through raw handles call RegOpenKeyEx with an access mask that includes
 * a view flag from the caller, close the handle in a finally block, and turn nonzero return codes
 * into Win32Exception or a default value. ValueToString writes one value line in .reg syntax.
 * ImportKey reads such text back: it hands each bracketed section to ParseKey, which joins
 * continued lines, decodes them with ParseValue and the byte parsers, and writes through
 * Microsoft.Win32.RegistryKey. SplitFullKeyName turns a full key name into a hive handle and a
 * subkey path.
 */
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.Text;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace Util.RegTools
{
    public static class RegHelper
    {

        /// <summary>
        /// Each of these advapi32 functions returns a Win32 error code, zero on success, so callers
        /// test the return value and pass it to Win32Exception instead of reading the last error.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegOpenKeyEx(
        UIntPtr hKey, string subKey, int ulOptions, int samDesired,
        out UIntPtr hkResult);
        [DllImport("Advapi32.dll")]
        public static extern uint RegCloseKey(UIntPtr hKey);
        /// <summary>
        /// Fills in the subkey and value counts and the longest name and value lengths in one call;
        /// RegKey32 caches these results, and QueryNames relies on the counts and maximum name
        /// lengths.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegQueryInfoKey
            (
            UIntPtr hKey,
            [Out] StringBuilder lpClass,
            ref uint lpcchClass,
            IntPtr lpReserved,
            out uint lpcSubkey,
            out uint lpcchMaxSubkeyLen,
            out uint lpcchMaxClassLen,
            out uint lpcValues,
            out uint lpcchMaxValueNameLen,
            out uint lpcbMaxValueLen,
            IntPtr lpSecurityDescriptor,
            out IntPtr lpftLastWriteTime
            );

        /// <summary>
        /// RegEnumValue and RegEnumKeyEx both fit this shape, so the single loop in QueryNames
        /// serves both; the last three pointers are passed as zero to skip their extra outputs.
        /// </summary>
        private delegate int QueryNameDelegate(
            UIntPtr hKey,
            uint dwIndex,
            StringBuilder lpName,
            ref uint lpcName,
            IntPtr lpReserved,
            IntPtr p0, IntPtr p1, IntPtr p2
            );

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegEnumKeyEx(
          UIntPtr hkey,
          uint index,
          StringBuilder lpName,
          ref uint lpcbName,
          IntPtr reserved,
          IntPtr lpClass,
          IntPtr lpcbClass,
          IntPtr lpftLastWriteTime);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegEnumValue
            (
            UIntPtr hKey,
            uint dwIndex,
            StringBuilder lpValueName,
            ref uint lpcValueName,
            IntPtr lpReserved,
            IntPtr lpType,
            IntPtr lpData,
            IntPtr lpcbData
            );

        /// <summary>
        /// samDesired picks the registry view the key is deleted from; the function fails on a key
        /// that still has subkeys.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteKeyEx(
          UIntPtr hKey,
          string lpSubKey,
          RegSAM samDesired,
          uint Reserved
          );


        /// <summary>
        /// lpcbData works both ways: it carries the buffer size in bytes going in and the number of
        /// bytes stored coming out, while lpType receives the value's kind.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegQueryValueEx
            (
            UIntPtr hKey,
            string lpValueName,
            int lpReserved,
            ref Microsoft.Win32.RegistryValueKind lpType,
            IntPtr lpData,
            ref uint lpcbData
            );

        /// <summary>
        /// cbData is a byte count; for a string it must include the terminating NUL.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegSetValueEx(
            UIntPtr hKey,
           [MarshalAs(UnmanagedType.LPWStr)] string valueName,
            uint Reserved,
            Microsoft.Win32.RegistryValueKind dwType,
            IntPtr lpData,
            uint cbData);


        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int RegDeleteValue(UIntPtr hKey,
            [MarshalAs(UnmanagedType.LPWStr)] string lpValueName);



        /// <summary>
        /// Enumerates names by index from 0 to count - 1. count and maxLength come from a
        /// RegQueryInfoKey snapshot. Any nonzero result, including an index that no longer exists,
        /// throws Win32Exception.
        /// </summary>
        static string[] QueryNames(UIntPtr hKey, uint count, uint maxLength, QueryNameDelegate QueryName)
        {
            // An empty key makes no API call, so a zero count never touches the handle.
            if (count == 0)
            {
                return new string[] { };
            }
            var names = new string[count];
            // maxLength excludes the terminating NUL, so one more char is reserved. For example, a
            // longest name of 10 chars gives a capacity of 11.
            var nameStr = new System.Text.StringBuilder((int)maxLength + 1);
            // The API takes the buffer size in chars, NUL included, and overwrites it with the
            // length of the name it returns.
            uint charCount = (uint)nameStr.Capacity;

            for (uint i = 0; i < count; i++)
            {
                int res = QueryName(hKey, i, nameStr, ref charCount, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                if (res != 0)
                    throw new System.ComponentModel.Win32Exception(res);

                // The marshaller copies the name up to its terminating NUL back into the builder.
                names[i] = nameStr.ToString();
                // The size must be reset before each call; if it were left at the previous name's
                // length, a longer next name would fail with a nonzero code and throw.
                charCount = (uint)nameStr.Capacity;
            }
            return names;
        }

        public static string[] QueryValueNames(UIntPtr hKey, uint count, uint maxLength)
        {
            // The API reports the default value, when one is set, with an empty name.
            return QueryNames(hKey, count, maxLength, RegHelper.RegEnumValue);
        }

        public static string[] QuerySubkeyNames(UIntPtr hKey, uint count, uint maxLength)
        {
            return QueryNames(hKey, count, maxLength, RegHelper.RegEnumKeyEx);
        }

        internal static void SetRegKeyValue(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string valueName, Microsoft.Win32.RegistryValueKind valueKind, object value)
        {

            UIntPtr regKeyHandle = UIntPtr.Zero;
            // The access mask asks for set-value, create-subkey and standard write rights plus the
            // caller's view flag; RegOpenKeyEx does not create the key, so a missing key ends here
            // with a Win32Exception.
            int returnvalue = RegOpenKeyEx(
              inHive,
              inKeyName,
              0,
              (int)RegSAM.SetValue | (int)RegSAM.CreateSubKey | (int)RegSAM.StandardRightsWrite | (int)in32or64key,
              out regKeyHandle);
            if (returnvalue != 0)
            {
                throw new System.ComponentModel.Win32Exception(returnvalue);
            }

            // The handle is closed even when the write throws.
            try
            {
                RegHelper.SetRegistryKeyValue(regKeyHandle, valueName, valueKind, value);
            }
            finally
            {
                if (regKeyHandle != UIntPtr.Zero)
                {
                    RegHelper.RegCloseKey(regKeyHandle);
                }
            }
        }

        /// <summary>
        /// Splits at the first backslash, e.g. "HKEY_LOCAL_MACHINE\Software\X" becomes LocalMachine
        /// and "Software\X". The HKLM, HKCU, HKCR, HKU and HKCC prefixes are recognised; any other
        /// prefix maps to CurrentUser. A name without a backslash makes Substring throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static void SplitFullKeyName(string fullKeyName, out UIntPtr hHive, out string subKey)
        {
            var i = fullKeyName.IndexOf('\\');
            var text = fullKeyName.Substring(0, i);
            subKey = fullKeyName.Substring(i + 1);
            switch (text)
            {
                case "HKEY_LOCAL_MACHINE":
                    hHive = RegHive.LocalMachine;
                    break;
                case "HKEY_CURRENT_USER":
                    hHive = RegHive.CurrentUser;
                    break;
                case "HKEY_CLASSES_ROOT":
                    hHive = RegHive.ClassesRoot;
                    break;
                case "HKEY_USERS":
                    // HKEY_USERS and HKEY_CURRENT_CONFIG have no RegHive field, so their handles
                    // are built from the RegHiveType values.
                    hHive = new UIntPtr((uint)RegHiveType.HKEY_USERS);
                    break;
                case "HKEY_CURRENT_CONFIG":
                    hHive = new UIntPtr((uint)RegHiveType.HKEY_CURRENT_CONFIG);
                    break;
                default:
                    hHive = RegHive.CurrentUser;
                    break;

            }
        }

        /// <summary>
        /// Opens the key with query rights only and reads one value. A key that cannot be opened
        /// yields null rather than defaultValue, while a key that opens but lacks the value yields
        /// defaultValue through GetRegistryValue.
        /// </summary>
        static object GetRegKeyValue(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string valueName, string defaultValue = null)
        {
            UIntPtr regKeyHandle = UIntPtr.Zero;
            int returnvalue;
            try
            {

                returnvalue = RegOpenKeyEx(
                  inHive,
                  inKeyName,
                  0,
                  (int)RegSAM.QueryValue | (int)in32or64key,
                  out regKeyHandle);
                RegistryValueKind valueKind;
                if (returnvalue == 0)
                {
                    return RegHelper.GetRegistryValue(regKeyHandle, valueName, defaultValue, out valueKind);
                }
                else
                    return null;
            }
            finally
            {

                if (regKeyHandle != UIntPtr.Zero)
                {
                    RegHelper.RegCloseKey(regKeyHandle);
                }
            }

        }

        /// <summary>
        /// The full name is split first, so a name without a backslash throws before any registry
        /// call.
        /// </summary>
        internal static object GetRegKeyValue(string fullKeyName, RegSAM in32or64key, string valueName, string defaultValue = null)
        {
            SplitFullKeyName(fullKeyName, out var hHive, out var k);
            return RegHelper.GetRegKeyValue(hHive, k, in32or64key, valueName, defaultValue);
        }

        /// <summary>
        /// Queries into a fixed 1024-byte unmanaged buffer and boxes the result by kind: a string
        /// for String, an int for DWord, a long for QWord, and a byte array of the stored length
        /// for ExpandString, Binary and MultiString. A nonzero query result, including a value
        /// larger than the buffer, gives defaultValue, and so does any other kind. lpType is
        /// Unknown unless the API sets it.
        /// </summary>
        public static object GetRegistryValue(UIntPtr hKey, string valueName, string defaultValue, out RegistryValueKind lpType)
        {
            lpType = RegistryValueKind.Unknown;
            // bufSize is the allocation size going in and, after the call, the number of bytes
            // stored.
            uint bufSize = 1024;
            var ptrBuf = Marshal.AllocHGlobal((int)bufSize);

            try
            {
                var returnValue = RegQueryValueEx(hKey, valueName, 0, ref lpType, ptrBuf, ref bufSize);
                if (returnValue != 0)
                    return defaultValue;

                switch (lpType)
                {
                    case RegistryValueKind.String:
                        // Reads UTF-16 chars up to the first NUL char in the buffer.
                        return Marshal.PtrToStringUni(ptrBuf);
                    case RegistryValueKind.DWord:
                        // DWord and QWord are read in machine byte order from the start of the
                        // buffer.
                        return Marshal.ReadInt32(ptrBuf);
                    case RegistryValueKind.QWord:
                        return Marshal.ReadInt64(ptrBuf);

                    case RegistryValueKind.ExpandString:
                    case RegistryValueKind.Binary:
                    case RegistryValueKind.MultiString:
                        // bufSize now holds the stored byte count, so the array matches the data
                        // exactly; for example, a 3-byte binary value gives a 3-element array.
                        byte[] arr = new byte[bufSize];
                        Marshal.Copy(ptrBuf, arr, 0, arr.Length);
                        return arr;
                }
                return defaultValue;

            }
            finally
            {
                // The buffer is freed on every path, including the early defaultValue returns.
                Marshal.FreeHGlobal(ptrBuf);
            }
        }
        /// <summary>
        /// Formats one value as a .reg line. An empty or whitespace name is written as @=, and any
        /// other name is quoted and escaped, followed by the data by kind. Strings are quoted and
        /// escaped, DWord becomes dword: with eight hex digits, QWord becomes hex(b): with its
        /// eight bytes, and the byte-array kinds expect a byte[] as GetRegistryValue returns them.
        /// A null String gives "", and a null value of a byte kind gives a bare hex(0): prefix.
        /// </summary>
        public static string ValueToString(string valueName, object val, RegistryValueKind type)
        {

            byte[] arr = null;
            StringBuilder sb = new StringBuilder();
            if (string.IsNullOrWhiteSpace(valueName))
            {
                sb.Append("@=");
            }
            else
            {
                // Backslashes are doubled before quotes are escaped, so the backslash added before
                // each quote is not doubled again; a name a"b\c becomes "a\"b\\c"=.
                sb.AppendFormat("\"{0}\"=", valueName.Replace("\\", "\\\\").Replace("\"", "\\\""));
            }
            switch (type)
            {
                case RegistryValueKind.String:
                    if (val == null)
                    {
                        return sb.Append("\"\"").ToString();
                    }
                    string s = (string)val;
                    s = s.Replace("\\", "\\\\");
                    s = s.Replace("\"", "\\\"");
                    return sb.AppendFormat("\"{0}\"", s).ToString();

                case RegistryValueKind.DWord:
                    // The x8 format pads to eight hex digits and prints a negative int as its
                    // two's-complement bits: 255 gives dword:000000ff and -1 gives dword:ffffffff.
                    return sb.AppendFormat("dword:{0:x8}", val).ToString();

                case RegistryValueKind.QWord:
                    if (val == null)
                    {
                        return sb.Append("hex(0):").ToString();
                    }
                    // Convert.ToInt64 accepts any boxed number. The bytes come out in machine
                    // order, so on a little-endian machine 1 becomes
                    // hex(b):01,00,00,00,00,00,00,00.
                    arr = BitConverter.GetBytes(Convert.ToInt64(val));
                    sb.Append("hex(b):");
                    foreach (byte b in arr)
                    {
                        sb.AppendFormat("{0:x2},", b);
                    }
                    // Drops the comma after the last of the eight bytes.
                    sb.Length--;
                    return sb.ToString();

                case RegistryValueKind.Binary:
                    if (val == null)
                    {
                        return sb.Append("hex(0):").ToString();
                    }
                    arr = (byte[])val;
                    sb.Append("hex:");
                    break;

                case RegistryValueKind.MultiString:
                    if (val == null)
                    {
                        return sb.Append("hex(0):").ToString();
                    }
                    arr = (byte[])val;
                    sb.Append("hex(7):");
                    break;

                case RegistryValueKind.ExpandString:
                    if (val == null)
                    {
                        return sb.Append("hex(0):").ToString();
                    }
                    arr = (byte[])val;
                    sb.Append("hex(2):");
                    break;

                // Unknown, and any kind not listed above, is written as hex(0): with its bytes.
                case RegistryValueKind.Unknown:
                default:
                    if (val == null)
                    {
                        return sb.Append("hex(0):").ToString();
                    }
                    arr = (byte[])val;
                    sb.Append("hex(0):");
                    break;
            }
            // write as byte array to text.
            int line = 77;
            foreach (byte b in arr)
            {
                sb.AppendFormat("{0:x2},", b);
                if (sb.Length >= line)
                {
                    sb.AppendFormat(@"\{0}  ", Environment.NewLine);
                    line += 80;
                }
            }
            // The trailing comma is removed only when bytes were written; an empty array leaves
            // the bare prefix.
            if (arr.Length > 0)
                sb.Length--;
            return sb.ToString();
        }

        /// <summary>
        /// Marshals the value into an unmanaged buffer by kind and writes it with RegSetValueEx.
        /// Only String, DWord, QWord and Binary are handled; any other kind returns without
        /// writing. The value must already be the exact boxed type (string, int, long or byte[]),
        /// or the cast throws InvalidCastException. A nonzero result throws Win32Exception.
        /// </summary>
        public static void SetRegistryKeyValue(UIntPtr hKey, string valueName, RegistryValueKind valueKind, object value)
        {
            IntPtr ptrBuf = IntPtr.Zero;
            try
            {
                int bufSize;
                switch (valueKind)
                {
                    case RegistryValueKind.String:
                        var s = (string)value;
                        ptrBuf = Marshal.StringToHGlobalUni(s);
                        // The size is in bytes and includes the terminating NUL: "ab" takes 2 * 2
                        // + 2 = 6 bytes.
                        bufSize = s.Length * 2 + 2;
                        break;

                    case RegistryValueKind.DWord:
                        var bytes = BitConverter.GetBytes((int)value);
                        bufSize = bytes.Length;
                        ptrBuf = Marshal.AllocHGlobal(bufSize);
                        Marshal.Copy(bytes, 0, ptrBuf, bufSize);
                        break;

                    case RegistryValueKind.QWord:
                        bytes = BitConverter.GetBytes((long)value);
                        bufSize = bytes.Length;
                        ptrBuf = Marshal.AllocHGlobal(bufSize);
                        Marshal.Copy(bytes, 0, ptrBuf, bufSize);
                        break;

                    case RegistryValueKind.Binary:
                        bytes = (byte[])value;
                        bufSize = bytes.Length;
                        ptrBuf = Marshal.AllocHGlobal(bufSize);
                        Marshal.Copy(bytes, 0, ptrBuf, bufSize);
                        break;

                    default:
                        return;
                }
                uint size = (uint)bufSize;
                int errorCode = RegSetValueEx(hKey, valueName, 0, valueKind, ptrBuf, size);
                if (errorCode != 0)
                    throw new System.ComponentModel.Win32Exception(errorCode);

            }
            finally
            {
                // ptrBuf stays zero on the early return and when a cast throws before allocation,
                // so only an allocated buffer is freed.
                if (ptrBuf != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(ptrBuf);
                }
            }
        }
        /// <summary>
        /// Returns a writable key for subKey under the named hive, creating any missing part of the
        /// path through the managed Registry class with no explicit view flag. With
        /// overwriteExisting set, an existing key is first deleted with its whole subtree, so the
        /// key returned is empty. Any hive value not listed falls through to CurrentUser.
        /// </summary>
        static RegistryKey CreateSubKey(RegHiveType hive, string subKey, bool overwriteExisting = false)
        {
            switch (hive)
            {
                case RegHiveType.HKEY_LOCAL_MACHINE:

                    // This open only tests whether the key exists; OpenSubKey returns null for a
                    // missing key, and the using block disposes the result.
                    using (var reg = Registry.LocalMachine.OpenSubKey(subKey))
                    {
                        if (reg != null && overwriteExisting)
                        {
                            Registry.LocalMachine.DeleteSubKeyTree(subKey);
                        }
                    }

                    return Registry.LocalMachine.CreateSubKey(subKey);
                case RegHiveType.HKEY_CLASSES_ROOT:
                    using (var reg = Registry.ClassesRoot.OpenSubKey(subKey))
                    {
                        if (reg != null && overwriteExisting)
                        {
                            Registry.ClassesRoot.DeleteSubKeyTree(subKey);
                        }
                    }
                    return Registry.ClassesRoot.CreateSubKey(subKey);
                case RegHiveType.HKEY_CURRENT_CONFIG:
                    using (var reg = Registry.CurrentConfig.OpenSubKey(subKey))
                    {
                        if (reg != null && overwriteExisting)
                        {
                            Registry.CurrentConfig.DeleteSubKeyTree(subKey);
                        }
                    }
                    return Registry.CurrentConfig.CreateSubKey(subKey);
                case RegHiveType.HKEY_USERS:
                    using (var reg = Registry.Users.OpenSubKey(subKey))
                    {
                        if (reg != null && overwriteExisting)
                        {
                            Registry.Users.DeleteSubKeyTree(subKey);
                        }
                    }
                    return Registry.Users.CreateSubKey(subKey);
                default:
                    using (var reg = Registry.CurrentUser.OpenSubKey(subKey))
                    {
                        if (reg != null && overwriteExisting)
                        {
                            Registry.CurrentUser.DeleteSubKeyTree(subKey);
                        }
                    }
                    return Registry.CurrentUser.CreateSubKey(subKey);
            }
        }
        /// <summary>
        /// Opens an existing key by its full path through the managed Registry class; it returns
        /// null when the key does not exist, and forEditing asks for write access. The hive handle
        /// value from SplitFullKeyName is reinterpreted as a RegHiveType, and any value not matched
        /// opens under CurrentUser.
        /// </summary>
        static RegistryKey OpenSubKey(string fullKeyName, bool forEditing = false)
        {
            SplitFullKeyName(fullKeyName, out var hHive, out var k);
            var hiveType = (RegHiveType)hHive.ToUInt32();
            switch (hiveType)
            {
                case RegHiveType.HKEY_LOCAL_MACHINE:
                    return Registry.LocalMachine.OpenSubKey(k, forEditing);
                case RegHiveType.HKEY_CLASSES_ROOT:
                    return Registry.ClassesRoot.OpenSubKey(k, forEditing);
                case RegHiveType.HKEY_CURRENT_CONFIG:
                    return Registry.CurrentConfig.OpenSubKey(k, forEditing);
                case RegHiveType.HKEY_USERS:
                    return Registry.Users.OpenSubKey(k, forEditing);
                default:
                    return Registry.CurrentUser.OpenSubKey(k, forEditing);
            }
        }
        /// <summary>
        /// Uses the same split and hive reinterpretation as OpenSubKey, then delegates to the
        /// hive-based overload.
        /// </summary>
        static RegistryKey CreateSubKey(string fullKeyName, bool overwriteExisting = false)
        {
            SplitFullKeyName(fullKeyName, out var hHive, out var k);
            var hiveType = (RegHiveType)hHive.ToUInt32();
            return CreateSubKey(hiveType, k, overwriteExisting);
        }
        /// <summary>
        /// Scans for the first line that starts with "[" and hands the reader to ParseKey, which
        /// consumes the rest of the input, so the loop ends after that call. Lines before the first
        /// header, such as the version line that Export writes, are skipped. Blank or whitespace
        /// input returns at once.
        /// </summary>
        public static void ImportKey(string content, bool isEncrypted = false)
        {
            if (string.IsNullOrWhiteSpace(content))
                return;

            using (StringReader sr = new StringReader(content))
            {
                string line = null;
                while ((line = sr.ReadLine()) != null)
                {

                    if (line.StartsWith("["))
                    {
                        ParseKey(line, sr);
                    }
                }
            }
        }


        /// <summary>
        /// Processes the section headed by line, then each following section until the input runs
        /// out. The header is taken as "[" + full key name + "]" with nothing after the bracket.
        /// Key names go through SplitFullKeyName, which names the hive.
        /// </summary>
        static void ParseKey(string line, StringReader sr)
        {
            RegistryKey key = null;
            while (true)
            {
                try
                {
                    // Strips the brackets: [HKEY_CURRENT_USER\Software\X] gives
                    // HKEY_CURRENT_USER\Software\X.
                    var subKey = line.Substring(1, line.Length - 2);
                    try
                    {
                        // The key is opened for writing. A key that cannot be opened, for example
                        // for lack of access, throws, and its whole section is skipped up to the
                        // next header.
                        key = OpenSubKey(subKey, true);
                    }
                    catch (Exception)
                    {
                        line = sr.ReadLine();
                        while (line != null && !line.StartsWith("["))
                        {
                            line = sr.ReadLine();
                        }
                        if (line == null)
                        {
                            // This leaves the outer loop at the end of input; the finally block
                            // still runs.
                            break;
                        }
                        continue;
                    }

                    // OpenSubKey returns null for a missing key, which is then created along with
                    // any missing parents.
                    if (key == null)
                    {
                        key = CreateSubKey(subKey, false);
                    }
                    StringBuilder sb = new StringBuilder();
                    // Reads value lines until the next header, which stays in line for the next
                    // pass of the outer loop, or until input ends.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (!string.IsNullOrWhiteSpace(line))
                        {
                            sb.Length = 0;

                            if (line.StartsWith("["))
                            {
                                break;
                            }

                            string valName = null;
                            string valStr = null;

                            if (line.StartsWith("@"))
                            {
                                // For the default value, everything after the last @= is data and
                                // valName stays null, which RegistryKey.SetValue writes as the
                                // key's default value.
                                valStr = line.Substring(line.LastIndexOf("@=") + 2);
                            }
                            else
                            {
                                // The name runs from after the opening quote to the last "= on the
                                // line. Escaped quotes and doubled backslashes are unescaped.
                                valName = line.Substring(1, line.LastIndexOf("\"=") - 1);
                                valName = valName.Replace("\\\"", "\"").Replace(@"\\", @"\");
                                valStr = line.Substring(line.LastIndexOf("\"=") + 2);
                            }

                            sb.Append(valStr);
                            // A trailing backslash marks a continuation: it is removed and the
                            // next line is appended without its leading indent. Example:
                            // hex:01,02,\ followed by "  03" gives hex:01,02,03.
                            while (sb.Length > 0 && sb[sb.Length - 1] == '\\' && line != null)
                            {
                                sb.Length--;
                                line = sr.ReadLine();
                                if (!string.IsNullOrWhiteSpace(line))
                                {
                                    sb.Append(line.TrimStart());
                                }
                            }
                            object val;
                            RegistryValueKind type;
                            ParseValue(sb.ToString(), out val, out type);
                            // Each value is written as soon as it is parsed. An exception from
                            // ParseValue or SetValue ends the whole import after the key is
                            // closed, and the values already written stay.
                            key.SetValue(valName, val, type);
                        }
                    }
                }
                finally
                {
                    // Each section's key is closed before the next one is opened.
                    if (key != null)
                    {
                        key.Close();
                    }
                }
                // line is null only when input ran out; otherwise it holds the next header, and
                // the loop handles that section.
                if (line == null)
                {
                    break;
                }
            }
        }


        /// <summary>
        /// Decodes the data part of a value line into a value and a kind. The text before the first
        /// colon is the type tag for dword, hex(b), hex, hex(7), hex(2) and hex(0). Text that
        /// starts with a quote is a string, with its outer quotes removed and escapes undone. Blank
        /// input gives an empty String.
        /// </summary>
        static void ParseValue(string valueStr, out object value, out RegistryValueKind type)
        {
            if (string.IsNullOrWhiteSpace(valueStr))
            {
                type = RegistryValueKind.String;
                value = "";
                return;
            }
            var i = valueStr.IndexOf(':');
            type = RegistryValueKind.Unknown;
            value = new byte[] { };
            if (i > 0)
            {
                var strType = valueStr.Substring(0, i);

                // A quoted string can contain a colon, as in "C:\\x", so its text is kept whole;
                // the tag it yields, here "C, falls to the default case.
                if (!valueStr.StartsWith("\""))
                {
                    valueStr = valueStr.Substring(i + 1);
                }

                switch (strType)
                {
                    case "dword":
                        type = RegistryValueKind.DWord;
                        // The text is parsed as unsigned and reinterpreted: ffffffff gives -1, the
                        // int that RegistryKey.SetValue stores for a DWord.
                        var dw = uint.Parse(valueStr, System.Globalization.NumberStyles.AllowHexSpecifier);
                        value = unchecked((int)dw);
                        return;

                    case "hex(b)":
                        type = RegistryValueKind.QWord;
                        var arr = ParseByteArray(valueStr);
                        // Needs at least eight bytes, which BitConverter reads in machine order.
                        value = BitConverter.ToInt64(arr, 0);
                        return;

                    case "hex":
                        type = RegistryValueKind.Binary;
                        value = ParseByteArray(valueStr);
                        break;

                    case "hex(7)":
                        type = RegistryValueKind.MultiString;
                        value = ParseMultiString(valueStr);
                        break;

                    case "hex(2)":
                        type = RegistryValueKind.ExpandString;
                        value = ParseExpandString(valueStr);
                        break;

                    // This is the form ValueToString writes for an Unknown value, with its bytes,
                    // or with none for a null value.
                    case "hex(0)":
                        type = RegistryValueKind.Unknown;
                        value = ParseByteArray(valueStr);
                        break;

                    default:
                        if (valueStr.StartsWith("\""))
                        {
                            type = RegistryValueKind.String;
                        }
                        valueStr = valueStr.Substring(1, valueStr.Length - 2);
                        // Quote escapes are undone before doubled backslashes, so "a\"b\\c" with
                        // its outer quotes gives a"b\c.
                        valueStr = valueStr.Replace("\\\"", "\"");
                        value = valueStr.Replace("\\\\", "\\");
                        break;
                }
            }
            else
            {
                if (valueStr.StartsWith("\""))
                {
                    type = RegistryValueKind.String;
                }
                valueStr = valueStr.Substring(1, valueStr.Length - 2);
                valueStr = valueStr.Replace("\\\"", "\"");
                value = valueStr.Replace("\\\\", "\\");
            }
        }

        /// <summary>
        /// Reads hex digits two at a time and skips commas: "0a,ff" gives {0x0A, 0xFF}, and an
        /// empty string gives an empty array. A lone trailing digit is dropped.
        /// </summary>
        static byte[] ParseByteArray(string byteArrayString)
        {
            StringBuilder sb = new StringBuilder(2);
            byte[] arr = new byte[byteArrayString.Length == 0 ? 0 : byteArrayString.CountCharacters(',') + 1];
            for (int iStr = 0, iArr = 0; iStr < byteArrayString.Length; iStr++)
            {
                var c = byteArrayString[iStr];
                if (c == ',')
                    continue;
                sb.Append(c);
                if (sb.Length == 2)
                {
                    arr[iArr] = byte.Parse(sb.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
                    iArr++;
                    sb.Length = 0;
                }
            }
            return arr;
        }

        /// <summary>
        /// Reads bytes in pairs as UTF-16 chars in machine order. A zero char (both bytes zero)
        /// closes the current string, and an empty string ends the list. For example,
        /// "61,00,00,00,00,00" gives {"a"}.
        /// </summary>
        static string[] ParseMultiString(string byteArrayString)
        {
            StringBuilder sb = new StringBuilder(2);
            StringBuilder sb2 = new StringBuilder();
            List<string> arr = new List<string>();
            byte[] b = new byte[2];
            for (int iStr = 0, iArr = 0; iStr < byteArrayString.Length; iStr++)
            {
                var c = byteArrayString[iStr];
                if (c == ',')
                    continue;
                sb.Append(c);
                if (sb.Length == 2)
                {
                    b[iArr] = byte.Parse(sb.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
                    sb.Length = 0;
                    iArr++;
                    if (iArr == 2)
                    {
                        iArr = 0;
                        // A final string with no zero char after it is never added, since a string
                        // is added only when a zero char is read.
                        if (b[0] + b[1] == 0)
                        {
                            if (sb2.Length == 0)
                                break;
                            arr.Add(sb2.ToString());
                            sb2.Length = 0;
                        }
                        else
                        {
                            // Two bytes form one char in machine order: 61,00 gives 'a' on a
                            // little-endian machine.
                            sb2.Append(BitConverter.ToChar(b, 0));
                        }
                    }
                }
            }
            return arr.ToArray();
        }

        /// <summary>
        /// Uses the same pairing as ParseMultiString and drops the terminating NULs. For example,
        /// "41,00,42,00,00,00" gives "AB".
        /// </summary>
        static string ParseExpandString(string byteArrayString)
        {
            StringBuilder sb = new StringBuilder(2);
            StringBuilder sb2 = new StringBuilder();
            byte[] b = new byte[2];
            for (int iStr = 0, iArr = 0; iStr < byteArrayString.Length; iStr++)
            {
                var c = byteArrayString[iStr];
                if (c == ',')
                    continue;
                sb.Append(c);
                if (sb.Length == 2)
                {
                    b[iArr] = byte.Parse(sb.ToString(), System.Globalization.NumberStyles.AllowHexSpecifier);
                    sb.Length = 0;
                    iArr++;
                    if (iArr == 2)
                    {
                        iArr = 0;
                        sb2.Append(BitConverter.ToChar(b, 0));
                    }
                }
            }
            // Only trailing NULs are trimmed; a zero char inside the data stays in the string.
            return sb2.ToString().TrimEnd('\0');

        }
    }
}
