/*
 * Serves the local node's HTTP reads of operational orders and tables, and also handles the POS
 * low-stock acknowledgement intake and recognises the manual print route. Order reads are
 * scope-checked against the configured business and node. The order list is then serialized either
 * as plain view JSON or as a JSON tree enriched according to the Accept header and the opt-in
 * query flags. Table reads pass an ordered chain of gates before the read service is called:
 * selector parse, lease scope, local permission, service presence, trusted clock, then bundle
 * acquisition authority. Each failed gate writes its own status and stops the chain. Repeated
 * order-read scope failures are logged through a static, throttled dictionary shared by every
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using DraviLin.Shared;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// True only when the lease is valid, has a positive business id and a non-blank node id, and
    /// both ids equal the configured ones. The node id comparison is ordinal, so it is
    /// case-sensitive: a lease with business 7 and node "a" fails against configuration 7 and "A".
    /// A null configured business never equals the positive lease business, so it also fails.
    /// </summary>
    internal static bool HasExactLocalOperationalOrderReadScope(
        LocalNodeDeviceLeaseValidationResult? lease,
        int? configuredBusinessId,
        string? configuredNodeId)
    {
        return lease is
        {
            IsValid: true,
            BusinessId: > 0
        } && !string.IsNullOrWhiteSpace(lease.NodeId)
          && configuredBusinessId == lease.BusinessId
          && string.Equals(
              configuredNodeId,
              lease.NodeId,
              StringComparison.Ordinal);
    }

    /// <summary>
    /// The same check against this node's configured business and node.
    /// </summary>
    private bool HasExactLocalOperationalOrderReadScope(LocalNodeDeviceLeaseValidationResult? lease)
    {
        // Configuration is read on every call, so a changed business or node id applies from the
        // next request onwards.
        var configuration = _configurationService.GetConfiguration();
        return HasExactLocalOperationalOrderReadScope(
            lease,
            configuration.BusinessId,
            configuration.LocalNode?.NodeId);
    }

    /// <summary>
    /// Writes an order-read answer. HEAD gets the same status with an empty body. A null view
    /// produces an object holding only the error code. Otherwise the orders are serialized with
    /// whatever extra sidecar maps the caller supplied.
    /// </summary>
    private static Task WriteLocalOperationalOrderReadResponseAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        int statusCode,
        string reason,
        string error,
        HybridEdgeLocalOperationalOrderList? view,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, bool>>? itemStockDefaults = null,
        IReadOnlyDictionary<string, int>? guestCounts = null,
        IReadOnlyDictionary<string, HybridEdgeCustomerCollectionSettlementV1>? settlements = null,
        HybridEdgeCloudBehindOrderMarksV1? cloudBehind = null)
    {
        var body = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : view is null
                ? JsonSerializer.Serialize(new { error }, JsonOptions)
                : SerializeLocalOperationalOrders(
                    view,
                    request,
                    itemStockDefaults,
                    guestCounts,
                    settlements,
                    cloudBehind);
        return WriteResponseAsync(
            stream,
            statusCode,
            reason,
            body,
            cancellationToken,
            true);
    }

    /// <summary>
    /// Copies only the platform facts that are present. Absent facts leave their key out entirely
    /// instead of writing JSON null.
    /// </summary>
    private static void SetPlatformExtras(JsonObject extras, LocalCurrentOrderPlatformFactsV1 facts)
    {
        if (facts.PlatformOrderChannel is { } channel)
        {
            extras["platformOrderChannel"] = channel;
        }

        if (facts.PlatformDisplayCode is { } displayCode)
        {
            extras["platformDisplayCode"] = displayCode;
        }

        if (facts.PlatformFulfilment is { } fulfilment)
        {
            extras["platformFulfilment"] = fulfilment;
        }

        if (facts.PlatformCollection is { } collection)
        {
            extras["platformCollection"] = collection;
        }

        if (facts.CourierPaysAmount is { } courierPaysAmount)
        {
            extras["courierPaysAmount"] = courierPaysAmount;
        }
    }

    /// <summary>
    /// Produces the order-list JSON. When no representation or extra applies, it returns the view
    /// as-is. Otherwise it builds a JsonNode tree and adds per-order fields at the same index as
    /// the view's Orders array.
    /// </summary>
    private static string SerializeLocalOperationalOrders(
        HybridEdgeLocalOperationalOrderList view,
        LocalNodeHttpRequest request,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, bool>>? itemStockDefaults = null,
        IReadOnlyDictionary<string, int>? guestCounts = null,
        IReadOnlyDictionary<string, HybridEdgeCustomerCollectionSettlementV1>? settlements = null,
        HybridEdgeCloudBehindOrderMarksV1? cloudBehind = null)
    {
        // The Accept value must equal one of the three media types as a whole string, ignoring
        // case. A header that lists several types, or carries parameters, does not select the
        // richer representation.
        var usesV2 = request.Headers.TryGetValue("Accept", out var accept) && (
            string.Equals(
                accept,
                "application/vnd.renbevex.local-orders.v2+json",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                accept,
                "application/vnd.renbevex.local-orders.v3+json",
                StringComparison.OrdinalIgnoreCase) ||
            string.Equals(
                accept,
                LocalOrdersStockRepresentation,
                StringComparison.OrdinalIgnoreCase));
        // The complimentary section is opt-in through the query value complimentary=v1, and that
        // value is compared case-sensitively.
        var readsComplimentary = string.Equals(
            TryGetQueryValue(request.Query, "complimentary"),
            "v1",
            StringComparison.Ordinal);
        // The complimentary section applies only if at least one item in any order actually has
        // complimentary data, so opting in alone does not force the tree path.
        var hasComplimentary = readsComplimentary
            && view.Orders.Any(static order => order.Snapshot.Items.Any(
                static item => item.Complimentary is not null));
        var readsOrderExtras = string.Equals(
            TryGetQueryValue(request.Query, "orderExtras"),
            "v1",
            StringComparison.Ordinal);
        // Held items are computed only when orderExtras=v1 is requested. Otherwise heldItems stays
        // null and contributes nothing below.
        var heldItems = readsOrderExtras ? WaitingHeldItems(view) : null;
        var hasDaily = readsOrderExtras
            && view.Orders.Any(static order => order.Daily is not null);
        var hasPlatform = readsOrderExtras
            && view.Orders.Any(static order => HasPlatformExtras(order.Platform));
        // Guest counts and settlements count as extras only when some order in this view has an
        // entry for them. Unlike held items, daily numbers and platform facts, these two do not
        // depend on the orderExtras query flag.
        var hasExtras = (guestCounts is { Count: > 0 } &&
                view.Orders.Any(order => guestCounts.ContainsKey(order.OrderStableSyncId)))
            || (settlements is { Count: > 0 } &&
                view.Orders.Any(order => settlements.ContainsKey(order.OrderStableSyncId)))
            || heldItems?.Count > 0
            || hasDaily
            || hasPlatform;
        // The cloud-behind sidecar resolves by the same (businessId,nodeId,syncId) bundle the row
        // belongs to, so it is computed here; a view with no marks contributes exactly nothing.
        Dictionary<string, JsonObject>? cloudBehindByOrderId = null;
        // Cloud-behind sidecars need both a marks source and the query value cloudBehind=v1. The
        // dictionary is created lazily, so it stays null when no order has a mark.
        if (cloudBehind is not null && string.Equals(
                TryGetQueryValue(request.Query, "cloudBehind"),
                "v1",
                StringComparison.Ordinal))
        {
            foreach (var orderView in view.Orders)
            {
                var sidecar = CloudBehindSidecar(
                    cloudBehind, view.BusinessId, view.NodeId, orderView.OrderStableSyncId);
                // Only orders with a mark get an entry, keyed ordinally by their stable sync id.
                if (sidecar is not null)
                {
                    (cloudBehindByOrderId ??= new Dictionary<string, JsonObject>(
                        StringComparer.Ordinal))[orderView.OrderStableSyncId] = sidecar;
                }
            }
        }
        // Fast path: nothing would be added, so the view is serialized directly without building a
        // node tree.
        if (!usesV2 && !hasComplimentary && !hasExtras && cloudBehindByOrderId is null)
        {
            return JsonSerializer.Serialize(view, JsonOptions);
        }

        // accept comes from the earlier TryGetValue. When the header is absent it is null, so the
        // v4 contract is not selected.
        var usesV4Contract = string.Equals(
            accept,
            LocalOrdersStockRepresentation,
            StringComparison.OrdinalIgnoreCase);
        var body = JsonSerializer.SerializeToNode(view, JsonOptions)!;
        // The serialized "orders" array is indexed in step with view.Orders below, so both must
        // keep the same order and count.
        var orders = (JsonArray)body["orders"]!;
        for (var index = 0; index < view.Orders.Length; index++)
        {
            var current = view.Orders[index];
            if (hasComplimentary)
            {
                var complimentaryItems = current.Snapshot.Items
                    .Where(static item => item.Complimentary is not null)
                    .ToArray();
                if (complimentaryItems.Length > 0)
                {
                    // Each complimentary item is listed by its item sync id together with its list
                    // total price.
                    orders[index]!["complimentaryItems"] = new JsonArray(complimentaryItems
                        .Select(static item => (JsonNode)new JsonObject
                        {
                            ["orderItemStableSyncId"] = item.OrderItemStableSyncId,
                            ["listTotalPrice"] = item.Complimentary!.TotalPrice
                        })
                        .ToArray());
                }
            }

            if (hasExtras)
            {
                // A fresh extras object is built for each order and attached only if something was
                // put into it.
                var extras = new JsonObject();
                if (guestCounts is not null &&
                    guestCounts.TryGetValue(current.OrderStableSyncId, out var guestCount))
                {
                    extras["guestCount"] = guestCount;
                }

                if (settlements is not null &&
                    settlements.TryGetValue(
                        current.OrderStableSyncId,
                        out var settlement))
                {
                    // When no remaining amount is known, remaining is written as JSON null beside
                    // the settled value.
                    extras["customerAccountCollection"] = new JsonObject
                    {
                        ["settled"] = settlement.Settled,
                        ["remaining"] = settlement.Remaining is { } remaining
                            ? JsonValue.Create(remaining)
                            : null
                    };
                }

                if (heldItems is not null &&
                    heldItems.TryGetValue(
                        current.OrderStableSyncId,
                        out var heldIdentities))
                {
                    // Held item ids are written in the order WaitingHeldItems collected them,
                    // already de-duplicated.
                    extras["heldItems"] = new JsonArray(heldIdentities
                        .Select(static id => (JsonNode)JsonValue.Create(id)!)
                        .ToArray());
                }

                if (hasDaily)
                {
                    if (current.Daily is { } daily)
                    {
                        // The daily order number is written into extras by its own type's helper.
                        HybridEdgeLocalDailyOrderNumberV1.SetOn(extras, daily);
                    }
                }

                if (hasPlatform)
                {
                    if (current.Platform is { } facts)
                    {
                        SetPlatformExtras(extras, facts);
                    }
                }

                if (extras.Count > 0)
                {
                    orders[index]!["orderExtras"] = extras;
                }
            }

            if (cloudBehindByOrderId is not null
                && cloudBehindByOrderId.TryGetValue(
                    current.OrderStableSyncId,
                    out var behind))
            {
                // A copy is attached, leaving the dictionary's node without a parent in the
                // response tree.
                orders[index]!["cloudBehind"] = behind.DeepClone();
            }

            if (usesV2)
            {
                // The order's own creation time is used first, falling back to the canonical
                // terminal metadata. A value at or before the Unix epoch, for example a default
                // DateTimeOffset, is not written.
                var createdAt = current.CreatedAtUtc
                    ?? current.CanonicalTerminalMetadata?.CreatedAtUtc;
                if (createdAt is { } createdAtUtc && createdAtUtc > DateTimeOffset.UnixEpoch)
                {
                    orders[index]!["createdAtUtc"] = createdAtUtc;
                }

                // Only the v3 and v4 Accept types receive original payment allocations on refunds.
                if ((usesV4Contract || string.Equals(
                        accept,
                        "application/vnd.renbevex.local-orders.v3+json",
                        StringComparison.OrdinalIgnoreCase))
                    && current.CanonicalTerminalMetadata is { } canonical)
                {
                    var refunds = orders[index]?["canonicalTerminalMetadata"]?["refunds"]
                        as JsonArray;
                    if (refunds is not null)
                    {
                        // Refund entries are matched by position, so the serialized refunds array
                        // must follow canonical.Refunds in order and length.
                        for (var refundIndex = 0; refundIndex < canonical.Refunds.Length; refundIndex++)
                        {
                            refunds[refundIndex]!["originalPaymentAllocations"] =
                                JsonSerializer.SerializeToNode(
                                    canonical.Refunds[refundIndex].OriginalPaymentAllocations,
                                    JsonOptions);
                        }
                    }
                }

                // The stock fork is defaults, not a policy: the server never chooses. An item
                // without a default carries an explicit null.
                if (usesV4Contract && itemStockDefaults is not null
                    && itemStockDefaults.TryGetValue(
                        current.OrderStableSyncId,
                        out var defaults))
                {
                    // Written only for the v4 contract and only for orders present in
                    // itemStockDefaults. Each entry pairs an item sync id with its return-to-stock
                    // default.
                    orders[index]!["itemStockDefaults"] = new JsonArray(current.Snapshot.Items
                        .Select(item => (JsonNode)new JsonObject
                        {
                            ["orderItemStableSyncId"] = item.OrderItemStableSyncId,
                            ["returnToStockDefault"] = defaults.TryGetValue(
                                item.OrderItemStableSyncId,
                                out var value)
                                ? JsonValue.Create(value)
                                : null
                        })
                        .ToArray());
                }
            }
        }
        // The enriched tree is serialized with the same options as the fast path.
        return body.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Maps each open order to the distinct ids of its items that the fire kernel reports as
    /// fireable. Closed orders and orders whose items array is default or empty are skipped. Orders
    /// with no fireable item are left out, so every entry has at least one id.
    /// </summary>
    private static IReadOnlyDictionary<string, string[]> WaitingHeldItems(
        HybridEdgeLocalOperationalOrderList view)
    {
        var held = new Dictionary<string, string[]>(StringComparer.Ordinal);
        foreach (var order in view.Orders)
        {
            if (PosOrderItemFireRule.IsClosed(order.Snapshot.Status) ||
                order.Snapshot.Items.IsDefaultOrEmpty)
            {
                continue;
            }

            var identities = order.Snapshot.Items
                .Where(PosOrderItemFireKernel.IsFireable)
                .Select(static item => item.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal)
                .ToArray();
            if (identities.Length != 0)
            {
                held[order.OrderStableSyncId] = identities;
            }
        }

        return held;
    }

    /// <summary>
    /// Logs a read refused by scope at most once per minute for each device and failure pair. The
    /// logged Answer is 503 when pending is true and 404 otherwise.
    /// </summary>
    private void NoteLocalOperationalOrderReadScopeFailure(
        LocalNodeDeviceLeaseValidationResult? lease,
        string failure,
        bool pending)
    {
        // The device id is logged only as the first eight lowercase hex characters of its SHA-256
        // hash, which is the first four hash bytes. A missing or empty device id is logged as
        // "none".
        var deviceSubject = lease?.DeviceId is { Length: > 0 } deviceId
            ? Convert.ToHexString(SHA256.HashData(
                      Encoding.UTF8.GetBytes(deviceId)))[..8].ToLowerInvariant()
            : "none";

        // A device retries this read every few seconds; the second attempt would be the
        // same sentence. One line per cause per minute is enough to act on, and a
        // forgotten admission re-announces within a minute.
        var key = deviceSubject + ':' + failure;
        // Environment.TickCount64 counts milliseconds since system start, so the 60000 window is
        // one minute and wall-clock changes do not affect it.
        var nowTicks = Environment.TickCount64;
        if (ScopeFailureNotedAt.TryGetValue(key, out var notedAt)
            && nowTicks - notedAt < 60000)
        {
            return;
        }

        // Bounds the shared dictionary to 256 keys. When that size is reached, every entry is
        // dropped at once, so the throttle restarts for all devices.
        if (ScopeFailureNotedAt.Count >= 256)
        {
            ScopeFailureNotedAt.Clear();
        }

        ScopeFailureNotedAt[key] = nowTicks;
        _logger.LogInformation(
            "Local order read outside its scope. Reason={Reason}, Answer={Answer}, Device={Device}",
            failure,
            pending ? 503 : 404,
            deviceSubject);
    }

    /// <summary>
    /// Answers a table read. It validates the selector (400), then lease scope (404), then the
    /// local CanViewOpenTables permission (403). It then checks service presence and the trusted
    /// clock (503), and acquisition authority (403 or 503), before reading through the service.
    /// </summary>
    private async Task HandleHybridEdgeLocalOperationalTableReadRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? authenticatedLease,
        CancellationToken cancellationToken)
    {
        // The out selector is checked for null as well as the boolean result before selector.Value
        // is used below.
        if (!TryMapHybridEdgeLocalOperationalTableReadRequest(
                request,
                out var selector) ||
            selector is null)
        {
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                400,
                "Bad Request",
                "edge_pos_local_operational_table_selector_invalid",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A lease scoped to another business or node is answered as not found.
        if (!HasExactLocalOperationalTableReadScope(authenticatedLease))
        {
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                404,
                "Not Found",
                "edge_pos_local_operational_table_not_found",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Local authority is checked before any cloud acquisition.
        var localSnapshot = await ResolveAuthoritativePermissionSnapshotAsync(
            authenticatedLease,
            cancellationToken).ConfigureAwait(false);
        // A missing permission snapshot is refused exactly like a snapshot without the permission.
        if (localSnapshot is null || !HasExplicitPermission(localSnapshot, "CanViewOpenTables"))
        {
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                403,
                "Forbidden",
                "edge_pos_local_operational_table_forbidden",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        if (_hybridEdgeLocalOperationalTableReadService is null)
        {
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                503,
                "Service Unavailable",
                "edge_pos_local_operational_table_unavailable",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // The trusted time comes from the edge bundle clock. Without it no acquisition request can
        // be built, so the read is refused as unavailable.
        var trustedNowValue = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken)
            .ConfigureAwait(false);
        if (trustedNowValue is not { } trustedNow)
        {
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                503,
                "Service Unavailable",
                "edge_pos_local_operational_table_clock_unavailable",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var acquisition = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        // A lease bound to a managed LAN session uses the managed LAN factory. Both paths request
        // no particular branch.
        var factoryResult = authenticatedLease?.ManagedLanSessionBinding is null
            ? acquisition.Create(authenticatedLease, requestedBranchId: null, trustedNow)
            : acquisition.CreateManagedLan(
                authenticatedLease,
                requestedBranchId: null,
                trustedNow);
        // The binding must also carry authority for the pos-floor-screen-read-v1 bundle type and
        // match the lease, as checked by HasExactHybridEdgeOperationalReadAuthority.
        if (!factoryResult.IsCreated ||
            !HasExactHybridEdgeOperationalReadAuthority(
                factoryResult.Binding,
                authenticatedLease,
                "pos-floor-screen-read-v1"))
        {
            // Only a missing cloud credential or a missing clock from the factory counts as
            // unavailable (503). Every other failure, including a created binding that fails the
            // authority check, is answered 403.
            var serviceUnavailable = factoryResult.Reason is
                "edge_bundle_cloud_credential_unavailable" or
                "edge_bundle_clock_unavailable";
            await WriteLocalOperationalTableReadResponseAsync(
                stream,
                request,
                serviceUnavailable ? 503 : 403,
                serviceUnavailable ? "Service Unavailable" : "Forbidden",
                serviceUnavailable
                    ? "edge_pos_local_operational_table_unavailable"
                    : "edge_pos_local_operational_table_forbidden",
                view: null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // The binding is non-null here, because the authority check above returns false for a null
        // binding.
        var result = await _hybridEdgeLocalOperationalTableReadService.ReadAsync(
            factoryResult.Binding!,
            selector.Value,
            cancellationToken).ConfigureAwait(false);

        // Available without a view, and any kind other than Available or NotFound, both become
        // 503.
        var (statusCode, reason) = result.Kind switch
        {
            HybridEdgeLocalOperationalTableReadKind.Available when result.View is not null
                => (200, "OK"),
            HybridEdgeLocalOperationalTableReadKind.NotFound
                => (404, "Not Found"),
            _ => (503, "Service Unavailable")
        };

        // The service's reason is always passed as the error code, but the view is sent only with
        // a 200.
        await WriteLocalOperationalTableReadResponseAsync(
            stream,
            request,
            statusCode,
            reason,
            result.Reason,
            statusCode == 200 ? result.View : null,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Applies the same lease rule as the order-read scope: a valid lease, a positive business, a
    /// non-blank node, and an ordinal match against the configuration.
    /// </summary>
    private bool HasExactLocalOperationalTableReadScope(
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        if (lease is not { IsValid: true, BusinessId: > 0 } ||
            string.IsNullOrWhiteSpace(lease.NodeId))
        {
            return false;
        }

        var configuration = _configurationService.GetConfiguration();
        return configuration.BusinessId == lease.BusinessId
            && string.Equals(
                configuration.LocalNode?.NodeId,
                lease.NodeId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Same body rules as the order-read writer, except that a view is serialized directly with no
    /// enrichment.
    /// </summary>
    private static Task WriteLocalOperationalTableReadResponseAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        int statusCode,
        string reason,
        string error,
        HybridEdgeLocalOperationalTableReadView? view,
        CancellationToken cancellationToken)
    {
        var body = request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
            ? string.Empty
            : view is null
                ? JsonSerializer.Serialize(new { error }, JsonOptions)
                : JsonSerializer.Serialize(view, JsonOptions);
        return WriteResponseAsync(
            stream,
            statusCode,
            reason,
            body,
            cancellationToken,
            true);
    }

    /// <summary>
    /// Recognises the table route by running the full selector parse and discarding the selector.
    /// </summary>
    internal static bool IsHybridEdgeLocalOperationalTableReadRequest(
        LocalNodeHttpRequest request)
    {
        return TryMapHybridEdgeLocalOperationalTableReadRequest(
            request,
            out _);
    }

    /// <summary>
    /// Accepts only GET or HEAD on the exact table path. The query must begin with either the sync
    /// id prefix or the table id prefix, and everything after that prefix is taken as the value.
    /// Any trailing parameter therefore makes the parse fail.
    /// </summary>
    private static bool TryMapHybridEdgeLocalOperationalTableReadRequest(
        LocalNodeHttpRequest request,
        out HybridEdgeLocalOperationalTableReadSelector? selector)
    {
        selector = null;
        if ((!request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
             !request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)) ||
            !request.Path.Equals(
                HybridEdgeLocalOperationalTableReadPath,
                StringComparison.Ordinal))
        {
            return false;
        }

        // A canonical syncId is preferred; the id-only form is kept for compatibility.
        if (request.Query.StartsWith(
                HybridEdgeLocalOperationalTableSyncIdQuery,
                StringComparison.Ordinal))
        {
            // The sync id must be a non-empty Guid in lowercase hyphenated form. Uppercase or
            // braced forms are rejected.
            var syncId = request.Query[HybridEdgeLocalOperationalTableSyncIdQuery.Length..];
            if (!TryParseCanonicalStableSyncId(syncId))
            {
                return false;
            }

            selector = new HybridEdgeLocalOperationalTableReadSelector(
                TableStableSyncId: syncId,
                CanonicalTableId: null);
            return true;
        }

        if (!request.Query.StartsWith(
                HybridEdgeLocalOperationalTableIdQuery,
                StringComparison.Ordinal))
        {
            return false;
        }

        var candidate = request.Query[HybridEdgeLocalOperationalTableIdQuery.Length..];
        // NumberStyles.None rejects signs and whitespace, TryParse rejects values beyond int
        // range, and zero fails the positive check. The round-trip comparison rejects leading
        // zeros: "007" parses to 7, but "7" differs from "007".
        if (!int.TryParse(
                candidate,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var tableId) ||
            tableId <= 0 ||
            !string.Equals(
                tableId.ToString(CultureInfo.InvariantCulture),
                candidate,
                StringComparison.Ordinal))
        {
            return false;
        }

        selector = new HybridEdgeLocalOperationalTableReadSelector(
            TableStableSyncId: null,
            CanonicalTableId: tableId);
        return true;
    }

    /// <summary>
    /// Returns false without writing anything when the intake service is absent or the request is
    /// not a low-stock acknowledgement, so the caller can route it elsewhere. Otherwise it always
    /// writes exactly one response and returns true.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgePosLowStockAcknowledgementAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2 is null ||
            !HybridEdgePosLowStockAcknowledgementHostAdapterV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgePosLowStockAcknowledgementCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        var (statusCode, reason, applied) =
            HybridEdgePosLowStockAcknowledgementHostAdapterV2.Resolve(result);
        var receiptId = result.ReceiptId;
        // The operation id is echoed only for accepted requests. The command status path is built
        // only from a non-empty receipt id, which is URI-escaped between the path prefix and
        // suffix.
        await WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(
                new
                {
                    accepted = result.IsAccepted,
                    applied,
                    reason = result.Reason,
                    operationId = result.IsAccepted ? request.OperationId : null,
                    receiptId,
                    localSequence = result.LocalSequence,
                    resultSha256 = result.ResultSha256,
                    commandStatusPath = receiptId is { Length: > 0 }
                        ? HybridEdgeCommandStatusPathPrefix +
                          Uri.EscapeDataString(receiptId) +
                          HybridEdgeCommandStatusPathSuffix
                        : null
                },
                JsonOptions),
            cancellationToken,
            true).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Matches the path exactly and the method case-sensitively, so only the uppercase GET and POST
    /// qualify.
    /// </summary>
    private static bool IsManualPrintRequest(LocalNodeHttpRequest request)
    {
        return request.Path == ManualPrintPath
            && request.Method is "GET" or "POST";
    }

    /// <summary>
    /// One log line per device and cause per minute; see NoteLocalOperationalOrderReadScopeFailure.
    /// </summary>
    private static readonly ConcurrentDictionary<string, long> ScopeFailureNotedAt = new(StringComparer.Ordinal);

    /// <summary>
    /// Checks the same five facts that SetPlatformExtras writes, so hasPlatform is true exactly
    /// when at least one order would gain a platform field.
    /// </summary>
    private static bool HasPlatformExtras(LocalCurrentOrderPlatformFactsV1? facts)
        => facts is not null &&
           (facts.PlatformOrderChannel is not null ||
            facts.PlatformDisplayCode is not null ||
            facts.PlatformFulfilment is not null ||
            facts.PlatformCollection is not null ||
            facts.CourierPaysAmount is not null);

    /// <summary>
    /// The cloud-behind state of one order in the view's scope, or null when the order carries no
    /// mark.
    /// </summary>
    private static JsonObject? CloudBehindSidecar(
        HybridEdgeCloudBehindOrderMarksV1 marks,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        // The marks are looked up by business, node and order sync id. The caller passes the
        // view's business and node, so marks from another scope are not found.
        var view = marks.ReadView(new LocalCurrentOrderKey(businessId, nodeId, orderStableSyncId));
        // The sidecar always has these four keys, each written with whatever value the mark view
        // holds.
        return view is null
            ? null
            : new JsonObject
            {
                ["state"] = view.State,
                ["targetVersion"] = view.TargetVersion,
                ["remainingMs"] = view.RemainingMs,
                ["releaseReason"] = view.ReleaseReason,
            };
    }

    /// <summary>
    /// Only the lowercase hyphenated form of a non-empty Guid is a canonical stable sync id.
    /// </summary>
    private static bool TryParseCanonicalStableSyncId(string? value)
        => Guid.TryParseExact(value, "D", out var parsed) &&
           parsed != Guid.Empty &&
           string.Equals(parsed.ToString("D"), value, StringComparison.Ordinal);

    /// <summary>
    /// The acquisition binding must belong to the same business, node and user as the lease, may
    /// read the bundle, and the lease's role snapshot must pass the operational read policy.
    /// </summary>
    private static bool HasExactHybridEdgeOperationalReadAuthority(
        HybridEdgeBundleAcquisitionAuthorityBinding? binding,
        LocalNodeDeviceLeaseValidationResult? lease,
        string bundleType)
    {
        // Business and node ids must match exactly, while user ids are compared ignoring case. The
        // lease must also carry a user, a role snapshot and a permissions hash, or the check fails
        // before any policy is consulted.
        if (binding is null ||
            lease is not { IsValid: true, BusinessId: > 0 } ||
            lease.UserId is null ||
            lease.RoleSnapshotJson is null ||
            lease.PermissionsHash is null ||
            binding.BusinessId != lease.BusinessId ||
            !string.Equals(binding.NodeId, lease.NodeId, StringComparison.Ordinal) ||
            !string.Equals(binding.UserId, lease.UserId, StringComparison.OrdinalIgnoreCase) ||
            !binding.AcquisitionRequest.IsValidForBundleType(bundleType))
        {
            return false;
        }

        // The role snapshot must verify against the permissions hash, business, user and role
        // version before the operational read policy is evaluated for this bundle type.
        return LocalNodeRoleSnapshotIntegrity.TryValidate(
                   lease.RoleSnapshotJson,
                   lease.PermissionsHash,
                   lease.BusinessId,
                   lease.UserId,
                   lease.RoleVersion,
                   out var snapshot)
               && snapshot is not null
               && CanReadHybridEdgeOperationalRead(snapshot, bundleType);
    }
}
