// Stand-in for Socket.ReceiveMessageFromAsync(byte[], SocketFlags, EndPoint, CancellationToken)
// from newer .NET, which net48 lacks and no package serves. On .NET Framework it hands on to
// SocketTaskExtensions; Mono throws NotImplementedException from every ReceiveMessageFrom, so there
// the datagram, its sender and its destination address (IP_PKTINFO) are read with libc recvmsg.
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;

namespace System.Net.Sockets;

public static class SocketReceiveMessageFromExtensions
{
    private static readonly bool _isMono = Type.GetType("Mono.Runtime") != null;

    public static async Task<SocketReceiveMessageFromResult> ReceiveMessageFromAsync(this Socket socket, byte[] buffer,
        SocketFlags socketFlags, EndPoint remoteEndPoint, CancellationToken cancellationToken)
    {
        // Here cancellation only ends the wait and leaves the receive pending, unlike .NET, which
        // cancels the receive itself.
        if (!_isMono)
            return await SocketTaskExtensions.ReceiveMessageFromAsync(socket, new ArraySegment<byte>(buffer), socketFlags, remoteEndPoint)
                .WaitAsync(cancellationToken);

        // On this path remoteEndPoint is ignored and the sender is always read as IPv4, whereas
        // .NET rejects a null end point.
        return await Task.Run(() =>
        {
            // Waits in short polls so that cancellation is seen while no datagram comes.
            while (!socket.Poll(100_000, SelectMode.SelectRead))
                cancellationToken.ThrowIfCancellationRequested();
            return RecvMsg(socket, buffer, socketFlags);
        }, cancellationToken);
    }

    private const int IPPROTO_IP = 0;
    private const int IP_PKTINFO = 8;

    [StructLayout(LayoutKind.Sequential)]
    private struct IoVec
    {
        public IntPtr Base;
        public UIntPtr Length;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MsgHdr
    {
        public IntPtr Name;
        public uint NameLength;
        public IntPtr Iov;
        public UIntPtr IovLength;
        public IntPtr Control;
        public UIntPtr ControlLength;
        public int Flags;
    }

    [DllImport("libc", SetLastError = true)]
    private static extern IntPtr recvmsg(IntPtr socket, ref MsgHdr message, int flags);

    private static SocketReceiveMessageFromResult RecvMsg(Socket socket, byte[] buffer, SocketFlags socketFlags)
    {
        const int nameLength = 16, controlLength = 256;
        var bufferHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        var name = Marshal.AllocHGlobal(nameLength);
        var control = Marshal.AllocHGlobal(controlLength);
        var iov = Marshal.AllocHGlobal(Marshal.SizeOf<IoVec>());
        try
        {
            Marshal.StructureToPtr(new IoVec { Base = bufferHandle.AddrOfPinnedObject(), Length = (UIntPtr)buffer.Length }, iov, false);
            var message = new MsgHdr
            {
                Name = name, NameLength = nameLength, Iov = iov, IovLength = (UIntPtr)1,
                Control = control, ControlLength = (UIntPtr)controlLength
            };
            var received = (long)recvmsg(socket.Handle, ref message, (int)socketFlags);
            if (received < 0)
                throw new SocketException(Marshal.GetLastWin32Error());

            // sockaddr_in: family, port in network order, then the address.
            var port = (Marshal.ReadByte(name, 2) << 8) | Marshal.ReadByte(name, 3);
            var sender = new IPEndPoint(new IPAddress((uint)Marshal.ReadInt32(name, 4)), port);

            var destination = IPAddress.None;
            var interfaceIndex = 0;
            // cmsghdr: length (size_t), level, type, then the data aligned to a size_t.
            var headerLength = IntPtr.Size + 8;
            for (var offset = 0; offset + headerLength <= (int)message.ControlLength;)
            {
                var length = (int)Marshal.ReadIntPtr(control, offset);
                if (length < headerLength)
                    break;
                if (Marshal.ReadInt32(control, offset + IntPtr.Size) == IPPROTO_IP && Marshal.ReadInt32(control, offset + IntPtr.Size + 4) == IP_PKTINFO)
                {
                    // in_pktinfo: interface index, local address, header destination address.
                    interfaceIndex = Marshal.ReadInt32(control, offset + headerLength);
                    destination = new IPAddress((uint)Marshal.ReadInt32(control, offset + headerLength + 8));
                }
                offset += (length + IntPtr.Size - 1) & ~(IntPtr.Size - 1);
            }

            return new SocketReceiveMessageFromResult
            {
                ReceivedBytes = (int)received,
                SocketFlags = (SocketFlags)message.Flags,
                RemoteEndPoint = sender,
                PacketInformation = (IPPacketInformation)Activator.CreateInstance(typeof(IPPacketInformation),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, [destination, interfaceIndex], null)
            };
        }
        finally
        {
            Marshal.FreeHGlobal(iov);
            Marshal.FreeHGlobal(control);
            Marshal.FreeHGlobal(name);
            bufferHandle.Free();
        }
    }
}
