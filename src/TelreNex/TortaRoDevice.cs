/*
 * Base class holding the shared update, serialisation and configuration logic for the units. Each
 * subclass supplies code images, device id, flash layout and its own CheckForUpgrades, Reprogram
 * and ReadVersions. Every operation builds a fresh TortaRoBootloaderInterface through
 * CreateInterface and disposes it afterwards, so no connection is kept between calls. Application
 * reprogramming first switches the unit into its bootloader and polls until it answers there, then
 * writes the image just past the bootloader region. Bootloader reprogramming instead requires the
 * application to be running.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TelreNex.USB;
using jalviRa.Configuration;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;

namespace TelreNex
{
    public abstract class TortaRoDevice
    {
        protected abstract byte[] ApplicationCodeImage { get; }
        protected abstract byte[] BootloaderCodeImage { get; }
        public abstract byte[] PicCodeImage { get; }
        public abstract string DeviceName { get; }
        protected abstract ushort DeviceId { get; }
        protected internal abstract int SerialNumberAddress { get; }
        public abstract bool OfferConfigurationForm { get; }

        public abstract Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct);

        public abstract int EraseSectorCount { get; }
        public abstract int BootloaderLength { get; }
        public abstract int FlashStartAddress { get; }

        public abstract Task Reprogram(ProgrammingTarget target, IProgress<ProgressReport> barProgress, CancellationToken ct);

        public abstract VersionInfo ReadVersions();

        /// <summary>
        /// Scans the application image for the version marker and returns the version that follows it
        /// </summary>
        public uint GetAvailableSTMVersion()
        {
            var image = ApplicationCodeImage;
            // Steps through 4-byte aligned offsets looking for the 64-bit marker and reads the
            // 32-bit value 8 bytes after it. The Length - 16 bound keeps both reads inside the
            // array. Values use the machine's byte order, and 0 is returned when the marker is
            // absent or the image is 16 bytes or shorter.
            for (var offset = 0; offset < image.Length - 16; offset += 4)
            {
                if (BitConverter.ToUInt64(image, offset) == 0x12436576ABCDEF12UL)
                    return BitConverter.ToUInt32(image, offset + 8);
            }
            return 0;
        }

        protected void ReportProgress(IProgress<ProgressReport> progress, string text)
        {
            progress.Report(new ProgressReport(text));
        }

        protected async Task<bool> SwitchToBootloader(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            var sb = new StringBuilder();
            using (var itf = CreateInterface(progress, sb))
            {
                // A bootloader that is already running returns true without the switch command or
                // any waiting.
                if (itf.IsInBootloader())
                    return true;

                itf.SwitchToStmBootloader();
            }

            // The interface used for the switch is disposed before this one-second pause and the
            // polling below.
            await Task.Delay(1000, ct);

            if (!await TryConnectingToBootloader(sb, ct))
                return false;

            return true;
        }

        /// <summary>
        /// Each attempt opens a new interface, and any exception from opening or querying counts as
        /// a failed attempt, giving at most ten tries about 500 ms apart. Cancellation still ends
        /// the loop: a cancelled delay throws, and the delay in the catch throws again with the
        /// same token.
        /// </summary>
        private async Task<bool> TryConnectingToBootloader(StringBuilder sb, CancellationToken ct)
        {
            // Up to 10 attempts about 500 ms apart.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                try
                {
                    using (var itf = CreateInterface(null, sb))
                    {
                        if (itf.IsInBootloader())
                            return true;
                    }
                    await Task.Delay(500, ct);
                }
                catch (Exception)
                {
                    await Task.Delay(500, ct);
                }
            }
            return false;
        }

        protected async Task ReprogramStmApplication(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            if (!await SwitchToBootloader(progress, ct))
            {
                progress.Report(new ProgressReport("Couldn't switch to bootloader"));
                return;
            }

            var sb = new StringBuilder();
            // EnsureInBootloader rechecks on the worker thread and throws if the unit is no longer
            // in the bootloader.
            await Task.Run(
                () =>
                {
                    EnsureInBootloader();
                    using (var itf = CreateInterface(progress, sb))
                    {
                        // The image goes at the start address plus the bootloader length; with
                        // 0x08000000 and 0x10000, as both subclasses use, that is 0x08010000.
                        itf.ReprogramStm(FlashStartAddress + BootloaderLength, ApplicationCodeImage, BootloaderLength, ct);
                    }
                }, ct);
        }

        protected Task ReprogramStmBootloader(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            var sb = new StringBuilder();
            return Task.Run(
                () =>
                {
                    // Refuses to overwrite the bootloader while the bootloader is running,
                    // reporting the message before throwing.
                    AssertInApplication(progress);
                    using (var itf = CreateInterface(progress, sb))
                    {
                        itf.ReprogramStm(FlashStartAddress, BootloaderCodeImage, 0, ct);
                    }
                }, ct);
        }

        public bool IsConnected(StringBuilder diagnostics)
        {
            using var itf = CreateInterface(new Progress<ProgressReport>(), diagnostics);
            return itf.IsDeviceConnected();
        }

        /// <summary>
        /// This overload discards diagnostics by giving the interface a fresh buffer.
        /// </summary>
        public TortaRoBootloaderInterface CreateInterface(IProgress<ProgressReport> progress)
        {
            return CreateInterface(progress, new StringBuilder());
        }

        public TortaRoBootloaderInterface CreateInterface(IProgress<ProgressReport> progress, StringBuilder diagnostics)
        {
            // Each call builds a new interface with this device's id and erase sector count; the
            // caller owns it and must dispose it.
            return new TortaRoBootloaderInterface(DeviceId, progress, diagnostics) { EraseSectorCount = EraseSectorCount };
        }

        public void ResetDevice()
        {
            using (var itf = CreateInterface(new Progress<ProgressReport>(), new StringBuilder()))
            {
                itf.Reboot();
            }
        }

        public void FactoryReset()
        {
            using (var itf = CreateInterface(new Progress<ProgressReport>(), new StringBuilder()))
            {
                itf.FactoryReset();
            }
        }

        /// <summary>
        /// Reads the device serial number, allocating a new one from the production server if the device has none
        /// </summary>
        public async Task<ulong> EnsureStmIsSerialised(IProgress<ProgressReport> progress)
        {
            var sb = new StringBuilder();
            using (var itf = CreateInterface(progress, sb))
            {
                var serial = itf.ReadSerialNumber(SerialNumberAddress);
                // ulong.MaxValue is treated as an unset serial number.
                if (serial == ulong.MaxValue)
                {
                    progress.Report(new ProgressReport("Setting serial number"));
                    try
                    {
                        var allocated = await FetchNewSerialFromServer();
                        // Server numbers are offset by 0xA00000, so 5 gives 0xA00005.
                        serial = 0xA00000u + allocated;
                    }
                    catch (Exception)
                    {
                        progress.Report(new ProgressReport("Failed to get serial number from server - you cannot continue without a working Internet connection"));
                        // The failure is reported and rethrown, and no serial is written.
                        throw;
                    }
                    itf.WriteSerialNumber(serial, CancellationToken.None);
                }
                else
                {
                    // Printed as hex padded to at least eight digits.
                    progress.Report(new ProgressReport($"Device serial number: 0x{serial:x08}"));
                }
                return serial;
            }
        }

        private async Task<uint> FetchNewSerialFromServer()
        {
            var baseUrl = Environment.GetEnvironmentVariable("TELRENEX_PRODUCTION_URL") ?? "https://production.example/Production/";
            using (var client = new HttpClient())
            {
                // The body is the decimal device id and the name, e.g. 28677,Microcue 3 for
                // 0x7005.
                var body = $"{DeviceId},{DeviceName}";
                var response = await client.PostAsync(baseUrl + "AllocateNewSerial/57000", new StringContent(body));
                // The response body must be a plain unsigned integer; anything else makes
                // uint.Parse throw, which the caller reports and rethrows.
                if (response.IsSuccessStatusCode)
                    return uint.Parse(await response.Content.ReadAsStringAsync());

                throw new Exception("Failed to get serial number from production server: " + response.ReasonPhrase);
            }
        }

        private void EnsureInBootloader()
        {
            using (var itf = CreateInterface(new Progress<ProgressReport>(), new StringBuilder()))
            {
                if (!itf.IsInBootloader())
                    throw new Exception("Device not in bootloader");
            }
        }

        private void AssertInApplication(IProgress<ProgressReport> progress)
        {
            using (var itf = CreateInterface(new Progress<ProgressReport>(), new StringBuilder()))
            {
                if (itf.IsInBootloader())
                {
                    progress.Report(new ProgressReport("Device is running bootloader and should be in application"));
                    throw new Exception("Device is running bootloader and should be in application");
                }
            }
        }

        /// <summary>
        /// Reads only STM details, so PicVersions stays zeroed for subclasses to fill.
        /// </summary>
        protected VersionInfo ReadStmVersions()
        {
            var versions = new VersionInfo();
            using (var itf = CreateInterface(new Progress<ProgressReport>()))
            {
                var stmVersion = itf.ReadStmVersion();
                versions.BootloaderRunning = stmVersion.InBootloader;
                versions.StmApplication = stmVersion.ApplicationVersion;
                versions.StmBootloader = stmVersion.BootloaderVersion;
                versions.DisplayVersion = stmVersion.DisplayVersion;
            }
            return versions;
        }

        /// <summary>
        /// Each 32-bit parameter is passed to the IPAddress long constructor.
        /// </summary>
        public DeviceConfiguration ReadConfiguration()
        {
            using (var itf = CreateInterface(new Progress<ProgressReport>()))
            {
                return new DeviceConfiguration
                {
                    IPAddress = new IPAddress(itf.GetUIntParameter(TlvType.IpAddress)),
                    NetMask = new IPAddress(itf.GetUIntParameter(TlvType.IpMask)),
                    DefaultGateway = new IPAddress(itf.GetUIntParameter(TlvType.IpGateway))
                };
            }
        }

        public void WriteConfiguration(DeviceConfiguration cfg, IProgress<ProgressReport> progress)
        {
            using (var itf = CreateInterface(progress))
            {
                // Writes address, mask and gateway in turn and then reboots the unit, reporting 0%
                // before and 100% after.
                progress.Report(new ProgressReport("Writing configuration") { Percentage = 0 });
                itf.SetParameter(TlvType.IpAddress, cfg.IPAddress.GetAddressBytes());
                itf.SetParameter(TlvType.IpMask, cfg.NetMask.GetAddressBytes());
                itf.SetParameter(TlvType.IpGateway, cfg.DefaultGateway.GetAddressBytes());
                itf.Reboot();
                progress.Report(new ProgressReport("Configuration written") { Percentage = 100 });
            }
        }
    }
}
