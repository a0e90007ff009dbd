namespace jalviRa.Comms;

/// <summary>
/// Device type in the low 5 bits of a tortaRo packet's first byte.
/// </summary>
public enum TortaRoDeviceType : byte
{
    Master = 1,
    i2Rf = 2
}
