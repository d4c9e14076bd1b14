/*
 * Answers a terminal's operational reads from this node. The order read handler checks scope and
 * permission once, then dispatches by path (compared case-insensitively) to payment history,
 * closed orders, the day summary, the receipt read, payments, unsynced money work or the current
 * order. Bundle reads build a cloud acquisition request from the lease, acquire the signed bundle
 * and have the composer join the node's local work onto it. The cloud-behind and authority-current
 * handlers answer from in-memory marks and runtime availability. Shared helpers parse time ranges
 * and order selectors, and turn a null read into 503; a HEAD request receives an empty body.
 */
using System.Globalization;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService
{
    /// <summary>
    /// The operational order reads a terminal makes while the cloud is away: one order by its
    /// stable sync id, its receipt read, payments and unsynced money work, the closed orders, the
    /// payment history page and the day's payment summary.
    /// Each answers from this node's own chain and current rows, in the lease's exact scope.
    /// </summary>
    private async Task HandleHybridEdgeLocalOperationalOrderReadRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // A lease scoped to another business or node is answered as not found.
        if (!HasExactLocalOperationalOrderReadScope(lease))
        {
            // The scope failure is recorded before answering, marked as not pending.
            NoteLocalOperationalOrderReadScopeFailure(lease, "scope_mismatch", pending: false);
            await WriteLocalOperationalOrderReadResponseAsync(
                stream, request, 404, "Not Found", "edge_pos_local_operational_orders_not_found", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // Every route below, payments and summaries included, is gated on the same floor-screen
        // read permission; a missing snapshot also gives 403.
        var snapshot = await ResolveAuthoritativePermissionSnapshotAsync(lease, cancellationToken).ConfigureAwait(false);
        if (snapshot is null || !CanReadHybridEdgeOperationalRead(snapshot, "pos-floor-screen-read-v1"))
        {
            await WriteLocalOperationalOrderReadResponseAsync(
                stream, request, 403, "Forbidden", "edge_pos_local_operational_orders_forbidden", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A missing read service gives 503 before any path is examined.
        var service = _hybridEdgeLocalOperationalOrderReadService;
        if (service is null)
        {
            await WriteLocalOperationalOrderReadResponseAsync(
                stream, request, 503, "Service Unavailable", "edge_pos_local_operational_orders_unavailable", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // These four routes parse their own query parameters, so they are matched before the
        // orderSyncId selector below is required.
        if (request.Path.Equals(LocalPaymentHistoryPagePath, StringComparison.OrdinalIgnoreCase))
        {
            await HandleLocalPaymentHistoryPageAsync(stream, request, lease!, service, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(LocalClosedOrdersPath, StringComparison.OrdinalIgnoreCase))
        {
            await HandleLocalClosedOrdersAsync(stream, request, lease!, service, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(LocalDayPaymentSummaryPath, StringComparison.OrdinalIgnoreCase))
        {
            // businessDate must match yyyy-MM-dd exactly under the invariant culture; anything
            // else, or a missing value, gives 400.
            if (!DateOnly.TryParseExact(
                    TryGetQueryValue(request.Query, "businessDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var businessDate))
            {
                await WriteLocalOrderReadErrorAsync(stream, request, 400, "Bad Request", "local_day_payment_summary_date_invalid", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            // A null summary becomes 503 with the summary reason through WriteLocalOrderReadAsync.
            var summary = await service.ReadDayPaymentSummaryAsync(lease!, businessDate, cancellationToken).ConfigureAwait(false);
            await WriteLocalOrderReadAsync(stream, request, summary, "local_day_payment_summary_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(HybridEdgeLocalOperationalTerminalReceiptOrderPath, StringComparison.OrdinalIgnoreCase))
        {
            await HandleLocalTerminalReceiptOrderAsync(stream, request, lease!, service, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Payments, unsynced money work and the current-order read all require a canonical
        // orderSyncId.
        if (!TryMapHybridEdgeLocalOperationalOrderReadSelector(request, out var selector))
        {
            await WriteLocalOperationalOrderReadResponseAsync(
                stream, request, 400, "Bad Request", "edge_pos_local_operational_order_selector_invalid", null, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(HybridEdgeLocalOperationalOrderPaymentsPath, StringComparison.OrdinalIgnoreCase))
        {
            // A null history means the order is unknown here, so it gets 404 rather than the 503
            // the shared writer would give; that is why the unavailable reason passed on is empty.
            var history = await service.ReadExactPaymentHistoryAsync(lease!, selector.OrderStableSyncId, cancellationToken)
                .ConfigureAwait(false);
            if (history is null)
            {
                await WriteLocalOrderReadErrorAsync(stream, request, 404, "Not Found", "local_order_payments_not_found", cancellationToken)
                    .ConfigureAwait(false);
                return;
            }

            await WriteLocalOrderReadAsync(stream, request, history, string.Empty, cancellationToken).ConfigureAwait(false);
            return;
        }

        if (request.Path.Equals(LocalUnsyncedMoneyWorkPath, StringComparison.OrdinalIgnoreCase))
        {
            // The answer is a nullable bool: false is a valid 200 answer, and only null (not
            // determinable) becomes 503 with the "unknown" reason.
            var hasUnsyncedMoneyWork = await service.ReadHasUnsyncedMoneyWorkAsync(
                lease!, selector.OrderStableSyncId, cancellationToken).ConfigureAwait(false);
            await WriteLocalOrderReadAsync(
                    stream,
                    request,
                    hasUnsyncedMoneyWork is { } value ? new { orderStableSyncId = selector.OrderStableSyncId, hasUnsyncedMoneyWork = value } : null,
                    "local_unsynced_money_work_unknown",
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The fallback route reads the order's current state by stable id, including its durable
        // commit.
        var result = await service.ReadCurrentByStableIdAsync(
            lease!, includeDurableCommit: true, selector.OrderStableSyncId, cancellationToken)
            .ConfigureAwait(false);
        // An Available result without a view falls to the last arm and gives 503, as does any kind
        // not listed.
        var (statusCode, reason) = result.Kind switch
        {
            HybridEdgeLocalOperationalOrderReadKind.Available when result.View is not null => (200, "OK"),
            HybridEdgeLocalOperationalOrderReadKind.Forbidden => (403, "Forbidden"),
            HybridEdgeLocalOperationalOrderReadKind.NotFound => (404, "Not Found"),
            _ => (503, "Service Unavailable"),
        };
        // The view is sent only with a 200 answer; the cloud-behind marks go along so the writer
        // can use them.
        await WriteLocalOperationalOrderReadResponseAsync(
            stream,
            request,
            statusCode,
            reason,
            result.Reason,
            statusCode == 200 ? result.View : null,
            cancellationToken,
            cloudBehind: _cloudBehindMarks).ConfigureAwait(false);
    }

    /// <summary>
    /// A read bundle (bundleType, the floor screen by default) as the cloud signed it, with this
    /// node's local work not yet in it joined on; orderSyncId narrows a floor read to one order.
    /// </summary>
    private async Task HandleHybridEdgeOperationalReadRequestAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // bundleType defaults to the floor screen and must end in "-read-v1", compared
        // case-sensitively. orderSyncId is optional but must be canonical when given. This is
        // checked before scope, so a malformed selector gets 400 even under a lease for another
        // scope.
        var bundleType = TryGetQueryValue(request.Query, "bundleType") ?? "pos-floor-screen-read-v1";
        var orderSyncId = TryGetQueryValue(request.Query, "orderSyncId");
        if (!bundleType.EndsWith("-read-v1", StringComparison.Ordinal) ||
            (orderSyncId is not null && !TryParseCanonicalStableSyncId(orderSyncId)))
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "edge_pos_operational_read_selector_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // A lease scoped to another business or node is answered as not found.
        if (!HasExactLocalOperationalTableReadScope(lease))
        {
            await WriteRouteErrorAsync(stream, 404, "Not Found", "edge_pos_operational_read_not_found", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The trusted clock is asked only when a composer exists; either one missing gives 503.
        var composer = _hybridEdgeOperationalReadComposer;
        var trustedNow = composer is null
            ? null
            : await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (composer is null || trustedNow is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "edge_pos_operational_read_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
        // A lease with a managed LAN session binding gets the managed-LAN request; any other lease
        // gets the plain one.
        var factoryResult = lease!.ManagedLanSessionBinding is null
            ? factory.Create(lease, requestedBranchId: null, trustedNow.Value)
            : factory.CreateManagedLan(lease, requestedBranchId: null, trustedNow.Value);
        // The binding must be created, carry authority for this bundle type, and hold a user id in
        // hyphenated "D" Guid form.
        if (!factoryResult.IsCreated ||
            !HasExactHybridEdgeOperationalReadAuthority(factoryResult.Binding, lease, bundleType) ||
            !Guid.TryParseExact(factoryResult.Binding!.UserId, "D", out var userId))
        {
            // Only these two factory reasons are treated as unavailability (503); every other
            // failure, authority and user-id failures included, is answered 403.
            var serviceUnavailable = factoryResult.Reason is
                "edge_bundle_cloud_credential_unavailable" or
                "edge_bundle_clock_unavailable";
            await WriteRouteErrorAsync(
                    stream,
                    serviceUnavailable ? 503 : 403,
                    serviceUnavailable ? "Service Unavailable" : "Forbidden",
                    serviceUnavailable ? "edge_pos_operational_read_unavailable" : "edge_pos_operational_read_forbidden",
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var binding = factoryResult.Binding;
        // An unavailable source gives 503 with the acquisition's own reason passed through.
        var source = await _edgeBundleAcquisition
            .AcquireAsync(bundleType, binding.AcquisitionRequest, cancellationToken)
            .ConfigureAwait(false);
        if (!source.IsAvailable)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", source.Reason, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The composer works in the binding's business, node, user and role version; orderSyncId,
        // when present, narrows the floor read to one order.
        var read = await composer.ComposeAsync(
                source, bundleType, binding.BusinessId, binding.NodeId, userId, binding.RoleVersion, cancellationToken, orderSyncId)
            .ConfigureAwait(false);
        if (read.Kind != HybridEdgeOperationalReadKind.Available || read.View is null)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", read.Reason, cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // HEAD gets an empty body; otherwise the view is serialized with its history bounded,
        // marked no-store.
        await WriteResponseAsync(
                stream,
                200,
                "OK",
                request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : JsonSerializer.Serialize(read.View.WithBoundedHistory(), JsonOptions),
                cancellationToken,
                noStore: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Whether the cloud's copy of one order (orderSyncId) is ahead of this node's: the live mark
    /// with its target version and remaining hold, or 404 when the order carries none.
    /// </summary>
    private async Task HandleCloudBehindReadAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // The selector is checked before scope, so a bad orderSyncId gets 400 and a lease for
        // another scope gets 404.
        if (!TryMapHybridEdgeLocalOperationalOrderReadSelector(request, out var selector))
        {
            await WriteRouteErrorAsync(stream, 400, "Bad Request", "edge_pos_local_operational_order_selector_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        if (!HasExactLocalOperationalOrderReadScope(lease))
        {
            await WriteRouteErrorAsync(stream, 404, "Not Found", "edge_pos_local_operational_orders_not_found", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The unwrapped business and node ids rely on the scope check above having passed. With no
        // marks service the view is null, so the answer is the same 404 as for an order with no
        // mark.
        var view = _cloudBehindMarks?.ReadView(
            new LocalCurrentOrderKey(lease!.BusinessId!.Value, lease.NodeId!, selector.OrderStableSyncId));
        if (view is null)
        {
            await WriteRouteErrorAsync(stream, 404, "Not Found", "order_not_cloud_behind", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var answer = new HybridEdgeCloudBehindNoticeAnswerV1(
            selector.OrderStableSyncId, view.State, view.RemainingMs, view.ReleaseReason);
        await WriteResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(answer, JsonOptions), cancellationToken, noStore: true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The operational authority the terminal's actor works under now: the bound branch
    /// authority's mode, writer and epoch, and whether domain commands may be submitted to it.
    /// </summary>
    private async Task HandleHybridEdgeOperationalAuthorityCurrentAsync(
        Stream stream,
        LocalNodeDeviceLeaseValidationResult? lease,
        CancellationToken cancellationToken)
    {
        // Beyond exact scope, the lease must name a user and a device and carry a role version
        // above zero; a null role version also fails this pattern.
        if (!HasExactLocalOperationalOrderReadScope(lease) ||
            lease!.UserId is not { } userId ||
            lease.DeviceId is not { } deviceId ||
            lease.RoleVersion is not > 0)
        {
            await WriteRouteErrorAsync(stream, 403, "Forbidden", "operational_authority_scope_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
        if (trustedNow is not { } nowUtc)
        {
            await WriteRouteErrorAsync(stream, 503, "Service Unavailable", "operational_authority_clock_unavailable", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var availability = await GetRuntimeAvailabilityAsync(cancellationToken).ConfigureAwait(false);
        // Without a branch authority the answer is 503, using the availability's own failure
        // reason or, when it has none, a default.
        if (availability.BranchAuthority is not { } authority)
        {
            await WriteRouteErrorAsync(
                    stream,
                    503,
                    "Service Unavailable",
                    availability.OperationalAuthorityFailureReason ?? "branch_authority_read_model_unavailable",
                    cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The actor binding joins the lease's identity to the branch taken from the current
        // authority.
        var actor = new HybridEdgeOperationalActorBinding(
            lease.BusinessId!.Value, authority.BranchId, lease.NodeId!, deviceId, userId, lease.RoleVersion.Value);
        // Whether domain writes may be accepted is judged at the trusted time, not at the local
        // clock.
        var current = HybridEdgeOperationalAuthorityReadModelV1.FromState(
            "bridge-authority-read-model",
            nowUtc.ToUniversalTime(),
            actor,
            authority,
            availability.CanBridgeAcceptDomainWrites(nowUtc),
            availability.IsReconciling);
        // The final true marks the answer no-store.
        await WriteResponseAsync(stream, 200, "OK", JsonSerializer.Serialize(current, JsonOptions), cancellationToken, true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// One page of the node's payment history between from and to (ISO-8601 instants), after the
    /// cursor of the previous page.
    /// </summary>
    private async Task HandleLocalPaymentHistoryPageAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeLocalOperationalOrderReadService service,
        CancellationToken cancellationToken)
    {
        // The page size defaults to 50. When given, it must be plain digits (NumberStyles.None
        // rejects signs and spaces) between 1 and 200: "0", "201", "+5" and " 5" all give 400. An
        // invalid range fails first.
        var pageSizeText = TryGetQueryValue(request.Query, "pageSize");
        var pageSize = 50;
        if (!TryReadLocalOrderReadRange(request, out var from, out var to) ||
            (pageSizeText is not null &&
             (!int.TryParse(pageSizeText, NumberStyles.None, CultureInfo.InvariantCulture, out pageSize) ||
              pageSize is < 1 or > 200)))
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 400, "Bad Request", "local_payment_history_range_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        // The cursor is passed through unparsed; it is null for the first page.
        var page = await service.ReadPaymentPageAsync(
            lease, from, to, TryGetQueryValue(request.Query, "cursor"), pageSize, cancellationToken).ConfigureAwait(false);
        await WriteLocalOrderReadAsync(stream, request, page, "local_payment_history_unavailable", cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The receipt read of one order (orderSyncId, or the cloud's orderId) at its current head.
    /// </summary>
    private async Task HandleLocalTerminalReceiptOrderAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeLocalOperationalOrderReadService service,
        CancellationToken cancellationToken)
    {
        // The query names are the route constants with their trailing '=' trimmed.
        var syncId = TryGetQueryValue(request.Query, HybridEdgeLocalOperationalTerminalReceiptOrderQuery.TrimEnd('='));
        var orderIdText = TryGetQueryValue(request.Query, HybridEdgeLocalOperationalTerminalReceiptOrderIdQuery.TrimEnd('='));
        HybridEdgeLocalOperationalTerminalReceiptOrderReadSelector selector;
        // Exactly one selector must be given: orderSyncId alone if canonical, or orderId alone if
        // it is positive and writes back to the same text. "007" parses to 7, but "7" differs from
        // "007", so it is refused; both given, or neither, gives 400.
        if (syncId is not null && orderIdText is null && TryParseCanonicalStableSyncId(syncId))
        {
            selector = new(syncId, null);
        }
        else if (syncId is null &&
                 int.TryParse(orderIdText, NumberStyles.None, CultureInfo.InvariantCulture, out var orderId) &&
                 orderId > 0 &&
                 string.Equals(orderId.ToString(CultureInfo.InvariantCulture), orderIdText, StringComparison.Ordinal))
        {
            // The order-id selector leaves the sync id empty, and the call below then passes a
            // null sync id instead.
            selector = new(string.Empty, orderId);
        }
        else
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 400, "Bad Request", "edge_pos_local_operational_order_selector_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var receipt = await service.ReadTerminalReceiptOrderAsync(
            lease,
            selector.CanonicalOrderId is null ? selector.OrderStableSyncId : null,
            selector.CanonicalOrderId,
            cancellationToken).ConfigureAwait(false);
        // A missing receipt read is answered 404, not the shared 503.
        if (receipt is null)
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 404, "Not Found", "edge_pos_local_operational_orders_not_found", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        await WriteLocalOrderReadAsync(stream, request, receipt, string.Empty, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The node's closed orders created between from and to, with the count of those it could not
    /// show.
    /// </summary>
    private async Task HandleLocalClosedOrdersAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult lease,
        HybridEdgeLocalOperationalOrderReadService service,
        CancellationToken cancellationToken)
    {
        if (!TryReadLocalOrderReadRange(request, out var from, out var to))
        {
            await WriteLocalOrderReadErrorAsync(stream, request, 400, "Bad Request", "local_closed_orders_range_invalid", cancellationToken)
                .ConfigureAwait(false);
            return;
        }

        var result = await service.ReadClosedAsync(lease, from, to, cancellationToken).ConfigureAwait(false);
        // TooMany is treated as a request problem and gets 400, asking for a narrower range.
        var (statusCode, reason, error) = result.Kind switch
        {
            HybridEdgeLocalClosedOrdersReadKind.Available when result.View is not null => (200, "OK", string.Empty),
            HybridEdgeLocalClosedOrdersReadKind.Forbidden => (403, "Forbidden", "local_closed_orders_forbidden"),
            HybridEdgeLocalClosedOrdersReadKind.NotFound => (404, "Not Found", "local_closed_orders_not_found"),
            HybridEdgeLocalClosedOrdersReadKind.TooMany => (400, "Bad Request", "local_closed_orders_too_many"),
            _ => (503, "Service Unavailable", "local_closed_orders_unavailable"),
        };
        if (statusCode != 200)
        {
            await WriteLocalOrderReadErrorAsync(stream, request, statusCode, reason, error, cancellationToken).ConfigureAwait(false);
            return;
        }

        // The serialized orders are parsed back into a JSON node so unverifiedCount can be added
        // beside them. The body is built even for HEAD and then discarded.
        var body = System.Text.Json.Nodes.JsonNode.Parse(SerializeLocalOperationalOrders(result.View!, request))!;
        body["unverifiedCount"] = result.UnverifiedCount;
        await WriteResponseAsync(
                stream,
                200,
                "OK",
                request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase) ? string.Empty : body.ToJsonString(JsonOptions),
                cancellationToken,
                true)
            .ConfigureAwait(false);
    }

    /// <summary>The read's from and to (ISO-8601 instants, taken as UTC); to must be after from.</summary>
    private static bool TryReadLocalOrderReadRange(LocalNodeHttpRequest request, out DateTimeOffset from, out DateTimeOffset to)
    {
        // to is given a value first because a failed first parse ends the && chain before to is
        // assigned. Offsetless inputs are read as UTC, and both ends are converted to UTC before
        // the strict comparison, so equal instants are refused. For example, from at 10:00+02:00
        // and to at 09:00 with no offset become 08:00 and 09:00 UTC, and the range is accepted.
        to = default;
        return DateTimeOffset.TryParse(
                   TryGetQueryValue(request.Query, "from"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out from) &&
               DateTimeOffset.TryParse(
                   TryGetQueryValue(request.Query, "to"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out to) &&
               (from = from.ToUniversalTime()) < (to = to.ToUniversalTime());
    }

    /// <summary>
    /// The order the read names: orderSyncId, a canonical stable sync id.
    /// </summary>
    private static bool TryMapHybridEdgeLocalOperationalOrderReadSelector(
        LocalNodeHttpRequest request,
        out HybridEdgeLocalOperationalOrderReadSelector selector)
    {
        // orderSyncId is read under the same query name as the receipt read's sync id; a value
        // that does not parse as canonical fails the mapping.
        selector = default;
        var syncId = TryGetQueryValue(request.Query, HybridEdgeLocalOperationalTerminalReceiptOrderQuery.TrimEnd('='));
        if (!TryParseCanonicalStableSyncId(syncId))
        {
            return false;
        }

        // Only the sync id is set; the canonical order id stays null and CurrentHeadOnly keeps its
        // false default.
        selector = new HybridEdgeLocalOperationalOrderReadSelector(syncId!, CanonicalOrderId: null);
        return true;
    }

    /// <summary>A read's value as JSON, or 503 with the reason when the node cannot give it.</summary>
    private static Task WriteLocalOrderReadAsync<T>(
        Stream stream,
        LocalNodeHttpRequest request,
        T? value,
        string unavailableReason,
        CancellationToken cancellationToken)
        where T : class
        => value is null
            ? WriteLocalOrderReadErrorAsync(stream, request, 503, "Service Unavailable", unavailableReason, cancellationToken)
            : WriteResponseAsync(
                stream,
                200,
                "OK",
                request.Method.Equals("HEAD", StringComparison.OrdinalIgnoreCase)
                    ? string.Empty
                    : JsonSerializer.Serialize(value, JsonOptions),
                cancellationToken,
                true);

    /// <summary>
    /// Errors go through the operational order writer with no view attached.
    /// </summary>
    private static Task WriteLocalOrderReadErrorAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        int statusCode,
        string reason,
        string error,
        CancellationToken cancellationToken)
        => WriteLocalOperationalOrderReadResponseAsync(stream, request, statusCode, reason, error, null, cancellationToken);
}
