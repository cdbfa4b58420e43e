using System;
using System.IO;

namespace Util
{
    /// <summary>
    /// A process-wide log file. Each logger type T keeps its own file, so Logger, LoggerSavapi and
    /// LoggerApc write apart. Before Open, Write does nothing.
    /// </summary>
    public class LogFile<T>
    {
        private static StreamWriter _writer;
        private static readonly object Lock = new object();

        public static bool IsOpen => _writer != null;

        public static void Open(string path, bool append = true)
        {
            lock (Lock)
            {
                _writer?.Dispose();
                _writer = new StreamWriter(path, append) { AutoFlush = true };
            }
        }

        public static void Close()
        {
            lock (Lock)
            {
                _writer?.Dispose();
                _writer = null;
            }
        }

        public static void Write(string message, bool withTime = true)
        {
            lock (Lock)
            {
                _writer?.WriteLine(withTime ? $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}" : message);
            }
        }

        public static void Write(string message, string details)
        {
            Write(message + " " + details);
        }

        public static void Write(Exception exception)
        {
            Write(exception.ToString());
        }

        public static void Write(string source, int line, string message, string details)
        {
            Write($"{source} ({line}) {message} {details}");
        }
    }

    public class Logger : LogFile<Logger>
    {
    }
}

namespace Util
{
    public class LoggerSavapi : LogFile<LoggerSavapi>
    {
    }
}
