// Stand-in for System.Threading.PeriodicTimer, which net48 lacks and no package serves: a timer
// whose ticks are awaited one at a time, on a fixed schedule from its creation.
namespace System.Threading;

public sealed class PeriodicTimer
{
    private readonly TimeSpan _period;
    private DateTime _nextTickAt;

    public PeriodicTimer(TimeSpan period)
    {
        _period = period;
        _nextTickAt = DateTime.UtcNow + period;
    }

    /// <summary>
    /// True at the next tick. Ticks missed while the caller was busy come at once, one per call, as
    /// with the framework's timer.
    /// </summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        var wait = _nextTickAt - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, cancellationToken);
        _nextTickAt += _period;
        return true;
    }
}
