using System.Security.Cryptography;

using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Canonical contract-v1 envelope for server-gated offline cash-sale creation. The wrapped order payload
/// deliberately remains <c>OrderCreateCommandV1</c>, whose fixed v1 schema cannot transport the portable
/// bundle and permission-lease evidence that this mandatory envelope must retain.
/// </summary>
public sealed record HybridEdgePosOrderCreateCommandV1
{
    /// <summary>Current mandatory contract-v1 envelope version.</summary>
    public const int CurrentContractVersion = 2;

    /// <summary>Deterministic POS runtime version frozen by this command.</summary>
    public const string CurrentEngineVersion = "pos-kernel-v12";

    /// <summary>The only capability authorized by this envelope.</summary>
    public const string OrderOfflineCapabilityId = "order-offline";

    /// <summary>Maximum accepted durable idempotency key length.</summary>
    public const int MaximumIdempotencyKeyLength = 160;

    /// <summary>
    /// Private so that Create is the only entry point; every instance has therefore passed the
    /// range, UTC and normalization rules and needs no revalidation when serialized or hashed.
    /// </summary>
    private HybridEdgePosOrderCreateCommandV1(
        string engineVersion,
        string operationId,
        string idempotencyKey,
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        string permissionLeaseId,
        long fencingEpoch,
        DateTimeOffset createdAtUtc,
        HybridEdgePosOrderBundleGenerationV1 bootstrap,
        HybridEdgePosOrderBundleGenerationV1 catalog,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        // Values are assigned exactly as received from Create; no further normalization happens
        // here, so any new field must be guarded in Create before reaching this constructor.
        EngineVersion = engineVersion;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        BusinessId = businessId;
        NodeId = nodeId;
        DeviceId = deviceId;
        UserId = userId;
        UserScopeSha256 = userScopeSha256;
        RoleVersion = roleVersion;
        PermissionLeaseId = permissionLeaseId;
        FencingEpoch = fencingEpoch;
        CreatedAtUtc = createdAtUtc;
        Bootstrap = bootstrap;
        Catalog = catalog;
        Order = order;
    }

    /// <summary>Mandatory contract-v1 envelope version.</summary>
    public int ContractVersion => CurrentContractVersion;

    /// <summary>Deterministic POS runtime version.</summary>
    public string EngineVersion { get; }

    /// <summary>Startup-generated server/local-node operation identity.</summary>
    public string OperationId { get; }

    /// <summary>Durable retry key scoped to business, node, device, and capability.</summary>
    public string IdempotencyKey { get; }

    /// <summary>Canonical authorized capability.</summary>
    public string CapabilityId => OrderOfflineCapabilityId;

    /// <summary>Mandatory current-business scope.</summary>
    public int BusinessId { get; }


    /// <summary>A contract-v1 cash order is branch-independent and must not relabel offline work.</summary>
    public long? BranchId => null;
    /// <summary>Local durable node identity.</summary>
    public string NodeId { get; }

    /// <summary>Physical device identity; never placed in posted data or bundle metadata.</summary>
    public string DeviceId { get; }

    /// <summary>Stable enabled subject identity.</summary>
    public string UserId { get; }

    /// <summary>Hash of the canonical permission, business, scope, and capability set.</summary>
    public string UserScopeSha256 { get; }

    /// <summary>Enabled role/permission version within that business.</summary>
    public int RoleVersion { get; }

    /// <summary>Server-signed, short-lived permission-lease identifier.</summary>
    public string PermissionLeaseId { get; }

    /// <summary>Authority-bound local fencing epoch; never a wall-clock or client sequence.</summary>
    public long FencingEpoch { get; }

    /// <summary>Explicit UTC timestamp used by the authority between reservation and posted data.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>Generation-locked bootstrap bundle.</summary>
    public HybridEdgePosOrderBundleGenerationV1 Bootstrap { get; }

    /// <summary>Generation-locked dated pricing catalog bundle.</summary>
    public HybridEdgePosOrderBundleGenerationV1 Catalog { get; }

    /// <summary>Complete caller-final generic v1 cash-sale payload.</summary>
    public HybridEdgePosOrderCreateBodyV1 Order { get; }

