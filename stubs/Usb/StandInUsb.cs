// Part of the USB stand-in (see HidApi.cs here): the one USB socket of the simulated machine, the
// handles opened on the unit in it, and their overlapped reads and writes.
using Microsoft.Win32.SafeHandles;

namespace jalviRa.USB;

public static class StandInUsb
{
    private static readonly object _lock = new object();
    private static readonly Dictionary<IntPtr, OpenHandle> _handles = new Dictionary<IntPtr, OpenHandle>();
    private static readonly HashSet<IntPtr> _abortedEvents = new HashSet<IntPtr>();
    private static int _nextHandle = 0x5100;

    private class OpenHandle(StandInUnit unit)
    {
        public StandInUnit Unit { get; } = unit;
        public Queue<byte[]> WaitingReports { get; } = new Queue<byte[]>();
        public Queue<(byte[] Buffer, IntPtr Event)> PendingReads { get; } = new Queue<(byte[], IntPtr)>();
    }

    /// <summary>
    /// At start the unit that STANDIN_USB_PID names (hex product id, default 7008; "none" for no
    /// unit), in its bootloader when STANDIN_USB_BOOTLOADER is 1.
    /// </summary>
    static StandInUsb()
    {
        var productId = Environment.GetEnvironmentVariable("STANDIN_USB_PID") ?? "7008";
        if (productId != "none")
            Unit = new StandInUnit(Convert.ToUInt16(productId, 16), Environment.GetEnvironmentVariable("STANDIN_USB_BOOTLOADER") == "1");
    }

    public static StandInUnit? Unit { get; private set; }

    /// <summary>
    /// Plugs in a fresh unit of the given model, in place of any other.
    /// </summary>
    public static StandInUnit Plug(ushort productId, bool inBootloader = false)
    {
        lock (_lock)
            return (Unit = new StandInUnit(productId, inBootloader));
    }

    public static void Unplug()
    {
        lock (_lock)
            Unit = null;
    }

    internal static SafeFileHandle Open(this StandInUnit unit)
    {
        lock (_lock)
        {
            var handle = new IntPtr(_nextHandle++);
            _handles[handle] = new OpenHandle(unit);
            return new SafeFileHandle(handle, false);
        }
    }

    internal static StandInUnit? UnitOf(SafeFileHandle file)
    {
        lock (_lock)
            return Find(file, out var open) == 0 ? open!.Unit : null;
    }

    private static int Find(SafeFileHandle file, out OpenHandle? open)
    {
        open = null;
        if (file.IsInvalid || file.IsClosed || !_handles.TryGetValue(file.DangerousGetHandle(), out open))
            return HidApi.ERROR_INVALID_HANDLE;
        return open.Unit == Unit ? 0 : HidApi.ERROR_DEVICE_NOT_CONNECTED;
    }

    /// <summary>
    /// Completes at once with a report already waiting; else the read stays pending (the Windows
    /// error ERROR_IO_PENDING) until a reply fills the buffer and sets the event.
    /// </summary>
    internal static int Read(SafeFileHandle file, byte[] buffer, IntPtr completionEvent, out bool completed)
    {
        completed = false;
        lock (_lock)
        {
            var error = Find(file, out var open);
            if (error != 0)
                return error;
            if (open!.WaitingReports.Count > 0)
            {
                open.WaitingReports.Dequeue().CopyTo(buffer, 0);
                completed = true;
                return 0;
            }
            open.PendingReads.Enqueue((buffer, completionEvent));
            return HidApi.ERROR_IO_PENDING;
        }
    }

    /// <summary>
    /// Hands the report (report id, then 64 bytes) to the unit; its reply goes to the oldest pending
    /// read, or waits for the next read.
    /// </summary>
    internal static int Write(SafeFileHandle file, byte[] buffer, int length)
    {
        lock (_lock)
        {
            var error = Find(file, out var open);
            if (error != 0)
                return error;
            if (open!.Unit.RequestsToIgnore > 0)
            {
                open.Unit.RequestsToIgnore--;
                return 0;
            }
            var request = new byte[64];
            Array.Copy(buffer, 1, request, 0, Math.Min(64, length - 1));
            var report = new byte[65];
            open.Unit.Process(request).CopyTo(report, 1);
            if (open.PendingReads.Count == 0)
            {
                open.WaitingReports.Enqueue(report);
                return 0;
            }
            var (readBuffer, readEvent) = open.PendingReads.Dequeue();
            Array.Copy(report, readBuffer, Math.Min(report.Length, readBuffer.Length));
            Signal(readEvent);
            return 0;
        }
    }

    /// <summary>
    /// Aborts the handle's pending read that signals the given event; false when there is none.
    /// </summary>
    internal static bool Cancel(SafeFileHandle file, IntPtr completionEvent)
    {
        lock (_lock)
        {
            Find(file, out var open);
            var reads = open?.PendingReads.ToList() ?? [];
            if (!reads.Any(read => read.Event == completionEvent))
                return false;
            open!.PendingReads.Clear();
            foreach (var read in reads.Where(read => read.Event != completionEvent))
                open.PendingReads.Enqueue(read);
            _abortedEvents.Add(completionEvent);
        }
        Signal(completionEvent);
        return true;
    }

    /// <summary>
    /// Waits for the operation's event; false when Cancel aborted it.
    /// </summary>
    internal static bool WaitForCompletion(IntPtr completionEvent)
    {
        new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = new SafeWaitHandle(completionEvent, false) }.WaitOne();
        lock (_lock)
            return !_abortedEvents.Remove(completionEvent);
    }

    internal static void Signal(IntPtr completionEvent)
    {
        try
        {
            new EventWaitHandle(false, EventResetMode.ManualReset) { SafeWaitHandle = new SafeWaitHandle(completionEvent, false) }.Set();
        }
        catch (ObjectDisposedException)
        {
            // The caller stopped waiting for this read.
        }
    }
}
