using System;
using System.Collections.Generic;
using TelreNex;

namespace jalviRa.Comms;

/// A set of Cues - no more than one of each type is allowed
/// If a type / ring counter is already set, set will be considered complete
public class CueSet
{
    private readonly List<Cue> _cues = new();

    public CueSet()
    {
    }

    public CueSet(Cue nextCue)
    {
        _cues.Add(nextCue);
    }

    /// <summary>
    /// The age of a set is measured from its first cue. For example, a set whose first cue arrived
    /// 600 ms ago is stale even if later cues arrived only 10 ms ago.
    /// </summary>
    public bool IsStale => _cues.Count > 0 && (DateTime.UtcNow - _cues[0].TimeStamp).TotalMilliseconds >= 600;

    public string CueType => _cues.Count > 0 ? _cues[0].CueType.ToString() : "NONE";

    public DateTime OriginalTime => _cues.Count > 0 ? _cues[0].TimeStamp : default;

    public string HandsetSerial => _cues.Count > 0 ? _cues[0].HandsetSerial.ToString("X6") : "------";

    public string RingCounter => _cues.Count > 0 ? _cues[0].RingCounter.ToString() : "--";

    public IReadOnlyList<Cue> Cues => _cues;

    /// <summary>
    /// The first cue is always accepted. After that, a cue joins only if its type, ring counter and
    /// handset serial all match the first cue. Duplicates from the same receiver are not rejected.
    /// </summary>
    public bool TryAddCue(Cue nextCue)
    {
        if (_cues.Count == 0)
        {
            _cues.Add(nextCue);
            return true; // Successfully added
        }

        // Check if the new cue matches the criteria
        if (_cues[0].CueType != nextCue.CueType ||
            _cues[0].RingCounter != nextCue.RingCounter ||
            _cues[0].HandsetSerial != nextCue.HandsetSerial)
        {
            return false; // Cannot add due to criteria mismatch
        }

        _cues.Add(nextCue);
        return true; // Successfully added
    }
}
