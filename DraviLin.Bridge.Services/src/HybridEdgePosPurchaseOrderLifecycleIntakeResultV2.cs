namespace DraviLin.Bridge.Services;

/// <summary>
/// Outcome of a purchase-order lifecycle intake. An accepted result carries the receipt, the local
/// sequence and the result hash; a rejected one carries only its reason.
/// </summary>
internal sealed record HybridEdgePosPurchaseOrderLifecycleIntakeResultV2(
    bool IsAccepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256);
