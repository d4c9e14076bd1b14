/*
 * Pairs a typed POS command with its kernel evidence, decides which command types that pairing
 * accepts, and defines two exceptions whose properties carry the refusal details.
 */
using System;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeCurrentCommandEvaluation(HybridEdgeTypedPosCommandV2 Command, HybridEdgeCommandKernelEvidenceV2 Evidence)
{
    /// <summary>
    /// Exact, case-sensitive match against four command types; any other string, including null,
    /// returns false.
    /// </summary>
    internal static bool Supports(string commandType) =>
        commandType is "kitchen.item-workflow" or "delivery.lifecycle" or "cash-movement.created" or "inventory.stock-mutation";
}

/// <summary>
/// The message is fixed, so callers must read RequiresOnline and Reason for the specifics.
/// </summary>
internal sealed class HybridEdgeCurrentCommandRejectedException(bool requiresOnline, string reason) : Exception("The current local command was not accepted.")
{
    internal bool RequiresOnline { get; } = requiresOnline;
    internal string Reason { get; } = reason;
}

internal sealed class HybridEdgeCurrentStockBaseUnavailableException(HybridEdgeStockCloudContinuationEvidence evidence, HybridEdgeStockAdmissionRefusalCause cause) : Exception("The authoritative stock base is unavailable.")
{
    /// <summary>
    /// The journal's continuation evidence at the time of the refusal.
    /// </summary>
    internal HybridEdgeStockCloudContinuationEvidence Evidence { get; } = evidence;
    internal HybridEdgeStockAdmissionRefusalCause Cause { get; } = cause;
}
