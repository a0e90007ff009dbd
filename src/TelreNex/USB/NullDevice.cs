/*
 * Stands in for the absence of a device: all three code images are empty, no configuration form is
 * offered, upgrade checks and reprogramming return already-completed tasks that do nothing, and
 * reading versions gives a default VersionInfo.
 */
namespace TelreNex.USB
{
public class NullDevice : TortaRoDevice
    {
        protected override byte[] ApplicationCodeImage => [];
        protected override byte[] BootloaderCodeImage => [];
        public override bool OfferConfigurationForm => false;
        public override byte[] PicCodeImage => [];

        public override string DeviceName => "No tortaRo Device Connected";

        /// <summary>
        /// Has no setter or initializer, so it stays 0, as does SerialNumberAddress below.
        /// </summary>
        protected override ushort DeviceId { get; }

        protected internal override int SerialNumberAddress { get; }

        public override int EraseSectorCount => 0xa;
        public override int BootloaderLength => 0;
        public override int FlashStartAddress => 0;

        public override Task CheckForUpgrades(IProgress<ProgressReport> progress, CancellationToken ct)
        {
            return Task.FromResult(0);
        }

        public override Task Reprogram(ProgrammingTarget target, IProgress<ProgressReport> barProgress, CancellationToken ct)
        {
            return Task.FromResult(0);
        }

        public override VersionInfo ReadVersions()
        {
            return new VersionInfo();
        }
    }
}
