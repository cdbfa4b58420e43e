namespace Util
{
    /// <summary>
    /// Registry access rights (samDesired) with the numbers Win32 defines.
    /// </summary>
    public enum RegSAM
    {
        QueryValue = 0x0001,
        SetValue = 0x0002,
        CreateSubKey = 0x0004,
        EnumerateSubKey = 0x0008,
        Notify = 0x0010,
        WOW64_64Key = 0x0100,
        WOW64_32Key = 0x0200,
        ReadControl = 0x00020000,
        StandardRightsWrite = ReadControl,
        AllAccess = 0x000F003F
    }
}
