namespace DraviLin.Bridge.Services;

// Counts of unsent item entries and compact receipts still held on Edge; cloud continuation
// is allowed only when both are zero.
internal readonly record struct HybridEdgeStockCloudContinuationEvidence(
    long UnsentItemEntries,
    long CompactReceipts)
{
    /// <summary>
    /// A negative count also blocks continuation, because each count must equal zero exactly.
    /// </summary>
    internal bool AllowsCloudContinuation => UnsentItemEntries == 0 && CompactReceipts == 0;
}
