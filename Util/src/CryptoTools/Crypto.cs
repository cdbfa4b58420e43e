using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Util.CryptoTools
{
    public class Crypto
    {
        private static readonly byte[] KeySalt = Encoding.UTF8.GetBytes("Util.CryptoTools.Crypto");
        private const string Secret = "SecuritySuiteStringKey";
        private const string XorKey = "SecuritySuiteXorKey";

        private readonly int _seed;

        public Crypto(int seed)
        {
            _seed = seed;
        }

        /// <summary>
        /// Mixes each UTF-8 byte of the text with the key and gives it as two hex digits, so the
        /// same text and seed always give the same printable key.
        /// </summary>
        public string Xor(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            var result = new StringBuilder(bytes.Length * 2);
            for (var i = 0; i < bytes.Length; i++)
            {
                result.Append(((byte)(bytes[i] ^ XorKey[(i + _seed) % XorKey.Length])).ToString("x2"));
            }
            return result.ToString();
        }

        internal static byte[] NewSalt(int length = 16)
        {
            var salt = new byte[length];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(salt);
            return salt;
        }

        internal static Aes CreateAes(string password, byte[] salt)
        {
            var aes = Aes.Create();
            using (var derive = new Rfc2898DeriveBytes(password, salt, 10000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }

        /// <summary>
        /// Base64 of the AES cipher text, key and IV derived from the built-in secret; short, as
        /// the vault's rescue trailer holds four of them in at most 255 bytes.
        /// </summary>
        public static string EncryptStringAes(string plainText)
        {
            using (var aes = CreateAes(Secret, KeySalt))
            using (var encryptor = aes.CreateEncryptor())
            {
                var bytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(bytes, 0, bytes.Length));
            }
        }

        /// <summary>
        /// The text encrypted as CryptoJS encrypts with a passphrase: Base64 of "Salted__", an
        /// 8-byte salt and the AES-256-CBC cipher text, key and IV derived with OpenSSL's
        /// EVP_BytesToKey (MD5).
        /// </summary>
        public static string EncryptStringAES_CryptoJS_Formated(string plainText)
        {
            var salt = NewSalt(8);
            var derived = new byte[48];
            var block = new byte[0];
            using (var md5 = MD5.Create())
            {
                var secret = Encoding.UTF8.GetBytes(Secret);
                for (var filled = 0; filled < derived.Length; filled += block.Length)
                {
                    var input = new byte[block.Length + secret.Length + salt.Length];
                    block.CopyTo(input, 0);
                    secret.CopyTo(input, block.Length);
                    salt.CopyTo(input, block.Length + secret.Length);
                    block = md5.ComputeHash(input);
                    Array.Copy(block, 0, derived, filled, Math.Min(block.Length, derived.Length - filled));
                }
            }
            using (var aes = Aes.Create())
            using (var output = new MemoryStream())
            {
                aes.Key = derived.Take(32).ToArray();
                aes.IV = derived.Skip(32).ToArray();
                output.Write(Encoding.ASCII.GetBytes("Salted__"), 0, 8);
                output.Write(salt, 0, salt.Length);
                using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    var bytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                    crypto.Write(bytes, 0, bytes.Length);
                }
                return Convert.ToBase64String(output.ToArray());
            }
        }

        public static string DecryptStringAes(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var aes = CreateAes(Secret, KeySalt))
            using (var decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
