namespace DraviLin.Bridge.Services;

/// <summary>
/// Marks the asynchronous flow of a foreground POS request, so capability lease calls made on its
/// behalf count as foreground demand. The flag flows into awaited calls and ends with the scope.
/// </summary>
internal static class HybridEdgeCapabilityLeaseForeground
{
    private static readonly AsyncLocal<bool> Active = new();

    internal static bool IsActive => Active.Value;

    internal static IDisposable Begin()
    {
        var previous = Active.Value;
        Active.Value = true;
        return new Scope(previous);
    }

    private sealed class Scope(bool previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                Active.Value = previous;
            }
        }
    }
}
