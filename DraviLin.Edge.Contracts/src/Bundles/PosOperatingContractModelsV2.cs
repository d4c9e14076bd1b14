/*
 * Defines an inventory authority payload that checks itself fully in its JSON constructor. It
 * fixes the header, requires UTC timestamps, bounds the lifetime and item count, and sorts items
 * by kind then id. It rejects duplicate or late replay evidence and requires a generation digest
 * recomputed over the sorted items. The convenience constructor computes that digest itself, so
 * new payloads pass the same check. The validator bounds the raw byte length and hands parsing to
 * the generic bundle parser. It then binds branch, node, device and user to the caller's expected
 * values.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Any JSON property without a matching member makes deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosInventoryAuthorityPayloadV1 : IEquatable<PosInventoryAuthorityPayloadV1>
{
    /// <summary>
    /// 16 MiB, or 16,777,216 bytes, checked by the validator before any parsing.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 16 * 1024 * 1024;
    public const int MaximumItemCount = 50_000;
    public static readonly TimeSpan MaximumLifetime = HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;

    private readonly PosInventoryAuthorityScopeV1 _scope;
    private readonly DateTimeOffset _issuedAtUtc;
    private readonly DateTimeOffset _expiresAtUtc;
    private readonly string _generationSha256;
    private readonly ImmutableArray<PosInventoryAuthorityItemV1> _items;

    /// <summary>
    /// Items are sorted twice so the digest and the stored items use the same order. A default
    /// array is passed through unchanged, and the main constructor's bounded materialization then
    /// handles it.
    /// </summary>
    public PosInventoryAuthorityPayloadV1(
        PosInventoryAuthorityScopeV1 scope,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosInventoryAuthorityItemV1> items)
        : this(1, "pos-inventory-authority-v1", scope, issuedAtUtc, expiresAtUtc,
            ComputeGenerationSha256(scope, issuedAtUtc, expiresAtUtc, NormalizeItems(items)), NormalizeItems(items))
    {
    }

    [JsonConstructor]
    public PosInventoryAuthorityPayloadV1(int contractVersion, string bundleType, PosInventoryAuthorityScopeV1 scope,
        DateTimeOffset issuedAtUtc, DateTimeOffset expiresAtUtc, string generationSha256,
        ImmutableArray<PosInventoryAuthorityItemV1> items)
    {
        // The header is not stored; the properties below always report these fixed values.
        if (contractVersion != 1 || !string.Equals(bundleType, "pos-inventory-authority-v1", StringComparison.Ordinal))
            throw new ArgumentException("Inventory authority header is invalid.");
        _scope = scope ?? throw new ArgumentNullException(nameof(scope));
        _issuedAtUtc = RequireUtc(issuedAtUtc, nameof(issuedAtUtc));
        _expiresAtUtc = RequireUtc(expiresAtUtc, nameof(expiresAtUtc));
        // Expiry must be strictly after issue. For example, issuing and expiring at 10:00 is
        // rejected, and so is any window longer than MaximumLifetime.
        if (ExpiresAtUtc <= IssuedAtUtc || ExpiresAtUtc - IssuedAtUtc > MaximumLifetime)
            throw new ArgumentException("Inventory authority lifetime is invalid.");
        // Sorting makes the stored order, and so the digest, independent of input order.
        var normalized = PosBundleContractGuardV1
            .MaterializeBounded(items, MaximumItemCount, nameof(items))
            .OrderBy(value => value.ItemKind, StringComparer.Ordinal)
            .ThenBy(value => value.ItemStableSyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Uniqueness uses the key kind + ":" + id, so two entries for Product:abc are rejected.
        // The same check rejects any replay evidence committed after IssuedAtUtc.
        if (normalized.DistinctBy(value => value.ItemKind + ":" + value.ItemStableSyncId).Count() != normalized.Length
            || normalized.SelectMany(value => value.ReplayEvidence).Any(value => value.CommittedAtUtc > IssuedAtUtc))
            throw new ArgumentException("Inventory authority items must be unique.");
        _items = normalized;
        // The digest is compared against the sorted Items. A caller computing it externally must
        // pass items in kind-then-id order, or the digests differ.
        _generationSha256 = PosSignedPaymentContractGuardV1.ValidateSha256(generationSha256, nameof(generationSha256));
        if (!string.Equals(GenerationSha256,
            ComputeGenerationSha256(Scope, IssuedAtUtc, ExpiresAtUtc, Items), StringComparison.Ordinal))
            throw new ArgumentException("Inventory generation digest is invalid.");
    }

    public int ContractVersion => 1;
    public string BundleType => "pos-inventory-authority-v1";
    public PosInventoryAuthorityScopeV1 Scope => _scope;
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset IssuedAtUtc => _issuedAtUtc;
    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc => _expiresAtUtc;
    public string GenerationSha256 => _generationSha256;
    [JsonInclude]
    public ImmutableArray<PosInventoryAuthorityItemV1> Items => _items;
    /// <summary>
    /// The canonical bytes cover the whole payload, including header and digest, unlike the
    /// generation digest.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => PosSignedPaymentPayloadCanonicalizerV1.Serialize(this);
    public string ComputeCanonicalSha256() => PosSignedPaymentPayloadCanonicalizerV1.ComputeSha256(this);

    /// <summary>
    /// Builds a map with the keys expiresAtUtc, issuedAtUtc, items and scope in ordinal order,
    /// timestamps canonically formatted. It serializes, canonicalizes and hex-hashes the map,
    /// leaving the header and the digest itself out.
    /// </summary>
    public static string ComputeGenerationSha256(PosInventoryAuthorityScopeV1 scope, DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc, ImmutableArray<PosInventoryAuthorityItemV1> items)
    {
        ArgumentNullException.ThrowIfNull(scope);
        return CanonicalJsonV1.ComputeSha256Hex(CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(
            new SortedDictionary<string, object?>(StringComparer.Ordinal)
            {
                ["expiresAtUtc"] = CanonicalUtcTimestampV1.Format(expiresAtUtc),
                ["issuedAtUtc"] = CanonicalUtcTimestampV1.Format(issuedAtUtc),
                ["items"] = items, ["scope"] = scope
            })));
    }

    private static DateTimeOffset RequireUtc(DateTimeOffset value, string parameterName)
    {
        // An instant with a nonzero offset, such as +02:00, is rejected even if it equals a valid
        // UTC moment.
        if (value == default || value.Offset != TimeSpan.Zero)
            throw new ArgumentException("Inventory authority timestamps must be non-default UTC.", parameterName);
        return value;
    }

    private static ImmutableArray<PosInventoryAuthorityItemV1> NormalizeItems(ImmutableArray<PosInventoryAuthorityItemV1> items)
    {
        return items.IsDefault ? items : items.OrderBy(value => value.ItemKind, StringComparer.Ordinal)
            .ThenBy(value => value.ItemStableSyncId, StringComparer.Ordinal).ToImmutableArray();
    }
}

public static class PosInventoryAuthorityPayloadV1Validator
{
    public static PosInventoryAuthorityPayloadV1 ParseAndValidate(ReadOnlyMemory<byte> canonicalUtf8Json, int expectedBusinessId,
        int? expectedBranchId, string expectedNodeId, string expectedDeviceId, string expectedUserStableSyncId,
        string expectedUserScopeSha256, int expectedRoleVersion)
    {
        // Empty or oversized input is rejected before any deserialization work.
        if (canonicalUtf8Json.Length <= 0 || canonicalUtf8Json.Length > PosInventoryAuthorityPayloadV1.MaximumCanonicalPayloadBytes)
            throw new ArgumentOutOfRangeException(nameof(canonicalUtf8Json));
        // The generic parser checks business id, user scope digest and role version through these
        // selectors.
        var value = PosBundlePayloadParserV1.ParseAndValidate<PosInventoryAuthorityPayloadV1>(canonicalUtf8Json, expectedBusinessId, expectedUserScopeSha256,
            expectedRoleVersion, value => value.Scope.BusinessId, value => value.Scope.UserScopeSha256,
            value => value.Scope.RoleVersion);
        // BranchId is nullable; an expected null matches only a payload whose branch is also null.
        if (value.Scope.BranchId != expectedBranchId || !string.Equals(value.Scope.NodeId, expectedNodeId, StringComparison.Ordinal)
            || !string.Equals(value.Scope.DeviceId, expectedDeviceId, StringComparison.Ordinal)
            || !string.Equals(value.Scope.UserStableSyncId, expectedUserStableSyncId, StringComparison.Ordinal))
            throw new InvalidDataException("Inventory authority scope binding is invalid.");
        return value;
    }
}
