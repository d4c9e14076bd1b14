/*
 * Reads order data for the local read overlay: stored cloud discount ledgers, a cached and
 * verified discount ledger bundle, the protected customer base of a local order, the floor scope
 * of an order's root command, and the verified cloud canonical order head. Several methods take
 * the earliest overlay entry as the root and read its protected command inside the caller's SQLite
 * connection and transaction. CreateCurrentFloorScope then checks that command against business,
 * node and order before building a CurrentFloorScope. The two discount readers turn listed read
 * failures into an empty or null result. The other readers throw InvalidCurrentLocalOverlay's
 * exception on inconsistent data, and every method rethrows cancellation.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOperationalReadOverlayStoreReader : IHybridEdgeOperationalReadOverlayReader
{
    /// <summary>
    /// Looks up cloud discount ledgers for the candidates' orders and returns an empty map when no
    /// database is configured. Aggregate ids are de-duplicated with ordinal comparison, so
    /// candidates "a", "a", "b" query only ["a", "b"], while "A" and "a" stay distinct.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, LocalCurrentOrderCloudDiscountLedgerV1>>
        ReadStoredCloudDiscountLedgersAsync(
            int businessId,
            string nodeId,
            IReadOnlyList<CurrentLocalOrderCandidate> candidates,
            CancellationToken cancellationToken)
    {
        // One shared empty result serves both the missing-database path and the failure path, so
        // callers never receive null.
        IReadOnlyDictionary<string, LocalCurrentOrderCloudDiscountLedgerV1> none =
            ImmutableDictionary<string, LocalCurrentOrderCloudDiscountLedgerV1>.Empty;
        if (_database is null)
            return none;
        // The timing scope is disposed when the method returns, so it covers the store read on
        // both the success and failure paths.
        using var timing = new HybridEdgeLocalOperationTiming("orders.discount-slices");
        try
        {
            return await LocalCurrentOrderStore.ReadCloudDiscountLedgersAsync(
                _database,
                businessId,
                nodeId,
                candidates.Select(candidate => candidate.AggregateId).Distinct(StringComparer.Ordinal).ToArray(),
                cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException or JsonException or IOException or SqliteException
            or InvalidOperationException)
        {
            // Argument, data, JSON, IO, SQLite and invalid-operation failures degrade to "no
            // ledgers" rather than failing the whole overlay read; cancellation was rethrown
            // above, and any other exception type still propagates.
            return none;
        }
    }

    /// <summary>
    /// Loads the "pos-discount-ledger-v1" bundle cached for this scope, verifies its signature
    /// envelope, then validates the ledger against the order canonicalization scope. Any miss or
    /// rejection along the way returns null rather than a partial ledger.
    /// </summary>
    private async Task<PosDiscountLedgerPayloadV1?> ReadCachedDiscountLedgerAsync(
        int businessId,
        string nodeId,
        CurrentFloorScope scope,
        CancellationToken cancellationToken)
    {
        // Timing starts before the dependency check, so the early null return when the cache store
        // or verifier is absent is also measured.
        using var timing = new HybridEdgeLocalOperationTiming("orders.discount-ledger");
        if (_cacheStore is null || _bundleVerifier is null)
            return null;
        try
        {
            // The key's bundle type, business id, null third field, user scope hash and role
            // version mirror the verification context below; the device id narrows only the cache
            // lookup.
            var key = new LocalNodeEdgeBundleCacheKey(
                "pos-discount-ledger-v1",
                businessId,
                null,
                scope.UserScopeSha256,
                scope.RoleVersion,
                scope.DeviceId);
            var artifact = await _cacheStore.TryGetAsync(key, cancellationToken).ConfigureAwait(false);
            timing.Mark("load");
            // An artifact whose stored key differs from the requested one is treated as a cache
            // miss rather than being verified.
            if (artifact is null || artifact.Key != key) return null;
            // Verification failures such as a CryptographicException fall into the catch below and
            // become a null result instead of an error.
            var verified = _bundleVerifier.Verify(
                artifact.ResponseBody,
                new HybridEdgeBundleVerificationContext(
                    "pos-discount-ledger-v1",
                    businessId,
                    null,
                    scope.UserScopeSha256,
                    scope.RoleVersion,
                    TimeSpan.FromSeconds(60),
                    PosDiscountLedgerPayloadV1.MaximumLifetime,
                    null,
                    false));
            timing.Mark("verify");
            // The verified ledger is returned only when it validates against this business, node,
            // device, user and role scope; a failed validation yields null, the same as a cache
            // miss.
            return HybridEdgePosDiscountArtifactValidationV2.TryValidateVerifiedLedger(
                verified,
                new HybridEdgePosOrderDiscountCanonicalizationScopeV2(
                    businessId,
                    nodeId,
                    scope.DeviceId,
                    scope.UserId,
                    scope.UserScopeSha256,
                    scope.RoleVersion,
                    1L),
                out PosDiscountLedgerPayloadV1 projected)
                ? projected
                : null;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) when (ex is ArgumentException
            or InvalidDataException or JsonException or IOException or CryptographicException
            or SqliteException or InvalidOperationException)
        {
            // Any listed load, verify or parse failure means the cached ledger is not usable, so
            // the caller proceeds as if none were cached.
            return null;
        }
    }

    /// <summary>
    /// Narrows an overlay set to one order with ordinal matching: aggregate entries by AggregateId,
    /// discount entries by their payload's OrderStableSyncId, and the canonical id binding under
    /// that key, so at most one binding survives. All customer, inventory, financial and cash
    /// collections are passed as null.
    /// </summary>
    private static HybridEdgeOfflineReadOverlaySetV1 SelectOrderStableSyncId(
        HybridEdgeOfflineReadOverlaySetV1 overlays,
        string orderStableSyncId) =>
        new(
            overlays.AggregateEntries.Where(entry => string.Equals(
                entry.AggregateId,
                orderStableSyncId,
                StringComparison.Ordinal)).ToArray(),
            overlays.DiscountEntries.Where(entry => string.Equals(
                entry.Payload.OrderStableSyncId,
                orderStableSyncId,
                StringComparison.Ordinal)).ToArray(),
            overlays.CanonicalOrderIds
                .Where(binding => string.Equals(
                    binding.Key,
                    orderStableSyncId,
                    StringComparison.Ordinal))
                .ToImmutableDictionary(
                    binding => binding.Key,
                    binding => binding.Value,
                    StringComparer.Ordinal),
            localCustomerContacts: null,
            localCustomerCreateProvenances: null,
            localCustomerCreateDependencies: null,
            inventoryLifecycleEvidence: null,
            floorOutOfScopeFinancialEvidence: null,
            localOrderCustomerBases: null,
            localCashProjections: null);

    /// <summary>
    /// Returns null unless HasLocalOrderCreateHead accepts the entries. Otherwise it reads the root
    /// entry's protected command and builds the exact customer base from it. contactCache is passed
    /// through to ReadCustomerContactAsync so repeated lookups for the same customer can share it.
    /// </summary>
    private async Task<HybridEdgeExactProtectedLocalOrderCustomerBaseV1?> ReadExactProtectedLocalOrderCustomerBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        CancellationToken cancellationToken,
        Dictionary<string, PosCustomerContactPayloadV1> contactCache)
    {
        // A null list fails fast here, before HasLocalOrderCreateHead or the root selection touch
        // it.
        ArgumentNullException.ThrowIfNull(aggregateEntries);
        if (!HasLocalOrderCreateHead(aggregateEntries)) return null;
        // The root is the entry with the lowest LocalSequence, with ties broken by ordinal
        // OperationId. For sequences 3 and 1, the entry with sequence 1 wins, and an empty list
        // throws.
        HybridEdgeAggregateOverlayEntryV2 root = aggregateEntries
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .FirstOrDefault()
            ?? throw InvalidCurrentLocalOverlay();
        HybridEdgeTypedPosCommandV2 command = await _store
            .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                root,
                cancellationToken)
            .ConfigureAwait(false);
        HybridEdgeExactProtectedLocalOrderCustomerBaseV1 customerBase =
            HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.CreateExactProtectedLocalOrderCustomerBase(command,
            root,
            businessId,
            nodeId,
            orderStableSyncId);
        HybridEdgeCurrentOrderCustomerFinancialStateV1? financial =
            customerBase.CustomerFinancialBase;
        // A contact is looked up only when the financial base names a customer but has no display
        // name. A found contact's Name is copied in through with-expressions, leaving the other
        // fields unchanged.
        if (financial?.CustomerStableSyncId is string customerId &&
            financial.CustomerDisplayName is null)
        {
            PosCustomerContactV1? contact = await ReadCustomerContactAsync(
                connection,
                transaction,
                command,
                customerId,
                contactCache,
                cancellationToken).ConfigureAwait(false);
            // When no contact is found, the customer base is returned without a display name
            // rather than failing.
            if (contact is not null)
                customerBase = customerBase with
                {
                    CustomerFinancialBase = financial with
                    {
                        CustomerDisplayName = contact.Name,
                    },
                };
        }
        return customerBase;
    }

    /// <summary>
    /// Uses the same root selection as the customer base reader, so both derive their scope from
    /// the same earliest command of the order.
    /// </summary>
    private async Task<CurrentFloorScope> ReadCurrentFloorScopeAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        CancellationToken cancellationToken)
    {
        HybridEdgeAggregateOverlayEntryV2 root = aggregateEntries
            .OrderBy(entry => entry.LocalSequence)
            .ThenBy(entry => entry.OperationId, StringComparer.Ordinal)
            .FirstOrDefault()
            ?? throw InvalidCurrentLocalOverlay();
        HybridEdgeTypedPosCommandV2 command = await _store
            .ReadExactReceiptPrintProtectedCommandInTransactionAsync(
                connection,
                transaction,
                root,
                cancellationToken)
            .ConfigureAwait(false);
        return CreateCurrentFloorScope(command, businessId, nodeId, orderStableSyncId);
    }

    /// <summary>
    /// Rejects a command for another business or node, one carrying a branch id, one whose
    /// aggregate type is not "order" or whose id is not this order, and one whose role version is 0
    /// or negative. For example, RoleVersion 0 throws even when every other field matches.
    /// </summary>
    private static CurrentFloorScope CreateCurrentFloorScope(
        HybridEdgeTypedPosCommandV2 command,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        if (command.BusinessId != businessId ||
            !string.Equals(command.NodeId, nodeId, StringComparison.Ordinal) ||
            command.BranchId is not null ||
            command.AggregateType != "order" ||
            !string.Equals(command.AggregateId, orderStableSyncId, StringComparison.Ordinal) ||
            command.RoleVersion <= 0)
            throw InvalidCurrentLocalOverlay();
        return new CurrentFloorScope(
            command.UserScopeSha256,
            command.RoleVersion,
            command.DeviceId,
            command.UserId);
    }

    /// <summary>
    /// Thin projection of the head search below: yields just the canonical order id of the selected
    /// head, or null when none was verified.
    /// </summary>
    private async Task<int?> ReadVerifiedExactCloudCanonicalOrderIdAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        int? expectedCanonicalOrderId,
        CancellationToken cancellationToken) =>
        (await ReadVerifiedExactCloudCanonicalOrderHeadAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                aggregateEntries,
                expectedCanonicalOrderId,
                cancellationToken)
            .ConfigureAwait(false))?.Head.CanonicalOrderId;

    /// <summary>
    /// Searches acked overlay entries for a verified cloud canonical head of this order and keeps
    /// the highest-version head. A missing verifier or an expected id below 1 returns null at once;
    /// a null expected id compares false with 1, so it does not stop the search.
    /// </summary>
    private async Task<VerifiedCloudCanonicalOrderHead?>
        ReadVerifiedExactCloudCanonicalOrderHeadAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            int businessId,
            string nodeId,
            string orderStableSyncId,
            IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
            int? expectedCanonicalOrderId,
            CancellationToken cancellationToken)
    {
        if (_bundleVerifier is null ||
            expectedCanonicalOrderId < 1)
            return null;
        // Accumulates the winning head across iterations; it stays null when no entry produces a
        // verified read.
        VerifiedCloudCanonicalOrderHead? selected = null;
        // Candidates must be acked and advance the version by exactly one from a previous version
        // between 1 and long.MaxValue - 1, so the checked addition cannot overflow. For example, 4
        // to 5 qualifies, 4 to 6 is skipped, and they are visited newest first.
        foreach (HybridEdgeAggregateOverlayEntryV2 entry in aggregateEntries
            .Where(entry => string.Equals(
                entry.TransportState,
                "acked",
                StringComparison.Ordinal) &&
                entry.PreviousAggregateVersion > 0 &&
                entry.PreviousAggregateVersion < long.MaxValue &&
                entry.ResultingAggregateVersion == checked(
                    entry.PreviousAggregateVersion + 1L))
            .OrderByDescending(entry => entry.LocalSequence)
            .ThenByDescending(entry => entry.OperationId, StringComparer.Ordinal))
        {
            // Each iteration performs several transactional reads, so cancellation is checked per
            // entry.
            cancellationToken.ThrowIfCancellationRequested();
            HybridEdgeAggregateOverlayEntryV2 primaryEntry = entry;
            string primaryOrderStableSyncId = orderStableSyncId;
            // A table-merge entry is redirected to the merge's source entry and source order id,
            // so the proof comes from the command that carried the order's state.
            if (string.Equals(entry.CommandType,
                    "order.table-merge-requested", StringComparison.Ordinal))
            {
                CurrentTableMergePrimaryEntry tableMerge =
                    await ResolveCurrentTableMergePrimaryEntryAsync(
                        connection,
                        transaction,
                        businessId,
                        nodeId,
                        orderStableSyncId,
                        entry,
                        cancellationToken).ConfigureAwait(false);
                primaryEntry = tableMerge.SourceEntry;
                primaryOrderStableSyncId = tableMerge.RequestedOverlay
                    .SourceOrderStableSyncId;
            }
            else if (string.Equals(entry.CommandType,
                    "order.items-moved", StringComparison.Ordinal))
            {
                // For an item move, the store resolves the primary entry, and that entry's own
                // aggregate id becomes the order used for scope validation.
                primaryEntry = await _store.ResolveItemMovePrimaryEntryInTransactionAsync(
                    connection,
                    transaction,
                    entry,
                    cancellationToken).ConfigureAwait(false);
                primaryOrderStableSyncId = primaryEntry.AggregateId;
            }
            // A redirect may land on an entry that is not acked yet; that candidate is skipped
            // rather than treated as an error.
            if (!string.Equals(
                primaryEntry.TransportState,
                "acked",
                StringComparison.Ordinal))
                continue;
            HybridEdgeExactTerminalAckedProtectedCommandV1 acked =
                await _store.ReadExactCurrentTerminalAckedProtectedCommandInTransactionAsync(
                    connection,
                    transaction,
                    primaryEntry,
                    cancellationToken).ConfigureAwait(false);
            HybridEdgeTypedPosCommandV2 command = acked.Command;
            HybridEdgeVerifiedCommandDispatchResponseV2 response = acked.Response;
            // The terminal command and its verified response must agree with the primary entry:
            // Applied or Replayed disposition, the same command type and operation id on both
            // sides, and matching expected and resulting versions. Any mismatch throws instead of
            // skipping, since it means the stored overlay is inconsistent.
            if (!(response.Disposition is HybridEdgeCommandDispatchResponseDispositionV2.Applied or
                    HybridEdgeCommandDispatchResponseDispositionV2.Replayed) ||
                !string.Equals(command.CommandType, primaryEntry.CommandType, StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != primaryEntry.PreviousAggregateVersion ||
                !string.Equals(command.OperationId, primaryEntry.OperationId, StringComparison.Ordinal) ||
                !string.Equals(response.OperationId, primaryEntry.OperationId, StringComparison.Ordinal) ||
                response.ResultingAggregateVersion != primaryEntry.ResultingAggregateVersion)
                throw InvalidCurrentLocalOverlay();
            // The scope is checked against the primary order id, so a merged-in source command
            // must validate against the source order, not the requested one.
            CurrentFloorScope scope = CreateCurrentFloorScope(
                command,
                businessId,
                nodeId,
                primaryOrderStableSyncId);
            // The head itself is read for the requested order id with the primary command's scope;
            // a null read simply moves on to the next entry.
            VerifiedCanonicalOrderHeadBase? read = await ReadCurrentVerifiedCanonicalOrderHeadAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                orderStableSyncId,
                expectedCanonicalOrderId,
                scope,
                cancellationToken).ConfigureAwait(false);
            if (read is null)
                continue;
            VerifiedCloudCanonicalOrderHead candidate = new(read, scope);
            // Every verified head must name the same canonical order id; two different ids for one
            // order throw.
            if (selected is not null && candidate.Head.CanonicalOrderId != selected.Head.CanonicalOrderId)
                throw InvalidCurrentLocalOverlay();
            // A higher Order.Version replaces the selection. For equal versions the states are
            // merged and the later CapturedAtUtc is kept, with the current selection winning ties.
            // For example, selected v7 and candidate v7 captured later yields the candidate
            // carrying the merged state.
            if (selected is null || candidate.Head.State.Order.Version >
                selected.Head.State.Order.Version)
            {
                selected = candidate;
            }
            else if (candidate.Head.State.Order.Version ==
                selected.Head.State.Order.Version)
            {
                HybridEdgeCurrentOrderStateV1 mergedState =
                    MergeEquivalentCanonicalHeadStates(candidate.Head, selected.Head);
                VerifiedCloudCanonicalOrderHead freshest =
                    candidate.Head.CapturedAtUtc > selected.Head.CapturedAtUtc
                        ? candidate
                        : selected;
                selected = freshest with
                {
                    Head = freshest.Head with { State = mergedState },
                };
            }
        }
        return selected;
    }

    /// <summary>
    /// Combines two heads of the same version: ids must match, and SelectCurrentSignedBase is asked
    /// with the selected state first. A null choice throws instead of falling back to either side.
    /// </summary>
    private static HybridEdgeCurrentOrderStateV1 MergeEquivalentCanonicalHeadStates(
        VerifiedCanonicalOrderHeadBase candidate,
        VerifiedCanonicalOrderHeadBase selected)
    {
        if (candidate.CanonicalOrderId != selected.CanonicalOrderId)
            throw InvalidCurrentLocalOverlay();
        return SelectCurrentSignedBase(selected.State, candidate.State) ??
            throw InvalidCurrentLocalOverlay();
    }

    /// <summary>
    /// True only when the authority proof context has this business, no branch, this node, the
    /// canonical-inclusion bundle type, and the scope's device, user and role version, with the
    /// user scope hash compared through FixedSha.
    /// </summary>
    private static bool HasExactCanonicalHeadAuthorityScope(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        int businessId,
        string nodeId,
        CurrentFloorScope scope) =>
        context.BusinessId == businessId &&
        context.BranchId is null &&
        string.Equals(context.NodeId, nodeId, StringComparison.Ordinal) &&
        string.Equals(
            context.BundleType,
            "pos-aggregate-overlay-canonical-inclusion-v1",
            StringComparison.Ordinal) &&
        string.Equals(context.DeviceId, scope.DeviceId, StringComparison.Ordinal) &&
        string.Equals(context.UserId, scope.UserId, StringComparison.Ordinal) &&
        context.RoleVersion == scope.RoleVersion &&
        FixedSha(
            context.UserScopeSha256,
            scope.UserScopeSha256);

    /// <summary>
    /// Binds a manifest and a response body to the stored proof context field by field. The SHA-256
    /// of the response bytes must equal GenerationId, and GenerationId must equal ResponseSha256,
    /// so both stored hashes describe the same body. A manifest without a user scope hash fails.
    /// </summary>
    private static bool HasExactCanonicalHeadManifest(
        HybridEdgeAggregateOverlayAuthorityProofContextV2 context,
        EdgeBundleManifestV1 manifest,
        string etag,
        ReadOnlySpan<byte> responseUtf8)
    {
        // All three stored timestamps are parsed before any comparison, so a malformed stored
        // value throws rather than returning false.
        DateTimeOffset issuedAt = ParseStoredUtc(context.IssuedAtUtc);
        DateTimeOffset freshUntil = ParseStoredUtc(context.FreshUntilUtc);
        DateTimeOffset staleUntil = ParseStoredUtc(context.StaleUntilUtc);
        return manifest.ContractVersion == context.ContractVersion &&
            manifest.BusinessId == context.BusinessId &&
            manifest.BranchId == context.BranchId &&
            manifest.RoleVersion == context.RoleVersion &&
            string.Equals(
                manifest.BundleType,
                context.BundleType,
                StringComparison.Ordinal) &&
            manifest.UserScopeSha256 is { } scopeSha &&
            FixedSha(scopeSha, context.UserScopeSha256) &&
            string.Equals(
                manifest.SnapshotVersion,
                context.SnapshotVersion,
                StringComparison.Ordinal) &&
            manifest.IssuedAtUtc == issuedAt &&
            manifest.FreshUntilUtc == freshUntil &&
            manifest.StaleUntilUtc == staleUntil &&
            string.Equals(manifest.SigningKeyId, context.SigningKeyId, StringComparison.Ordinal) &&
            string.Equals(etag, context.ETag, StringComparison.Ordinal) &&
            FixedSha(CanonicalJsonV1.ComputeSha256Hex(responseUtf8), context.GenerationId) &&
            FixedSha(context.GenerationId, context.ResponseSha256) &&
            FixedSha(manifest.PayloadSha256, context.PayloadSha256);
    }

    /// <summary>
    /// Accepts only invariant-culture timestamps with a zero offset. A value ending in "Z" or
    /// "+00:00" is accepted, while "+02:00" throws even when it names the same instant.
    /// </summary>
    private static DateTimeOffset ParseStoredUtc(string value)
    {
        if (!DateTimeOffset.TryParse(
            value,
            CultureInfo.InvariantCulture,
            DateTimeStyles.RoundtripKind,
            out DateTimeOffset parsed) || parsed.Offset != TimeSpan.Zero)
            throw InvalidCurrentLocalOverlay();
        return parsed;
    }

    /// <summary>
    /// Extracts scope.cloudBridgeDeviceId from the payload and requires a non-empty GUID in its
    /// exact "D" text form. An uppercase or brace-wrapped value fails the round-trip comparison,
    /// and a missing property makes GetProperty throw KeyNotFoundException.
    /// </summary>
    private static string ReadCanonicalInclusionCloudBridgeDeviceId(ReadOnlyMemory<byte> payloadUtf8)
    {
        using JsonDocument document = JsonDocument.Parse(payloadUtf8);
        if (document.RootElement.ValueKind is not JsonValueKind.Object ||
            document.RootElement.GetProperty("scope") is not { ValueKind: JsonValueKind.Object } scope ||
            scope.GetProperty("cloudBridgeDeviceId") is not { ValueKind: JsonValueKind.String } deviceId ||
            deviceId.GetString() is not { } canonicalDeviceId ||
            !Guid.TryParseExact(canonicalDeviceId, "D", out Guid parsedDeviceId) ||
            parsedDeviceId == Guid.Empty ||
            !string.Equals(
                canonicalDeviceId,
                parsedDeviceId.ToString("D"),
                StringComparison.Ordinal))
            throw InvalidCurrentLocalOverlay();
        return canonicalDeviceId;
    }

    /// <summary>
    /// Highest resulting version across aggregate and discount entries, or 0 when both are empty.
    /// For example, aggregate versions 3 and 5 with discount version 6 give 6.
    /// </summary>
    private static long LatestLocalResultingVersion(
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> aggregateEntries,
        IReadOnlyList<HybridEdgePosOrderDiscountStoredOverlayV2> discountEntries)
    {
        return aggregateEntries.Select(entry => entry.ResultingAggregateVersion)
            .Concat(discountEntries.Select(entry => entry.Payload.ResultingOrderVersion))
            .DefaultIfEmpty(0).Max();
    }
}
