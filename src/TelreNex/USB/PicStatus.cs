/*
 * Unpacks a status reply: byte 0 names the active device, a nonzero byte 1 flags a pending
 * command, and bytes 2–3 hold the result.
 */
namespace TelreNex.USB
{
    class PicStatus
    {
        public PicStatus(byte[] rawBytes)
        {
            ActiveDevice = (Pic)rawBytes[0];
            CommandPending = (rawBytes[1] != 0);
            Result = BitConverter.ToUInt16(rawBytes, 2);
        }

        public Pic ActiveDevice { get; set; }
        public bool CommandPending { get; set; }
        public ushort Result { get; set; }

    }
}
