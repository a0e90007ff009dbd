using System;

namespace jalviRa.Comms
{
    // <summary>
    // Represents a cue event with device state and signal information.
    // </summary>
    // <param name="TimeStamp">The time when the cue was registered.</param>
    // <param name="RxSerial">The serial number of the receiver.</param>
    // <param name="HandsetSerial">The serial number of the handset.</param>
    // <param name="Battery">The battery level as reported by the handset.</param>
    // <param name="Rssi">The received signal strength indicator, as reported by the handset.</param>
    // <param name="CueType">The type of cue.</param>
    // <param name="RingCounter">A counter for identifying successive cues.</param>
    public record Cue(DateTime TimeStamp, uint RxSerial, uint HandsetSerial, byte Battery, byte Rssi, TortaRoCueType CueType, int RingCounter)
    {
        /// <summary>
        /// Replaces the record's generated ToString, which lists every member, so the timestamp,
        /// receiver, battery and signal strength are left out.
        /// </summary>
        public override string ToString()
        {
            // X6 prints the handset serial as uppercase hex padded to six digits, so 255 gives
            // 0000FF; serials above 0xFFFFFF print more digits and are not cut.
            return $"{HandsetSerial:X6}: {CueType} ({RingCounter})";

        }
    }
}
