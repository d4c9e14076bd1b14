/*
 * Carries everything one journal append of a local payment needs: identity and idempotency keys,
 * hashes and canonical bytes, the accepted order write, and the transactional side effect.
 */
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

/// <summary>
/// OriginalOrderRevision stays null until the host stamps it just before appending.
/// </summary>
internal sealed record HybridEdgeLocalCurrentPaymentJournalAppendRequestV1(
    int BusinessId,
    string NodeId,
    string DeviceId,
    string UserId,
    int RoleVersion,
    string OperationId,
    string IdempotencyKey,
    string CommandType,
    string OrderStableSyncId,
    long ExpectedOrderRevision,
    DateTimeOffset CreatedAtUtc,
    string KernelCanonicalInputSha256,
    string ResultSha256,
    byte[] CanonicalPaymentJsonUtf8,
    LocalCurrentOrderAcceptedWrite AcceptedWrite,
    IHybridEdgeLocalCurrentOrderTransactionalSideEffectV1 TransactionalSideEffect,
    byte[]? CanonicalLocalResultJsonUtf8 = null,
    HybridEdgeOperationalCommandEnvelope? OperationalEnvelope = null,
    long? OriginalOrderRevision = null);
