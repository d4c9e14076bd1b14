using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel.Inventory;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Builds the availability view a terminal reads: the signed order-lifecycle catalog of the
/// terminal's user, with every local lifecycle event the catalog does not carry yet applied by the
/// local materializer. Each tracked component sells what is on hand less what others hold; a
/// product or variant can take as many order units as its scarcest tracked component allows, and
/// one without a tracked component has no count.
/// </summary>
internal sealed class HybridEdgePosInventoryAvailabilityProjector
{
    private const string CatalogBundleType = "pos-inventory-order-lifecycle-catalog-v2";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConfigurationService _configuration;
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgePosInventoryLocalAvailabilityMaterializerV2 _materializer;

    public HybridEdgePosInventoryAvailabilityProjector(
        ConfigurationService configuration,
        ILocalNodeEdgeBundleAcquisition acquisition,
        LocalNodeDatabaseService database,
        HybridEdgePosInventoryLocalAvailabilityMaterializerV2 materializer)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _materializer = materializer ?? throw new ArgumentNullException(nameof(materializer));
    }

    /// <summary>The view for the lease's user at trusted time; null when no valid catalog is held.</summary>
    internal async Task<HybridEdgePosInventoryAvailabilityView?> ProjectAsync(
        LocalNodeDeviceLeaseValidationResult lease, DateTimeOffset trustedNowUtc, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var factory = new HybridEdgeBundleAcquisitionRequestFactory(_configuration);
        var authority = lease.ManagedLanSessionBinding is null
            ? factory.Create(lease, null, trustedNowUtc)
            : factory.CreateManagedLan(lease, null, trustedNowUtc);
        if (!authority.IsCreated || authority.Binding is not { } binding) return null;
        var acquired = await _acquisition.AcquireAsync(CatalogBundleType, binding.AcquisitionRequest, cancellationToken)
            .ConfigureAwait(false);
        if (!acquired.IsAvailable ||
            !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                acquired, binding.AcquisitionRequest, CatalogBundleType, out _, out var canonicalPayload))
        {
            return null;
        }

        try
        {
            var catalog = HybridEdgeInventoryCatalogCache.ParseAndValidate(
                canonicalPayload, binding.BusinessId, null!, binding.NodeId,
                PosInventoryOrderLifecycleDeviceIdentityV2.Normalize(binding.NodeId, binding.DeviceId),
                binding.UserId, binding.UserScopeSha256, binding.RoleVersion);
            await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
            await using var transaction = connection.BeginTransaction(deferred: true);
            var materialized = await _materializer.MaterializeAsync(connection, transaction, catalog, cancellationToken)
                .ConfigureAwait(false);
            await using var sequence = connection.CreateCommand();
            sequence.Transaction = transaction;
            sequence.CommandText = "SELECT COALESCE(MAX(local_sequence), 0) FROM hybrid_edge_command_v2_journal WHERE business_id = $b AND node_id = $n;";
            sequence.Parameters.AddWithValue("$b", binding.BusinessId);
            sequence.Parameters.AddWithValue("$n", binding.NodeId);
            var localSequence = Convert.ToInt64(await sequence.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                System.Globalization.CultureInfo.InvariantCulture);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // A product's sold-out flag set here shows until the signed catalog agrees with it.
            var localSoldOut = await new HybridEdgeProductSoldOutLocalOverlayV1(_database).ResolveAsync(binding.BusinessId,
                catalog.Entities.Where(static entity => entity.EntityKind == "Product")
                    .ToDictionary(static entity => entity.StableSyncId, static entity => entity.IsExplicitlySoldOut, StringComparer.Ordinal),
                cancellationToken).ConfigureAwait(false);
            return Project(catalog, new HybridEdgePosInventoryAvailabilityMaterialization(materialized, localSequence), trustedNowUtc,
                localSoldOut);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException or JsonException
            or InvalidOperationException or FormatException)
        {
            return null;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    private static HybridEdgePosInventoryAvailabilityView Project(
        PosInventoryOrderLifecycleCatalogPayloadV2 catalog,
        HybridEdgePosInventoryAvailabilityMaterialization materialization,
        DateTimeOffset trustedNowUtc,
        IReadOnlyDictionary<string, bool> localSoldOut)
    {
        var effective = materialization.Components.ToDictionary(static value => value.ComponentKeySha256, StringComparer.Ordinal);
        var components = catalog.Components
            .OrderBy(static component => component.ComponentKeySha256, StringComparer.Ordinal)
            .Select(component =>
            {
                var state = effective[component.ComponentKeySha256];
                return new HybridEdgePosInventoryAvailabilityComponentFact(
                    component.ComponentKeySha256, component.ComponentStableSyncId, component.Source,
                    component.SourceStableSyncId, component.ProductStableSyncId, component.VariantStableSyncId!,
                    component.OptionStableSyncId!, component.RecipeStableSyncId!, component.InventoryItemKind,
                    component.InventoryItemStableSyncId, component.BaseUnitStableSyncId, component.BaseQuantityPerOrderUnit,
                    component.StockTrackingEnabled, component.IsExplicitlySoldOut, state.OnHandBaseQuantity,
                    state.OtherReservedBaseQuantity, Math.Max(0m, state.OnHandBaseQuantity - state.OtherReservedBaseQuantity),
                    state.LedgerRevision, state.LedgerDigestSha256);
            })
            .ToImmutableArray();
        var products = catalog.Entities
            .Where(static entity => entity.EntityKind is "Product" or "ProductVariant")
            .Select(entity =>
            {
                var (product, variant) = entity.EntityKind == "Product"
                    ? (entity.StableSyncId, (string?)null)
                    : (entity.ParentProductStableSyncId!, entity.StableSyncId);
                // An option's components are taken only when the option is chosen, so they do not
                // bound the item itself.
                var limits = components
                    .Where(component => component.StockTrackingEnabled && component.OptionStableSyncId is null &&
                        string.Equals(component.ProductStableSyncId, product, StringComparison.Ordinal) &&
                        (component.VariantStableSyncId is null ||
                         string.Equals(component.VariantStableSyncId, variant, StringComparison.Ordinal)))
                    .Select(static component => Math.Floor(component.AvailableToSellBaseQuantity / component.BaseQuantityPerOrderUnit))
                    .ToArray();
                return new HybridEdgePosInventoryAvailabilityPresentation(
                    product, variant!, limits.Length == 0 ? null : limits.Min(), entity.IsActive,
                    variant is null && localSoldOut.TryGetValue(product, out var soldOut) ? soldOut : entity.IsExplicitlySoldOut);
            })
            .OrderBy(static presentation => presentation.ProductStableSyncId, StringComparer.Ordinal)
            .ThenBy(static presentation => presentation.VariantStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        var projectionSha256 = Convert.ToHexStringLower(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(new { catalog.GenerationSha256, components, products }, Json)));
        return new HybridEdgePosInventoryAvailabilityView(
            HybridEdgePosInventoryAvailabilityView.LocalOperationalAuthority, CatalogBundleType, catalog.GenerationSha256,
            catalog.GenerationSha256, materialization.LocalSequence, materialization.LocalSequence, projectionSha256,
            trustedNowUtc, catalog.ExpiresAtUtc, components, products);
    }
}
