using System;

namespace DraviLin.PosKernel;

/// <summary>Receipt of a completed gift-card operation.</summary>
public sealed record PosGiftCardOperationReceiptSnapshot(
    string SourceOperationId,
    string IdempotencyKey,
    string CommandSha256,
    string ResultSha256,
    PosGiftCardLedgerCardResult ResultingCard,
    PosGiftCardOperationKind OperationKind);

/// <summary>Offline fence snapshot with integer epochs.</summary>
public sealed record PosGiftCardOfflineFenceSnapshot(
    string SnapshotSha256,
    string FenceId,
    int BusinessId,
    string CardStableSyncId,
    string NodeId,
    string DeviceId,
    string UserId,
    string PermissionLeaseId,
    long AuthorizationFencingEpoch,
    long FenceEpoch,
    long ExpectedLedgerVersion,
    long MaximumResultingLedgerVersion,
    bool IsExclusive,
    bool IsRevoked,
    DateTimeOffset NotBeforeUtc,
    DateTimeOffset ExpiresAtUtc,
    string TokenSha256);
