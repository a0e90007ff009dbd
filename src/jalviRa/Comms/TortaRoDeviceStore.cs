/*
 * Holds the known diagnostic devices keyed by serial number, so adding a device whose serial is
 * already stored replaces the earlier entry.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace jalviRa.Comms;

public class TortaRoDeviceStore
{
    private ConcurrentDictionary<uint, TortaRoDiagnosticDevice> _devices = new();

    public ICollection<TortaRoDiagnosticDevice> AllDevices => _devices.Values;

    public TortaRoDiagnosticDevice? FindDeviceBySerial(uint serial)
    {
        return _devices.GetValueOrDefault(serial);
    }

    public TortaRoDiagnosticDevice? FindDeviceByAddress(byte sourceAddress)
    {
        // Scans every entry. With no match, the default pair's Value is null. If two devices share
        // an address, either one may come back, because dictionary order is not defined.
        return _devices.FirstOrDefault(v => v.Value.ShortAddress == sourceAddress).Value;
    }

    public void AddDevice(TortaRoDiagnosticDevice device)
    {
        _devices[device.Serial] = device;
    }
}
