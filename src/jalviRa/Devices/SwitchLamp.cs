/*
 * Sets the upgrade and reprogramming rules for a device with only an STM controller, so PIC
 * targets do nothing. CheckForUpgrades makes a single pass with no retry. It reads the STM
 * version, installs the application if the unit is in its bootloader or running an older version,
 * and makes sure serial numbers are set. Failures are wrapped, together with the collected
 * diagnostics, in a TortaRoException.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using jalviRa;
using TelreNex;
using TelreNex.USB;

namespace jalviRa.Devices;

public class SwitchLamp : TortaRoDevice
{
    protected override byte[] ApplicationCodeImage => Resources.SwitchLamp;
    protected override byte[] BootloaderCodeImage => Resources.SwitchLampBootloader;

    public override bool OfferConfigurationForm => false;

    /// <summary>
    /// The image is empty because this device has no PIC to program.
    /// </summary>
    public override byte[] PicCodeImage => [];
    public override string DeviceName => "i2Button / i2Lamp";
    protected override ushort DeviceId => 0x7006;
    protected internal override int SerialNumberAddress => 0x2010ff00;
    public override int EraseSectorCount => 64; // STM32F303C8 -> 2x128 pages of 1k, 64 pages of 2k

    public override int FlashStartAddress => 0x08000000;
    public override int BootloaderLength => 0x8000;

    public override async Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        var availableStmVersion = GetAvailableSTMVersion();
        var sb = new System.Text.StringBuilder();
        try
        {
            StmVersionInfo stmVersion;
            using (var iface = CreateInterface(new Progress<ProgressReport>(), sb))
            {
                stmVersion = iface.ReadStmVersion();
            }

            // After installing from the bootloader, it waits three seconds for the restart before
            // making sure serial numbers are set.
            if (stmVersion.InBootloader)
            {
                ReportProgress(progress, "Device is in bootloader - forcing upgrade");
                await ReprogramStmApplication(progress, ct);
                ReportProgress(progress, "Upgrade complete waiting for restart");
                await Task.Delay(3000, ct);
                await EnsureStmIsSerialised(progress);
            }
            else
            {
                // Try to switch into bootloader is not usually necessary - this firmware can run concurrently and is fully backwards compatible
                // we do need serial numbers set though - older versions will power up with 00 for everything
                await EnsureStmIsSerialised(progress);

                // Serials were already ensured above, so they are set even when no upgrade
                // follows.
                if (stmVersion.ApplicationVersion < availableStmVersion)
                {
                    ReportProgress(progress, $"Upgrading app from {stmVersion} to {availableStmVersion}");
                    ReportProgress(progress, "Switched to bootloader...");
                    await ReprogramStmApplication(progress, ct);
                }
                else
                {
                    ReportProgress(progress, $"Main application up-to-date ({stmVersion})");
                }
            }

            ReportProgress(progress, "Upgrade check complete");
        }
        catch (Exception ex)
        {
            sb.AppendLine(ex.ToString());
            throw new TortaRoException("There was a problem communicating with the unit - diagnostics are on clipboard",
                sb);
        }
    }

    public override Task Reprogram(ProgrammingTarget target, IProgress<ProgressReport> barProgress,
        CancellationToken ct)
    {
        // PIC targets return an already completed task because there is nothing to write. Any
        // other target, such as the display, throws.
        return target switch
        {
            ProgrammingTarget.STMApp => ReprogramStmApplication(barProgress, ct),
            ProgrammingTarget.STMBootloader => ReprogramStmBootloader(barProgress, ct),
            ProgrammingTarget.USB2Pic => Task.FromResult(0),
            ProgrammingTarget.USB3Pic => Task.FromResult(0),
            ProgrammingTarget.CommsPic => Task.FromResult(0),
            _ => throw new ArgumentOutOfRangeException(nameof(target), target, null)
        };
    }

    public override VersionInfo ReadVersions()
    {
        // This device has only STM versions, so nothing is added to them.
        return ReadStmVersions();
    }
}
