/*
 * Positional record that bundles a revision string with verifier, revocation and optional roster
 * arrays.
 */
using System.Security.Cryptography;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Record equality compares the arrays by reference, and RosterVerifiers is null when omitted.
/// </summary>
public sealed record HybridEdgeOfflineUserVerifierSyncResponseV1
(
    string Revision,
    HybridEdgeOfflineUserNodeVerifierTransportV1[] Verifiers,
    HybridEdgeOfflineUserVerifierRevocationV1[] Revoked,
    HybridEdgeOfflineUserNodeVerifierTransportV1[]? RosterVerifiers = null
);
