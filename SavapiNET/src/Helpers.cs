using System;
using System.IO;
using Util;

namespace SavapiNET
{
    internal static class EventHandlerExtensions
    {
        public static void SafeInvoke<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            handler?.Invoke(sender, args);
        }
    }

    internal static class LoggingHelper
    {
        public static void OpenLogger()
        {
            try
            {
                if (!LoggerSavapi.IsOpen)
                    LoggerSavapi.Open(Path.Combine(Setup.Helper.DocumentsFolder, "debugAv.log"));
            }
            catch (Exception)
            {
                // the engine runs without a log file
            }
        }

        public static void TraceMessage(string message, string method = null, string file = null, int line = 0)
        {
            LoggerSavapi.Write(method == null ? message : $"{method} ({file}:{line}) {message}");
        }
    }

    /// <summary>
    /// Walks a directory tree depth first, handing each file that matches the pattern to the
    /// file action and each failure to read a directory to the error action.
    /// </summary>
    internal class FileSystemEnumerator
    {
        private volatile bool abort;

        public void Enumerate(string directory, Action<string> fileAction, Action<Exception> errorAction, string searchPattern)
        {
            abort = false;
            EnumerateDirectory(directory, fileAction, errorAction, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern);
        }

        private void EnumerateDirectory(string directory, Action<string> fileAction, Action<Exception> errorAction, string searchPattern)
        {
            string[] files, directories;
            try
            {
                files = Directory.GetFiles(directory, searchPattern);
                directories = Directory.GetDirectories(directory);
            }
            catch (Exception ex)
            {
                errorAction(ex);
                return;
            }
            foreach (var file in files)
            {
                if (abort)
                    return;
                fileAction(file);
            }
            foreach (var subDirectory in directories)
            {
                if (abort)
                    return;
                EnumerateDirectory(subDirectory, fileAction, errorAction, searchPattern);
            }
        }

        public void AbortEnumerating()
        {
            abort = true;
        }
    }

    /// <summary>
    /// The engine's reads and writes on the file it is scanning.
    /// </summary>
    internal class FileOperations
    {
        private readonly IntPtr instance, handle, context;

        public FileOperations(IntPtr savapiInstance) : this(savapiInstance, IntPtr.Zero, IntPtr.Zero)
        {
        }

        public FileOperations(IntPtr savapiInstance, IntPtr fopsHandle, IntPtr fopsContext)
        {
            instance = savapiInstance;
            handle = fopsHandle;
            context = fopsContext;
        }

        public int GetFileSize(ref long size) => NativeMethods.SAVAPI_fops_get_size(instance, handle, context, ref size);
        public int Read(byte[] buffer, ulong count, ref ulong read) => NativeMethods.SAVAPI_fops_read(instance, handle, context, buffer, count, ref read);
        public int Tell(ref long position) => NativeMethods.SAVAPI_fops_tell(instance, handle, context, ref position);
        public int Seek(long offset, int origin) => NativeMethods.SAVAPI_fops_seek(instance, handle, context, offset, origin);
        public int Getc() => NativeMethods.SAVAPI_fops_getc(instance, handle, context);
        public int Putc(int character) => NativeMethods.SAVAPI_fops_putc(instance, handle, context, character);
        public int Flush() => NativeMethods.SAVAPI_fops_flush(instance, handle, context);
    }

    /// <summary>
    /// Copies the engine's files to a folder of their own for a reload, so the originals stay free
    /// to be replaced; the copy is deleted on Dispose.
    /// </summary>
    internal class EngineReloadHelper : IDisposable
    {
        private readonly string engineDirectory;

        public EngineReloadHelper(string engineDirectory)
        {
            this.engineDirectory = engineDirectory;
            MovedDirectory = Path.Combine(Path.GetTempPath(), "EngineReload" + Guid.NewGuid().ToString("N"));
        }

        public string MovedDirectory { get; }

        public void MoveEngineFiles()
        {
            Directory.CreateDirectory(MovedDirectory);
            foreach (var file in Directory.GetFiles(engineDirectory))
                File.Copy(file, Path.Combine(MovedDirectory, Path.GetFileName(file)), true);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(MovedDirectory, true);
            }
            catch (Exception ex)
            {
                LoggingHelper.TraceMessage("EngineReloadHelper: " + ex.Message);
            }
        }
    }
}
