/*
 * Holds versions read from a unit; PicVersions has eight zeroed slots indexed by Pic value.
 */
namespace TelreNex
{
    public class VersionInfo
    {
        public int StmApplication { get; set; }
        public int StmBootloader { get; set; }
        public int[] PicVersions { get; } = new int[8];
        public int DisplayVersion { get; set; }
        public bool BootloaderRunning { get; set; }
    }
}
