/*
 * Immutable records describing a terminal receipt read for a local operational order: each
 * transition links an operation and receipt to its local sequence, command and result hashes and
 * aggregate versions, and the read groups the order view with these transitions, the creation
 * event and payment transitions.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeLocalOperationalTerminalReceiptTransition(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    string CommandType,
    string CommandSha256,
    string ResultSha256,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion);

internal sealed record HybridEdgeLocalOperationalTerminalReceiptOrderCreated(
    HybridEdgeLocalOperationalTerminalReceiptTransition Source,
    DateTimeOffset CreatedAtUtc);

internal sealed record HybridEdgeLocalOperationalTerminalReceiptPaymentTransition(
    HybridEdgeLocalOperationalTerminalReceiptTransition Source,
    string PayloadSha256,
    string CanonicalJson)
{
    /// <summary>
    /// Replaces the record's default ToString, which would print the source transition, payload
    /// hash and canonical JSON, so logging or interpolating this record shows only fixed
    /// placeholders.
    /// </summary>
    public override string ToString()
    {
        return "HybridEdgeLocalOperationalTerminalReceiptPaymentTransition { Source = [REDACTED], Payload = [PROTECTED] }";
    }
}

internal sealed record HybridEdgeLocalOperationalTerminalReceiptRead(
    HybridEdgeLocalOperationalOrderView Order,
    ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptTransition> AggregateTransitions,
    HybridEdgeLocalOperationalTerminalReceiptOrderCreated OrderCreated,
    ImmutableArray<HybridEdgeLocalOperationalTerminalReceiptPaymentTransition> PaymentTransitions);
