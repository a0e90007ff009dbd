namespace jalviRa.Comms;

/// <summary>
/// Cue type in the low 4 bits of an RFCUE body's fifth byte.
/// </summary>
public enum TortaRoCueType : byte
{
}
