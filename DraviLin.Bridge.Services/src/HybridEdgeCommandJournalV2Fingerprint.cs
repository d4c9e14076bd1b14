/*
 * Computes a SHA-256 fingerprint of a journaled command request by writing a fixed sequence of
 * JSON properties, drawn from the command, its kernel evidence, the payload hash, the offline
 * lease binding and the branch authority binding, into memory and hashing the UTF-8 bytes. The
 * result is a lowercase hex string, so equal inputs always give equal text. The domain string and
 * version number are the first two properties, so the same fields under another schema hash
 * differently. The serialized buffer is zeroed after hashing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandJournalV2Fingerprint
{
    private const int FingerprintVersion = 3;
    private const string FingerprintDomain = "DraviLin.HybridEdge.CommandJournalRequest.v3";

    internal static string Compute(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        string commandPayloadSha256,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandBranchAuthorityBindingV1 branchAuthority)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(branchAuthority);
        // The writer sits in its own using block and is flushed at the end of it, so every
        // buffered byte reaches the stream before ToArray reads it.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Properties are written in code order, and the hash covers the exact bytes, so
            // reordering, renaming, adding or dropping a property makes the same request hash
            // differently.
            writer.WriteStartObject();
            writer.WriteString("fingerprintDomain", FingerprintDomain);
            writer.WriteNumber("fingerprintVersion", FingerprintVersion);
            writer.WriteString("operationId", command.OperationId);
            writer.WriteString("idempotencyKey", command.IdempotencyKey);
            writer.WriteString("commandType", command.CommandType);
            writer.WriteNumber("commandContractVersion", command.CommandContractVersion);
            writer.WriteString("engineVersion", command.EngineVersion);
            writer.WriteString("aggregateType", command.AggregateType);
            writer.WriteString("aggregateId", command.AggregateId);
            writer.WriteNumber("expectedAggregateVersion", command.ExpectedAggregateVersion.Value);
            writer.WriteNumber("businessId", command.BusinessId);
            // branchId is always written as JSON null; branch identity enters the hash only
            // through the authority epoch and digest written further down.
            writer.WriteNull("branchId");
            writer.WriteString("nodeId", command.NodeId);
            writer.WriteString("deviceId", command.DeviceId);
            writer.WriteString("userId", command.UserId);
            writer.WriteString("userScopeSha256", command.UserScopeSha256);
            writer.WriteNumber("roleVersion", command.RoleVersion);
            // Timestamps go through FormatTimestamp, so one instant given with different offsets
            // yields the same text and the same hash.
            writer.WriteString("createdAtUtc", FormatTimestamp(command.CreatedAtUtc));
            writer.WriteString("requiredCapability", command.RequiredCapability);
            writer.WriteString("requiredPermission", command.RequiredPermission);
            writer.WriteString("permissionLeaseId", command.PermissionLeaseId);
            writer.WriteNumber("fencingEpoch", command.FencingEpoch);
            writer.WriteNumber("branchAuthorityEpoch", branchAuthority.AuthorityEpoch);
            writer.WriteString("branchAuthorityDigestSha256", branchAuthority.AuthorityDigestSha256);
            writer.WriteString("leaseId", offlineLeaseBinding.LeaseId);
            writer.WriteString("capabilityTokenSha256", offlineLeaseBinding.CapabilityTokenSha256);
            // The "D" format writes each Guid as 36 characters of lowercase hex with hyphens, so
            // its text does not vary between calls.
            writer.WriteString("cloudBridgeDeviceId", offlineLeaseBinding.CloudBridgeDeviceId.ToString("D"));
            writer.WriteString("bridgeTokenId", offlineLeaseBinding.BridgeTokenId.ToString("D"));
            writer.WriteString("parentPrincipalLeaseId", offlineLeaseBinding.ParentPrincipalLeaseId.ToString("D"));
            // Permissions are written in the order they enumerate, unsorted, so the same set in a
            // different order gives a different fingerprint.
            writer.WriteStartArray("requiredUserPermissions");
            foreach (var permission in offlineLeaseBinding.RequiredUserPermissions)
            {
                writer.WriteStringValue(permission);
            }
            writer.WriteEndArray();
            writer.WriteString("requiredUserPermissionsSha256", offlineLeaseBinding.RequiredUserPermissionsSha256);
            writer.WriteString("commandPayloadSha256", commandPayloadSha256);
            writer.WriteString("kernelCanonicalInputHash", kernelEvidence.KernelCanonicalInputHash);
            writer.WriteString("deterministicResultHash", kernelEvidence.DeterministicResultHash);
            writer.WriteStartArray("bundlePins");
            // Pins likewise keep their enumeration order, and each pin becomes one nested object.
            foreach (var pin in command.BundlePins)
            {
                WritePin(writer, pin);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            writer.Flush();
        }
        var bytes = stream.ToArray();
        try
        {
            // SHA-256 gives 32 bytes, which hex-encode to 64 characters; they are lowercased
            // because Convert.ToHexString returns uppercase.
            return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        }
        finally
        {
            // Runs in finally, so the serialized copy is cleared even if hashing throws.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Writes one bundle pin as an object in a fixed property order, with branchId always null as
    /// in the outer object.
    /// </summary>
    private static void WritePin(Utf8JsonWriter writer, HybridEdgeCommandDispatchBundlePinV2 pin)
    {
        writer.WriteStartObject();
        writer.WriteString("bundleType", pin.BundleType);
        writer.WriteNumber("businessId", pin.BusinessId);
        writer.WriteNull("branchId");
        writer.WriteString("userScopeSha256", pin.UserScopeSha256);
        writer.WriteNumber("roleVersion", pin.RoleVersion);
        writer.WriteString("nodeId", pin.NodeId);
        writer.WriteString("deviceId", pin.DeviceId);
        writer.WriteString("generationId", pin.GenerationId);
        writer.WriteString("snapshotVersion", pin.SnapshotVersion);
        writer.WriteString("payloadSha256", pin.PayloadSha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Converts to UTC first, then writes seven fractional digits, which is full tick precision,
    /// with a literal Z and the invariant culture, so the text does not depend on the offset or the
    /// machine locale.
    /// </summary>
    internal static string FormatTimestamp(DateTimeOffset value)
        => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'", System.Globalization.CultureInfo.InvariantCulture);
}