    /// <summary>
    /// Creates a fully owned immutable envelope. Money and tax remain caller-final values in the wrapped order;
    /// this contract layer does not reprice, round, or reclassify the sale.
    /// </summary>
    public static HybridEdgePosOrderCreateCommandV1 Create(
        string engineVersion,
        string operationId,
        string idempotencyKey,
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        string userScopeSha256,
        int roleVersion,
        string permissionLeaseId,
        long fencingEpoch,
        DateTimeOffset createdAtUtc,
        HybridEdgePosOrderBundleGenerationV1 bootstrap,
        HybridEdgePosOrderBundleGenerationV1 catalog,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        // Zero and negative values are rejected for business scope, role version and fencing epoch
        // alike; the epoch must be a positive authority value, so a zero default cannot slip
        // through as an unset epoch.
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId), "Business scope must be positive.");
        if (roleVersion <= 0) throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");
        if (fencingEpoch <= 0) throw new ArgumentOutOfRangeException(nameof(fencingEpoch), "Fencing epoch must be positive.");
        // Both checks are needed: default is 0001-01-01 at offset zero and would pass the offset
        // test, while a local time with a non-zero offset would be rejected even if it names the
        // same instant, so callers must convert to UTC first.
        if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("Command creation time must be an explicit UTC timestamp.", nameof(createdAtUtc));

        // Null checks run after the scalar checks, so a call with both a bad scalar and a null
        // bundle reports the scalar argument first.
        ArgumentNullException.ThrowIfNull(bootstrap);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(order);

        // Every string is normalized here before storage, so the private constructor only ever
        // sees guarded values and the canonical bytes and hash depend on normalized forms rather
        // than raw caller input.
        return new HybridEdgePosOrderCreateCommandV1(
            HybridEdgePosOrderCommandGuardV1.NormalizeEngineVersion(engineVersion, nameof(engineVersion)),
            HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(operationId, nameof(operationId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            businessId,
            HybridEdgePosOrderCommandGuardV1.NormalizeDurableIdentity(nodeId, nameof(nodeId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeLocalDeviceId(deviceId, nameof(deviceId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeStableId(userId, nameof(userId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeSha256(userScopeSha256, nameof(userScopeSha256)),
            roleVersion,
            HybridEdgePosOrderCommandGuardV1.NormalizeStableId(permissionLeaseId, nameof(permissionLeaseId)),
            fencingEpoch,
            createdAtUtc,
            bootstrap,
            catalog,
            order);
    }

    /// <summary>Returns freshly owned canonical JSON bytes; callers must zero them after use.</summary>
    public byte[] GetCanonicalJsonUtf8() => HybridEdgePosOrderCreateCommandSerializerV1.Serialize(this);

    /// <summary>Computes a byte-exact duplicate-protection hash without exposing identity in text output.</summary>
    public string ComputeCanonicalSha256()
    {
        var canonical = GetCanonicalJsonUtf8();
        // The canonical buffer is zeroed in finally so the identity-bearing bytes are cleared even
        // when hashing throws; only the hex digest leaves this method, so text output never
        // carries the raw identity fields.
        try { return CanonicalJsonV1.ComputeSha256Hex(canonical); }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    /// <summary>Redacts request identity, actor identity, generation identifiers, and order content.</summary>
    public override string ToString()
        => $"{nameof(HybridEdgePosOrderCreateCommandV1)} {{ " +
           $"ContractVersion = {ContractVersion}, " +
           $"CapabilityId = {CapabilityId}, Identity = [REDACTED], " +
           "BundleEvidence = [PROTECTED], Order = [PROTECTED], CanonicalHash = [PROTECTED] }";
}

/// <summary>Generation and payload-integrity evidence for one server-issued catalog bundle.</summary>
/// <remarks>Both values are generation-local opaque evidence. They are unsalted SHA-256, so no high-entropy or
/// otherwise privacy-safe property of raw input is claimed; cross-tenant identifier correlation is not prevented because
/// no tenant identifier salt participates in the transform.</remarks>
public sealed record HybridEdgePosOrderBundleGenerationV1
{
    /// <summary>
    /// Private so that only Create, which normalizes all three values, can build bundle evidence.
    /// </summary>
    private HybridEdgePosOrderBundleGenerationV1(string generationId, string snapshotVersion, string payloadSha256)
    {
        // Generation identifier and payload hash share the SHA-256 format rule, while the snapshot
        // version goes through the version rule instead, so the three fields are not
        // interchangeable.
        GenerationId = generationId;
        SnapshotVersion = snapshotVersion;
        PayloadSha256 = payloadSha256;
    }

    /// <summary>Opaque active generation identifier.</summary>
    public string GenerationId { get; }

    /// <summary>Opaque active snapshot version.</summary>
    public string SnapshotVersion { get; }

    /// <summary>Integrity hash of the exact active payload.</summary>
    public string PayloadSha256 { get; }

    /// <summary>Creates bundle generation evidence.</summary>
    public static HybridEdgePosOrderBundleGenerationV1 Create(
        string generationId,
        string snapshotVersion,
        string payloadSha256)
        => new(
            HybridEdgePosOrderCommandGuardV1.NormalizeSha256(generationId, nameof(generationId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeVersion(snapshotVersion, nameof(snapshotVersion)),
            HybridEdgePosOrderCommandGuardV1.NormalizeSha256(payloadSha256, nameof(payloadSha256)));

    /// <summary>Redacts generation and payload hashes.</summary>
    public override string ToString() =>
        $"{nameof(HybridEdgePosOrderBundleGenerationV1)} {{ GenerationId = [PROTECTED], SnapshotVersion = [PROTECTED], PayloadSha256 = [PROTECTED] }}";
}
