using System;
using System.Runtime.InteropServices;

namespace ElamWrapper
{
    public enum WSC_SECURITY_PRODUCT_STATE
    {
        WSC_SECURITY_PRODUCT_STATE_ON = 0,
        WSC_SECURITY_PRODUCT_STATE_OFF = 1,
        WSC_SECURITY_PRODUCT_STATE_SNOOZED = 2,
        WSC_SECURITY_PRODUCT_STATE_EXPIRED = 3
    }

    public enum WSC_SECURITY_PRODUCT_SUBSTATUS
    {
        WSC_SECURITY_PRODUCT_SUBSTATUS_NOT_SET = 0,
        WSC_SECURITY_PRODUCT_SUBSTATUS_NO_ACTION = 1,
        WSC_SECURITY_PRODUCT_SUBSTATUS_ACTION_RECOMMENDED = 2,
        WSC_SECURITY_PRODUCT_SUBSTATUS_ACTION_NEEDED = 3
    }

    public enum AMSWSC_LOG_LEVEL
    {
        AMSWSC_LOG_DEBUG = 0
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct AMSWSC_AUTH_DATA
    {
        public string key_path;
        public uint product_id;
        public uint api_major_version;
        public uint api_minor_version;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct log_user_data_t_
    {
        public string LogFile;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void AMSWSC_LOG_CALLBACK(AMSWSC_LOG_LEVEL logLevel, string message, IntPtr userData);

    /// <summary>
    /// The Security Center bridge (amswsccomm.dll, loaded from the MotifLib folder) and the
    /// kernel32 calls that load it.
    /// </summary>
    public static class NativeMethods
    {
        private const string Dll = "amswsccomm.dll";

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string fileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr module);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_authenticate(ref AMSWSC_AUTH_DATA authData);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_register_remediation(string exePath, string providerName, string bundleFolder);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_unregister_remediation();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_prepare_uninstall();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_shutdown_protected_service();

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_update_status(WSC_SECURITY_PRODUCT_STATE state, bool upToDate);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_update_settings_substatus(WSC_SECURITY_PRODUCT_SUBSTATUS substatus);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern int AMSWSC_notify_expiration(int days);

        [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
        public static extern void AMSWSC_set_log_callback(AMSWSC_LOG_CALLBACK callback, AMSWSC_LOG_LEVEL level,
            log_user_data_t_ userData);
    }
}
