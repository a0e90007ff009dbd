/*
 * Hands a binary image and the caller's cancellation token to the bootloader interface's
 * ReprogramStm, with two fixed numeric arguments.
 */
namespace TelreNex.USB
{
    public class StmReprogrammer
    {
        private readonly TortaRoBootloaderInterface _ifc;

        public StmReprogrammer(TortaRoBootloaderInterface ifc)
        {
            _ifc = ifc;
        }

        public void ReprogramStmBootloader(byte[] binaryImage, CancellationToken ct)
        {
            _ifc.ReprogramStm(0x08000000, binaryImage, 0, ct);
        }
    }
}
