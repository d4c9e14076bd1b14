/*
 * Checks a signed POS inventory authority response against the caller's context, then uses the
 * replay evidence inside it to canonicalize matching inventory operations held in the overlay
 * store. ObserveAsync validates the context and has the bundle verifier check the response body.
 * It then requires the typed payload, the envelope's decoded payload and the verifier's response
 * bytes to match the inputs byte for byte. Replay evidence is matched to operation ids read from
 * the store, one sealed single-claim proof is built per matched operation, and the store's
 * per-operation outcomes are folded into one result. Failures surface as InvalidDataException, and
 * the copied byte buffers are zeroed in a finally block.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosInventoryVerifiedAuthorityObserverV2
{
    /// <summary>
    /// Token passed to the VerificationSeal constructor, which rejects any other reference; because
    /// the field is private, only code inside this class can pass it, so CreateSealedProof is where
    /// seals are issued.
    /// </summary>
    private static readonly object SealAuthority = new();

    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgeBundleVerifier _bundleVerifier;

    public HybridEdgePosInventoryVerifiedAuthorityObserverV2(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeBundleVerifier bundleVerifier)
    {
        _overlayStore = overlayStore
            ?? throw new ArgumentNullException(nameof(overlayStore));
        _bundleVerifier = bundleVerifier
            ?? throw new ArgumentNullException(nameof(bundleVerifier));
    }

    /// <summary>
    /// Returns NoMatch when no store operation id appears in the replay evidence; otherwise it
    /// returns the merged outcome of canonicalizing each matched operation. Context, verification,
    /// payload and evidence problems are thrown as InvalidDataException.
    /// </summary>
    internal async Task<HybridEdgePosInventoryAuthorityObservationOutcomeV2>
        ObserveAsync(
            PosInventoryAuthorityPayloadV1 authority,
            ReadOnlyMemory<byte> canonicalResponseBodyUtf8,
            HybridEdgePosInventoryAuthorityObservationContextV2 context,
            CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(authority);
        ArgumentNullException.ThrowIfNull(context);
        ValidateContext(context);

        // Verification runs at the context's AuthorizationTimeUtc rather than the current clock,
        // and both the fresh and stale limits are the payload's MaximumLifetime.
        HybridEdgeBundleVerification verification =
            _bundleVerifier.VerifyAt(
                canonicalResponseBodyUtf8.Span,
                new HybridEdgeBundleVerificationContext(
                    BundleType:
                        "pos-inventory-authority-v1",
                    BusinessId: context.BusinessId,
                    BranchId: context.BranchId,
                    UserScopeSha256: context.UserScopeSha256,
                    RoleVersion: context.RoleVersion,
                    MaximumFreshLifetime:
                        PosInventoryAuthorityPayloadV1.MaximumLifetime,
                    MaximumStaleLifetime:
                        PosInventoryAuthorityPayloadV1.MaximumLifetime),
                context.AuthorizationTimeUtc);
        EdgeBundleEnvelopeV1? envelope = verification.Envelope;
        // The bundle must be valid, fresh both by the verifier's judgement and by the context,
        // carry a verification time, be business-wide (manifest BranchId null) and have exactly
        // the context's ETag; any one failure rejects the whole authority.
        if (!verification.IsValid
            || verification.Freshness
                != HybridEdgeBundleFreshness.Fresh
            || !verification.VerifiedAtUtc.HasValue
            || envelope is null
            || envelope.Manifest.BranchId is not null
            || context.Freshness != HybridEdgeBundleFreshness.Fresh
            || !string.Equals(
                verification.ETag,
                context.ETag,
                StringComparison.Ordinal))
        {
            throw InvalidAuthority();
        }

        // Declared outside the try so the finally block can zero whichever buffers were allocated
        // before a failure.
        byte[]? decodedPayload = null;
        byte[]? typedPayload = null;
        byte[]? verifiedResponse = null;
        try
        {
            decodedPayload = envelope.DecodeCanonicalPayloadUtf8();
            typedPayload = authority.GetCanonicalJsonUtf8();
            verifiedResponse =
                verification.CanonicalResponseBodyUtf8.ToArray();
            // Ties the typed authority used for matching to the signed bytes: its canonical JSON
            // must equal the envelope's decoded payload, and the verifier's response copy must
            // equal the input body. FixedTimeEquals returns false when lengths differ.
            if (!CryptographicOperations.FixedTimeEquals(
                    typedPayload,
                    decodedPayload)
                || !CryptographicOperations.FixedTimeEquals(
                    verifiedResponse,
                    canonicalResponseBodyUtf8.Span))
            {
                throw InvalidAuthority();
            }

            // The return value is discarded; this call matters only for the exceptions it can
            // raise, which the catch below rewraps when they are of a listed type. A null expected
            // branch matches the business-wide check above.
            HybridEdgeInventoryAuthorityCache.ParseAndValidate(
                decodedPayload,
                context.BusinessId,
                expectedBranchId: null,
                context.NodeId,
                context.DeviceId,
                context.UserStableSyncId,
                context.UserScopeSha256,
                context.RoleVersion);

            // Operation ids come from the store for this business and node; their order decides
            // the order in which operations are canonicalized below.
            IReadOnlyList<string> activeIds =
                await _overlayStore.ReadActiveInventoryOperationIdsAsync(
                    context.BusinessId,
                    context.NodeId,
                    cancellationToken).ConfigureAwait(false);
            // With no active ids, recently canonicalized ids are used instead, so evidence for
            // operations already processed can still be matched.
            if (activeIds.Count == 0)
                activeIds =
                    await _overlayStore
                        .ReadRecentCanonicalizedInventoryOperationIdsAsync(
                            context.BusinessId,
                            context.NodeId,
                            cancellationToken).ConfigureAwait(false);
            if (activeIds.Count == 0)
                return
                    HybridEdgePosInventoryAuthorityObservationOutcomeV2
                        .NoMatch;
            HashSet<string> activeSet = activeIds.ToHashSet(
                StringComparer.Ordinal);

            // Maps each operation id to the single item and evidence entry that names it, counting
            // only ids the store returned.
            var matches = new Dictionary<string, ReplayMatch>(
                StringComparer.Ordinal);
            foreach (PosInventoryAuthorityItemV1 item in authority.Items)
            {
                foreach (
                    PosInventoryAuthorityReplayEvidenceV1 replay
                    in item.ReplayEvidence)
                {
                    if (!activeSet.Contains(
                            replay.OperationStableSyncId))
                        continue;
                    // An operation id may appear in only one replay evidence entry across all
                    // items; a second entry for the same id, even under the same item, rejects the
                    // whole authority. Example: operation "a" listed under items X and Y throws on
                    // Y.
                    if (!matches.TryAdd(
                            replay.OperationStableSyncId,
                            new ReplayMatch(
                                item.ItemStableSyncId,
                                replay)))
                    {
                        throw InvalidAuthority();
                    }
                }
            }
            if (matches.Count == 0)
                return
                    HybridEdgePosInventoryAuthorityObservationOutcomeV2
                        .NoMatch;

            HybridEdgePosInventoryAuthorityObservationOutcomeV2 final =
                HybridEdgePosInventoryAuthorityObservationOutcomeV2.NoMatch;
            // Walks the store's ids, not the matches, so canonicalization follows store order;
            // each proof is awaited before the next is built.
            foreach (string operationId in activeIds)
            {
                if (!matches.TryGetValue(
                        operationId,
                        out ReplayMatch? selected))
                {
                    continue;
                }
                HybridEdgeAggregateOverlayVerifiedOperationV2 proof =
                    CreateSealedProof(
                        authority,
                        envelope,
                        verification,
                        verifiedResponse,
                        context,
                        selected);
                HybridEdgeAggregateOverlayCanonicalizationOutcomeV2 next =
                    await _overlayStore.CanonicalizeVerifiedOperationAsync(
                        proof,
                        cancellationToken).ConfigureAwait(false);
                // Outcomes are folded in order, so the result reflects every operation, not just
                // the last.
                final = Merge(final, next);
            }
            return final;
        }
        catch (Exception ex) when (
            ex is ArgumentException
                or CryptographicException
                or FormatException
                or InvalidOperationException
                or System.Text.Json.JsonException)
        {
            // Keeps the original exception as the inner exception while giving callers one
            // exception type.
            throw InvalidAuthority(ex);
        }
        finally
        {
            // Runs on success, early return and exception alike.
            Zero(decodedPayload);
            Zero(typedPayload);
            Zero(verifiedResponse);
        }
    }

    /// <summary>
    /// Builds the proof for one matched operation. The evidence must report the "Applied"
    /// disposition with a positive ack version, and the SHA-256 of the verified response must equal
    /// the context's GenerationId.
    /// </summary>
    private static HybridEdgeAggregateOverlayVerifiedOperationV2
        CreateSealedProof(
            PosInventoryAuthorityPayloadV1 authority,
            EdgeBundleEnvelopeV1 envelope,
            HybridEdgeBundleVerification verification,
            byte[] canonicalResponse,
            HybridEdgePosInventoryAuthorityObservationContextV2 context,
            ReplayMatch match)
    {
        PosInventoryAuthorityReplayEvidenceV1 replay = match.Replay;
        if (!string.Equals(
                replay.Disposition,
                "Applied",
                StringComparison.Ordinal)
            || replay.CanonicalAckVersion is not > 0)
        {
            throw InvalidAuthority();
        }
        // Lowercase hex, so it can be compared with GenerationId, which ValidateContext already
        // required to be 64 lowercase hex characters.
        string responseSha = Sha(canonicalResponse);
        // The ETag check repeats ValidateContext's rule. Example: GenerationId "3f…" requires ETag
        // "\"3f…\"" with the quotes included.
        if (!FixedSha(responseSha, context.GenerationId)
            || !string.Equals(
                context.ETag,
                $"\"{context.GenerationId}\"",
                StringComparison.Ordinal))
            throw InvalidAuthority();
        // The seal holds exactly one claim, for the item named in the evidence, with the ack
        // version as the resulting aggregate version; it also carries a copy of the response bytes
        // and sets requireSingleClaimBundle.
        return
            HybridEdgeAggregateOverlayVerifiedOperationV2
                .CreateFromVerificationSeal(
                    new VerificationSeal(
                        replay.OperationStableSyncId,
                        context.BusinessId,
                        context.NodeId,
                        "inventory.stock-mutation",
                        replay.IdempotencyKeySha256,
                        replay.CommandSha256,
                        replay.CommandPayloadSha256,
                        replay.KernelInputSha256,
                        ImmutableArray.Create(
                            new HybridEdgeAggregateOverlayCanonicalizationClaimV2(
                                AggregateType: "inventory-item",
                                AggregateId: match.AggregateId,
                                KernelResultSha256: replay.KernelResultSha256,
                                CanonicalAckSha256: replay.CanonicalAckSha256,
                                ResultingAggregateVersion:
                                    replay.CanonicalAckVersion.Value)),
                        envelope.Manifest.BundleType,
                        context.GenerationId,
                        envelope.Manifest.PayloadSha256,
                        responseSha,
                        envelope.Manifest.SigningKeyId,
                        verification.VerifiedAtUtc!.Value,
                        envelope.Manifest.BranchId,
                        context.DeviceId,
                        context.UserStableSyncId,
                        context.UserScopeSha256,
                        context.RoleVersion,
                        envelope.Manifest.ContractVersion,
                        envelope.Manifest.SnapshotVersion,
                        envelope.Manifest.IssuedAtUtc,
                        envelope.Manifest.FreshUntilUtc,
                        envelope.Manifest.StaleUntilUtc,
                        context.ETag,
                        ImmutableArray.CreateRange(
                            canonicalResponse),
                        requireSingleClaimBundle: true,
                        SealAuthority));
    }

    /// <summary>
    /// Ranks outcomes Canonicalized, then UnsupportedClaimBundle, then AlreadyCanonicalized, then
    /// NoMatch, keeping the highest seen. Example: Already, Unsupported, Canonicalized in turn
    /// yields Already, Unsupported, Canonicalized; Canonicalized followed by Unsupported stays
    /// Canonicalized. Any other store outcome leaves the current value unchanged.
    /// </summary>
    private static HybridEdgePosInventoryAuthorityObservationOutcomeV2
        Merge(
            HybridEdgePosInventoryAuthorityObservationOutcomeV2 current,
            HybridEdgeAggregateOverlayCanonicalizationOutcomeV2 next)
    {
        return next switch
        {
            HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.Canonicalized =>
                HybridEdgePosInventoryAuthorityObservationOutcomeV2
                    .Canonicalized,
            HybridEdgeAggregateOverlayCanonicalizationOutcomeV2
                .UnsupportedClaimBundle
                when current
                    != HybridEdgePosInventoryAuthorityObservationOutcomeV2
                        .Canonicalized =>
                HybridEdgePosInventoryAuthorityObservationOutcomeV2
                    .UnsupportedClaimBundle,
            HybridEdgeAggregateOverlayCanonicalizationOutcomeV2
                .AlreadyCanonicalized
                when current
                    == HybridEdgePosInventoryAuthorityObservationOutcomeV2
                        .NoMatch =>
                HybridEdgePosInventoryAuthorityObservationOutcomeV2
                    .AlreadyCanonicalized,
            _ => current
        };
    }

    private static void ValidateContext(
        HybridEdgePosInventoryAuthorityObservationContextV2 context)
    {
        // The context must be business-wide with no branch, have positive ids, non-blank node,
        // device and user, lowercase SHA-256 hex scope and generation, an ETag equal to the quoted
        // generation, Fresh status, and a non-default time with zero offset.
        if (context.BusinessId <= 0
            || context.BranchId is not null
            || context.RoleVersion <= 0
            || string.IsNullOrWhiteSpace(context.NodeId)
            || string.IsNullOrWhiteSpace(context.DeviceId)
            || string.IsNullOrWhiteSpace(context.UserStableSyncId)
            || !IsLowerSha(context.UserScopeSha256)
            || !IsLowerSha(context.GenerationId)
            || !string.Equals(
                context.ETag,
                $"\"{context.GenerationId}\"",
                StringComparison.Ordinal)
            || context.Freshness != HybridEdgeBundleFreshness.Fresh
            || context.AuthorizationTimeUtc == default
            || context.AuthorizationTimeUtc.Offset != TimeSpan.Zero)
        {
            throw InvalidAuthority();
        }
    }

    /// <summary>
    /// Returns the 64-character lowercase hex SHA-256 of the bytes.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value)
        => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();

    /// <summary>
    /// True only for exactly 64 characters of 0-9 and a-f; null fails because the null-conditional
    /// length is not 64.
    /// </summary>
    private static bool IsLowerSha(string? value)
        => value?.Length == 64
            && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Compares two lowercase hashes in fixed time; a malformed input returns false before any
    /// comparison is made.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        if (!IsLowerSha(left) || !IsLowerSha(right)) return false;
        byte[] a = Encoding.ASCII.GetBytes(left);
        byte[] b = Encoding.ASCII.GetBytes(right);
        try { return CryptographicOperations.FixedTimeEquals(a, b); }
        finally
        {
            // The ASCII copies are cleared even when the comparison throws.
            CryptographicOperations.ZeroMemory(a);
            CryptographicOperations.ZeroMemory(b);
        }
    }

    /// <summary>
    /// Accepts null because a buffer may never have been allocated when the failure happened.
    /// </summary>
    private static void Zero(byte[]? value)
    {
        if (value is not null)
            CryptographicOperations.ZeroMemory(value);
    }

    /// <summary>
    /// Every rejection uses the same message, so callers cannot tell which check failed except from
    /// the inner exception.
    /// </summary>
    private static InvalidDataException InvalidAuthority(
        Exception? inner = null)
        => new(
            "The verified inventory authority is invalid.",
            inner);

    /// <summary>
    /// Pairs the authority item's ItemStableSyncId, used as the claim's aggregate id, with the
    /// evidence entry that named the operation.
    /// </summary>
    private sealed record ReplayMatch(
        string AggregateId,
        PosInventoryAuthorityReplayEvidenceV1 Replay);

    /// <summary>
    /// Immutable carrier for everything the overlay store receives about a verified operation and
    /// the authority that proved it.
    /// </summary>
    internal sealed class VerificationSeal
    {
        internal VerificationSeal(
            string operationId,
            int businessId,
            string nodeId,
            string commandType,
            string idempotencyKeySha256,
            string commandSha256,
            string commandPayloadSha256,
            string kernelInputSha256,
            ImmutableArray<
                HybridEdgeAggregateOverlayCanonicalizationClaimV2
            > claims,
            string authorityBundleType,
            string authorityGenerationId,
            string authorityPayloadSha256,
            string authorityResponseSha256,
            string authoritySigningKeyId,
            DateTimeOffset authorityVerifiedAtUtc,
            long? authorityBranchId,
            string authorityDeviceId,
            string authorityUserId,
            string authorityUserScopeSha256,
            int authorityRoleVersion,
            int authorityContractVersion,
            string authoritySnapshotVersion,
            DateTimeOffset authorityIssuedAtUtc,
            DateTimeOffset authorityFreshUntilUtc,
            DateTimeOffset authorityStaleUntilUtc,
            string authorityETag,
            ImmutableArray<byte> canonicalAuthorityResponseUtf8,
            bool requireSingleClaimBundle,
            object authority)
        {
            // Compares by reference, so an object that merely looks equal is rejected; only the
            // private SealAuthority instance passes.
            if (!ReferenceEquals(
                    authority,
                    HybridEdgePosInventoryVerifiedAuthorityObserverV2
                        .SealAuthority))
            {
                throw new InvalidOperationException(
                    "Only the inventory authority verifier may issue a seal.");
            }
            OperationId = operationId;
            BusinessId = businessId;
            NodeId = nodeId;
            CommandType = commandType;
            IdempotencyKeySha256 = idempotencyKeySha256;
            CommandSha256 = commandSha256;
            CommandPayloadSha256 = commandPayloadSha256;
            KernelInputSha256 = kernelInputSha256;
            Claims = claims;
            AuthorityBundleType = authorityBundleType;
            AuthorityGenerationId = authorityGenerationId;
            AuthorityPayloadSha256 = authorityPayloadSha256;
            AuthorityResponseSha256 = authorityResponseSha256;
            AuthoritySigningKeyId = authoritySigningKeyId;
            AuthorityVerifiedAtUtc = authorityVerifiedAtUtc;
            AuthorityBranchId = authorityBranchId;
            AuthorityDeviceId = authorityDeviceId;
            AuthorityUserId = authorityUserId;
            AuthorityUserScopeSha256 = authorityUserScopeSha256;
            AuthorityRoleVersion = authorityRoleVersion;
            AuthorityContractVersion = authorityContractVersion;
            AuthoritySnapshotVersion = authoritySnapshotVersion;
            AuthorityIssuedAtUtc = authorityIssuedAtUtc;
            AuthorityFreshUntilUtc = authorityFreshUntilUtc;
            AuthorityStaleUntilUtc = authorityStaleUntilUtc;
            AuthorityETag = authorityETag;
            CanonicalAuthorityResponseUtf8 = canonicalAuthorityResponseUtf8;
            RequireSingleClaimBundle = requireSingleClaimBundle;
        }

        internal string OperationId { get; }
        internal int BusinessId { get; }
        internal string NodeId { get; }
        internal string CommandType { get; }
        internal string IdempotencyKeySha256 { get; }
        internal string CommandSha256 { get; }
        internal string CommandPayloadSha256 { get; }
        internal string KernelInputSha256 { get; }
        internal ImmutableArray<
            HybridEdgeAggregateOverlayCanonicalizationClaimV2
        > Claims { get; }
        internal string AuthorityBundleType { get; }
        internal string AuthorityGenerationId { get; }
        internal string AuthorityPayloadSha256 { get; }
        internal string AuthorityResponseSha256 { get; }
        internal string AuthoritySigningKeyId { get; }
        internal DateTimeOffset AuthorityVerifiedAtUtc { get; }
        internal long? AuthorityBranchId { get; }
        internal string AuthorityDeviceId { get; }
        internal string AuthorityUserId { get; }
        internal string AuthorityUserScopeSha256 { get; }
        internal int AuthorityRoleVersion { get; }
        internal int AuthorityContractVersion { get; }
        internal string AuthoritySnapshotVersion { get; }
        internal DateTimeOffset AuthorityIssuedAtUtc { get; }
        internal DateTimeOffset AuthorityFreshUntilUtc { get; }
        internal DateTimeOffset AuthorityStaleUntilUtc { get; }
        internal string AuthorityETag { get; }
        internal ImmutableArray<byte> CanonicalAuthorityResponseUtf8
        {
            get;
        }
        internal bool RequireSingleClaimBundle { get; }
    }
}
