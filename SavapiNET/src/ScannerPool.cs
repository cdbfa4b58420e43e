using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;

namespace SavapiNET
{
    /// <summary>
    /// Several scanners behind one IScanner: a directory's files are shared out among them, and
    /// options and event handlers go to every one of them.
    /// </summary>
    public class ScannerPool : IScanner, IDisposable
    {
        public ScannerPool(int count)
        {
            scanners = Enumerable.Range(0, count).Select(i => Savapi.CreateScanner()).ToArray();
            Options = new PoolOptions(scanners);
        }

        public SavapiOptions Options { get; }

        public Status ScanFile(string filePath)
        {
            return scanners[(uint)System.Threading.Interlocked.Increment(ref next) % scanners.Length].ScanFile(filePath);
        }

        public void ScanDirectory(string directoryPath, string searchPattern)
        {
            using (var files = new BlockingCollection<string>())
            {
                var workers = scanners.Select(scanner => Task.Run(() =>
                {
                    foreach (var file in files.GetConsumingEnumerable())
                        scanner.ScanFile(file);
                })).ToArray();
                try
                {
                    fileSystemEnumerator.Enumerate(directoryPath, files.Add, ex => onReportError.SafeInvoke(this, new ErrorEventArgs(new ErrorData { Category = ErrorCategory.Generic, ErrorLevel = ErrorLevel.Error }, ex)), searchPattern);
                }
                finally
                {
                    files.CompleteAdding();
                    Task.WaitAll(workers);
                }
            }
        }

        public void AbortScan()
        {
            fileSystemEnumerator.AbortEnumerating();
            foreach (var scanner in scanners)
                scanner.AbortScan();
        }

        public event EventHandler<FileStatusEventArgs> OnReportFileStatus
        {
            add { foreach (var scanner in scanners) scanner.OnReportFileStatus += value; }
            remove { foreach (var scanner in scanners) scanner.OnReportFileStatus -= value; }
        }

        public event EventHandler<ErrorEventArgs> OnReportError
        {
            add { onReportError += value; foreach (var scanner in scanners) scanner.OnReportError += value; }
            remove { onReportError -= value; foreach (var scanner in scanners) scanner.OnReportError -= value; }
        }

        public void Dispose()
        {
            foreach (var scanner in scanners)
                scanner.Dispose();
        }

        /// <summary>
        /// Reads from the first scanner and writes to all of them.
        /// </summary>
        private class PoolOptions : SavapiOptions
        {
            internal PoolOptions(Scanner[] scanners)
            {
                this.scanners = scanners;
            }

            internal override string SavapiGetString(Options option, uint initialBufferSize)
            {
                return scanners[0].Options.SavapiGetString(option, initialBufferSize);
            }

            internal override void SavapiSetString(Options option, string value)
            {
                foreach (var scanner in scanners)
                    scanner.Options.SavapiSetString(option, value);
            }

            internal override void SavapiSetStringNoLock(Options option, string value)
            {
                foreach (var scanner in scanners)
                    scanner.Options.SavapiSetStringNoLock(option, value);
            }

            private readonly Scanner[] scanners;
        }

        private readonly Scanner[] scanners;
        private readonly FileSystemEnumerator fileSystemEnumerator = new FileSystemEnumerator();
        private int next;
        private EventHandler<ErrorEventArgs> onReportError;
    }
}
