/*
 * Holds the version fields parsed from a device's version reply; ToString shows only the
 * application version.
 */
namespace TelreNex.USB;

public class StmVersionInfo
{
    public bool InBootloader { get; set; }
    public int ApplicationVersion { get; set; }
    public int BootloaderVersion { get; set; }
    public int DisplayVersion { get; set; }
    public override string ToString()
    {
        return $"AppVer: {ApplicationVersion}";
    }
}
