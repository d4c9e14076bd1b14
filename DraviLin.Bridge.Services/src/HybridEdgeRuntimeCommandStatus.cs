using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One journaled command's status as the local-node command-status routes report it. Status is
/// the journal transport state; ReceiptToken and SyncProjectionReceipt are the Cloud receipt id
/// and watermark once acknowledged; BusinessReceipt is the signed Cloud result body, which is
/// also the receipt a client hands on with ObservedUtc, the acknowledgement time.
/// </summary>
internal sealed record HybridEdgeRuntimeCommandStatus(
    string ReceiptId,
    string OperationType,
    string Status,
    string? SafeMessage,
    DateTimeOffset? NextRetryAtUtc,
    DateTimeOffset? ObservedUtc,
    DateTimeOffset? UpdatedUtc,
    long AttemptCount,
    bool IsTerminal,
    string? ReceiptToken,
    string? SyncProjectionReceipt,
    JsonElement? BusinessReceipt)
{
    internal object? Receipt => BusinessReceipt;
}
