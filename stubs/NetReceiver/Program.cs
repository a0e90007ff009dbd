// Stand-in for an i2Rf network receiver on the tortaRo network. It sends HELLO every 500 ms from
// its own address to the target; each line typed, "<handset serial hex> <cue type> <ring counter>",
// goes out as an RFCUE; an ADDR-SET for its serial changes its short address.
using System.Net;
using System.Net.Sockets;

namespace NetReceiver;

internal static class Program
{
    private const byte I2RfDeviceType = 2;
    private const byte Hello = 1, SetAddress = 2, RfCue = 3;
    private const byte Rssi = 5;

    private static uint _serial;
    private static byte _shortAddress;

    private static void Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.WriteLine("NetReceiver <serial hex> [short address] [own address:port] [target address:port]");
            return;
        }
        _serial = Convert.ToUInt32(args[0], 16) & 0xFFFFFF;
        _shortAddress = args.Length > 1 ? byte.Parse(args[1]) : (byte)0;
        var own = ParseEndPoint(args.Length > 2 ? args[2] : "127.0.0.2:45238");
        var target = ParseEndPoint(args.Length > 3 ? args[3] : "127.0.0.1:45238");

        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        socket.Bind(own);
        Console.WriteLine($"Receiver {_serial:X6} at {own}, short address {_shortAddress}, sending to {target}");

        new Thread(() => Listen(socket)) { IsBackground = true }.Start();
        new Thread(() =>
        {
            while (true)
            {
                socket.SendTo(Packet(Hello, [(byte)(_serial >> 16), (byte)(_serial >> 8), (byte)_serial, Rssi << 5]), target);
                Thread.Sleep(500);
            }
        }) { IsBackground = true }.Start();

        string? line;
        while ((line = Console.ReadLine()) != null)
        {
            var parts = line.Split([' '], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 3)
            {
                Console.WriteLine("Type: <handset serial hex> <cue type> <ring counter>");
                continue;
            }
            var handset = Convert.ToUInt32(parts[0], 16);
            var ringCounter = byte.Parse(parts[2]) & 0x0F;
            socket.SendTo(Packet(RfCue, [(byte)(handset >> 16), (byte)(handset >> 8), (byte)handset,
                (byte)(Rssi << 4 | ringCounter), (byte)(byte.Parse(parts[1]) & 0x0F)]), target);
            Console.WriteLine($"RFCUE {handset:X6} type {parts[1]} ring {ringCounter}");
        }
        Thread.Sleep(Timeout.Infinite);
    }

    private static IPEndPoint ParseEndPoint(string text)
    {
        var parts = text.Split(':');
        return new IPEndPoint(IPAddress.Parse(parts[0]), int.Parse(parts[1]));
    }

    private static byte[] Packet(byte packetType, byte[] body) => [I2RfDeviceType, 0, _shortAddress, packetType, .. body];

    private static void Listen(Socket socket)
    {
        var buffer = new byte[1024];
        while (true)
        {
            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
            var length = socket.ReceiveFrom(buffer, ref from);
            if (length < 9 || buffer[3] != SetAddress)
                continue;
            var serial = (uint)(buffer[4] << 16 | buffer[5] << 8 | buffer[6]);
            if (serial != _serial)
                continue;
            _shortAddress = buffer[8];
            Console.WriteLine($"ADDR-SET from {from}: short address now {_shortAddress}");
        }
    }
}
