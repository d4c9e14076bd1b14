/*
 * Builds an operation-bound print authority snapshot from two edge bundles: identity settings,
 * which give print policy flags, and printer settings, which give routes, group assignments,
 * mappings and product print policies. Both public entry points run AcquireCoreAsync. It validates
 * the request, acquires the identity bundle first, then requests the printer bundle under the
 * identity bundle's principal lease rotation, parses and scope-checks both payloads, and pins each
 * bundle's generation into the snapshot. In cache-only mode, a missing exact bundle starts a
 * detached warmup and falls back to the node-shared cache. Expected failures come back as
 * Unavailable results with a reason code, while cancellation is rethrown and payload buffers are
 * zeroed on exit.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

/// <summary>Pins the latest identity/printer settings generations before deriving print semantics.</summary>
internal sealed class HybridEdgeOperationBoundPrintAuthorityAcquisitionV1(
    ILocalNodeEdgeBundleAcquisition acquisition)
{
    /// <summary>
    /// ParsePolicy requires the identity bundle's response index to list exactly these request
    /// keys, in this order, compared ordinally. Only the body of the first entry is read.
    /// </summary>
    private static readonly string[] IdentitySettingsRequestKeys =
    [
        "GET /api/v1/business/settings",
        "GET /api/v1/business/settings/dto",
        "GET /api/v1/business/settings/wrapped"
    ];

    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, and every
    /// deserialization in this class uses them.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Full path: fetches each bundle through acquisition.AcquireAsync and never takes the
    /// node-shared fallback, so a missing bundle keeps its own reason instead of becoming
    /// "pending".
    /// </summary>
    internal async Task<HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string userId,
        Guid cloudBridgeDeviceId,
        CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, nodeId, userId, cloudBridgeDeviceId,
            cacheOnly: false, cancellationToken).ConfigureAwait(false);

    // Cache-only path for the one-shot receipt decision: same exact-bundles proof
    // and canonical payloads as AcquireAsync, but no signed endpoint round trip.
    internal async Task<HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string userId,
        Guid cloudBridgeDeviceId,
        CancellationToken cancellationToken)
        => await AcquireCoreAsync(request, nodeId, userId, cloudBridgeDeviceId,
            cacheOnly: true, cancellationToken).ConfigureAwait(false);

    private async Task<HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string userId,
        Guid cloudBridgeDeviceId,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked before validation, so a cancelled caller gets an exception
        // rather than a request_invalid result.
        cancellationToken.ThrowIfCancellationRequested();
        // An invalid request is rejected before any acquisition call is made.
        if (!IsValidRequest(request, nodeId, userId, cloudBridgeDeviceId))
        {
            return HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1.Unavailable(
                "edge_operation_bound_print_authority_request_invalid");
        }

        // Both buffers start as empty arrays so the finally block can always zero them, even when
        // the method returns before either payload is obtained.
        var identityPayload = Array.Empty<byte>();
        var printerPayload = Array.Empty<byte>();
        try
        {
            // Identity is acquired first because its PrincipalLeaseRotation becomes part of the
            // printer request.
            var identity = await TryAcquireAsync("pos-identity-settings-read-v1",
                request, cacheOnly, cancellationToken).ConfigureAwait(false);
            // Cache-only: the exact manifest is rotation-fenced, so a missing exact
            // receipt may lawfully fall back to the stable node-shared snapshot.
            if ((!identity.IsAvailable || identity.Envelope is null) && cacheOnly && string.Equals(
                    identity.Reason, "edge_operation_bound_print_authority_bundle_unavailable", StringComparison.Ordinal))
            {
                // The warmup is not awaited. With a null rotation it relies on the rotation from
                // its own identity acquisition.
                QueueExactAuthorityWarmup(request, identityRotation: null);
                var shared = await TryAcquireNodeSharedAsync(
                    "pos-identity-settings-read-v1", request, cancellationToken).ConfigureAwait(false);
                // If the shared copy is also unavailable, identity keeps its original
                // bundle_unavailable reason, and the next check turns that into "pending".
                if (shared.IsAvailable)
                {
                    identity = shared;
                }
            }
            // In cache-only mode a bundle_unavailable reason is reported as "pending", while
            // integrity_invalid and other reasons pass through unchanged. In full mode every
            // reason passes through unchanged.
            if (!identity.IsAvailable || identity.Envelope is null)
            {
                return Unavailable(cacheOnly && string.Equals(identity.Reason,
                    "edge_operation_bound_print_authority_bundle_unavailable", StringComparison.Ordinal)
                        ? "edge_operation_bound_print_authority_pending"
                        : identity.Reason);
            }
            // Assigned as soon as it is known so the finally block zeroes it even if the printer
            // step fails or throws.
            identityPayload = identity.CanonicalPayload;

            // A null rotation leaves the request unchanged, otherwise its principal lease token is
            // replaced. This effective request is used for the printer acquisition and for both
            // scope checks.
            var effectiveRequest = WithRotation(request, identity.Acquired.PrincipalLeaseRotation);
            var printer = await TryAcquireAsync("pos-printer-settings-read-v1",
                effectiveRequest, cacheOnly, cancellationToken).ConfigureAwait(false);
            if ((!printer.IsAvailable || printer.Envelope is null) && cacheOnly && string.Equals(
                    printer.Reason, "edge_operation_bound_print_authority_bundle_unavailable", StringComparison.Ordinal))
            {
                // The identity rotation is passed as a fallback for when the warmup's own identity
                // acquisition reports no rotation.
                QueueExactAuthorityWarmup(effectiveRequest, identity.Acquired.PrincipalLeaseRotation);
                var shared = await TryAcquireNodeSharedAsync(
                    "pos-printer-settings-read-v1", effectiveRequest, cancellationToken).ConfigureAwait(false);
                if (shared.IsAvailable)
                {
                    printer = shared;
                }
            }
            // Uses the same reason mapping as the identity step, so a cache-only miss on either
            // bundle is reported as "pending".
            if (!printer.IsAvailable || printer.Envelope is null)
            {
                return Unavailable(cacheOnly && string.Equals(printer.Reason,
                    "edge_operation_bound_print_authority_bundle_unavailable", StringComparison.Ordinal)
                        ? "edge_operation_bound_print_authority_pending"
                        : printer.Reason);
            }
            printerPayload = printer.CanonicalPayload;

            // Node-shared payloads skip the role-version and user-scope comparison inside
            // ParsePayload, but the business and null-branch checks still apply.
            var identityReadModel = ParsePayload(identityPayload, "pos-identity-settings-read-v1",
                effectiveRequest, identity.IsNodeShared);
            var printerReadModel = ParsePayload(printerPayload, "pos-printer-settings-read-v1",
                effectiveRequest, printer.IsNodeShared);
            var policy = ParsePolicy(identityReadModel);
            var routing = ParseRouting(printerReadModel, cloudBridgeDeviceId);
            // The checked cast throws OverflowException when BusinessId does not fit in an int,
            // and the catch below reports that as integrity_invalid.
            var snapshot = HybridEdgeOperationBoundPrintAuthoritySnapshotV1.Create(
                checked((int)request.BusinessId), nodeId, request.LocalDeviceId,
                cloudBridgeDeviceId, userId, request.UserScopeSha256, request.RoleVersion,
                CreatePin("pos-identity-settings-read-v1", identity.Acquired, identity.Envelope),
                CreatePin("pos-printer-settings-read-v1", printer.Acquired, printer.Envelope),
                policy, routing.Routes, routing.Assignments, routing.ProductMappings,
                routing.CategoryMappings, routing.ProductPolicies);
            // Both rotations are returned, printer first and then identity, so the caller can see
            // which lease each pinned bundle was read under.
            return new HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1(true,
                "edge_operation_bound_print_authority_available", snapshot,
                printer.Acquired.PrincipalLeaseRotation,
                identity.Acquired.PrincipalLeaseRotation);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation is never folded into the integrity_invalid result.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or JsonException or FormatException or InvalidOperationException or OverflowException)
        {
            // These are the exception types the parsing helpers, JsonSerializer, Enumerable.Single
            // and the checked cast produce. Any other exception type propagates to the caller.
            return HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1.Unavailable(
                "edge_operation_bound_print_authority_integrity_invalid");
        }
        finally
        {
            // Runs on every exit, including early returns and exceptions, so canonical payload
            // bytes do not outlive this call.
            CryptographicOperations.ZeroMemory(identityPayload);
            CryptographicOperations.ZeroMemory(printerPayload);
        }
    }

    /// <summary>
    /// Fire-and-forget: the task is discarded, and WarmExactAuthorityBundlesDetachedAsync catches
    /// every exception, so the task never faults.
    /// </summary>
    private void QueueExactAuthorityWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation? identityRotation = null)
    {
        _ = WarmExactAuthorityBundlesDetachedAsync(request, identityRotation);
    }

    /// <summary>
    /// Detached from the caller's token and result. It acquires identity, stops if that is
    /// unavailable, and otherwise acquires printer settings under the resulting rotation. The
    /// printer result is ignored, and the callback argument is a no-op in both calls.
    /// </summary>
    private async Task WarmExactAuthorityBundlesDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation? identityRotation)
    {
        try
        {
            var identity = await acquisition.AcquireDetachedAsync(
                "pos-identity-settings-read-v1",
                request,
                _ => { },
                CancellationToken.None).ConfigureAwait(false);
            if (!identity.IsAvailable)
            {
                return;
            }

            // The rotation from this identity acquisition takes precedence, and the passed-in
            // rotation is used only when this one is null.
            var effective = WithRotation(request, identity.PrincipalLeaseRotation ?? identityRotation);
            await acquisition.AcquireDetachedAsync(
                "pos-printer-settings-read-v1",
                effective,
                _ => { },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Chooses the cached or full acquisition call, then maps outcomes to reasons: thrown faults or
    /// an unavailable result give bundle_unavailable, while a failed extraction, null envelope or
    /// null GenerationId gives integrity_invalid. On success the Reason is empty.
    /// </summary>
    private async Task<AcquiredPayload> TryAcquireAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        HybridEdgeBundleAcquisitionResult acquired;
        try
        {
            acquired = cacheOnly
                ? await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false)
                : await acquisition.AcquireAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        // Every non-cancellation acquisition fault is uniformly non-authoritative; never
        // retain a transport/cache exception object in the receipt decision path.
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            // Exceptions other than cancellation and the three excluded runtime faults all
            // collapse to the same reason code.
            return AcquiredPayload.Unavailable("edge_operation_bound_print_authority_bundle_unavailable");
        }
        if (!acquired.IsAvailable)
        {
            return AcquiredPayload.Unavailable("edge_operation_bound_print_authority_bundle_unavailable");
        }
        if (!HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                acquired, request, bundleType, out var envelope, out var canonicalPayload) ||
            envelope is null || acquired.GenerationId is null)
        {
            // Any bytes the extraction produced are zeroed before being dropped, because only
            // successful payloads are handed on to be zeroed by the caller.
            CryptographicOperations.ZeroMemory(canonicalPayload);
            return AcquiredPayload.Unavailable("edge_operation_bound_print_authority_integrity_invalid");
        }
        return new AcquiredPayload(true, string.Empty, acquired, envelope, canonicalPayload);
    }

    // Rotation-fenced fallback: reads the cached node-shared print-settings bundle and accepts it
    // only when its generation, ETag, bundle type and business scope match and it carries no branch.
    private async Task<AcquiredPayload> TryAcquireNodeSharedAsync(
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        CancellationToken cancellationToken)
    {
        HybridEdgeBundleAcquisitionResult acquired;
        try
        {
            acquired = await acquisition.AcquireCachedNodePrintSettingsAsync(
                bundleType, request, cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        // Same uniform invariant as the exact path: never retain a non-cancellation
        // acquisition fault's object/message on the receipt decision path.
        catch (Exception exception) when (exception is not OutOfMemoryException
            and not StackOverflowException and not AccessViolationException)
        {
            return AcquiredPayload.Unavailable("edge_operation_bound_print_authority_bundle_unavailable");
        }
        // Unlike the exact path, the payload is decoded directly from the already verified
        // envelope instead of through TryExtractCanonicalPayload.
        var envelope = acquired.VerifiedEnvelope;
        // The ETag must equal the generation ID wrapped in double quotes. For example, a
        // 64-character lowercase hex generation abc…f needs the ETag "abc…f" including the quote
        // characters, and an uppercase digest fails IsLowercaseSha256.
        if (acquired.IsAvailable && envelope is not null &&
            acquired.GenerationId is { } generationId && IsLowercaseSha256(generationId) &&
            string.Equals(acquired.ETag, "\"" + generationId + "\"", StringComparison.Ordinal) &&
            string.Equals(envelope.Manifest.BundleType, bundleType, StringComparison.Ordinal) &&
            envelope.Manifest.BusinessId == request.BusinessId &&
            envelope.Manifest.BranchId is null &&
            HybridEdgePosPaymentBundleValidation.TryDecodeCanonicalPayload(envelope, out var canonicalPayload))
        {
            // IsNodeShared is set so that ParsePayload relaxes the per-user scope checks for this
            // payload.
            return new AcquiredPayload(true, string.Empty, acquired, envelope, canonicalPayload,
                IsNodeShared: true);
        }
        // Every failed check yields bundle_unavailable, not integrity_invalid, so a cache-only
        // caller reports the authority as pending.
        return AcquiredPayload.Unavailable("edge_operation_bound_print_authority_bundle_unavailable");
    }

    /// <summary>
    /// Accepts exactly 64 characters drawn from 0-9 and a-f. A 63-character value or one containing
    /// 'A' is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string value)
    {
        return value is not null && value.Length == 64 && value.All(
            character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// The userId must be a non-empty GUID in "D" form that matches its own lowercase "D"
    /// rendering. For example, "3F2504E0-4F89-11D3-9A0C-0305E82C3301" parses but fails the
    /// comparison because ToString("D") lowercases it. UserScopeSha256 must also equal the scope
    /// hash computed from that GUID.
    /// </summary>
    private static bool IsValidRequest(
        HybridEdgeBundleAcquisitionRequest request,
        string nodeId,
        string userId,
        Guid cloudBridgeDeviceId)
    {
        return request.IsValidForBundleType("pos-identity-settings-read-v1") &&
               request.IsValidForBundleType("pos-printer-settings-read-v1") &&
               IsCanonical(nodeId, 128) &&
               Guid.TryParseExact(userId, "D", out var parsedUserId) && parsedUserId != Guid.Empty &&
               string.Equals(userId, parsedUserId.ToString("D"), StringComparison.Ordinal) &&
               string.Equals(request.UserScopeSha256, EdgeUserScopeV1.ComputeSha256(parsedUserId),
                   StringComparison.Ordinal) &&
               cloudBridgeDeviceId != Guid.Empty;
    }

    /// <summary>
    /// Returns the same request instance when there is no rotation.
    /// </summary>
    private static HybridEdgeBundleAcquisitionRequest WithRotation(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgePrincipalLeaseRotation? rotation)
    {
        return rotation is null ? request : request.WithPrincipalLease(rotation.Token);
    }

    /// <summary>
    /// A JSON null payload deserializes to null and throws. Bundle type, business and an absent
    /// branch are always checked. Role version and user scope are checked only for exact,
    /// non-node-shared bundles.
    /// </summary>
    private static PosOperationalReadModelPayloadV1 ParsePayload(
        byte[] canonicalPayload,
        string bundleType,
        HybridEdgeBundleAcquisitionRequest request,
        bool isNodeShared = false)
    {
        var payload = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
            canonicalPayload, JsonOptions) ??
            throw new InvalidDataException("The print authority payload is unavailable.");
        if (!string.Equals(payload.BundleType, bundleType, StringComparison.Ordinal) ||
            payload.Scope.BusinessId != request.BusinessId || payload.Scope.BranchId is not null ||
            (!isNodeShared && (payload.Scope.RoleVersion != request.RoleVersion ||
             !string.Equals(payload.Scope.UserScopeSha256, request.UserScopeSha256, StringComparison.Ordinal))))
        {
            throw new InvalidDataException("The print authority payload scope is invalid.");
        }
        return payload;
    }

    /// <summary>
    /// Every response must have status 200 and a Headers value that is an empty JSON object. Any
    /// missing or mistyped flag throws. receiptCopies is read as any Int32 with no range check
    /// here.
    /// </summary>
    private static HybridEdgeOperationBoundPrintPolicyV1 ParsePolicy(PosOperationalReadModelPayloadV1 payload)
    {
        var responseIndex = JsonSerializer.Deserialize<PosScreenReadResponseIndexV1>(
            RequireResource(payload, "responses"), JsonOptions);
        if (responseIndex is null || !responseIndex.Responses.Select(response => response.RequestKey)
                .SequenceEqual(IdentitySettingsRequestKeys, StringComparer.Ordinal) ||
            responseIndex.Responses.Any(response => response.Status != 200 ||
                response.Headers.ValueKind != JsonValueKind.Object ||
                response.Headers.EnumerateObject().Any()))
        {
            throw new InvalidDataException("The identity print policy is ambiguous.");
        }
        var body = responseIndex.Responses[0].Body;
        return new HybridEdgeOperationBoundPrintPolicyV1(
            RequireBool(body, "printerModuleEnabled"),
            RequireBool(body, "kitchenModuleEnabled"),
            RequireBool(body, "autoPrintKitchenOrders"),
            RequireBool(body, "printOrderModifications"),
            RequireBool(body, "printVoidedItems"),
            RequireBool(body, "autoPrintReceipts"),
            RequireInt32(body, "receiptCopies"));
    }

    /// <summary>
    /// All five arrays must be present even when no route survives filtering. Every route is parsed
    /// before the active and device filter applies, so a malformed inactive route still fails the
    /// whole snapshot.
    /// </summary>
    private static RoutingMaterial ParseRouting(
        PosOperationalReadModelPayloadV1 payload,
        Guid cloudBridgeDeviceId)
    {
        var root = RequireResource(payload, "printerConfiguration");
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The printer configuration is invalid.");
        }
        var productMappings = NormalizeProductMappings(RequireArray(root, "productGroupMappings").EnumerateArray()
            .Select(ParseProductMapping));
        var categoryMappings = NormalizeCategoryMappings(RequireArray(root, "categoryGroupMappings").EnumerateArray()
            .Select(ParseCategoryMapping));
        var routes = RequireArray(root, "routes").EnumerateArray().Select(ParseRoute)
            .Where(route => route.IsActive && route.DeviceId == cloudBridgeDeviceId)
            .ToImmutableArray();
        // For example, routes kept for printers 7 and 9 cause an assignment for printer 12 to be
        // dropped. Product policies are not filtered.
        var printerIds = routes.Select(route => route.PrinterId).ToHashSet();
        var assignments = RequireArray(root, "printerGroupAssignments").EnumerateArray().Select(ParseAssignment)
            .Where(assignment => printerIds.Contains(assignment.PrinterId)).ToImmutableArray();
        var productPolicies = RequireArray(root, "productPrintPolicies").EnumerateArray()
            .Select(ParseProductPolicy).ToImmutableArray();
        return new RoutingMaterial(routes, assignments, productMappings, categoryMappings, productPolicies);
    }

    /// <summary>
    /// The route type is upper-cased with the invariant culture. An absent or JSON-null template
    /// becomes null.
    /// </summary>
    private static HybridEdgeOperationBoundPrinterRouteV1 ParseRoute(JsonElement value)
    {
        return new HybridEdgeOperationBoundPrinterRouteV1(
            RequireString(value, "routeKey"),
            RequireInt64(value, "printerId"),
            RequireString(value, "targetPrinterName"),
            RequireString(value, "type").ToUpperInvariant(),
            RequireInt32(value, "paperWidth"),
            RequireBool(value, "isDefault"),
            RequireBool(value, "isActive"),
            RequireGuid(value, "deviceId"),
            OptionalElement(value, "template"));
    }

    private static HybridEdgeOperationBoundPrinterGroupAssignmentV1 ParseAssignment(JsonElement value)
    {
        return new HybridEdgeOperationBoundPrinterGroupAssignmentV1(
            RequireInt64(value, "assignmentId"), RequireInt64(value, "printerId"), RequireInt64(value, "groupId"));
    }

    private static HybridEdgeOperationBoundProductGroupMappingV1 ParseProductMapping(JsonElement value)
    {
        return new HybridEdgeOperationBoundProductGroupMappingV1(
            RequireInt32(value, "productId"), RequireGuid(value, "productSyncId"), RequireInt64(value, "groupId"));
    }

    private static HybridEdgeOperationBoundCategoryGroupMappingV1 ParseCategoryMapping(JsonElement value)
    {
        return new HybridEdgeOperationBoundCategoryGroupMappingV1(
            RequireInt32(value, "categoryId"), RequireGuid(value, "categorySyncId"), RequireInt64(value, "groupId"));
    }

    /// <summary>
    /// A category ID and its sync ID must both be present or both be absent. Having only one of
    /// them throws.
    /// </summary>
    private static HybridEdgeOperationBoundProductPrintPolicyV1 ParseProductPolicy(JsonElement value)
    {
        var categoryId = OptionalInt32(value, "categoryId");
        var categorySyncId = OptionalGuid(value, "categorySyncId");
        if (categoryId.HasValue != categorySyncId.HasValue)
        {
            throw new InvalidDataException("Product category stable identity is incomplete.");
        }
        return new HybridEdgeOperationBoundProductPrintPolicyV1(
            RequireInt32(value, "productId"), RequireGuid(value, "productSyncId"),
            categoryId, categorySyncId, RequireBool(value, "shouldPrint"));
    }

    /// <summary>
    /// Enforces a one-to-one pairing between product IDs and sync IDs, with positive IDs and group
    /// and a non-empty sync ID, then collapses duplicates to one entry per sync ID. For example,
    /// (5, G, 30) and (5, G, 12) become (5, G, 12), while (5, G, …) and (6, G, …) throw.
    /// </summary>
    internal static ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1> NormalizeProductMappings(
        IEnumerable<HybridEdgeOperationBoundProductGroupMappingV1> mappings)
    {
        var byId = new Dictionary<int, Guid>();
        var byStableId = new Dictionary<Guid, int>();
        var lowestByStableId = new Dictionary<Guid, long>();
        foreach (var mapping in mappings)
        {
            if (mapping.ProductId <= 0 || mapping.ProductSyncId == Guid.Empty || mapping.GroupId <= 0 ||
                (byId.TryGetValue(mapping.ProductId, out var knownStableId) && knownStableId != mapping.ProductSyncId) ||
                (byStableId.TryGetValue(mapping.ProductSyncId, out var knownProductId) &&
                 knownProductId != mapping.ProductId))
            {
                throw new InvalidDataException("Product printer mappings contain an ambiguous stable ID.");
            }
            byId[mapping.ProductId] = mapping.ProductSyncId;
            byStableId[mapping.ProductSyncId] = mapping.ProductId;
            // Keeps the lowest group ID seen for each sync ID, regardless of input order.
            lowestByStableId[mapping.ProductSyncId] = lowestByStableId.TryGetValue(mapping.ProductSyncId, out var existing)
                ? Math.Min(existing, mapping.GroupId) : mapping.GroupId;
        }
        return lowestByStableId
            .Select(pair => new HybridEdgeOperationBoundProductGroupMappingV1(
                byStableId[pair.Key], pair.Key, pair.Value))
            .ToImmutableArray();
    }

    /// <summary>
    /// Follows the same rules and the lowest-group collapse as NormalizeProductMappings, applied to
    /// categories.
    /// </summary>
    internal static ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1> NormalizeCategoryMappings(
        IEnumerable<HybridEdgeOperationBoundCategoryGroupMappingV1> mappings)
    {
        var byId = new Dictionary<int, Guid>();
        var byStableId = new Dictionary<Guid, int>();
        var lowestByStableId = new Dictionary<Guid, long>();
        foreach (var mapping in mappings)
        {
            if (mapping.CategoryId <= 0 || mapping.CategorySyncId == Guid.Empty || mapping.GroupId <= 0 ||
                (byId.TryGetValue(mapping.CategoryId, out var knownStableId) && knownStableId != mapping.CategorySyncId) ||
                (byStableId.TryGetValue(mapping.CategorySyncId, out var knownCategoryId) &&
                 knownCategoryId != mapping.CategoryId))
            {
                throw new InvalidDataException("Category printer mappings contain an ambiguous stable ID.");
            }
            byId[mapping.CategoryId] = mapping.CategorySyncId;
            byStableId[mapping.CategorySyncId] = mapping.CategoryId;
            lowestByStableId[mapping.CategorySyncId] = lowestByStableId.TryGetValue(mapping.CategorySyncId, out var existing)
                ? Math.Min(existing, mapping.GroupId) : mapping.GroupId;
        }
        return lowestByStableId
            .Select(pair => new HybridEdgeOperationBoundCategoryGroupMappingV1(
                byStableId[pair.Key], pair.Key, pair.Value))
            .ToImmutableArray();
    }

    /// <summary>
    /// GenerationId is non-null here because both acquire paths return an available payload only
    /// after checking it.
    /// </summary>
    private static HybridEdgeOperationBoundPrintAuthorityBundlePinV1 CreatePin(
        string bundleType,
        HybridEdgeBundleAcquisitionResult acquired,
        EdgeBundleEnvelopeV1 envelope)
    {
        return new HybridEdgeOperationBoundPrintAuthorityBundlePinV1(bundleType, acquired.GenerationId!,
            envelope.Manifest.SnapshotVersion, envelope.PayloadSha256);
    }

    /// <summary>
    /// Enumerable.Single throws InvalidOperationException when zero or several resources share the
    /// name, which AcquireCoreAsync reports as integrity_invalid.
    /// </summary>
    private static JsonElement RequireResource(PosOperationalReadModelPayloadV1 payload, string name)
    {
        return payload.Resources.Single(resource => string.Equals(resource.Name, name, StringComparison.Ordinal)).Data;
    }

    private static JsonElement RequireArray(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var result) || result.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException($"The print authority '{property}' array is missing.");
        }
        return result;
    }

    /// <summary>
    /// A JSON null or non-string value fails, so an empty string is the shortest accepted value.
    /// </summary>
    private static string RequireString(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.ValueKind == JsonValueKind.String
               && result.GetString() is { } parsed
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' value is missing.");
    }

    private static bool RequireBool(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.ValueKind is
                   JsonValueKind.True or JsonValueKind.False
            ? result.GetBoolean()
            : throw new InvalidDataException($"The print authority '{property}' value is missing.");
    }

    /// <summary>
    /// TryGetInt32 throws InvalidOperationException for non-number kinds such as "3" as a string,
    /// and returns false for 1.5 or out-of-range numbers, which throws InvalidDataException. Both
    /// end up as integrity_invalid.
    /// </summary>
    private static int RequireInt32(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.TryGetInt32(out var parsed)
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' value is missing.");
    }

    private static long RequireInt64(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.TryGetInt64(out var parsed)
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' value is missing.");
    }

    /// <summary>
    /// The value must be a JSON string that parses as a GUID other than Guid.Empty.
    /// </summary>
    private static Guid RequireGuid(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.ValueKind == JsonValueKind.String
               && result.TryGetGuid(out var parsed) && parsed != Guid.Empty
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' stable ID is missing.");
    }

    /// <summary>
    /// Absent and JSON null both yield null. A string value throws InvalidOperationException from
    /// TryGetInt32 rather than returning null.
    /// </summary>
    private static int? OptionalInt32(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var result) || result.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return result.TryGetInt32(out var parsed)
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' value is invalid.");
    }

    /// <summary>
    /// Absent and JSON null yield null, while a non-string, unparsable or empty GUID throws.
    /// </summary>
    private static Guid? OptionalGuid(JsonElement value, string property)
    {
        if (!value.TryGetProperty(property, out var result) || result.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return result.ValueKind == JsonValueKind.String && result.TryGetGuid(out var parsed) &&
               parsed != Guid.Empty
            ? parsed
            : throw new InvalidDataException($"The print authority '{property}' stable ID is invalid.");
    }

    /// <summary>
    /// Clone gives an element that stays valid independently of the document it was read from.
    /// </summary>
    private static JsonElement? OptionalElement(JsonElement value, string property)
    {
        return value.TryGetProperty(property, out var result) && result.ValueKind != JsonValueKind.Null
            ? result.Clone() : null;
    }

    /// <summary>
    /// Requires a non-null, non-empty value of at most maximumLength characters, with no leading or
    /// trailing whitespace and no control characters. For example, " node1" fails.
    /// </summary>
    private static bool IsCanonical(string? value, int maximumLength)
    {
        return value is { Length: > 0 } && value.Length <= maximumLength &&
               string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
               !value.Any(char.IsControl);
    }

    private static HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1 Unavailable(string reason)
        => HybridEdgeOperationBoundPrintAuthorityAcquisitionResultV1.Unavailable(reason);

    /// <summary>
    /// Available instances from both acquire paths always carry non-null Acquired and Envelope
    /// values and the canonical payload. Unavailable instances carry nulls and an empty array.
    /// </summary>
    private sealed record AcquiredPayload(
        bool IsAvailable,
        string Reason,
        HybridEdgeBundleAcquisitionResult? Acquired,
        EdgeBundleEnvelopeV1? Envelope,
        byte[] CanonicalPayload,
        bool IsNodeShared = false)
    {
        internal static AcquiredPayload Unavailable(string reason)
            => new(false, reason, null, null, Array.Empty<byte>());
    }

    /// <summary>
    /// Groups ParseRouting's filtered and normalized arrays for passing into the snapshot.
    /// </summary>
    private sealed record RoutingMaterial(
        ImmutableArray<HybridEdgeOperationBoundPrinterRouteV1> Routes,
        ImmutableArray<HybridEdgeOperationBoundPrinterGroupAssignmentV1> Assignments,
        ImmutableArray<HybridEdgeOperationBoundProductGroupMappingV1> ProductMappings,
        ImmutableArray<HybridEdgeOperationBoundCategoryGroupMappingV1> CategoryMappings,
        ImmutableArray<HybridEdgeOperationBoundProductPrintPolicyV1> ProductPolicies);
}
