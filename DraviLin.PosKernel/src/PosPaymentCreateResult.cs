/*
 * Immutable positional record holding a payment-creation outcome: a disposition, optional
 * rejection details, SHA-256 hash strings, order versions and amounts, and immutable arrays of
 * intents.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// The generated value equality compares each ImmutableArray member by its underlying array
/// reference, not by element contents.
/// </summary>
public sealed record PosPaymentCreateResult(
    PosPaymentCreateDisposition Disposition,
    string? RejectionCode,
    string? RejectionMessage,
    string CommandSha256,
    string PreStateSha256,
    string ResultSha256,
    string OrderStableSyncId,
    string? PaymentStableSyncId,
    long PreviousOrderVersion,
    long ResultingOrderVersion,
    decimal CapturedAmount,
    decimal ChangeAmount,
    decimal AmountPaid,
    decimal AmountDue,
    string Status,
    ImmutableArray<PosPaymentPersistIntent> PaymentIntents,
    ImmutableArray<PosPaymentCreatedEventIntent> PaymentCreatedEventIntents,
    ImmutableArray<PosCashMovementIntent> CashMovementIntents,
    ImmutableArray<PosSideEffectIntent> SideEffectIntents,
    PosOpenOrderSnapshot? ResultingOrder);
