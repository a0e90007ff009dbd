namespace jalviRa.Configuration;

/// <summary>
/// Parameter tags of the unit's 'G' and 'P' commands.
/// </summary>
public enum TlvType : byte
{
    IpAddress = 1,
    IpMask = 2,
    IpGateway = 3
}
