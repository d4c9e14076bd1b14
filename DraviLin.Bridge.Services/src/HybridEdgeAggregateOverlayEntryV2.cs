/*
 * Holds one immutable record of a locally applied aggregate change: its identity, local sequence,
 * version step, digests, transport state and a canonical UTF-8 JSON payload. The payload bytes are
 * copied on the way in and on every read, so no caller shares the stored buffer, and each method
 * that reads it wipes its temporary copy afterwards. Derived properties give identity, order and
 * journal-row views, and decode payment amounts from payment-state payloads. Two With methods
 * return a new entry that adds a terminal acknowledgement or a protected idempotency key, each
 * only once, after checking that the argument matches this entry; everything else carries over
 * unchanged.
 */
namespace DraviLin.Bridge.Services;

using System.Linq;
using Edge.Contracts.Transport;
using System.IO;
using System.Security.Cryptography;

internal sealed class HybridEdgeAggregateOverlayEntryV2
{
    /// <summary>
    /// Private copy of the payload, never handed out directly; an empty array marks the entry as
    /// Opaque.
    /// </summary>
    private readonly byte[] _canonicalPayloadJsonUtf8;
    /// <summary>
    /// Entry point for building an entry: the terminal ACK and the protected idempotency key both
    /// start as null and can only be set later through the With methods; a null payload throws
    /// ArgumentNullException, while an empty one is accepted and makes the entry Opaque.
    /// </summary>
    internal HybridEdgeAggregateOverlayEntryV2(
        string operationId,
        string receiptId,
        long localSequence,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        string commandType,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string commandSha256,
        string resultSha256,
        string payloadKind,
        string payloadSha256,
        string transportState,
        byte[] canonicalPayloadJsonUtf8) : this(
            operationId,
            receiptId,
            localSequence,
            businessId,
            nodeId,
            aggregateType,
            aggregateId,
            commandType,
            previousAggregateVersion,
            resultingAggregateVersion,
            commandSha256,
            resultSha256,
            payloadKind,
            payloadSha256,
            transportState,
            canonicalPayloadJsonUtf8,
            null,
            null)
    {
    }

    /// <summary>
    /// Full constructor used by the With methods to copy every field forward while adding one
    /// binding; it checks no values except that the payload is non-null.
    /// </summary>
    private HybridEdgeAggregateOverlayEntryV2(
        string operationId,
        string receiptId,
        long localSequence,
        int businessId,
        string nodeId,
        string aggregateType,
        string aggregateId,
        string commandType,
        long previousAggregateVersion,
        long resultingAggregateVersion,
        string commandSha256,
        string resultSha256,
        string payloadKind,
        string payloadSha256,
        string transportState,
        byte[] canonicalPayloadJsonUtf8,
        HybridEdgeAggregateOverlayTerminalAckV2? terminalAck,
        string? protectedIdempotencyKey)
    {
        OperationId = operationId;
        ReceiptId = receiptId;
        LocalSequence = localSequence;
        BusinessId = businessId;
        NodeId = nodeId;
        AggregateType = aggregateType;
        AggregateId = aggregateId;
        CommandType = commandType;
        PreviousAggregateVersion = previousAggregateVersion;
        ResultingAggregateVersion = resultingAggregateVersion;
        CommandSha256 = commandSha256;
        ResultSha256 = resultSha256;
        PayloadKind = payloadKind;
        PayloadSha256 = payloadSha256;
        TransportState = transportState;
        TerminalAck = terminalAck;
        ProtectedIdempotencyKey = protectedIdempotencyKey;
        // Copying here keeps the entry independent of the caller's array, which the With methods
        // depend on because they zero their temporary payload right after this constructor
        // returns.
        _canonicalPayloadJsonUtf8 = canonicalPayloadJsonUtf8?.ToArray()
            ?? throw new ArgumentNullException(nameof(canonicalPayloadJsonUtf8));
    }

    internal string OperationId { get; }
    internal string ReceiptId { get; }
    internal long LocalSequence { get; }
    internal int BusinessId { get; }
    internal string NodeId { get; }
    internal string AggregateType { get; }
    internal string AggregateId { get; }
    internal string CommandType { get; }
    internal long PreviousAggregateVersion { get; }
    internal long ResultingAggregateVersion { get; }
    internal string CommandSha256 { get; }
    internal string ResultSha256 { get; }
    internal string PayloadKind { get; }
    internal string PayloadSha256 { get; }
    internal string TransportState { get; }
    internal HybridEdgeAggregateOverlayTerminalAckV2? TerminalAck { get; }
    internal string? ProtectedIdempotencyKey { get; }

    /// <summary>
    /// Returns a fresh copy on each call, so the caller owns it and may wipe it, as
    /// ReadPaymentState and the With methods do.
    /// </summary>
    internal byte[] GetCanonicalPayloadJsonUtf8()
        => _canonicalPayloadJsonUtf8.ToArray();

    /// <summary>
    /// The identity a client sees for this change: the operation and the receipt (client
    /// request) id it was accepted under.
    /// </summary>
    internal (string OperationId, string ClientRequestId) Identity => (OperationId, ReceiptId);

    /// <summary>True when the entry carries no readable payload, only its transport identity.</summary>
    internal bool Opaque => _canonicalPayloadJsonUtf8.Length == 0;

    /// <summary>Transport state of a change not yet handed to Cloud.</summary>
    internal const string PendingStatus = "pending";

    /// <summary>The entry's transport state.</summary>
    internal string Status => TransportState;

