/*
 * Holds the raw predefined-key handle values for the local machine and current user hives.
 */
using System;

namespace Util
{
    public static class RegHive
    {
        public static UIntPtr HKEY_LOCAL_MACHINE = new UIntPtr(0x80000002u); // HKLM
        public static UIntPtr HKEY_CURRENT_USER = new UIntPtr(0x80000001u); // HKCU
    }
}
