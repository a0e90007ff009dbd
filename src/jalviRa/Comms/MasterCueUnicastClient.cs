/*
 * Sends tortaRo control packets by unicast UDP to one remote device on port 45238. Every packet
 * goes through SendPacket, which writes a four-byte header ahead of the body: network and device
 * type, destination short address, the fixed source address 0x32, and a command byte. SendHello
 * carries this client's 24-bit serial and is sent either once or every 500 ms from Run.
 * SendAddressSet tells the device with a given serial to take a new short address.
 */
using System.Net;
using System.Net.Sockets;
using Serilog;

namespace jalviRa.Comms;

public class MasterCueUnicastClient : IDisposable
{
    private readonly IPEndPoint _remoteEndpoint;
    private readonly byte _networkId;
    private readonly UdpClient _client;
    private readonly uint _serialNumber;
    /// <summary>
    /// Destination used by both HELLO and address-set packets; the body names the device by serial
    /// instead.
    /// </summary>
    private const byte BroadcastShortAddress = 0x3F;
    private readonly byte _ourShortAddress = 0x32;

    public MasterCueUnicastClient(IPAddress remoteAddress, uint serialNumber)
    {
        _serialNumber = serialNumber;
        _remoteEndpoint = new IPEndPoint(remoteAddress, 45238);
        // Left unbound, so the first Send picks an ephemeral local port.
        _client = new UdpClient();
    }

    /// <summary>
    /// Starts HELLO loop until cancelled. Expected on Task thread.
    /// </summary>
    public async Task Run(CancellationToken ct)
    {
        // Cancellation during the delay throws and leaves the loop through the rethrow; any other
        // exception is written to the console and the loop carries on.
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SendHello();
                await Task.Delay(500, ct);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
            }
        }
    }

    public void SendHello()
    {
        // Shifted into the top three bits of the fourth body byte, so 0 yields 0x00.
        byte deviceType = 0;
        Log.Information("Sending HELLO from {Serial:X6}", _serialNumber);

        // Serial is written big-endian in three bytes and anything above 24 bits is dropped:
        // 0x123456 gives 12 34 56.
        Span<byte> body =
        [
            (byte)((_serialNumber >> 16) & 0xFF), (byte)((_serialNumber >> 8) & 0xFF), (byte)((_serialNumber) & 0xFF),
            (byte)(deviceType << 5)
        ];
        SendPacket(BroadcastShortAddress, TortaRoDeviceType.Master, TortaRoPacketType.Hello, body);
    }

    public void SendAddressSet(uint serialNumber, TortaRoDeviceType deviceType, byte newAddress)
    {
        // Same three-byte big-endian serial, then a zero byte, with the new short address as the
        // fifth byte.
        Span<byte> body =
        [
            (byte)((serialNumber >> 16) & 0xFF), (byte)((serialNumber >> 8) & 0xFF), (byte)((serialNumber) & 0xFF), 0x00,
            newAddress
        ];
        SendPacket(BroadcastShortAddress, deviceType, TortaRoPacketType.SetAddress, body);
        Log.Information("Setting serial {Serial:X6} to short address {Address} on {Endpoint}", serialNumber, newAddress,
            _remoteEndpoint);
    }

    private void SendPacket(byte destAddress, TortaRoDeviceType deviceType, TortaRoPacketType command,
        ReadOnlySpan<byte> body)
    {
        byte[] packet = new byte[4 + body.Length];
        // The top three bits carry the network id and the low five the device type: network 2 with
        // type 5 gives 0x40 | 0x05 = 0x45.
        packet[0] = (byte)((_networkId & 0x07) << 5 | (byte)deviceType & 0x1F);
        packet[1] = destAddress;
        packet[2] = _ourShortAddress;
        packet[3] = (byte)command;
        // The body starts at offset 4, right after the header.
        body.CopyTo(packet.AsSpan(4));

        _client.Send(packet, _remoteEndpoint);
        Log.Debug("Sending {Packet} to {Endpoint} (addr {DestAddress}, {DeviceType})", Convert.ToHexString(packet),
            _remoteEndpoint, destAddress, deviceType);
    }

    public void Dispose()
    {
        _client.Dispose();
    }
}
