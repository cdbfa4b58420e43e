using System;
using System.Runtime.InteropServices;
using Util;

namespace SavapiNET
{
    public enum FileType
    {
        File = 0,
        Archive = 1
    }

    public class ArchiveFileDetails
    {
        public string Name { get; set; }
        public FileType Type { get; set; }
    }

    public class OpenArchiveData
    {
        public ArchiveFileDetails FileDetails { get; set; }
    }

    public class OnAccessFileResult
    {
        public string Filename { get; set; }
    }

    public class ErrorData
    {
        public ErrorCategory Category { get; set; }
        public ErrorLevel ErrorLevel { get; set; }
        public int Code { get; set; }
        public string FileName { get; set; }
    }

    public struct ScannerUserData
    {
        public bool malwareFound;
        public string malwareName;
    }

    /// <summary>
    /// Base of the scanner callbacks' event arguments: the file the engine is at.
    /// </summary>
    public class ScanEventArgs : EventArgs
    {
        internal ScanEventArgs(CallbackData data)
        {
            FileName = Text(data.FileName);
        }

        public string FileName { get; }

        internal static string Text(IntPtr text)
        {
            return text == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(text);
        }
    }

    public class FileStatusEventArgs : ScanEventArgs
    {
        internal FileStatusEventArgs(CallbackData data) : base(data)
        {
            FileStatusData = new FileStatusData
            {
                FileDetails = new FileDetails { Name = FileName },
                ScanAnswer = data.ScanAnswer,
                MalwareInfo = new MalwareInfo { Name = Text(data.MalwareName), Type = Text(data.MalwareType), Message = Text(data.MalwareMessage) }
            };
        }

        public FileStatusData FileStatusData { get; }
    }

    public class ErrorEventArgs : EventArgs
    {
        internal ErrorEventArgs(CallbackData data)
        {
            ErrorData = new ErrorData { Category = ErrorCategory.Generic, ErrorLevel = ErrorLevel.Error, Code = data.ErrorCode, FileName = ScanEventArgs.Text(data.FileName) };
            Exception = new SavapiException(ErrorData.FileName + " ", (Status)data.ErrorCode);
        }

        internal ErrorEventArgs(ErrorData errorData, Exception exception)
        {
            ErrorData = errorData;
            Exception = exception;
        }

        public ErrorData ErrorData { get; }
        public Exception Exception { get; }
    }

    public class PreScanEventArgs : ScanEventArgs
    {
        internal PreScanEventArgs(CallbackData data) : base(data)
        {
            FileStream = new ScannedFileStream(data.Instance, data.FopsHandle, data.FopsContext);
        }

        public bool Cancel { get; set; }

        /// <summary>
        /// The file about to be scanned, read through the engine; valid during the event only.
        /// </summary>
        public ScannedFileStream FileStream { get; }
    }

    public class OpenArchiveEventArgs : ScanEventArgs
    {
        internal OpenArchiveEventArgs(CallbackData data) : base(data)
        {
            OpenArchiveData = new OpenArchiveData { FileDetails = new ArchiveFileDetails { Name = FileName, Type = data.Level == 0 ? FileType.File : FileType.Archive } };
        }

        public bool Cancel { get; set; }
        public OpenArchiveData OpenArchiveData { get; }
    }

    public class ReportProgressEventArgs : ScanEventArgs
    {
        internal ReportProgressEventArgs(CallbackData data) : base(data)
        {
            Progress = data.Progress;
        }

        public int Progress { get; }
    }

    public class ReportContentEventArgs : ScanEventArgs
    {
        internal ReportContentEventArgs(CallbackData data) : base(data)
        {
            Content = Text(data.Text);
        }

        public string Content { get; }
    }

    public class ReportScanDetailsEventArgs : ScanEventArgs
    {
        internal ReportScanDetailsEventArgs(CallbackData data) : base(data)
        {
            Details = Text(data.Text);
        }

        public string Details { get; }
    }

    public class OnAccessFileResultEventArgs : ScanEventArgs
    {
        internal OnAccessFileResultEventArgs(CallbackData data) : base(data)
        {
            OnAccessFileResult = new OnAccessFileResult { Filename = FileName };
        }

        public OnAccessFileResult OnAccessFileResult { get; }
        public OnAccessScanAction OnAccessScanAction { get; set; }
    }

    public class ApcScanEventArgs : ScanEventArgs
    {
        internal ApcScanEventArgs(CallbackData data) : base(data)
        {
        }

        public ApcScanResult ApcScanResult { get; set; }
    }

    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(LoggingLevel logLevel, string logMessage)
        {
            LogLevel = logLevel;
            LogMessage = logMessage;
        }

        public LoggingLevel LogLevel { get; }
        public string LogMessage { get; }
    }

    public class ReloadEngineEventArgs : EventArgs
    {
        public ReloadEngineEventArgs(ReloadEvent reloadEvent)
        {
            ReloadEvent = reloadEvent;
        }

        public ReloadEvent ReloadEvent { get; }
    }

    public class OnAccessInstanceEventArgs : EventArgs
    {
        internal OnAccessInstanceEventArgs(ref IntPtr savapi_fd)
        {
            this.savapi_fd = savapi_fd;
        }

        internal OnAccessInstanceEventArgs(ref Scanner scanner)
        {
            this.scanner = scanner;
            savapi_fd = scanner.GetSavapiInstance();
        }

        public readonly IntPtr savapi_fd;
        public Scanner scanner;
    }

    internal class OnAccessPtrScanners
    {
        public IntPtr savapi_fd;
        public Scanner scanner;
    }
}
