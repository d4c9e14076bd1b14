/*
 * Tracks a per-async-flow withheld flag. Begin opens a fresh flag, Withhold sets it, IsWithheld
 * reads it, and disposing the scope restores the outer flag.
 */
namespace DraviLin.Bridge.Services;

internal static class HybridEdgeOperationNoCommitProof
{
    private static readonly AsyncLocal<Holder?> Current = new();

    internal static IDisposable Begin()
    {
        Holder? previous = Current.Value;
        Current.Value = new Holder();
        return new Scope(previous);
    }

    internal static void Withhold()
    {
        Holder? current = Current.Value;
        // Outside any Begin scope the call does nothing.
        if (current is not null)
        {
            // Setting a field on the shared Holder, rather than replacing Current.Value, lets the
            // caller's scope see a flag set inside awaited callees.
            current.Withheld = true;
        }
    }

    internal static bool IsWithheld => Current.Value?.Withheld ?? false;

    private sealed class Holder
    {
        internal bool Withheld;
    }

    private sealed class Scope(Holder? previous) : IDisposable
    {
        public void Dispose() => Current.Value = previous;
    }
}
