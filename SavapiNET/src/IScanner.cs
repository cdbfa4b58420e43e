using System;

namespace SavapiNET
{
    /// <summary>
    /// What the suite scans through: one Scanner, or a ScannerPool of several.
    /// </summary>
    public interface IScanner
    {
        SavapiOptions Options { get; }
        Status ScanFile(string filePath);
        void ScanDirectory(string directoryPath, string searchPattern);
        void AbortScan();
        event EventHandler<FileStatusEventArgs> OnReportFileStatus;
        event EventHandler<ErrorEventArgs> OnReportError;
    }
}
