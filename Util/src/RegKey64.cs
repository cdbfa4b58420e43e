/*
 * Reads and writes registry values through direct advapi32 calls, with a view flag ORed into each
 * access mask, and wraps one opened key for enumeration. The static GetRegKey and SetRegKey open a
 * key by hive and path, hand the handle to GetRegistryValue or SetRegistryValue, and close it in a
 * finally block. An instance starts as a bare hive from OpenHive. OpenSubKey then opens a path
 * beneath it and caches the key's counts and longest-name sizes from RegQueryInfoKey, which
 * GetValueNames and GetSubKeyNames use to size their enumeration. Close or Dispose releases the
 * handle and clears the path so the instance can be opened again.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace Util
{
    public class RegKey64 : IDisposable
    {
        /// <summary>
        /// Handle of the opened subkey; it is zero while unopened or after Close, and Close uses
        /// that to decide whether to release it.
        /// </summary>
        private UIntPtr _hKey;
        /// <summary>
        /// Predefined hive handle this instance was created for; every OpenSubKey resolves its path
        /// against it.
        /// </summary>
        private readonly UIntPtr _hive;
        /// <summary>
        /// These counts and maximum lengths are filled by RegQueryInfoKey when the key is opened
        /// and are a snapshot, so enumeration is sized from them even if the key changes later.
        /// </summary>
        private uint _subKeyCount;
        private uint _valueCount;
        private uint _maxSubKeyLen;
        private uint _maxClassLen;
        private uint _maxValueNameLen;
        private uint _maxValueLen;

        /// <summary>
        /// Never assigned, so it stays zero and RegQueryInfoKey receives a null pointer, meaning
        /// the last write time is not requested.
        /// </summary>
        private IntPtr _lastWriteTime;

        #region interop

        [DllImport("Advapi32.dll", CharSet = CharSet.Unicode)]
        private static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string lpSubKey,
            uint ulOptions,
            int samDesired,
            out UIntPtr phkResult);

        [DllImport("Advapi32.dll")]
        private static extern uint RegCloseKey(
            UIntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryValueEx(
            UIntPtr hKey,
            string lpValueName,
            int lpReserved,
            ref RegistryValueKind lpType,
            IntPtr lpData,
            ref uint lpcbData);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegSetValueEx(UIntPtr hKey,
            string valueName,
            uint Reserved,
            RegistryValueKind dwType,
            IntPtr lpData,
            uint cbData);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegQueryInfoKey(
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
            IntPtr lpftLastWriteTime);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegEnumKeyEx(
            UIntPtr hkey,
            uint index,
            StringBuilder lpName,
            ref uint lpcbName,
            IntPtr reserved,
            IntPtr lpClass,
            IntPtr lpcbClass,
            IntPtr lpftLastWriteTime);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int RegEnumValue(
            UIntPtr hKey,
            uint dwIndex,
            StringBuilder lpValueName,
            ref uint lpcValueName,
            IntPtr lpReserved,
            IntPtr lpType,
            IntPtr lpData,
            IntPtr lpcbData);

        #endregion


        /// <summary>
        /// Opens the key with query rights plus the caller's view flag and reads one value. A
        /// missing or unopenable key gives null, not defaultValue, while a missing value or an
        /// unsupported type gives defaultValue. The handle is closed in finally only if the open
        /// set it.
        /// </summary>
        internal static object GetRegKey(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string valueName, string defaultValue = null)
        {
            var hkResult = UIntPtr.Zero;
            try
            {
                if (RegOpenKeyEx(inHive, inKeyName, 0, KEY_QUERY_VALUE | (int) in32or64key, out hkResult) != 0)
                {
                    //key doesn't exist.
                    return null;
                }

                return GetRegistryValue(hkResult, valueName, defaultValue);
            }
            finally
            {
                if (hkResult != UIntPtr.Zero)
                {
                    RegCloseKey(hkResult);
                }
            }
        }

        /// <summary>
        /// Queries into a fixed 1024-byte unmanaged buffer, and RegQueryValueEx rewrites length to
        /// the bytes written, which sizes the Binary copy: a 16-byte value yields a 16-byte array.
        /// A value over 1024 bytes makes the call return non-zero, so the default is returned. Only
        /// String, DWord, QWord and Binary are converted, and the buffer is freed on every path.
        /// </summary>
        private static object GetRegistryValue(UIntPtr hKey, string valueName, string defaultValue)
        {
            var valueKind = RegistryValueKind.Unknown;

            uint length = 1024;
            var lpData = Marshal.AllocHGlobal((int)length);
            try
            {
                if (RegQueryValueEx(hKey, valueName, 0, ref valueKind, lpData, ref length) != 0)
                    return defaultValue; //value not found
                switch (valueKind)
                {
                    case RegistryValueKind.String:
                        return Marshal.PtrToStringUni(lpData);
                    case RegistryValueKind.DWord:
                        return Marshal.ReadInt32(lpData);
                    case RegistryValueKind.QWord:
                        return Marshal.ReadInt64(lpData);
                    case RegistryValueKind.Binary:
                        var data = new byte[length];
                        Marshal.Copy(lpData, data, 0, data.Length);
                        return data;
                    default:
                        return defaultValue; //value type not supported
                }
            }
            finally
            {
                Marshal.FreeHGlobal(lpData);
            }
        }

        /// <summary>
        /// Copies the value into unmanaged memory in the layout its kind needs, then writes it. The
        /// casts throw if value doesn't match valueKind, and other kinds return without writing
        /// anything. A write failure raises Win32Exception with the returned code.
        /// </summary>
        private static void SetRegistryValue(UIntPtr hKey, string valueName, RegistryValueKind valueKind, object value)
        {
            var lpData = IntPtr.Zero;
            try
            {
                int length;
                switch (valueKind)
                {
                    case RegistryValueKind.String:
                        var v = (string)value;
                        lpData = Marshal.StringToHGlobalUni(v);
                        // The byte size includes the UTF-16 terminator: "abc" is 3 chars, so 3*2+2
                        // = 8 bytes.
                        length = v.Length * 2 + 2;
                        break;
                    case RegistryValueKind.DWord:
                        // Four bytes here and eight for QWord below; length comes from the array,
                        // not from the kind.
                        var data32 = BitConverter.GetBytes((int)value);
                        length = data32.Length;
                        lpData = Marshal.AllocHGlobal(length);
                        Marshal.Copy(data32, 0, lpData, length);
                        break;
                    case RegistryValueKind.QWord:
                        var data64 = BitConverter.GetBytes((long)value);
                        length = data64.Length;
                        lpData = Marshal.AllocHGlobal(length);
                        Marshal.Copy(data64, 0, lpData, length);
                        break;
                    case RegistryValueKind.Binary:
                        var buffer = (byte[])value;
                        length = buffer.Length;
                        lpData = Marshal.AllocHGlobal(length);
                        Marshal.Copy(buffer, 0, lpData, length);
                        break;
                    default:
                        return; //value type not supported
                }
                var cbData = (uint)length;
                var error = RegSetValueEx(hKey, valueName, 0, valueKind, lpData, cbData);
                if (error != 0)
                {
                    throw new Win32Exception(error);
                }
            }
            finally
            {
                // lpData stays zero on the unsupported-kind return, so nothing is freed there.
                if (lpData != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(lpData);
                }
            }
        }

        /// <summary>
        /// Opens with write rights plus the view flag. Unlike GetRegKey, an open failure throws
        /// Win32Exception instead of returning quietly, and the handle is released after the write
        /// even if the write throws.
        /// </summary>
        internal static void SetRegKey(UIntPtr inHive, string inKeyName, RegSAM in32or64key, string valueName, RegistryValueKind valueKind, object value)
        {
            var hkResult = UIntPtr.Zero;
            var error = RegOpenKeyEx(inHive, inKeyName, 0, KEY_WRITE | (int)in32or64key, out hkResult);
            if (error != 0)
            {
                throw new Win32Exception(error);
            }
            try
            {
                SetRegistryValue(hkResult, valueName, valueKind, value);
            }
            finally
            {
                if (hkResult != UIntPtr.Zero)
                {
                    RegCloseKey(hkResult);
                }
            }
        }

        #region OpenSubKey

        /// <summary>
        /// Path below the hive; a non-empty value means this instance is already opened, which
        /// sends OpenSubKey to a new instance.
        /// </summary>
        private string _subKey { get; set; }

        /// <summary>
        /// Receives the key's class name from RegQueryInfoKey, with _classLength as its capacity in
        /// chars; the call writes the actual length back into _classLength.
        /// </summary>
        private StringBuilder _lpClass = new StringBuilder(0x200);
        private uint _classLength = 0x200;

        /// <summary>
        /// Private, so instances come only from OpenHive and start unopened.
        /// </summary>
        private RegKey64(UIntPtr hive)
        {
            _hive = hive;
        }

        /// <summary>
        /// Access is full rights when writable and read rights otherwise, always in the 64-bit
        /// view. On an unopened instance it opens keyName, fills the cached info and returns this
        /// same object. On an opened one it builds a new instance from the hive with the joined
        /// path: an instance at Software given Foo opens Software\Foo and leaves itself unchanged.
        /// A missing key gives null.
        /// </summary>
        public RegKey64 OpenSubKey(string keyName, bool writable = false)
        {
            var dwAccess = (writable ? KEY_ALL_ACCESS : KEY_READ) | KEY_WOW64_64KEY;

            if (!string.IsNullOrWhiteSpace(_subKey))
            {
                return OpenHive(_hive).OpenSubKey(_subKey + @"\" + keyName, writable);
            }

            // Set before the open and reset to null on each failure branch, so a failed open
            // leaves the instance unopened and reusable.
            _subKey = keyName;
            if (RegOpenKeyEx(_hive, _subKey, 0, (int)dwAccess, out _hKey) != 0)
            {
                _subKey = null;
                return null;
            }

            // An info failure closes the just-opened handle and zeroes it before throwing, so a
            // failed open keeps no handle.
            if (RegQueryInfoKey(_hKey, _lpClass, ref _classLength, IntPtr.Zero, out _subKeyCount, out _maxSubKeyLen, out _maxClassLen, out _valueCount, out _maxValueNameLen, out _maxValueLen, IntPtr.Zero, _lastWriteTime) != 0)
            {
                _subKey = null;
                RegCloseKey(_hKey);
                _hKey = UIntPtr.Zero;
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Failed to querry info for the string: ");
            }

            return this;
        }

        public int ValueCount => (int)_valueCount;

        public int SubKeyCount => (int)_subKeyCount;

        /// <summary>
        /// Both enumerations use the count and longest name cached at open time.
        /// </summary>
        public string[] GetValueNames()
        {
            return QueryNames(_valueCount, _maxValueNameLen, RegEnumValue);
        }

        public string[] GetSubKeyNames()
        {
            return QueryNames(_subKeyCount, _maxSubKeyLen, RegEnumKeyEx);
        }

        /// <summary>
        /// Shared shape of RegEnumValue and RegEnumKeyEx, so QueryNames can take either. QueryNames
        /// passes all three trailing pointers as zero, so type, data and class are not requested.
        /// </summary>
        private delegate int QueryNameDelegate(
            UIntPtr hKey,
            uint dwIndex,
            StringBuilder lpName,
            ref uint lpcName,
            IntPtr lpReserved,
            IntPtr p0,
            IntPtr p1,
            IntPtr p2);

        /// <summary>
        /// Enumerates indexes 0 to count-1 into one reused buffer of maxLength+1 chars, the extra
        /// one for the terminator: a longest name of 12 gives 13. Each call rewrites capacity with
        /// the returned name's length, so capacity is restored afterwards; otherwise a short name
        /// would shrink the limit for the next one. Any failing index throws Win32Exception.
        /// </summary>
        private string[] QueryNames(uint count, uint maxLength, QueryNameDelegate QueryName)
        {
            var names = new string[count];
            var sb = new StringBuilder((int)maxLength + 1);
            var capacity = (uint)sb.Capacity;
            for (uint i = 0; i < count; i++)
            {
                if (QueryName(_hKey, i, sb, ref capacity, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                names[i] = sb.ToString();
                capacity = (uint)sb.Capacity;
            }

            return names;
        }

        /// <summary>
        /// Casts the hive handle's numeric value to RegistryHive. Only CurrentUser and LocalMachine
        /// map to names, and every other hive gives null.
        /// </summary>
        private string HiveToString()
        {

            switch ((RegistryHive)_hive.ToUInt64())
            {
                case RegistryHive.ClassesRoot:
                    break;
                case RegistryHive.CurrentUser:
                    return @"HKEY_CURRENT_USER";
                case RegistryHive.LocalMachine:
                    return @"HKEY_LOCAL_MACHINE";
                case RegistryHive.Users:
                    break;
                case RegistryHive.PerformanceData:
                    break;
                case RegistryHive.CurrentConfig:
                    break;
                case RegistryHive.DynData:
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// A null hive name concatenates as empty, so Name is then just a backslash and the path;
        /// an unopened instance has nothing after the backslash.
        /// </summary>
        public string Name => HiveToString() + "\\" + _subKey;

        /// <summary>
        /// Reads through the handle set by OpenSubKey, so the key must be opened first.
        /// </summary>
        public object GetValue(string valueName, string defaultValue = null)
        {
            return GetRegistryValue(_hKey, valueName, defaultValue);
        }

        /// <summary>
        /// Writes through the opened handle, so the key must have been opened with writable set,
        /// since read rights lack permission to set values.
        /// </summary>
        public void SetValue(string valueName, object value, RegistryValueKind valueKind)
        {
            SetRegistryValue(_hKey, valueName, valueKind, value);
        }

        public void Dispose()
        {
            Close();
        }


        /// <summary>
        /// Releases the handle only if one is held, then zeroes it, so repeated calls do nothing
        /// more. Clearing _subKey lets OpenSubKey treat this instance as unopened again.
        /// </summary>
        public void Close()
        {
            if (_hKey != UIntPtr.Zero)
            {
                RegCloseKey(_hKey);
                _hKey = UIntPtr.Zero;
            }
            _subKey = null;

        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Returns an unopened instance bound to the hive; OpenSubKey must be called before values
        /// or names are read.
        /// </summary>
        internal static RegKey64 OpenHive(UIntPtr hive)
        {
            return new RegKey64(hive);
        }

        #endregion

        #region  KeyRights

        /// <summary>
        /// KEY_READ, KEY_WRITE and KEY_ALL_ACCESS each combine a base right with key-specific bits
        /// and clear bit 0x100000 with the final mask. KEY_WOW64_64KEY is ORed into OpenSubKey's
        /// mask.
        /// </summary>
        const int KEY_QUERY_VALUE = (0x0001);
        const int KEY_WOW64_64KEY = (0x0100);
        const int KEY_READ = ((0x00020000 | (0x0001) | (0x0008) | (0x0010)) & (~0x100000));
        const int KEY_WRITE = ((0x00020000 | (0x0002) | (0x0004)) & (~0x100000));
        const int KEY_ALL_ACCESS = ((0x000F0000 | 0x0001 | 0x0002 | 0x0004 | 0x0008 | 0x0010 | 0x0020) & (~0x100000));
        #endregion
    }
}
