namespace DraviLin.Bridge.Services;

// Carries the earliest time an operation may be retried; the latest recorded
// time wins. Scoped via AsyncLocal so concurrent flush/replay operations cannot
// observe or clobber each other's values.
internal static class HybridEdgeOperationRetryHint
{
    private sealed class Holder
    {
        internal DateTimeOffset? RetryNotBeforeUtc;
    }

    private sealed class Scope : IDisposable
    {
        private readonly Holder previous;

        public Scope(Holder previous)
        {
            this.previous = previous;
        }

        public void Dispose()
        {
            HybridEdgeOperationRetryHint.Current.Value = previous;
        }
    }

    private static readonly AsyncLocal<Holder> Current = new();

    /// <summary>
    /// Each call installs a fresh holder, so a nested operation starts with no hint; disposing
    /// restores the outer holder without merging the inner value into it.
    /// </summary>
    internal static IDisposable Begin()
    {
        var previous = Current.Value;
        Current.Value = new Holder();
        return new Scope(previous);
    }

    internal static void Record(DateTimeOffset? retryNotBeforeUtc)
    {
        var holder = Current.Value;
        // Outside any Begin scope there is no holder, and the hint is dropped silently.
        if (holder is null || retryNotBeforeUtc is not { } candidate)
        {
            return;
        }

        // Keeps the maximum, so a later but earlier-dated rejection never shortens the wait.
        if (holder.RetryNotBeforeUtc is not { } current || candidate > current)
        {
            holder.RetryNotBeforeUtc = candidate;
        }
    }

    /// <summary>
    /// Null both outside a scope and when nothing was recorded.
    /// </summary>
    internal static DateTimeOffset? Read() => Current.Value?.RetryNotBeforeUtc;
}
