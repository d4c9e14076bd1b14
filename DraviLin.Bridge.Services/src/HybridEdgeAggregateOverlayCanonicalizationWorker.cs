/*
 * Holds the data that moves through overlay canonical inclusion: a claim record, two refresh key
 * value types with validity checks, a disposable candidate, and the source interface that yields
 * candidates. The candidate takes its scope, hashes and claims at construction and derives a claim
 * vector hash from them then. It also keeps the original dispatch request bytes until Dispose
 * zeroes them, so reads of those bytes only make sense before disposal. Only the source's
 * ReadAsync must be implemented; every refresh member has a default that returns an empty result
 * or does nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.PosKernel;
using DraviLin.Shared;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Positional record, so two claims are equal only when all eight values match; the candidate
/// constructor passes these values to the V2 claim type in a different argument order before
/// hashing.
/// </summary>
internal sealed record HybridEdgeAggregateOverlayCanonicalInclusionClaimV1(
    string AggregateType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    int ClaimOrdinal,
    int BundleSize,
    string KernelResultSha256,
    string CanonicalAckSha256);

/// <summary>
/// Value equality over all three fields lets these keys deduplicate inside the sets that the
/// refresh members of the source interface take and return.
/// </summary>
internal readonly record struct HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1(
    int BusinessId,
    string NodeId,
    string OrderStableSyncId)
{
    /// <summary>
    /// A target is usable only with a positive BusinessId and non-blank strings, so BusinessId 0 or
    /// a NodeId of "   " yields false.
    /// </summary>
    internal bool IsValid =>
        BusinessId > 0
        && !string.IsNullOrWhiteSpace(NodeId)
        && !string.IsNullOrWhiteSpace(OrderStableSyncId);
}

/// <summary>
/// Same checks as a refresh target but without an order id, so one scope stands for a whole
/// business and node pair in recovery reads.
/// </summary>
internal readonly record struct HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1(
    int BusinessId,
    string NodeId)
{
    internal bool IsValid =>
        BusinessId > 0
        && !string.IsNullOrWhiteSpace(NodeId);
}

/// <summary>
/// Owns a byte array that Dispose wipes, so each instance should be disposed once its dispatch
/// request is no longer needed.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 : IDisposable
{
    /// <summary>
    /// Not readonly because Dispose swaps it for an empty array.
    /// </summary>
    private byte[] _originalDispatchRequest;

    /// <summary>
    /// Init-only with an empty default, so a candidate built without effects still has a non-null
    /// dictionary.
    /// </summary>
    internal ImmutableDictionary<string, HybridEdgeInventoryInclusionEffectV1> InventoryEffects { get; init; }
        = ImmutableDictionary<string, HybridEdgeInventoryInclusionEffectV1>.Empty;

    internal HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1(
        long localSequence,
        string operationId,
        int businessId,
        long? branchId,
        string nodeId,
        string localDeviceId,
        string cloudBridgeDeviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        string commandType,
        string idempotencyKeySha256,
        string commandSha256,
        string commandPayloadSha256,
        string kernelInputSha256,
        string kernelResultSha256,
        string primaryAggregateType,
        string primaryAggregateId,
        string originalAttemptId,
        string originalRequestSha256,
        string terminalReceiptId,
        string terminalResultSha256,
        ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionClaimV1> claims,
        byte[] originalDispatchRequest,
        HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1 purpose =
            HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.ActiveOverlayCanonicalization)
    {
        LocalSequence = localSequence;
        OperationId = operationId;
        BusinessId = businessId;
        BranchId = branchId;
        NodeId = nodeId;
        LocalDeviceId = localDeviceId;
        CloudBridgeDeviceId = cloudBridgeDeviceId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        CommandType = commandType;
        IdempotencyKeySha256 = idempotencyKeySha256;
        CommandSha256 = commandSha256;
        CommandPayloadSha256 = commandPayloadSha256;
        KernelInputSha256 = kernelInputSha256;
        KernelResultSha256 = kernelResultSha256;
        PrimaryAggregateType = primaryAggregateType;
        PrimaryAggregateId = primaryAggregateId;
        OriginalAttemptId = originalAttemptId;
        OriginalRequestSha256 = originalRequestSha256;
        TerminalReceiptId = terminalReceiptId;
        TerminalResultSha256 = terminalResultSha256;
        Purpose = purpose;
        Claims = claims;
        // Sorting ordinally by type, then id, makes the hash independent of claim order: claims
        // ("Order","b") and ("Order","a") are hashed as a then b, while Claims keeps the caller's
        // order.
        ClaimVectorSha256 = HybridEdgeAggregateOverlayStoreV2.ComputeClaimVectorSha256(
            claims.OrderBy(static value => value.AggregateType, StringComparer.Ordinal)
                .ThenBy(static value => value.AggregateId, StringComparer.Ordinal)
                .Select(static value => new HybridEdgeAggregateOverlayCanonicalizationClaimV2(
                    value.AggregateType,
                    value.AggregateId,
                    value.KernelResultSha256,
                    value.CanonicalAckSha256,
                    value.ResultingAggregateVersion,
                    value.PreviousAggregateVersion,
                    value.ClaimOrdinal,
                    value.BundleSize))
                .ToImmutableArray());
        // Keeps the caller's array reference rather than a copy, so Dispose later zeroes that same
        // array.
        _originalDispatchRequest = originalDispatchRequest;
    }

    internal long LocalSequence { get; }
    internal string OperationId { get; }
    internal int BusinessId { get; }
    internal long? BranchId { get; }
    internal string NodeId { get; }
    internal string LocalDeviceId { get; }
    internal string CloudBridgeDeviceId { get; }
    internal string UserId { get; }
    internal string UserScopeSha256 { get; }
    internal int RoleVersion { get; }
    internal string CommandType { get; }
    internal string IdempotencyKeySha256 { get; }
    internal string CommandSha256 { get; }
    internal string CommandPayloadSha256 { get; }
    internal string KernelInputSha256 { get; }
    internal string KernelResultSha256 { get; }
    internal string PrimaryAggregateType { get; }
    internal string PrimaryAggregateId { get; }
    internal string OriginalAttemptId { get; }
    internal string OriginalRequestSha256 { get; }
    internal string TerminalReceiptId { get; }
    internal string TerminalResultSha256 { get; }
    internal HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1 Purpose { get; }
    internal string ClaimVectorSha256 { get; }
    /// <summary>
    /// The constructor never sets this, so it stays null unless an object initializer supplies it.
    /// </summary>
    internal string PurchaseEffectSha256 { get; init; }
    internal ImmutableArray<HybridEdgeAggregateOverlayCanonicalInclusionClaimV1> Claims { get; }

    /// <summary>
    /// Hands out a fresh copy so callers cannot change the stored bytes; after Dispose it returns
    /// an empty array.
    /// </summary>
    internal byte[] CopyOriginalDispatchRequest() => _originalDispatchRequest.ToArray();

    /// <summary>
    /// Two candidates share a scope only when all eight fields match, strings ordinally; because of
    /// FixedSha, two identical but malformed user scope hashes still count as different scopes.
    /// </summary>
    internal bool HasSameScope(HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 other)
    {
        return BusinessId == other.BusinessId
            && BranchId == other.BranchId
            && RoleVersion == other.RoleVersion
            && string.Equals(NodeId, other.NodeId, StringComparison.Ordinal)
            && string.Equals(LocalDeviceId, other.LocalDeviceId, StringComparison.Ordinal)
            && string.Equals(CloudBridgeDeviceId, other.CloudBridgeDeviceId, StringComparison.Ordinal)
            && string.Equals(UserId, other.UserId, StringComparison.Ordinal)
            && FixedSha(UserScopeSha256, other.UserScopeSha256);
    }

    /// <summary>
    /// Interlocked.Exchange installs the empty array atomically, so the original buffer is taken
    /// and zeroed at most once even with concurrent or repeated calls.
    /// </summary>
    public void Dispose()
    {
        CryptographicOperations.ZeroMemory(
            Interlocked.Exchange(ref _originalDispatchRequest, Array.Empty<byte>()));
    }

    /// <summary>
    /// Both strings must decode to exactly 32 bytes; for example "abc" has odd length, throws
    /// FormatException and yields false. The comparison runs in fixed time, and the decoded buffers
    /// are zeroed on every path.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        byte[]? leftBytes = null;
        byte[]? rightBytes = null;
        try
        {
            leftBytes = Convert.FromHexString(left);
            rightBytes = Convert.FromHexString(right);
            return leftBytes.Length == 32
                && rightBytes.Length == 32
                && CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            if (leftBytes is not null)
            {
                CryptographicOperations.ZeroMemory(leftBytes);
            }

            if (rightBytes is not null)
            {
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
    }
}

/// <summary>
/// Only ReadAsync lacks a default body; sources that do not support refresh inherit empty reads and
/// no pending refresh work.
/// </summary>
internal interface IHybridEdgeAggregateOverlayCanonicalInclusionCandidateSourceV1
{
    Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadAsync(
        CancellationToken cancellationToken);

    Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>> ReadRefreshAsync(
        CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>(
            [ ]);

    /// <summary>
    /// The default ignores the targets and returns no candidates.
    /// </summary>
    Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>
        ReadRefreshAsync(
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
            CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>(
            [ ]);

    Task<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>
        ReadRefreshRecoveryAsync(
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshRecoveryScopeV1> scopes,
            CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>>(
            [ ]);
    /// <summary>
    /// Returns a new empty set by default, so no target is ever scheduled for retry.
    /// </summary>
    Task<IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>>
        ReadRefreshRetryTargetsAsync(
            IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1> targets,
            CancellationToken cancellationToken) =>
        Task.FromResult<IReadOnlySet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>>(
            new HashSet<HybridEdgeAggregateOverlayCanonicalOrderHeadRefreshTargetV1>());
    /// <summary>
    /// No-op by default, since the defaults keep no cursor.
    /// </summary>
    void ResetRefreshCursor()
    {
    }
    bool HasMoreRefreshCandidates => false;
}
