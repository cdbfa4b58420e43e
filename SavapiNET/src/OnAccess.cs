using System.Text;

namespace SavapiNET
{
    internal enum OnAccessOption
    {
        ScanAtFileChanges = 0,
        ScanNetworkDrives = 1,
        ScanTimeout = 2,
        ExceptedFiles = 3,
        ExceptedProcesses = 4,
        ExtensionsList = 5
    }

    /// <summary>
    /// The engine's on-access settings; each one goes straight to the engine.
    /// </summary>
    public class OnAccess
    {
        public bool ScanAtFileChanges
        {
            get { return Get(OnAccessOption.ScanAtFileChanges) == "1"; }
            set { Set(OnAccessOption.ScanAtFileChanges, value ? "1" : "0"); }
        }

        public bool ScanNetworkDrives
        {
            get { return Get(OnAccessOption.ScanNetworkDrives) == "1"; }
            set { Set(OnAccessOption.ScanNetworkDrives, value ? "1" : "0"); }
        }

        public uint ScanTimeout
        {
            get { return uint.Parse(Get(OnAccessOption.ScanTimeout)); }
            set { Set(OnAccessOption.ScanTimeout, value.ToString()); }
        }

        /// <summary>
        /// Path patterns separated by ';' that are never scanned.
        /// </summary>
        public string ExceptedFiles
        {
            get { return Get(OnAccessOption.ExceptedFiles); }
            set { Set(OnAccessOption.ExceptedFiles, value); }
        }

        /// <summary>
        /// Program paths separated by ';' whose file accesses are never scanned.
        /// </summary>
        public string ExceptedProcesses
        {
            get { return Get(OnAccessOption.ExceptedProcesses); }
            set { Set(OnAccessOption.ExceptedProcesses, value); }
        }

        /// <summary>
        /// Extensions that are scanned; empty scans every file.
        /// </summary>
        public string ExtensionsList
        {
            get { return Get(OnAccessOption.ExtensionsList); }
            set { Set(OnAccessOption.ExtensionsList, value); }
        }

        private static void Set(OnAccessOption option, string value)
        {
            Savapi.CheckResult(NativeMethods.SAVAPI_OA_set(option, value ?? string.Empty));
        }

        private static string Get(OnAccessOption option)
        {
            uint size = 1024;
            var value = new StringBuilder((int)size);
            Status status = NativeMethods.SAVAPI_OA_get(option, value, ref size);
            if (status == Status.BufferTooSmall)
            {
                value.Capacity = (int)size;
                status = NativeMethods.SAVAPI_OA_get(option, value, ref size);
            }
            Savapi.CheckResult(status);
            return value.ToString();
        }
    }

    /// <summary>
    /// Created with the engine; the suite sets nothing on it.
    /// </summary>
    public class FalsePositiveControl
    {
    }

    /// <summary>
    /// Created with the engine; the suite sets nothing on it.
    /// </summary>
    internal class SavapiGlobalOptions
    {
    }
}
