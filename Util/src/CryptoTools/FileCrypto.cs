using System;
using System.IO;
using System.Security.Cryptography;

namespace Util.CryptoTools
{
    /// <summary>
    /// A vault file: the header's length (Int32) and bytes, a random 16-byte salt, then the
    /// content encrypted with AES under a key derived from the password and that salt.
    /// Both directions leave the input stream open.
    /// </summary>
    public class FileCrypto : IDisposable
    {
        private const int BufferSize = 131072;

        public void FIleEncrypt(Stream input, Stream output, string password, ProgressDelegate callback, byte[] header = null)
        {
            header = header ?? new byte[0];
            output.Write(BitConverter.GetBytes(header.Length), 0, 4);
            output.Write(header, 0, header.Length);

            var salt = Crypto.NewSalt();
            output.Write(salt, 0, salt.Length);

            using (var aes = Crypto.CreateAes(password, salt))
            using (var crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                Copy(input, crypto, callback);
                crypto.FlushFinalBlock();
            }
        }

        public void DecryptFile(Stream input, Stream output, string password, ProgressDelegate callback)
        {
            var reader = new BinaryReader(input);
            input.Seek(reader.ReadInt32(), SeekOrigin.Current);
            var salt = reader.ReadBytes(16);

            output.SetLength(0);
            using (var aes = Crypto.CreateAes(password, salt))
            using (var decryptor = aes.CreateDecryptor())
            {
                var crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
                Copy(crypto, output, callback, input);
                output.Flush();
            }
        }

        private static void Copy(Stream from, Stream to, ProgressDelegate callback, Stream measured = null)
        {
            measured = measured ?? from;
            var buffer = new byte[BufferSize];
            int read;
            while ((read = from.Read(buffer, 0, buffer.Length)) > 0)
            {
                to.Write(buffer, 0, read);
                if (measured.CanSeek && measured.Length > 0)
                {
                    callback?.Invoke((int)(measured.Position * 100 / measured.Length));
                }
            }
        }

        public void Dispose()
        {
        }
    }
}
