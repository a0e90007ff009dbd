/*
 * Manages firmware and cue sending for the Microcue 3, which has an STM application plus two USB
 * PICs flashed from one shared PIC image. CheckForUpgrades reads the STM version first. Only when
 * the application is running does it read both PIC versions, reprogram any that are older than the
 * version embedded in the PIC image, and then bring the STM application up to date. Any PIC
 * reprogram sets _rerunRequiredFlag, so the final message asks for another check. Each device
 * operation opens and disposes its own interface, and SendCue builds an eight-byte packet and
 * sends it through one.
 */
using jalviRa;
using jalviRa.Configuration;
using TelreNex.USB;
using TelreNex.Utils;
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TelreNex
{
    public class Microcue3 : TortaRoDevice
    {
        /// <summary>
        /// Reset at the start of each CheckForUpgrades and set only when a PIC was reprogrammed.
        /// </summary>
        private bool _rerunRequiredFlag;

        public override bool OfferConfigurationForm => false;

        public override int BootloaderLength => 0x10000;
        public override int FlashStartAddress => 0x08000000;

        public override async Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            // We may have three sets of firmware - main application and two USB PICs
            _rerunRequiredFlag = false;

            var availableStmVersion = GetAvailableSTMVersion();
            var availablePicVersion = GetAvailablePicVersions();

            var sb = new StringBuilder();
            try
            {
                // Start by querying the version information for the device
                StmVersionInfo stmVersion;

                using (var itf = CreateInterface(new Progress<ProgressReport>(), sb))
                {
                    stmVersion = itf.ReadStmVersion();
                }

                // In the bootloader the PICs are not queried, so only the application is installed
                // on this run; the PICs are checked on a later run with the application running.
                if (stmVersion.InBootloader)
                {
                    ReportProgress(progress, $"Unit is in bootloader: installing app version {availableStmVersion}");
                    await ReprogramStmApplication(progress, ct);
                }
                else
                {
                    // Running in application - can query PIC versions
                    int usb2Version;
                    int usb3Version;

                    // A second interface is opened for the PIC reads because the first was
                    // disposed after reading the STM version.
                    using (var itf = CreateInterface(new Progress<ProgressReport>(), sb))
                    {
                        usb2Version = itf.ReadPicVersion(Pic.Usb2, ct);
                        usb3Version = itf.ReadPicVersion(Pic.Usb3, ct);
                    }

                    // If GetAvailablePicVersions returned 0, this comparison cannot be true for a
                    // non-negative reported version, so no PIC is reprogrammed.
                    if (usb2Version < availablePicVersion)
                    {
                        ReportProgress(progress, $"Need to upgrade PIC2 from {usb2Version} to {availablePicVersion}");
                        await ReprogramPic(Pic.Usb2, ct, progress);
                        _rerunRequiredFlag = true;
                    }
                    else
                    {
                        ReportProgress(progress, $"PIC2 is up-to-date ({usb2Version})");
                    }

                    if (usb3Version < availablePicVersion)
                    {
                        ReportProgress(progress, $"Need to upgrade PIC3 from {usb3Version} to {availablePicVersion}");
                        await ReprogramPic(Pic.Usb3, ct, progress);
                        _rerunRequiredFlag = true;
                    }
                    else
                    {
                        ReportProgress(progress, $"PIC3 is up-to-date ({usb3Version})");
                    }

                    // The STM application is updated after both PICs, so PIC reads and reprograms
                    // happen while the current application is still running.
                    if (stmVersion.ApplicationVersion < availableStmVersion)
                    {
                        ReportProgress(progress, $"Upgrading app from {stmVersion} to {availableStmVersion}");
                        await ReprogramStmApplication(progress, ct);
                    }
                    else
                    {
                        ReportProgress(progress, $"Main application up-to-date ({stmVersion})");
                    }
                }

                if (_rerunRequiredFlag)
                    ReportProgress(progress, "Please repeat the check for updates");
                else
                    ReportProgress(progress, "No upgrades needed");
            }
            catch (Exception ex)
            {
                // Something went wrong - grab the diagnostic buffer and display it
                sb.AppendLine(ex.ToString());
                throw new TortaRoException("There was a problem communicating with the unit - diagnostics are on clipboard", sb);
            }
        }



        public override async Task Reprogram(ProgrammingTarget target, IProgress<ProgressReport> listProgress,
            CancellationToken ct)
        {
            switch (target)
            {
                case ProgrammingTarget.STMApp:
                    var inBootloader = await SwitchToBootloader(listProgress, ct);
                    if (!inBootloader)
                    {
                        ReportProgress(listProgress, "Couldn't switch to bootloader");
                        // Here break ends the switch, so nothing more runs after the failure
                        // message.
                        break;
                    }
                    ReportProgress(listProgress, "Switched to bootloader...");
                    await ReprogramStmApplication(listProgress, ct);
                    break;
                case ProgrammingTarget.STMBootloader:
                    await ReprogramStmBootloader(listProgress, ct);
                    break;
                case ProgrammingTarget.USB2Pic:
                    // Both PIC cases load the same production image and run the blocking reprogram
                    // on a thread-pool thread; the token is passed to ReprogramPic but not to
                    // Task.Run.
                    await Task.Run(
                        () =>
                        {
                            using (var itf = CreateInterface(listProgress))
                            {
                                var hex = new PicHexFile();
                                hex.ReadBinary(Resources.MC3UsbMicro_production);
                                itf.ReprogramPic(Pic.Usb2, hex, ct);
                            }
                        });
                    break;
                case ProgrammingTarget.USB3Pic:
                    await Task.Run(
                        () =>
                        {
                            using (var itf = CreateInterface(listProgress))
                            {
                                var hex = new PicHexFile();
                                hex.ReadBinary(Resources.MC3UsbMicro_production);
                                itf.ReprogramPic(Pic.Usb3, hex, ct);
                            }
                        });
                    break;
                // CommsPic is accepted but does nothing on this unit.
                case ProgrammingTarget.CommsPic:
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(target), target, null);
            }
        }

        public override VersionInfo ReadVersions()
        {
            var versions = ReadStmVersions();
            using (var itf = CreateInterface(new Progress<ProgressReport>()))
            {
                // PIC versions are read only while the application runs; in the bootloader their
                // slots keep the default 0.
                if (!versions.BootloaderRunning)
                {
                    // Slots are indexed by the Pic enum value within the eight-entry array.
                    versions.PicVersions[(int)Pic.Usb2] = itf.ReadPicVersion(Pic.Usb2, CancellationToken.None);
                    versions.PicVersions[(int)Pic.Usb3] = itf.ReadPicVersion(Pic.Usb3, CancellationToken.None);
                }
            }
            return versions;
        }

        private Task ReprogramPic(Pic picId, CancellationToken ct, IProgress<ProgressReport> progress)
        {
            var sb = new StringBuilder();

            // The image is parsed on the calling thread before the work is queued, and the token
            // given to Task.Run stops the work from starting if it is already cancelled.
            var hex = new PicHexFile();
            hex.ReadBinary(Resources.MC3UsbMicro_production);
            return Task.Run(
                () =>
                {
                    using (var itf = CreateInterface(progress, sb))
                    {
                        itf.ReprogramPic(picId, hex, ct);
                    }
                }, ct);
        }

        /// <summary>
        /// Reads the version from the first configuration word of the PIC image and replaces values
        /// above 100 with 0; for example, 42 stays 42 while 0xFFFF becomes 0.
        /// </summary>
        private ushort GetAvailablePicVersions()
        {
            var hex = new PicHexFile();
            hex.ReadBinary(Resources.MC3UsbMicro_production);
            var configWords = hex.GetConfigWords();
            var version = configWords[0];
            return version <= 100 ? version : (ushort)0;
        }

        protected override byte[] ApplicationCodeImage => Resources.MicroCue3A;
        protected override byte[] BootloaderCodeImage => Resources.MicroCueBootloader;
        public override byte[] PicCodeImage => Resources.MC3UsbMicro_production;
        public override string DeviceName => "Microcue 3";
        protected override ushort DeviceId => 0x7005;
        public override int EraseSectorCount => 10;

        public void SendCue(uint handsetId, byte cueType, byte ringCounter)
        {
            // Layout: byte 0 is the command, bytes 1-4 the handset id, byte 5 fixed, byte 6 the
            // ring counter and byte 7 the cue type.
            var pkt = new byte[8];
            pkt[0] = 0x7C;  // Packet with acknowledgement
            // The id is masked to its low 24 bits and written in the machine's byte order via
            // BitConverter; on a little-endian machine 0x12345678 becomes 78 56 34 00 in bytes
            // 1-4.
            BitConverter.GetBytes(handsetId & 0x00FFFFFF).CopyTo(pkt, 1);
            pkt[5] = 0x7B;  // Fixed
            // Only the low four bits are sent, so 0x13 gives 3.
            pkt[6] = (byte)(ringCounter & 0x0F); // 0000 for a new ring sequence
            pkt[7] = cueType;

            using (var itf = CreateInterface(new Progress<ProgressReport>()))
            {
                itf.SendCuePacket(pkt);
            }
        }
        protected internal override int SerialNumberAddress { get; } = 0x1FFF7800;
    }
}
