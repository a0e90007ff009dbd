/*
 * Drives firmware checks and reprogramming for the i2Rf unit on top of the shared TortaRoDevice
 * logic. That logic uses the image, address and sizing values set at the bottom of the class.
 * CheckForUpgrades reads the STM version over a short-lived interface, then reinstalls the
 * application if the unit is in the bootloader or runs an older version. Reprogram lets a caller
 * flash the application or the bootloader directly. Communication failures are wrapped in a
 * TortaRoException that carries the diagnostics collected in a shared StringBuilder.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using jalviRa;
using jalviRa.Configuration;
using TelreNex.USB;
using TelreNex.Utils;

namespace TelreNex
{
    public class I2RfRx : TortaRoDevice
    {
        private bool _rerunRequiredFlag;

        /// <summary>
        /// False until CheckForUpgrades has read the version.
        /// </summary>
        private bool _offerConfigurationForm;

        protected internal override int SerialNumberAddress => 0x1FFF7800;

        public override bool OfferConfigurationForm => _offerConfigurationForm;

        public override async Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            _rerunRequiredFlag = false;

            var availableStmVersion = GetAvailableSTMVersion();

            var sb = new StringBuilder();
            try
            {
                // Start by querying the version information for the device
                StmVersionInfo stmVersion;
                // The interface is disposed here, before any reprogramming helper opens its own.
                using (var itf = CreateInterface(new Progress<ProgressReport>(), sb))
                {
                    stmVersion = itf.ReadStmVersion();
                }

                // Set before any upgrade runs, so it reflects the version read now rather than the
                // one installed afterwards; for example, 9 gives false and 12 gives true.
                _offerConfigurationForm = stmVersion.ApplicationVersion >= 10;

                // The bootloader case is checked first, so such a unit is reprogrammed whatever
                // ApplicationVersion holds.
                if (stmVersion.InBootloader)
                {
                    ReportProgress(progress, $"Unit is in bootloader: installing app version {availableStmVersion}");
                    await ReprogramStmApplication(progress, ct);
                }
                else if (stmVersion.ApplicationVersion < availableStmVersion)
                {
                    ReportProgress(progress, $"Upgrading app from {stmVersion} to {availableStmVersion}");
                    await ReprogramStmApplication(progress, ct);
                }
                else
                {
                    ReportProgress(progress, $"Main application up-to-date ({stmVersion})");
                }

                if (_rerunRequiredFlag)
                    ReportProgress(progress, "Please repeat the check for updates");
                else
                    ReportProgress(progress, "No upgrades needed");
            }
            catch (Exception ex)
            {
                // The exception text is appended to the same buffer the interface wrote into, so
                // the thrown diagnostics hold both.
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
                    // ReprogramStmApplication calls SwitchToBootloader again; by then the unit is
                    // already in the bootloader, so that second check returns at once.
                    var inBootloader = await SwitchToBootloader(listProgress, ct);
                    if (!inBootloader)
                    {
                        ReportProgress(listProgress, "Couldn't switch to bootloader");
                        return;
                    }
                    ReportProgress(listProgress, "Switched to bootloader...");
                    await ReprogramStmApplication(listProgress, ct);
                    return;

                case ProgrammingTarget.STMBootloader:
                    await ReprogramStmBootloader(listProgress, ct);
                    return;

                default:
                    throw new ArgumentOutOfRangeException(nameof(target), target, null);
            }
        }

        public override VersionInfo ReadVersions()
        {
            return ReadStmVersions();
        }

        protected override byte[] ApplicationCodeImage => Resources.I2Rf;
        protected override byte[] BootloaderCodeImage => Resources.I2RfBootloader;
        /// <summary>
        /// An empty array is returned because no PIC image exists for this unit.
        /// </summary>
        public override byte[] PicCodeImage => new byte[] { };
        public override string DeviceName => "i2Rf";
        protected override ushort DeviceId => 0x7007;
        public override int EraseSectorCount => 10;


        public override int BootloaderLength => 0x10000;
        public override int FlashStartAddress => 0x08000000;
    }
}
