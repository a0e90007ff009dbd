namespace TelreNex.USB
{
    /// <summary>
    /// The USB helper chips behind the main controller; the value is the chip number sent in the
    /// 'P' command and the slot in VersionInfo.PicVersions.
    /// </summary>
    public enum Pic : byte
    {
        Usb2 = 2,
        Usb3 = 3,
        Usb4 = 4,
        Usb5 = 5,
        Usb6 = 6
    }
}
