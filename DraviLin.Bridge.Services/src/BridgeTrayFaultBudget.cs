namespace DraviLin.Bridge.Services;

/// <summary>
/// How many window faults a tray absorbs: a fatal fault never, and at most
/// <see cref="MaximumFaults"/> others within <see cref="Window"/>, so a fault that repeats in a
/// loop ends the tray instead of spinning.
/// </summary>
internal sealed class BridgeTrayFaultBudget
{
    internal const int MaximumFaults = 5;
    internal static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private readonly Queue<DateTime> _recent = new();

    internal bool TryAbsorb(Exception exception, DateTime utcNow)
    {
        ArgumentNullException.ThrowIfNull(exception);
        if (BridgeTrayFaults.IsFatal(exception))
        {
            return false;
        }

        lock (_recent)
        {
            while (_recent.Count > 0 && utcNow - _recent.Peek() >= Window)
            {
                _recent.Dequeue();
            }

            if (_recent.Count >= MaximumFaults)
            {
                return false;
            }

            _recent.Enqueue(utcNow);
            return true;
        }
    }
}