    /// <summary>The command type that produced this change.</summary>
    internal string OperationKind => CommandType;

    /// <summary>The aggregate version this change produces.</summary>
    internal long AggregateVersion => ResultingAggregateVersion;

    /// <summary>The order this change belongs to; null for other aggregates.</summary>
    internal string? OrderStableSyncId => AggregateType == "order" ? AggregateId : null;

    /// <summary>Order paid amount after a payment-state change, in minor units.</summary>
    internal long ResultingPaidMinor => ReadPaymentState().OrderPaidAmountMinor;

    /// <summary>Order due amount after a payment-state change, in minor units.</summary>
    internal long ResultingDueMinor => ReadPaymentState().OrderDueAmountMinor;

    /// <summary>Change given after a payment-state change, in minor units.</summary>
    internal long ResultingChangeMinor => ReadPaymentState().OrderChangeAmountMinor;

    /// <summary>
    /// The payment transition a pos-order-payment-state-v1 payload holds; any other payload is
    /// invalid here.
    /// </summary>
    private Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1 ReadPaymentState()
    {
        // The kind must match exactly (ordinal, case-sensitive) and the payload must be non-empty,
        // so ResultingPaidMinor, ResultingDueMinor and ResultingChangeMinor throw
        // InvalidDataException on any other entry, and each of them parses the payload again on
        // every read.
        if (!string.Equals(PayloadKind, "pos-order-payment-state-v1", StringComparison.Ordinal) || Opaque)
            throw new InvalidDataException("The overlay entry carries no payment state.");
        // Parsing works on a throwaway copy so it can be wiped without touching the stored
        // payload.
        var payload = GetCanonicalPayloadJsonUtf8();
        try
        {
            return Edge.Contracts.Transitions.HybridEdgePosPaymentAggregateTransitionV1.Parse(payload);
        }
        finally
        {
            // Runs even when Parse throws, so the copy is cleared on both success and failure.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>The journal row view: source operation and the revision it results in.</summary>
    internal (string SourceOperationId, long ResultAggregateRevision) Row =>
        (OperationId, ResultingAggregateVersion);

    /// <summary>
    /// Returns a new entry with the ACK bound, leaving this one unchanged; a null ACK throws
    /// ArgumentNullException before any other check.
    /// </summary>
    internal HybridEdgeAggregateOverlayEntryV2 WithTerminalAck(
        HybridEdgeAggregateOverlayTerminalAckV2 terminalAck)
    {
        ArgumentNullException.ThrowIfNull(terminalAck);
        // Binding is allowed only once, only for an ACK with the same operation id, and only when
        // the transport state is exactly "acked"; for example, a "pending" entry throws even when
        // the ACK's operation id matches.
        if (TerminalAck is not null
            || !string.Equals(
                terminalAck.OperationId, OperationId, StringComparison.Ordinal)
            || !string.Equals(TransportState, "acked", StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The aggregate overlay terminal ACK binding is invalid.");
        }

        // The constructor copies this buffer again, so zeroing it in the finally block cannot
        // affect the new entry.
        var payload = GetCanonicalPayloadJsonUtf8();
        try
        {
            return new HybridEdgeAggregateOverlayEntryV2(
                OperationId,
                ReceiptId,
                LocalSequence,
                BusinessId,
                NodeId,
                AggregateType,
                AggregateId,
                CommandType,
                PreviousAggregateVersion,
                ResultingAggregateVersion,
                CommandSha256,
                ResultSha256,
                PayloadKind,
                PayloadSha256,
                TransportState,
                payload,
                terminalAck,
                ProtectedIdempotencyKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Binds the command's protected idempotency key after verifying that the
    /// command matches this entry's exact identity and expected version.
    /// </summary>
    internal HybridEdgeAggregateOverlayEntryV2 WithProtectedCommandIdempotencyKey(
        HybridEdgeTypedPosCommandV2 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Every command identity field must equal the entry's, BranchId must be null, and no key
        // may already be bound. The command's expected version must equal the entry's previous
        // version, so an entry moving from 4 to 5 needs a command expecting 4. The key must be
        // non-null and 1 to 128 characters long; a null key fails the pattern.
        if (ProtectedIdempotencyKey is not null
            || !string.Equals(command.OperationId, OperationId, StringComparison.Ordinal)
            || command.BusinessId != BusinessId
            || command.BranchId is not null
            || !string.Equals(command.NodeId, NodeId, StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateType, AggregateType, StringComparison.Ordinal)
            || !string.Equals(
                command.AggregateId, AggregateId, StringComparison.Ordinal)
            || !string.Equals(command.CommandType, CommandType, StringComparison.Ordinal)
            || command.ExpectedAggregateVersion != PreviousAggregateVersion
            || command.IdempotencyKey is not { Length: > 0 and <= 128 })
        {
            throw new InvalidDataException(
                "The protected command identity binding is invalid.");
        }

        var payload = GetCanonicalPayloadJsonUtf8();
        try
        {
            // Passes the existing TerminalAck through, and WithTerminalAck passes the key through
            // likewise, so the two bindings can be added in either order.
            return new HybridEdgeAggregateOverlayEntryV2(
                OperationId,
                ReceiptId,
                LocalSequence,
                BusinessId,
                NodeId,
                AggregateType,
                AggregateId,
                CommandType,
                PreviousAggregateVersion,
                ResultingAggregateVersion,
                CommandSha256,
                ResultSha256,
                PayloadKind,
                PayloadSha256,
                TransportState,
                payload,
                TerminalAck,
                command.IdempotencyKey);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }
}
