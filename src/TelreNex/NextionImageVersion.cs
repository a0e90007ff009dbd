/*
 * Lists the two image format versions a display image can take.
 */
namespace TelreNex
{
    public enum NextionImageVersion
    {
        Original,
        V2
    }
}
