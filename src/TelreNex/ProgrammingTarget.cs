/*
 * Enumerates the six device or firmware targets that can be programmed.
 */
namespace TelreNex;

public enum ProgrammingTarget
{
    STMApp,
    STMBootloader,
    USB2Pic,
    USB3Pic,
    CommsPic,
    NextionDisplay
}
