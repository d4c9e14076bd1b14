/*
 * Two immutable records: one holds a page of local payment history for a business and node, with
 * cursor and coverage flags, and the other holds the write context for a current-order command.
 */
using System.Text.Json.Nodes;
using DraviLin.PosKernel.EdgeAdapter;

namespace DraviLin.Bridge.Services;

internal sealed record LocalPaymentHistoryPage(
    int BusinessId, string NodeId, JsonArray Payments,
    string? NextCursor, bool HasMore, bool CoverageComplete);

internal sealed record HybridEdgeLocalCurrentOrderWriteContextV1(
    int BusinessId, string NodeId, string? OrderStableSyncId,
    string? OperationId, DateTimeOffset CreatedAtUtc,
    long ExpectedRevision, string? ReceiptId, long LocalSequence,
    bool IsExactDuplicate);
