/*
 * Upgrades and reprograms a unit with an STM main controller, five USB PIC microcontrollers and a
 * Nextion display, using firmware images bundled as resources. CheckForUpgrades runs up to five
 * passes of DoUpgradeCheck. Each pass reads versions over a fresh interface, reprograms whatever
 * is out of date, and reports whether nothing needed doing; the loop stops at the first pass that
 * finds everything current. Reprogram writes a single requested target, and ReadVersions adds PIC
 * versions to the STM data when the application is running. Diagnostics collected in a
 * StringBuilder travel with the TortaRoException raised on failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using jalviRa;
using TelreNex;
using TelreNex.USB;
using TelreNex.Utils;

namespace jalviRa.Devices;

public class MasterCueV7 : TortaRoDevice
{
    /// <summary>
    /// This is the same image PicCodeImage returns. It is parsed both to learn the available PIC
    /// version and to write each PIC.
    /// </summary>
    private readonly byte[] _picFirmware = Resources.MSV7UsbMicro_production;
    public override bool OfferConfigurationForm => false;

    public override int BootloaderLength => 0x10000;
    public override int FlashStartAddress => 0x08000000;

    /// <summary>
    /// After a pass that did work, it waits two seconds and checks again, so a pass that only
    /// installed the app from the bootloader is followed by PIC and display checks. If all five
    /// passes do work, the loop just ends.
    /// </summary>
    public override async Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        var retryCount = 5;
        for(var pass = 0; pass < retryCount; pass++)
        {
            try
            {
                if (await DoUpgradeCheck(progress, ct)) break;

                await Task.Delay(2000, ct);
            }
            catch (Exception e)
            {
                // Only the last pass's exception escapes; earlier ones are reported and retried
                // after three seconds. A cancelled token makes the delay in this handler throw,
                // which ends the loop.
                if(pass >= (retryCount - 1)) throw;
                     
                ReportProgress(progress, $"Exception during update pass {pass} - will retry... ({e.Message})");
                await Task.Delay(3000, ct);
            }
        }
    }

    private async Task<bool> DoUpgradeCheck(IProgress<ProgressReport> progress, CancellationToken ct)
    {
        var workDone = false;
        // Available versions come from the bundled images before the unit is contacted.
        var availableStmVersion = GetAvailableSTMVersion();
        var availablePicVersion = GetAvailablePicVersions();
        var availableDisplayVersion = NextionDisplay.FindAvailableVersionNumber();
        var sb = new StringBuilder();
        try
        {
            StmVersionInfo stmVersion;
            // The interface is disposed right after reading, so it is closed before any
            // reprogramming step opens its own.
            using (var iface = CreateInterface(new Progress<ProgressReport>(), sb))
            {
                stmVersion = iface.ReadStmVersion();
            }

            // While in the bootloader, only the STM application is installed and the PIC and
            // display checks are skipped; this counts as work, so the next pass checks the other
            // parts.
            if (stmVersion.InBootloader)
            {
                ReportProgress(progress, $"Unit is in bootloader: installing app version {availableStmVersion}");
                await ReprogramStmApplication(progress, ct);
                workDone = true;
            }
            else
            {
                // All five PIC versions are read first under one interface, and only then compared
                // and reprogrammed one at a time.
                Pic[] pics = [Pic.Usb2, Pic.Usb3, Pic.Usb4, Pic.Usb5, Pic.Usb6 ];
                var picVersions = new Dictionary<Pic, int>();
                using (var iface = CreateInterface(new Progress<ProgressReport>(), sb))
                {
                    foreach (var pic in pics)
                    {
                        picVersions[pic] = iface.ReadPicVersion(pic, ct);
                    }
                }
                
                foreach (var picVersion in picVersions)
                {
                    var picId = picVersion.Key;
                    // Any difference triggers a rewrite, including a PIC newer than the image or
                    // an image version forced to 0 by GetAvailablePicVersions.
                    if(picVersion.Value != availablePicVersion)
                    {
                        ReportProgress(progress, $"Need to upgrade {picId} from {picVersion.Value} to {availablePicVersion}");
                        await ReprogramPic(picId, ct, progress);
                        workDone = true;
                    }
                    else
                    {
                        ReportProgress(progress, $"{picId} is up-to-date ({picVersion.Value})");
                    }
                }
                
                // The app and the display are only rewritten when older; equal or newer versions
                // are left alone.
                if (stmVersion.ApplicationVersion < availableStmVersion)
                {
                    ReportProgress(progress, $"Upgrading app from {stmVersion} to {availableStmVersion}");
                    await ReprogramStmApplication(progress, ct);
                    workDone = true;
                }
                else
                {
                    ReportProgress(progress, $"Main application up-to-date ({stmVersion})");
                }
                
                if (stmVersion.DisplayVersion < availableDisplayVersion)
                {
                    ReportProgress(progress,
                        $"Upgrading display from {stmVersion.DisplayVersion} to {availableDisplayVersion}");
                    // Goes through Reprogram, which also reboots the unit after the display is
                    // written.
                    await Reprogram(ProgrammingTarget.NextionDisplay, progress, ct);
                    workDone = true;
                }
                else
                {
                    ReportProgress(progress, $"Display up-to-date ({stmVersion.DisplayVersion})");
                }
            }

            if (workDone)
            {
                ReportProgress(progress, "Upgrade phase complete");
            }
            else
            {
                ReportProgress(progress, "No upgrades needed");
            }
        }
        catch (Exception ex)
        {
            // The exception text is appended to the interface diagnostics, and both travel inside
            // the wrapping exception.
            sb.AppendLine(ex.ToString());
            throw new TortaRoException("There was a problem communicating with the unit - diagnostics are on clipboard",
                sb);
        }

        // True means nothing was changed, which is the signal CheckForUpgrades uses to stop.
        return workDone == false;
    }

    public override async Task Reprogram(ProgrammingTarget target, IProgress<ProgressReport> listProgress,
        CancellationToken ct)
    {
        switch (target)
        {
            case ProgrammingTarget.STMApp:
                // The app is only written after the unit enters its bootloader. If the switch
                // fails, nothing is written and no exception is raised.
                if (!await SwitchToBootloader(listProgress, ct))
                {
                    ReportProgress(listProgress, "Couldn't switch to bootloader");
                    return;
                }

                ReportProgress(listProgress, "Switched to bootloader...");
                await ReprogramStmApplication(listProgress, ct);
                break;

            case ProgrammingTarget.STMBootloader:
                await ReprogramStmBootloader(listProgress, ct);
                break;
            case ProgrammingTarget.USB2Pic:
                // The PIC write runs on a thread-pool task. The token goes to the write, not to
                // Task.Run.
                await Task.Run(() =>
                {
                    using (var iface = CreateInterface(listProgress, new()))
                    {
                        var hex = new PicHexFile();
                        hex.ReadBinary(_picFirmware);
                        iface.ReprogramPic(Pic.Usb2, hex, ct);
                    }
                });
                break;
            case ProgrammingTarget.USB3Pic:
                await Task.Run(() =>
                {
                    using (var iface = CreateInterface(listProgress, new()))
                    {
                        var hex = new PicHexFile();
                        hex.ReadBinary(_picFirmware);
                        iface.ReprogramPic(Pic.Usb3, hex, ct);
                    }
                });
                break;
            case ProgrammingTarget.NextionDisplay:
                using (var ifc = CreateInterface(listProgress, new()))
                {
                    var nd = new NextionDisplay(ifc);
                    // Null image bytes leave the image choice to NextionDisplay, and the unit is
                    // rebooted before the interface is disposed.
                    await nd.Reprogram(imageBytes: null, listProgress, ct);
                    ifc.Reboot();
                }

                break;
            default:
                // Any other target, such as CommsPic, is rejected.
                throw new ArgumentOutOfRangeException(nameof(target), target, null);
        }
    }

    public override VersionInfo ReadVersions()
    {
        var versions = ReadStmVersions();
        
        using (var ifc = CreateInterface(new Progress<ProgressReport>()))
        {
            // PIC versions are only read while the STM application runs. In the bootloader, those
            // entries keep whatever ReadStmVersions set.
            if (versions.BootloaderRunning == false)
            {
                // This is for the MasterCue
                versions.PicVersions[(int)Pic.Usb2] = ifc.ReadPicVersion(Pic.Usb2, CancellationToken.None);
                versions.PicVersions[(int)Pic.Usb3] = ifc.ReadPicVersion(Pic.Usb3, CancellationToken.None);
                versions.PicVersions[(int)Pic.Usb4] = ifc.ReadPicVersion(Pic.Usb4, CancellationToken.None);
                versions.PicVersions[(int)Pic.Usb5] = ifc.ReadPicVersion(Pic.Usb5, CancellationToken.None);
                versions.PicVersions[(int)Pic.Usb6] = ifc.ReadPicVersion(Pic.Usb6, CancellationToken.None);
            }
        }

        return versions;
    }

    /// <summary>
    /// The image is parsed before the task starts, so a parse failure is thrown by this call rather
    /// than from inside the task.
    /// </summary>
    private Task ReprogramPic(Pic picId, CancellationToken ct, IProgress<ProgressReport> progress)
    {
        var sb = new StringBuilder();

        var hex = new PicHexFile();
        hex.ReadBinary(_picFirmware);
        return Task.Run(() =>
        {
            using (var iface = CreateInterface(progress, sb))
            {
                iface.ReprogramPic(picId, hex, ct);
            }
        }, ct);
    }

    private ushort GetAvailablePicVersions()
    {
        var hex = new PicHexFile();
        hex.ReadBinary(_picFirmware);
        var configWords = hex.GetConfigWords();
        var version = configWords[0];
        // The first config word of the image is taken as the version, and values above 100 become
        // 0. For example, 150 reads as 0, and then every PIC reporting anything else is rewritten.
        if (version > 100)
        {
            version = 0;
        }

        return version;
    }

    protected override byte[] ApplicationCodeImage => Resources.MasterCueV7;
    protected override byte[] BootloaderCodeImage => Resources.MasterCueV7Bootloader;
    public override byte[] PicCodeImage => Resources.MSV7UsbMicro_production;
    public override string DeviceName => "MasterCue v7";
    protected override ushort DeviceId => 0x7008;
    protected internal override int SerialNumberAddress { get; } = 0x2002ff00;
    public override int EraseSectorCount => 10;
}
