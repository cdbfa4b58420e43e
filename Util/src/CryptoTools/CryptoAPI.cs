using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Util.CryptoTools
{
    public static class CryptoAPI
    {
        private const string FormDataKey = @"Software\Microsoft\Internet Explorer\IntelliForms\Storage1";

        /// <summary>
        /// The values the user typed into form fields of this name, which Internet Explorer and
        /// Edge keep under IntelliForms\Storage1 in the user's registry: the value is named by the
        /// SHA-1 of the lower-cased field name (UTF-16 with its terminator) in upper-case hex, and
        /// its data, protected for the user with DPAPI and the field name as entropy, holds the
        /// entries as NUL-terminated UTF-16 strings. None when there is no such value or it cannot
        /// be read.
        /// </summary>
        public static List<string> GetIEFormDataValues(string fieldName)
        {
            var values = new List<string>();
            var name = Encoding.Unicode.GetBytes(fieldName.ToLowerInvariant() + "\0");
            string valueName;
            using (var sha = SHA1.Create())
                valueName = BitConverter.ToString(sha.ComputeHash(name)).Replace("-", string.Empty);
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(FormDataKey))
                {
                    if (!(key?.GetValue(valueName) is byte[] data))
                        return values;
                    var text = Encoding.Unicode.GetString(ProtectedData.Unprotect(data, name, DataProtectionScope.CurrentUser));
                    values.AddRange(text.Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            catch (CryptographicException ex)
            {
                Logger.Write("CryptoAPI.GetIEFormDataValues(): " + ex.Message, false);
            }
            return values;
        }
    }
}
