/*
 * Describes one diagnostic device seen on the network: a fixed identity set at creation, plus the
 * address, signal strength, last hello time, last cue and flags that the receiver updates as
 * packets arrive.
 */
using System;
using System.Net;
using TelreNex;

namespace jalviRa.Comms;

public class TortaRoDiagnosticDevice
{
    public IPAddress LocalIpAddress { get; set; } = IPAddress.Any;
    public required IPEndPoint RemoteEndpoint { get; init; }
    public required uint Serial { get; init; }
    public required TortaRoDeviceType DeviceType { get; init; }
    public required byte ShortAddress { get; set; }
    public DateTime LastHelloAt { get; set; }
    public byte Rssi { get; set; }
    public Cue LastCue { get; set; }

    public string SerialString => Serial.ToString("X6");

    public bool Multicast { get; set; }
    public bool SendingAddressSets { get; set; }

    public override string ToString()
    {
        return Serial.ToString("X6");
    }
}
