/*
 * Verifies signed operational bundles and keeps the verified result in a small cache. A bundle
 * passes only if its manifest, response body, canonical payload and embedded scope all match the
 * caller's business, role and user, and its payload hash matches. It also reads local payment
 * history only after checking each locally journaled order creation, and builds floor overlay
 * reads with settled-operation and admission-version bounds. Other helpers narrow an overlay set
 * to one order and walk JSON trees to find daily order number targets. The cache fields
 * (_verifiedSources, _verifiedSourceOrder, _verifiedSourceBytes) are only read or changed under
 * _verifiedSourceGate.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
///     Combines the verified cloud reads with the local journal into the table map, an open table's
///     detail and an order's summary, detail and label. Read-only: no write, status or view.
/// </summary>
internal sealed partial class HybridEdgeOperationalReadComposer
{
    /// <summary>
    /// Builds the set of order ids whose payment history may be read: every signed base version of
    /// type "order", plus each local order creation that passes every check. One bad entry throws
    /// for the whole read instead of being skipped. With no local order store the result is empty.
    /// </summary>
    private async Task<IReadOnlyList<LocalCurrentPaymentHistoryOrder>> ReadLocalPaymentHistoryAsync(IReadOnlyList<HybridEdgeOfflineReadBaseVersionV1> signedVersions, IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries, int businessId, string nodeId, CancellationToken cancellationToken)
    {
        if (_localCurrentOrders == null)
        {
            return [];
        }
        // The ordinal set merges an order that is both signed and created locally into one id.
        var signed = signedVersions.Where(value => value.AggregateType == "order").Select(value => value.AggregateId).ToHashSet(StringComparer.Ordinal);
        foreach (var entry in entries.Where(value => value.CommandType == "order.created" && value.AggregateType == "order"))
        {
            // Only a first creation (version 0 to 1) for this business and node with an open-order
            // snapshot payload is accepted; any other order.created entry on an order makes the
            // source invalid.
            if (entry.BusinessId != businessId || entry.NodeId != nodeId || entry.PreviousAggregateVersion != 0 || entry.ResultingAggregateVersion != 1 || entry.PayloadKind != "pos-open-order-snapshot-v1")
            {
                throw InvalidSource();
            }

            // These canonical bytes belong to this loop step and are zeroed in the finally block,
            // even when a check throws.
            var canonical = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                // FixedSha returns false unless both sides are 64 lowercase hex characters, so a
                // stored hash in uppercase fails here as well.
                if (!FixedSha(Convert.ToHexStringLower(SHA256.HashData(canonical)), entry.PayloadSha256))
                {
                    throw InvalidSource();
                }
                using var document = JsonDocument.Parse(canonical);
                var root = document.RootElement;
                var snapshot = JsonSerializer.Deserialize<PosOpenOrderSnapshot>(root.GetProperty("snapshot"), WebJson);
                // The payload must repeat the entry's business, node, operation, aggregate,
                // versions, kind and command and result hashes, and its snapshot must be version 1
                // of the same order. A payload copied under another entry therefore fails. A
                // missing property makes GetProperty throw KeyNotFoundException, not
                // InvalidDataException.
                if (root.GetProperty("businessId").GetInt32() != businessId || root.GetProperty("nodeId").GetString() != nodeId || root.GetProperty("operationId").GetString() != entry.OperationId || root.GetProperty("aggregateType").GetString() != "order" || root.GetProperty("aggregateId").GetString() != entry.AggregateId || root.GetProperty("previousAggregateVersion").GetInt64() != 0 || root.GetProperty("resultingAggregateVersion").GetInt64() != 1 || root.GetProperty("projectionKind").GetString() != entry.PayloadKind || root.GetProperty("commandSha256").GetString() != entry.CommandSha256 || root.GetProperty("resultSha256").GetString() != entry.ResultSha256 || snapshot == null || snapshot.OrderStableSyncId != entry.AggregateId || snapshot.Version != 1 || !IsSha256(snapshot.SnapshotHash))
                {
                    throw InvalidSource();
                }
                signed.Add(entry.AggregateId);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
        // Ids are passed in ordinal order, so the same inputs give the same request. The version
        // map holds only signed versions, so locally created orders have no entry. A duplicate
        // signed order id makes ToDictionary throw.
        return await _localCurrentOrders.ReadOperationalPaymentHistoryAsync(businessId, nodeId, [.. signed.OrderBy(value => value, StringComparer.Ordinal)], cancellationToken, signedVersions.Where(value => value.AggregateType == "order").ToDictionary(value => value.AggregateId, value => value.Version, StringComparer.Ordinal)).ConfigureAwait(false);
    }
    /// <summary>
    ///     Builds the settled exclusion from this node's registry, a margin before the capture time,
    ///     leaving out the operations that keep a walking-in floor read; absent when the registry is
    ///     missing, empty or inactive, or when it selects nothing.
    /// </summary>
    private HybridEdgeSettledExclusionV1? CreateFloorSettledExclusion(DateTimeOffset capturedAtUtc)
    {
        // A missing local node database is treated the same as a missing registry.
        var registry = _localNodeDatabase?.SettledOperations;
        if (registry == null || registry.Count == 0 || !registry.IsActive)
        {
            return null;
        }
        // The cut-off is the capture time minus FloorSettledMargin. The predicate selects only
        // operations that do not keep a walking-in floor read, so those command types are never
        // excluded.
        var payload = registry.SelectJson(capturedAtUtc - FloorSettledMargin, value => !KeepsWalkingInFloorRead(value.CommandType));
        // A null payload means nothing was selected, and the result is then no exclusion rather
        // than an empty one.
        return payload == null ? null : new HybridEdgeSettledExclusionV1(payload, false, null);
    }
    /// <summary>
    ///     Whether a settled operation of this command type keeps a walking-in floor read: table
    ///     moves and merges, payments and their reversals, refunds and customer account transfers.
    /// </summary>
    internal static bool KeepsWalkingInFloorRead(string commandType) =>
        commandType is "order.table-move-requested" or "order.table-merge-requested" or "payment.manual-created" or "payment.cash-created" or "payment.reversed" or "payment.refunded" or "payment.change-confirmed" or "order.refunded" or "order.customer-account-transferred" or "order.customer-account-transfer-reversed";
    /// <summary>
    /// Reads the known admission versions of the board tables when a bundle cache exists and passes
    /// them to the reader. With no tables or no cache, known stays null and the tables are passed
    /// on unchanged. Cancellation is rethrown rather than logged.
    /// </summary>
    private async Task<HybridEdgeOfflineReadOverlaySetV1> ReadFloorOverlaySetAsync(int businessId, string nodeId, ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> boardTables, HybridEdgeFloorSignedOrderScopeV1 floorSignedOrderScope, CancellationToken cancellationToken, HybridEdgeSettledExclusionV1? settledExclusion = null)
    {
        IReadOnlyDictionary<string, long>? known = null;
        if (!boardTables.IsDefaultOrEmpty && bundleCache != null)
        {
            try
            {
                known = await bundleCache.ReadNodeTableAdmissionVersionsAsync(businessId, nodeId, boardTables.Select(value => value.AggregateId).ToHashSet(StringComparer.Ordinal), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The reader's rule stays: with the floors unread no own table step is replayed.
                _logger.LogDebug("The admission floors could not be read for the floor replay bound ({ExceptionType}); no own table step is replayed in this read.", exception.GetType().Name);
                boardTables = [];
            }
        }
        return await _reader.ReadFloorOverlaySetAsync(businessId, nodeId, boardTables, floorSignedOrderScope, cancellationToken, known, settledExclusion).ConfigureAwait(false);
    }
    /// <summary>
    ///     Narrows the overlay set to the operations that touch the one order and to the discounts of
    ///     the orders those operations touch; the remaining overlay resources are carried unchanged.
    /// </summary>
    internal static HybridEdgeOfflineReadOverlaySetV1 SelectOneOrder(HybridEdgeOfflineReadOverlaySetV1 overlays, string orderStableSyncId, out IReadOnlySet<string> selectedOrderIds)
    {
        // Step one finds every operation that touched the requested order. Step two keeps all
        // entries of those operations, including entries on other aggregates. For example, a merge
        // that touched orders A and B, read for A, brings in B's entries from that merge and B's
        // discounts, but not B's other operations.
        var operationIds = overlays.AggregateEntries.Where(entry => entry.AggregateType == "order" && entry.AggregateId == orderStableSyncId).Select(entry => entry.OperationId).ToHashSet(StringComparer.Ordinal);
        var entries = overlays.AggregateEntries.Where(entry => operationIds.Contains(entry.OperationId)).ToArray();
        // Appending the requested id keeps it in the set even when no entry touches it, so its own
        // discounts still pass the filter.
        var selected = entries.Where(entry => entry.AggregateType == "order").Select(entry => entry.AggregateId).Append(orderStableSyncId).ToHashSet(StringComparer.Ordinal);
        selectedOrderIds = selected;
        return new HybridEdgeOfflineReadOverlaySetV1(entries, overlays.DiscountEntries.Where(entry => selected.Contains(entry.Payload.OrderStableSyncId)).ToArray(), overlays.CanonicalOrderIds, overlays.LocalCustomerContacts, overlays.LocalCustomerCreateProvenances, overlays.LocalCustomerCreateDependencies, overlays.InventoryLifecycleEvidence, overlays.FloorOutOfScopeFinancialEvidence, overlays.LocalOrderCustomerBases, overlays.LocalCashProjections)
        {
            // These values are not constructor arguments, so they are copied one by one from the
            // source set.
            ReplayedCanonicalTableOperationIds = overlays.ReplayedCanonicalTableOperationIds,
            RetiredStockPresentOperationIds = overlays.RetiredStockPresentOperationIds,
            RetiredStockRowsDroppedOperationIds = overlays.RetiredStockRowsDroppedOperationIds,
            InventoryStockCloudVersions = overlays.InventoryStockCloudVersions
        };
    }
    /// <summary>
    /// Checks run in a fixed order. The generation id is recomputed from the response body and
    /// compared before the cache is consulted. A cached result is therefore returned only for a
    /// body that still hashes to that id.
    /// </summary>
    private VerifiedSource RequireVerifiedSource(HybridEdgeBundleAcquisitionResult? source, string bundleType, int businessId, string nodeId, Guid userId, int roleVersion)
    {
        // The property pattern also rejects a null source.
        if (source is not { IsAvailable: true, Source: not null, Freshness: not null }
            || source.GenerationId is null
            || source.VerifiedEnvelope is null
            || businessId <= 0
            || roleVersion <= 0
            || userId == Guid.Empty
            || !IsBounded(nodeId, 128)
            || !IsSha256(source.GenerationId))
        {
            throw InvalidSource();
        }

        var envelope = source.VerifiedEnvelope;
        var manifest = envelope.Manifest;
        // The user scope is a hash of the user id. Both the manifest and the payload scope must
        // carry it, and both must have no branch id.
        var expectedUserScope = EdgeUserScopeV1.ComputeSha256(userId);
        if (!string.Equals(manifest.BundleType, bundleType, StringComparison.Ordinal)
            || manifest.BusinessId != businessId
            || manifest.BranchId is not null
            || manifest.RoleVersion != roleVersion
            || !FixedSha(manifest.UserScopeSha256, expectedUserScope)
            || !IsSha256(manifest.PayloadSha256))
        {
            throw InvalidSource();
        }

        // Both buffers start empty so the finally block can zero them whichever check throws.
        byte[] payloadBytes = [];
        byte[] exactUtf8 = [];
        try
        {
            var responseBody = source.ResponseBody;
            if (responseBody is null || responseBody.Length <= 0 || !HybridEdgeBundleAcquisitionResult.TryCreateGenerationId(responseBody, envelope, out var generationId) || !FixedSha(generationId, source.GenerationId))
            {
                throw InvalidSource();
            }
            lock (_verifiedSourceGate)
            {
                if (_verifiedSources.TryGetValue(source.GenerationId, out var cached))
                {
                    return cached.Source;
                }
            }
            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            exactUtf8 = CanonicalJsonV1.CanonicalizeToUtf8(payloadBytes);
            // The decoded payload must already be in canonical form: canonicalizing it again must
            // give the same bytes. The hash is then checked over that single form.
            if (payloadBytes.Length == 0 || !CryptographicOperations.FixedTimeEquals(payloadBytes, exactUtf8) || !FixedSha(CanonicalJsonV1.ComputeSha256Hex(payloadBytes), manifest.PayloadSha256))
            {
                throw InvalidSource();
            }

            // The payload repeats the bundle type and scope, and both are checked against the
            // values the manifest was checked against.
            var operational = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(payloadBytes, WebJson) ?? throw InvalidSource();
            if (!string.Equals(operational.BundleType, bundleType, StringComparison.Ordinal)
                || operational.Scope.BusinessId != businessId
                || operational.Scope.BranchId is not null
                || operational.Scope.RoleVersion != roleVersion
                || !FixedSha(operational.Scope.UserScopeSha256, expectedUserScope))
            {
                throw InvalidSource();
            }
            var index = ParseResponseIndex(operational, bundleType, businessId);
            var signedVersions = ParseBaseVersions(operational, bundleType);
            var verified = new VerifiedSource(source.GenerationId, manifest.PayloadSha256, expectedUserScope, index, signedVersions, operational.CapturedAtUtc);
            // The cache counts the response body length, not the payload size.
            RememberVerifiedSource(verified, responseBody.Length);
            return verified;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(exactUtf8);
        }
    }
    /// <summary>
    /// A cache bounded by entry count and total bytes, with the oldest insertion evicted first. A
    /// source larger than the byte limit is never cached. An id already present is left as it is,
    /// since another caller may have added it between the lookup and this call.
    /// </summary>
    private void RememberVerifiedSource(VerifiedSource source, int byteCount)
    {
        if (byteCount > MaximumVerifiedSourceBytes)
        {
            return;
        }
        lock (_verifiedSourceGate)
        {
            if (_verifiedSources.ContainsKey(source.GenerationId))
            {
                return;
            }
            while (_verifiedSources.Count >= MaximumVerifiedSources
                || _verifiedSourceBytes + byteCount > MaximumVerifiedSourceBytes)
            {
                // Eviction follows insertion order, not last use. For example, if the stored bytes
                // plus the new count exceed the limit, entries are removed from the front until
                // the new one fits.
                var oldest = _verifiedSourceOrder.Dequeue();
                _verifiedSourceBytes -= _verifiedSources[oldest].Footprint;
                _verifiedSources.Remove(oldest);
            }
            _verifiedSources.Add(source.GenerationId, (source, byteCount));
            _verifiedSourceOrder.Enqueue(source.GenerationId);
            _verifiedSourceBytes += byteCount;
        }
    }
    /// <summary>
    /// A customer bundle must have exactly one resource, an object named "customerContacts" bound
    /// to the business, and its index comes from that customer read. Every other bundle must have
    /// exactly one "responses" resource.
    /// </summary>
    internal static PosScreenReadResponseIndexV1 ParseResponseIndex(PosOperationalReadModelPayloadV1 operational, string bundleType, int businessId)
    {
        if (bundleType == "pos-customer-read-v1")
        {
            if (operational.Resources.Count != 1 || !string.Equals(operational.Resources[0].Name, "customerContacts", StringComparison.Ordinal) || operational.Resources[0].Data.ValueKind != JsonValueKind.Object)
            {
                throw InvalidSource();
            }
            var customerPayload = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(operational.Resources[0].Data, WebJson) ?? throw InvalidSource();
            var customer = customerPayload.OperationalRead;
            if (customerPayload.BusinessId != businessId || customer is null || customer.BusinessId != businessId || !customer.IsBoundTo(businessId, customerPayload.Contacts))
            {
                throw InvalidSource();
            }
            return customer.Responses;
        }
        if (operational.Resources.Count(resource => string.Equals(resource.Name, "responses", StringComparison.Ordinal)) != 1)
        {
            throw InvalidSource();
        }
        return operational.Resources.Single(resource => string.Equals(resource.Name, "responses", StringComparison.Ordinal)).ReadResponseIndex(true) ?? throw InvalidSource();
    }
    /// <summary>
    /// Customer bundles give one base version per customer revision. Payment-state bundles must
    /// have exactly one "aggregateVersions" resource. Every other bundle must have none and yields
    /// no versions.
    /// </summary>
    private static ImmutableArray<HybridEdgeOfflineReadBaseVersionV1> ParseBaseVersions(PosOperationalReadModelPayloadV1 operational, string bundleType)
    {
        if (bundleType == "pos-customer-read-v1")
        {
            // Single() relies on ParseResponseIndex having already required exactly one resource,
            // which RequireVerifiedSource does first.
            var customer = (JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(operational.Resources.Single().Data, WebJson) ?? throw InvalidSource()).OperationalRead ?? throw InvalidSource();
            return [.. customer.Customers.Select(customer => new HybridEdgeOfflineReadBaseVersionV1("customer", customer.CustomerStableSyncId, customer.CustomerRevision))];
        }
        var versionResources = operational.Resources.Where(resource => string.Equals(resource.Name, "aggregateVersions", StringComparison.Ordinal)).ToArray();
        if (bundleType != "pos-payment-state-read-v1")
        {
            if (versionResources.Length != 0)
            {
                throw InvalidSource();
            }
            return [];
        }
        if (versionResources.Length != 1)
        {
            throw InvalidSource();
        }
        var versions = JsonSerializer.Deserialize<PosOperationalAggregateVersionV1[]>(versionResources[0].Data, WebJson) ?? throw InvalidSource();
        return [.. versions.Select(version => new HybridEdgeOfflineReadBaseVersionV1(version.AggregateType, version.AggregateId, version.Version))];
    }
    private static bool IsBounded(string? value, int maximumLength)
    {
        // Rejects null, blank, too long, padded, non-NFC or control-character values. For example,
        // "node-1 " fails the trim comparison.
        return !string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength && string.Equals(value, value.Trim(), StringComparison.Ordinal) && value.IsNormalized(NormalizationForm.FormC) && value.All(character => !char.IsControl(character));
    }
    /// <summary>
    /// 64 lowercase hex characters encode 32 bytes; uppercase is rejected.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character => char.IsAsciiHexDigitLower(character));
    private static bool FixedSha(string? left, string? right)
    {
        if (!IsSha256(left) || !IsSha256(right))
        {
            return false;
        }

        // Comparing decoded bytes in fixed time means the time taken does not depend on where the
        // two hashes differ.
        var leftBytes = Convert.FromHexString(left!);
        var rightBytes = Convert.FromHexString(right!);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
    /// <summary>
    /// Every validation failure here uses this one exception type and message.
    /// </summary>
    private static InvalidDataException InvalidSource() => new("The verified operational read source is invalid.");

    /// <summary>
    /// Walks the JSON tree recursively. An object with "orderNumber" and a valid id either records
    /// an existing daily number in carried, where the first one for an id wins, or is queued in
    /// pending when it has no "dailyOrderNumber" key at all. An object with that key but no
    /// readable value goes to neither list.
    /// </summary>
    private static void CollectDailyTargets(JsonNode? node, List<(JsonObject Order, string OrderStableSyncId)> pending, Dictionary<string, HybridEdgeLocalDailyOrderNumberV1.DisplayDaily> carried)
    {
        switch (node)
        {
            case JsonObject order:
                if (order.ContainsKey("orderNumber") && DailyOrderId(order) is { } orderStableSyncId)
                {
                    if (HybridEdgeLocalDailyOrderNumberV1.FromJson(order) is { } applied)
                    {
                        carried.TryAdd(orderStableSyncId, applied);
                    }
                    else if (!order.ContainsKey("dailyOrderNumber"))
                    {
                        pending.Add((order, orderStableSyncId));
                    }
                }
                // The walk continues into a matched object's children, so orders nested inside
                // orders are found too.
                foreach (var property in order)
                {
                    CollectDailyTargets(property.Value, pending, carried);
                }
                break;
            case JsonArray array:
                foreach (var item in array)
                {
                    CollectDailyTargets(item, pending, carried);
                }
                break;
        }
    }
    /// <summary>
    /// Keys are tried in DailyOrderIdKeys order. The first text that parses in hyphenated "D" form
    /// and is not the empty Guid wins, and it is returned as written, not normalized.
    /// </summary>
    private static string? DailyOrderId(JsonObject value)
    {
        foreach (var propertyName in DailyOrderIdKeys)
        {
            var text = HybridEdgeLocalDailyOrderNumberV1.Text(value, propertyName);
            if (text is not null && Guid.TryParseExact(text, "D", out var guid) && guid != Guid.Empty)
            {
                return text;
            }
        }
        return null;
    }
    /// <summary>
    /// True when the node, or any object beneath it, is one of the target objects.
    /// </summary>
    private static bool ContainsAny(JsonNode? node, HashSet<JsonObject> targets) => node switch
    {
        JsonObject value => targets.Contains(value) || value.Any(child => ContainsAny(child.Value, targets)),
        JsonArray value => value.Any(child => ContainsAny(child, targets)),
        _ => false
    };
}
