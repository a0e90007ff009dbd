/*
 * These tests drive one shared NetDiagnostics listener by sending handmade UDP packets from
 * loopback sockets, each bound to its own 127.0.0.x address. They then poll its device list and
 * cue sets until the expected state appears. Send builds every packet from a device-type byte, a
 * zero, the sender's short address and the packet type, followed by the body. Each test binds its
 * own receivers, which Dispose closes. The fixture starts listening once and stops only after the
 * whole class has run, so each test uses its own serial numbers to keep its devices apart.
 */
using System.Net;
using System.Net.Sockets;
using jalviRa.Comms;
using Xunit;

namespace TelreNex.Tests;

/// <summary>
/// One listener for all the tests, since a socket of Mono's closes only once its last receive returns.
/// </summary>
public sealed class ListeningDiagnostics : IDisposable
{
    /// <summary>
    /// Cancelled in Dispose before the diagnostics are disposed, so the listening task is told to
    /// stop first.
    /// </summary>
    private readonly CancellationTokenSource _cts = new CancellationTokenSource();

    public ListeningDiagnostics()
    {
        // The returned task is discarded, so listening runs in the background until the token is
        // cancelled. Diagnostics is already set here because property initialisers run before the
        // constructor body.
        _ = Diagnostics.StartListening(_cts.Token);
    }

    public NetDiagnostics Diagnostics { get; } = new NetDiagnostics();

    public void Dispose()
    {
        _cts.Cancel();
        Diagnostics.Dispose();
    }
}

