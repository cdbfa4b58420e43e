namespace Util.RegTools
{
    /// <summary>
    /// The hives, numbered as their predefined Win32 handles (RegHive), so a handle casts to it.
    /// </summary>
    public enum RegHiveType : uint
    {
        HKEY_CLASSES_ROOT = 0x80000000,
        HKEY_CURRENT_USER = 0x80000001,
        HKEY_LOCAL_MACHINE = 0x80000002,
        HKEY_USERS = 0x80000003,
        HKEY_CURRENT_CONFIG = 0x80000005,
        CurrentUser = HKEY_CURRENT_USER,
        LocalMachine = HKEY_LOCAL_MACHINE
    }
}
