/*
 * Probes device types in a fixed order and returns the first whose IsConnected succeeds, or a
 * NullDevice when none do.
 */
using System;
using System.Text;
using jalviRa.Devices;

namespace TelreNex.USB;

public class DeviceFinder
{
    public static TortaRoDevice FindDevice(IProgress<ProgressReport> progress, StringBuilder diagnostics)
    {
        SwitchLamp switchLamp = new SwitchLamp();
        if (switchLamp.IsConnected(diagnostics))
        {
            return switchLamp;
        }
        
        // Clearing before each later probe leaves only the latest probe's output in diagnostics.
        diagnostics.Clear();
        Microcue3 microCue3 = new Microcue3();
        if (microCue3.IsConnected(diagnostics))
        {
            return microCue3;
        }        

        diagnostics.Clear();
        MasterCueV7 masterCueV7 = new MasterCueV7();
        if (masterCueV7.IsConnected(diagnostics))
        {
            return masterCueV7;
        }        

        
        diagnostics.Clear();
        I2RfRx i2RfRx = new I2RfRx();
        if (i2RfRx.IsConnected(diagnostics))
        {
            return i2RfRx;
        }        

        return new NullDevice();
    }
}
