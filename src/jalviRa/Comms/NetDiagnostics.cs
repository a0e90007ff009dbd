using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Serilog;

namespace jalviRa.Comms;

public class NetDiagnostics : IDisposable
{
    private readonly IPAddress _groupAddress = IPAddress.Parse("233.252.1.24");
    private readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram,
        ProtocolType.Udp);
    /// <summary>
    /// Addresses to join the group on; on non-Windows it holds IPAddress.Any alone.
    /// </summary>
    private readonly List<IPAddress> _localAddresses = [];
    private readonly int _udpPort = 45238;
    private readonly TortaRoDeviceStore _devices = new TortaRoDeviceStore();
    private readonly CueStream _cueStream = new CueStream();
    private readonly TortaRoReceiver _rx;

    /// <summary>
    /// Guards _unicastDevices, which callers change while the polling loop reads it.
    /// </summary>
    private readonly Lock _unicastDeviceLock = new Lock();
    private readonly HashSet<TortaRoDiagnosticDevice> _unicastDevices = [];

    public NetDiagnostics()
    {
        _rx = new TortaRoReceiver(_devices, _cueStream);
    }

    public ICollection<TortaRoDiagnosticDevice> AllDevices => _devices.AllDevices;
    
    public IEnumerable<CueSet> ExtractCueSets(int receiverCount) => _cueStream.ExtractCueSets(receiverCount);

    public DateTime LastCueAt => _rx.LastCueAt;

    public async Task StartListening(CancellationToken ct)
    {
        FindLocalAddresses();
        // Lets each receive report the local address the datagram arrived on; that address is
        // logged and passed to the receiver.
        _socket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.PacketInformation, true);
        // Set before Bind so the port can be shared with other sockets.
        _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _socket.Bind(new IPEndPoint(IPAddress.Any, _udpPort));

        foreach (var localAddress in _localAddresses)
        {
            Log.Information("Listener: Joining multicast group {GroupAddress} on {LocalAddress}", _groupAddress,
                localAddress);
            // One membership per local address, so group traffic arrives on every selected
            // interface.
            _socket.SetSocketOption(
                SocketOptionLevel.IP,
                SocketOptionName.AddMembership,
                new MulticastOption(_groupAddress, localAddress));
        }

        Log.Information("Listener: Listening to UDP/{Port}", _udpPort);

        var pollingLoop = PollingLoop(ct);
        // Listen and process received tortaRo packets
        var receiveLoop = ReceiveLoop(ct);

        // Whichever loop ends first decides the outcome, and awaiting it surfaces its exception,
        // logged as fatal unless it is a cancellation. The other loop is not awaited and runs
        // until ct is cancelled.
        var firstCompleted = await Task.WhenAny(pollingLoop, receiveLoop);
        try
        {
            await firstCompleted;
        }
        catch (OperationCanceledException)
        {
            // Expected when ct is cancelled.
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Network diagnostic loop failure");
        }
    }

    /// <summary>
    /// Runs forever, polling once per second the known unicast devices.
    /// </summary>
    private async Task PollingLoop(CancellationToken ct)
    {
        using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        // WaitForNextTickAsync throws once ct is cancelled, which ends the loop.
        while (await timer.WaitForNextTickAsync(ct))
        {
            ct.ThrowIfCancellationRequested();
            List<TortaRoDiagnosticDevice> unicastList;
            // Copies the set under the lock so the polls run without holding it.
            using (_unicastDeviceLock.EnterScope())
                unicastList = _unicastDevices.ToList();
            Log.Debug("Unicast Poller {Count} unicast devices", unicastList.Count);
            foreach (var device in unicastList)
            {
                // A failure on one device is logged and the remaining devices are still polled.
                try
                {
                    await PollAddress(device);
                }
                catch (Exception e)
                {
                    Log.Error(e, $"Exception in unicast polling {device.RemoteEndpoint.Address}");
                }
            }
        }
    }

    /// <summary>
    /// Sends HELLO to the device's IP through a client that lives only for this call and uses the
    /// fixed serial 0x123456. If the device still reports short address 0 and its serial is not
    /// 0x999999, it also issues the device a new address.
    /// </summary>
    private async Task PollAddress(TortaRoDiagnosticDevice device)
    {
        using MasterCueUnicastClient client = new MasterCueUnicastClient(device.RemoteEndpoint.Address, 0x123456);
        client.SendHello();
        if (device.ShortAddress == 0 && device.Serial != 0x999999)
        {
            client.SendAddressSet(device.Serial, device.DeviceType, GetNewAddress());
        }
    }

    /// <summary>
    /// Tries up to 60 random candidates in 1..61, since the upper bound of Next is exclusive, and
    /// returns the first one no known device uses. If every try collides, it logs an error and
    /// returns 62 without checking it.
    /// </summary>
    private byte GetNewAddress()
    {
        var random = new Random();
        for (int i = 0; i < 60; i++)
        {
            var candidate = random.Next(1, 62);
            if (!_devices.AllDevices.Any(dev => dev.ShortAddress == candidate))
                return (byte)candidate;
        }
        Log.Error("Couldn't find address to issue");
        return 62;
    }

    /// <summary>
    /// Runs forever, receiving TortaRo packets on all interfaces and processing them.
    /// </summary>
    private async Task ReceiveLoop(CancellationToken ct)
    {
        using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // Reused for every receive, since each datagram is processed before the next receive is
        // awaited.
        var buffer = new byte[1024];

        EndPoint remote = new IPEndPoint(IPAddress.Any, 0);

        while (true)
        {
            // The linked source only follows ct, so this throws once ct is cancelled.
            linkedTokenSource.Token.ThrowIfCancellationRequested();
            try
            {
                var result = await _socket.ReceiveMessageFromAsync(buffer, SocketFlags.None, remote,
                    linkedTokenSource.Token);
                await ProcessReceivedDatagram(buffer.AsMemory(0, result.ReceivedBytes), result);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Exception in UDP listener {LocalEndpoint}", _socket.LocalEndPoint?.ToString());
                // Waits a second after a receive or processing error before trying again.
                await Task.Delay(1000, linkedTokenSource.Token);
            }
        }
    }

    private async Task ProcessReceivedDatagram(ReadOnlyMemory<byte> buffer, SocketReceiveMessageFromResult result)
    {
        Log.Debug("RX {RemoteEndpoint}->{Local}: {Bytes}", result.RemoteEndPoint, result.PacketInformation.Address,
            Convert.ToHexString(buffer.Span));
        // Datagrams of five bytes or fewer, or from a non-IP endpoint, are only logged.
        if (buffer.Length > 5 && result.RemoteEndPoint is IPEndPoint endpoint)
            _rx.ProcessReceivedPacket(endpoint, result.PacketInformation, buffer.Span);
        else
            Log.Debug("RX {Endpoint}: Short RX length {Length}", result.RemoteEndPoint, buffer.Length);
    }

    private void FindLocalAddresses()
    {
        _localAddresses.Clear();

        // Outside Windows a single wildcard membership replaces one per interface.
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            Log.Information("Non-Windows platform, binding to 0.0.0.0");
            _localAddresses.Add(IPAddress.Any);
            return;
        }

        // Only Ethernet interfaces that are up qualify, so wireless and loopback adapters are
        // skipped.
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
            .Where(ifc => ifc.NetworkInterfaceType == NetworkInterfaceType.Ethernet &&
                          ifc.OperationalStatus == OperationalStatus.Up)
            .ToList();
        foreach (var ifc in networkInterfaces)
        {
            Log.Information("Interface {Name} {Description} {Type}", ifc.Name, ifc.Description,
                ifc.NetworkInterfaceType);
            var ipv4Addresses = ifc.GetIPProperties().UnicastAddresses.Select(ai => ai.Address)
                .Where(ai => ai.AddressFamily == AddressFamily.InterNetwork).ToList();
            // Takes the first IPv4 address of each interface; an interface with none adds nothing,
            // and with no qualifying interface no group is joined.
            _localAddresses.AddRange(ipv4Addresses.Take(1));
        }

        Log.Information("Local addresses {Addresses}", _localAddresses);
    }

    public void AdjustUnicastList(TortaRoDiagnosticDevice device, bool includeInList)
    {
        // Only i2Rf devices can be moved into or out of unicast polling; other types are ignored.
        if (device.DeviceType != TortaRoDeviceType.i2Rf) return;
        using (_unicastDeviceLock.EnterScope())
        {
            if (includeInList)
            {
                // Any entry with the same IP is dropped first, so each address has one entry, the
                // latest.
                _unicastDevices.RemoveWhere(d => d.RemoteEndpoint.Address.Equals(device.RemoteEndpoint.Address));
                Log.Information("Setting device {Serial} - {Address} to unicast", device.SerialString, device.RemoteEndpoint.Address);
                _unicastDevices.Add(device);
            }
            else
            {
                Log.Information("Removing device {Serial} - {Address} from unicast", device.SerialString, device.RemoteEndpoint.Address);
                // Removes by the set's equality for the device, not by IP.
                _unicastDevices.Remove(device);
            }
        }
    }

    public bool DeviceIsUnicast(TortaRoDiagnosticDevice device)
    {
        using (_unicastDeviceLock.EnterScope())
        {
            // Matches by serial, not by instance or address.
            return _unicastDevices.Any(dev => dev.Serial == device.Serial);
        }
    }

    public void Dispose()
    {
        _socket.Dispose();
    }

    /// <summary>
    /// Sends one address-set packet straight to the device's IP, outside the polling loop, with the
    /// same fixed serial 0x123456.
    /// </summary>
    public void SetDeviceShortAddress(TortaRoDiagnosticDevice device, byte shortAddress)
    {
        using var client = new MasterCueUnicastClient(device.RemoteEndpoint.Address, 0x123456);
        client.SendAddressSet(device.Serial, device.DeviceType, shortAddress);
    }
}
