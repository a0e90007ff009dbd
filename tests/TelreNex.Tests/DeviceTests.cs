/*
 * Exercises device discovery, upgrade checks, reprogramming, configuration, display upload, cue
 * sending and comms recovery against the simulated unit of StandInUsb. Most tests plug a fresh
 * unit of one product id, which replaces any earlier unit. They then find the device through
 * DeviceFinder and assert on the progress texts, on the versions read back, and on the unit's
 * trace, display image or bootloader flag. The plugged unit is process-wide static state, so all
 * tests share one collection with parallel runs turned off.
 */
using System.Net;
using System.Text;
using jalviRa;
using jalviRa.Devices;
using jalviRa.USB;
using TelreNex.USB;
using TelreNex.Utils;
using Xunit;

namespace TelreNex.Tests;

/// <summary>
/// Records progress as it is reported, on the reporting thread.
/// </summary>
public class ProgressLog(Action<string>? onText = null) : IProgress<ProgressReport>
{
    private readonly List<string> _texts = [];

    public List<string> Texts
    {
        // Returns a copy taken under the lock, so a test can enumerate it while a reporting thread
        // is still adding texts.
        get { lock (_texts) return _texts.ToList(); }
    }

    public void Report(ProgressReport value)
    {
        // Reports with no Text are dropped, so Texts and onText see only messages.
        if (value.Text is null)
            return;
        lock (_texts)
            _texts.Add(value.Text);
        // onText runs outside the lock, on the reporting thread, so a callback can change the unit
        // while the operation is still running, as the unplug test does.
        onText?.Invoke(value.Text);
    }
}

/// <summary>
/// StandInUsb.Unit is static; tests run in parallel would plug units over each other.
/// </summary>
[CollectionDefinition("USB unit", DisableParallelization = true)]
public class UsbUnitCollection;

[Collection("USB unit")]
public class DeviceTests
{
    /// <summary>
    /// The progress log and diagnostics builder are thrown away; each call searches anew, so it
    /// sees whatever unit was plugged last.
    /// </summary>
    private static TortaRoDevice Find() => DeviceFinder.FindDevice(new ProgressLog(), new StringBuilder());

    [Theory]
    [InlineData((ushort)0x7005, typeof(Microcue3))]
    [InlineData((ushort)0x7006, typeof(SwitchLamp))]
    [InlineData((ushort)0x7007, typeof(I2RfRx))]
    [InlineData((ushort)0x7008, typeof(MasterCueV7))]
    [InlineData((ushort)0, typeof(NullDevice))]
    public void FindDeviceReturnsTheModelPluggedIn(ushort productId, Type expected)
    {
        // A product id of 0 means no unit: Unplug leaves StandInUsb.Unit null, so enumeration
        // finds nothing and a NullDevice is expected.
        if (productId == 0)
            StandInUsb.Unplug();
        else
            StandInUsb.Plug(productId);

        Assert.IsType(expected, Find());
    }

    [Fact]
    public async Task MasterCueV7CheckUpgradesEveryPartThenFindsNothingToDo()
    {
        var unit = StandInUsb.Plug(0x7008);
        var progress = new ProgressLog();

        await Find().CheckForUpgrades(progress, CancellationToken.None);

        Assert.Contains("Need to upgrade Usb6 from 0 to 14", progress.Texts);
        Assert.Contains("Upgrading display from 0 to 105", progress.Texts);
        Assert.Contains("Upgrade phase complete", progress.Texts);
        Assert.Equal("No upgrades needed", progress.Texts.Last());
        var versions = Find().ReadVersions();
        Assert.Equal(47, versions.StmApplication);
        Assert.Equal(105, versions.DisplayVersion);
        Assert.Equal([0, 0, 14, 14, 14, 14, 14, 0], versions.PicVersions);
        // A byte-for-byte match with the resource shows that the whole upload reached the display.
        Assert.Equal(Resources.MasterCueV7Display, unit.Display!.Image);
    }

    [Fact]
    public async Task Microcue3CheckAsksForARepeatAfterReflashingItsPics()
    {
        StandInUsb.Plug(0x7005);
        var progress = new ProgressLog();

        await Find().CheckForUpgrades(progress, CancellationToken.None);

        Assert.Equal("Please repeat the check for updates", progress.Texts.Last());
        var versions = Find().ReadVersions();
        Assert.Equal(20, versions.StmApplication);
        Assert.Equal(11, versions.PicVersions[2]);
        Assert.Equal(11, versions.PicVersions[3]);

        // The second check starts from the reflashed state and must find nothing left to do.
        await Find().CheckForUpgrades(progress = new ProgressLog(), CancellationToken.None);
        Assert.Equal("No upgrades needed", progress.Texts.Last());
    }

    [Fact]
    public async Task I2RfOffersConfigurationOnlyAfterACheckFindsApplication10OrLater()
    {
        StandInUsb.Plug(0x7007);
        var device = Find();
        Assert.False(device.OfferConfigurationForm);

        await device.CheckForUpgrades(new ProgressLog(), CancellationToken.None);
        // The first check leaves the flag off; only the second check turns it on.
        Assert.False(device.OfferConfigurationForm);

        await device.CheckForUpgrades(new ProgressLog(), CancellationToken.None);
        Assert.True(device.OfferConfigurationForm);
    }

    [Fact]
    public async Task AUnitInItsBootloaderGetsItsApplicationInstalled()
    {
        var unit = StandInUsb.Plug(0x7007, inBootloader: true);
        var progress = new ProgressLog();

        await Find().CheckForUpgrades(progress, CancellationToken.None);

        Assert.Contains("Unit is in bootloader: installing app version 12", progress.Texts);
        Assert.False(unit.InBootloader);
        Assert.Equal(12, Find().ReadVersions().StmApplication);
    }

