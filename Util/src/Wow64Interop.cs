/*
 * Declares Kernel32 calls that turn off, then restore, WOW64 file system redirection on the
 * calling thread.
 */
using System;
using System.Runtime.InteropServices;

namespace Util
{
    public class Wow64Interop
    {
        private const string Kernel32dll = "Kernel32.Dll";
        /// <summary>
        /// Can hold the value the disable call fills in, so it can be handed to the revert call.
        /// </summary>
        public static IntPtr Wow64Value = IntPtr.Zero;

        [DllImport(Kernel32dll, EntryPoint = "Wow64DisableWow64FsRedirection")]
        public static extern bool DisableWow64FSRedirection(ref IntPtr ptr);

        [DllImport(Kernel32dll)]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);
    }
}
