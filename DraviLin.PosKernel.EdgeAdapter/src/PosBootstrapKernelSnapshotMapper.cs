/*
 * Turns a canonical UTF-8 POS bootstrap payload into a kernel snapshot after checking it against a
 * trusted SHA-256 digest and the active principal. The digest check runs first on every call. Then
 * a static cache keyed by digest, business id, user-scope hash and role version is consulted. Only
 * on a miss is the payload parsed, validated and mapped. Digest problems, parse failures and a
 * non-canonical currency all surface as PosBootstrapKernelSnapshotMappingException with a short
 * code.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;

namespace DraviLin.PosKernel.EdgeAdapter;

public static class PosBootstrapKernelSnapshotMapper
{
    /// <summary>
    /// Static, so one cache is shared by every call in the process; because the key also holds the
    /// principal fields, the same bytes under another role version get a separate entry.
    /// </summary>
    private static readonly CanonicalSnapshotCache<PosBootstrapKernelSnapshot> Snapshots = new();

    public static PosBootstrapKernelSnapshot MapCanonicalPayloadWithTrustedDigest(
        ReadOnlyMemory<byte> canonicalPayloadUtf8,
        string expectedPayloadSha256,
        int expectedBusinessId,
        string expectedUserScopeSha256,
        int expectedRoleVersion)
    {
        // Hashing runs before the cache lookup, so a cached snapshot is only returned for bytes
        // that match the expected digest; moving this below TryGet would let any bytes reach a
        // cached entry.
        EnsurePayloadHashMatches(canonicalPayloadUtf8.Span, expectedPayloadSha256);
        CanonicalSnapshotCache<PosBootstrapKernelSnapshot>.Key cacheKey = new(
            expectedPayloadSha256,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion);
        if (Snapshots.TryGet(cacheKey, out PosBootstrapKernelSnapshot cached))
        {
            return cached;
        }

        PosBootstrapPayloadV1 payload;
        try
        {
            payload = PosBootstrapPayloadV1Validator.ParseAndValidate(
                canonicalPayloadUtf8,
                expectedBusinessId,
                expectedUserScopeSha256,
                expectedRoleVersion);
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException)
        {
            // Only ArgumentException and JsonException are wrapped, with the original kept as the
            // inner exception; any other exception type propagates unchanged.
            throw new PosBootstrapKernelSnapshotMappingException(
                "bootstrap-payload-invalid",
                "The canonical POS bootstrap payload is invalid for the active principal.",
                exception);
        }

        string currency = payload.Business.DefaultCurrency;
        if (!IsCanonicalCurrency(currency))
        {
            throw new PosBootstrapKernelSnapshotMappingException(
                "bootstrap-currency-invalid",
                "The signed POS bootstrap currency is not canonical.");
        }

        // SnapshotHash reuses the expected digest, which EnsurePayloadHashMatches has already
        // compared against the payload, while the scope fields come from the parsed payload
        // itself.
        PosBootstrapKernelSnapshot snapshot = new(
            SnapshotHash: expectedPayloadSha256,
            BusinessId: payload.Scope.BusinessId,
            UserScopeSha256: payload.Scope.UserScopeSha256,
            RoleVersion: payload.Scope.RoleVersion,
            IsBusinessOwner: payload.Principal.IsBusinessOwner,
            GrantedPermissions: [.. payload.Principal.GrantedPermissions],
            Policy: new PosKernelBusinessPolicy(
                payload.Business.PosModuleEnabled,
                payload.Business.AllowDineIn,
                payload.Business.AllowTakeaway,
                payload.Business.AllowDelivery,
                payload.Business.KitchenModuleEnabled,
                payload.Business.DeliveryModuleEnabled,
                currency,
                payload.Business.DefaultTaxPercentage,
                payload.Business.TaxIncludedInPrices,
                payload.Business.StockModuleEnabled,
                payload.Business.ProductTaxRates),
            CustomerManagementEnabled: payload.Business.CustomerManagementEnabled);

        // The payload's byte length is passed to the cache alongside the key and the new snapshot.
        return Snapshots.Add(cacheKey, canonicalPayloadUtf8.Length, snapshot);
    }

    private static bool IsCanonicalCurrency(string value)
    {
        // Canonical means exactly three uppercase ASCII letters: "EUR" passes, while "eur", "EU"
        // and "EURO" fail; null fails the property pattern before All runs.
        return value is 
            { Length: 3 } &&
            value.All(character => character is >= 'A' and <= 'Z');
    }

    private static void EnsurePayloadHashMatches(ReadOnlySpan<byte> canonicalPayloadUtf8, string expectedPayloadSha256)
    {
        TrustedCanonicalPayloadDigestStatus status = TrustedCanonicalPayloadDigest.Validate(
            canonicalPayloadUtf8,
            expectedPayloadSha256);
        if (status == TrustedCanonicalPayloadDigestStatus.Valid)
        {
            return;
        }

        // A status other than the two named ones falls to the default arm and is reported with the
        // same payload-hash-invalid code as a malformed expected digest.
        throw status switch
        {
            TrustedCanonicalPayloadDigestStatus.InvalidExpectedDigest => new PosBootstrapKernelSnapshotMappingException(
                "payload-hash-invalid",
                "The expected POS bootstrap payload hash is not canonical."),
            TrustedCanonicalPayloadDigestStatus.PayloadMismatch => new PosBootstrapKernelSnapshotMappingException(
                "payload-hash-mismatch",
                "The POS bootstrap payload does not match its verified digest."),
            _ => new PosBootstrapKernelSnapshotMappingException(
                "payload-hash-invalid",
                "The expected POS bootstrap payload hash is not canonical.")
        };
    }
}
