using System;
using System.Runtime.InteropServices;
using System.Text;
using Util;

namespace SavapiNET
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Callback(ref CallbackData data);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void LogCallback(LoggingLevel loggingLevel, string loggingMessage, IntPtr userData);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int OnAccessInstanceCallback(IntPtr savapi_fd);

    /// <summary>
    /// What the engine hands to every scanner callback; the strings are engine-owned and valid
    /// only during the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CallbackData
    {
        public CallbackTypes Type;
        public IntPtr Instance;
        public IntPtr FileName;
        public int Level;
        public ScanStatus ScanAnswer;
        public IntPtr MalwareName;
        public IntPtr MalwareType;
        public IntPtr MalwareMessage;
        public int ErrorCode;
        public int Progress;
        public IntPtr Text;
        public IntPtr FopsHandle;
        public IntPtr FopsContext;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SAVAPI_version
    {
        public uint major;
        public uint minor;
        public uint build_major;
        public uint build_minor;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SAVAPI_signal_data
    {
        public IntPtr data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SAVAPI_instance_init
    {
        public IntPtr user_data;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct GlobalInitProperties
    {
        public uint ProgramType;
        public uint ApiMajorVersion;
        public uint ApiMinorVersion;
        public string EngineDirectoryPath;
        public string VdfDirectoryPath;
        public string KeyFileName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OnAccessInitData
    {
        public uint scmPendingTime;
        public uint threadsNumber;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct ApcInitData
    {
        public ApcScanMode ScanMode;
        public string LibraryPath;
        public string CertificatePath;
        public uint BlackoutRetries;
        public uint BlackoutTimeout;
    }

    internal static class NativeMethods
    {
        private const string Dll = "savapi.dll";

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool FreeLibrary(IntPtr module);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_initialize(ref GlobalInitProperties properties);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_uninitialize();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_initialize(ref ApcInitData data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_APC_uninitialize();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_initialize(ref OnAccessInitData data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_uninitialize();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_create_instances(OnAccessInstanceCallback init, OnAccessInstanceCallback uninit);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_start_scan();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_stop_scan();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_set(OnAccessOption option, string value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_OA_get(OnAccessOption option, StringBuilder value, ref uint size);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get_version(ref SAVAPI_version version);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_engine_versions_get(ref SAVAPI_version engine, ref SAVAPI_version enginePack, ref SAVAPI_version vdf);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_reload_engine_ex(ref GlobalInitProperties properties);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set_log_callback(LogCallback callback, LoggingLevel level, int userData);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_extract_malware_names(string directory);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_create_instance(ref SAVAPI_instance_init init, ref IntPtr instance);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_release_instance(ref IntPtr instance);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_register_callback(IntPtr instance, CallbackTypes type, Callback callback);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_unregister_callback(IntPtr instance, CallbackTypes type, Callback callback);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_scan(IntPtr instance, string fileName);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_send_signal(IntPtr instance, uint signal, ref SAVAPI_signal_data data);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_set(IntPtr instance, Options option, string value);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern Status SAVAPI_get(IntPtr instance, Options option, StringBuilder value, ref uint size);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_get_size(IntPtr instance, IntPtr handle, IntPtr context, ref long size);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_read(IntPtr instance, IntPtr handle, IntPtr context, byte[] buffer, ulong count, ref ulong read);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_tell(IntPtr instance, IntPtr handle, IntPtr context, ref long position);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_seek(IntPtr instance, IntPtr handle, IntPtr context, long offset, int origin);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_getc(IntPtr instance, IntPtr handle, IntPtr context);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_putc(IntPtr instance, IntPtr handle, IntPtr context, int character);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int SAVAPI_fops_flush(IntPtr instance, IntPtr handle, IntPtr context);
    }
}
