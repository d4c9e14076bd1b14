/*
 * Serves guest-service customer reads for a local node: a customer card merged with locally
 * pending edits, a paged order history, and customer-account settlements taken from a live cloud
 * read. The card and history handlers validate the customerSyncId query and read the follower copy
 * from _guestServiceStore. They answer 400 on bad input, and 503 when the copy is disabled or
 * cannot vouch for the customer. Before building its response, the card handler prunes pending
 * card and address changes whose journal state is missing or rejected, or which the cloud revision
 * already covers. Settlement reads share a cache and a skip-until time guarded by
 * _customerSettlementCacheGate, and return null whenever the live read fails so callers keep the
 * offline projection.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using System.Net.Http;
using System.Net.NetworkInformation;
using DraviLin.Shared;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Answers one customer's card and address book. When includeCard is false, the pending card is
    /// never read and card and sealKey are null, but pending address changes are still checked,
    /// pruned and overlaid.
    /// </summary>
    private async Task HandleCustomerCardAsync(
        Stream stream, LocalNodeHttpRequest request, int businessId, string nodeId, bool includeCard,
        CancellationToken cancellationToken)
    {
        var customerSyncId = TryGetQueryValue(request.Query, "customerSyncId");
        // A missing or non-canonical id is refused with 400 before any store read.
        if (customerSyncId is null || !TryParseCanonicalStableSyncId(customerSyncId))
        {
            await WriteGuestServiceErrorAsync(stream, 400, "Bad Request", "customer_card_query_invalid", null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var stored = await _guestServiceStore.ReadCardsAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        // Unavailable maps to customer_card_not_enabled; an available store with no copy yet maps
        // to customer_card_unavailable.
        if (stored.Unavailable || stored.Value is null)
        {
            await WriteGuestServiceErrorAsync(stream, 503, "Service Unavailable",
                stored.Unavailable ? "customer_card_not_enabled" : "customer_card_unavailable", null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var cloud = stored.Value;
        var cloudCard = cloud.Customers.FirstOrDefault(customer =>
            string.Equals(customer.CustomerStableSyncId, customerSyncId, StringComparison.Ordinal));
        // A customer absent from an incomplete copy may still exist in the cloud, so the answer is
        // unknown (503). Past this check, a null cloudCard always means the copy is complete and
        // simply has no card for this customer.
        if (cloudCard is null && !cloud.IsComplete)
        {
            await WriteGuestServiceErrorAsync(stream, 503, "Service Unavailable", "customer_card_unavailable", null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var pending = includeCard
            ? await _guestServiceStore.ReadPendingCardAsync(businessId, nodeId, customerSyncId, cancellationToken).ConfigureAwait(false)
            : null;
        if (pending is not null)
        {
            var transportState = await _guestServiceStore.ReadJournalTransportStateAsync(
                businessId, nodeId, pending.OperationId, cancellationToken).ConfigureAwait(false);
            // An acked operation that the complete copy still does not show, and that carries no
            // birth month, no marketing consent and no invoice type, is treated as settled and
            // discarded rather than shown as pending.
            var ackedWithoutCard = cloudCard is null && transportState == "acked"
                && pending.BirthMonth is null && !pending.MarketingConsent && pending.InvoiceType is null;
            // The pending card is dropped from the store when the journal has no state for its
            // operation, or marks it rejected, or when the cloud already reached its revision. For
            // example, a cloud revision of 7 against a pending ResultingRevision of 7 drops it,
            // and the cloud card is served.
            if (transportState is null or "rejected" or "dependency_rejected"
                || ackedWithoutCard
                || cloudCard is not null && cloudCard.Revision >= pending.ResultingRevision)
            {
                await _guestServiceStore.DropPendingCardAsync(
                    businessId, nodeId, customerSyncId, pending.OperationId, cancellationToken).ConfigureAwait(false);
                // Clearing the local reference makes the response report pending false and build
                // the card from cloudCard.
                pending = null;
            }
        }

        var pendingAddresses = new List<BridgeGuestServiceStore.PendingAddressChanges>();
        var storedAddresses = await _guestServiceStore.ReadPendingAddressesAsync(
            businessId, nodeId, customerSyncId, cancellationToken).ConfigureAwait(false);
        // Each address change is judged on its own journal state with the same rules as the card,
        // but without the acked-without-card case; survivors keep the store's order for the
        // overlay.
        foreach (var entry in storedAddresses)
        {
            var entryState = await _guestServiceStore.ReadJournalTransportStateAsync(
                businessId, nodeId, entry.OperationId, cancellationToken).ConfigureAwait(false);
            if (entryState is null or "rejected" or "dependency_rejected"
                || cloudCard is not null && cloudCard.Revision >= entry.ResultingRevision)
            {
                await _guestServiceStore.DropPendingAddressesAsync(
                    businessId, nodeId, customerSyncId, entry.OperationId, cancellationToken).ConfigureAwait(false);
            }
            else
            {
                pendingAddresses.Add(entry);
            }
        }

        // Pending changes are laid over the cloud addresses, or over an empty list when the
        // complete copy has no card for this customer.
        var addresses = BridgeGuestServiceStore.OverlayPendingAddresses(
            cloudCard?.Addresses ?? Array.Empty<HybridEdgeLocalCurrentCustomerAddressV1>(), pendingAddresses);
        // When the overlay yields no addresses, the complete copy has no card, and every change
        // happened before the copy was captured, acked changes are removed from the store.
        // pendingAddresses is not altered, so this response still reports addressesPending true,
        // and only later requests see them gone.
        if (pendingAddresses.Count > 0 && addresses.Count == 0 && cloudCard is null && cloud.IsComplete
            && pendingAddresses.All(change => change.OccurredAtUtc < cloud.CapturedAtUtc))
        {
            foreach (var change in pendingAddresses)
            {
                var changeState = await _guestServiceStore.ReadJournalTransportStateAsync(
                    businessId, nodeId, change.OperationId, cancellationToken).ConfigureAwait(false);
                if (changeState == "acked")
                {
                    await _guestServiceStore.DropPendingAddressesAsync(
                        businessId, nodeId, customerSyncId, change.OperationId, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        JsonObject? card = null;
        if (includeCard)
        {
            // A surviving pending card wins over the cloud card. With neither, CloudCardJson(null)
            // yields all-null fields and marketingConsent false.
            card = pending is null ? CloudCardJson(cloudCard) : PendingCardJson(pending, cloudCard);
        }

        // customerId is null whenever the copy has no card, even though the request succeeds with
        // 200.
        var response = new JsonObject
        {
            ["customerStableSyncId"] = customerSyncId,
            ["customerId"] = cloudCard?.CustomerId,
            ["source"] = "bridge",
            ["capturedAtUtc"] = FormatUtc(cloud.CapturedAtUtc),
            ["pending"] = pending is not null,
            ["card"] = card,
            ["sealKey"] = includeCard
                ? new JsonObject
                {
                    ["keyId"] = cloud.SealKey.KeyId,
                    ["subjectPublicKeyInfo"] = cloud.SealKey.SubjectPublicKeyInfo,
                }
                : null,
            ["addressesEditable"] = cloud.WholeAddressBooks,
            ["addressesPending"] = pendingAddresses.Count > 0,
            ["addresses"] = new JsonArray(addresses.Select(address => (JsonNode)new JsonObject
            {
                ["id"] = address.Id,
                ["label"] = address.Label,
                ["addressLine1"] = address.AddressLine1,
                ["directions"] = address.Directions,
                ["district"] = address.District,
                ["city"] = address.City,
                ["lastUsedAtUtc"] = address.LastUsedAtUtc is { } lastUsedAtUtc ? FormatUtc(lastUsedAtUtc) : null,
            }).ToArray()),
        };

        await WriteResponseAsync(stream, 200, "OK", response.ToJsonString(JsonOptions), cancellationToken, true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// A customer's recent orders from the copy the guest-service follower keeps, newest first,
    /// paged by "skip" and "take".
    /// </summary>
    private async Task HandleCustomerOrderHistoryAsync(
        Stream stream, LocalNodeHttpRequest request, int businessId, string nodeId, CancellationToken cancellationToken)
    {
        var customerSyncId = TryGetQueryValue(request.Query, "customerSyncId");
        var skipText = TryGetQueryValue(request.Query, "skip");
        var takeText = TryGetQueryValue(request.Query, "take");
        var skip = 0;
        // Defaults apply when a parameter is absent: skip 0 and the largest allowed take.
        var take = MaximumCustomerOrderHistoryTake;
        // NumberStyles.None rejects signs, spaces and separators, so "skip=-1" or "take= 5" fails
        // parsing. A take of 0 or above the maximum, or a skip above its maximum, also gives 400.
        if (customerSyncId is null || !TryParseCanonicalStableSyncId(customerSyncId)
            || skipText is not null && (!int.TryParse(skipText, NumberStyles.None, CultureInfo.InvariantCulture, out skip)
                || skip > MaximumCustomerOrderHistorySkip)
            || takeText is not null && (!int.TryParse(takeText, NumberStyles.None, CultureInfo.InvariantCulture, out take)
                || take is < 1 or > MaximumCustomerOrderHistoryTake))
        {
            await WriteGuestServiceErrorAsync(stream, 400, "Bad Request", "customer_order_history_query_invalid", null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        var stored = await _guestServiceStore.ReadHistoryAsync(businessId, nodeId, cancellationToken).ConfigureAwait(false);
        // The lookup is null-safe so that the unavailable and missing-copy cases fall through to
        // the single 503 check below.
        var customer = stored.Value?.Customers.FirstOrDefault(candidate =>
            string.Equals(candidate.CustomerStableSyncId, customerSyncId, StringComparison.Ordinal));
        // As with the card, a customer missing from an incomplete copy is unknown, not orderless.
        if (stored.Unavailable || stored.Value is null || customer is null && !stored.Value.IsComplete)
        {
            await WriteGuestServiceErrorAsync(stream, 503, "Service Unavailable",
                stored.Unavailable ? "customer_order_history_not_enabled" : "customer_order_history_unavailable", null,
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // A customer missing from a complete copy yields an empty order list and an orderCount of
        // 0 instead of an error.
        var orders = customer?.Orders ?? Array.Empty<HybridEdgeLocalCurrentCustomerOrderHistoryOrderV1>();
        // orderCount comes from the customer's OrderCount, not from the page length. Orders are
        // sorted newest first before paging, so skip 10 with take 5 returns the 11th to 15th
        // newest.
        var response = new JsonObject
        {
            ["customerStableSyncId"] = customerSyncId,
            ["customerId"] = customer?.CustomerId,
            ["source"] = "bridge",
            ["capturedAtUtc"] = FormatUtc(stored.Value.CapturedAtUtc),
            ["sinceUtc"] = FormatUtc(stored.Value.SinceUtc),
            ["orderCount"] = customer?.OrderCount ?? 0,
            ["orders"] = new JsonArray(orders.OrderByDescending(order => order.CreatedAtUtc)
                .Skip(skip).Take(take).Select(order => (JsonNode)ToHistoryJson(order)).ToArray()),
        };
        await WriteResponseAsync(stream, 200, "OK", response.ToJsonString(JsonOptions), cancellationToken, true)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// With a null card every field is null except marketingConsent, which defaults to false.
    /// </summary>
    private static JsonObject CloudCardJson(HybridEdgeLocalCurrentCustomerCardV1? card) => new()
    {
        ["birthDay"] = card?.BirthDay,
        ["birthMonth"] = card?.BirthMonth,
        ["birthYear"] = card?.BirthYear,
        ["marketingConsent"] = card?.MarketingConsent ?? false,
        ["marketingConsentAtUtc"] = card?.MarketingConsentAtUtc is { } consentAtUtc ? FormatUtc(consentAtUtc) : null,
        ["invoiceType"] = card?.InvoiceType,
        ["taxNumberMasked"] = card?.TaxNumberMasked,
        ["taxOffice"] = card?.TaxOffice,
        ["invoiceTitle"] = card?.InvoiceTitle,
        ["invoiceAddress"] = card?.InvoiceAddress,
    };

    private static JsonObject PendingCardJson(
        BridgeGuestServiceStore.PendingCard pending, HybridEdgeLocalCurrentCustomerCardV1? cloud)
    {
        // The consent time changes only when the pending consent differs from the cloud's, with no
        // cloud card counting as false. For example, cloud false and pending true gives
        // pending.OccurredAtUtc; equal values keep the cloud timestamp.
        var marketingConsentAtUtc = (cloud?.MarketingConsent ?? false) != pending.MarketingConsent
            ? pending.OccurredAtUtc
            : cloud?.MarketingConsentAtUtc;
        // "set" shows the pending masked number and "keep" the cloud one. Any other action,
        // including null, clears it.
        var taxNumberMasked = pending.TaxNumberAction switch
        {
            "set" => pending.TaxNumberMasked,
            "keep" => cloud?.TaxNumberMasked,
            _ => null,
        };

        // All other fields come straight from the pending card, so a null there hides the cloud
        // value instead of falling back to it.
        return new JsonObject
        {
            ["birthDay"] = pending.BirthDay,
            ["birthMonth"] = pending.BirthMonth,
            ["birthYear"] = pending.BirthYear,
            ["marketingConsent"] = pending.MarketingConsent,
            ["marketingConsentAtUtc"] = marketingConsentAtUtc is { } consentAtUtc ? FormatUtc(consentAtUtc) : null,
            ["invoiceType"] = pending.InvoiceType,
            ["taxNumberMasked"] = taxNumberMasked,
            ["taxOffice"] = pending.TaxOffice,
            ["invoiceTitle"] = pending.InvoiceTitle,
            ["invoiceAddress"] = pending.InvoiceAddress,
        };
    }

    /// <summary>
    /// Customer account settlements for the orders in the view that carry an active customer
    /// account charge, copied from a live cloud read on the owned-binding route when it answers
    /// within its budget and for a moment afterwards, and declared unavailable (null, so the
    /// view falls back to the offline projection) when it does not.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, HybridEdgeCustomerCollectionSettlementV1>?>
        TryReadCustomerCollectionSettlementsAsync(
            HybridEdgeLocalOperationalOrderList view, LocalNodeDeviceLeaseValidationResult? authenticatedLease,
            CancellationToken cancellationToken)
    {
        // Only orders with an active account charge and a non-empty customer sync id take part in
        // the settlement read.
        var chargedOrders = view.Orders
            .Where(static order =>
                order.CustomerFinancial is { HasActiveCustomerAccountCharge: true, CustomerStableSyncId.Length: > 0 })
            .ToArray();
        // With nothing charged, or without an acquisition or composer service, the method returns
        // before touching the cache or the backoff.
        if (chargedOrders.Length == 0 || _edgeBundleAcquisition is null || _hybridEdgeOperationalReadComposer is null)
        {
            return null;
        }

        lock (_customerSettlementCacheGate)
        {
            // Set after a budget timeout; until it passes, every call returns null without a live
            // read.
            if (_customerSettlementSkipUntilUtc > DateTime.UtcNow)
            {
                return null;
            }
        }

        // The budget is linked to the caller's token and also fires after
        // CustomerSettlementBudget, so either cancellation aborts the awaits below.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        budget.CancelAfter(CustomerSettlementBudget);
        try
        {
            // The trusted-time bundle is the only clock here.
            var trustedUtcNow = await TryGetTrustedEdgeBundleUtcNowAsync(budget.Token).ConfigureAwait(false);
            if (trustedUtcNow is null)
            {
                return null;
            }

            // The owned binding is the authority: the sidecar is read as the cashier.
            var sidecarFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // A lease with a managed LAN session binding uses the managed-LAN request; any other
            // lease uses the standard request.
            var sidecarResult = authenticatedLease?.ManagedLanSessionBinding is not null
                ? sidecarFactory.CreateManagedLan(authenticatedLease, null, trustedUtcNow.Value)
                : sidecarFactory.Create(authenticatedLease!, null, trustedUtcNow.Value);
            // The binding's user id must be a hyphenated "D"-format Guid, because the composer
            // takes it as the cashier id.
            if (!sidecarResult.IsCreated
                || sidecarResult.Binding is not { } binding
                || !Guid.TryParseExact(binding.UserId, "D", out var cashierUserId))
            {
                return null;
            }

            // The key joins business, node, user, role version and each charged order's id with
            // its aggregate version, for example "12|n1|u1|3|o1:4,o2:9". A new order version,
            // another order set or another cashier misses the cache.
            var cacheKey = string.Join("|",
                [binding.BusinessId.ToString(CultureInfo.InvariantCulture), binding.NodeId, binding.UserId,
                    binding.RoleVersion.ToString(CultureInfo.InvariantCulture),
                    string.Join(",", chargedOrders.Select(static order =>
                        order.OrderStableSyncId + ":" + order.AggregateVersion.ToString(CultureInfo.InvariantCulture)))]);
            lock (_customerSettlementCacheGate)
            {
                // A hit returns the stored value even when that is null, so an empty result is
                // also reused for the cache lifetime.
                if (_customerSettlementCache is { } cached
                    && string.Equals(cached.Key, cacheKey, StringComparison.Ordinal)
                    && cached.ExpiresAtUtc > DateTime.UtcNow)
                {
                    return cached.Settlements;
                }
            }

            var result = await _edgeBundleAcquisition.AcquireCachedAsync(
                    "pos-customer-read-v1", binding.AcquisitionRequest, budget.Token).ConfigureAwait(false);
            if (!result.IsAvailable)
            {
                return null;
            }

            var sidecarRead = await _hybridEdgeOperationalReadComposer.ComposeAsync(
                result, "pos-customer-read-v1", binding.BusinessId, binding.NodeId, cashierUserId,
                binding.RoleVersion, budget.Token).ConfigureAwait(false);
            if (sidecarRead.Kind != HybridEdgeOperationalReadKind.Available
                || sidecarRead.View is not { } sidecarView)
            {
                return null;
            }

            // When several responses share a request key, only the first body is kept.
            var responses = sidecarView.Responses
                .GroupBy(static response => response.RequestKey, StringComparer.Ordinal)
                .ToDictionary(static group => group.Key, static group => group.First().Body, StringComparer.Ordinal);
            var settlements = new Dictionary<string, HybridEdgeCustomerCollectionSettlementV1>(StringComparer.Ordinal);
            // Orders are grouped by customer; a customer whose ledger copy is incomplete
            // contributes no settlements, and their orders keep the offline projection.
            foreach (var ordersOfCustomer in chargedOrders.GroupBy(
                static order => order.CustomerFinancial!.CustomerStableSyncId, StringComparer.Ordinal))
            {
                if (TryReadCustomerLedgerCopy(responses, ordersOfCustomer.Key, out var debt, out var rows))
                {
                    foreach (var (orderStableSyncId, settlement) in PlanCustomerCollectionSettlement(
                        debt, rows, ordersOfCustomer))
                    {
                        settlements[orderStableSyncId] = settlement;
                    }
                }
            }

            // An empty map becomes null so the caller falls back to the offline projection.
            var foundSettlements = settlements.Count == 0 ? null : settlements;
            lock (_customerSettlementCacheGate)
            {
                // Every successful composition, including a null result, replaces the single cache
                // entry.
                _customerSettlementCache = (cacheKey, DateTime.UtcNow + CustomerSettlementCacheLifetime, foundSettlements);
            }

            return foundSettlements;
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            // Only a budget timeout reaches here, since the filter lets caller cancellation
            // propagate; the live read is then skipped for CustomerSettlementBackoff.
            lock (_customerSettlementCacheGate)
            {
                _customerSettlementSkipUntilUtc = DateTime.UtcNow + CustomerSettlementBackoff;
            }

            _logger.LogInformation("The customer collection settlement sidecar took longer than {BudgetMs} ms and is skipped for {BackoffSeconds} s.",
                CustomerSettlementBudget.TotalMilliseconds, CustomerSettlementBackoff.TotalSeconds);
            return null;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Other failures log only the exception type and set no backoff, so the next call
            // tries again.
            _logger.LogDebug("The customer collection settlement sidecar is unavailable. FailureType={FailureType}", exception.GetType().Name);
            return null;
        }
    }

    /// <summary>
    /// Reads the customer's balance and transaction copy from the sidecar responses; false when
    /// either is missing, so the offline projection stands.
    /// </summary>
    private static bool TryReadCustomerLedgerCopy(
        IReadOnlyDictionary<string, JsonElement> responses, string customerStableSyncId,
        out decimal debt, out JsonElement[] rows)
    {
        // The outs are reset first so a false return leaves defined values; callers ignore them
        // when false.
        debt = 0;
        rows = [];
        foreach (var (requestKey, detail) in responses)
        {
            // Candidates must be customer detail keys without a query and have an object body
            // whose syncId matches case-insensitively and a decimal balance. Any mismatch skips to
            // the next response.
            if (!requestKey.StartsWith("GET /api/v1/customers/", StringComparison.Ordinal)
                || requestKey.Contains('?', StringComparison.Ordinal)
                || detail.ValueKind != JsonValueKind.Object
                || !detail.TryGetProperty("syncId", out var sync) || sync.ValueKind != JsonValueKind.String
                || !string.Equals(sync.GetString(), customerStableSyncId, StringComparison.OrdinalIgnoreCase)
                || !detail.TryGetProperty("balance", out var balance)
                || !balance.TryGetDecimal(out debt))
            {
                continue;
            }

            // The transactions key is the detail key plus a fixed suffix, so "GET
            // /api/v1/customers/abc" pairs with "GET
            // /api/v1/customers/abc/transactions?page=1&pageSize=20". Only that first page of up
            // to 20 rows is read.
            if (responses.TryGetValue(requestKey + "/transactions?page=1&pageSize=20", out var journal)
                && journal.ValueKind == JsonValueKind.Array)
            {
                rows = journal.EnumerateArray().ToArray();
                return true;
            }
        }

        // False when no matching detail has an array of transactions beside it; debt may still
        // hold a balance read along the way.
        return false;
    }

    /// <summary>
    /// The live settlement read must answer within this budget; a timeout skips the read for the
    /// backoff, and a result is reused for the cache lifetime.
    /// </summary>
    private static readonly TimeSpan CustomerSettlementBudget = TimeSpan.FromMilliseconds(750);
    private static readonly TimeSpan CustomerSettlementCacheLifetime = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan CustomerSettlementBackoff = TimeSpan.FromSeconds(30);
}
