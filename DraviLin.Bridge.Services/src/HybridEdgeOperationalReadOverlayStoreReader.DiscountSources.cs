/*
 * Builds discount-history sources for local order candidates and looks up customer contacts, both
 * from cached bundles checked by the bundle verifier. For discounts, one cloud discount ledger is
 * read for a single floor scope, and stored cloud ledgers are read per aggregate. Each candidate
 * then gets at most one source, chosen from snapshots that fall within its version window.
 * Customer contacts come from a verified customer read bundle, and the decoded payload is memoized
 * in a dictionary owned by the caller.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Returns a map keyed by candidate AggregateId, with ordinal comparison. A candidate is absent
    /// from the map when neither the cloud ledger nor a stored ledger offers a usable snapshot.
    /// </summary>
    private async Task<ImmutableDictionary<string, HybridEdgeLocalDiscountHistorySourceV1>>
        ReadLocalDiscountSourcesAsync(
            int businessId,
            string nodeId,
            IReadOnlyList<CurrentLocalOrderCandidate> candidates,
            CancellationToken cancellationToken)
    {
        var sources = ImmutableDictionary
            .CreateBuilder<string,
                HybridEdgeLocalDiscountHistorySourceV1>(
                    StringComparer.Ordinal);
        // With no candidates, returns an empty map before any cache or stored-ledger read.
        if (candidates.Count == 0)
        {
            return sources.ToImmutable();
        }

        PosDiscountLedgerPayloadV1? cloudLedger = null;
        // Picks the scope of the candidate with the ordinally smallest AggregateId among those
        // that have a FloorScope. For example, "b" with S1 and "a" with S2 gives S2. Only
        // candidates in that scope can use the cloud ledger.
        var cloudScope = candidates
            .Where(static candidate => candidate.FloorScope is not null)
            .OrderBy(
                static candidate => candidate.AggregateId,
                StringComparer.Ordinal)
            .FirstOrDefault()?.FloorScope;
        if (
            _cacheStore is not null
            && _bundleVerifier is not null
            && cloudScope is not null)
        {
            cloudLedger = await ReadCachedDiscountLedgerAsync(
                businessId,
                nodeId,
                cloudScope,
                cancellationToken).ConfigureAwait(false);
        }

        var storedLedgers = await
            ReadStoredCloudDiscountLedgersAsync(
                businessId,
                nodeId,
                candidates,
                cancellationToken).ConfigureAwait(false);
        if (cloudLedger is null && storedLedgers.Count == 0)
        {
            return sources.ToImmutable();
        }

        // A sync id that appears more than once maps to null. The null check below then treats
        // that id as having no cloud order.
        var cloudOrdersById = cloudLedger?.Orders
            .GroupBy(
                static order => order.OrderStableSyncId,
                StringComparer.Ordinal)
            .ToDictionary(
                static group => group.Key,
                static group => group.Count() == 1 ? group.Single() : null,
                StringComparer.Ordinal);
        foreach (var candidate in candidates)
        {
            // Candidates with more than 4096 exact discount entries get no source.
            if (candidate.ExactDiscountEntries.Count > 4096)
            {
                continue;
            }

            PosDiscountLedgerOrderV1? cloudOrder = null;
            // The cloud order must share the chosen scope, be unique in the ledger, and be no
            // newer than the candidate's TargetVersion.
            if (cloudOrdersById is not null
                && candidate.FloorScope is { } candidateScope
                && candidateScope == cloudScope
                && cloudOrdersById.TryGetValue(candidate.AggregateId, out var candidateOrder)
                && candidateOrder is not null
                && candidateOrder.Version <= candidate.TargetVersion)
            {
                cloudOrder = candidateOrder;
            }

            // Accepts the stored ledger only when its revision lies between the signed base order
            // version (0 without a base) and TargetVersion, inclusive. For example, with base 3
            // and target 7, revision 5 passes while 2 and 8 fail.
            var storedLedger =
                storedLedgers.TryGetValue(candidate.AggregateId, out var ledger)
                && ledger.Revision <= candidate.TargetVersion
                && ledger.Revision >=
                    (candidate.SignedBase?.Order.Version ?? 0)
                    ? ledger
                    : null;

            // The cloud ledger's capture time is passed along with both candidate snapshots, so
            // the choice between them can weigh it.
            var selectedOrder = ChooseDiscountHistoryBase(
                cloudOrder,
                cloudLedger?.CapturedAtUtc,
                storedLedger);
            if (selectedOrder is not null)
            {
                // TryAdd keeps the first source when the same AggregateId appears in more than one
                // candidate.
                sources.TryAdd(
                    candidate.AggregateId,
                    new HybridEdgeLocalDiscountHistorySourceV1(
                        selectedOrder,
                        candidate.ExactDiscountEntries.ToImmutableArray()));
            }
        }

        return sources.ToImmutable();
    }

    private async Task<PosCustomerContactV1?>
        ReadCustomerContactAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            string customerId,
            Dictionary<string, PosCustomerContactPayloadV1?> cache,
            CancellationToken cancellationToken)
    {
        // Without a cache store or verifier, no contact can be resolved, so the result is null.
        if (_cacheStore is null || _bundleVerifier is null)
        {
            return null;
        }

        // SingleOrDefault throws if the command carries more than one pin of this bundle type.
        var bundlePin = command.BundlePins.SingleOrDefault(
            value => value.BundleType ==
                "pos-customer-read-v1");
        if (bundlePin is null)
        {
            return null;
        }

        // The key combines user scope, role version and pinned generation, so callers sharing the
        // cache reuse one decode per generation.
        var cacheKey =
            $"{command.UserScopeSha256}:{command.RoleVersion}:{bundlePin.GenerationId}";
        if (!cache.TryGetValue(cacheKey, out var payload))
        {
            try
            {
                using var generation =
                    await _cacheStore
                        .ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            command,
                            bundlePin,
                            _bundleVerifier,
                            cancellationToken).ConfigureAwait(false);
                var options = new System.Text.Json.JsonSerializerOptions(
                    System.Text.Json.JsonSerializerDefaults.Web);
                var model = System.Text.Json.JsonSerializer
                    .Deserialize<PosOperationalReadModelPayloadV1>(
                        generation.CanonicalPayloadUtf8.Span,
                        options);
                // The payload must be the customer bundle for this business and this role and user
                // scope, with no branch and exactly one customerContacts resource.
                if (model?.BundleType
                        == "pos-customer-read-v1"
                    && model.Scope.BusinessId == command.BusinessId
                    && model.Scope.BranchId is null
                    && model.Scope.RoleVersion == command.RoleVersion
                    && model.Scope.UserScopeSha256
                        == command.UserScopeSha256
                    && model.Resources.Count == 1
                    && model.Resources[0].Name == "customerContacts")
                {
                    payload = System.Text.Json.JsonSerializer
                        .Deserialize<PosCustomerContactPayloadV1>(
                            model.Resources[0].Data,
                            options);
                    if (payload?.BusinessId != command.BusinessId)
                    {
                        payload = null;
                    }
                }
                else
                {
                    payload = null;
                }
            }
            catch (Exception exception)
                when (exception is IOException
                    or System.Text.Json.JsonException
                    or ArgumentException
                    or System.Security.Cryptography.CryptographicException)
            {
                // Listed read, verification and parse failures resolve to no payload rather than
                // propagating.
                payload = null;
            }

            // Null results are cached too, so a failed generation is not re-read for the same key.
            cache[cacheKey] = payload;
        }

        // Returns null when no contact matches. SingleOrDefault throws if the customer id matches
        // more than one contact.
        return payload?.Contacts.SingleOrDefault(
            contact => contact.CustomerStableSyncId == customerId);
    }
}
