/*
 * Decides whether a point-of-sale payment refund can be composed locally on the Bridge, or whether
 * it must go online, and builds the refund payload when it can. ComposeAsync validates the
 * request, derives an acquisition request from the authenticated lease, and fetches three cached
 * bundles in a fixed order, carrying any principal-lease rotation from one fetch into the next. It
 * then checks the decoded policy and reversal targets against the branch authority snapshot and
 * the observed clock, and may replace the cached target with local ledger evidence. Every failure
 * becomes a RequiresOnline result with a reason code, and acquired bundle bytes are zeroed when
 * the call ends.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>Bridge-side durable local payment-refund authority verifier and canonical intent composer.</summary>
internal sealed class HybridEdgePosPaymentRefundLocalIntentComposer
{
    /// <summary>
    /// The order matters: each acquisition may rotate the principal lease used by the next one. The
    /// bootstrap bundle is acquired and checked like the others, but its payload is not
    /// deserialized here.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes = ImmutableArray.Create("pos-bootstrap-v1", "pos-payment-policy-v1", "pos-payment-reversal-targets-v2");

    private readonly ConfigurationService _configurationService;
    /// <summary>
    /// Any of these optional dependencies may be null. A null clock falls back to system UTC, a
    /// null authority store makes every composition stale, and a null resolver skips the local
    /// ledger.
    /// </summary>
    private readonly IHybridEdgeBundleClockHighWater _clock;
    private readonly ILocalNodeEdgeBundleAcquisition _bundleAcquisition;
    private readonly HybridEdgeBranchAuthorityStore _authorityStore;
    private readonly HybridEdgePosLocalPaymentSourceEvidenceResolverV1 _localSourceResolver;
    private readonly ILogger<HybridEdgePosPaymentRefundLocalIntentComposer> _logger;

    public HybridEdgePosPaymentRefundLocalIntentComposer(
        ConfigurationService configurationService,
        IHybridEdgeBundleClockHighWater? clock = null,
        ILocalNodeEdgeBundleAcquisition? bundleAcquisition = null,
        HybridEdgeBranchAuthorityStore? authorityStore = null,
        HybridEdgePosLocalPaymentSourceEvidenceResolverV1? localSourceResolver = null,
        ILogger<HybridEdgePosPaymentRefundLocalIntentComposer>? logger = null)
    {
        _configurationService = configurationService;
        _clock = clock!;
        _bundleAcquisition = bundleAcquisition!;
        _authorityStore = authorityStore!;
        _localSourceResolver = localSourceResolver!;
        _logger = logger ?? NullLogger<HybridEdgePosPaymentRefundLocalIntentComposer>.Instance;
    }

    /// <summary>
    /// Returns Composed with a payload only when all checks pass. Cancellation is rethrown, and
    /// every other exception maps to local-source-authority-unavailable.
    /// </summary>
    internal async Task<HybridEdgePosPaymentRefundLocalIntentResult> ComposeAsync(
        HybridEdgePosPaymentRefundLocalIntentRequest request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        if (!HasValidRequest(request) || !authenticatedLease.IsValid) return RequiresOnline("local-offline-invalid-request");
        // Ordinal keys; the finally block disposes whatever was collected here, even on early
        // return.
        var artifacts = new Dictionary<string, VerifiedArtifact>(StringComparer.Ordinal);
        try
        {
            // The authority binding and its acquisition request come from the lease through the
            // request factory, as for the order refund; a lease without a usable principal has none.
            var trustedNow = _clock is null ? DateTimeOffset.UtcNow : (await _clock.GetObservedUtcAsync(null, cancellationToken).ConfigureAwait(false)).ToUniversalTime();
            var acquisition = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService).Create(authenticatedLease, null, trustedNow);
            if (!acquisition.IsCreated || acquisition.Binding is null) return RequiresOnline("local-source-authority-unavailable");
            var binding = acquisition.Binding;
            // The request is stamped with the same trusted instant that was used to create the
            // binding.
            var acquisitionRequest = binding.AcquisitionRequest.WithTrustedRequestUtc(trustedNow);
            foreach (var bundleType in RequiredBundleTypes)
            {
                var artifact = await AcquireCachedAsync(bundleType, acquisitionRequest, cancellationToken).ConfigureAwait(false);
                if (artifact is null) return RequiresOnline("local-source-authority-unavailable");
                artifacts[bundleType] = artifact;
                // A rotation from this bundle replaces the principal lease for the next fetch;
                // with no rotation the request is reused unchanged.
                acquisitionRequest = Rotate(acquisitionRequest, artifact.PrincipalLeaseRotation);
            }

            var policyArtifact = artifacts["pos-payment-policy-v1"];
            var authorityArtifact = artifacts["pos-payment-reversal-targets-v2"];
            // Case-sensitive options, so a payload with differently cased property names does not
            // bind to these types.
            var policy = JsonSerializer.Deserialize<PosPaymentPolicyPayloadV1>(policyArtifact.CanonicalPayload, HybridEdgeWireJson.CaseSensitiveOptions);
            var targets = JsonSerializer.Deserialize<PosPaymentReversalTargetsPayloadV2>(authorityArtifact.CanonicalPayload, HybridEdgeWireJson.CaseSensitiveOptions);
            // Between one and one hundred targets are accepted; an empty or larger list is treated
            // as missing authority.
            if (policy is null || targets?.Targets is null || targets.Targets.Length <= 0 || targets.Targets.Length > 100) return RequiresOnline("local-source-authority-unavailable");
            // SingleOrDefault throws when two targets match, and the catch below turns that into
            // local-source-authority-unavailable.
            var source = targets.Targets.SingleOrDefault(target => target.SourcePaymentOperationId == request.PaymentSourceOperationId && target.OrderStableSyncId == request.OrderStableSyncId && target.OrderVersion == request.ExpectedOrderVersion);
            if (source is null || source.OrderVersion != request.ExpectedOrderVersion || source.OrderStableSyncId != request.OrderStableSyncId) return RequiresOnline("local-source-authority-unavailable");

            // The lease and device are bound by the request factory above, as for the order refund;
            // the Bridge must still hold the branch's writer authority for this business, and the
            // targets and policy bundles must come from the same snapshot. Otherwise the result is
            // stale rather than usable.
            var authorityState = _authorityStore is null
                ? null
                : (await _authorityStore.ReadDomainIntakeRuntimeSnapshotAsync(cancellationToken).ConfigureAwait(false)).Authority;
            if (authorityState is null || authorityState.BusinessId != binding.BusinessId || !authorityState.BridgeWriterSelected || targets.SnapshotVersion != policy.SnapshotVersion)
                return RequiresOnline("local-source-authority-stale");
            // The clock is read a second time, so this check uses a fresh observation rather than
            // trustedNow.
            var clock = _clock is null ? DateTimeOffset.UtcNow : await _clock.GetObservedUtcAsync(null, cancellationToken).ConfigureAwait(false);
            // Every bound must hold: lease, both bundle stale-until times and branch authority may
            // be reached but not passed, and the targets' own expiry is exclusive. Evidence must
            // be younger than MaximumLifetime and captured no earlier than the policy was issued.
            if (clock > authenticatedLease.LeaseExpiresAtUtc || clock > policyArtifact.ExpiresAtUtc || clock > authorityArtifact.ExpiresAtUtc || clock > authorityState.AuthorityExpiresAtUtc || clock >= targets.ExpiresAtUtc || clock > source.LedgerEvidence.CapturedAtUtc + PosPaymentReversalTargetsPayloadV2.MaximumLifetime || source.LedgerEvidence.CapturedAtUtc < policyArtifact.IssuedAtUtc)
                return RequiresOnline("local-source-authority-expired");
            // For example, CapturedAmount 40.00 with RefundedAmount 40.00 is reported as fully
            // returned before any payload is built.
            if (source.SourcePaymentAmount <= decimal.Zero || source.RemainingReturnCapacity <= decimal.Zero || source.CapturedAmount <= source.RefundedAmount) return RequiresOnline("local-source-fully-returned");

            var localSource = await ResolveLocalSourceAsync(request, binding, policy, targets, _localSourceResolver, cancellationToken).ConfigureAwait(false);
            // Local ledger evidence, when present, replaces the cached target for the tender check
            // and for building the payload.
            var effectiveSource = localSource ?? source;

            // A duplicated tender SyncId makes SingleOrDefault throw, which also ends as
            // unavailable.
            var policyTender = policy.PaymentTypes.SingleOrDefault(tender => tender.SyncId == effectiveSource.PaymentTypeStableSyncId);
            // Only an active tender whose payments are recorded by hand may be refunded here.
            if (policyTender?.IsActive != true || policyTender.CollectionMode != PosPaymentCollectionModesV1.ManualExternalRecord) return RequiresOnline("local-source-authority-unavailable");
            if (!TryCreatePayload(request, effectiveSource, out var payload) || payload is null) return RequiresOnline("local-source-authority-unavailable");
            return HybridEdgePosPaymentRefundLocalIntentResult.Composed(payload);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception) { return RequiresOnline("local-source-authority-unavailable"); }
        finally
        {
            foreach (var artifact in artifacts.Values) artifact.Dispose();
        }
    }

    /// <summary>
    /// Returns null on an unavailable result, on a failed extraction, or on any non-fatal
    /// acquisition exception; the caller treats null as missing authority.
    /// </summary>
    private async Task<VerifiedArtifact?> AcquireCachedAsync(string bundleType, HybridEdgeBundleAcquisitionRequest request, CancellationToken cancellationToken)
    {
        HybridEdgeBundleAcquisitionResult result;
        try { result = await _bundleAcquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception expected) when (expected is not (OutOfMemoryException or StackOverflowException or AccessViolationException)) { return null; }
        var payload = Array.Empty<byte>();
        // Whatever bytes extraction produced are wiped before the failure is reported.
        if (!result.IsAvailable || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(result, request, bundleType, out var envelope, out payload) || envelope is null) { CryptographicOperations.ZeroMemory(payload); return null; }
        // The manifest's StaleUntilUtc becomes the artifact's ExpiresAtUtc for the expiry checks
        // in ComposeAsync.
        return new VerifiedArtifact(payload, envelope.PayloadSha256, envelope.Manifest.IssuedAtUtc, envelope.Manifest.StaleUntilUtc, result.PrincipalLeaseRotation);
    }

    /// <summary>Try the node's local append-only ledger first; return null so the caller falls back to cached targets.</summary>
    private static async Task<PosPaymentReversalTargetV2?> ResolveLocalSourceAsync(HybridEdgePosPaymentRefundLocalIntentRequest request, HybridEdgeBundleAcquisitionAuthorityBinding binding, PosPaymentPolicyPayloadV1 policy, PosPaymentReversalTargetsPayloadV2 targets, HybridEdgePosLocalPaymentSourceEvidenceResolverV1? resolver, CancellationToken cancellationToken)
    {
        if (resolver is null) return null;
        // No expected tender is passed and the latest active version is not required; ComposeAsync
        // checks the tender against the policy afterwards.
        var evidence = await resolver.ResolveAsync(binding.BusinessId, binding.NodeId, request.OrderStableSyncId, request.PaymentSourceOperationId, request.ExpectedOrderVersion, policy, expectedPaymentTypeStableSyncId: null, targets, cancellationToken, requireLatestActiveVersion: false).ConfigureAwait(false);
        // Reversed or exhausted local evidence blocks the refund outright. The caller's catch
        // turns the exception into an online-required result.
        if (evidence is null) return null;
        // When evidence exists, it is either usable or fatal, so the refund never falls back to
        // the cached target.
        if (evidence.IsReversed || evidence.RemainingReturnCapacity <= decimal.Zero) throw new InvalidOperationException("Local payment source has no remaining return capacity.");
        return evidence.CreateReversalTarget();
    }

    /// <summary>
    /// Only the rotation token is applied; every other field of the request stays as it was.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest Rotate(HybridEdgeBundleAcquisitionRequest current, HybridEdgePrincipalLeaseRotation? rotation) => rotation is null ? current : current.WithPrincipalLease(rotation.Token);

    private static bool TryCreatePayload(HybridEdgePosPaymentRefundLocalIntentRequest request, PosPaymentReversalTargetV2 source, out HybridEdgePosPaymentRefundPayloadV1? payload)
    {
        payload = null;
        var ledger = source.LedgerEvidence;
        // Example: CapturedAmount 50.00 and RefundedAmount 20.00 give maximum 30.00; a null
        // RequestedAmount then refunds 30.00; Amount 55.00 gives tipExcluded 5.00.
        var reason = NormalizeReason(request.Reason); var maximum = Money(source.CapturedAmount - source.RefundedAmount); var amount = request.RequestedAmount ?? maximum; var tipExcluded = Money(source.Amount - source.CapturedAmount);
        // Any single failed condition rejects the source: the amount over the remaining maximum, a
        // tender that is not a completed manual external record, customer-account or provider
        // ledgers, unverified ledger truth, or ledger totals that do not reconcile to
        // NetCollected.
        if (reason is null || amount > maximum || !source.IsCollectingTender || source.IsReversed || source.TenderStatus != "Completed" || source.CollectionMode != "manual-external-record" || source.HasCampaignDiscount || ledger.HasCustomerAccountLedger || ledger.HasProviderLedger || !ledger.IsLedgerTruthVerified || ledger.TotalCaptured <= decimal.Zero || ledger.TotalReturned < decimal.Zero || ledger.TotalReturned > ledger.TotalCaptured || ledger.NetCollected != Money(ledger.TotalCaptured - ledger.TotalReturned) || source.CapturedAmount <= decimal.Zero || source.RefundedAmount < decimal.Zero || source.RefundedAmount >= source.CapturedAmount || maximum <= decimal.Zero || tipExcluded < decimal.Zero || HasUnsupportedExclusion(source)) return false;
        var created = new HybridEdgePosPaymentRefundPayloadV1(source.AffectsCashDrawer, source.RefundedAmount, request.AuthorizationProofSha256, (HybridEdgePosPaymentRefundCashClaimV1?)null, source.CapturedAmount, tipExcluded, source.Currency, source.OrderVersion, source.PaymentRevision, source.OrderStableSyncId, source.OriginalPaymentReceiptId, source.OriginalPaymentResultSha256, source.SourcePaymentOperationId, source.PaymentTypeStableSyncId, reason, maximum, amount, (HybridEdgeCustomerFinancialMutationV1?)null, true);
        var canonical = Array.Empty<byte>();
        // The canonical bytes are built only to prove the payload serializes, and are wiped right
        // after; an InvalidDataException rejects the payload.
        try { canonical = created.CreateCanonicalPayload(); payload = created; return true; }
        catch (InvalidDataException) { return false; }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>
    /// Returns true on the first code that is not allowed. An empty code list passes.
    /// </summary>
    private static bool HasUnsupportedExclusion(PosPaymentReversalTargetV2 source)
    {
        foreach (var code in source.ExclusionReasonCodes)
        {
            // refund-history is always allowed; gift-card needs RequiresGiftCardLedger, and cash
            // or online-only need AffectsCashDrawer.
            var supported = code == "refund-history" || (source.RequiresGiftCardLedger && code == "gift-card") || (source.AffectsCashDrawer && code is "cash" or "online-only");
            if (!supported) return true;
        }
        return false;
    }

    /// <summary>
    /// ExpectedOrderVersion must lie in 1 to int.MaxValue minus 1. A requested amount is optional,
    /// but when given it must be positive, at most 9,999,999.99 and have no more than two decimals,
    /// so 10.005 is rejected because it rounds to 10.01.
    /// </summary>
    private static bool HasValidRequest(HybridEdgePosPaymentRefundLocalIntentRequest request) => request.PaymentId >= 0 && request.ExpectedOrderVersion is > 0 and < int.MaxValue && IsCanonicalGuid(request.OrderStableSyncId) && IsCanonicalGuid(request.PaymentSourceOperationId) && (request.RequestedAmount is not { } amount || (amount is > 0m and <= 9_999_999.99m && amount == Money(amount))) && NormalizeReason(request.Reason) is not null && IsSha256(request.AuthorizationProofSha256);
    /// <summary>
    /// Whitespace runs collapse to single spaces, so "  damaged \t item " becomes "damaged item".
    /// The result must hold 1 to 500 characters with no control characters, otherwise it is null.
    /// </summary>
    private static string? NormalizeReason(string? value) { var normalized = string.Join(' ', (value ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)); return normalized.Length is > 0 and <= 500 && !normalized.Any(char.IsControl) ? normalized : null; }
    /// <summary>
    /// The value must round-trip exactly through the lowercase hyphenated form, so uppercase or
    /// braced input and the empty Guid are rejected.
    /// </summary>
    private static bool IsCanonicalGuid(string? value) => Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty && value == parsed.ToString("D");
    /// <summary>
    /// Exactly 64 characters, lowercase hex only.
    /// </summary>
    private static bool IsSha256(string? value) => value?.Length == 64 && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Two decimals, with midpoints rounded away from zero: 2.345 becomes 2.35.
    /// </summary>
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    private static HybridEdgePosPaymentRefundLocalIntentResult RequiresOnline(string reason) => HybridEdgePosPaymentRefundLocalIntentResult.RequiresOnline(reason);

    /// <summary>
    /// Holds one bundle's extracted payload bytes with the manifest times and lease rotation.
    /// Disposal wipes the bytes, so CanonicalPayload must be read before the artifact is disposed.
    /// </summary>
    private sealed class VerifiedArtifact : IDisposable
    {
        public VerifiedArtifact(byte[] canonicalPayload, string payloadSha256, DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, HybridEdgePrincipalLeaseRotation? principalLeaseRotation) { CanonicalPayload = canonicalPayload; PayloadSha256 = payloadSha256; IssuedAtUtc = issuedAtUtc; ExpiresAtUtc = expiresAtUtc; PrincipalLeaseRotation = principalLeaseRotation; }
        internal byte[] CanonicalPayload { get; }
        internal string PayloadSha256 { get; }
        internal DateTimeOffset IssuedAtUtc { get; }
        /// <summary>The signed manifest's stale-until: the last instant the bundle may be served.</summary>
        internal DateTimeOffset ExpiresAtUtc { get; }
        internal HybridEdgePrincipalLeaseRotation? PrincipalLeaseRotation { get; }
        public void Dispose() => CryptographicOperations.ZeroMemory(CanonicalPayload);
    }
}