    [Fact]
    public async Task AMasterCueV7InItsBootloaderGetsItsApplicationThenItsPicsAndDisplay()
    {
        StandInUsb.Plug(0x7008, inBootloader: true);
        var progress = new ProgressLog();

        await Find().CheckForUpgrades(progress, CancellationToken.None);

        Assert.Contains("Unit is in bootloader: installing app version 47", progress.Texts);
        Assert.Equal("No upgrades needed", progress.Texts.Last());
        var versions = Find().ReadVersions();
        Assert.Equal([0, 0, 14, 14, 14, 14, 14, 0], versions.PicVersions);
        Assert.Equal(105, versions.DisplayVersion);
    }

    [Fact]
    public void ConfigurationIsWrittenReadBackAndFactoryReset()
    {
        StandInUsb.Plug(0x7007);
        var device = Find();
        var factory = device.ReadConfiguration();

        device.WriteConfiguration(new()
        {
            IPAddress = IPAddress.Parse("10.1.2.3"), NetMask = IPAddress.Parse("255.255.0.0"), DefaultGateway = IPAddress.Parse("10.1.0.1")
        }, new ProgressLog());
        var written = device.ReadConfiguration();
        Assert.Equal("10.1.2.3", written.IPAddress.ToString());
        Assert.Equal("255.255.0.0", written.NetMask.ToString());
        Assert.Equal("10.1.0.1", written.DefaultGateway.ToString());

        device.FactoryReset();
        Assert.Equal(factory.IPAddress, device.ReadConfiguration().IPAddress);
    }

    [Fact]
    public async Task ReprogramWritesTheBootloaderAndAUsbPic()
    {
        var unit = StandInUsb.Plug(0x7005);
        var device = Find();

        await device.Reprogram(ProgrammingTarget.STMBootloader, new ProgressLog(), CancellationToken.None);
        await device.Reprogram(ProgrammingTarget.USB3Pic, new ProgressLog(), CancellationToken.None);

        var versions = device.ReadVersions();
        // Only USB3Pic was reprogrammed, so PIC 2 stays at 0 while PIC 3 reads 11.
        Assert.Equal(3, versions.StmBootloader);
        Assert.Equal(0, versions.PicVersions[2]);
        Assert.Equal(11, versions.PicVersions[3]);
        Assert.False(unit.InBootloader);

        // The unit has no PIC on Usb4, so the part ID there is not the expected one.
        using var itf = device.CreateInterface(new ProgressLog());
        var hex = new PicHexFile();
        hex.ReadBinary(device.PicCodeImage);
        Assert.Throws<ProgrammingException>(() => itf.ReprogramPic(Pic.Usb4, hex, CancellationToken.None));
    }

    [Theory]
    [InlineData("NX4832T035", false)]
    [InlineData("NX4832F035", true)]
    public async Task DisplayUploadRaisesTheRateAndTheUnitReportsTheNewVersion(string model, bool v2)
    {
        // The model is read only when the unit is built, so the variable is set around Plug and
        // cleared at once, leaving later tests with the default model.
        Environment.SetEnvironmentVariable("STANDIN_DISPLAY_MODEL", model);
        var unit = StandInUsb.Plug(0x7008);
        Environment.SetEnvironmentVariable("STANDIN_DISPLAY_MODEL", null);
        using var itf = Find().CreateInterface(new ProgressLog());

        await new NextionDisplay(itf).Reprogram(imageBytes: null, new ProgressLog(), CancellationToken.None);

        Assert.Contains("Display: bauds=115200", unit.Trace);
        Assert.Contains("Display: whmi-wri 6000,115200,res0", unit.Trace);
        Assert.Equal(v2 ? Resources.MasterCueV7DisplayV2 : Resources.MasterCueV7Display, unit.Display!.Image);
        // The 105 is parsed from the three digits after "DISPVER" in the image the display took.
        Assert.Equal(105, itf.ReadStmVersion().DisplayVersion);
    }

    [Fact]
    public void SendCueSendsTheCuePacket()
    {
        var unit = StandInUsb.Plug(0x7005);

        ((Microcue3)Find()).SendCue(0x12345678, 2, 17);

        // The trace holds request bytes 1 to 8 of the cue packet, hex pairs joined by dashes.
        Assert.Contains("Cue taken: 7C-78-56-34-00-7B-01-02", unit.Trace);
    }

    [Fact]
    public void AnExchangeRetriedAfterAReadTimeoutGetsItsOwnReply()
    {
        var unit = StandInUsb.Plug(0x7008);
        using var itf = Find().CreateInterface(new ProgressLog());
        // The next write is swallowed with no reply, so the first read times out and the exchange
        // must be sent again. The count back at 0 shows that the swallowed request was used up.
        unit.RequestsToIgnore = 1;

        Assert.False(itf.ReadStmVersion().InBootloader);
        Assert.Equal(0, unit.RequestsToIgnore);
    }

    [Fact]
    public async Task AUnitUnpluggedDuringACheckEndsInTortaRoExceptionWithDiagnostics()
    {
        StandInUsb.Plug(0x7005);
        var device = Find();
        var progress = new ProgressLog(text =>
        {
            // The unplug happens as soon as the PIC2 upgrade is announced. After that, open
            // handles no longer match StandInUsb.Unit and fail as not connected, and a new search
            // finds no device.
            if (text.StartsWith("Need to upgrade PIC2"))
                StandInUsb.Unplug();
        });

        var ex = await Assert.ThrowsAsync<TortaRoException>(() => device.CheckForUpgrades(progress, CancellationToken.None));

        Assert.Contains("Found device path", ex.Diagnostics);
        Assert.Contains("DeviceCommsException: Can't find USB device", ex.Diagnostics);
    }
}
