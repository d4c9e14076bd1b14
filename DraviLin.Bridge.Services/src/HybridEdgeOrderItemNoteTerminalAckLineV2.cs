namespace DraviLin.Bridge.Services;

/// <summary>
/// A per-primitive identity is safe metadata; the preserved note remains protected.
/// </summary>
internal sealed record HybridEdgeOrderItemNoteTerminalAckLineV2(
    string OrderItemStableSyncId,
    string? Notes)
{
    /// <summary>
    /// Keeps the item identity and note out of logs; the record's generated ToString would print
    /// both.
    /// </summary>
    public override string ToString() => "HybridEdgeOrderItemNoteTerminalAckLineV2 { Identity = [REDACTED], Notes = [PROTECTED] }}";
}
