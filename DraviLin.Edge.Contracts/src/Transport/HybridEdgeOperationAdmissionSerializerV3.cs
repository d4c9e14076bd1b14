/*
 * Turns a V3 edge operation admission record into canonical UTF-8 JSON in one of three forms, and
 * parses the signed wire form back only if its bytes are exactly canonical. SerializePayload,
 * SerializeRecord and SerializeWire all go through Serialize, which writes properties in ordinal
 * key order. Parse checks the size, checks the exact property set and order against
 * WireProperties, and reads each field into a core and its parent authority binding. It then
 * rebuilds the record, re-serializes it, and accepts the input only when both byte arrays match.
 * Both sides are limited to 32768 bytes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Canonical fail-closed serializer for the received edge operation admission record.</summary>
internal static class HybridEdgeOperationAdmissionSerializerV3
{
    /// <summary>
    /// Lists every wire property in ordinal (byte) order, which is the same order Serialize emits
    /// in wire mode. RequireExactObject compares both the count and the order, so a new field must
    /// be added here, in Serialize, in Parse and in ToCore at the matching position.
    /// </summary>
    private static readonly string[] WireProperties = ImmutableArray.Create("acceptedAtUtc", "admissionPayloadSha256", "admissionRecordSha256", "admissionSequence", "branchId", "bridgeTokenId", "businessId", "capabilityTokenSha256", "clockEpochId", "cloudBridgeDeviceId", "commandContractVersion", "commandPayloadSha256", "commandSha256", "commandType", "contractVersion", "deterministicResultSha256", "engineVersion", "fencingEpoch", "kernelCanonicalInputSha256", "keyGeneration", "leaseExpiresAtUtc", "leaseIssuedAtUtc", "leaseNotBeforeUtc", "localDeviceId", "nodeId", "offlineLeaseScopeKey", "operationBoundPrintEvidenceSha256", "operationalEnvelopeSha256", "parentBranchAuthorityBranchId", "parentBranchAuthorityBusinessId", "parentBranchAuthorityContractVersion", "parentBranchAuthorityDigestSha256", "parentBranchAuthorityEpoch", "parentBranchAuthorityExpiresAtUtc", "parentBranchAuthorityId", "parentPrincipalLeaseId", "permissionLeaseId", "previousAdmissionRecordSha256", "requiredCapability", "requiredLeasePermission", "requiredPermission", "requiredUserPermissionsSha256", "roleVersion", "signature", "signingKeyId", "userId", "userScopeSha256").ToArray();

    /// <summary>Serializes exactly the unsigned V3 operation admission core.</summary>
    internal static byte[] SerializePayload(HybridEdgeOperationAdmissionCoreV3 core) => Serialize(core, null, null, null);

    /// <summary>Serializes exactly the persisted V3 operation admission record core and signature.</summary>
    internal static byte[] SerializeRecord(HybridEdgeOperationAdmissionCoreV3 core, string admissionPayloadSha256, string signature)
        => Serialize(core, admissionPayloadSha256, signature, null);

    /// <summary>Serializes exactly the signed V3 operation admission wire record.</summary>
    internal static byte[] SerializeWire(HybridEdgeOperationAdmissionV3 admission)
        => Serialize(ToCore(admission), admission.AdmissionPayloadSha256, admission.Signature, admission.AdmissionRecordSha256);

    /// <summary>Parses a bounded V3 operation admission and rejects non-canonical UTF-8/JSON.</summary>
    internal static HybridEdgeOperationAdmissionV3 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // An empty input and anything over 32768 bytes are rejected before any JSON parsing. This
        // is the same limit Serialize enforces on its output, so any wire record it produces
        // passes this check.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > 32768)
        {
            throw new InvalidDataException("The V3 operation admission is empty or oversized.");
        }

        // Parses a private copy so the finally block can wipe it without touching the caller's
        // buffer. expected starts as an empty array, so wiping it is harmless when serialization
        // never runs.
        var candidate = canonicalJsonUtf8.ToArray();
        var expected = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(candidate);
            var root = document.RootElement;
            // Checks the object shape before any GetProperty call, so the lookups below never
            // miss. A duplicated or reordered key fails here because the name sequence no longer
            // matches.
            RequireExactObject(root, WireProperties);
            // A contractVersion other than 3 is rejected. A non-number or fractional value makes
            // GetInt32 throw, and that exception is wrapped below.
            if (root.GetProperty("contractVersion").GetInt32() != 3) throw new InvalidDataException("The V3 operation admission contract is invalid.");
            var businessId = root.GetProperty("businessId").GetInt32();
            var branchId = OptionalInt64(root, "branchId");
            // The parent binding's arguments are read in constructor order: business, branch,
            // authority id, epoch, digest, contract version, expiry. This differs from the
            // alphabetical wire order.
            var parent = new HybridEdgeOfflineCapabilityParentAuthorityBindingV2(
                root.GetProperty("parentBranchAuthorityBusinessId").GetInt32(),
                OptionalInt32(root, "parentBranchAuthorityBranchId"),
                RequiredGuid(root, "parentBranchAuthorityId"),
                root.GetProperty("parentBranchAuthorityEpoch").GetInt64(),
                RequiredString(root, "parentBranchAuthorityDigestSha256"),
                root.GetProperty("parentBranchAuthorityContractVersion").GetInt32(),
                ReadTimestamp(root, "parentBranchAuthorityExpiresAtUtc"));
            // The argument order must match ToCore exactly. Swapping two arguments of the same
            // type, such as two hash strings, would still compile but would change the round-trip
            // result.
            var core = new HybridEdgeOperationAdmissionCoreV3(
                ReadTimestamp(root, "acceptedAtUtc"), RequiredString(root, "clockEpochId"), root.GetProperty("keyGeneration").GetInt64(), root.GetProperty("admissionSequence").GetInt64(), RequiredString(root, "previousAdmissionRecordSha256"),
                RequiredString(root, "commandSha256"), RequiredString(root, "commandPayloadSha256"), RequiredString(root, "kernelCanonicalInputSha256"), RequiredString(root, "deterministicResultSha256"), RequiredString(root, "operationBoundPrintEvidenceSha256"), RequiredString(root, "operationalEnvelopeSha256"),
                businessId, branchId, RequiredString(root, "nodeId"), RequiredString(root, "localDeviceId"), RequiredGuid(root, "cloudBridgeDeviceId"), RequiredGuid(root, "bridgeTokenId"), RequiredGuid(root, "userId"), RequiredString(root, "userScopeSha256"), root.GetProperty("roleVersion").GetInt32(),
                RequiredString(root, "offlineLeaseScopeKey"), RequiredString(root, "requiredCapability"), RequiredString(root, "requiredPermission"), RequiredString(root, "requiredLeasePermission"), RequiredString(root, "requiredUserPermissionsSha256"),
                RequiredGuid(root, "permissionLeaseId"), RequiredString(root, "capabilityTokenSha256"), RequiredGuid(root, "parentPrincipalLeaseId"), parent, ReadTimestamp(root, "leaseIssuedAtUtc"), ReadTimestamp(root, "leaseNotBeforeUtc"), ReadTimestamp(root, "leaseExpiresAtUtc"), root.GetProperty("fencingEpoch").GetInt64(), RequiredString(root, "engineVersion"), RequiredString(root, "commandType"), root.GetProperty("commandContractVersion").GetInt32(), RequiredString(root, "signingKeyId"));

            // The signature, payload hash and record hash are only carried through here. Nothing
            // in this method verifies them against the core.
            var parsed = HybridEdgeOperationAdmissionV3.CreateParsed(core, RequiredString(root, "admissionPayloadSha256"), RequiredString(root, "signature"), RequiredString(root, "admissionRecordSha256"));
            // Re-emits the parsed record with the writer's default escaping, number formatting and
            // lowercase "D" Guids. Input that differs in whitespace, escaping, number spelling,
            // key order or Guid case yields different bytes.
            expected = SerializeWire(parsed);
            // FixedTimeEquals returns false when the lengths differ, so an input with one extra
            // space fails just like a changed character.
            if (!CryptographicOperations.FixedTimeEquals(candidate, expected)) throw new InvalidDataException("The V3 operation admission is not canonical.");
            return parsed;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException)
        {
            // Library failures are rethrown as a single InvalidDataException with the cause
            // attached. These include malformed JSON, wrong value kinds, integer overflow and bad
            // Guid text.
            throw new InvalidDataException("The V3 operation admission is invalid.", exception);
        }
        finally
        {
            // Wipes both buffers whether parsing succeeds or fails. The returned record does not
            // depend on them.
            CryptographicOperations.ZeroMemory(candidate);
            CryptographicOperations.ZeroMemory(expected);
        }
    }

    /// <summary>
    /// A non-null admissionPayloadSha256 selects signed output, and a non-null
    /// admissionRecordSha256 selects persisted output. Only three combinations are accepted: none
    /// (payload), hash plus signature (record), and all three (wire).
    /// </summary>
    private static byte[] Serialize(HybridEdgeOperationAdmissionCoreV3 value, string? admissionPayloadSha256, string? signature, string? admissionRecordSha256)
    {
        var signed = admissionPayloadSha256 is not null;
        var persisted = admissionRecordSha256 is not null;
        // Rejects a hash without a signature, a signature without a hash, and a record hash on
        // unsigned output.
        if (signed != (signature is not null) || (persisted && !signed)) throw new ArgumentException("The V3 operation admission serialization mode is invalid.");
        using var stream = new MemoryStream();
        // The using block disposes the writer, which flushes its buffered output before
        // stream.ToArray runs. Reading the stream inside the block could return incomplete JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("acceptedAtUtc", CanonicalUtcTimestampV1.Format(value.AcceptedAtUtc));
            // Mode-dependent keys are written at their sorted positions, so every form stays in
            // ordinal key order. The payload form simply leaves these three keys out.
            if (signed) writer.WriteString("admissionPayloadSha256", admissionPayloadSha256!);
            if (persisted) writer.WriteString("admissionRecordSha256", admissionRecordSha256!);
            writer.WriteNumber("admissionSequence", value.AdmissionSequence);
            // A missing branch is written as an explicit null rather than being omitted. This
            // keeps the wire shape fixed for RequireExactObject.
            WriteNullableInt64(writer, "branchId", value.BranchId);
            writer.WriteString("bridgeTokenId", value.BridgeTokenId);
            writer.WriteNumber("businessId", value.BusinessId);
            writer.WriteString("capabilityTokenSha256", value.CapabilityTokenSha256);
            writer.WriteString("clockEpochId", value.ClockEpochId);
            writer.WriteString("cloudBridgeDeviceId", value.CloudBridgeDeviceId);
            writer.WriteNumber("commandContractVersion", value.CommandContractVersion);
            writer.WriteString("commandPayloadSha256", value.CommandPayloadSha256);
            writer.WriteString("commandSha256", value.CommandSha256);
            writer.WriteString("commandType", value.CommandType);
            // The contract version is written as the constant 3, not taken from the core.
            writer.WriteNumber("contractVersion", 3);
            writer.WriteString("deterministicResultSha256", value.DeterministicResultSha256);
            writer.WriteString("engineVersion", value.EngineVersion);
            writer.WriteNumber("fencingEpoch", value.FencingEpoch);
            writer.WriteString("kernelCanonicalInputSha256", value.KernelCanonicalInputSha256);
            writer.WriteNumber("keyGeneration", value.KeyGeneration);
            writer.WriteString("leaseExpiresAtUtc", CanonicalUtcTimestampV1.Format(value.LeaseExpiresAtUtc));
            writer.WriteString("leaseIssuedAtUtc", CanonicalUtcTimestampV1.Format(value.LeaseIssuedAtUtc));
            writer.WriteString("leaseNotBeforeUtc", CanonicalUtcTimestampV1.Format(value.LeaseNotBeforeUtc));
            writer.WriteString("localDeviceId", value.LocalDeviceId);
            writer.WriteString("nodeId", value.NodeId);
            writer.WriteString("offlineLeaseScopeKey", value.OfflineLeaseScopeKey);
            writer.WriteString("operationBoundPrintEvidenceSha256", value.OperationBoundPrintEvidenceSha256);
            writer.WriteString("operationalEnvelopeSha256", value.OperationalEnvelopeSha256);
            // The parent authority fields share the parentBranchAuthority prefix, so their
            // suffixes set the order: BranchId, BusinessId, ContractVersion, DigestSha256, Epoch,
            // ExpiresAtUtc, Id.
            WriteNullableInt32(writer, "parentBranchAuthorityBranchId", value.ParentBranchAuthority.BranchId);
            writer.WriteNumber("parentBranchAuthorityBusinessId", value.ParentBranchAuthority.BusinessId);
            writer.WriteNumber("parentBranchAuthorityContractVersion", value.ParentBranchAuthority.AuthorityContractVersion);
            writer.WriteString("parentBranchAuthorityDigestSha256", value.ParentBranchAuthority.AuthorityDigestSha256);
            writer.WriteNumber("parentBranchAuthorityEpoch", value.ParentBranchAuthority.AuthorityEpoch);
            writer.WriteString("parentBranchAuthorityExpiresAtUtc", CanonicalUtcTimestampV1.Format(value.ParentBranchAuthority.ExpiresAtUtc));
            writer.WriteString("parentBranchAuthorityId", value.ParentBranchAuthority.AuthorityId);
            writer.WriteString("parentPrincipalLeaseId", value.ParentPrincipalLeaseId);
            writer.WriteString("permissionLeaseId", value.PermissionLeaseId);
            writer.WriteString("previousAdmissionRecordSha256", value.PreviousAdmissionRecordSha256);
            writer.WriteString("requiredCapability", value.RequiredCapability);
            writer.WriteString("requiredLeasePermission", value.RequiredLeasePermission);
            writer.WriteString("requiredPermission", value.RequiredPermission);
            writer.WriteString("requiredUserPermissionsSha256", value.RequiredUserPermissionsSha256);
            writer.WriteNumber("roleVersion", value.RoleVersion);
            // The signature sits between roleVersion and signingKeyId because "signature" sorts
            // before "signingKeyId" by ordinal comparison.
            if (signed) writer.WriteString("signature", signature!);
            writer.WriteString("signingKeyId", value.SigningKeyId);
            writer.WriteString("userId", value.UserId);
            writer.WriteString("userScopeSha256", value.UserScopeSha256);
            writer.WriteEndObject();
        }

        // Oversized output is wiped before the exception is thrown, so the rejected bytes are not
        // left in the returned array.
        var bytes = stream.ToArray();
        if (bytes.Length > 32768)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("The V3 operation admission exceeds its size limit.");
        }
        return bytes;
    }

    /// <summary>
    /// Copies a full admission back into a core, using the same positional order as the constructor
    /// call in Parse. SerializeWire uses it to reproduce exactly the fields the parser read.
    /// </summary>
    private static HybridEdgeOperationAdmissionCoreV3 ToCore(HybridEdgeOperationAdmissionV3 admission) => new(
        admission.AcceptedAtUtc, admission.ClockEpochId, admission.KeyGeneration, admission.AdmissionSequence, admission.PreviousAdmissionRecordSha256,
        admission.CommandSha256, admission.CommandPayloadSha256, admission.KernelCanonicalInputSha256, admission.DeterministicResultSha256, admission.OperationBoundPrintEvidenceSha256, admission.OperationalEnvelopeSha256,
        admission.BusinessId, admission.BranchId, admission.NodeId, admission.LocalDeviceId, admission.CloudBridgeDeviceId, admission.BridgeTokenId, admission.UserId, admission.UserScopeSha256, admission.RoleVersion,
        admission.OfflineLeaseScopeKey, admission.RequiredCapability, admission.RequiredPermission, admission.RequiredLeasePermission, admission.RequiredUserPermissionsSha256,
        admission.PermissionLeaseId, admission.CapabilityTokenSha256, admission.ParentPrincipalLeaseId, admission.ParentBranchAuthority, admission.LeaseIssuedAtUtc, admission.LeaseNotBeforeUtc, admission.LeaseExpiresAtUtc, admission.FencingEpoch, admission.EngineVersion, admission.CommandType, admission.CommandContractVersion, admission.SigningKeyId);

    /// <summary>
    /// The value must first be a JSON string. CanonicalUtcTimestampV1.TryParse then decides whether
    /// it is a valid timestamp, and the round-trip comparison in Parse still rejects any
    /// non-canonical spelling it accepted.
    /// </summary>
    private static DateTimeOffset ReadTimestamp(JsonElement owner, string name)
    {
        if (!CanonicalUtcTimestampV1.TryParse(RequiredString(owner, name), out var value)) throw new InvalidDataException("The V3 operation admission timestamp is invalid.");
        return value;
    }

    /// <summary>
    /// The string goes through the transport guard's UUID check and is then parsed strictly as the
    /// hyphenated 36-character "D" format. For example, a value in braces fails ParseExact with a
    /// FormatException, which Parse wraps.
    /// </summary>
    private static Guid RequiredGuid(JsonElement owner, string name)
    {
        var value = RequiredString(owner, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    /// <summary>
    /// A JSON null, number or boolean is rejected with an error naming the member. For a string
    /// kind, GetString returns a value, so the pattern match succeeds.
    /// </summary>
    private static string RequiredString(JsonElement owner, string name)
    {
        var property = owner.GetProperty(name);
        return property.ValueKind == JsonValueKind.String && property.GetString() is { } value ? value : throw new InvalidDataException($"The V3 operation admission '{name}' member is invalid.");
    }

    /// <summary>
    /// JSON null maps to no value. A number with a fractional part or outside the long range, such
    /// as 1.5, fails TryGetInt64 and is rejected.
    /// </summary>
    private static long? OptionalInt64(JsonElement owner, string name)
    {
        var property = owner.GetProperty(name);
        if (property.ValueKind == JsonValueKind.Null) return null;
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt64(out var value) ? value : throw new InvalidDataException($"The V3 operation admission '{name}' member is invalid.");
    }

    /// <summary>
    /// Same as OptionalInt64 but for the int range. For example, 2147483648 fails TryGetInt32 and
    /// is rejected instead of being wrapped around.
    /// </summary>
    private static int? OptionalInt32(JsonElement owner, string name)
    {
        var property = owner.GetProperty(name);
        if (property.ValueKind == JsonValueKind.Null) return null;
        return property.ValueKind == JsonValueKind.Number && property.TryGetInt32(out var value) ? value : throw new InvalidDataException($"The V3 operation admission '{name}' member is invalid.");
    }

    /// <summary>
    /// Writes null explicitly for a missing value, so the key is always present in the output.
    /// </summary>
    private static void WriteNullableInt64(Utf8JsonWriter writer, string propertyName, long? value)
    {
        if (value is { } integer) writer.WriteNumber(propertyName, integer);
        else writer.WriteNull(propertyName);
    }

    private static void WriteNullableInt32(Utf8JsonWriter writer, string propertyName, int? value)
    {
        if (value is { } integer) writer.WriteNumber(propertyName, integer);
        else writer.WriteNull(propertyName);
    }

    /// <summary>
    /// Enumerates keys in document order, including any duplicates, and requires an ordinal match
    /// with the expected list. One extra, missing, renamed or reordered key fails the check.
    /// </summary>
    private static void RequireExactObject(JsonElement value, IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The V3 operation admission object is invalid.");
        var properties = value.EnumerateObject().Select(property => property.Name).ToArray();
        if (properties.Length != expected.Count || !properties.SequenceEqual(expected, StringComparer.Ordinal)) throw new InvalidDataException("The V3 operation admission shape is invalid.");
    }
}
