/*
 * Holds the product id, API version, key file and directories that Savapi.Initialize copies into
 * the native init structure. Path defaults are read from Savapi.SavapiSdkBinPath when each object
 * is constructed.
 */
using System.IO;

namespace SavapiNET
{
    public class SavapiGlobalInitProperties
    {

        private uint apiMajorVersion = 5;
        private uint apiMinorVersion = 3;
        public uint ProductId { get; set; }
        /// <summary>
        /// Changing SavapiSdkBinPath later does not update the paths of objects already built.
        /// </summary>
        private string engineDirectoryPath = Savapi.SavapiSdkBinPath;
        private string vdfsDirectoryPath = Savapi.SavapiSdkBinPath;
        private string avllDirectoryPath = Savapi.SavapiSdkBinPath;
        private string keyFile = Path.Combine(Savapi.SavapiSdkBinPath, "HBEDV.KEY");

        // wrapper for custom init path
        public string KeyFileName { get { return keyFile; } set { keyFile = value; } }

        public uint ApiMajorVersion { get { return apiMajorVersion; } set { apiMajorVersion = value; } }
        public uint ApiMinorVersion { get { return apiMinorVersion; } set { apiMinorVersion = value; } }

        public string EngineDirectoryPath { get { return engineDirectoryPath; } set { engineDirectoryPath = value; } }
        public string VdfsDirectoryPath { get { return vdfsDirectoryPath; } set { vdfsDirectoryPath = value; } }
        public string AvDllDirectoryPath { get { return avllDirectoryPath; } set { avllDirectoryPath = value; } }


        /// <summary>
        /// A shallow copy is enough because every field is a uint or an immutable string;
        /// ReloadEngine edits the copy's paths without touching the original.
        /// </summary>
        public SavapiGlobalInitProperties Clone()
        {
            return (SavapiGlobalInitProperties) this.MemberwiseClone();
        }
    }
}
