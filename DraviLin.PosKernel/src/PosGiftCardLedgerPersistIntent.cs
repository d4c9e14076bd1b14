using System;

namespace DraviLin.PosKernel;

/// <summary>
/// Minimal, SQL-independent fields needed by storage to insert a canonical
/// ledger row without asking the caller to supply SQL field names.
/// </summary>
public sealed record PosGiftCardLedgerPersistIntent(
    string SourceOperationId,
    string IdempotencyKey,
    string CommandSha256,
    PosGiftCardOperationKind OperationKind,
    string CardStableSyncId,
    long ExpectedLedgerVersion,
    long ResultingLedgerVersion,
    string ResultingTransactionDigestSha256,
    decimal PreviousBalance,
    decimal ResultingBalance,
    bool ResultingIsActive,
    DateTimeOffset OccurredAtUtc);
