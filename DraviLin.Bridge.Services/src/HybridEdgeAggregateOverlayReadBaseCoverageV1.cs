/*
 * Decides whether the read-model bundles cached on this node already reflect every canonical
 * post-state that a set of aggregate claims depends on. CheckAsync first works out which bundle
 * types the claims need. It then loads each one from the cache, verifies its signature and age,
 * and tests every claim against the decoded payloads through per-aggregate version readers, with
 * separate paths for closed merge or item-move targets, purchase postings, cash shifts and
 * order-created handoffs. Canonical order heads supplied by the caller can stand in for cached
 * bundles for the primary order. A failed check yields a Missing result with a reason and bundle
 * types, and decoded payload bytes are zeroed before the check returns.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Proves that locally cached read bases already contain every canonical post-state.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayReadBaseCoverageV1
    : IHybridEdgeAggregateOverlayReadBaseCoverageV1
{
  /// <summary>
  /// Freshness window passed to the verifier for every bundle type.
  /// </summary>
  private static readonly TimeSpan MaximumFreshLifetime = TimeSpan.FromSeconds(60);
  /// <summary>
  /// Stale ceiling for every bundle type except the inventory order lifecycle catalog, which uses
  /// its payload type's own maximum lifetime (see CreateContext).
  /// </summary>
  private static readonly TimeSpan MaximumStaleLifetime = TimeSpan.FromHours(24);
  /// <summary>
  /// Web defaults give camelCase names and case-insensitive property matching. Unmapped members are
  /// rejected, so an unexpected field throws JsonException, which CheckCoreAsync reports as
  /// read_base_payload_invalid.
  /// </summary>
  private static readonly JsonSerializerOptions StrictWebJson = new(JsonSerializerDefaults.Web)
  {
    MaxDepth = 64,
    UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
  };
  /// <summary>
  /// Bundles that must all agree on a newly created order before an order.created command counts as
  /// covered. They are added to the required set together and reported together when the handoff
  /// check fails.
  /// </summary>
  private static readonly IReadOnlySet<string> OrderCreatedHandoffBundleTypes =
      new HashSet<string>(StringComparer.Ordinal)
      {
        "pos-floor-v3",
        "pos-floor-screen-read-v1",
        "pos-payment-open-orders-v1",
      };

  /// <summary>
  /// Source of cached signed bundle artifacts, looked up by scope, bundle type and device.
  /// </summary>
  private readonly IHybridEdgeBundleCacheAccess _cache;
  /// <summary>
  /// Checks each cached artifact's signature and lifetime against a context built per bundle type.
  /// </summary>
  private readonly HybridEdgeBundleVerifier _verifier;
  /// <summary>
  /// Supplies the current time for verification, so tests can control bundle age.
  /// </summary>
  private readonly TimeProvider _timeProvider;

  /// <summary>
  /// All three dependencies are required; a null argument throws here rather than at the first
  /// check.
  /// </summary>
  public HybridEdgeAggregateOverlayReadBaseCoverageV1(
      IHybridEdgeBundleCacheAccess cache,
      HybridEdgeBundleVerifier verifier,
      TimeProvider timeProvider)
  {
    ArgumentNullException.ThrowIfNull(cache);
    ArgumentNullException.ThrowIfNull(verifier);
    ArgumentNullException.ThrowIfNull(timeProvider);
    _cache = cache;
    _verifier = verifier;
    _timeProvider = timeProvider;
  }

  /// <summary>
  /// Returns the core task directly. Because CheckCoreAsync is async, a null scope, null claims or
  /// an empty claim list faults the returned task instead of throwing at the call site.
  /// </summary>
  public Task<HybridEdgeAggregateOverlayReadBaseCoverageResultV1> CheckAsync(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      IReadOnlyList<PosAggregateOverlayCanonicalClaimV1> claims,
      CancellationToken cancellationToken,
      ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads = null,
      DateTimeOffset? inclusionCapturedAtUtc = null)
  {
    return CheckCoreAsync(scope, claims, cancellationToken, canonicalOrderHeads, inclusionCapturedAtUtc);
  }

  /// <summary>
  /// Runs in a fixed order: derive the required bundle types, fetch and verify each one, check
  /// every claim, then check the order-created handoff. The first failing step returns Missing, so
  /// each call reports at most one reason.
  /// </summary>
  private async Task<HybridEdgeAggregateOverlayReadBaseCoverageResultV1> CheckCoreAsync(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      IReadOnlyList<PosAggregateOverlayCanonicalClaimV1> claims,
      CancellationToken cancellationToken,
      ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads,
      DateTimeOffset? inclusionCapturedAtUtc)
  {
    ArgumentNullException.ThrowIfNull(scope);
    ArgumentNullException.ThrowIfNull(claims);
    // An empty claim list throws ArgumentException before the try block, so the catch below never
    // turns it into a Missing result.
    if (claims.Count == 0)
    {
      throw new ArgumentException("Canonical claims are required.", nameof(claims));
    }

    // Null when heads are absent or fail validation; every claim then has to be proven by cached
    // bundles.
    var usableCanonicalOrderHeads = GetUsableCanonicalOrderHeads(canonicalOrderHeads);
    // Claims already proven by a canonical order head need no bundle of their own. The set is
    // ordinal, so two claims naming the same bundle type cause only one fetch.
    var requiredTypes = claims
        .Where(claim => !HasCanonicalOrderHeadCoverage(scope, claim, usableCanonicalOrderHeads))
        .Select(static value => value.RequiredReadBaseBundleType)
        .ToHashSet(StringComparer.Ordinal);
    // True only when at least one claim is covered by an order head and no claim on the primary
    // order is left uncovered. Head coverage applies only to the primary order claim, so this
    // means the primary order is fully proven by heads, and the order-created handoff bundles are
    // then not required.
    var paymentCoveredByOrderHead = claims.Any(claim =>
            HasCanonicalOrderHeadCoverage(scope, claim, usableCanonicalOrderHeads))
        && !claims.Any(claim =>
            string.Equals(scope.PrimaryAggregateType, "order", StringComparison.Ordinal)
            && string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
            && string.Equals(scope.PrimaryAggregateId, claim.AggregateId, StringComparison.Ordinal)
            && !HasCanonicalOrderHeadCoverage(scope, claim, usableCanonicalOrderHeads));
    // Any order claim not proven by a head is also checked against pos-floor-v2 in the claim loop,
    // so that bundle is loaded up front.
    var orderClaimNeedsFloorV2 = claims.Any(claim =>
        string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
        && !HasCanonicalOrderHeadCoverage(scope, claim, usableCanonicalOrderHeads));
    if (orderClaimNeedsFloorV2)
    {
      requiredTypes.Add("pos-floor-v2");
    }

    // Purchase postings are cross-checked against the inventory lifecycle catalog in
    // HasPurchaseCoverage.
    if (claims.Any(claim => claim.AggregateType == "purchase-document"))
    {
      requiredTypes.Add("pos-inventory-order-lifecycle-catalog-v2");
    }

    // Example: an order.created command with no usable heads leaves paymentCoveredByOrderHead
    // false, so all three handoff bundles become required.
    var requiresOrderCreatedHandoff =
        string.Equals(scope.CommandType, "order.created", StringComparison.Ordinal)
        && !paymentCoveredByOrderHead;
    if (requiresOrderCreatedHandoff)
    {
      requiredTypes.UnionWith(OrderCreatedHandoffBundleTypes);
    }

    // Cash-shift claims are also checked against the lifecycle snapshot in
    // HasCashShiftLifecycleSnapshotCoverage.
    if (claims.Any(claim => string.Equals(claim.AggregateType, "cash-shift", StringComparison.Ordinal)))
    {
      requiredTypes.Add("pos-cash-shift-lifecycle-snapshot-v1");
    }

    // Decoded payload arrays owned by this method; the finally block zeroes every array placed
    // here.
    var verifiedPayloads = new Dictionary<string, byte[]>(StringComparer.Ordinal);
    // Device id each artifact was cached under, used where a validator must match the reading
    // device.
    var verifiedArtifactDeviceIds = new Dictionary<string, string>(StringComparer.Ordinal);
    // Issue time of the verified pos-floor-v3 bundle, compared later with inclusionCapturedAtUtc
    // for item-move targets.
    DateTimeOffset? floorV3IssuedAtUtc = null;
    try
    {
      // Ordinal ordering fixes the fetch sequence. The bundle named in the first Missing result is
      // therefore the same on every run, whatever the hash set's internal order.
      foreach (var bundleType in requiredTypes.Order(StringComparer.Ordinal))
      {
        // OperationCanceledException is not in the catch filter, so cancellation reaches the
        // caller, while the finally block still zeroes payloads decoded so far.
        cancellationToken.ThrowIfCancellationRequested();
        // The key is built from the scope for each bundle type, with the business id widened to
        // long.
        var key = new LocalNodeEdgeBundleCacheKey(
            bundleType,
            unchecked((long)scope.BusinessId),
            scope.BranchId,
            scope.UserScopeSha256,
            scope.RoleVersion,
            scope.LocalDeviceId);
        var artifact = await _cache
            .TryGetForCanonicalReconciliationAsync(key, cancellationToken)
            .ConfigureAwait(false);
        // A cache miss for any required type ends the whole check and names that type.
        if (artifact is null)
        {
          return Missing("read_base_missing", bundleType);
        }

        // Verification combines the provider's current time, the time the artifact was verified
        // and the lifetimes from CreateContext.
        var verification = _verifier.VerifyCachedAt(
            artifact.ResponseBody,
            CreateContext(scope, bundleType),
            _timeProvider.GetUtcNow(),
            artifact.VerifiedAtUtc);
        // Both an invalid result and a valid result without an envelope count as a signature or
        // time failure.
        if (!verification.IsValid || verification.Envelope is not { } envelope)
        {
          return Missing("read_base_signature_or_time_invalid", bundleType);
        }

        // Add cannot collide on a key here because requiredTypes is a set.
        verifiedPayloads.Add(bundleType, envelope.DecodeCanonicalPayloadUtf8());
        // When the cached key carries no device id, the scope's local device id is used instead.
        verifiedArtifactDeviceIds.Add(
            bundleType,
            artifact.Key.DeviceId ?? scope.LocalDeviceId);
        // Only the floor v3 issue time is kept; no other manifest is consulted later.
        if (string.Equals(bundleType, "pos-floor-v3", StringComparison.Ordinal))
        {
          floorV3IssuedAtUtc = envelope.Manifest.IssuedAtUtc;
        }
      }

      // Second pass: each claim is tested against the payloads loaded above, and the first failing
      // claim ends the check.
      foreach (var claim in claims)
      {
        cancellationToken.ThrowIfCancellationRequested();
        // Purchase claims take their own path and skip the version, floor and cash-shift checks
        // below.
        if (claim.AggregateType == "purchase-document")
        {
          if (HasPurchaseCoverage(scope, claim, verifiedPayloads, verifiedArtifactDeviceIds))
          {
            continue;
          }

          // A purchase failure names every required type rather than one bundle, because its
          // coverage spans several bundles.
          return HybridEdgeAggregateOverlayReadBaseCoverageResultV1.Missing(
              "purchase_read_base_inclusion_missing",
              requiredTypes);
        }

        // Claims proven by a canonical order head skip every check in this block.
        if (!HasCanonicalOrderHeadCoverage(scope, claim, usableCanonicalOrderHeads))
        {
          // A non-primary order that a merge or item move has closed is proven by its absence from
          // the floor rather than by a version.
          var closedMergeTarget = IsClosedMergeTarget(
              scope,
              claim,
              claims,
              verifiedPayloads,
              verifiedArtifactDeviceIds,
              floorV3IssuedAtUtc,
              inclusionCapturedAtUtc);
          if (!closedMergeTarget)
          {
            // Looks up the claim's own read-base bundle. A type that was not required, such as one
            // whose claim was head-covered, is absent here, and the claim fails as stale.
            if (!verifiedPayloads.TryGetValue(claim.RequiredReadBaseBundleType, out var payload)
                || !verifiedArtifactDeviceIds.TryGetValue(claim.RequiredReadBaseBundleType, out var readBaseDeviceId)
                || !HasCoverage(scope, claim, payload, readBaseDeviceId))
            {
              return Missing("read_base_version_stale", claim.RequiredReadBaseBundleType);
            }
          }

          // Every order claim that reaches here must also appear in pos-floor-v2 at a sufficient
          // version. A closed merge target may instead be absent from an Available order section.
          if (string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
              && (!verifiedPayloads.TryGetValue("pos-floor-v2", out var floorV2Payload)
                  || !HasOrderFloorV2Coverage(scope, claim, floorV2Payload, closedMergeTarget)))
          {
            return Missing("read_base_version_stale", "pos-floor-v2");
          }

          // Cash-shift claims also need the lifecycle snapshot. The cash read payload is passed
          // along so a closed shift can be proven by its close time.
          if (string.Equals(claim.AggregateType, "cash-shift", StringComparison.Ordinal)
              && (!verifiedPayloads.TryGetValue("pos-cash-shift-lifecycle-snapshot-v1", out var cashShiftPayload)
                  || !verifiedArtifactDeviceIds.TryGetValue("pos-cash-shift-lifecycle-snapshot-v1", out var cashShiftDeviceId)
                  || !HasCashShiftLifecycleSnapshotCoverage(
                      scope,
                      claim,
                      cashShiftPayload,
                      cashShiftDeviceId,
                      verifiedPayloads["pos-cash-read-v1"])))
          {
            return Missing("cash_shift_lifecycle_snapshot_version_stale", "pos-cash-shift-lifecycle-snapshot-v1");
          }
        }
      }

      // Checked only after every claim has passed.
      if (requiresOrderCreatedHandoff)
      {
        // Single throws InvalidOperationException when there is no primary order claim with
        // pos-floor-v3 as its read base, or when there is more than one. The catch below turns
        // that into read_base_payload_invalid.
        var orderClaim = claims.Single(
            claim => string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
            && string.Equals(claim.AggregateId, scope.PrimaryAggregateId, StringComparison.Ordinal)
            && string.Equals(claim.RequiredReadBaseBundleType, "pos-floor-v3", StringComparison.Ordinal));
        if (!HasOrderCreatedHandoffCoverage(scope, orderClaim, verifiedPayloads))
        {
          return HybridEdgeAggregateOverlayReadBaseCoverageResultV1.Missing(
              "read_base_order_handoff_incomplete",
              OrderCreatedHandoffBundleTypes);
        }
      }

      // Covered only when every bundle verified, every claim passed and any required handoff
      // matched.
      return HybridEdgeAggregateOverlayReadBaseCoverageResultV1.Covered();
    }
    catch (Exception exception) when (
        exception is ArgumentException
        or InvalidDataException
        or JsonException
        or InvalidOperationException
        or FormatException
        or CryptographicException
        or OverflowException)
    {
      // Parse, validation, LINQ Single and checked-arithmetic failures from any step all become
      // read_base_payload_invalid naming the whole required set. Exception types outside the
      // filter propagate to the caller.
      return HybridEdgeAggregateOverlayReadBaseCoverageResultV1.Missing(
          "read_base_payload_invalid",
          requiredTypes);
    }
    finally
    {
      // Runs on every exit path, including early returns and exceptions, so decoded payload bytes
      // do not outlive the check.
      foreach (var payload in verifiedPayloads.Values)
      {
        CryptographicOperations.ZeroMemory(payload);
      }
    }
  }

  /// <summary>
  /// Builds the verification context for one bundle type.
  /// </summary>
  private static HybridEdgeBundleVerificationContext CreateContext(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string bundleType)
  {
    // Binds the bundle to the scope's business, branch, user scope hash and role version. The
    // lifecycle catalog gets its own maximum stale lifetime, and no shift read authorization is
    // supplied or required.
    return new HybridEdgeBundleVerificationContext(
        BundleType: bundleType,
        BusinessId: scope.BusinessId,
        BranchId: scope.BranchId,
        UserScopeSha256: scope.UserScopeSha256,
        RoleVersion: scope.RoleVersion,
        MaximumFreshLifetime: MaximumFreshLifetime,
        MaximumStaleLifetime: string.Equals(
            bundleType,
            "pos-inventory-order-lifecycle-catalog-v2",
            StringComparison.Ordinal)
            ? PosInventoryOrderLifecycleCatalogPayloadV2.MaximumLifetime
            : MaximumStaleLifetime,
        ShiftReadAuthorization: null,
        RequireCompleteShiftReadAuthorization: false);
  }

  /// <summary>
  /// All-or-nothing filter: it returns the heads only when there are 1 to 32 of them and every one
  /// is well formed and unique, so a single bad head discards the whole set. Example: 33 heads, or
  /// two heads sharing CanonicalOrderId 5, give null, and no claim is then head-covered.
  /// </summary>
  private static ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? GetUsableCanonicalOrderHeads(
      ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads)
  {
    if (canonicalOrderHeads is not { IsDefaultOrEmpty: false } heads || heads.Length > 32)
    {
      return null;
    }

    // Canonical order ids seen so far.
    var ids = new HashSet<int>();
    // Order sync ids seen so far, compared ordinally.
    var syncIds = new HashSet<string>(StringComparer.Ordinal);
    foreach (var head in heads)
    {
      // A head needs a positive canonical id, an order with a canonical lowercase GUID sync id and
      // a positive version. HashSet.Add returning false rejects a repeated id or sync id.
      if (head is null
          || head.CanonicalOrderId <= 0
          || head.Order is null
          || !IsCanonicalGuid(head.Order.SyncId)
          || head.Order.Version <= 0
          || !ids.Add(head.CanonicalOrderId)
          || !syncIds.Add(head.Order.SyncId))
      {
        return null;
      }
    }

    return heads;
  }

  /// <summary>
  /// Head coverage applies only when the scope's primary aggregate is an order and the claim is
  /// that same order; any other claim returns false.
  /// </summary>
  private static bool HasCanonicalOrderHeadCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>? canonicalOrderHeads)
  {
    if (canonicalOrderHeads is not { IsDefaultOrEmpty: false } heads
        || !string.Equals(scope.PrimaryAggregateType, "order", StringComparison.Ordinal)
        || !string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
        || !string.Equals(scope.PrimaryAggregateId, claim.AggregateId, StringComparison.Ordinal))
    {
      return false;
    }

    // Sync ids are unique after GetUsableCanonicalOrderHeads, so the first match is the only one.
    foreach (var head in heads)
    {
      if (string.Equals(head.Order.SyncId, claim.AggregateId, StringComparison.Ordinal))
      {
        // Example: a head at version 7 covers a claim with minimum 5 or 7 but not 8. An uncovered
        // claim falls back to cached bundles.
        return head.Order.Version >= claim.MinimumReadBaseAggregateVersion;
      }
    }

    // With no head for the primary order, the cached bundles must prove it.
    return false;
  }

  /// <summary>
  /// Dispatches on aggregate type to a reader that pulls the aggregate's version out of the
  /// payload.
  /// </summary>
  private static bool HasCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      ReadOnlyMemory<byte> payload,
      string readBaseDeviceId)
  {
    // An unknown aggregate type, or an aggregate absent from the payload, gives null and therefore
    // no coverage.
    var version = claim.AggregateType switch
    {
      "order" => ReadOrderVersion(scope, claim.AggregateId, payload),
      "table" => ReadTableVersion(scope, claim.AggregateId, payload),
      "order-item-inventory" => ReadInventoryVersion(scope, claim.AggregateId, payload, readBaseDeviceId),
      "cash-shift" => ReadCashShiftVersion(scope, claim.AggregateId, payload),
      "customer" => ReadCustomerVersion(scope, claim.AggregateId, payload),
      _ => null,
    };

    // Example: a reader returning 4 covers a claim with minimum 4 but not one with minimum 5.
    return version is { } actualVersion
        && actualVersion >= claim.MinimumReadBaseAggregateVersion;
  }

  /// <summary>
  /// A purchase posting needs three independent confirmations. The receipts screen response must
  /// list this operation with the same effects hash, the documents catalog must show the document
  /// at a sufficient revision, and the validated inventory lifecycle catalog must hold the matching
  /// canonical receipt.
  /// </summary>
  private static bool HasPurchaseCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      IReadOnlyDictionary<string, byte[]> payloads,
      IReadOnlyDictionary<string, string> deviceIds)
  {
    // Preconditions: an effects hash on the scope, a business-wide scope with no branch, the
    // purchase-document.post command, a claim on the primary aggregate, and verified stock-recipe
    // read and catalog payloads.
    if (scope.PurchaseEffectSha256 is not { } effect
        || scope.BranchId is not null
        || !string.Equals(scope.CommandType, "purchase-document.post", StringComparison.Ordinal)
        || !string.Equals(scope.PrimaryAggregateId, claim.AggregateId, StringComparison.Ordinal)
        || !payloads.TryGetValue("pos-stock-recipe-read-v1", out var operationalPayload)
        || !payloads.TryGetValue(
            "pos-inventory-order-lifecycle-catalog-v2",
            out var inventoryPayload)
        || !deviceIds.TryGetValue(
            "pos-inventory-order-lifecycle-catalog-v2",
            out var catalogDeviceId))
    {
      return false;
    }

    // Malformed JSON throws JsonException, which the caller's catch maps to
    // read_base_payload_invalid.
    var operational = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(operationalPayload, StrictWebJson);
    // The payload must be a business-wide stock-recipe read for the same business, role version
    // and user scope hash.
    if (operational is null
        || !string.Equals(operational.BundleType, "pos-stock-recipe-read-v1", StringComparison.Ordinal)
        || operational.Scope.BusinessId != scope.BusinessId
        || operational.Scope.BranchId is not null
        || operational.Scope.RoleVersion != scope.RoleVersion
        || !string.Equals(operational.Scope.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal))
    {
      return false;
    }

    // A duplicated responses resource throws InvalidOperationException; a missing one returns
    // false.
    var resource = operational.Resources.SingleOrDefault(
        static r => r.Name == "responses");
    if (resource is null)
    {
      return false;
    }

    // Both screen responses below come from this one index; a null index leaves receiptResponse
    // null and fails the next check.
    var responsesIndex = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(resource.Data, StrictWebJson);
    var receiptResponse = responsesIndex?.Responses.SingleOrDefault(
        static r => r.RequestKey == "GET /api/v1/inventory/purchase-receipts");
    // Needs status 200, a receipts array and at least one receipt whose operationId and
    // effectsSha256 both match exactly.
    if (receiptResponse is null
        || receiptResponse.Status != 200
        || !receiptResponse.Body.TryGetProperty("receipts", out var receipts)
        || receipts.ValueKind != JsonValueKind.Array
        || !receipts.EnumerateArray().Any(receipt =>
            HasExactString(receipt, "operationId", scope.OperationId)
            && HasExactString(receipt, "effectsSha256", effect)))
    {
      return false;
    }

    var documentResponse = responsesIndex?.Responses.SingleOrDefault(
        static r => r.RequestKey == "GET /api/v1/purchase-documents/catalog");
    // The document's revision must read as Int64 and reach the claim minimum; for example,
    // revision 3 fails a minimum of 4.
    if (documentResponse is null
        || documentResponse.Status != 200
        || !documentResponse.Body.TryGetProperty("documents", out var documents)
        || documents.ValueKind != JsonValueKind.Array
        || !documents.EnumerateArray().Any(document =>
            HasExactString(document, "id", claim.AggregateId)
            && document.TryGetProperty("revision", out var revision)
            && revision.TryGetInt64(out var revisionValue)
            && revisionValue >= claim.MinimumReadBaseAggregateVersion))
    {
      return false;
    }

    // The catalog is validated for the business with no branch, for this node and user, with the
    // device id normalized against the node id.
    var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
        inventoryPayload,
        scope.BusinessId,
        expectedBranchId: null,
        scope.NodeId,
        PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(scope.NodeId, catalogDeviceId),
        scope.UserId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // A catalog without a canonical receipts list fails.
    return catalog.CanonicalPurchaseReceipts is { } purchaseReceipts
        && purchaseReceipts.Any(receipt =>
            receipt.OperationId == scope.OperationId
            && receipt.EffectsSha256 == effect);
  }

  /// <summary>
  /// Customer version is the matching contact's HybridEdgeRevision in the customer read bundle.
  /// </summary>
  private static long? ReadCustomerVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload)
  {
    var operational = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(payload.Span, StrictWebJson);
    // The payload must be a customer read for exactly this scope, branch included, with a single
    // resource named customerContacts whose data is a JSON object.
    if (operational is null
        || !string.Equals(operational.BundleType, "pos-customer-read-v1", StringComparison.Ordinal)
        || operational.Scope.BusinessId != scope.BusinessId
        || operational.Scope.BranchId != scope.BranchId
        || operational.Scope.RoleVersion != scope.RoleVersion
        || !string.Equals(operational.Scope.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal)
        || operational.Resources.Count != 1
        || !string.Equals(
            operational.Resources[0].Name,
            "customerContacts",
            StringComparison.Ordinal)
        || operational.Resources[0].Data.ValueKind != JsonValueKind.Object)
    {
      return null;
    }

    var contactPayload = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(
        operational.Resources[0].Data,
        StrictWebJson);
    // The inner contact payload must name the same business as the scope.
    if (contactPayload is null || contactPayload.BusinessId != scope.BusinessId)
    {
      return null;
    }

    // Duplicate contact sync ids throw InvalidOperationException; a missing contact returns null
    // and the claim is treated as not covered.
    var contact = contactPayload.Contacts.SingleOrDefault(
        contact => string.Equals(contact.CustomerStableSyncId, aggregateId, StringComparison.Ordinal));
    return contact?.HybridEdgeRevision;
  }

  /// <summary>
  /// The snapshot is validated for the business, user scope and role version, and must have been
  /// captured for this branch, node, reading device, cloud bridge device and user. After that,
  /// either the active shift proves the version, or the shift is shown closed before the snapshot
  /// was captured.
  /// </summary>
  private static bool HasCashShiftLifecycleSnapshotCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      ReadOnlyMemory<byte> payload,
      string readBaseDeviceId,
      ReadOnlyMemory<byte> cashReadPayload)
  {
    var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
        payload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var captured = snapshot.Scope;
    var active = snapshot.ActiveShift;
    if (captured.BranchId != scope.BranchId
        || !string.Equals(captured.NodeId, scope.NodeId, StringComparison.Ordinal)
        || !string.Equals(captured.LocalDeviceId, readBaseDeviceId, StringComparison.Ordinal)
        || !string.Equals(captured.CloudBridgeDeviceId, scope.CloudBridgeDeviceId, StringComparison.Ordinal)
        || !string.Equals(captured.UserId, scope.UserId, StringComparison.Ordinal))
    {
      return false;
    }

    // Active-shift path: the snapshot's active shift is this claim's shift at a sufficient
    // version.
    if (active is not null
        && string.Equals(active.CashShiftStableSyncId, claim.AggregateId, StringComparison.Ordinal)
        && active.Version >= claim.MinimumReadBaseAggregateVersion)
    {
      return true;
    }

    // Otherwise the shift's version and close time are read from the pos-cash-read-v1 payload.
    var cashVersion = ReadCashShiftVersion(
        scope,
        claim.AggregateId,
        cashReadPayload,
        out var closedAtUtc);
    // Example: minimum 5, cash read version 6 closed at time T, snapshot captured at T or later,
    // and no active shift gives covered. An active shift with this id but too low a version fails
    // the last clause.
    return cashVersion >= claim.MinimumReadBaseAggregateVersion
        && closedAtUtc is { } closedAt
        && snapshot.CapturedAtUtc >= closedAt
        && (active is null || active.CashShiftStableSyncId != claim.AggregateId);
  }

  /// <summary>
  /// Order version comes from pos-floor-v3's open order details. An order that is not open, or an
  /// order section with no data, gives null, and duplicate sync ids throw.
  /// </summary>
  private static long? ReadOrderVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload)
  {
    var parsed = PosFloorPayloadV3Validator.ParseAndValidate(
        payload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var order = parsed.OrderDetails.Data?.OpenOrders.SingleOrDefault(
        value => string.Equals(value.SyncId, aggregateId, StringComparison.Ordinal));
    return order?.Version;
  }

  /// <summary>
  /// With allowClosed, a missing order passes only when the order details section is Available, so
  /// absence proves closure only from a complete section.
  /// </summary>
  private static bool HasOrderFloorV2Coverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      ReadOnlyMemory<byte> payload,
      bool allowClosed = false)
  {
    var parsed = PosFloorPayloadV2Validator.ParseAndValidate(
        payload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var details = parsed.OrderDetails.Data;
    // A section without data fails even for closed targets.
    if (details is null)
    {
      return false;
    }

    var openOrder = details.OpenOrders.SingleOrDefault(
        value => string.Equals(value.SyncId, claim.AggregateId, StringComparison.Ordinal));
    if (openOrder is null)
    {
      return allowClosed && parsed.OrderDetails.State == PosBundleSectionStateV1.Available;
    }

    // Example: an open order at version 9 meets a minimum of 9 but not 10.
    return openOrder.Version >= claim.MinimumReadBaseAggregateVersion;
  }

  /// <summary>
  /// A closed merge target is either a closed item-move target, or a non-primary order claim under
  /// order.table-merge-requested that the verified floor shows as gone while every table claim is
  /// covered.
  /// </summary>
  private static bool IsClosedMergeTarget(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      IReadOnlyList<PosAggregateOverlayCanonicalClaimV1> claims,
      IReadOnlyDictionary<string, byte[]> verifiedPayloads,
      IReadOnlyDictionary<string, string> verifiedArtifactDeviceIds,
      DateTimeOffset? floorV3IssuedAtUtc,
      DateTimeOffset? inclusionCapturedAtUtc)
  {
    if (IsClosedItemMoveTarget(
            scope,
            claim,
            claims,
            verifiedPayloads,
            floorV3IssuedAtUtc,
            inclusionCapturedAtUtc))
    {
      return true;
    }

    // Applies only to a table-merge command on a primary order, for a different order claim whose
    // read base is pos-floor-v3, with that bundle and its device id loaded.
    if (!string.Equals(
            scope.CommandType,
            "order.table-merge-requested",
            StringComparison.Ordinal)
        || !string.Equals(scope.PrimaryAggregateType, "order", StringComparison.Ordinal)
        || !string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
        || string.Equals(claim.AggregateId, scope.PrimaryAggregateId, StringComparison.Ordinal)
        || !string.Equals(claim.RequiredReadBaseBundleType, "pos-floor-v3", StringComparison.Ordinal)
        || !verifiedPayloads.TryGetValue("pos-floor-v3", out var floorBytes)
        || !verifiedArtifactDeviceIds.TryGetValue("pos-floor-v3", out var floorDeviceId))
    {
      return false;
    }

    // At least one table claim is required. Each must use pos-floor-v3 and be covered by it at its
    // minimum occupancy version.
    var tableClaims = claims
        .Where(value => string.Equals(value.AggregateType, "table", StringComparison.Ordinal))
        .ToArray();
    if (tableClaims.Length == 0
        || tableClaims.Any(value => !string.Equals(value.RequiredReadBaseBundleType, "pos-floor-v3", StringComparison.Ordinal)
            || !HasCoverage(scope, value, floorBytes, floorDeviceId)))
    {
      return false;
    }

    var floor = PosFloorPayloadV3Validator.ParseAndValidate(
        floorBytes,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // The order must be absent from both the open order details and the board's open summaries,
    // and the details section must be Available.
    return floor.OrderDetails.State == PosBundleSectionStateV1.Available
           && floor.OrderDetails.Data is { } details
           && floor.Board.Data is { } board
           && !details.OpenOrders.Any(value => string.Equals(value.SyncId, claim.AggregateId, StringComparison.Ordinal))
           && !board.OpenOrderSummaries.Any(value => string.Equals(value.SyncId, claim.AggregateId, StringComparison.Ordinal));
  }

  /// <summary>
  /// Under order.items-moved, a non-primary order claim counts as closed when floor v3 no longer
  /// lists it and one of two things holds. Either the floor shows the primary order at the version
  /// its claim asks for, or the floor was issued no earlier than the inclusion capture.
  /// </summary>
  private static bool IsClosedItemMoveTarget(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      IReadOnlyList<PosAggregateOverlayCanonicalClaimV1> claims,
      IReadOnlyDictionary<string, byte[]> verifiedPayloads,
      DateTimeOffset? floorV3IssuedAtUtc,
      DateTimeOffset? inclusionCapturedAtUtc)
  {
    // Applies only to a non-primary order claim whose read base is pos-floor-v3, with that payload
    // loaded.
    if (!string.Equals(
            scope.CommandType,
            "order.items-moved",
            StringComparison.Ordinal)
        || !string.Equals(scope.PrimaryAggregateType, "order", StringComparison.Ordinal)
        || !string.Equals(claim.AggregateType, "order", StringComparison.Ordinal)
        || string.Equals(claim.AggregateId, scope.PrimaryAggregateId, StringComparison.Ordinal)
        || !string.Equals(claim.RequiredReadBaseBundleType, "pos-floor-v3", StringComparison.Ordinal)
        || !verifiedPayloads.TryGetValue("pos-floor-v3", out var floorBytes))
    {
      return false;
    }

    var floor = PosFloorPayloadV3Validator.ParseAndValidate(
        floorBytes,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // The order still being listed anywhere, or a details section that is not Available, means it
    // is not closed.
    if (floor.OrderDetails.State != PosBundleSectionStateV1.Available
        || floor.OrderDetails.Data is not { } details
        || floor.Board.Data is not { } board
        || details.OpenOrders.Any(value => string.Equals(value.SyncId, claim.AggregateId, StringComparison.Ordinal))
        || board.OpenOrderSummaries.Any(value => string.Equals(value.SyncId, claim.AggregateId, StringComparison.Ordinal)))
    {
      return false;
    }

    // Take(2) is enough to tell one primary order claim from several.
    var orderClaims = claims
        .Where(value => string.Equals(value.AggregateType, "order", StringComparison.Ordinal)
            && string.Equals(value.AggregateId, scope.PrimaryAggregateId, StringComparison.Ordinal))
        .Take(2)
        .ToArray();
    var primaryVersion = details.OpenOrders
        .SingleOrDefault(value => string.Equals(value.SyncId, scope.PrimaryAggregateId, StringComparison.Ordinal))
        ?.Version;
    // Requires exactly one primary order claim. Example: the primary open at version 6 with a
    // claim minimum of 6 dominates; two primary claims never do.
    var dominatesAllClaims = orderClaims.Length == 1
        && primaryVersion is { } version
        && version >= orderClaims[0].MinimumReadBaseAggregateVersion;
    // Example: a floor issued five seconds after the capture counts as visible; either time being
    // missing gives false.
    var visibleAfterCapture = floorV3IssuedAtUtc is { } issuedAt
        && inclusionCapturedAtUtc is { } capturedAt
        && issuedAt >= capturedAt;
    return dominatesAllClaims || visibleAfterCapture;
  }

  /// <summary>
  /// The handoff passes if the order has already moved on to paid, or if all three bundles show the
  /// same created state exactly.
  /// </summary>
  private static bool HasOrderCreatedHandoffCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 orderClaim,
      IReadOnlyDictionary<string, byte[]> verifiedPayloads)
  {
    return HasPaidOrderCreatedSuccessorContainment(scope, orderClaim, verifiedPayloads)
        || HasExactOrderCreatedLegacyHandoffCoverage(scope, orderClaim, verifiedPayloads);
  }

  /// <summary>
  /// Paid-successor test: floor v3 must show exactly one open entry for the order, Paid, at a
  /// version strictly after the claim's resulting version, identical to the floor-screen board
  /// entry, with nothing due and no entry left in payment open orders. The scope's terminal result
  /// hash must also equal the claim's canonical ack hash.
  /// </summary>
  private static bool HasPaidOrderCreatedSuccessorContainment(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 orderClaim,
      IReadOnlyDictionary<string, byte[]> verifiedPayloads)
  {
    if (!verifiedPayloads.TryGetValue("pos-floor-v3", out var floorPayload)
        || !verifiedPayloads.TryGetValue("pos-floor-screen-read-v1", out var floorScreenPayload)
        || !verifiedPayloads.TryGetValue("pos-payment-open-orders-v1", out var paymentPayload))
    {
      return false;
    }

    var floor = PosFloorPayloadV3Validator.ParseAndValidate(
        floorPayload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // Missing order data gives an empty sequence, and Take(2) tells one entry from duplicates
    // without throwing.
    var floorOrders = (floor.OrderDetails.Data?.OpenOrders.Where(
            value => string.Equals(value.SyncId, orderClaim.AggregateId, StringComparison.Ordinal))
        ?? Enumerable.Empty<PosFloorOpenOrderV2>()).Take(2).ToArray();
    if (floor.OrderDetails.State != PosBundleSectionStateV1.Available || floorOrders.Length != 1)
    {
      return false;
    }

    var floorOrder = floorOrders[0];
    if (!TryReadFloorScreenOrder(
            scope,
            orderClaim.AggregateId,
            floorScreenPayload,
            out var screenOrder))
    {
      return false;
    }

    // Validation failures throw and are mapped to read_base_payload_invalid by the caller.
    var paymentPayloadV1 = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
        paymentPayload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var paymentRemains = paymentPayloadV1.OpenOrders.Any(
        value => string.Equals(value.SyncId, orderClaim.AggregateId, StringComparison.Ordinal));

    // Example: claim resulting version 3, floor and screen both at version 4, Paid, AmountDue 0,
    // and the payment list lacking the order gives covered. A floor still at version 3 fails the
    // strict comparison.
    return string.Equals(scope.PrimaryAggregateType, "order", StringComparison.Ordinal)
        && string.Equals(scope.PrimaryAggregateId, orderClaim.AggregateId, StringComparison.Ordinal)
        && string.Equals(scope.TerminalResultSha256, orderClaim.CanonicalAckSha256, StringComparison.Ordinal)
        && string.Equals(floorOrder.SyncId, orderClaim.AggregateId, StringComparison.Ordinal)
        && string.Equals(floorOrder.Status, "Paid", StringComparison.Ordinal)
        && floorOrder.Version > orderClaim.ResultingAggregateVersion
        && floorOrder.Version == screenOrder.Version
        && string.Equals(floorOrder.OrderType, screenOrder.OrderType, StringComparison.Ordinal)
        && string.Equals(floorOrder.Status, screenOrder.Status, StringComparison.Ordinal)
        && floorOrder.TotalAmount == screenOrder.TotalAmount
        && floorOrder.DiscountAmount == screenOrder.DiscountAmount
        && floorOrder.TaxAmount == screenOrder.TaxAmount
        && floorOrder.FinalAmount == screenOrder.FinalAmount
        && floorOrder.AmountPaid == screenOrder.AmountPaid
        && floorOrder.AmountDue == screenOrder.AmountDue
        && floorOrder.ChangeAmount == screenOrder.ChangeAmount
        && floorOrder.IsPrePaid == screenOrder.IsPrePaid
        && floorOrder.AmountDue == 0m
        && !paymentRemains;
  }

  /// <summary>
  /// Exact legacy test: exactly one entry each in floor v3, floor screen and payment open orders,
  /// all at the screen's version and at least the claim minimum. Type, status and amounts must
  /// match, the payment financial block must agree, and screen and payment must record the same
  /// operational predecessor.
  /// </summary>
  private static bool HasExactOrderCreatedLegacyHandoffCoverage(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 orderClaim,
      IReadOnlyDictionary<string, byte[]> verifiedPayloads)
  {
    if (!verifiedPayloads.TryGetValue("pos-floor-v3", out var floorPayload)
        || !verifiedPayloads.TryGetValue("pos-floor-screen-read-v1", out var floorScreenPayload)
        || !verifiedPayloads.TryGetValue("pos-payment-open-orders-v1", out var paymentPayload))
    {
      return false;
    }

    var floor = PosFloorPayloadV3Validator.ParseAndValidate(
        floorPayload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var floorOrders = (floor.OrderDetails.Data?.OpenOrders.Where(
            value => string.Equals(value.SyncId, orderClaim.AggregateId, StringComparison.Ordinal))
        ?? Enumerable.Empty<PosFloorOpenOrderV2>()).Take(2).ToArray();
    if (floor.OrderDetails.State != PosBundleSectionStateV1.Available || floorOrders.Length != 1)
    {
      return false;
    }

    var floorOrder = floorOrders[0];
    var paymentPayloadV1 = PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
        paymentPayload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // Take(2) again separates a single payment entry from duplicates without throwing.
    var paymentOrders = paymentPayloadV1.OpenOrders
        .Where(value => string.Equals(value.SyncId, orderClaim.AggregateId, StringComparison.Ordinal))
        .Take(2)
        .ToArray();
    if (paymentOrders.Length != 1)
    {
      return false;
    }

    var paymentOrder = paymentOrders[0];
    if (!TryReadFloorScreenOrder(
            scope,
            orderClaim.AggregateId,
            floorScreenPayload,
            out var screenOrder))
    {
      return false;
    }

    var minimumVersion = orderClaim.MinimumReadBaseAggregateVersion;
    // The screen's version is the reference that floor, payment and predecessor must all equal.
    var observedVersion = screenOrder.Version;
    var financial = paymentOrder.Financial;
    // Example: minimum 2 with screen, floor and payment all at 3 passes the version checks. A
    // floor at 4 fails even though it exceeds the minimum.
    return floorOrder.Version >= minimumVersion
        && floorOrder.Version == observedVersion
        && paymentOrder.Version == observedVersion
        && string.Equals(floorOrder.SyncId, paymentOrder.SyncId, StringComparison.Ordinal)
        && string.Equals(floorOrder.OrderType, screenOrder.OrderType, StringComparison.Ordinal)
        && string.Equals(floorOrder.OrderType, paymentOrder.OrderType, StringComparison.Ordinal)
        && string.Equals(floorOrder.Status, screenOrder.Status, StringComparison.Ordinal)
        && string.Equals(floorOrder.Currency, financial.Currency, StringComparison.Ordinal)
        && floorOrder.TotalAmount == screenOrder.TotalAmount
        && floorOrder.DiscountAmount == screenOrder.DiscountAmount
        && floorOrder.TaxAmount == screenOrder.TaxAmount
        && floorOrder.FinalAmount == screenOrder.FinalAmount
        && floorOrder.AmountPaid == screenOrder.AmountPaid
        && floorOrder.AmountDue == screenOrder.AmountDue
        && floorOrder.ChangeAmount == screenOrder.ChangeAmount
        && floorOrder.IsPrePaid == screenOrder.IsPrePaid
        && floorOrder.FinalAmount == financial.FinalAmount
        && floorOrder.AmountPaid == financial.AmountPaid
        && floorOrder.AmountDue == financial.AmountDue
        && floorOrder.ChangeAmount == financial.ChangeAmount
        && floorOrder.IsPrePaid == financial.IsPrePaid
        && HasExactOperationalPredecessor(
            scope,
            orderClaim,
            observedVersion,
            screenOrder.OperationalPredecessor,
            paymentOrder.PredecessorReceipt);
  }

  /// <summary>
  /// Fields read from one order on the floor-screen board response. OperationalPredecessor is kept
  /// as raw JSON for HasExactOperationalPredecessor.
  /// </summary>
  private readonly record struct FloorScreenOrderFrame(
      long Version,
      string OrderType,
      string Status,
      decimal TotalAmount,
      decimal DiscountAmount,
      decimal TaxAmount,
      decimal FinalAmount,
      decimal AmountPaid,
      decimal AmountDue,
      decimal ChangeAmount,
      bool IsPrePaid,
      JsonElement OperationalPredecessor);

  /// <summary>
  /// Reads the order from the floor-screen bundle's GET /api/v1/tables/board response. Any shape
  /// mismatch returns false and leaves order at its default.
  /// </summary>
  private static bool TryReadFloorScreenOrder(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload,
      out FloorScreenOrderFrame order)
  {
    order = default;
    var operational = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
        payload.Span, StrictWebJson);
    // The payload must be a business-wide floor-screen read for this scope, with exactly one
    // resource named responses.
    if (operational is null
        || !string.Equals(
            operational.BundleType,
            "pos-floor-screen-read-v1",
            StringComparison.Ordinal)
        || operational.Scope.BusinessId != scope.BusinessId
        || operational.Scope.BranchId is not null
        || operational.Scope.RoleVersion != scope.RoleVersion
        || !string.Equals(
            operational.Scope.UserScopeSha256,
            scope.UserScopeSha256,
            StringComparison.Ordinal)
        || operational.Resources.Count != 1
        || !string.Equals(
            operational.Resources[0].Name,
            "responses",
            StringComparison.Ordinal))
    {
      return false;
    }

    var responses = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
        operational.Resources[0].Data,
        StrictWebJson);
    // A duplicated board response throws InvalidOperationException.
    var response = responses?.Responses.SingleOrDefault(
        static value => string.Equals(
            value.RequestKey,
            "GET /api/v1/tables/board",
            StringComparison.Ordinal));
    // Requires status 200 and an object body with an orders array.
    if (response is not { Status: 200 }
        || response.Body.ValueKind != JsonValueKind.Object
        || !response.Body.TryGetProperty("orders", out var orders)
        || orders.ValueKind != JsonValueKind.Array)
    {
      return false;
    }

    // Take(2) detects a duplicated syncId without reading the rest of the array.
    var matches = orders.EnumerateArray()
        .Where(value => HasExactString(value, "syncId", aggregateId))
        .Take(2)
        .ToArray();
    if (matches.Length != 1)
    {
      return false;
    }

    var item = matches[0];
    // Each field is type-checked: positive id, business id equal to the scope, positive version,
    // non-blank type and status, non-negative money, a boolean isPrePaid and an object
    // predecessor. taxAmount and changeAmount may be an explicit null, read as 0.
    if (!TryReadPositiveInt32(item, "id", out _)
        || !HasExactInt32(item, "businessId", scope.BusinessId)
        || !TryReadPositiveVersion(item, "version", out var version)
        || !TryReadRequiredString(item, "orderType", out var orderType)
        || !TryReadRequiredString(item, "status", out var status)
        || !TryReadMoney(item, "totalAmount", allowMissing: false, out var totalAmount)
        || !TryReadMoney(item, "discountAmount", allowMissing: false, out var discountAmount)
        || !TryReadMoney(item, "taxAmount", allowMissing: true, out var taxAmount)
        || !TryReadMoney(item, "finalAmount", allowMissing: false, out var finalAmount)
        || !TryReadMoney(item, "amountPaid", allowMissing: false, out var amountPaid)
        || !TryReadMoney(item, "amountDue", allowMissing: false, out var amountDue)
        || !TryReadMoney(item, "changeAmount", allowMissing: true, out var changeAmount)
        || !item.TryGetProperty("isPrePaid", out var isPrePaid)
        || isPrePaid.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
        || !item.TryGetProperty("operationalPredecessor", out var predecessor)
        || predecessor.ValueKind != JsonValueKind.Object)
    {
      return false;
    }

    order = new FloorScreenOrderFrame(
        version,
        orderType,
        status,
        totalAmount,
        discountAmount,
        taxAmount,
        finalAmount,
        amountPaid,
        amountDue,
        changeAmount,
        isPrePaid.GetBoolean(),
        predecessor);
    return true;
  }

  /// <summary>
  /// The screen's predecessor must name this scope's operation, the claimed aggregate and the
  /// displayed version, and it must match the payment predecessor field by field.
  /// </summary>
  private static bool HasExactOperationalPredecessor(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      PosAggregateOverlayCanonicalClaimV1 claim,
      long displayedVersion,
      JsonElement screenPredecessor,
      PosPaymentOpenOrderPredecessorReceiptV1 paymentPredecessor)
  {
    // The GUID fields must be canonical lowercase; resultSha256 only needs to be non-blank.
    if (!TryReadCanonicalGuid(screenPredecessor, "operationId", out var operationId)
        || !TryReadCanonicalGuid(screenPredecessor, "receiptId", out var receiptId)
        || !TryReadRequiredString(screenPredecessor, "resultSha256", out var resultSha256)
        || !TryReadCanonicalGuid(screenPredecessor, "aggregateId", out var aggregateId)
        || !TryReadPositiveVersion(
            screenPredecessor,
            "resultingAggregateVersion",
            out var resultingVersion))
    {
      return false;
    }

    return string.Equals(
            operationId,
            scope.OperationId,
            StringComparison.Ordinal)
        && string.Equals(aggregateId, claim.AggregateId, StringComparison.Ordinal)
        && resultingVersion == displayedVersion
        && string.Equals(operationId, paymentPredecessor.OperationId, StringComparison.Ordinal)
        && string.Equals(receiptId, paymentPredecessor.ReceiptId, StringComparison.Ordinal)
        && string.Equals(resultSha256, paymentPredecessor.ResultSha256, StringComparison.Ordinal)
        && string.Equals(aggregateId, paymentPredecessor.AggregateId, StringComparison.Ordinal)
        && paymentPredecessor.ResultingAggregateVersion == displayedVersion;
  }

  private static bool HasExactString(
      JsonElement owner,
      string name,
      string expected)
  {
    // False for a non-object owner, a missing property or a non-string value; the comparison is
    // ordinal.
    return owner.ValueKind == JsonValueKind.Object
        && owner.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.String
        && string.Equals(property.GetString(), expected, StringComparison.Ordinal);
  }

  /// <summary>
  /// Empty or whitespace-only strings fail, and value is empty on failure.
  /// </summary>
  private static bool TryReadRequiredString(
      JsonElement owner,
      string name,
      out string value)
  {
    value = string.Empty;
    if (owner.ValueKind != JsonValueKind.Object
        || !owner.TryGetProperty(name, out var property)
        || property.ValueKind != JsonValueKind.String
        || string.IsNullOrWhiteSpace(property.GetString()))
    {
      return false;
    }

    value = property.GetString()!;
    return true;
  }

  private static bool TryReadCanonicalGuid(
      JsonElement owner,
      string name,
      out string value)
  {
    value = string.Empty;
    // Both a missing or blank property and a non-canonical GUID fail.
    if (!TryReadRequiredString(owner, name, out var guid) || !IsCanonicalGuid(guid))
    {
      return false;
    }

    value = guid;
    return true;
  }

  /// <summary>
  /// Accepts only the hyphenated D form that round-trips exactly, and rejects the empty GUID. The
  /// same value with uppercase hex digits therefore fails.
  /// </summary>
  private static bool IsCanonicalGuid(string value)
  {
    return Guid.TryParseExact(value, "D", out var guid)
        && guid != Guid.Empty
        && string.Equals(guid.ToString("D"), value, StringComparison.Ordinal);
  }

  /// <summary>
  /// Accepts integral numbers that fit Int64 and are above zero; 0, negatives and fractions such as
  /// 1.5 fail.
  /// </summary>
  private static bool TryReadPositiveVersion(
      JsonElement owner,
      string name,
      out long value)
  {
    value = 0;
    return owner.ValueKind == JsonValueKind.Object
        && owner.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetInt64(out value)
        && value > 0;
  }

  /// <summary>
  /// Same rule as TryReadPositiveVersion, limited to Int32.
  /// </summary>
  private static bool TryReadPositiveInt32(
      JsonElement owner,
      string name,
      out int value)
  {
    value = 0;
    return owner.ValueKind == JsonValueKind.Object
        && owner.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetInt32(out value)
        && value > 0;
  }

  /// <summary>
  /// Exact Int32 match; used to tie a board order to the scope's business.
  /// </summary>
  private static bool HasExactInt32(
      JsonElement owner,
      string name,
      int expected)
  {
    return owner.ValueKind == JsonValueKind.Object
        && owner.TryGetProperty(name, out var property)
        && property.ValueKind == JsonValueKind.Number
        && property.TryGetInt32(out var value)
        && value == expected;
  }

  /// <summary>
  /// The property must exist. With allowMissing, an explicit null reads as 0; otherwise the value
  /// must be a non-negative decimal, so -0.01 fails.
  /// </summary>
  private static bool TryReadMoney(
      JsonElement owner,
      string name,
      bool allowMissing,
      out decimal value)
  {
    value = 0m;
    if (owner.ValueKind != JsonValueKind.Object || !owner.TryGetProperty(name, out var property))
    {
      return false;
    }

    if (allowMissing && property.ValueKind == JsonValueKind.Null)
    {
      return true;
    }

    return property.ValueKind == JsonValueKind.Number
        && property.TryGetDecimal(out value)
        && value >= 0m;
  }

  /// <summary>
  /// Table version is the board table's OccupancyVersion. Duplicate sync ids throw, and an absent
  /// table gives null.
  /// </summary>
  private static long? ReadTableVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload)
  {
    var parsed = PosFloorPayloadV3Validator.ParseAndValidate(
        payload,
        scope.BusinessId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    var table = parsed.Board.Data?.Tables.SingleOrDefault(
        value => string.Equals(value.SyncId, aggregateId, StringComparison.Ordinal));
    return table?.OccupancyVersion;
  }

  /// <summary>
  /// Inventory version is the highest ResultingLifecycleVersion recorded for the order item across
  /// canonical operations and lifecycle heads. Example: operations at 2 and 5 plus a head at 4 give
  /// 5; no entries give null.
  /// </summary>
  private static long? ReadInventoryVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload,
      string readBaseDeviceId)
  {
    // Validated as business-wide for this node and user, with the device id normalized against the
    // node id.
    var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
        payload,
        scope.BusinessId,
        expectedBranchId: null,
        scope.NodeId,
        PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(scope.NodeId, readBaseDeviceId),
        scope.UserId,
        scope.UserScopeSha256,
        scope.RoleVersion);
    // A catalog with no lifecycle head list contributes operations only.
    var versions = catalog.CanonicalOperations
        .Where(value => string.Equals(value.OrderItemStableSyncId, aggregateId, StringComparison.Ordinal))
        .Select(value => value.ResultingLifecycleVersion)
        .Concat(catalog.CanonicalLifecycleHeads?
            .Where(value => value.OrderItemStableSyncId == aggregateId)
            .Select(value => value.ResultingLifecycleVersion) ?? [])
        .ToArray();
    return versions.Length == 0 ? null : versions.Max();
  }

  /// <summary>
  /// Overload for HasCoverage that discards the close time.
  /// </summary>
  private static long? ReadCashShiftVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload)
  {
    return ReadCashShiftVersion(scope, aggregateId, payload, out _);
  }

  /// <summary>
  /// Cash-shift version is derived rather than stored: the x-total-count of the shift's movements
  /// response, plus one for opening, plus one more once closed. The shift is looked up in the
  /// active response, then in the first history page.
  /// </summary>
  private static long? ReadCashShiftVersion(
      HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1 scope,
      string aggregateId,
      ReadOnlyMemory<byte> payload,
      out DateTimeOffset? closedAtUtc)
  {
    closedAtUtc = null;
    var operational = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
        payload.Span,
        StrictWebJson);
    // Selection fails unless the resource list holds exactly one responses entry and nothing else
    // but cashShiftDetailCoverage.
    var responses = operational is null ? null : TrySelectCashResponsesResource(operational);
    if (operational is null
        || !string.Equals(operational.BundleType, "pos-cash-read-v1", StringComparison.Ordinal)
        || operational.Scope.BusinessId != scope.BusinessId
        || operational.Scope.BranchId is not null
        || operational.Scope.RoleVersion != scope.RoleVersion
        || !string.Equals(operational.Scope.UserScopeSha256, scope.UserScopeSha256, StringComparison.Ordinal)
        || responses is null)
    {
      return null;
    }

    var responsesIndex = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
        responses.Data,
        StrictWebJson);
    if (responsesIndex is null)
    {
      return null;
    }

    // Duplicate request keys make ToDictionary throw ArgumentException, which CheckCoreAsync
    // reports as read_base_payload_invalid.
    var responseByKey = responsesIndex.Responses.ToDictionary(
        static value => value.RequestKey,
        StringComparer.Ordinal);
    JsonElement? cashShift = null;
    // The active response wins when its body is this shift.
    if (responseByKey.TryGetValue(
            "GET /api/v1/cashshifts/active",
            out var activeResponse)
        && HasSyncId(activeResponse.Body, aggregateId))
    {
      cashShift = activeResponse.Body;
    }
    else if (responseByKey.TryGetValue(
            "GET /api/v1/cashshifts?page=1&pageSize=25",
            out var historyResponse)
        && historyResponse.Body.ValueKind == JsonValueKind.Array)
    {
      // SingleOrDefault throws on duplicate sync ids; no match yields a default JsonElement.
      cashShift = historyResponse.Body.EnumerateArray()
          .SingleOrDefault(value => HasSyncId(value, aggregateId));
      // A default JsonElement has Undefined kind and means the shift was not found.
      if (cashShift.Value.ValueKind == JsonValueKind.Undefined)
      {
        cashShift = null;
      }
    }

    if (cashShift is null)
    {
      return null;
    }

    // closedAtUtc is set only when closedAt is a string that parses as a date.
    if (cashShift.Value.TryGetProperty("closedAt", out var closedAt)
        && closedAt.ValueKind == JsonValueKind.String
        && closedAt.TryGetDateTimeOffset(out var closedAtValue))
    {
      closedAtUtc = closedAtValue;
    }

    // The movements key is built from the claimed id, so the cached request key must carry the
    // same text.
    var requestKey = "GET /api/v1/cashshifts/by-sync/"
        + aggregateId
        + "/movements?page=1&pageSize=50";
    // Movements need status 200, an array body and a valid total-count header.
    if (!responseByKey.TryGetValue(requestKey, out var movementResponse)
        || movementResponse.Status != 200
        || movementResponse.Body.ValueKind != JsonValueKind.Array
        || !TryReadTotalCount(movementResponse.Headers, out var movementCount))
    {
      return null;
    }

    // Any non-null closedAt counts as closed here, whether or not it parsed as a date above.
    var lifecycleCount = cashShift.Value.TryGetProperty("closedAt", out var closedValue)
        && closedValue.ValueKind != JsonValueKind.Null
        ? (long)2
        : 1;
    // Example: 12 movements on a closed shift give 14, and on an open shift 13. Overflow throws
    // OverflowException, which maps to read_base_payload_invalid.
    return checked(movementCount + lifecycleCount);
  }

  /// <summary>
  /// Returns the responses resource only if no other resource shares that name and every other
  /// resource is cashShiftDetailCoverage. Otherwise it returns null, including when there is no
  /// responses resource at all.
  /// </summary>
  private static PosOperationalReadModelResourceV1? TrySelectCashResponsesResource(
      PosOperationalReadModelPayloadV1 cash)
  {
    PosOperationalReadModelResourceV1? responses = null;
    foreach (var resource in cash.Resources)
    {
      if (string.Equals(
              resource.Name,
              "responses",
              StringComparison.Ordinal))
      {
        if (responses is not null)
        {
          return null;
        }

        responses = resource;
      }
      else if (!string.Equals(
              resource.Name,
              "cashShiftDetailCoverage",
              StringComparison.Ordinal))
      {
        return null;
      }
    }

    return responses;
  }

  /// <summary>
  /// Lists the version of every cash shift found in a screen-read response index, using the same
  /// count formula as ReadCashShiftVersion so both give the same number for a shift. Unusable
  /// shifts are skipped rather than failing the whole list.
  /// </summary>
  internal static ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> ReadCashShiftBaseVersions(
      PosScreenReadResponseIndexV1 index)
  {
    ArgumentNullException.ThrowIfNull(index);
    // Any repeated request key returns an empty array, since a keyed lookup would be ambiguous.
    if (index.Responses.Select(static value => value.RequestKey)
        .Distinct(StringComparer.Ordinal)
        .Count() != index.Responses.Count)
    {
      return ImmutableArray<HybridEdgeOfflineReadBaseVersionV1>.Empty;
    }

    var responses = index.Responses.ToDictionary(
        static value => value.RequestKey,
        StringComparer.Ordinal);
    var shifts = new List<JsonElement>();
    // The active shift is added before the history entries, so when it also appears in history,
    // the sync id check keeps the first occurrence.
    if (responses.TryGetValue("GET /api/v1/cashshifts/active", out var active)
        && active.Body.ValueKind == JsonValueKind.Object)
    {
      shifts.Add(active.Body);
    }

    if (responses.TryGetValue("GET /api/v1/cashshifts?page=1&pageSize=25", out var history)
        && history.Body.ValueKind == JsonValueKind.Array)
    {
      shifts.AddRange(history.Body.EnumerateArray()
          .Where(static value => value.ValueKind == JsonValueKind.Object));
    }

    var versions = ImmutableArray.CreateBuilder<HybridEdgeOfflineReadBaseVersionV1>();
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var shift in shifts)
    {
      // Shifts whose syncId is missing, not a string or not D-form GUID text are skipped.
      if (!shift.TryGetProperty("syncId", out var syncId)
          || syncId.ValueKind != JsonValueKind.String
          || !Guid.TryParseExact(syncId.GetString(), "D", out var guid))
      {
        continue;
      }

      var stableId = guid.ToString("D");
      // Skips sync ids that do not round-trip exactly, such as uppercase text, and ids already
      // seen.
      if (!string.Equals(stableId, syncId.GetString(), StringComparison.Ordinal) || !seen.Add(stableId))
      {
        continue;
      }

      var requestKey = "GET /api/v1/cashshifts/by-sync/"
          + stableId
          + "/movements?page=1&pageSize=50";
      // Shifts without a usable movements response are left out.
      if (!responses.TryGetValue(requestKey, out var movements)
          || movements.Status != 200
          || movements.Body.ValueKind != JsonValueKind.Array
          || !TryReadTotalCount(movements.Headers, out var movementCount))
      {
        continue;
      }

      var lifecycleCount = shift.TryGetProperty("closedAt", out var closedAt)
          && closedAt.ValueKind != JsonValueKind.Null
          ? (long)2
          : 1;
      // Overflow in the checked sum throws OverflowException to the caller.
      versions.Add(new HybridEdgeOfflineReadBaseVersionV1(
          AggregateType: "cash-shift",
          AggregateId: stableId,
          Version: checked(movementCount + lifecycleCount)));
    }

    return versions.ToImmutable();
  }

  /// <summary>
  /// True only for an object whose syncId string equals the id ordinally.
  /// </summary>
  private static bool HasSyncId(JsonElement value, string aggregateId)
  {
    return value.ValueKind == JsonValueKind.Object
        && value.TryGetProperty("syncId", out var syncId)
        && syncId.ValueKind == JsonValueKind.String
        && string.Equals(syncId.GetString(), aggregateId, StringComparison.Ordinal);
  }

  /// <summary>
  /// Reads x-total-count from a JSON object of headers, matching the name exactly and
  /// case-sensitively.
  /// </summary>
  private static bool TryReadTotalCount(JsonElement headers, out long count)
  {
    count = 0;
    if (headers.ValueKind == JsonValueKind.Object)
    {
      // A duplicated header name throws InvalidOperationException; a missing header yields a
      // default property and so false.
      var header = headers.EnumerateObject().SingleOrDefault(
          static value => string.Equals(value.Name, "x-total-count", StringComparison.Ordinal));
      // NumberStyles.None admits only digits, so signs, spaces or decimal points fail.
      return header.Value.ValueKind == JsonValueKind.String
          && long.TryParse(
              header.Value.GetString(),
              NumberStyles.None,
              CultureInfo.InvariantCulture,
              out count)
          && count >= 0;
    }

    return false;
  }

  /// <summary>
  /// Wraps a single bundle type into the list form the result expects.
  /// </summary>
  private static HybridEdgeAggregateOverlayReadBaseCoverageResultV1 Missing(string reason, string bundleType)
  {
    return HybridEdgeAggregateOverlayReadBaseCoverageResultV1.Missing(reason, [bundleType]);
  }
}
