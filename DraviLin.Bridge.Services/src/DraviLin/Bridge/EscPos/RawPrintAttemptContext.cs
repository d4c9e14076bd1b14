namespace DraviLin.Bridge.EscPos;

/// <summary>
/// Marks, for the current async flow, what kind of print attempt a transport call belongs to: a
/// cloud job, or a print an operator asked for by hand.
/// </summary>
internal static class RawPrintAttemptContext
{
    private static readonly AsyncLocal<int> CloudDepth = new();
    private static readonly AsyncLocal<int> ManualDepth = new();

    internal static bool IsCloudJob => CloudDepth.Value > 0;

    internal static bool IsManual => ManualDepth.Value > 0;

    internal static IDisposable BeginCloudJob() => new Scope(CloudDepth);

    internal static IDisposable BeginManual() => new Scope(ManualDepth);

    private sealed class Scope : IDisposable
    {
        private readonly AsyncLocal<int> _depth;
        private int _disposed;

        internal Scope(AsyncLocal<int> depth)
        {
            _depth = depth;
            _depth.Value++;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0 && _depth.Value > 0) _depth.Value--;
        }
    }
}
