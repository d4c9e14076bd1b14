/*
 * Writes a new branch authority state from a verified writer grant. It confirms that simple trust
 * is active and that the leader is current at a trusted time. It then builds a grant descriptor
 * and carries the pending counts over from the current state. Finally it hands the state, a
 * source-binding hash and the canonical envelope bytes to the shared validated write path.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeBranchAuthorityStore
{
    internal static readonly TimeSpan DomainIntakeLeaseLifetime = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Uses web defaults with a depth limit of 16 and rejects unmapped members, so a payload with
    /// extra properties fails instead of being silently accepted.
    /// </summary>
    private static readonly JsonSerializerOptions DurableLeaderJsonOptions =
        new(JsonSerializerDefaults.Web)
        {
            MaxDepth = 16,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
        };

    /// <summary>
    /// Every refusal comes back as a Rejected result with a reason code; only a null leader throws.
    /// </summary>
    internal async Task<HybridEdgeBranchAuthorityWriteResult>
        TryWriteFromVerifiedWriterGrantAsync(
            HybridEdgeWriterIdentityV1 leader,
            Guid bridgeTokenId,
            long runtimePolicyRevision,
            string? expectedCurrentStateDigestSha256,
            CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(leader);
        // Refuse unless trust is active. A null _simpleTrust counts as inactive, so there is no exception
        // here.
        if (_simpleTrust?.IsActive != true)
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "writer_grant_parent_requires_simple_trust");
        // This one trusted instant is used for the leader check, the current-state read and the
        // write.
        var trustedNow = await GetTrustedNowAsync(cancellationToken).ConfigureAwait(false);
        if (!_sourceVerifier.IsCurrentVerifiedLeader(leader, trustedNow))
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "verified_bridge_parent_not_current");

        HybridEdgeWriterGrantParentAuthorityV1.Descriptor descriptor;
        try
        {
            descriptor = HybridEdgeWriterGrantParentAuthorityV1.CreateDescriptor(
                leader, bridgeTokenId, runtimePolicyRevision);
        }
        catch (ArgumentException)
        {
            // A descriptor that cannot be built from these inputs is refused rather than thrown.
            return HybridEdgeBranchAuthorityWriteResult.Rejected(
                "writer_grant_parent_inputs_invalid");
        }
        var current = await ReadCurrentForVerifiedBridgeTransitionAsync(
            trustedNow, cancellationToken).ConfigureAwait(false);
        // With no current state, both counts start at zero.
        var state = HybridEdgeWriterGrantParentAuthorityV1.CreateState(
            descriptor,
            current.State?.PendingJournalCount ?? 0,
            current.State?.AckUncertainCount ?? 0);
        var sourceEnvelope = HybridEdgeWriterGrantParentAuthorityV1.GetCanonicalUtf8(descriptor);
        try
        {
            // A caller-supplied expected digest wins; otherwise the digest of the state just read
            // is used.
            return await TryWriteValidatedStateAsync(
                state,
                leader.NodeId,
                expectedCurrentStateDigestSha256 ?? current.State?.StateDigestSha256,
                trustedNow,
                "verified_writer_grant_parent_authority_v1",
                ComputeSourceBindingSha256(
                    "writer-grant", leader,
                    HybridEdgeWriterGrantParentAuthorityV1.ComputeDescriptorSha256(
                        sourceEnvelope)),
                sourceEnvelope,
                allowBridgeWriter: true,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Zeroing only after the awaited write keeps the envelope intact while it is in use,
            // and the finally block clears it even if the write throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(
                sourceEnvelope);
        }
    }

    private sealed record PendingSnapshot(
        string PendingSnapshotSha256,
        int PendingJournalCount,
        int AckUncertainCount,
        int OutboxCount,
        long JournalHighWater);
}
