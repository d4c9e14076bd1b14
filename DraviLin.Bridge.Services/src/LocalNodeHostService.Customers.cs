/*
 * Serves the host's customer features from local, already admitted Edge bundles. It answers the
 * customer contact search route from a cached signed snapshot and turns the results of customer
 * create and customer operational commands into JSON responses. It also works out, from ledger
 * rows, which orders a collected customer debt settles fully or partly. Background work starts
 * only after the response has been written: warmups refresh bundle types chosen by operation type,
 * and capability preparation runs after a successful read. Both run detached under the host's
 * cancellation source and only log at debug level when they fail.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.PosKernel.Customers;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Logging;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    /// <summary>
    /// Lazily plans which orders a collected debt amount settles. It first nets payments per order
    /// id. It then builds an open charge for each unreversed, not fully paid OrderTransfer or
    /// CustomerAccountCharge row that has a readable createdAt, keyed as "order:&lt;id&gt;" or
    /// "operation:&lt;id&gt;", and hands the charges to the planner. Finally it maps the settled
    /// and partial keys back to orders. An order that matches no charge key, several keys, or a
    /// charge that is neither settled nor partial yields nothing.
    /// </summary>
    private static IEnumerable<(string Key, HybridEdgeCustomerCollectionSettlementV1 Settlement)>
        PlanCustomerCollectionSettlement(
            decimal debt,
            IReadOnlyList<JsonElement> rows,
            IEnumerable<HybridEdgeLocalOperationalOrderView> orders)
    {
        // Net settlement per canonical order id. Payments add to it, reversed or not, and their
        // PaymentReversal rows subtract from it. Rows without an int orderId are ignored, so
        // operation-keyed charges never receive payments.
        var settledByCanonicalOrderId = new Dictionary<int, decimal>();
        foreach (var row in rows)
        {
            // orderId must be a JSON number that fits an int. A missing id, a string id or a
            // fraction such as 7.5 skips the row.
            if (ReadRowInt(row, "orderId") is not { } orderId)
            {
                continue;
            }

            var type = ReadRowString(row, "type");
            // A missing or non-numeric amount reads as 0, so such a row leaves the net unchanged.
            var amount = ReadRowDecimal(row, "amount");
            if (type == "Payment")
            {
                // Example: Payments of 30 and 20 on order 7, followed by a PaymentReversal of 20,
                // leave a net of 30 for order 7.
                settledByCanonicalOrderId[orderId] = settledByCanonicalOrderId.GetValueOrDefault(orderId) + amount;
            }
            else if (type == "PaymentReversal")
            {
                settledByCanonicalOrderId[orderId] = settledByCanonicalOrderId.GetValueOrDefault(orderId) - amount;
            }
        }

        var charges = new List<PosCustomerAccountOpenChargeByKey>();
        foreach (var row in rows)
        {
            var type = ReadRowString(row, "type");
            // Any other row type, and any reversed, fully paid or undated charge, is not open and
            // is left out of the plan.
            if ((type != "OrderTransfer" && type != "CustomerAccountCharge") ||
                ReadRowBool(row, "isReversed") ||
                ReadRowBool(row, "isFullyPaid") ||
                !row.TryGetProperty("createdAt", out var createdAt) ||
                !createdAt.TryGetDateTime(out var occurredAtUtc))
            {
                continue;
            }

            var chargedAmount = ReadRowDecimal(row, "amount");
            // A missing or non-int id reads as 0.
            var id = ReadRowInt(row, "id").GetValueOrDefault();
            // Positive ids keep their value as the sequence. An id of 0 becomes 2147483647 and -5
            // becomes 2147483652, so rows without a positive id are numbered after every positive
            // one. The long cast keeps the sum from wrapping.
            var sequence = id > 0 ? id : int.MaxValue + (long)-id;
            string chargeKey;
            decimal openAmount;
            if (ReadRowInt(row, "orderId") is { } orderId)
            {
                chargeKey = "order:" + orderId.ToString(CultureInfo.InvariantCulture);
                // Open amount is the charge minus the net settled, held between 0 and the charge.
                // Example: a charge of 100 with 30 settled gives 70. With 120 settled it gives 0.
                // With a net of -10 (more reversed than paid) it gives 110, which is cut to 100. A
                // negative charge always gives 0.
                openAmount = Math.Clamp(
                    chargedAmount - settledByCanonicalOrderId.GetValueOrDefault(orderId),
                    0m,
                    Math.Max(0m, chargedAmount));
            }
            else
            {
                var operationId = ReadRowString(row, "sourceOperationId");
                // An operation-keyed charge needs a non-empty sourceOperationId; without one it
                // has no key and is skipped.
                if (string.IsNullOrEmpty(operationId))
                {
                    continue;
                }

                chargeKey = "operation:" + operationId;
                // Payments are netted only per orderId, so an operation-keyed charge stays open
                // for its full non-negative amount.
                openAmount = Math.Max(0m, chargedAmount);
            }

            charges.Add(new PosCustomerAccountOpenChargeByKey(
                chargeKey,
                occurredAtUtc.ToUniversalTime(),
                sequence,
                openAmount));
        }

        // With no open charges the planner is not called and nothing is yielded.
        if (charges.Count == 0)
        {
            yield break;
        }

        // The plan supplies the fully settled keys, plus at most one partially settled key and the
        // amount still remaining on it.
        var plan = PosCustomerCollectionSettlementPlanner.PlanByKey(debt, charges);
        var settled = plan.SettledKeys.ToHashSet(StringComparer.Ordinal);
        foreach (var order in orders)
        {
            // The candidate keys for an order are its canonical order id, its own local operation,
            // and each operation whose receipt it includes.
            var keys = new List<string>(2);
            if (order.CanonicalOrderId is { } canonicalOrderId)
            {
                keys.Add("order:" + canonicalOrderId.ToString(CultureInfo.InvariantCulture));
            }

            if (order.LocalOperational is { } provenance)
            {
                keys.Add("operation:" + provenance.OperationId);
            }

            foreach (var inclusion in order.LocalReceiptInclusions ??
                                      ImmutableArray<HybridEdgeLocalOperationalOrderReceiptInclusion>.Empty)
            {
                keys.Add("operation:" + inclusion.OperationId);
            }

            // Keeps only the keys that name a charge, so a key of an order that never produced a
            // charge row is ignored.
            var matchedKeys = keys
                .Where(key => charges.Any(charge => string.Equals(charge.Key, key, StringComparison.Ordinal)))
                .ToArray();
            // A cross-type identity collision is ambiguous. Refuse both
            // directions rather than applying an arbitrary match order.
            if (matchedKeys.Length != 1)
            {
                continue;
            }

            if (settled.Contains(matchedKeys[0]))
            {
                // A settled key yields true. The partial key below yields false together with the
                // plan's remaining amount.
                yield return (order.OrderStableSyncId, new(true));
            }
            else if (string.Equals(plan.PartialKey, matchedKeys[0], StringComparison.Ordinal))
            {
                yield return (order.OrderStableSyncId, new(false, plan.PartialRemaining));
            }
        }
    }

    /// <summary>
    /// Returns null for a missing property or a non-string value, such as a number or JSON null.
    /// </summary>
    private static string? ReadRowString(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;

    /// <summary>
    /// Returns null when the value is missing, is not a number, or does not fit an int, for example
    /// 1.5 or 3000000000.
    /// </summary>
    private static int? ReadRowInt(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetInt32(out var result)
            ? result
            : null;

    /// <summary>
    /// Falls back to 0, so a missing amount and an amount of zero cannot be told apart.
    /// </summary>
    private static decimal ReadRowDecimal(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) &&
        value.ValueKind == JsonValueKind.Number &&
        value.TryGetDecimal(out var result)
            ? result
            : 0m;

    /// <summary>
    /// Only a JSON true counts. The string "true", the number 1, or a missing property all read as
    /// false.
    /// </summary>
    private static bool ReadRowBool(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.True;

    /// <summary>
    /// Maps a customer command type to the bundle types worth warming after it. Any unknown type
    /// gives an empty list, which QueueDetachedCustomerCommandWarmup treats as nothing to do. The
    /// order-bound types include pos-floor-v3, which can be warmed only together with a targeted
    /// order read.
    /// </summary>
    internal static ImmutableArray<string> ResolveCustomerCommandWarmupBundleTypes(string operationType) =>
        operationType switch
        {
            "customer.created" => CustomerCreateWarmupBundleTypes,
            "customer.updated" or
            "customer.balance-adjusted" or
            "customer.balance-transferred" => CustomerOperationalWarmupBundleTypes,
            "order.customer-bound" or
            "order.customer-rebound" or
            "order.customer-account-transferred" or
            "order.customer-account-transfer-reversed" =>
                OrderCustomerOperationalWarmupBundleTypes,
            _ => ImmutableArray<string>.Empty,
        };

    /// <summary>
    /// Method and path are compared case-insensitively, so "get" on the contacts path also matches.
    /// Any other method or path is not this route.
    /// </summary>
    private static bool IsHybridEdgeCustomerContactRequest(LocalNodeHttpRequest request) =>
        request.Method.Equals("GET", StringComparison.OrdinalIgnoreCase) &&
        request.Path.Equals(HybridEdgeCustomerContactsPath, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Validates the query and the paging first (400). It then builds an acquisition binding from
    /// the trusted clock and the lease (403 when rejected) and reads the cached customer snapshot
    /// (503 plus a read-bundle warmup when it is unusable). On success it projects the contacts
    /// into JSON, writes 200, and only then queues capability preparation.
    /// </summary>
    private async Task HandleHybridEdgeCustomerContactsAsync(
        Stream stream,
        LocalNodeHttpRequest request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        // Customer reads consume an already signed and validated local
        // snapshot. Owner approval admits a Master only for the customer command
        // family; it is not permission to refresh a killed/unavailable Edge
        // over a private, non-cascading host route.
        var query = TryNormalizeCustomerSearchQuery(TryGetQueryValue(request.Query, "query"));
        var contactPage = TryReadCustomerContactPage(request.Query);
        // A bad search text and a bad page, limit or status both give the same 400 error code.
        if (!query.IsValid || !contactPage.IsValid)
        {
            await WriteCustomerResponseAsync(
                stream,
                400,
                "Bad Request",
                new { error = "customer_search_query_invalid" },
                cancellationToken).ConfigureAwait(false);
            return;
        }

        // Contacts are read only from an already admitted local Bundle.
        // Resolver exceptions are internal failures that make the route
        // unavailable, never an empty authoritative customer result.
        if (_hybridEdgeCustomerBundleSnapshotProvider is null || _edgeBundleClock is null)
        {
            await WriteCustomerUnavailableAsync(stream, cancellationToken).ConfigureAwait(false);
            return;
        }

        // Declared outside the try so the catch block can still warm the read bundle once a
        // binding exists. A failure before the binding is set gives a 503 with no warmup.
        HybridEdgeBundleAcquisitionRequest? customerAcquisitionRequest = null;
        try
        {
            // The binding is created against trusted time from the bundle clock, not the local
            // wall clock.
            var nowUtc = await _edgeBundleClock
                .GetTrustedUtcNowAsync(cancellationToken)
                .ConfigureAwait(false);
            var acquisitionRequestFactory = new HybridEdgeBundleAcquisitionRequestFactory(_configurationService);
            // A lease that carries a managed LAN session binding gets the managed LAN request. Any
            // other lease, including a null one, goes through the plain factory.
            var acquisition = protectedLease?.ManagedLanSessionBinding is not null
                ? acquisitionRequestFactory.CreateManagedLan(protectedLease, null, nowUtc)
                : acquisitionRequestFactory.Create(protectedLease, null, nowUtc);
            if (!acquisition.IsCreated || acquisition.Binding is null)
            {
                await WriteCustomerResponseAsync(
                    stream,
                    403,
                    "Forbidden",
                    new { error = "customer_read_authority_rejected" },
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            customerAcquisitionRequest = acquisition.Binding.AcquisitionRequest;
            var snapshot = await _hybridEdgeCustomerBundleSnapshotProvider
                .AcquireCachedAsync(acquisition.Binding.AcquisitionRequest, cancellationToken)
                .ConfigureAwait(false);
            // The snapshot is usable only when it is available and carries both contacts and
            // evidence. Otherwise the caller gets 503 and the read bundle is refreshed for a later
            // call.
            if (snapshot is not { IsAvailable: true, Contacts: { } snapshotContacts, Evidence: { } evidence })
            {
                await WriteCustomerResponseThenQueueWarmupAsync(
                    async writeToken =>
                        await WriteCustomerUnavailableAsync(stream, writeToken).ConfigureAwait(false),
                    () => QueueDetachedCustomerBundleWarmup(
                        acquisition.Binding.AcquisitionRequest,
                        protectedLease,
                        CustomerReadWarmupBundleTypes),
                    cancellationToken).ConfigureAwait(false);
                return;
            }

            // In paged mode every match is materialized first, so totalMatches can report the full
            // count before the page is cut.
            var filtered = contactPage.IsRequested
                ? MatchCustomerContacts(
                    snapshotContacts,
                    query.Value,
                    contactPage.IncludeActive,
                    contactPage.IncludePassive).ToArray()
                : null;
            // Example: page 3 with limit 20 skips 40 matches and takes the next 20. Unpaged mode
            // returns active contacts only, up to the search result cap.
            var contacts = filtered is null
                ? FilterCustomerContacts(snapshotContacts, query.Value)
                : filtered
                    .Skip((contactPage.Page - 1) * contactPage.PageSize)
                    .Take(contactPage.PageSize)
                    .ToArray();
            var selectedContacts = contacts.Select(contact =>
            {
                // A contact with no local create dependency gets a null localCreateAuthority. One
                // with a dependency exposes the operation, receipt and result hash of that
                // dependency.
                snapshot.LocalCreateDependencies.TryGetValue(
                    contact.CustomerStableSyncId,
                    out var dependency);
                return new
                {
                    localCustomerId = contact.Id,
                    customerStableSyncId = contact.CustomerStableSyncId,
                    businessId = contact.BusinessId,
                    name = contact.Name,
                    phone = contact.Phone,
                    email = contact.Email,
                    address = contact.Address,
                    isActive = contact.IsActive,
                    createdAtUtc = contact.CreatedAtUtc,
                    updatedAtUtc = contact.UpdatedAtUtc,
                    hybridEdgeRevision = contact.HybridEdgeRevision,
                    notes = contact.Notes,
                    localCreateAuthority = dependency is null
                        ? (object?)null
                        : new
                        {
                            operationId = dependency.OperationId,
                            receiptId = dependency.ReceiptId,
                            resultSha256 = dependency.ResultSha256,
                        },
                };
            }).ToArray();
            // The unpaged response omits page, limit and totalMatches. The paged response adds all
            // three.
            var responseBody = filtered is null
                ? new
                {
                    schemaVersion = 1,
                    businessId = acquisition.Binding.BusinessId,
                    bundleSnapshotVersion = evidence.SnapshotVersion,
                    contacts = selectedContacts,
                }
                : (object)new
                {
                    schemaVersion = 1,
                    businessId = acquisition.Binding.BusinessId,
                    bundleSnapshotVersion = evidence.SnapshotVersion,
                    contacts = selectedContacts,
                    page = contactPage.Page,
                    limit = contactPage.PageSize,
                    totalMatches = filtered.Length,
                };
            await WriteCustomerResponseAsync(stream, 200, "OK", responseBody, cancellationToken)
                .ConfigureAwait(false);
            // Preparation is queued only after a successful 200 has been written, so it cannot
            // delay or change this response.
            QueueCustomerCapabilityPreparation(customerAcquisitionRequest, protectedLease);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates without writing a response.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure is logged and answered with 503, never with an empty contact list.
            _logger.LogWarning(ex, "Hybrid Edge customer contact projection is unavailable.");
            await WriteCustomerResponseThenQueueWarmupAsync(
                async writeToken =>
                    await WriteCustomerUnavailableAsync(stream, writeToken).ConfigureAwait(false),
                () =>
                {
                    if (customerAcquisitionRequest is not null)
                    {
                        QueueDetachedCustomerBundleWarmup(
                            customerAcquisitionRequest,
                            protectedLease,
                            CustomerReadWarmupBundleTypes);
                    }
                },
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Returns false without writing anything when the create service is absent or the adapter does
    /// not match the request, so the caller can try another handler. Otherwise it runs the intake,
    /// writes the adapter's response with keep-alive, and returns true.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgeCustomerCreateAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        if (_hybridEdgeCustomerCreateCommandIntakeServiceV2 is null ||
            !HybridEdgeCustomerCreateHostAdapterV2.Matches(request))
        {
            return false;
        }

        // Create owns the exact-only state transition. Staff/device
        // discovery and secret contact transport stay outside this service
        // boundary, and this host only translates the finalized decision.
        var result = await _hybridEdgeCustomerCreateCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        // The adapter turns the intake result into the status code, reason phrase and body fields
        // written below.
        var response = HybridEdgeCustomerCreateHostAdapterV2.CreateResponse(result);
        await WriteCustomerResponseThenQueueWarmupAsync(
            async writeToken => await WriteResponseAsync(
                stream,
                response.StatusCode,
                response.ReasonPhrase,
                JsonSerializer.Serialize(
                    new
                    {
                        accepted = response.Accepted,
                        terminal = response.Terminal,
                        reason = response.Reason,
                        operationId = response.OperationId,
                        receiptId = response.ReceiptId,
                        localSequence = response.LocalSequence,
                        resultSha256 = response.ResultSha256,
                        statusPath = response.StatusPath,
                    },
                    JsonOptions),
                writeToken,
                keepAlive: true).ConfigureAwait(false),
            () =>
            {
                // The result's after-response work runs first; warmup is considered only after it.
                RunAfterOperationResponse(stream, result.AfterResponse);
                // Only the four rejection reasons listed in ShouldQueueCustomerCreateWarmup
                // trigger a warmup, never an accepted create.
                if (ShouldQueueCustomerCreateWarmup(result))
                {
                    QueueDetachedCustomerCommandWarmup(
                        protectedLease,
                        CustomerCreateWarmupBundleTypes);
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Same flow as the create handler. The body echoes the operationId from the request, and the
    /// warmup bundle types follow the operation type.
    /// </summary>
    private async Task<bool> TryHandleHybridEdgeCustomerOperationalAsync(
        Stream stream,
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult? protectedLease,
        CancellationToken cancellationToken)
    {
        // Host answers only these exact customer command types. The service
        // repeats the exact clone/schema/raw-byte gate before any state work.
        if (_hybridEdgeCustomerOperationalCommandIntakeServiceV2 is null ||
            !HybridEdgeCustomerOperationalHostAdapterV2.Matches(request))
        {
            return false;
        }

        var result = await _hybridEdgeCustomerOperationalCommandIntakeServiceV2
            .TryAcceptAsync(request, protectedLease, cancellationToken)
            .ConfigureAwait(false);
        var response = HybridEdgeCustomerOperationalHostAdapterV2.CreateResponse(result);
        await WriteCustomerResponseThenQueueWarmupAsync(
            async writeToken => await WriteResponseAsync(
                stream,
                response.StatusCode,
                response.ReasonPhrase,
                JsonSerializer.Serialize(
                    new
                    {
                        accepted = response.Accepted,
                        terminal = response.Terminal,
                        reason = response.Reason,
                        operationId = request.OperationId,
                        receiptId = response.ReceiptId,
                        localSequence = response.LocalSequence,
                        resultSha256 = response.ResultSha256,
                        statusPath = response.StatusPath,
                    },
                    JsonOptions),
                writeToken,
                keepAlive: true).ConfigureAwait(false),
            () =>
            {
                RunAfterOperationResponse(stream, result.AfterResponse);
                if (ShouldQueueCustomerOperationalWarmup(result))
                {
                    // A null target, which comes from a non-order type or an unparseable body,
                    // leaves any pos-floor-v3 warmup without its required order.
                    var targetedOrder = TryResolveTargetedOrderRead(request);
                    QueueDetachedCustomerCommandWarmup(
                        protectedLease,
                        ResolveCustomerCommandWarmupBundleTypes(request.OperationType),
                        targetedOrder);
                }
            },
            cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Writes first and invokes the warmup action only after the write has completed. If the write
    /// throws, the warmup is never queued. A null warmup action simply skips that step.
    /// </summary>
    internal static async Task WriteCustomerResponseThenQueueWarmupAsync(
        Func<CancellationToken, Task> writeResponseAsync,
        Action? queueWarmup,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(writeResponseAsync);
        await writeResponseAsync(cancellationToken).ConfigureAwait(false);
        queueWarmup?.Invoke();
    }

    /// <summary>
    /// Runs on the thread pool under the host's token. It builds an acquisition request from
    /// trusted time and the lease and then hands it to QueueCustomerCapabilityPreparation. A
    /// missing host source or an invalid lease queues nothing.
    /// </summary>
    private void QueueDetachedCustomerCapabilityPreparation(LocalNodeDeviceLeaseValidationResult? lease)
    {
        if (lease is not { IsValid: true } ||
            _cts is not { } sharedCts)
        {
            return;
        }

        var token = sharedCts.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                var refreshUtc = await TryGetTrustedEdgeBundleUtcNowAsync(token).ConfigureAwait(false);
                // Without a trusted time or an acquisition request, nothing is queued.
                if (refreshUtc is { } utc &&
                    TryCreateEdgeBundleAcquisitionRequest(
                        lease,
                        utc,
                        out var request,
                        out _) &&
                    request is not null)
                {
                    QueueCustomerCapabilityPreparation(request, lease);
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (
                ex is not OutOfMemoryException and not AccessViolationException and not StackOverflowException)
            {
                _logger.LogDebug(
                    ex,
                    "Customer capability preparation could not be queued.");
            }
        }, token);
    }

    /// <summary>
    /// Queues a forced background refresh, tied to the customer read bundle type, that prefetches
    /// customer capabilities for the lease. It needs a valid lease and the prefetch service;
    /// otherwise it returns without queuing.
    /// </summary>
    private void QueueCustomerCapabilityPreparation(
        HybridEdgeBundleAcquisitionRequest request,
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        if (lease is not { IsValid: true } ||
            _hybridEdgePosOrderCreatePrefetchServiceV2 is not { } prefetch)
        {
            return;
        }

        // Use the first customer operation's bundle-rate conditional
        // challenge to prepare authority-bearing Floor V3 reads that were not
        // part of the previous admitted Floor (business settings, payment
        // methods, area menu, and the combined personnel roster).
        _edgeBundleRequestAdmission.QueueForcedBackgroundRefresh(
            request,
            "pos-customer-read-v1",
            async (_, token) =>
            {
                try
                {
                    var result = await prefetch
                        .PrefetchCustomerCapabilitiesAsync(lease, token)
                        .ConfigureAwait(false);
                    // A capability that is not ready yet is only logged; it does not fail the
                    // customer read.
                    if (!result.Ready)
                    {
                        _logger.LogDebug(
                            "Customer capability preparation remains pending. Reason={Reason}",
                            result.Reason);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception ex) when (
                    ex is not OutOfMemoryException and not AccessViolationException and not StackOverflowException)
                {
                    _logger.LogDebug(
                        ex,
                        "Customer capability preparation failed in background.");
                }
            },
            null,
            "customer-capabilities",
            false,
            false);
    }

    /// <summary>
    /// Warmup is queued only for a rejected create whose reason is one of these four; every other
    /// reason and every accepted create skips it.
    /// </summary>
    private static bool ShouldQueueCustomerCreateWarmup(HybridEdgeCustomerCreateIntakeResultV2 result) =>
        !result.IsAccepted && result.Reason is
            "customer_create_bootstrap_unavailable" or
            "customer_create_contacts_unavailable" or
            "customer_create_runtime_unavailable" or
            "customer_create_requires_online";

    private static bool ShouldQueueCustomerOperationalWarmup(
        HybridEdgeCustomerOperationalCommandIntakeResultV2 result) =>
        // A signed snapshot miss or stale base starts a per-business cold
        // acquisition. The initial command target prefetch remains on the
        // accepted Sync path; Web resolves conflict instead of a blind retry.
        !result.IsAccepted && result.Reason == "customer_operational_signed_snapshot_unavailable";

    /// <summary>
    /// Returns a targeted floor read for the four order-bound command types. The parsers are tried
    /// in turn: binding, account transfer, then transfer reversal. The first one that succeeds
    /// supplies the order's stable sync id and expected version.
    /// </summary>
    private static HybridEdgePosFloorV3TargetedOrderReadRequest? TryResolveTargetedOrderRead(
        HybridEdgeOperationIntakeRequestV2 request)
    {
        if (request.OperationType is not
            "order.customer-bound" and not
            "order.customer-rebound" and not
            "order.customer-account-transferred" and not
            "order.customer-account-transfer-reversed")
        {
            return null;
        }

        try
        {
            if (HybridEdgeCustomerOperationalRequestParserV2.TryParseOrderBinding(
                    request,
                    out var binding) && binding is not null)
            {
                return HybridEdgePosFloorV3TargetedOrderReadRequest.Create(
                    binding.OrderStableSyncId,
                    binding.ExpectedOrderVersion);
            }

            if (HybridEdgeCustomerOperationalRequestParserV2
                    .TryParseOrderCustomerAccountTransfer(
                        request,
                        out var transfer) &&
                transfer is not null)
            {
                return HybridEdgePosFloorV3TargetedOrderReadRequest.Create(
                    transfer.OrderStableSyncId,
                    transfer.ExpectedOrderVersion);
            }

            if (HybridEdgeCustomerOperationalRequestParserV2
                    .TryParseOrderCustomerAccountTransferReversal(
                        request,
                        out var reversal) &&
                reversal is not null)
            {
                return HybridEdgePosFloorV3TargetedOrderReadRequest.Create(
                    reversal.OrderStableSyncId,
                    reversal.ExpectedOrderVersion);
            }
        }
        catch (ArgumentException)
        {
            // The service parser will repeat the full gate before accepting
            // the operation. Warmup simply falls back to its fixed bundles.
        }

        return null;
    }

    private void QueueDetachedCustomerCommandWarmup(
        LocalNodeDeviceLeaseValidationResult? lease,
        ImmutableArray<string> bundleTypes,
        HybridEdgePosFloorV3TargetedOrderReadRequest? targetedOrder = null)
    {
        // pos-floor-v3 can only be warmed for a targeted order. When the list contains it and no
        // target is given, the whole warmup is dropped, including the customer read bundle.
        if (_edgeBundleAcquisition is null ||
            lease is not { IsValid: true } ||
            bundleTypes.IsDefaultOrEmpty ||
            (bundleTypes.Contains(
                    "pos-floor-v3",
                    StringComparer.Ordinal) &&
             targetedOrder is null))
        {
            return;
        }

        // Fire and forget. Every exception other than the three fatal ones is caught and logged
        // inside the called method.
        _ = PrepareDetachedCustomerCommandWarmupAsync(
            lease,
            bundleTypes,
            targetedOrder);
    }

    private async Task PrepareDetachedCustomerCommandWarmupAsync(
        LocalNodeDeviceLeaseValidationResult lease,
        ImmutableArray<string> bundleTypes,
        HybridEdgePosFloorV3TargetedOrderReadRequest? targetedOrder)
    {
        try
        {
            // Do not append a warmup prefix or invalidate the synchronous
            // operation outcome. The binding remains fail-closed against the
            // exact admitted authority/session and is proactive only per type.
            var trustedUtc = await TryGetTrustedEdgeBundleUtcNowAsync(CancellationToken.None).ConfigureAwait(false);
            if (trustedUtc is not { } requestUtc ||
                !TryCreateEdgeBundleAcquisitionRequest(
                    lease,
                    requestUtc,
                    out var acquisitionRequest,
                    out _) ||
                acquisitionRequest is null)
            {
                return;
            }

            foreach (var bundleType in bundleTypes)
            {
                // Only pos-floor-v3 gets the order-targeted copy of the request. Every other type
                // reuses the base request.
                var typeSpecificRequest = string.Equals(
                        bundleType,
                        "pos-floor-v3",
                        StringComparison.Ordinal) &&
                    targetedOrder is not null
                    ? acquisitionRequest
                        .WithPosFloorV3TargetedOrder(
                            targetedOrder.OrderStableSyncId,
                            targetedOrder.ExpectedOrderVersion)
                    : acquisitionRequest;
                // An invalid type stops the loop, so bundle types later in the list are not warmed
                // either.
                if (!typeSpecificRequest.IsValidForBundleType(bundleType))
                {
                    return;
                }

                // One bundle type per call, so each type carries its own request.
                QueueDetachedCustomerBundleWarmup(
                    typeSpecificRequest,
                    lease,
                    [bundleType]);
            }
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not AccessViolationException and not StackOverflowException)
        {
            _logger.LogDebug(
                ex,
                "Hybrid edge customer command warmup could not be prepared.");
        }
    }

    /// <summary>
    /// Bundle types warmed after an unusable contact read.
    /// </summary>
    private static readonly ImmutableArray<string> CustomerReadWarmupBundleTypes = ["pos-customer-read-v1"];

    /// <summary>
    /// Bundle types warmed after a create rejected for one of the warmup reasons.
    /// </summary>
    private static readonly ImmutableArray<string> CustomerCreateWarmupBundleTypes =
        ["pos-bootstrap-v1", "pos-customer-read-v1"];

    /// <summary>
    /// Bundle types warmed after customer update and balance operations.
    /// </summary>
    private static readonly ImmutableArray<string> CustomerOperationalWarmupBundleTypes =
        ["pos-customer-read-v1", "pos-finance-read-v1"];

    /// <summary>
    /// Bundle types warmed after the order-bound customer commands; pos-floor-v3 here needs a
    /// targeted order.
    /// </summary>
    private static readonly ImmutableArray<string> OrderCustomerOperationalWarmupBundleTypes =
        ["pos-customer-read-v1", "pos-floor-v3"];

    /// <summary>
    /// A missing or blank query searches nothing in particular (valid, no value). A query is
    /// trimmed; one longer than the search limit or holding control characters is invalid.
    /// </summary>
    private static CustomerSearchQuery TryNormalizeCustomerSearchQuery(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
        {
            return new CustomerSearchQuery(true, null);
        }

        var value = raw.Trim();
        // Length is checked after trimming, so surrounding spaces do not count toward the limit.
        // For example, "  Ana  " becomes "Ana".
        return value.Length > MaximumCustomerSearchLength || value.Any(char.IsControl)
            ? new CustomerSearchQuery(false, null)
            : new CustomerSearchQuery(true, value);
    }

    /// <summary>
    /// Paging is asked for with page, limit or status. page is a positive number (default 1),
    /// limit runs from 1 to the page-size cap (default the cap), and status is active, passive or
    /// all (default all).
    /// </summary>
    private static CustomerContactPage TryReadCustomerContactPage(string query)
    {
        var pageText = TryGetQueryValue(query, "page");
        var limitText = TryGetQueryValue(query, "limit");
        var status = TryGetQueryValue(query, "status");
        if (pageText is null && limitText is null && status is null)
        {
            // With no paging parameter the result is valid but not requested, which selects the
            // unpaged, active-only search.
            return new CustomerContactPage(true, false, 1, MaximumCustomerContactPageSize, true, true);
        }

        var page = 1;
        var limit = MaximumCustomerContactPageSize;
        // NumberStyles.None accepts digits only, so "+2", " 2" and "-1" fail. "0" parses but fails
        // the positive check.
        var valid =
            (pageText is null || (int.TryParse(pageText, NumberStyles.None, CultureInfo.InvariantCulture, out page) && page > 0)) &&
            (limitText is null || (int.TryParse(limitText, NumberStyles.None, CultureInfo.InvariantCulture, out limit) &&
                                   limit is > 0 and <= MaximumCustomerContactPageSize));
        // Status is trimmed and case-insensitive. An empty status means all, and any unknown word
        // makes the page invalid.
        var (includeActive, includePassive, statusValid) = status?.Trim().ToLowerInvariant() switch
        {
            null or "" or "all" => (true, true, true),
            "active" => (true, false, true),
            "passive" => (false, true, true),
            _ => (false, false, false),
        };
        return valid && statusValid
            ? new CustomerContactPage(true, true, page, limit, includeActive, includePassive)
            : new CustomerContactPage(false, true, 0, 0, false, false);
    }

    /// <summary>
    /// Serializes with the body's runtime type, so the anonymous object's properties are written,
    /// and marks the response as no-store.
    /// </summary>
    private static Task WriteCustomerResponseAsync(
        Stream stream,
        int statusCode,
        string reason,
        object body,
        CancellationToken cancellationToken)
        => WriteResponseAsync(
            stream,
            statusCode,
            reason,
            JsonSerializer.Serialize(body, body.GetType(), JsonOptions),
            cancellationToken,
            noStore: true);

    private static Task WriteCustomerUnavailableAsync(Stream stream, CancellationToken cancellationToken)
        => WriteCustomerResponseAsync(
            stream,
            503,
            "Service Unavailable",
            new { error = "customer_contacts_unavailable" },
            cancellationToken);

    /// <summary>
    /// Contacts of the wanted activity whose name, phone, e-mail or address holds the query (case
    /// and accents of the invariant culture ignored; phone compared by digits); no query matches
    /// every contact.
    /// </summary>
    private static IEnumerable<PosCustomerContactV1> MatchCustomerContacts(
        IEnumerable<PosCustomerContactV1> contacts,
        string? query,
        bool includeActive,
        bool includePassive)
    {
        // The query's digits allow phones to match regardless of formatting. For example, "(555)
        // 12" gives "55512", which matches a stored "555-1234".
        var digits = query is null ? string.Empty : new string(query.Where(char.IsDigit).ToArray());
        return contacts
            .Where(contact => contact.IsActive ? includeActive : includePassive)
            .Where(contact => query is null ||
                Contains(contact.Name, query) ||
                Contains(contact.Email, query) ||
                Contains(contact.Address, query) ||
                Contains(contact.Phone, query) ||
                (digits.Length > 0 && contact.Phone is not null &&
                 new string(contact.Phone.Where(char.IsDigit).ToArray()).Contains(digits, StringComparison.Ordinal)))
            .OrderBy(contact => contact.Name, StringComparer.CurrentCultureIgnoreCase);

        // IgnoreNonSpace drops diacritics, so "jose" finds "José". IgnoreCase also lets "ANA" find
        // "Ana".
        static bool Contains(string? value, string text)
            => value is not null &&
               CultureInfo.InvariantCulture.CompareInfo.IndexOf(
                   value,
                   text,
                   CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
    }

    /// <summary>
    /// The unpaged search: active contacts matching the query, at most the result cap.
    /// </summary>
    private static PosCustomerContactV1[] FilterCustomerContacts(
        IEnumerable<PosCustomerContactV1> contacts,
        string? query)
        => MatchCustomerContacts(contacts, query, includeActive: true, includePassive: false)
            .Take(MaximumCustomerSearchResults)
            .ToArray();

    /// <summary>
    /// Refreshes the customer bundles in the background, each type the request may read, under
    /// the host's lifetime.
    /// </summary>
    private void QueueDetachedCustomerBundleWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        LocalNodeDeviceLeaseValidationResult? lease,
        ImmutableArray<string> bundleTypes)
    {
        // The field is read once, so the whole loop uses the same acquisition service.
        var acquisition = _edgeBundleAcquisition;
        if (acquisition is null || _cts is not { } hostCts || bundleTypes.IsDefaultOrEmpty)
        {
            return;
        }

        var hostToken = hostCts.Token;
        foreach (var bundleType in bundleTypes)
        {
            // Types the request may not read, and types whose cloud refresh is backing off, are
            // skipped rather than retried.
            if (!request.IsValidForBundleType(bundleType) || acquisition.IsCloudRefreshBackingOff(bundleType, request))
            {
                continue;
            }

            // Each refresh runs under the host's token, and its task is handed to an observer so
            // that failures are logged rather than lost.
            _ = ObserveCustomerBundleWarmupAsync(
                acquisition.RefreshDetachedAsync(bundleType, request, static _ => { }, hostToken),
                bundleType,
                lease);
        }
    }

    /// <summary>
    /// Awaits one detached refresh. An unavailable result or a non-fatal exception is only logged
    /// at debug level, with the bundle type and whether the lease was valid.
    /// </summary>
    private async Task ObserveCustomerBundleWarmupAsync(
        Task<HybridEdgeBundleAcquisitionResult> refresh,
        string bundleType,
        LocalNodeDeviceLeaseValidationResult? lease)
    {
        try
        {
            var result = await refresh.ConfigureAwait(false);
            if (!result.IsAvailable)
            {
                _logger.LogDebug(
                    "Customer bundle warmup remains pending. BundleType={BundleType}, Reason={Reason}, Leased={Leased}",
                    bundleType,
                    result.Reason,
                    lease is { IsValid: true });
            }
        }
        catch (Exception ex) when (
            ex is not OutOfMemoryException and not AccessViolationException and not StackOverflowException)
        {
            _logger.LogDebug(ex, "Customer bundle warmup failed. BundleType={BundleType}", bundleType);
        }
    }
}
