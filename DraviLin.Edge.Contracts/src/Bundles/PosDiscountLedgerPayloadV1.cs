/*
 * Defines the immutable v1 discount-ledger payload and the validator that parses one from
 * canonical UTF-8 JSON. The constructor is the single gate: both the convenience constructor and
 * JSON deserialization pass through it, so every instance has a valid scope, sync id, positive
 * version, a bounded UTC capture window, at most 2000 orders with unique ids, and no manual
 * discount after the capture time. The validator first checks the byte size, then lets the shared
 * bundle parser check business, user-scope hash and role version. After that it checks the user id
 * and the exact capture time, and that no branch is set. Canonical bytes and the SHA-256 come from
 * the shared signed-payment canonicalizer.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Determinism;
using Canonicalizer = DraviLin.Edge.Contracts.Bundles.PosSignedPaymentPayloadCanonicalizerV1;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>An immutable v1 discount-ledger child bounded by the one hybrid-edge branch authority.</summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosDiscountLedgerPayloadV1
{
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes, enforced by EnsureCanonicalPayloadSize before any
    /// parsing.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 2 * 1024 * 1024;

    public const int MaximumOrderCount = 2000;

    /// <summary>
    /// Tied to the branch authority's own lifetime, so a ledger can never be valid for longer than
    /// the authority that scopes it.
    /// </summary>
    public static readonly TimeSpan MaximumLifetime = HybridEdgeBranchAuthorityStateV1.MaximumAuthorityLifetime;

    private readonly PosDiscountLedgerScopeV1 scope;

    private readonly string snapshotSyncId;

    private readonly long snapshotVersion;

    private readonly DateTimeOffset capturedAtUtc;

    private readonly DateTimeOffset expiresAtUtc;

    private readonly ImmutableArray<PosDiscountLedgerOrderV1> orders;

    public PosDiscountLedgerPayloadV1(
        PosDiscountLedgerScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosDiscountLedgerOrderV1> orders)
        : this(1, "pos-discount-ledger-v1", scope, snapshotSyncId, snapshotVersion, capturedAtUtc,
            expiresAtUtc, orders)
    {
    }

    /// <summary>
    /// JSON input must carry contractVersion 1 and the exact bundle type string; the properties
    /// then return those same constants, so serialize-then-parse round-trips.
    /// </summary>
    [JsonConstructor]
    public PosDiscountLedgerPayloadV1(
        int contractVersion,
        string bundleType,
        PosDiscountLedgerScopeV1 scope,
        string snapshotSyncId,
        long snapshotVersion,
        DateTimeOffset capturedAtUtc,
        DateTimeOffset expiresAtUtc,
        ImmutableArray<PosDiscountLedgerOrderV1> orders)
    {
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(contractVersion));
        }

        if (!string.Equals(bundleType, "pos-discount-ledger-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("The discount ledger bundle type is invalid.", nameof(bundleType));
        }

        this.scope = scope ?? throw new ArgumentNullException(nameof(scope));
        this.snapshotSyncId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(snapshotSyncId, nameof(snapshotSyncId));
        this.snapshotVersion = PosSignedPaymentContractGuardV1.ValidatePositive(snapshotVersion, nameof(snapshotVersion));
        this.capturedAtUtc = PosDiscountLedgerContractGuardV1.ValidateUtc(capturedAtUtc, nameof(capturedAtUtc));
        this.expiresAtUtc = PosDiscountLedgerContractGuardV1.ValidateUtc(expiresAtUtc, nameof(expiresAtUtc));
        // Expiry must be strictly after capture and no more than MaximumLifetime later; capture
        // 10:00 with expiry 10:00 is rejected, as is any span one tick over the authority
        // lifetime.
        if (ExpiresAtUtc <= CapturedAtUtc || ExpiresAtUtc - CapturedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("The discount ledger capture window is invalid.");
        }

        // Bounds the count at MaximumOrderCount before the uniqueness and discount checks iterate
        // the orders.
        var materialized = PosBundleContractGuardV1.MaterializeBounded(orders, MaximumOrderCount, nameof(orders));
        PosBundleContractGuardV1.EnsureUnique(materialized, order => order.OrderStableSyncId, nameof(orders));
        // An entry applied exactly at CapturedAtUtc is allowed; only strictly later entries are
        // rejected.
        if (materialized.Any(order => order.ManualDiscounts.Any(entry => entry.AppliedAtUtc > CapturedAtUtc)))
        {
            throw new ArgumentException("A manual discount ledger entry cannot postdate the snapshot cut.", nameof(orders));
        }

        // Sorting by ordinal id makes the stored order independent of the caller's input order.
        this.orders = materialized.OrderBy(item => item.OrderStableSyncId, StringComparer.Ordinal).ToImmutableArray();
    }

    public int ContractVersion => 1;

    public string BundleType => "pos-discount-ledger-v1";

    public PosDiscountLedgerScopeV1 Scope => scope;

    public string SnapshotSyncId => snapshotSyncId;

    public long SnapshotVersion => snapshotVersion;

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset CapturedAtUtc => capturedAtUtc;

    [JsonConverter(typeof(CanonicalUtcDateTimeOffsetJsonConverter))]
    public DateTimeOffset ExpiresAtUtc => expiresAtUtc;

    [JsonInclude]
    public ImmutableArray<PosDiscountLedgerOrderV1> Orders => orders;

    public byte[] GetCanonicalJsonUtf8() => Canonicalizer.Serialize(this);

    public string ComputeCanonicalSha256() => Canonicalizer.ComputeSha256(this);
}

/// <summary>Parses and binds one discount ledger to its authority, user, and exact request cut.</summary>
public static class PosDiscountLedgerPayloadV1Validator
{
    public static PosDiscountLedgerPayloadV1 ParseAndValidate(
        ReadOnlyMemory<byte> canonicalUtf8Json,
        int expectedBusinessId,
        string expectedUserId,
        string expectedUserScopeSha256,
        int expectedRoleVersion,
        DateTimeOffset expectedCapturedAtUtc)
    {
        // Runs before parsing so an oversize buffer is rejected with ArgumentOutOfRangeException,
        // not JsonException, and is never deserialized.
        EnsureCanonicalPayloadSize(canonicalUtf8Json.Length);
        var value = PosBundlePayloadParserV1.ParseAndValidate<PosDiscountLedgerPayloadV1>(
            canonicalUtf8Json,
            expectedBusinessId,
            expectedUserScopeSha256,
            expectedRoleVersion,
            item => item.Scope.BusinessId,
            item => item.Scope.UserScopeSha256,
            item => item.Scope.RoleVersion);
        // ArgumentException here, including ArgumentOutOfRangeException, can only come from
        // validating the caller's expected values and is rewrapped as JsonException. The mismatch
        // JsonException thrown inside is not an ArgumentException, so it passes through unchanged.
        try
        {
            var userId = PosSignedPaymentContractGuardV1.ValidateCanonicalSyncId(expectedUserId, nameof(expectedUserId));
            var capturedAt = PosDiscountLedgerContractGuardV1.ValidateUtc(expectedCapturedAtUtc, nameof(expectedCapturedAtUtc));
            // A discount ledger is bound to a user, not a branch, so any BranchId rejects it. User
            // id matching is ordinal, and the capture time must equal the requested cut exactly.
            if (value.Scope.BranchId.HasValue || !string.Equals(value.Scope.UserId, userId, StringComparison.Ordinal)
                || value.CapturedAtUtc != capturedAt)
            {
                throw new JsonException("The discount ledger scope or capture cut does not match.");
            }
        }
        catch (ArgumentException exception)
        {
            throw new JsonException("The expected discount ledger binding is invalid.", exception);
        }

        return value;
    }

    /// <summary>
    /// Negative lengths are rejected too; zero passes this check and is left to the parser.
    /// </summary>
    public static void EnsureCanonicalPayloadSize(int canonicalPayloadBytes)
    {
        if (canonicalPayloadBytes < 0 || canonicalPayloadBytes > PosDiscountLedgerPayloadV1.MaximumCanonicalPayloadBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(canonicalPayloadBytes),
                "The canonical discount ledger payload exceeds its byte bound.");
        }
    }
}
