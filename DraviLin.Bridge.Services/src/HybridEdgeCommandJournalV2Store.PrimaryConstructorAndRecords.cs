/*
 * Declares the primary constructor and the nested private records of a store class that implements
 * the command dispatch store and current payment journal interfaces. The constructor takes a
 * database path and three optional resolvers, each defaulting to null, so the store can be built
 * from the path alone. The records are private and nested, so only the class's own members can
 * create or read them.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Data;
using System.Numerics;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
#pragma warning disable CA1515, CA1852
namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store(
    string databasePath,
    IHybridEdgeLocalOperationalDependencyResolverV2? localOperationalDependencyResolver = null,
    IHybridEdgeLocalPosOrderFenceResolverV2? localPosOrderFenceResolver = null,
    IHybridEdgeLocalOrderMenuCatalogResolverV2? localOrderMenuCatalogResolver = null)
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    private sealed partial record PaymentPredecessorBinding(
        string OperationId,
        long LocalSequence,
        long ExpectedAggregateVersion,
        string ReceiptId,
        string ResultSha256,
        string CommandType,
        string CloudReceiptId,
        string TransportState);

    /// <summary>
    /// Wraps one AggregateFence, so it can be returned as a single named, immutable result.
    /// </summary>
    private sealed record RejectedCanonicalPosOrderFenceRecovery(AggregateFence EffectivePredecessor);

    /// <summary>
    /// ReasonCode and CanonicalReasonCode default to null, so callers can build a result from only
    /// the flag and failure reason.
    /// </summary>
    private sealed record TerminalRejectionVerification(
        bool IsVerified,
        string? FailureReason,
        string? ReasonCode = null,
        string? CanonicalReasonCode = null);

    /// <summary>
    /// Record equality compares all three strings, so two expectations match only when operation,
    /// receipt and hash all agree.
    /// </summary>
    private sealed record OperationalDependencyExpectation(string OperationId, string ReceiptId, string ResultSha256);
    private sealed record LocalOperationalDependencyResolution(bool Exists, bool IsExact, string? OperationId);
    /// <summary>
    /// ToleratedCausalOperationIds defaults to null, which stays distinct from an empty set.
    /// </summary>
    private sealed record ExpectedOperationalDependencySet(
        bool IsValid,
        IReadOnlySet<string> CausalOperationIds,
        IReadOnlySet<string>? ToleratedCausalOperationIds = null);
    private readonly partial record struct ExpiredDispatchClaim(
        string OperationId,
        string AttemptId,
        string? AttemptState,
        string SendStartedAtUtc,
        string TransportState);
}
