using System;
using System.Collections.Generic;
using System.Data;

namespace Util
{
    public static class Extension
    {
        public static void AddIfUnique<T>(this List<T> list, T item)
        {
            if (!list.Contains(item))
                list.Add(item);
        }

        public static System.Security.SecureString ToSecureString(this string s)
        {
            var result = new System.Security.SecureString();
            foreach (var c in s)
            {
                result.AppendChar(c);
            }

            // Read-only from here on; a later AppendChar throws.
            result.MakeReadOnly();
            return result;
        }

        public static string ToInsecureString(this System.Security.SecureString s)
        {
            var ptr = System.IntPtr.Zero;
            try
            {
                ptr = System.Runtime.InteropServices.Marshal.SecureStringToCoTaskMemUnicode(s);
                return System.Runtime.InteropServices.Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                // Stays zero if the copy itself throws, so there is nothing to free.
                if (ptr != System.IntPtr.Zero)
                {
                    // Zeroes the unmanaged copy of the secret before freeing it, so the plain text
                    // does not stay in freed memory.
                    System.Runtime.InteropServices.Marshal.ZeroFreeCoTaskMemUnicode(ptr);
                }
            }
        }

        public static System.Security.SecureString PtrToSecureString(IntPtr p)
        {
            var result = new System.Security.SecureString();
            var i = 0;
            while (true)
            {
                // Reads one UTF-16 code unit per step, two bytes apart, and stops at the first
                // zero, so p must point to a zero-terminated UTF-16 buffer.
                var curi = System.Runtime.InteropServices.Marshal.ReadInt16(p, i++ * 2);
                var c = (char)curi;
                if (c == 0)
                {
                    break;
                }
                result.AppendChar(c);
            }
            result.MakeReadOnly();
            return result;
        }

        /// <summary>
        /// length counts characters, not bytes; embedded zero characters are kept.
        /// </summary>
        public static System.Security.SecureString PtrToSecureString(IntPtr p, int length)
        {
            var result = new System.Security.SecureString();
            for (var i = 0; i < length; i++)
            {
                result.AppendChar((char)System.Runtime.InteropServices.Marshal.ReadInt16(p, i * 2));
            }

            result.MakeReadOnly();
            return result;
        }
    }

    public class CreditCardInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Number { get; set; }
        public string Type { get; set; }
        public string ExpMonth { get; set; }
        public string ExpYear { get; set; }
        public string BillingId { get; set; }

        public override string ToString()
        {
            // ";" appears only when Number is not blank, and the parentheses only when Type is not
            // blank, e.g. Type "Visa" gives " (Visa), exp. 12/25".
            return string.Format("{0}{4} {5}{1}{6}, exp. {2}/{3}", Number.MaskStringSemi(showClear:true),
                Type, ExpMonth, ExpYear, !string.IsNullOrWhiteSpace(Number) ? ";" : string.Empty,
                !string.IsNullOrWhiteSpace(Type) ? "(" : string.Empty, !string.IsNullOrWhiteSpace(Type) ? ")" : string.Empty);
        }
    }

    public static class ExtensionsDb
    {
        public static T GetValue<T>(this IDataReader reader, string columnName)
        {
            var returnValue = reader[columnName];
            // This is an exact cast, so T must match the column's stored type; DBNull gives
            // default(T).
            return returnValue != DBNull.Value ? (T)returnValue : default;
        }

        public static T GetValueExName<T>(this IDataReader reader, string columnName)
        {
            // GetOrdinal throws if the column name is absent.
            var index = reader.GetOrdinal(columnName);
            return !reader.IsDBNull(index) ? (T)reader.GetValue(index) : default;
        }

        public static T GetValueEx<T>(this IDataReader reader, int index)
        {
            return !reader.IsDBNull(index) ? (T)reader.GetValue(index) : default;
        }

        public static string GetStringSafe(this IDataReader reader, int colIndex)
        {
            return reader.GetStringValueSafe(colIndex, string.Empty);
        }

        public static string GetStringSafe(this IDataReader reader, string indexName)
        {
            return reader.GetStringSafe(reader.GetOrdinal(indexName));
        }

        private static string GetStringValueSafe(this IDataReader reader, int colIndex, string defaultValue)
        {
            return !reader.IsDBNull(colIndex) ? reader.GetString(colIndex) : defaultValue;
        }

        public static string GetStringSafe(this IDataReader reader, string indexName, string defaultValue)
        {
            return reader.GetStringValueSafe(reader.GetOrdinal(indexName), defaultValue);
        }

        /// <summary>
        /// Treats null and empty alike.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this ICollection<T> collection)
        {
            return collection == null || collection.Count == 0;
        }
    }
}
