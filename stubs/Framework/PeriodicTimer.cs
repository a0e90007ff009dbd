// Stand-in for System.Threading.PeriodicTimer, which net48 lacks and no package serves: a timer
// whose ticks are awaited one at a time, on a fixed schedule from its creation.
namespace System.Threading;

public sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan _period;
    private DateTime _nextTickAt;
    private bool _disposed;

    public PeriodicTimer(TimeSpan period)
    {
        _period = period;
        _nextTickAt = DateTime.UtcNow + period;
    }

    /// <summary>
    /// True at the next tick, false once disposed. Ticks missed while the caller was busy come at
    /// once, one per call, as with the framework's timer.
    /// </summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        if (_disposed)
            return false;
        var wait = _nextTickAt - DateTime.UtcNow;
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait, cancellationToken);
        _nextTickAt += _period;
        return true;
    }

    public void Dispose() => _disposed = true;
}
