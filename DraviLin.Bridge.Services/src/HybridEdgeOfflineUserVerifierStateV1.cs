/*
 * Immutable records hold a versioned snapshot of offline user verification data: verifiers,
 * suspensions, consumed proof nonces, active sessions, node and roster verifiers, roster leases
 * and a node verifier sync revision. A second record returns a session together with a verifier
 * entry.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Optional arrays left out of construction are default ImmutableArray values, not empty ones;
/// reading their Length or enumerating them throws, so callers must check IsDefault.
/// </summary>
internal sealed record HybridEdgeOfflineUserVerifierStateV1(
    int ContractVersion,
    ImmutableArray<HybridEdgeOfflineUserVerifierEntryV1> Verifiers,
    ImmutableArray<HybridEdgeOfflineUserSuspensionV1> Suspensions,
    ImmutableArray<HybridEdgeOfflineUserConsumedProofNonceV1> ConsumedProofNonces,
    ImmutableArray<HybridEdgeOfflineUserActiveSessionV1> ActiveSessions = default,
    ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> NodeVerifiers = default,
    string? NodeVerifierSyncRevision = null,
    ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1> RosterVerifiers = default,
    ImmutableArray<HybridEdgeOfflineRosterLeaseEntryV1> RosterLeases = default)
{
    /// <summary>
    /// Starting state with contract version 1, every array explicitly empty and no sync revision,
    /// so nothing in it is a default array.
    /// </summary>
    internal static HybridEdgeOfflineUserVerifierStateV1 Empty { get; } = new(
        1,
        ImmutableArray<HybridEdgeOfflineUserVerifierEntryV1>.Empty,
        ImmutableArray<HybridEdgeOfflineUserSuspensionV1>.Empty,
        ImmutableArray<HybridEdgeOfflineUserConsumedProofNonceV1>.Empty,
        ImmutableArray<HybridEdgeOfflineUserActiveSessionV1>.Empty,
        ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1>.Empty,
        null,
        ImmutableArray<HybridEdgeOfflineUserNodeVerifierEntryV1>.Empty,
        ImmutableArray<HybridEdgeOfflineRosterLeaseEntryV1>.Empty);
}

/// <summary>
/// Carries an active session and a verifier entry together as one result.
/// </summary>
internal sealed record HybridEdgeOfflineUserActiveSessionResolutionV1(
    HybridEdgeOfflineUserActiveSessionV1 Session,
    HybridEdgeOfflineUserVerifierEntryV1 Verifier);
