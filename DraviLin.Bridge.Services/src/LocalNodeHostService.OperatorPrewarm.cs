/*
 * Prepares a local operator session by running a set of warm-up steps for a device lease side by
 * side and reporting which of them are still pending. PrepareLocalOperatorAsync starts the
 * order-create, capability, stock, refund, cash, payment-policy, kitchen and delivery steps
 * together, waits for all of them, and returns the names of the ones that are not ready.
 * PrewarmAndReportLocalOperatorAsync wraps it with a per-scope record in _operatorPreparations, so
 * a log line is written only when the pending set changes. Roster helpers read cached edge
 * bundles, decide from their manifests and a trusted clock which held copies are due for renewal,
 * and queue background refreshes for them. Also here: the refusal of new order work once the
 * subscription has ended, and a helper that writes a response before queuing warm-up.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
  /// <summary>
  /// Returns true when nothing is pending. The per-scope entry in _operatorPreparations holds the
  /// timestamp of the first attempt and the last pending text, so repeated calls measure elapsed
  /// time from that first attempt and log only on a change.
  /// </summary>
  private async Task<bool> PrewarmAndReportLocalOperatorAsync(
    string scope,
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
  {
    // GetOrAdd keeps an existing entry, so a retry for the same scope reuses the original start
    // time rather than resetting it.
    var startedAt = _operatorPreparations.GetOrAdd(
      scope,
      _ => (System.Diagnostics.Stopwatch.GetTimestamp(), string.Empty)).Item1;
    var parts = await PrepareLocalOperatorAsync(lease, _hybridEdgePosOrderCreatePrefetchServiceV2, cancellationToken)
      .ConfigureAwait(false);
    // Pending is never empty: it is either "none" or comma-joined step names such as "stock,cash".
    // The seeded entry holds an empty string, so the first comparison for a scope differs and
    // logs.
    var pending = parts.Length == 0 ? "none" : string.Join(',', parts);
    // Only a different pending text updates the entry and logs; the same result twice in a row,
    // such as "cash" and "cash", stays silent. If the entry is no longer present, nothing is
    // recorded.
    if (_operatorPreparations.TryGetValue(scope, out var current)
      && !string.Equals(current.Item2, pending, StringComparison.Ordinal))
    {
      _operatorPreparations[scope] = (startedAt, pending);
      _logger.LogInformation(
        "Local operator preparation changed. Ready={Ready}, Pending={Pending}, ElapsedMs={ElapsedMs}",
        parts.Length == 0,
        pending,
        (long)System.Diagnostics.Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
    }
    return parts.Length == 0;
  }

  /// <summary>
  /// Runs the same preparation without the per-scope record or logging, using the prefetch service
  /// the caller passes in. Returns true only when no step is pending.
  /// </summary>
  private async Task<bool> PrewarmLocalOperatorAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    CancellationToken cancellationToken)
  {
    return (await PrepareLocalOperatorAsync(lease, prefetch, cancellationToken).ConfigureAwait(false)).Length == 0;
  }

  /// <summary>
  /// Returns the names of the steps that are not ready, so an empty array means the operator is
  /// fully prepared. The optional arguments decide whether order create itself is prewarmed and
  /// whether roster input and floor-copy renewals are queued alongside it.
  /// </summary>
  private async Task<string[]> PrepareLocalOperatorAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    CancellationToken cancellationToken,
    bool prepareOrderCreate = true,
    RosterOrderInputRenewals? rosterOrderInputs = null)
  {
    // There are three cases. With prepareOrderCreate false, only input renewals are queued, and
    // that task yields true unless cancelled. With no roster inputs, order create is prewarmed
    // alone. Otherwise the prewarm runs first and renewals are queued after it.
    var orderCreate = !prepareOrderCreate
      ? QueueOrderCreateInputRenewalsAsync(lease, rosterOrderInputs, cancellationToken)
      : rosterOrderInputs is null
      ? PrewarmOrderCreateAsync(lease, prefetch, cancellationToken)
      : PrewarmOrderCreateThenRenewInputsAsync(lease, prefetch, rosterOrderInputs, cancellationToken);
    // Floor-copy refreshes are chained to the order-create task, so they are queued only after
    // that step and its input renewals have finished.
    var floorCopies = rosterOrderInputs is null
      ? Task.CompletedTask
      : QueueRosterFloorCopiesAfterAsync(orderCreate, lease, rosterOrderInputs, cancellationToken);
    // All remaining steps start here without being awaited, so they run concurrently. Steps not
    // needed for this lease or node resolve at once as ready, as the stock and cash substitutes
    // below do.
    var capabilities = prefetch.PrefetchOperationalCapabilitiesAsync(lease, cancellationToken);
    var stock = HybridEdgePosOrderCreatePrefetchServiceV2.CanPrepareInventoryStock(lease)
      ? prefetch.PrefetchInventoryStockCapabilityAsync(lease, cancellationToken)
      : Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
        true, "inventory_stock_capability_prefetch_not_required", null, null, null, null, null, null, null));
    var refunds = PrewarmRefundCapabilityAsync(lease, cancellationToken);
    // The quantity and command steps return plain tasks and catch their own failures, so they take
    // part in WhenAll but never appear among the pending names.
    var quantities = PrewarmOrderItemQuantityCapabilitiesAsync(lease, prefetch, cancellationToken);
    var commands = PrewarmStaffCommandCapabilitiesAsync(lease, prefetch, cancellationToken);
    // Under the local cash lane there is nothing to prefetch, so cash is reported ready with a
    // fixed reason.
    var cash = UsesLocalCashLane()
      ? Task.FromResult(new HybridEdgePosOrderCreatePrefetchResultV2(
        true, "cash_capability_prefetch_local_cash_lane", null, null, null, null, null, null, null))
      : prefetch.PrefetchCashCapabilitiesAsync(lease, cancellationToken);
    var cashRead = PrewarmCashReadBaseAsync(lease, cancellationToken, true);
    var paymentPolicy = PrewarmPaymentPolicyAsync(lease, cancellationToken);
    var kitchen = PrewarmKitchenRuntimeAsync(lease, cancellationToken);
    var delivery = PrewarmDeliveryRuntimeAsync(lease, cancellationToken);
    // WhenAll makes sure every step has finished before any result is read. A step that throws,
    // such as an uncaught failure from the capability prefetch, surfaces here and ends the whole
    // preparation.
    await Task.WhenAll(
      orderCreate, floorCopies, capabilities, stock, refunds,
      quantities, commands, cash, cashRead, paymentPolicy, kitchen, delivery).ConfigureAwait(false);
    // Every task is complete by now, so these awaits only take the results. A failed first
    // cash-read pass is retried once with the flag set to false before it counts as pending.
    var cashReadReady = await cashRead.ConfigureAwait(false);
    if (!cashReadReady)
    {
      cashReadReady = await PrewarmCashReadBaseAsync(lease, cancellationToken, false)
        .ConfigureAwait(false);
    }
    // The order of this array fixes the order of names in the result, and so in the logged pending
    // text, for example "stock,kitchen".
    var parts = new[]
    {
      ("order_create", await orderCreate.ConfigureAwait(false)),
      ("capabilities", (await capabilities.ConfigureAwait(false)).Ready),
      ("stock", (await stock.ConfigureAwait(false)).Ready),
      ("refunds", await refunds.ConfigureAwait(false)),
      ("cash", (await cash.ConfigureAwait(false)).Ready),
      ("cash_read", cashReadReady),
      ("payment_policy", await paymentPolicy.ConfigureAwait(false)),
      ("kitchen", await kitchen.ConfigureAwait(false)),
      ("delivery", await delivery.ConfigureAwait(false))
    };
    // Keeps only the steps whose flag is false; when all nine are true this is an empty array.
    return parts.Where(part => !part.Item2).Select(part => part.Item1).ToArray();
  }

  /// <summary>
  /// This step is best effort. Any failure other than cancellation of this token or the three fatal
  /// runtime exceptions is logged at debug level and dropped, so it never makes the operator
  /// pending.
  /// </summary>
  private async Task PrewarmOrderItemQuantityCapabilitiesAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    CancellationToken cancellationToken)
  {
    try
    {
      await prefetch.PrefetchOrderItemQuantityCapabilitiesAsync(lease, cancellationToken).ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      // Cancellation is rethrown only when it came from this token. An OperationCanceledException
      // from another source falls to the next handler and is logged as deferred.
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator quantity capability preparation deferred.");
    }
  }

  /// <summary>
  /// Like the quantity step, this is best effort: a not-ready result is only logged and is never
  /// reported as pending.
  /// </summary>
  private async Task PrewarmStaffCommandCapabilitiesAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    CancellationToken cancellationToken)
  {
    try
    {
      var result = await prefetch.PrefetchStaffCommandCapabilitiesAsync(lease, cancellationToken).ConfigureAwait(false);
      if (!result.Ready)
      {
        _logger.LogDebug(
          "Local operator command capability preparation remains pending. Reason={Reason}",
          result.Reason);
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator command capability preparation deferred.");
    }
  }

  /// <summary>
  /// A lease that may not prepare order create counts as ready. Unlike the neighbouring steps,
  /// exceptions from the prefetch are not caught here and propagate to the caller.
  /// </summary>
  private async Task<bool> PrewarmOrderCreateAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    CancellationToken cancellationToken)
  {
    if (!HybridEdgePosOrderCreatePrefetchServiceV2.CanPrepareOrderCreate(lease))
    {
      return true;
    }
    var result = await prefetch.PrefetchOrderCreateForWarmupAsync(lease, cancellationToken).ConfigureAwait(false);
    if (!result.Ready)
    {
      _logger.LogDebug(
        "Local operator order-create capability preparation remains pending. Reason={Reason}",
        result.Reason);
    }
    return result.Ready;
  }

  /// <summary>
  /// Renewals are queued only after the prewarm finishes, and the reported readiness comes from the
  /// prewarm alone. If the prewarm throws, no renewals are queued.
  /// </summary>
  private async Task<bool> PrewarmOrderCreateThenRenewInputsAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    IHybridEdgePosOrderCreatePrefetchServiceV2 prefetch,
    RosterOrderInputRenewals renewals,
    CancellationToken cancellationToken)
  {
    var ready = await PrewarmOrderCreateAsync(lease, prefetch, cancellationToken).ConfigureAwait(false);
    await QueueOrderCreateInputRenewalsAsync(lease, renewals, cancellationToken).ConfigureAwait(false);
    return ready;
  }

  /// <summary>
  /// Builds the renewal set passed to PrepareLocalOperatorAsync. Null means there is nothing to
  /// renew or it cannot be decided now: no acquisition, a lease that may not prepare order create,
  /// no trusted time, no request, or a swallowed failure.
  /// </summary>
  private async Task<RosterOrderInputRenewals?> ReadRosterOrderInputRenewalsAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
  {
    var acquisition = _edgeBundleAcquisition;
    if (acquisition is null || !HybridEdgePosOrderCreatePrefetchServiceV2.CanPrepareOrderCreate(lease))
    {
      return null;
    }
    try
    {
      var trustedNowUtc = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
      if (!trustedNowUtc.HasValue
        || !TryCreateEdgeBundleAcquisitionRequest(lease, trustedNowUtc.Value, out var request, out _)
        || request is null)
      {
        return null;
      }
      // The trusted time is stamped on the request because the due checks read TrustedRequestUtc
      // and skip the age test without it.
      request = request.WithTrustedRequestUtc(trustedNowUtc.Value);
      var due = await ReadOrderCreateInputsToRenewAsync(acquisition, request, cancellationToken).ConfigureAwait(false);
      return new RosterOrderInputRenewals(request, due);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator order input preparation deferred.");
      return null;
    }
  }

  /// <summary>
  /// Returns true unless cancelled, so input renewals never make order create pending. Null
  /// renewals, meaning nothing was read, also return at once.
  /// </summary>
  private async Task<bool> QueueOrderCreateInputRenewalsAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    RosterOrderInputRenewals? renewals,
    CancellationToken cancellationToken)
  {
    var acquisition = _edgeBundleAcquisition;
    if (renewals is null || acquisition is null)
    {
      return true;
    }
    try
    {
      // Entries read earlier are checked again, so that a copy replaced in the meantime is not
      // queued a second time.
      var stillDue = await ReadOrderCreateInputsStillDueAsync(acquisition, renewals.Request, renewals.Due, cancellationToken)
        .ConfigureAwait(false);
      foreach (var (bundleType, result) in stillDue)
      {
        QueueNormalEdgeBundleCacheMissRefresh(renewals.Request, bundleType, lease, result, false);
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator order input preparation deferred.");
    }
    return true;
  }

  /// <summary>
  /// A copy is due only when it lives longer than the renewal age and has reached that age. With
  /// issue at hour 0 and stale-until at hour 12, a trusted time of hour 3 is due and hour 2 is not.
  /// A copy stale at hour 2 is never due, because its lifetime is under three hours.
  /// </summary>
  internal static bool IsRosterFloorCopyDueForRenewal(
    DateTimeOffset issuedAtUtc,
    DateTimeOffset staleUntilUtc,
    DateTimeOffset trustedNowUtc)
  {
    return staleUntilUtc - issuedAtUtc > RosterFloorCopyRenewalAge
      && trustedNowUtc - issuedAtUtc >= RosterFloorCopyRenewalAge;
  }

  /// <summary>
  /// Returns the floor bundle types to refresh, each paired with the result to hand to the refresh.
  /// Types the request is not valid for are skipped, and a cached miss is first filled from a
  /// sibling manifest.
  /// </summary>
  internal static async Task<IReadOnlyList<(string, HybridEdgeBundleAcquisitionResult)>> ReadRosterFloorCopiesToRenewAsync(
    ILocalNodeEdgeBundleAcquisition acquisition,
    HybridEdgeBundleAcquisitionRequest request,
    CancellationToken cancellationToken)
  {
    var due = new List<(string, HybridEdgeBundleAcquisitionResult)>();
    foreach (var bundleType in RosterFloorCopyBundleTypes)
    {
      cancellationToken.ThrowIfCancellationRequested();
      if (!request.IsValidForBundleType(bundleType))
      {
        continue;
      }
      var cached = await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
      var result = cached.IsAvailable
        ? cached
        : await acquisition.AcquireCachedOrHydrateSiblingManifestAsync(bundleType, request, cancellationToken)
          .ConfigureAwait(false);
      // An available copy is due only when it has a manifest and the request has a trusted time;
      // without either it is left alone.
      if (result.IsAvailable)
      {
        var manifest = result.VerifiedEnvelope?.Manifest;
        if (manifest is not null
          && request.TrustedRequestUtc is { } trustedNowUtc
          && IsRosterFloorCopyDueForRenewal(manifest.IssuedAtUtc, manifest.StaleUntilUtc, trustedNowUtc))
        {
          due.Add((bundleType, result));
        }
      }
      else if (string.Equals(cached.Reason, "edge_bundle_verified_cache_unavailable", StringComparison.Ordinal))
      {
        // A copy missing from the verified cache is always queued, using the first cache read
        // rather than the sibling attempt.
        due.Add((bundleType, cached));
      }
    }
    return due;
  }

  /// <summary>
  /// Waits for the before task only to order the work. Its failure is ignored here because the same
  /// task is also awaited by the caller's WhenAll, where it surfaces.
  /// </summary>
  private async Task QueueRosterFloorCopiesAfterAsync(
    Task<bool> before,
    LocalNodeDeviceLeaseValidationResult lease,
    RosterOrderInputRenewals renewals,
    CancellationToken cancellationToken)
  {
    try
    {
      await before.ConfigureAwait(false);
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
    }
    // The acquisition field is read once into a local, so the null check and the calls below use
    // the same instance.
    var acquisition = _edgeBundleAcquisition;
    if (acquisition is null)
    {
      return;
    }
    try
    {
      var due = await ReadRosterFloorCopiesToRenewAsync(acquisition, renewals.Request, cancellationToken)
        .ConfigureAwait(false);
      foreach (var (bundleType, result) in due)
      {
        QueueNormalEdgeBundleCacheMissRefresh(renewals.Request, bundleType, lease, result, false);
      }
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator floor copy preparation deferred.");
    }
  }

  /// <summary>
  /// Filters an earlier due list down to entries whose cached copy has not changed since. An entry
  /// is kept when it had no manifest, when the cache now holds none, or when issue time and payload
  /// hash both match. A copy with a newer issue time or a different hash has already been replaced
  /// and is dropped.
  /// </summary>
  internal static async Task<IReadOnlyList<(string, HybridEdgeBundleAcquisitionResult)>> ReadOrderCreateInputsStillDueAsync(
    ILocalNodeEdgeBundleAcquisition acquisition,
    HybridEdgeBundleAcquisitionRequest request,
    IReadOnlyList<(string, HybridEdgeBundleAcquisitionResult)> due,
    CancellationToken cancellationToken)
  {
    var still = new List<(string, HybridEdgeBundleAcquisitionResult)>();
    foreach (var (bundleType, cached) in due)
    {
      var read = cached.VerifiedEnvelope?.Manifest;
      EdgeBundleManifestV1? current = null;
      // The cache is read again only for entries that had a manifest; entries without one are kept
      // unconditionally.
      if (read is not null)
      {
        current = (await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false))
          .VerifiedEnvelope?.Manifest;
      }
      if (read is null
        || current is null
        || (current.IssuedAtUtc == read.IssuedAtUtc
          && string.Equals(current.PayloadSha256, read.PayloadSha256, StringComparison.Ordinal)))
      {
        still.Add((bundleType, cached));
      }
    }
    return still;
  }

  internal static bool IsOrderCreateInputDueForRenewal(
    DateTimeOffset issuedAtUtc,
    DateTimeOffset staleUntilUtc,
    DateTimeOffset trustedNowUtc)
  {
    return HybridEdgeRosterHeldCopies.IsDue(issuedAtUtc, staleUntilUtc, trustedNowUtc);
  }

  /// <summary>
  /// Reads each order-create input bundle the request is valid for and sorts it into held copies
  /// and copies missing from the verified cache. Only the missing copies are returned unless
  /// renewal is decided; in that case held and missing copies are returned together.
  /// </summary>
  internal static async Task<IReadOnlyList<(string, HybridEdgeBundleAcquisitionResult)>> ReadOrderCreateInputsToRenewAsync(
    ILocalNodeEdgeBundleAcquisition acquisition,
    HybridEdgeBundleAcquisitionRequest request,
    CancellationToken cancellationToken)
  {
    var held = new List<(string, HybridEdgeBundleAcquisitionResult)>();
    var missing = new List<(string, HybridEdgeBundleAcquisitionResult)>();
    var filledIssuedAt = new List<DateTimeOffset>();
    DateTimeOffset? stockListIssuedAt = null;
    var due = false;
    foreach (var bundleType in HybridEdgePosOrderCreatePrefetchServiceV2.OrderCreateInputBundleTypes)
    {
      cancellationToken.ThrowIfCancellationRequested();
      if (!request.IsValidForBundleType(bundleType))
      {
        continue;
      }
      var cached = await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
      var result = cached;
      var filled = false;
      // Device-bound payloads are never filled from a sibling manifest. Other misses are, and each
      // successful fill is counted through NoteFilled.
      if (!result.IsAvailable && !HybridEdgeBundleScopePolicy.IsDeviceBoundPayload(bundleType))
      {
        result = await acquisition.AcquireCachedOrHydrateSiblingManifestAsync(bundleType, request, cancellationToken)
          .ConfigureAwait(false);
        filled = result.IsAvailable;
        if (filled)
        {
          HybridEdgeRosterHeldCopies.NoteFilled();
        }
      }
      if (result.IsAvailable)
      {
        var manifest = result.VerifiedEnvelope?.Manifest;
        if (manifest is not null)
        {
          // Any single input due for renewal marks the whole set for renewal.
          if (request.TrustedRequestUtc is { } trustedNowUtc
            && IsOrderCreateInputDueForRenewal(manifest.IssuedAtUtc, manifest.StaleUntilUtc, trustedNowUtc))
          {
            due = true;
          }
          if (filled)
          {
            filledIssuedAt.Add(manifest.IssuedAtUtc);
          }
          // The issue time of the inventory order lifecycle catalog is the reference for judging
          // sibling-filled copies below.
          if (string.Equals(bundleType, "pos-inventory-order-lifecycle-catalog-v2", StringComparison.Ordinal))
          {
            stockListIssuedAt = manifest.IssuedAtUtc;
          }
        }
        held.Add((bundleType, result));
      }
      else if (string.Equals(cached.Reason, "edge_bundle_verified_cache_unavailable", StringComparison.Ordinal))
      {
        // Misses for any other reason are neither held nor queued.
        missing.Add((bundleType, cached));
      }
    }
    // Renewal is chosen when any input is due, or when a sibling-filled copy was issued after the
    // held catalog. With the catalog issued at hour 1 and a filled copy at hour 2, everything is
    // renewed. Without a held catalog only the due test applies, and a filled catalog cannot
    // trigger renewal by itself because the comparison is strict.
    var renew = due
      || (stockListIssuedAt is { } stockList && filledIssuedAt.Any(issuedAt => issuedAt > stockList));
    // The decision is recorded with HybridEdgeRosterHeldCopies before returning, whichever way it
    // went.
    HybridEdgeRosterHeldCopies.DecideOrderInputs(request, renew);
    if (!renew)
    {
      return missing;
    }
    var all = new List<(string, HybridEdgeBundleAcquisitionResult)>(held.Count + missing.Count);
    all.AddRange(held);
    all.AddRange(missing);
    return all;
  }

  /// <summary>
  /// Returns true only after writing a permanent 409 refusal, which tells the caller the request is
  /// handled. Only order-create and item-add operations are checked, and through short-circuiting
  /// the standing service is asked about the subscription only for those. Without a standing
  /// service nothing is refused.
  /// </summary>
  private async Task<bool> TryRefuseNewOrderWorkAfterSubscriptionEndAsync(
    Stream stream,
    HybridEdgeOperationIntakeRequestV2 request,
    CancellationToken cancellationToken)
  {
    if (_subscriptionStanding is null
      || (!IsHybridEdgePosOrderCreateOperation(request) && !IsHybridEdgePosOrderItemAddOperation(request))
      || !await _subscriptionStanding.IsEndedAsync(cancellationToken).ConfigureAwait(false))
    {
      return false;
    }
    _logger.LogInformation(
      "Hybrid edge operation was refused because the subscription's grace period is over. OperationType={OperationType}.",
      request.OperationType);
    await WriteResponseAsync(
      stream,
      409,
      "Conflict",
      JsonSerializer.Serialize(
        new { Accepted = false, Refused = true, Reason = "edge_pos_subscription_ended", Permanent = true },
        JsonOptions),
      cancellationToken,
      true).ConfigureAwait(false);
    return true;
  }

  /// <summary>
  /// The response is written first, and warm-up is queued only after the write completes; if the
  /// write throws, warm-up is not queued. A null writer throws ArgumentNullException, while a null
  /// warm-up action is skipped.
  /// </summary>
  internal static async Task WriteTableOperationalStateResponseThenQueueWarmupAsync(
    Func<CancellationToken, Task> writeResponseAsync,
    Action? queueWarmup,
    CancellationToken cancellationToken)
  {
    ArgumentNullException.ThrowIfNull(writeResponseAsync);
    await writeResponseAsync(cancellationToken).ConfigureAwait(false);
    queueWarmup?.Invoke();
  }

  /// <summary>
  /// Floor copies held for other staff are revalidated once they are this old.
  /// </summary>
  internal static readonly TimeSpan RosterFloorCopyRenewalAge = TimeSpan.FromHours(3);

  /// <summary>
  /// These are the floor bundle types checked for renewal by ReadRosterFloorCopiesToRenewAsync, in
  /// this order.
  /// </summary>
  internal static readonly IReadOnlyList<string> RosterFloorCopyBundleTypes =
  [
    "pos-floor-v3",
    "pos-floor-screen-read-v1",
  ];

  /// <summary>
  /// Under simple trust the node keeps its own cash book, so cash goes through the local lane.
  /// </summary>
  private bool UsesLocalCashLane()
  {
    // Without a local cash book the prefetch lane is used.
    if (_localCash is null)
    {
      return false;
    }
    // Configuration read failures of these three kinds fall back to the prefetch lane instead of
    // failing the preparation.
    try
    {
      return HybridEdgeSimpleTrustPolicy.IsActiveFor(_configurationService.GetConfiguration());
    }
    catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException or IOException)
    {
      return false;
    }
  }

  private async Task<bool> PrewarmRefundCapabilityAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
  {
    // Without refund intake there is nothing to prepare.
    if (_hybridEdgePosOrderRefundCommandIntakeServiceV2 is null || _hybridEdgePosOrderCreatePrefetchServiceV2 is null)
    {
      return true;
    }
    // Failures are caught and reported as pending rather than thrown, so refunds alone cannot
    // abort the whole preparation. Cancellation of this token is still rethrown.
    try
    {
      var result = await _hybridEdgePosOrderCreatePrefetchServiceV2
        .PrefetchOrderRefundCapabilityAsync(lease, cancellationToken)
        .ConfigureAwait(false);
      return result.Ready;
    }
    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
    {
      throw;
    }
    catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
    {
      _logger.LogDebug(ex, "Local operator refund capability preparation deferred.");
      return false;
    }
  }

  /// <summary>
  /// Ready when the payment policy the lease may read is held in the verified cache; a missing
  /// copy is fetched in the background and reported pending.
  /// </summary>
  private async Task<bool> PrewarmPaymentPolicyAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
  {
    const string bundleType = "pos-payment-policy-v1";
    var acquisition = _edgeBundleAcquisition;
    // There is nothing to prepare without an acquisition, or when the lease may not prepare order
    // create, so this counts as ready.
    if (acquisition is null || !HybridEdgePosOrderCreatePrefetchServiceV2.CanPrepareOrderCreate(lease))
    {
      return true;
    }
    var trustedNow = await TryGetTrustedEdgeBundleUtcNowAsync(cancellationToken).ConfigureAwait(false);
    // No trusted time or no request leaves the policy pending.
    if (trustedNow is null
      || !TryCreateEdgeBundleAcquisitionRequest(lease, trustedNow.Value, out var request, out _)
      || request is null)
    {
      return false;
    }
    // A request that is not valid for the payment policy bundle means there is nothing for this
    // lease to hold, so this counts as ready.
    if (!request.IsValidForBundleType(bundleType))
    {
      return true;
    }
    request = request.WithTrustedRequestUtc(trustedNow.Value);
    var result = await acquisition.AcquireCachedAsync(bundleType, request, cancellationToken).ConfigureAwait(false);
    if (result.IsAvailable)
    {
      return true;
    }
    // Only a verified-cache miss queues a background refresh; other unavailable reasons stay
    // pending without one. This method has no catch, so acquisition failures reach the WhenAll in
    // PrepareLocalOperatorAsync.
    if (string.Equals(result.Reason, "edge_bundle_verified_cache_unavailable", StringComparison.Ordinal))
    {
      QueueNormalEdgeBundleCacheMissRefresh(request, bundleType, lease, result, false);
    }
    return false;
  }

  /// <summary>
  /// A runtime that is ready or not used on this node counts as prepared.
  /// </summary>
  private async Task<bool> PrewarmKitchenRuntimeAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
    => await PrepareKitchenRuntimeAsync(lease, cancellationToken).ConfigureAwait(false)
      != HybridEdgePosKitchenItemWorkflowRuntimeWarmupResultV2.Unavailable;

  /// <summary>
  /// As with the kitchen runtime, only Unavailable counts as pending.
  /// </summary>
  private async Task<bool> PrewarmDeliveryRuntimeAsync(
    LocalNodeDeviceLeaseValidationResult lease,
    CancellationToken cancellationToken)
    => await PrepareDeliveryRuntimeAsync(lease, cancellationToken).ConfigureAwait(false)
      != HybridEdgePosDeliveryLifecycleRuntimeWarmupResultV2.Unavailable;
}
