/*
 * Builds, validates, serializes and parses a descriptor of a Cloud-side reconciliation snapshot
 * that proposes a new bridge authority epoch. The constructor is the single validation gate: it
 * sorts the bundles, checks epochs, time window and counts, and normalizes identity and digest
 * strings through helpers on HybridEdgeBranchReconciliationBundleGenerationV1.
 * GetCanonicalJsonUtf8 writes one fixed byte layout, which ComputeCanonicalSha256 hashes. Parse
 * rebuilds the descriptor through the constructor, then re-serializes it and accepts the input
 * only if it matches those bytes exactly.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 : IEquatable<HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1>
{
    /// <summary>
    /// Written into every canonical document; Parse rejects any other value before building the
    /// descriptor.
    /// </summary>
    public const int ContractVersion = 1;
    /// <summary>
    /// 128 KiB, or 131072 bytes; Parse checks this before any JSON work, so oversized input is
    /// never parsed.
    /// </summary>
    public const int MaximumCanonicalBytes = 128 * 1024;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// The complete set of top-level names Parse passes to RequireExactProperties; it has to stay
    /// in step with the properties GetCanonicalJsonUtf8 writes.
    /// </summary>
    private static readonly string[] DescriptorProperties =
    [
        "branchId", "bridgeDeviceId", "businessId", "bundles", "canonicalWatermark",
        "cloudAppliedJournalHighWater", "cloudAuthorityChangedAtUtc", "cloudAuthorityEpoch",
        "cloudAuthorityStateDigestSha256", "cloudPendingDispatchCount", "contractVersion",
        "expiresAtUtc", "issuedAtUtc", "nodeId", "localDeviceId", "proposedBridgeAuthorityEpoch",
        "roleVersion", "snapshotId", "sourceBridgeAuthorityEpoch", "sourceBridgeStateDigestSha256",
        "userScopeSha256"
    ];

    public HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1(
        Guid snapshotId,
        int businessId,
        int? branchId,
        string nodeId,
        Guid bridgeDeviceId,
        string localDeviceId,
        string userScopeSha256,
        int roleVersion,
        long sourceBridgeAuthorityEpoch,
        string sourceBridgeStateDigestSha256,
        long cloudAuthorityEpoch,
        string cloudAuthorityStateDigestSha256,
        DateTimeOffset cloudAuthorityChangedAtUtc,
        long proposedBridgeAuthorityEpoch,
        long cloudAppliedJournalHighWater,
        int cloudPendingDispatchCount,
        string canonicalWatermark,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        IEnumerable<HybridEdgeBranchReconciliationBundleGenerationV1> bundles)
    {
        ArgumentNullException.ThrowIfNull(bundles);
        // Bundles are sorted by ordinal BundleType before validation, so the stored order and the
        // canonical bytes do not depend on the caller's order.
        var orderedBundles = bundles.OrderBy(static value => value.BundleType, StringComparer.Ordinal).ToImmutableArray();
        // Epochs must rise strictly: with a source epoch of 5, the Cloud epoch must be at least 6
        // and the proposed epoch at least 7. The proposed epoch is also capped at 2^53 − 1, the
        // largest integer a double holds exactly. The pending dispatch count must be exactly zero,
        // the time window is capped at MaximumLifetime, and 1 to 32 bundles are allowed.
        var invalid = snapshotId == Guid.Empty || businessId <= 0 || branchId is <= 0 ||
            bridgeDeviceId == Guid.Empty || roleVersion <= 0 ||
            sourceBridgeAuthorityEpoch <= 0 || cloudAuthorityEpoch <= sourceBridgeAuthorityEpoch ||
            proposedBridgeAuthorityEpoch <= cloudAuthorityEpoch || proposedBridgeAuthorityEpoch > 9_007_199_254_740_991L ||
            cloudAppliedJournalHighWater < 0 || cloudPendingDispatchCount != 0 ||
            !HybridEdgeBranchReconciliationBundleGenerationV1.IsStrictUtc(cloudAuthorityChangedAtUtc) ||
            !HybridEdgeBranchReconciliationBundleGenerationV1.IsStrictUtc(issuedAtUtc) ||
            !HybridEdgeBranchReconciliationBundleGenerationV1.IsStrictUtc(expiresAtUtc) ||
            cloudAuthorityChangedAtUtc > issuedAtUtc || expiresAtUtc <= issuedAtUtc ||
            expiresAtUtc - issuedAtUtc > MaximumLifetime || orderedBundles.Length is < 1 or > 32;
        // Because the bundles are already sorted, any duplicate BundleType makes the distinct
        // count smaller than the length, and the descriptor is rejected.
        if (invalid || orderedBundles.Select(static value => value.BundleType).Distinct(StringComparer.Ordinal).Count() != orderedBundles.Length)
        {
            // A single generic message covers every failed rule, so the caller cannot tell which
            // check failed.
            throw new ArgumentException("The reconciliation Cloud snapshot descriptor is invalid.");
        }
        SnapshotId = snapshotId;
        BusinessId = businessId;
        BranchId = branchId;
        // Identity and digest strings go through helper calls whose results are stored, so the
        // stored values are whatever those helpers return for the given limit (128 here, 256 for
        // the watermark).
        NodeId = HybridEdgeBranchReconciliationBundleGenerationV1.RequireIdentity(nodeId, 128, nameof(nodeId));
        BridgeDeviceId = bridgeDeviceId;
        LocalDeviceId = HybridEdgeBranchReconciliationBundleGenerationV1.RequireIdentity(localDeviceId, 128, nameof(localDeviceId));
        UserScopeSha256 = HybridEdgeBranchReconciliationBundleGenerationV1.RequireSha(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
        SourceBridgeAuthorityEpoch = sourceBridgeAuthorityEpoch;
        SourceBridgeStateDigestSha256 = HybridEdgeBranchReconciliationBundleGenerationV1.RequireSha(sourceBridgeStateDigestSha256, nameof(sourceBridgeStateDigestSha256));
        CloudAuthorityEpoch = cloudAuthorityEpoch;
        CloudAuthorityStateDigestSha256 = HybridEdgeBranchReconciliationBundleGenerationV1.RequireSha(cloudAuthorityStateDigestSha256, nameof(cloudAuthorityStateDigestSha256));
        CloudAuthorityChangedAtUtc = cloudAuthorityChangedAtUtc;
        ProposedBridgeAuthorityEpoch = proposedBridgeAuthorityEpoch;
        CloudAppliedJournalHighWater = cloudAppliedJournalHighWater;
        CloudPendingDispatchCount = cloudPendingDispatchCount;
        CanonicalWatermark = HybridEdgeBranchReconciliationBundleGenerationV1.RequireIdentity(canonicalWatermark, 256, nameof(canonicalWatermark));
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
        Bundles = orderedBundles;
    }

    public Guid SnapshotId { get; }
    public int BusinessId { get; }
    public int? BranchId { get; }
    public string NodeId { get; }
    public Guid BridgeDeviceId { get; }
    public string LocalDeviceId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
    public long SourceBridgeAuthorityEpoch { get; }
    public string SourceBridgeStateDigestSha256 { get; }
    public long CloudAuthorityEpoch { get; }
    public string CloudAuthorityStateDigestSha256 { get; }
    public DateTimeOffset CloudAuthorityChangedAtUtc { get; }
    public long ProposedBridgeAuthorityEpoch { get; }
    public long CloudAppliedJournalHighWater { get; }
    public int CloudPendingDispatchCount { get; }
    public string CanonicalWatermark { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    public ImmutableArray<HybridEdgeBranchReconciliationBundleGenerationV1> Bundles { get; }

    /// <summary>Revalidates issuance and expiry at the given strict UTC instant.</summary>
    public bool IsCurrentAt(DateTimeOffset value) => HybridEdgeBranchReconciliationBundleGenerationV1.IsStrictUtc(value) &&
        IssuedAtUtc <= value && value < ExpiresAtUtc;

    /// <summary>
    /// The exact order of these writes defines the canonical byte form. Parse compares against it,
    /// and ComputeCanonicalSha256 hashes it. Reordering, renaming or reformatting any property
    /// changes every hash and makes previously valid documents fail Parse.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        // A missing branch is written as an explicit JSON null rather than left out, so the
        // property set stays fixed.
        if (BranchId is null) writer.WriteNull("branchId"); else writer.WriteNumber("branchId", BranchId.Value);
        writer.WriteString("bridgeDeviceId", BridgeDeviceId);
        writer.WriteNumber("businessId", BusinessId);
        writer.WriteStartArray("bundles");
        // Each bundle writes itself into the shared writer in the sorted order set by the
        // constructor.
        foreach (var bundle in Bundles) bundle.WriteCanonical(writer);
        writer.WriteEndArray();
        writer.WriteNumber("cloudAppliedJournalHighWater", CloudAppliedJournalHighWater);
        writer.WriteString("cloudAuthorityChangedAtUtc", CanonicalUtcTimestampV1.Format(CloudAuthorityChangedAtUtc));
        writer.WriteNumber("cloudAuthorityEpoch", CloudAuthorityEpoch);
        writer.WriteString("cloudAuthorityStateDigestSha256", CloudAuthorityStateDigestSha256);
        writer.WriteNumber("cloudPendingDispatchCount", CloudPendingDispatchCount);
        writer.WriteString("canonicalWatermark", CanonicalWatermark);
        writer.WriteNumber("contractVersion", ContractVersion);
        writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
        writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
        writer.WriteString("localDeviceId", LocalDeviceId);
        writer.WriteString("nodeId", NodeId);
        writer.WriteNumber("proposedBridgeAuthorityEpoch", ProposedBridgeAuthorityEpoch);
        writer.WriteNumber("roleVersion", RoleVersion);
        writer.WriteString("snapshotId", SnapshotId);
        writer.WriteNumber("sourceBridgeAuthorityEpoch", SourceBridgeAuthorityEpoch);
        writer.WriteString("sourceBridgeStateDigestSha256", SourceBridgeStateDigestSha256);
        writer.WriteString("userScopeSha256", UserScopeSha256);
        writer.WriteEndObject();
        // ToArray runs before the writer is disposed, so the writer must be flushed first or
        // buffered bytes would be missing from the result.
        writer.Flush();
        return stream.ToArray();
    }

    /// <summary>
    /// Returns 64 lowercase hex characters of the SHA-256 over the canonical bytes. The temporary
    /// buffer is zeroed in the finally block even if hashing throws.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var canonical = GetCanonicalJsonUtf8();
        try { return Convert.ToHexStringLower(SHA256.HashData(canonical)); }
        finally { CryptographicOperations.ZeroMemory(canonical); }
    }

    public static HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1 Parse(ReadOnlySpan<byte> canonical)
    {
        if (canonical.IsEmpty || canonical.Length > MaximumCanonicalBytes) throw new InvalidDataException("The reconciliation snapshot is empty or oversized.");
        try
        {
            // The span is copied into an array for JsonDocument. Malformed JSON surfaces as a
            // JsonException and is wrapped below.
            using var document = JsonDocument.Parse(canonical.ToArray());
            var root = document.RootElement;
            HybridEdgeBranchReconciliationBundleGenerationV1.RequireExactProperties(root, DescriptorProperties);
            // A non-numeric version throws InvalidOperationException from GetInt32, which the
            // catch filter turns into InvalidDataException.
            if (root.GetProperty("contractVersion").GetInt32() != ContractVersion ||
                root.GetProperty("bundles").ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The reconciliation snapshot contract is invalid.");
            }
            // All semantic rules are enforced by calling the constructor, so parsing and direct
            // construction accept exactly the same values.
            var value = new HybridEdgeBranchReconciliationCloudSnapshotDescriptorV1(
                Guid.ParseExact(Required(root, "snapshotId"), "D"),
                root.GetProperty("businessId").GetInt32(),
                root.GetProperty("branchId").ValueKind == JsonValueKind.Null ? null : root.GetProperty("branchId").GetInt32(),
                Required(root, "nodeId"),
                Guid.ParseExact(Required(root, "bridgeDeviceId"), "D"),
                Required(root, "localDeviceId"),
                Required(root, "userScopeSha256"),
                root.GetProperty("roleVersion").GetInt32(),
                root.GetProperty("sourceBridgeAuthorityEpoch").GetInt64(),
                Required(root, "sourceBridgeStateDigestSha256"),
                root.GetProperty("cloudAuthorityEpoch").GetInt64(),
                Required(root, "cloudAuthorityStateDigestSha256"),
                Timestamp(root, "cloudAuthorityChangedAtUtc"),
                root.GetProperty("proposedBridgeAuthorityEpoch").GetInt64(),
                root.GetProperty("cloudAppliedJournalHighWater").GetInt64(),
                root.GetProperty("cloudPendingDispatchCount").GetInt32(),
                Required(root, "canonicalWatermark"),
                Timestamp(root, "issuedAtUtc"),
                Timestamp(root, "expiresAtUtc"),
                root.GetProperty("bundles").EnumerateArray().Select(HybridEdgeBranchReconciliationBundleGenerationV1.Parse));
            // Re-serializing and comparing byte for byte rejects anything that parses to the same
            // values but is encoded differently, such as extra whitespace, another property order
            // or another number spelling. FixedTimeEquals also returns false when the lengths
            // differ.
            var expected = value.GetCanonicalJsonUtf8();
            try { if (!CryptographicOperations.FixedTimeEquals(canonical, expected)) throw new InvalidDataException("The reconciliation snapshot is not canonical."); }
            finally { CryptographicOperations.ZeroMemory(expected); }
            return value;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException("The reconciliation snapshot is invalid.", exception);
        }
    }

    /// <summary>
    /// Thin delegates that keep the long constructor argument list readable; all string and
    /// timestamp checks live in the bundle type's helpers.
    /// </summary>
    private static string Required(JsonElement root, string name) =>
        HybridEdgeBranchReconciliationBundleGenerationV1.RequiredString(root, name);

    private static DateTimeOffset Timestamp(JsonElement root, string name) =>
        HybridEdgeBranchReconciliationBundleGenerationV1.RequiredTimestamp(root, name);
}
