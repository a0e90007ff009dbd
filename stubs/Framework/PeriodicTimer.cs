// Stand-in for System.Threading.PeriodicTimer, which net48 lacks and no package serves: a timer
// whose ticks are awaited one at a time, on a fixed schedule from its creation.
namespace System.Threading;

public sealed class PeriodicTimer : IDisposable
{
    private readonly TimeSpan _period;
    private readonly CancellationTokenSource _disposed = new CancellationTokenSource();
    private DateTime _nextTickAt;

    public PeriodicTimer(TimeSpan period)
    {
        _period = period;
        _nextTickAt = DateTime.UtcNow + period;
    }

    /// <summary>
    /// True at the next tick; false once the timer is disposed. Ticks missed while the caller was
    /// busy come at once, one per call, as with the framework's timer.
    /// </summary>
    public async Task<bool> WaitForNextTickAsync(CancellationToken cancellationToken = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token);
        var wait = _nextTickAt - DateTime.UtcNow;
        try
        {
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, linked.Token);
        }
        catch (OperationCanceledException) when (_disposed.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        if (_disposed.IsCancellationRequested)
            return false;
        _nextTickAt += _period;
        return true;
    }

    public void Dispose()
    {
        _disposed.Cancel();
    }
}
