/*
 * Immutable records describe the outcome of a payment reversal: a result holding its disposition,
 * hashes and order versions, plus arrays of persist intents and reversed-payment event intents.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// Links the reversed payment, by its source operation id, to its order and payment type, and
/// carries the order version the reversal produces.
/// </summary>
public sealed record PosPaymentReversalPersistIntent(
    string PaymentSourceOperationId,
    string OrderStableSyncId,
    string PaymentTypeStableSyncId,
    string SourceOperationId,
    string IdempotencyKey,
    decimal Amount,
    string CurrencyCode,
    string Reason,
    string ReversedByUserId,
    DateTimeOffset OccurredAtUtc,
    long ResultingOrderVersion);

public sealed record PosPaymentReversedEventIntent(
    string EventType,
    string PaymentSourceOperationId,
    string OrderStableSyncId,
    string UserId,
    decimal Amount,
    string CurrencyCode,
    DateTimeOffset OccurredAtUtc);

/// <summary>
/// The rejection fields and ResultingOrder may be null, and the two intent arrays cannot be changed
/// in place.
/// </summary>
public sealed record PosPaymentReversalResult(
    PosPaymentReversalDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    ImmutableArray<PosPaymentReversalPersistIntent> ReversalIntents,
    ImmutableArray<PosPaymentReversedEventIntent> PaymentReversedEventIntents,
    PosPaymentReversalOrderResult? ResultingOrder);
