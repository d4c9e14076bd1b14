/*
 * Declares the record types the command journal store uses to carry attempt hashes, identity check
 * rows, recoverable cash candidates and payment hash bindings; as records, each compares by value
 * rather than by reference.
 */
using System.Data;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2,
      IHybridEdgeLocalCurrentPaymentJournalV1
{
    private readonly partial record struct ExpiredDispatchClaim;

    /// <summary>
    /// A readonly record struct, so it is copied by value and two attempts are equal when all three
    /// strings match; the inquiry hash is nullable and may be absent.
    /// </summary>
    private readonly record struct AckUncertainAttempt(
        string AttemptId,
        string RequestSha256,
        string? InquiryOriginalRequestSha256);

    /// <summary>
    /// Pairs one operation id with its idempotency key.
    /// </summary>
    private sealed record IdentityPreflightRow(string OperationId, string IdempotencyKey);

    /// <summary>
    /// Internal rather than private, so code elsewhere in the assembly can see these candidates.
    /// </summary>
    internal sealed record RecoverableLocalCurrentCashCandidate(
        string OperationId,
        string ReceiptId,
        int BusinessId,
        string NodeId,
        long LocalSequence,
        long RetryCount,
        string TransportState,
        string LastErrorCode);

    /// <summary>
    /// Two bindings are equal only when both hash strings match exactly, compared ordinally.
    /// </summary>
    private sealed record LocalCurrentPaymentAppendBinding(
        string CommandSha256,
        string CommandPayloadSha256);

    private sealed partial record LocalCurrentPaymentStoredIdentity(
        string SourceKind,
        string ReceiptId,
        long LocalSequence,
        string OperationId,
        string IdempotencyKey,
        string CommandType,
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserId,
        int RoleVersion,
        string AggregateId,
        long ExpectedAggregateVersion,
        string CreatedAtUtc,
        string CommandSha256,
        string CommandPayloadSha256,
        string KernelCanonicalInputHash,
        string DeterministicResultHash,
        byte[]? SourceCommandBlob);
}
