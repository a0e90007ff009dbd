namespace TelreNex.USB
{
    /// <summary>
    /// A serial path to a Nextion display: sends the body at the given rate and returns what the
    /// display sent back meanwhile.
    /// </summary>
    public interface INextionLink
    {
        byte[] RunDisplayCommand(int baudRate, Memory<byte> bodyData);
    }
}
