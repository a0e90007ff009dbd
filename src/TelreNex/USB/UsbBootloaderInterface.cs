/*
 * Talks to a HID device found by vendor 0x1125 and a per-instance product ID, sending 64-byte
 * packets and reading 64-byte replies through overlapped Windows file I/O. The handle is opened on
 * first use and opened again on the next call after a read or write error closes it. Each exchange
 * posts a read before writing the packet, so the reply cannot arrive while no read is waiting. A
 * failed exchange is attempted up to three times, and every failure is logged to the shared
 * diagnostics text.
 */
using jalviRa.USB;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;

namespace TelreNex.USB
{
    /// <summary>
    /// One progress update; Percentage stays null for text-only reports such as those sent by
    /// ReportStatus(string).
    /// </summary>
    public class ProgressReport
    {
        public ProgressReport() { }
        public ProgressReport(string text)
        {
            Text = text;
        }

        public int? Percentage { get; init; }
        public string? Text { get; init; }
    }

    public abstract class UsbBootloaderInterface : IDisposable
    {
        /// <summary>
        /// Null until first use. Read and write errors close it, which makes EnsureDeviceIsOpen
        /// open a fresh handle next time.
        /// </summary>
        private SafeFileHandle? _deviceHandle;
        private const int _pageSize = 512;
        private const int _maxPacketLength = 64;
        private readonly ushort _deviceId;
        protected readonly IProgress<ProgressReport>? _progress;
        private readonly StringBuilder _diagnostics;
        private readonly object _exchangeLock = new object();

        public UsbBootloaderInterface(ushort deviceId, IProgress<ProgressReport>? progress, StringBuilder diagnostics)
        {
            _deviceId = deviceId;
            _progress = progress;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// Probes with a separate handle that is disposed at once, so _deviceHandle is left
        /// untouched; returns true only if a matching device could be opened right now.
        /// </summary>
        public bool IsDeviceConnected()
        {
            using var deviceHandle = HidHelpers.OpenDevice(0x1125, _deviceId, 1, _diagnostics);

            if (deviceHandle == null)
                return false;
            else
                return true;
        }

        /// <summary>
        /// The attribute tells nullable analysis that _deviceHandle is non-null after a normal
        /// return; if no device matches, DeviceCommsException is thrown instead.
        /// </summary>
        [MemberNotNull(nameof(_deviceHandle))]
        private void EnsureDeviceIsOpen()
        {
            if (_deviceHandle == null || _deviceHandle.IsClosed || _deviceHandle.IsInvalid)
            {
                _deviceHandle = HidHelpers.OpenDevice(0x1125, _deviceId, 1, _diagnostics);
                if (_deviceHandle == null)
                    throw new DeviceCommsException("Can't find USB device");
            }
        }

        /// <summary>
        /// Returns the 64 reply bytes with the report ID stripped. Each failed attempt is logged
        /// with the packet in hex and its index from 0 to 2, and the third failure rethrows its
        /// exception unchanged. The lock is taken per attempt, so another thread's exchange may run
        /// between retries.
        /// </summary>
        public byte[] SendAcknowledgedPacket(byte[] packetData)
        {
            int retryCount = 3;
            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    // One exchange at a time, since a reply goes to whichever read is pending.
                    lock (_exchangeLock)
                        return SendAcknowledgedPacketInternal(packetData);
                }
                catch (Exception ex)
                {
                    _diagnostics.AppendLine($"SAP: {BitConverter.ToString(packetData)} - Attempt {i} - Exception {ex}");
                    if (i == retryCount - 1)
                        throw;
                }
            }
            return Array.Empty<byte>();
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private byte[] SendAcknowledgedPacketInternal(byte[] packetData)
        {
            EnsureDeviceIsOpen();

            var receivedPacket = new byte[_maxPacketLength + 1];

            using var referenceEvent = new ManualResetEvent(false);
            var nativeOverlapped = new NativeOverlapped();
            nativeOverlapped.EventHandle = referenceEvent.SafeWaitHandle.DangerousGetHandle();

            // Pinned so the buffer stays at a fixed address while the driver fills it after
            // ReadFile has returned.
            var packetHandle = GCHandle.Alloc(receivedPacket, GCHandleType.Pinned);
            var overlappedHandle = GCHandle.Alloc(nativeOverlapped, GCHandleType.Pinned);
            var signalled = false;
            try
            {
                var readFinished = true;
                while (readFinished)
                {
                    readFinished = HidApi.ReadFile(_deviceHandle, receivedPacket, receivedPacket.Length, IntPtr.Zero, ref nativeOverlapped);
                }
                int lastError = Marshal.GetLastWin32Error();
                // ERROR_IO_PENDING is the only expected outcome here. Anything else closes the
                // handle, so the retry in SendAcknowledgedPacket reopens the device.
                if (lastError != HidApi.ERROR_IO_PENDING)
                {
                    _deviceHandle.Close();
                    throw new DeviceCommsException("UsbComms: Read error", new Win32Exception(lastError));
                }

                SendOutReport(packetData);

                signalled = referenceEvent.WaitOne(3000, false);

                if (signalled)
                {
                    // 0th byte seems to be report ID
                    var result = new byte[_maxPacketLength];
                    // Copies receivedPacket[1] through receivedPacket[64], dropping index 0.
                    Array.Copy(receivedPacket, 1, result, 0, result.Length);
                    return result;
                }
                else
                    throw new DeviceCommsException("SendCommand: Read timeout");
            }
            finally
            {
                // A read still pending after a timeout or a failed send is cancelled, and its end
                // awaited, before the driver's buffer and overlapped structure are released.
                if (!signalled && !_deviceHandle.IsClosed && HidApi.CancelIoEx(_deviceHandle, ref nativeOverlapped))
                    HidApi.GetOverlappedResult(_deviceHandle, ref nativeOverlapped, out _, true);
                overlappedHandle.Free();
                packetHandle.Free();
            }
        }

        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        private void SendOutReport(byte[] packetData)
        {
            EnsureDeviceIsOpen();

            // 0th byte seems to be required report ID
            var outBuf = new byte[_maxPacketLength + 1];
            packetData.CopyTo(outBuf, 1);

            using var referenceEvent = new ManualResetEvent(false);
            var nativeOverlapped = new NativeOverlapped();
            nativeOverlapped.EventHandle = referenceEvent.SafeWaitHandle.DangerousGetHandle();

            var packetHandle = GCHandle.Alloc(outBuf, GCHandleType.Pinned);
            var overlappedHandle = GCHandle.Alloc(nativeOverlapped, GCHandleType.Pinned);
            try
            {
                var result = HidApi.WriteFile(_deviceHandle, outBuf, outBuf.Length, IntPtr.Zero, ref nativeOverlapped);
                int lastError = Marshal.GetLastWin32Error();
                // A true result means the write completed at once. False with ERROR_IO_PENDING
                // means it is still in flight, and the event will signal when it ends.
                if (!result && lastError != HidApi.ERROR_IO_PENDING)
                {
                    _deviceHandle.Close();
                    throw new DeviceCommsException("UsbComms: Write error", new Win32Exception(lastError));
                }
                var signalled = referenceEvent.WaitOne(2000, false);
                if (!signalled)
                {
                    // The write is cancelled, and its end awaited, before its buffer is released.
                    if (HidApi.CancelIoEx(_deviceHandle, ref nativeOverlapped))
                        HidApi.GetOverlappedResult(_deviceHandle, ref nativeOverlapped, out _, true);
                    throw new DeviceCommsException("Write timeout");
                }
            }
            finally
            {
                overlappedHandle.Free();
                packetHandle.Free();
            }
        }

