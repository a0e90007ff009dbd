/*
 * Decodes network packets from diagnostic devices and routes each one by its packet type. Every
 * packet starts with four bytes: a byte packing network id and device type, then destination,
 * source short address and packet type; the rest is handed on as the body. Hello packets register
 * or refresh devices in the shared device store, and address-set packets flag the sending device.
 * Cue packets become Cue records pushed onto the shared cue stream. The caller supplies the store
 * and stream, so other code sees the same devices and cues.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace jalviRa.Comms;

#pragma warning disable S1172, S2333

/// <summary>
/// Covers the first three header bytes; the caller reads the packet-type byte separately.
/// </summary>
internal struct TortaRoHeader
{
    public byte NetworkId;
    public TortaRoDeviceType DeviceType;
    public byte Destination; // Usually 0
    public byte SourceAddress;

    public TortaRoHeader(ReadOnlySpan<byte> packet)
    {
        // The top three bits are the network id and the low five bits the device type, so 0x45
        // gives network 2 and type 5.
        NetworkId = (byte)(packet[0] >> 5);
        DeviceType = (TortaRoDeviceType)(packet[0] & 0x1F);
        Destination = packet[1];
        SourceAddress = packet[2];
    }
}

public class TortaRoReceiver
{
    private readonly TortaRoDeviceStore _deviceStore;
    private readonly CueStream _cueStream;

    public TortaRoReceiver(TortaRoDeviceStore deviceStore, CueStream cueStream)
    {
        _deviceStore = deviceStore;
        _cueStream = cueStream;
    }

    public void ProcessReceivedPacket(IPEndPoint remoteEndpoint, IPPacketInformation packetInfo, ReadOnlySpan<byte> packet)
    {
        // Get common header
        if (packet.Length < 4)
        {
            Log.Warning("Packet of {Length} bytes from {Endpoint} is too short for a header", packet.Length, remoteEndpoint);
            return;
        }

        // Bytes 0 to 3 all exist here because shorter packets returned above. The tail may be
        // empty, and each handler checks its own minimum length.
        var hdr = new TortaRoHeader(packet);

        var packetType = (TortaRoPacketType)packet[3];
        var tail = packet.Slice(4);
        
        switch (packetType)
        {
            case TortaRoPacketType.Hello:
                ProcessHello(hdr, tail, remoteEndpoint, packetInfo);
                break;
            case TortaRoPacketType.SetAddress:
                ProcessSetAddress(hdr, tail);
                break;
            case TortaRoPacketType.RFCue:
                ProcessRFCue(hdr, tail);
                break;
            default:
                Log.Warning("Unhandled packet type {PacketType} from {Endpoint}", packetType, remoteEndpoint);
                break;
        }
    }

    private void ProcessRFCue(TortaRoHeader hdr, ReadOnlySpan<byte> body)
    {
        if (body.Length < 5)
        {
            Log.Warning("{Address:000}: RFCUE body of {Length} bytes is too short", hdr.SourceAddress, body.Length);
            return;
        }

        // Body layout: three serial bytes; a byte with the counter in the low nibble and RSSI in
        // the high nibble; a byte with the cue type low and the key id high. For example, body[3]
        // = 0xA3 gives counter 3 and RSSI 10.
        uint handsetSerial = ExtractSerial(body);
        byte counter = (byte)(body[3] & 15);
        var rssi = (byte)((body[3] & 240) >> 4);
        var cueType = (TortaRoCueType)(body[4] & 15);
        var encryptionKeyId = (body[4] & 240) >> 4;

        // Matches on the header's short address, so the device is only known once a hello has
        // recorded that address.
        var device = _deviceStore.FindDeviceByAddress(hdr.SourceAddress);

        Cue cue;
        if (device == null)
        {
            // Cues from unknown addresses are still queued, with 0 as the device serial.
            cue = new Cue(DateTime.UtcNow, 0, handsetSerial, (byte)encryptionKeyId, rssi, cueType, counter);
            Log.Error("{Address:000}: Cue from unknown device address {Cue}", hdr.SourceAddress, cue);
        }
        else
        {
            cue = new Cue(DateTime.UtcNow, device.Serial, handsetSerial, (byte)encryptionKeyId, rssi, cueType, counter);
            device.LastCue = cue;
            device.Rssi = rssi;

            Log.Information("{Address:000}: RFCUE {Type}/{Counter}, RSSI {Rssi}, Handset {Serial:X6}, Device {Device}",
                hdr.SourceAddress, cueType, counter, rssi, handsetSerial, device.SerialString);
        }
        
        // Set for every decoded cue, whether or not the device is known.
        LastCueAt = DateTime.UtcNow;
        _cueStream.AddCue(cue);
    }

    private void ProcessSetAddress(TortaRoHeader hdr, ReadOnlySpan<byte> body)
    {
        if (body.Length < 5)
        {
            Log.Warning("{Address:000}: ADDR-SET body of {Length} bytes is too short", hdr.SourceAddress, body.Length);
            return;
        }

        // The serial and the new address are only logged. The device flagged below is the one
        // matching the header's source address, not the serial in the body.
        var deviceSerial = ExtractSerial(body);
        var newAddress = body[4];

        Log.Information("{Address:000}: ADDR-SET {Type}, {Serial:X6} - new Address {NewAddress}",
            hdr.SourceAddress, hdr.DeviceType, deviceSerial, newAddress );
        
        var device = _deviceStore.FindDeviceByAddress(hdr.SourceAddress);
        if (device == null) return;
        
        device.SendingAddressSets = true;
    }

    public DateTime LastCueAt { get; private set; }

    private void ProcessHello(TortaRoHeader hdr, ReadOnlySpan<byte> packetBody, IPEndPoint remoteEndpoint, IPPacketInformation packetInfo)
    {
        if (packetBody.Length < 4)
        {
            Log.Warning("{Address:000}: HELLO body of {Length} bytes is too short", hdr.SourceAddress, packetBody.Length);
            return;
        }

        // Hello body: three serial bytes, then RSSI in the top three bits of byte 3, giving a
        // range of 0 to 7.
        var deviceSerial = ExtractSerial(packetBody);
        var rssi = (byte)(packetBody[3] >> 5);

        // Lookup is by serial, so a device keeps its entry when its short address changes.
        var device = _deviceStore.FindDeviceBySerial(deviceSerial);
        if (device == null)
        {
            Log.Information("{Address:000}: HELLO from new device {Serial:x}, with address ",
                hdr.SourceAddress, deviceSerial);

            device = new TortaRoDiagnosticDevice
            {
                RemoteEndpoint = remoteEndpoint,
                Serial = deviceSerial,
                DeviceType = hdr.DeviceType,
                ShortAddress = hdr.SourceAddress,
                LastHelloAt = DateTime.UtcNow
            };
            _deviceStore.AddDevice(device);
        }
        else
        {
            
            // Measured before LastHelloAt is overwritten below, so this is the gap since the
            // previous hello.
            var timeDiff = DateTime.UtcNow - device.LastHelloAt;
            Log.Information("{Address:000}: HELLO from known device {Serial:x} interval {Interval}ms",
                hdr.SourceAddress, deviceSerial, (int)timeDiff.TotalMilliseconds);
            
            if (hdr.SourceAddress != device.ShortAddress)
            {
                Log.Warning("{Address:000}: HELLO from device {Serial:x}, address change from {OldAddress}",
                    hdr.SourceAddress, deviceSerial, device.ShortAddress);

                device.ShortAddress = hdr.SourceAddress;
            }
        }

        device.Rssi = rssi;
        device.LastHelloAt = DateTime.UtcNow;
        // The packet information address is the local destination the datagram arrived on, which
        // decides the Multicast flag.
        device.LocalIpAddress = packetInfo.Address;
        device.Multicast = IsMulticastAddress(packetInfo.Address);
    }                                                                                                               

    private bool IsMulticastAddress(IPAddress address)
    {
        var b = address.GetAddressBytes();
        return b[0] >= 224 && b[0] <= 239;
    }

    private static uint ExtractSerial(ReadOnlySpan<byte> packet)
    {
        // Big-endian 24-bit value: bytes 0x12 0x34 0x56 give 0x123456, which is printed elsewhere
        // as six hex digits.
        return (uint)(packet[0] << 16 | packet[1] << 8 | packet[2]);
    }
}
