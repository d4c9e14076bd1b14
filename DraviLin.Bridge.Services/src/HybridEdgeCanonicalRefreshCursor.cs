namespace DraviLin.Bridge.Services;

/// <summary>
/// Paging position of the canonical order head refresh scan, kept per scan scope (unfiltered,
/// targeted or recovery). A page that fills its bound moves the scope past its last local
/// sequence; a short page sends the scope back to the start. Not thread-safe: callers lock.
/// </summary>
internal sealed class HybridEdgeCanonicalRefreshCursor
{
    private const string UnfilteredScope = "";
    private readonly Dictionary<string, long> _positions = new(StringComparer.Ordinal);
    private bool _hasMore;

    /// <summary>True when the last completed page of any scope was full.</summary>
    internal bool HasMore => _hasMore;

    /// <summary>The local sequence the next page of this scope starts after; 0 for a new scope.</summary>
    internal long Read(string? scopeKey) =>
        _positions.TryGetValue(scopeKey ?? UnfilteredScope, out var position) ? position : 0L;

    /// <summary>
    /// Records a read page. A full page keeps its last sequence; a short page restarts the scope.
    /// </summary>
    internal void CompletePage(string? scopeKey, long lastLocalSequence, bool hasMore)
    {
        var key = scopeKey ?? UnfilteredScope;
        if (hasMore && lastLocalSequence > 0)
        {
            _positions[key] = lastLocalSequence;
        }
        else
        {
            _positions.Remove(key);
        }
        _hasMore = hasMore && lastLocalSequence > 0;
    }

    /// <summary>After a failed scan every scope starts again from the beginning.</summary>
    internal void ResetFailedScan()
    {
        _positions.Clear();
        _hasMore = false;
    }
}