/// <summary>
/// Runs in the private network namespace of test.sh: receivers are sockets on 127.0.0.x:45238.
/// </summary>
public sealed class NetDiagnosticsTests(ListeningDiagnostics listening) : IClassFixture<ListeningDiagnostics>, IDisposable
{
    private static readonly IPEndPoint Listener = new IPEndPoint(IPAddress.Loopback, 45238);
    /// <summary>
    /// The same port as Listener, but a group address; a Hello sent here marks the device as
    /// multicast in the first test.
    /// </summary>
    private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("233.252.1.24"), 45238);
    private readonly NetDiagnostics _diagnostics = listening.Diagnostics;
    private readonly List<Socket> _receivers = [];

    public void Dispose()
    {
        _receivers.ForEach(r => r.Dispose());
    }

    private Socket Receiver(string address)
    {
        // With a 3000 ms ReceiveTimeout, Receive throws instead of hanging if the listener sends
        // nothing.
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ReceiveTimeout = 3000 };
        // ReuseAddress lets every receiver share port 45238 on its own address, and lets two tests
        // each bind 127.0.0.5.
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(new IPEndPoint(IPAddress.Parse(address), 45238));
        _receivers.Add(socket);
        return socket;
    }

    private static void Send(Socket from, EndPoint to, TortaRoPacketType type, byte source, params byte[] body)
    {
        // For example, a Hello from short address 7 starts with i2Rf, 0, 7, Hello, followed by the
        // body.
        from.SendTo([(byte)TortaRoDeviceType.i2Rf, 0, source, (byte)type, .. body], to);
    }

    /// <summary>
    /// The serial is packed big-endian into three bytes, so bits above 24 are lost. The rssi goes
    /// into the top three bits of the fourth byte: 5 gives 0xA0 and 2 gives 0x40.
    /// </summary>
    private static void Hello(Socket from, EndPoint to, uint serial, byte source, byte rssi = 5) =>
        Send(from, to, TortaRoPacketType.Hello, source, (byte)(serial >> 16), (byte)(serial >> 8), (byte)serial, (byte)(rssi << 5));

    /// <summary>
    /// The handset serial is packed like a Hello serial, then comes 0x30 ORed with the ring counter
    /// (4 gives 0x34), then the cue type.
    /// </summary>
    private static void RfCue(Socket from, byte source, uint handset, byte cueType, byte ringCounter) =>
        Send(from, Listener, TortaRoPacketType.RFCue, source, (byte)(handset >> 16), (byte)(handset >> 8), (byte)handset,
            (byte)(0x30 | ringCounter), cueType);

    /// <summary>
    /// Polls every 20 ms for up to five seconds, then asserts one final evaluation, so a condition
    /// still false at the deadline fails the test.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        while (!condition() && DateTime.UtcNow < until)
            Thread.Sleep(20);
        Assert.True(condition());
    }

    private TortaRoDiagnosticDevice Device(uint serial)
    {
        TortaRoDiagnosticDevice? device = null;
        // The assignment inside the lambda keeps the device found by the check that succeeded,
        // which is then returned.
        WaitFor(() => (device = _diagnostics.AllDevices.FirstOrDefault(d => d.Serial == serial)) is not null);
        return device!;
    }

    private static byte[] Receive(Socket socket)
    {
        var buffer = new byte[64];
        // Take trims the buffer to the received length; a datagram over 64 bytes would be cut
        // short.
        return buffer.Take(socket.Receive(buffer)).ToArray();
    }

    [Fact]
    public void HelloMakesADeviceAndALaterHelloToTheGroupMovesIt()
    {
        var receiver = Receiver("127.0.0.5");

        // Short address 7 and the default rssi of 5 should come back as ShortAddress and Rssi.
        Hello(receiver, Listener, 0xA00011, 7);
        var device = Device(0xA00011);
        Assert.Equal(TortaRoDeviceType.i2Rf, device.DeviceType);
        Assert.Equal(7, device.ShortAddress);
        Assert.Equal(5, device.Rssi);
        Assert.Equal(IPAddress.Parse("127.0.0.5"), device.RemoteEndpoint.Address);
        Assert.False(device.Multicast);

        // The same serial sent to the group should update the existing device rather than add one;
        // the short address change is what the test waits for.
        Hello(receiver, Group, 0xA00011, 9, rssi: 2);
        WaitFor(() => device.ShortAddress == 9);
        Assert.True(device.Multicast);
        Assert.Equal(2, device.Rssi);
    }

    [Fact]
    public void CuesFromSeveralReceiversMakeOneSetAndAMismatchOrAgeClosesASet()
    {
        var first = Receiver("127.0.0.5");
        var second = Receiver("127.0.0.6");
        Hello(first, Listener, 0xA00001, 1);
        Hello(second, Listener, 0xA00002, 2);
        Device(0xA00001);
        var secondDevice = Device(0xA00002);

        RfCue(first, 1, 0x123456, 3, 4);
        RfCue(second, 2, 0x123456, 3, 4);
        // The wait is on the second device because its cue is sent last.
        WaitFor(() => secondDevice.LastCue is not null);
        // Two cues with the same handset, cue type and ring counter form one set, listing both
        // receivers in send order.
        var complete = Assert.Single(_diagnostics.ExtractCueSets(2));
        Assert.Equal(["123456", "3", "4"], new[] { complete.HandsetSerial, complete.CueType, complete.RingCounter });
        Assert.Equal([0xA00001u, 0xA00002u], complete.Cues.Select(c => c.RxSerial));

        // Ring counters 5 and 6 differ, so the second cue closes the first set, which then holds
        // only one cue.
        RfCue(first, 1, 0x123456, 3, 5);
        RfCue(second, 2, 0x123456, 3, 6);
        WaitFor(() => secondDevice.LastCue.RingCounter == 6);
        var closed = Assert.Single(_diagnostics.ExtractCueSets(2));
        Assert.Equal("5", closed.RingCounter);
        Assert.Single(closed.Cues);

        // After 650 ms, the still-open set with ring counter 6 is returned because of its age.
        Thread.Sleep(650);
        var stale = Assert.Single(_diagnostics.ExtractCueSets(2));
        Assert.Equal("6", stale.RingCounter);
    }

    [Fact]
    public void UnicastPollingSendsHelloAndGivesAnAddressToADeviceWithNone()
    {
        var receiver = Receiver("127.0.0.7");
        Hello(receiver, Listener, 0xA00021, 0);
        var device = Device(0xA00021);

        // The device reported short address 0, so turning on polling should send it a Hello and
        // then a SetAddress.
        _diagnostics.AdjustUnicastList(device, true);
        Assert.True(_diagnostics.DeviceIsUnicast(device));

        var hello = Receive(receiver);
        Assert.Equal([(byte)TortaRoDeviceType.Master, 0x3F, 0x32, (byte)TortaRoPacketType.Hello, 0x12, 0x34, 0x56], hello.Take(7));
        var addressSet = Receive(receiver);
        Assert.Equal([(byte)TortaRoDeviceType.i2Rf, 0x3F, 0x32, (byte)TortaRoPacketType.SetAddress, 0xA0, 0x00, 0x21, 0], addressSet.Take(8));
        // The assigned short address must lie between 1 and 62.
        Assert.InRange(addressSet[8], 1, 62);

        _diagnostics.AdjustUnicastList(device, false);
        Assert.False(_diagnostics.DeviceIsUnicast(device));
    }

    [Fact]
    public void SetDeviceShortAddressSendsAnAddressSetToTheDevice()
    {
        var receiver = Receiver("127.0.0.8");
        Hello(receiver, Listener, 0xA00031, 4);

        _diagnostics.SetDeviceShortAddress(Device(0xA00031), 42);

        // Skip(3) drops the header, leaving the type, the serial, a zero and the new address 42.
        Assert.Equal([(byte)TortaRoPacketType.SetAddress, 0xA0, 0x00, 0x31, 0, 42], Receive(receiver).Skip(3));
    }

    [Fact]
    public void PacketsTooShortAreDropped()
    {
        var receiver = Receiver("127.0.0.9");

        // Both packets are shorter than a full Hello: the first stops inside the serial, the
        // second lacks the rssi byte. So 0xA00041 must never appear as a device.
        receiver.SendTo([(byte)TortaRoDeviceType.i2Rf, 0, 3, (byte)TortaRoPacketType.Hello, 0xA0], Listener);
        Send(receiver, Listener, TortaRoPacketType.Hello, 3, 0xA0, 0x00, 0x41);
        Hello(receiver, Listener, 0xA00042, 3);

        // The complete Hello that follows proves the listener kept processing after the dropped
        // packets.
        Device(0xA00042);
        Assert.DoesNotContain(_diagnostics.AllDevices, d => d.Serial == 0xA00041);
    }
}
