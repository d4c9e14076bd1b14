namespace DraviLin.Bridge.Services;

/// <summary>
/// A requested receipt print: the receipt and the canonical JSON of its payment fence.
/// </summary>
internal sealed record HybridEdgeReceiptPrintRequestedSideEffectV1(string ReceiptId, string Fence);
