/*
 * Holds a device's network settings: IP address, netmask and default gateway, all required when
 * the object is created.
 */
using System.Net;

namespace jalviRa.Configuration;

public class DeviceConfiguration
{
    public required IPAddress IPAddress { get; set; }
    public required IPAddress NetMask { get; set; }
    public required IPAddress DefaultGateway { get; set; }
}
