/*
 * Holds the immutable result and value records for a command journal: the outcome of an identity
 * preflight, a candidate for replaying an accepted command, and three tuples that describe payment
 * rebase, fenced payment recovery and expired-money quarantine. Private constructors and named
 * factories tie each outcome kind to the data it carries. The overridden ToString methods print
 * only the outcome kind, so command, evidence and pin contents stay out of any logged text.
 * Nothing here does I/O; the records only carry data between callers.
 */
using System.Collections.Immutable;
using System.Data;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging.Abstractions;
using Serilog;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Only the three factories below can build this record. So NotFound and Conflict always carry an
/// empty pin list, and only ExactIdentityPresent carries pins from the caller.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2IdentityPreflightResult
{
    private HybridEdgeCommandJournalV2IdentityPreflightResult(
        HybridEdgeCommandJournalV2IdentityPreflightDisposition disposition,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins)
    {
        Disposition = disposition;
        // A default ImmutableArray has no backing array, and reading Length or enumerating it
        // throws. Turning it into Empty lets callers read BundlePins without first checking
        // IsDefault.
        BundlePins = bundlePins.IsDefault
            ? ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty
            : ImmutableArray.CreateRange(bundlePins);
    }

    internal HybridEdgeCommandJournalV2IdentityPreflightDisposition Disposition { get; }

    internal ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; }

    internal static HybridEdgeCommandJournalV2IdentityPreflightResult NotFound() =>
        new(HybridEdgeCommandJournalV2IdentityPreflightDisposition.NotFound, ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty);

    internal static HybridEdgeCommandJournalV2IdentityPreflightResult ExactIdentityPresent(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins) =>
        new(HybridEdgeCommandJournalV2IdentityPreflightDisposition.ExactIdentityPresent, bundlePins);

    internal static HybridEdgeCommandJournalV2IdentityPreflightResult Conflict() =>
        new(HybridEdgeCommandJournalV2IdentityPreflightDisposition.Conflict, ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Empty);

    /// <summary>
    /// Replaces the default record ToString, which would list every pin. Only the disposition is
    /// printed, for example "... { Disposition = Conflict, BundlePins = [PROTECTED] }".
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandJournalV2IdentityPreflightResult)} {{ " +
        $"Disposition = {Disposition}, BundlePins = [PROTECTED] }}";
}

/// <summary>
/// Kind decides which members are set. Found sets all three, while Absent and InvalidOrCollision
/// leave Command, KernelEvidence and OperationalEnvelope null. Callers must check Kind before they
/// dereference these members.
/// </summary>
internal sealed record HybridEdgeCommandJournalV2AcceptedReplayCandidate
{
    private HybridEdgeCommandJournalV2AcceptedReplayCandidate(
        HybridEdgeCommandJournalV2AcceptedReplayCandidateKind kind,
        HybridEdgeTypedPosCommandV2? command,
        HybridEdgeCommandKernelEvidenceV2? kernelEvidence,
        HybridEdgeOperationalCommandEnvelope? operationalEnvelope)
    {
        Kind = kind;
        Command = command;
        KernelEvidence = kernelEvidence;
        OperationalEnvelope = operationalEnvelope;
    }

    internal HybridEdgeCommandJournalV2AcceptedReplayCandidateKind Kind { get; }

    internal HybridEdgeTypedPosCommandV2? Command { get; }

    internal HybridEdgeCommandKernelEvidenceV2? KernelEvidence { get; }

    internal HybridEdgeOperationalCommandEnvelope? OperationalEnvelope { get; }

    internal static HybridEdgeCommandJournalV2AcceptedReplayCandidate Absent() =>
        new(HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Absent, null, null, null);

    internal static HybridEdgeCommandJournalV2AcceptedReplayCandidate InvalidOrCollision() =>
        new(
            HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.InvalidOrCollision,
            null,
            null,
            null);

    /// <summary>
    /// The parameters are non-nullable, so a Found candidate is meant to always hold a command, its
    /// kernel evidence and its envelope together.
    /// </summary>
    internal static HybridEdgeCommandJournalV2AcceptedReplayCandidate Found(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope) =>
        new(
            HybridEdgeCommandJournalV2AcceptedReplayCandidateKind.Found,
            command,
            kernelEvidence,
            operationalEnvelope);

    /// <summary>
    /// Masks all three payload members so that logging a candidate shows only its Kind.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandJournalV2AcceptedReplayCandidate)} {{ " +
        $"Kind = {Kind}, Command = [PROTECTED], KernelEvidence = [PROTECTED], " +
        $"OperationalEnvelope = [PROTECTED] }}";
}

/// <summary>Local payment rebase candidate tuple. Pure value type: performs no I/O, no
/// reconcile and no rebase. The request digest is deliberately not part of it.</summary>
internal sealed record HybridEdgeLocalCurrentPaymentRebaseCandidateV1
{
    /// <summary>
    /// The parameter names match the property names, so each assignment needs "this." to reach the
    /// property instead of the parameter. Record equality compares all eight values, so two
    /// candidates are equal only when every field matches.
    /// </summary>
    public HybridEdgeLocalCurrentPaymentRebaseCandidateV1(
        int BusinessId,
        string NodeId,
        string OperationId,
        string ReceiptId,
        long LocalSequence,
        int RetryCount,
        string LastErrorCode,
        int Requeues)
    {
        this.BusinessId = BusinessId;
        this.NodeId = NodeId;
        this.OperationId = OperationId;
        this.ReceiptId = ReceiptId;
        this.LocalSequence = LocalSequence;
        this.RetryCount = RetryCount;
        this.LastErrorCode = LastErrorCode;
        this.Requeues = Requeues;
    }

    public int BusinessId { get; init; }

    public string NodeId { get; init; }

    public string OperationId { get; init; }

    public string ReceiptId { get; init; }

    public long LocalSequence { get; init; }

    public int RetryCount { get; init; }

    /// <summary>Error code only, never free error text.</summary>
    public string LastErrorCode { get; init; }

    public int Requeues { get; init; }

    /// <summary>
    /// The out order matches the constructor order. This allows positional deconstruction, such as
    /// "var (businessId, nodeId, ...) = candidate", in the same order used to build the record.
    /// </summary>
    public void Deconstruct(
        out int BusinessId,
        out string NodeId,
        out string OperationId,
        out string ReceiptId,
        out long LocalSequence,
        out int RetryCount,
        out string LastErrorCode,
        out int Requeues)
    {
        BusinessId = this.BusinessId;
        NodeId = this.NodeId;
        OperationId = this.OperationId;
        ReceiptId = this.ReceiptId;
        LocalSequence = this.LocalSequence;
        RetryCount = this.RetryCount;
        LastErrorCode = this.LastErrorCode;
        Requeues = this.Requeues;
    }
}

/// <summary>Fenced payment recovery tuple: exactly 5 content fields, nothing else.</summary>
internal sealed record HybridEdgeFencedPaymentRecoveryV1(
    string OperationId,
    string ReceiptId,
    long LocalSequence,
    int BusinessId,
    string NodeId);

/// <summary>Expired money quarantine tuple: exactly 5 content fields, nothing else.</summary>
internal sealed record HybridEdgeLocalCurrentExpiredMoneyQuarantineV1
{
    /// <summary>
    /// The field order starts with OperationId, which differs from the rebase candidate, where
    /// BusinessId comes first. Positional construction must follow this order.
    /// </summary>
    public HybridEdgeLocalCurrentExpiredMoneyQuarantineV1(
        string OperationId,
        string OrderStableSyncId,
        string CommandType,
        string LastErrorCode,
        decimal? Amount)
    {
        this.OperationId = OperationId;
        this.OrderStableSyncId = OrderStableSyncId;
        this.CommandType = CommandType;
        this.LastErrorCode = LastErrorCode;
        this.Amount = Amount;
    }

    public string OperationId { get; init; }

    public string OrderStableSyncId { get; init; }

    public string CommandType { get; init; }

    /// <summary>Error code only, never free error text.</summary>
    public string LastErrorCode { get; init; }

    /// <summary>
    /// Null means no amount and is distinct from 0m, both in record equality and when read.
    /// </summary>
    public decimal? Amount { get; init; }

    /// <summary>
    /// Deconstructs in constructor order, so positional patterns line up with the five values
    /// passed at construction.
    /// </summary>
    public void Deconstruct(
        out string OperationId,
        out string OrderStableSyncId,
        out string CommandType,
        out string LastErrorCode,
        out decimal? Amount)
    {
        OperationId = this.OperationId;
        OrderStableSyncId = this.OrderStableSyncId;
        CommandType = this.CommandType;
        LastErrorCode = this.LastErrorCode;
        Amount = this.Amount;
    }
}
