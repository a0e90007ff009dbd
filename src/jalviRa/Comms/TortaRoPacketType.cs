namespace jalviRa.Comms;

/// <summary>
/// Packet type in the fourth header byte. SetAddress is the ADDR-SET packet.
/// </summary>
public enum TortaRoPacketType : byte
{
    Hello = 1,
    SetAddress = 2,
    RFCue = 3
}
