/*
 * Holds the predefined Win32 root-key handle values for three hives, passed straight to the
 * advapi32 calls.
 */
using System;

namespace Util.RegTools
{
    public static class RegHive
    {

        public static UIntPtr ClassesRoot = new UIntPtr(0x80000000);
        public static UIntPtr CurrentUser = new UIntPtr(0x80000001);
        public static UIntPtr LocalMachine = new UIntPtr(0x80000002);
    };
}
