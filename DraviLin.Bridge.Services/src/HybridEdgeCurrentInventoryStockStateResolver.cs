/*
 * Works out the current stock state of one inventory item, inside a SQLite transaction, for a
 * stock-mutation command. ResolveAsync first checks a memo kept for each transaction. It then
 * looks for an earlier run of the same operation in the active overlay chain and, if found,
 * returns the state that run started from. Otherwise it loads the verified current stock
 * generation, reuses or builds a filtered response index, overlays local stock evidence through
 * the stock writer projection, and binds the item's row onto the caller's baseline.
 * PrepareImmutableStockBaseAsync may run beforehand to build that index, which ResolveAsync uses
 * once if the pins match; Fold separately replays a chain of stock-mutation entries onto a
 * baseline.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Derives the exact local production baseline by overlaying verified active-chain stock events on
/// the signed cloud stock state. Projection bytes are never an authority source.
/// </summary>
internal sealed class HybridEdgeCurrentInventoryStockStateResolver
{
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlays;
    private readonly LocalNodeEdgeBundleCacheStore _cache;
    private readonly HybridEdgeBundleVerifier _verifier;
    private readonly HybridEdgeOperationalReadOverlayStoreReader _stockReader;
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;
    private readonly HybridEdgeReadProjectionQuarantineRegistry? _quarantine;
    private readonly ILogger _logger;
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Memo of completed reads for each transaction; the weak table drops it once the transaction
    /// object is collected, so repeated resolves with an equal key in one transaction return the
    /// same snapshot without reading again.
    /// </summary>
    private readonly ConditionalWeakTable<SqliteTransaction, Dictionary<StockReadKey, PosInventoryItemSnapshot>>
        _transactionReads = new();
    /// <summary>
    /// Keyed by command instance rather than by value; an entry is taken out by the next
    /// ResolveAsync for that command whether or not it is reused.
    /// </summary>
    private readonly ConditionalWeakTable<HybridEdgeTypedPosCommandV2, PreparedStockBase> _preparedBases = new();

    /// <summary>
    /// Record equality covers every member including the baseline snapshot, so a different baseline
    /// for the same operation is memoized separately.
    /// </summary>
    private sealed record StockReadKey(string OperationId, string NodeId, string UserScopeSha256, long RoleVersion,
        PosInventoryItemSnapshot Baseline);

    /// <summary>
    /// Pin records which verified generation the index was built from; ResolveAsync compares it
    /// with == against the generation it reads.
    /// </summary>
    private sealed record PreparedStockBase(
        HybridEdgeCommandDispatchBundlePinV2 Pin,
        DateTimeOffset CapturedAtUtc,
        PosScreenReadResponseIndexV1 Index);

    /// <summary>
    /// simpleTrust and quarantine are optional; with simpleTrust null, RefusesNewStockAdmission
    /// returns false and LiftsNewStockAdmission returns false.
    /// </summary>
    public HybridEdgeCurrentInventoryStockStateResolver(
        HybridEdgeAggregateOverlayStoreV2 overlays,
        LocalNodeEdgeBundleCacheStore cache,
        HybridEdgeBundleVerifier verifier,
        HybridEdgeOperationalReadOverlayStoreReader stockReader,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null,
        HybridEdgeReadProjectionQuarantineRegistry? quarantine = null,
        ILogger<HybridEdgeCurrentInventoryStockStateResolver>? logger = null)
    {
        _overlays = overlays;
        _cache = cache;
        _verifier = verifier;
        _stockReader = stockReader;
        _simpleTrust = simpleTrust;
        _quarantine = quarantine;
        _logger = logger ?? NullLogger<HybridEdgeCurrentInventoryStockStateResolver>.Instance;
    }

    /// <summary>
    /// The canonical verified stock command is the only signed-operation shape that may be re-based by
    /// its exact commutative delta rule. Route and action metadata never select this path.
    /// </summary>
    internal bool RefusesNewStockAdmission(HybridEdgePosInventoryStockMutationPayloadV1 payload)
        => RefusesNewStockAdmission(
            payload.Action,
            payload.Reason,
            payload.ItemKind,
            payload.NegativeStockPolicy,
            payload.ParentProductStableSyncId is not null);

    /// <summary>
    /// True only when simple trust is active and the payload is not refused, i.e. the policy has
    /// delta rebase and the delta rule applies to this payload.
    /// </summary>
    internal bool LiftsNewStockAdmission(HybridEdgePosInventoryStockMutationPayloadV1 payload)
        => _simpleTrust?.IsActive == true && !RefusesNewStockAdmission(payload);

    /// <summary>
    /// Inactive or absent policy refuses nothing; an active policy without delta rebase refuses
    /// every payload; an active policy with it refuses only payloads the delta rule does not cover.
    /// </summary>
    internal bool RefusesNewStockAdmission(
        string action,
        string reason,
        string itemKind,
        string negativeStockPolicy,
        bool hasParentProduct)
        => _simpleTrust?.IsActive == true
            && (!_simpleTrust.HasInventoryStockDeltaRebase
                || !HybridEdgeInventoryStockDeltaRuleV1.AppliesOnCurrentStock(
                    action, reason, itemKind, negativeStockPolicy, hasParentProduct));

    /// <summary>
    /// When no verified generation is available nothing is stored and ResolveAsync builds the index
    /// itself later.
    /// </summary>
    internal async Task PrepareImmutableStockBaseAsync(
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        using var timing = new HybridEdgeLocalOperationTiming("inventory.prepare-stock-base");
        using var generation = await _cache
            .ReadCurrentStockGenerationForPreparationAsync(command, _verifier, cancellationToken)
            .ConfigureAwait(false);
        timing.Mark("immutable-proof");
        if (generation is null)
            return;

        var prepared = ReadStockBase(command, generation);
        timing.Mark("stock-base-index");
        // Remove before Add because ConditionalWeakTable.Add throws on an existing key; a second
        // preparation for the same command replaces the first.
        _preparedBases.Remove(command);
        _preparedBases.Add(command, prepared);
    }

    internal async Task<PosInventoryItemSnapshot> ResolveAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        PosInventoryItemSnapshot baseline,
        long? expectedVersion,
        CancellationToken cancellationToken)
    {
        var readKey = new StockReadKey(
            command.OperationId, command.NodeId, command.UserScopeSha256, command.RoleVersion, baseline);
        // Creates an empty memo the first time a transaction is seen.
        var transactionReads = _transactionReads.GetOrCreateValue(transaction);
        if (transactionReads.TryGetValue(readKey, out var completeTransactionRead))
        {
            // A memoized snapshot is still checked against this caller's expected version, so a
            // mismatch throws instead of returning a read made under a different expectation.
            if (expectedVersion is not null && completeTransactionRead.Version != expectedVersion.Value)
                throw Invalid();
            return completeTransactionRead;
        }

        using var timing = new HybridEdgeLocalOperationTiming("inventory.current-stock");
        // Exact replay is checked before exact-base availability so semantic retry can settle by its
        // local generation even when an unrelated newer cloud base is unusable.
        var chain = await _overlays.ReadActiveChainAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                "inventory-item",
                command.AggregateId,
                cancellationToken,
                includeCanonicalized: true,
                includeCorrectedStockHistory: true,
                exactOperationId: command.OperationId)
            .ConfigureAwait(false);
        timing.Mark("exact-replay");
        // SingleOrDefault throws if the chain holds the operation id more than once.
        var exact = chain.SingleOrDefault(value => value.OperationId == command.OperationId);
        if (exact is not null)
        {
            var bytes = exact.GetCanonicalPayloadJsonUtf8();
            try
            {
                var payload = HybridEdgePosInventoryStockMutationOverlayV2.Parse(bytes);
                // The recorded payload must match the entry's command and result hashes, the
                // baseline's item identity and kind, the entry's previous version, and any
                // expected version before it is trusted.
                if (payload.CommandSha256 != exact.CommandSha256
                    || payload.KernelResultSha256 != exact.ResultSha256
                    || payload.ItemStableSyncId != baseline.ItemStableSyncId
                    || payload.ItemKind != baseline.ItemKind.ToString()
                    || payload.ParentProductStableSyncId != baseline.ParentProductStableSyncId
                    || payload.PreviousVersion != exact.PreviousAggregateVersion
                    || (expectedVersion is not null && payload.PreviousVersion != expectedVersion.Value))
                {
                    throw Invalid();
                }

                // Returns the state the original run started from, so a retry sees the same input:
                // e.g. PreviousVersion 7 and StockBefore 12 give Version 7, StockQuantity 12; unit
                // cost falls back to the baseline when the payload has none.
                var exactResolved = baseline with
                {
                    Version = payload.PreviousVersion,
                    StockQuantity = payload.StockBefore,
                    UnitCost = payload.UnitCost ?? baseline.UnitCost
                };
                transactionReads.Add(readKey, exactResolved);
                return exactResolved;
            }
            finally
            {
                // Clears the payload buffer in finally, so it is wiped on both success and a
                // throw.
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // The generation is disposed in the outer finally only after the index has been built from
        // it.
        var generation = await _cache
            .ReadCurrentStockGenerationAsync(connection, transaction, command, _verifier, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            timing.Mark("verified-stock-base");
            if (generation is null)
            {
                // With no usable base, the journal's continuation evidence for this operation and
                // idempotency key is attached to the thrown exception so the caller can act on it.
                var evidence = await HybridEdgeCommandJournalV2Store
                    .ReadStockCloudContinuationEvidenceAsync(
                        connection,
                        transaction,
                        command.BusinessId,
                        command.AggregateId,
                        command.OperationId,
                        command.IdempotencyKey,
                        cancellationToken)
                    .ConfigureAwait(false);
                throw new HybridEdgeCurrentStockBaseUnavailableException(
                    evidence,
                    HybridEdgeStockAdmissionRefusalCause.NoUsableBase);
            }

            // The prepared index is removed whatever happens and reused only when it was built
            // from the same pin; otherwise, or when none was prepared, it is rebuilt from the
            // current generation.
            _preparedBases.TryGetValue(command, out var prepared);
            _preparedBases.Remove(command);
            var stockBase = prepared?.Pin == generation.Pin
                ? prepared
                : ReadStockBase(command, generation);
            timing.Mark("stock-base-index");

            // Local stock evidence is read relative to the base's capture time, so only evidence
            // tied to that base is overlaid.
            var evidenceSet = await _stockReader
                .ReadStockOverlaySetInTransactionAsync(
                    connection,
                    transaction,
                    command.BusinessId,
                    command.NodeId,
                    stockBase.CapturedAtUtc,
                    cancellationToken)
                .ConfigureAwait(false);
            timing.Mark("stock-evidence");

            // Only the stock index, inventory lifecycle evidence, retired stock operation ids and
            // cloud stock versions are supplied; every other projection input is left null or
            // false. The apply is bound to the cloud pre-state and scoped to this operation and
            // item.
            var projection = HybridEdgeStockWriterBaseV1.Apply(
                new HybridEdgeOfflineReadProjectionV1(
                    "pos-stock-recipe-read-v1",
                    stockBase.Index,
                    command.BusinessId,
                    command.NodeId,
                    null,
                    null,
                    null,
                    null,
                    null,
                    evidenceSet.InventoryLifecycleEvidence,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    null,
                    false,
                    null,
                    null,
                    null,
                    false,
                    null,
                    evidenceSet.RetiredStockPresentOperationIds,
                    null,
                    evidenceSet.InventoryStockCloudVersions),
                evidenceSet.AggregateEntries,
                "inventory.stock-mutation",
                command.BusinessId,
                bindsCloudPreState: true,
                operationId: command.OperationId,
                subject: baseline.ItemStableSyncId,
                simpleTrust: _simpleTrust,
                registry: _quarantine,
                logger: _logger,
                cancellationToken: cancellationToken);
            // The bound snapshot is memoized for this transaction before returning, so a later
            // resolve with an equal key skips all reads.
            var resolved = BindProjectedStock(baseline, projection.Responses, expectedVersion);
            timing.Mark("stock-projection");
            transactionReads.Add(readKey, resolved);
            return resolved;
        }
        finally
        {
            generation?.Dispose();
        }
    }

    private static PreparedStockBase ReadStockBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration generation)
    {
        // A null deserialization result is treated like any other mismatch.
        var bundle = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
            generation.CanonicalPayloadUtf8.Span,
            Json) ?? throw Invalid();
        // The bundle must be the stock-recipe type and scoped to this business, the command's user
        // scope and role version, and to no branch.
        if (bundle.BundleType != "pos-stock-recipe-read-v1"
            || bundle.Scope.BusinessId != command.BusinessId
            || bundle.Scope.BranchId is not null
            || bundle.Scope.UserScopeSha256 != command.UserScopeSha256
            || bundle.Scope.RoleVersion != command.RoleVersion)
        {
            throw Invalid();
        }

        var responses = HybridEdgeOperationalReadComposer
            .ParseResponseIndex(bundle, "pos-stock-recipe-read-v1", command.BusinessId);
        return new(
            generation.Pin,
            bundle.CapturedAtUtc,
            SelectStockWriterResponses(responses));
    }

    /// <summary>
    /// Keeps only the stock-related responses of the verified stock-recipe bundle.
    /// </summary>
    internal static PosScreenReadResponseIndexV1 SelectStockWriterResponses(PosScreenReadResponseIndexV1 verifiedIndex)
        => new(
            verifiedIndex.ContractVersion,
            [.. verifiedIndex.Responses.Where(response => response.RequestKey is
                "GET /api/v1/ingredients"
                or "GET /api/v1/inventory/products-stock?page=1&pageSize=100"
                or "GET /api/v1/inventory/order-item-lifecycles"
                or "GET /api/v1/inventory/stock-lifecycle-read-scope"
                or "GET /api/v1/inventory/purchase-receipts")],
            verifiedIndex.KitchenSnapshotSha256);

    /// <summary>
    /// Uses only the exact verified stock responses. The reviewed baseline supplies immutable identity,
    /// name, category, threshold, and unit information; signed responses own stock, version and cost.
    /// </summary>
    internal static PosInventoryItemSnapshot BindProjectedStock(
        PosInventoryItemSnapshot baseline,
        IReadOnlyList<HybridEdgeOperationalReadResponse> responses,
        long? expectedVersion)
    {
        // Ingredients come from a plain array keyed by syncId; other kinds come from the data
        // array of the products-stock response keyed by productSyncId, with variants nested under
        // their parent product row.
        var ingredients = baseline.ItemKind == PosInventoryItemKind.Ingredient;
        var key = ingredients
            ? "GET /api/v1/ingredients"
            : "GET /api/v1/inventory/products-stock?page=1&pageSize=100";
        // Single throws unless there is exactly one 200 response for the key; the row lookups
        // below likewise throw on a missing or duplicated row.
        var body = responses.Single(value => value.RequestKey == key && value.Status == 200).Body;
        var rows = ingredients ? body.EnumerateArray() : body.GetProperty("data").EnumerateArray();
        JsonElement row;
        JsonElement product = default;
        if (baseline.ItemKind == PosInventoryItemKind.ProductVariant)
        {
            product = rows.Single(value =>
                value.GetProperty("productSyncId").GetString() == baseline.ParentProductStableSyncId);
            row = product.GetProperty("variants").EnumerateArray()
                .Single(value => value.GetProperty("variantSyncId").GetString() == baseline.ItemStableSyncId);
        }
        else
        {
            row = rows.Single(value => value.GetProperty(ingredients ? "syncId" : "productSyncId").GetString()
                == baseline.ItemStableSyncId);
        }

        // The signed version may not be older than the baseline and must equal any expected
        // version: e.g. baseline 5 with row 4 throws, and row 6 with expected 6 passes.
        var version = row.GetProperty("version").GetInt64();
        if (version < baseline.Version || (expectedVersion.HasValue && version != expectedVersion.Value))
            throw Invalid();

        // The baseline's cost is kept unless a purchase-receipts response is present and reports
        // costs as visible.
        var unit = baseline.UnitCost;
        var receiptResponse = responses.SingleOrDefault(value =>
            value.RequestKey == "GET /api/v1/inventory/purchase-receipts");
        if (receiptResponse is not null
            && receiptResponse.Body.GetProperty("costsVisible").GetBoolean())
        {
            var cost = row.GetProperty(ingredients ? "costPerUnit" : "costPrice");
            // A variant with no own cost takes its parent product's costPrice.
            if (cost.ValueKind == JsonValueKind.Null && baseline.ItemKind == PosInventoryItemKind.ProductVariant)
                cost = product.GetProperty("costPrice");
            // A null cost becomes 0 for products and variants, while an ingredient with a null
            // cost, or any non-numeric cost, throws.
            unit = cost.ValueKind switch
            {
                JsonValueKind.Number => cost.GetDecimal(),
                JsonValueKind.Null when !ingredients => 0m,
                _ => throw Invalid()
            };
        }

        return baseline with
        {
            Version = version,
            StockQuantity = row.GetProperty("stockQuantity").GetDecimal(),
            UnitCost = unit
        };
    }

    /// <summary>
    /// Replays stock-mutation entries on top of the baseline. The target is the expected version,
    /// else the previous version of the entry for operationId, else unbounded. Entries at or below
    /// the baseline version or above the target are skipped. Example: baseline v3 qty 10 with
    /// entries v4 (10 to 8) and v5 (8 to 11) and target 5 gives v5 qty 11.
    /// </summary>
    internal static PosInventoryItemSnapshot Fold(
        PosInventoryItemSnapshot baseline,
        string operationId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        long? expectedVersion)
    {
        var exactTarget = entries.SingleOrDefault(value => value.OperationId == operationId);
        var target = expectedVersion
            ?? exactTarget?.PreviousAggregateVersion
            ?? long.MaxValue;
        var current = baseline;
        foreach (var entry in entries.OrderBy(value => value.ResultingAggregateVersion))
        {
            if (entry.ResultingAggregateVersion <= baseline.Version || entry.ResultingAggregateVersion > target)
                continue;
            // Each entry must be a stock mutation of this item and business and continue directly
            // from the current version, so a gap or a duplicate version throws.
            if (entry.PayloadKind != "pos-inventory-stock-mutation-v1"
                || entry.AggregateType != "inventory-item"
                || entry.AggregateId != baseline.ItemStableSyncId
                || entry.BusinessId != baseline.BusinessId
                || entry.PreviousAggregateVersion != current.Version)
            {
                throw Invalid();
            }

            var bytes = entry.GetCanonicalPayloadJsonUtf8();
            try
            {
                var payload = HybridEdgePosInventoryStockMutationOverlayV2.Parse(bytes);
                // The payload must agree with its entry's id, hashes and versions and with the
                // baseline's identity, and its stock before must equal the running quantity, so
                // the chain is continuous in both version and stock.
                if (payload.OperationId != entry.OperationId || payload.CommandSha256 != entry.CommandSha256
                    || payload.KernelResultSha256 != entry.ResultSha256
                    || payload.ItemKind != baseline.ItemKind.ToString()
                    || payload.ItemStableSyncId != baseline.ItemStableSyncId
                    || payload.ParentProductStableSyncId != baseline.ParentProductStableSyncId
                    || payload.PreviousVersion != current.Version
                    || payload.ResultingVersion != entry.ResultingAggregateVersion
                    || payload.StockBefore != current.StockQuantity)
                {
                    throw Invalid();
                }

                // Only version and quantity advance; unit cost stays as in the baseline.
                current = current with { Version = payload.ResultingVersion, StockQuantity = payload.StockAfter };
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        // A bounded target must be reached exactly: in the example above a target of 6 ends at
        // version 5 and throws.
        if (target != long.MaxValue && current.Version != target)
            throw Invalid();
        return current;
    }

    /// <summary>
    /// Every mismatch in this class throws this one exception type and message.
    /// </summary>
    private static InvalidDataException Invalid() =>
        new("The protected local inventory chain does not match its signed starting state.");
}