        /// <summary>
        /// Does nothing if no handle was ever opened. The field is not cleared, so a later exchange
        /// sees a closed handle and opens the device again.
        /// </summary>
        public void Dispose()
        {
            _deviceHandle?.Dispose();
        }


        protected void ReportStatus(string newStatus)
        {
            _progress?.Report(new ProgressReport { Text = newStatus });
        }
        /// <summary>
        /// Percentage uses integer arithmetic: position 300 of length 1200 gives 25. A length of 0
        /// throws DivideByZeroException.
        /// </summary>
        protected void ReportStatus(string newStatus, int position, int length)
        {
            _progress?.Report(new ProgressReport { Percentage = 100 * position / length, Text = newStatus });
        }

        #region Cruft


        /// <summary>
        /// Opens the device if needed and reports the outcome through the worker at 0 percent. If
        /// the handle is already open, it returns true without any device traffic.
        /// </summary>
        public bool TryConnectToBootloader(TimeSpan timeout, BackgroundWorker backgroundWorker)
        {
            try
            {
                EnsureDeviceIsOpen();
            }
            catch (DeviceCommsException)
            {
                // No device: the handle is left null.
            }
            if (_deviceHandle != null)
            {
                backgroundWorker.ReportProgress(0, "Connected");
                return true;
            }
            else
            {
                backgroundWorker.ReportProgress(0, "Not connected");
                return false;
            }
        }

        /// <summary>
        /// Opens the device if needed; a failure to query the capabilities surfaces as
        /// DeviceCommsException from HidHelpers.ReadDeviceCaps.
        /// </summary>
        public HIDP_CAPS ReadDeviceCaps()
        {
            EnsureDeviceIsOpen();
            HidHelpers.ReadDeviceCaps(_deviceHandle, out var caps);
            return caps;
        }




        #endregion


    }
}
