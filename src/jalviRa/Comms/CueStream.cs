using System.Collections.Generic;
using TelreNex;

namespace jalviRa.Comms;

/// <summary>
/// Groups cues into sets, one per handset event. It is not synchronised, so AddCue and
/// ExtractCueSets must not run at the same time.
/// </summary>
public class CueStream
{
    private readonly Queue<Cue> _queue = new();
    private CueSet _workingCueSet = new();

    public void AddCue(Cue cue)
    {
        _queue.Enqueue(cue);
    }

    /// If there is a full-set, it will yield it and remove it from the queue
    /// Partial but stale sets will be yielded
    public IEnumerable<CueSet> ExtractCueSets(int receiverCount)
    {
        if (_workingCueSet.IsStale)
        {
            yield return _workingCueSet;
            _workingCueSet = new();
        }

        while (_queue.TryDequeue(out var nextCue))
        {
#pragma warning disable S3267
            if (!_workingCueSet.TryAddCue(nextCue))
            {
                // A mismatching cue closes the current set, even if it is incomplete, and starts a
                // new one.
                yield return _workingCueSet;
                _workingCueSet = new(nextCue);
            }
#pragma warning restore S3267
        }

        // All present and correct
        if (_workingCueSet.Cues.Count >= receiverCount)
        {
            yield return _workingCueSet;
            _workingCueSet = new();
        }
    }
}
