/*
 * Two immutable records carry gift card ledger data: one describes a single transaction, and the
 * other bundles an operation's outcome, hashes, versions and intents.
 */
using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Holds the amount together with the balance and ledger version that follow it.
/// </summary>
public sealed record PosGiftCardTransactionIntent(
    string SourceOperationId,
    string IdempotencyKey,
    string CommandSha256,
    PosGiftCardOperationKind OperationKind,
    string TransactionType,
    string CardStableSyncId,
    decimal Amount,
    string CurrencyCode,
    string OrderStableSyncId,
    string RelatedSourceOperationId,
    decimal ResultingBalance,
    long ResultingLedgerVersion,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// Pairs the previous and resulting ledger versions with command, pre-state and result hashes.
/// </summary>
public sealed record PosGiftCardLedgerResult(
    PosGiftCardLedgerDisposition Disposition,
    string RejectionCode,
    string RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    bool IsIdempotentReplay,
    long PreviousLedgerVersion,
    long ResultingLedgerVersion,
    ImmutableArray<PosGiftCardLedgerPersistIntent> PersistIntents,
    ImmutableArray<PosGiftCardTransactionIntent> TransactionIntents,
    PosGiftCardLedgerCardResult ResultingCard);
