/*
 * Gives stream-style access to a file through a FileOperations object tied to a native instance,
 * turning failed operations into IOException. Seek and the Position setter move the position and
 * then read it back with Tell.
 */
using System;
using System.IO;

namespace SavapiNET
{
    public class ScannedFileStream
    {
        internal ScannedFileStream(IntPtr savapiInstance)
        {
            fops = new FileOperations(savapiInstance);
        }

        internal ScannedFileStream(IntPtr savapiInstance, IntPtr fopsHandle, IntPtr fopsContext)
        {
            fops = new FileOperations(savapiInstance, fopsHandle, fopsContext);
        }

        /// <summary>
        /// Any result other than Success throws an IOException that carries no status.
        /// </summary>
        internal static void CheckResult(int result)
        {
            if (result!=(int)Status.Success)
                throw new IOException();
        }

        public long Position
        {
            get { return Tell(); }
            set { Seek(value, SeekOrigin.Begin); }
        }

        public long Size
        {
            get
            {
                long size = 0L;
                CheckResult(fops.GetFileSize(ref size));
                return size;
            }
        }

        public UInt64 Read(byte[] buffer, UInt64 count)
        {
            UInt64 read = 0;
            CheckResult(fops.Read(buffer, count, ref read));
            return read;
        }

        public long Tell()
        {
            Int64 position = 0;
            CheckResult(fops.Tell(ref position));
            return position;
        }

        public long Seek(Int64 offset, SeekOrigin origin)
        {
            // Convert.ToInt32 passes SeekOrigin as its number: Begin 0, Current 1, End 2.
            CheckResult(fops.Seek(offset, Convert.ToInt32(origin)));
            return Tell();
        }

        public int ReadByte()
        {
            // Getc's value is returned unchecked; only WriteByte tests for -1.
            return fops.Getc();
        }

        public void WriteByte(int character)
        {
            if (fops.Putc(character) == -1)
                throw new IOException();
        }

        public void Flush()
        {
            CheckResult(fops.Flush());
        }

        private FileOperations fops;
    }
}
