/*
 * Defines an immutable, versioned catalog payload of inventory entity, component and operation
 * revisions. It can also carry lifecycle heads, purchase receipts and stock heads, and its
 * validity is tied to a SHA-256 generation digest. The convenience constructor normalizes its
 * inputs, computes the digest and chains into the JSON constructor, which deserialization also
 * uses. That constructor checks the header, timestamps, lifetime, counts and duplicate keys, then
 * recomputes the digest and rejects a mismatch. Every array is sorted by ordinal keys before
 * storage and hashing, so input order never changes the digest.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being silently dropped.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryOrderLifecycleCatalogPayloadV2
{
    /// <summary>
    /// Lifetimes up to and including 24 hours pass; issued at 10:00 and expiring at 10:00 the next
    /// day is accepted, one tick later is rejected.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);
    public const int MaximumCanonicalPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumEntityCount = 100_000;
    /// <summary>
    /// Stock heads reuse MaximumComponentCount as their limit, checked inside their normalizer
    /// rather than in the constructor.
    /// </summary>
    public const int MaximumComponentCount = 250_000;
    public const int MaximumCanonicalOperationCount = 20_000;
    /// <summary>
    /// Only enforced when lifecycle heads are present, since the nullable length comparison is
    /// false for null.
    /// </summary>
    public const int MaximumCanonicalLifecycleHeadCount = 2_000;
    /// <summary>
    /// Enforced inside NormalizePurchaseReceipts, so it fires before the constructor's own member
    /// checks.
    /// </summary>
    public const int MaximumCanonicalPurchaseReceiptCount = 100_000;
    /// <summary>
    /// Every argument is normalized, and the digest is computed over those normalized forms, so the
    /// chained constructor's recomputation matches by construction. Normalizing again there is
    /// harmless because sorting already sorted data keeps the same order. Errors from the
    /// optional-array normalizers are thrown while the chained arguments are evaluated, before the
    /// target constructor body runs.
    /// </summary>
    public PosInventoryOrderLifecycleCatalogPayloadV2(
        PosInventoryOrderLifecycleCatalogScopeV2 scope,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> entities,
        ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> components,
        ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2> canonicalOperations,
        ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? canonicalLifecycleHeads = null,
        ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? canonicalPurchaseReceipts = null,
        ImmutableArray<PosInventoryCanonicalStockHeadV1>? canonicalStockHeads = null)
        : this(2, "pos-inventory-order-lifecycle-catalog-v2", scope, issuedAtUtc,
                expiresAtUtc, NormalizeEntities(entities),
                NormalizeComponents(components),
                NormalizeCanonicalOperations(canonicalOperations),
                ComputeGenerationSha256(
                    scope, issuedAtUtc, expiresAtUtc,
                    NormalizeEntities(entities),
                    NormalizeComponents(components),
                    NormalizeCanonicalOperations(canonicalOperations),
                    NormalizeCanonicalLifecycleHeads(canonicalLifecycleHeads),
                    NormalizePurchaseReceipts(canonicalPurchaseReceipts),
                    NormalizeStockHeads(canonicalStockHeads)),
                NormalizeCanonicalLifecycleHeads(canonicalLifecycleHeads),
                NormalizePurchaseReceipts(canonicalPurchaseReceipts),
                NormalizeStockHeads(canonicalStockHeads)) { }
    /// <summary>
    /// Deserialization and the convenience constructor both come through here, so everything is
    /// rechecked, including the digest.
    /// </summary>
    [JsonConstructor]
    public PosInventoryOrderLifecycleCatalogPayloadV2(
        int contractVersion, string bundleType,
        PosInventoryOrderLifecycleCatalogScopeV2 scope,
        DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc,
        ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> entities,
        ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> components,
        ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2> canonicalOperations,
        string generationSha256,
        ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? canonicalLifecycleHeads = null,
        ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? canonicalPurchaseReceipts = null,
        ImmutableArray<PosInventoryCanonicalStockHeadV1>? canonicalStockHeads = null)
    {
        // The header values are only verified, not stored; the properties below carry fixed
        // initializers with the same values.
        if (contractVersion != 2
            || !string.Equals(bundleType,
            "pos-inventory-order-lifecycle-catalog-v2", StringComparison.Ordinal))
        {
            throw new ArgumentException("Inventory catalog V2 header is invalid.");
        }
        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        IssuedAtUtc = PosInventoryOrderLifecycleCatalogGuardV2.Utc(issuedAtUtc, nameof(issuedAtUtc));
        ExpiresAtUtc = PosInventoryOrderLifecycleCatalogGuardV2.Utc(expiresAtUtc, nameof(expiresAtUtc));
        // Expiry equal to issue fails, as does any span longer than MaximumLifetime.
        if (ExpiresAtUtc <= IssuedAtUtc || ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("Inventory catalog lifetime is invalid.");
        }
        // Normalization sorts and rejects default arrays; empty arrays are allowed for these three
        // required members.
        Entities = NormalizeEntities(entities);
        Components = NormalizeComponents(components);
        CanonicalOperations = NormalizeCanonicalOperations(canonicalOperations);
        // An empty lifecycle-head array becomes null, while empty receipt and stock-head arrays
        // stay empty and non-null.
        CanonicalLifecycleHeads = NormalizeCanonicalLifecycleHeads(canonicalLifecycleHeads);
        CanonicalPurchaseReceipts = NormalizePurchaseReceipts(canonicalPurchaseReceipts);
        CanonicalStockHeads = NormalizeStockHeads(canonicalStockHeads);
        // Because && binds tighter than ||, the final pattern only matches when lifecycle heads
        // exist. Duplicates are detected by comparing distinct key counts with lengths. Entity
        // keys join kind and id with a colon: kind "item" and id "A1" give "item:A1".
        if (Entities.Length > MaximumEntityCount
            || Components.Length > MaximumComponentCount
            || CanonicalOperations.Length > MaximumCanonicalOperationCount
            || CanonicalLifecycleHeads?.Length > MaximumCanonicalLifecycleHeadCount
            || Entities.Select(value => value.EntityKind + ":" + value.StableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != Entities.Length
            || Components.Select(value => value.ComponentKeySha256)
                .Distinct(StringComparer.Ordinal).Count() != Components.Length
            || CanonicalOperations.Select(value => value.LifecycleOperationStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() != CanonicalOperations.Length
            || CanonicalLifecycleHeads?.Select(value => value.OrderItemStableSyncId)
                .Distinct(StringComparer.Ordinal).Count() is int headCount
            && headCount != CanonicalLifecycleHeads.Value.Length)
        {
            throw new ArgumentException("Inventory catalog members are invalid.");
        }
        // The guarded value is compared ordinally with a fresh digest over the normalized members,
        // so a changed scope, timestamp or member makes construction fail.
        GenerationSha256 = PosInventoryOrderLifecycleCatalogGuardV2.Sha(generationSha256, nameof(generationSha256));
        if (!string.Equals(GenerationSha256, ComputeGenerationSha256(
                Scope, IssuedAtUtc, ExpiresAtUtc, Entities, Components,
                CanonicalOperations, CanonicalLifecycleHeads,
                CanonicalPurchaseReceipts, CanonicalStockHeads), StringComparison.Ordinal))
        {
            throw new ArgumentException("Inventory catalog digest is invalid.");
        }
    }
    /// <summary>
    /// ContractVersion, BundleType and GenerationSha256 sit outside the generation digest body; the
    /// version and bundle type are pinned by the header check.
    /// </summary>
    public int ContractVersion { get; } = 2;

    public string BundleType { get; } = "pos-inventory-order-lifecycle-catalog-v2";

    public PosInventoryOrderLifecycleCatalogScopeV2 Scope { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset IssuedAtUtc { get; }

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc { get; }

    [JsonInclude]
    public ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> Entities { get; }

    [JsonInclude]
    public ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> Components { get; }

    [JsonInclude]
    public ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2> CanonicalOperations { get; }

    /// <summary>
    /// Omitted from written JSON when null, matching the digest body, which also leaves this key
    /// out.
    /// </summary>
    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? CanonicalLifecycleHeads { get; }

    public string GenerationSha256 { get; }

    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? CanonicalPurchaseReceipts { get; }

    [JsonInclude, JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public ImmutableArray<PosInventoryCanonicalStockHeadV1>? CanonicalStockHeads { get; }

    /// <summary>
    /// The whole record is handed to a shared canonicalizer, unlike the generation digest, whose
    /// body excludes the version, bundle type and the digest itself.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() =>
        PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);

    public string ComputeCanonicalSha256() =>
        PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    /// <summary>
    /// The optional arrays are normalized here, but entities, components and operations are hashed
    /// in the order given. A caller must pass them already sorted the way the normalizers sort them
    /// to get a digest the constructor accepts.
    /// </summary>
    public static string ComputeGenerationSha256(
        PosInventoryOrderLifecycleCatalogScopeV2 scope,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> entities,
        ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> components,
        ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2> canonicalOperations,
        ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? canonicalLifecycleHeads = null,
        ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? canonicalPurchaseReceipts = null,
        ImmutableArray<PosInventoryCanonicalStockHeadV1>? canonicalStockHeads = null)
    {
        var normalizedLifecycleHeads = NormalizeCanonicalLifecycleHeads(canonicalLifecycleHeads);
        // Ordinal key ordering fixes the body's property order; timestamps go in as canonical UTC
        // strings rather than raw values.
        var body = new SortedDictionary<string, object?>(StringComparer.Ordinal)
        {
            ["components"] = components,
            ["canonicalOperations"] = canonicalOperations,
            ["entities"] = entities,
            ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(expiresAtUtc),
            ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(issuedAtUtc),
            ["scope"] = scope
        };
        // Optional keys are added only when non-null, so a payload without them hashes the same as
        // one built before those members were set.
        if (normalizedLifecycleHeads is { } heads)
        {
            body["canonicalLifecycleHeads"] = heads;
        }
        var normalizedReceipts = NormalizePurchaseReceipts(canonicalPurchaseReceipts);
        if (normalizedReceipts is { } receipts)
        {
            body["canonicalPurchaseReceipts"] = receipts;
        }
        var normalizedStockHeads = NormalizeStockHeads(canonicalStockHeads);
        if (normalizedStockHeads is { } stockHeads)
        {
            body["canonicalStockHeads"] = stockHeads;
        }
        // The default serializer output is canonicalized before hashing, so its formatting choices
        // do not change the hex digest.
        return CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(body)));
    }

    /// <summary>
    /// Sorts by kind, then id, both ordinal; ("b","1") and ("a","2") become ("a","2"), ("b","1").
    /// Duplicates are caught later in the constructor.
    /// </summary>
    private static ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> NormalizeEntities(
        ImmutableArray<PosInventoryCatalogEntityRevisionPayloadV2> values)
    {
        if (values.IsDefault) throw new ArgumentException("Inventory entities are required.");
        return [.. values.OrderBy(value => value.EntityKind, StringComparer.Ordinal)
            .ThenBy(value => value.StableSyncId, StringComparer.Ordinal)];
    }

    private static ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> NormalizeComponents(
        ImmutableArray<PosInventoryCatalogComponentRevisionPayloadV2> values)
    {
        if (values.IsDefault) throw new ArgumentException("Inventory components are required.");
        return [.. values.OrderBy(value => value.ComponentKeySha256, StringComparer.Ordinal)];
    }
    private static ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2>
        NormalizeCanonicalOperations(
            ImmutableArray<PosInventoryCanonicalOperationLineagePayloadV2> values)
    {
        if (values.IsDefault) throw new ArgumentException("Canonical inventory operations are required.");
        return [.. values.OrderBy(value => value.LifecycleOperationStableSyncId,
            StringComparer.Ordinal)];
    }
    /// <summary>
    /// Null, default and empty all map to null, so the key disappears from both JSON and digest;
    /// count and duplicate checks happen in the constructor.
    /// </summary>
    private static ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? NormalizeCanonicalLifecycleHeads(
        ImmutableArray<PosInventoryCanonicalLifecycleHeadPayloadV2>? values)
    {
        if (values is not { } heads || heads.IsDefaultOrEmpty)
        {
            return null;
        }
        return [.. heads.OrderBy(value => value.OrderItemStableSyncId, StringComparer.Ordinal)];
    }
    /// <summary>
    /// Unlike lifecycle heads, stock heads are validated here: default arrays, too many heads, null
    /// entries, repeated kind-and-id pairs and repeated operation ids all throw. Distinctness uses
    /// default equality, while ordering uses ordinal comparers.
    /// </summary>
    private static ImmutableArray<PosInventoryCanonicalStockHeadV1>? NormalizeStockHeads(
        ImmutableArray<PosInventoryCanonicalStockHeadV1>? values)
    {
        if (values is not { } heads)
        {
            return null;
        }
        if (heads.IsDefault || heads.Length > MaximumComponentCount
            || heads.Any(head => head is null)
            || heads.Select(h => (h.ItemKind, h.ItemStableSyncId)).Distinct().Count() != heads.Length
            || heads.Select(h => h.OperationId).Distinct().Count() != heads.Length)
        {
            throw new ArgumentException("Canonical stock heads are invalid.", nameof(values));
        }
        return [.. heads
            .OrderBy(h => h.ItemKind, StringComparer.Ordinal)
            .ThenBy(h => h.ItemStableSyncId, StringComparer.Ordinal)];
    }
    /// <summary>
    /// A null input stays null, but an empty array is kept and hashed as an empty list.
    /// </summary>
    private static ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? NormalizePurchaseReceipts(
        ImmutableArray<PosInventoryCanonicalPurchaseReceiptV1>? values)
    {
        if (values is not { } heads)
        {
            return null;
        }
        if (heads.IsDefault || heads.Length > MaximumCanonicalPurchaseReceiptCount
            || heads.Any(receipt => receipt is null)
            || heads.Select(r => r.OperationId).Distinct().Count() != heads.Length)
        {
            throw new ArgumentException("Canonical purchase receipts are invalid.", nameof(values));
        }
        // Operation ids are already proven unique, so this ordinal sort gives one fixed order.
        return [.. heads.OrderBy(r => r.OperationId, StringComparer.Ordinal)];
    }
}
