/*
 * Builds and checks the byte-exact inputs for authorizing a v3 operation-admission key rotation
 * with the current key. A drain fence is a list of per-device last issued sequences ordered by
 * LocalDeviceId. It is validated, written as compact JSON and hashed under its own domain. The
 * authorization payload embeds that hash with the scope, request id and key generations, and is
 * hashed under a second domain. SignAuthorization and VerifyAuthorization both recompute the
 * payload hash from their arguments, so signer and verifier must pass identical fields and
 * entries. Parsing accepts a drain fence only if re-serializing it reproduces the input bytes
 * exactly.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Canonical drain-fence and current-key authorization helpers for v3 rotation.</summary>
public static class HybridEdgeOperationAdmissionKeyRotationProtocolV3
{
    /// <summary>
    /// Domain passed to ComputeDomainSeparatedSha256 for the authorization payload; it differs from
    /// DrainFenceDomain, so the two hashes are computed under separate domains even over identical
    /// bytes.
    /// </summary>
    public const string AuthorizationDomain = "DraviLin.Edge.OperationAdmission.KeyRotationAuthorization.v3";
    public const string DrainFenceDomain = "DraviLin.Edge.OperationAdmission.DrainFence.v3";
    /// <summary>
    /// Upper bound enforced by ValidateDrainFence: 513 entries are rejected, while an empty array
    /// is accepted.
    /// </summary>
    public const int MaximumDrainFenceEntries = 512;

    /// <summary>Compute the fully validated drain-fence hash.</summary>
    public static string ComputeDrainFenceSha256(
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries)
    {
        // Validation and serialization happen first, so an invalid fence throws ArgumentException
        // before any hashing.
        var canonical = GetCanonicalDrainFenceJsonUtf8(entries);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(
                DrainFenceDomain,
                canonical);
        }
        finally
        {
            // The canonical buffer is wiped whether hashing succeeds or throws.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>Serialize the exact LocalDeviceId-sorted drain-fence object.</summary>
    public static byte[] GetCanonicalDrainFenceJsonUtf8(
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries)
    {
        // Validation runs before writing, so the output is in strictly ascending ordinal
        // LocalDeviceId order with no duplicates; entries are written in the order given and are
        // not re-sorted.
        ValidateDrainFence(entries);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WritePropertyName("entries");
            writer.WriteStartArray();
            foreach (var entry in entries)
            {
                writer.WriteStartObject();
                // lastIssuedSequence is written before localDeviceId, the exact member order the
                // parser demands; entries ("a",3) and ("b",0) give
                // {"entries":[{"lastIssuedSequence":3,"localDeviceId":"a"},{"lastIssuedSequence":0,"localDeviceId":"b"}]}.
                writer.WriteNumber("lastIssuedSequence", entry.LastIssuedSequence);
                writer.WriteString("localDeviceId", entry.LocalDeviceId);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // The inner using block disposes, and so flushes, the writer before ToArray, so the buffer
        // holds the complete JSON.
        return stream.ToArray();
    }

    /// <summary>Parse one bounded canonical drain-fence object.</summary>
    public static ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3>
        ParseCanonicalDrainFenceJsonUtf8(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Size is checked before parsing: an empty span or one over 65536 bytes is rejected
        // without running the JSON parser.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > 65536)
        {
            throw new InvalidDataException("The operation-admission drain fence is empty or oversized.");
        }

        // The input is copied into an owned array so it can be parsed, compared with the
        // re-serialized form and wiped in the finally block.
        var bytes = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // The root must be an object whose only member is entries; an extra or repeated member
            // fails the sequence comparison.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name)
                    .SequenceEqual(["entries"], StringComparer.Ordinal))
            {
                throw new InvalidDataException("The operation-admission drain fence shape is invalid.");
            }

            var entriesJson = root.GetProperty("entries");
            if (entriesJson.ValueKind != JsonValueKind.Array)
            {
                throw new InvalidDataException("The operation-admission drain fence shape is invalid.");
            }

            var entries = ImmutableArray.CreateBuilder<HybridEdgeOperationAdmissionDrainFenceEntryV3>();
            foreach (var element in entriesJson.EnumerateArray())
            {
                // Each element must list exactly lastIssuedSequence then localDeviceId, and
                // localDeviceId must be a JSON string. A sequence that is not a JSON number makes
                // GetInt64 throw InvalidOperationException, which the filtered catch below wraps.
                if (element.ValueKind != JsonValueKind.Object ||
                    !element.EnumerateObject().Select(property => property.Name)
                        .SequenceEqual(["lastIssuedSequence", "localDeviceId"],
                            StringComparer.Ordinal) ||
                    element.GetProperty("localDeviceId") is not
                    { ValueKind: JsonValueKind.String } deviceId)
                {
                    throw new InvalidDataException(
                        "The operation-admission drain fence entry is invalid.");
                }

                entries.Add(new HybridEdgeOperationAdmissionDrainFenceEntryV3(
                    deviceId.GetString()!,
                    element.GetProperty("lastIssuedSequence").GetInt64()));
            }

            var parsed = entries.ToImmutable();
            // Parsing alone checks neither sign, length, characters nor ordering;
            // ValidateDrainFence applies those rules before the round-trip comparison.
            ValidateDrainFence(parsed);
            canonical = GetCanonicalDrainFenceJsonUtf8(parsed);
            // Byte-for-byte comparison with the re-serialized form rejects any other spelling of
            // the same data, such as inserted whitespace or different escaping, so each fence has
            // exactly one accepted encoding.
            if (!CryptographicOperations.FixedTimeEquals(bytes, canonical))
            {
                throw new InvalidDataException(
                    "The operation-admission drain fence is not canonical.");
            }

            return parsed;
        }
        catch (InvalidDataException)
        {
            // Shape errors raised above pass through with their own message; only the listed
            // parser and conversion exceptions are wrapped into InvalidDataException.
            throw;
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException
                or OverflowException)
        {
            throw new InvalidDataException(
                "The operation-admission drain fence is invalid.", exception);
        }
        finally
        {
            // Both buffers are wiped on every exit path; canonical is still the empty array if
            // failure happened before re-serialization.
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>Compute the exact current-key authorization payload hash.</summary>
    public static string ComputeAuthorizationPayloadSha256(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid requestId,
        long currentKeyGeneration,
        string currentKeyId,
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries)
    {
        // Scope checks are delegated to the bootstrap protocol; the request id and generation
        // checks below are specific to rotation.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            businessId,
            nodeId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            currentKeyGeneration);
        // Rejecting long.MaxValue keeps the checked currentKeyGeneration + 1 below from
        // overflowing.
        if (requestId == Guid.Empty || currentKeyGeneration == long.MaxValue)
        {
            throw new ArgumentException(
                "The operation-admission rotation identity is invalid.");
        }

        HybridEdgeCommandTransportGuardV1.ValidateSha256(currentKeyId, nameof(currentKeyId));
        // The fence is reduced to its hash, so the payload size stays fixed however many entries
        // there are; an invalid fence throws here.
        var drainFenceSha256 = ComputeDrainFenceSha256(entries);
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Members are written in this fixed order with no whitespace; changing any name or the
            // order changes every payload hash and invalidates existing signatures.
            writer.WriteStartObject();
            writer.WriteString("bridgeTokenId", bridgeTokenId);
            writer.WriteNumber("businessId", businessId);
            writer.WriteString("cloudBridgeDeviceId", cloudBridgeDeviceId);
            writer.WriteString("currentKeyId", currentKeyId);
            writer.WriteNumber("currentKeyGeneration", currentKeyGeneration);
            writer.WriteString("drainFenceSha256", drainFenceSha256);
            // nextKeyGeneration is derived, not passed in: a current generation of 7 yields 8.
            writer.WriteNumber("nextKeyGeneration", checked(currentKeyGeneration + 1));
            writer.WriteString("nodeId", nodeId);
            writer.WriteString("requestId", requestId);
            writer.WriteEndObject();
        }

        var bytes = stream.ToArray();
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(
                AuthorizationDomain,
                bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>Sign the current-key rotation authorization with explicit P256 low-S format.</summary>
    public static string SignAuthorization(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid requestId,
        long currentKeyGeneration,
        string currentKeyId,
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries,
        ECDsa currentSigningKey)
    {
        // A private P-256 key is required, and its computed id must equal currentKeyId, so an
        // authorization can only be signed by the key it names.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.RequirePrivateP256(currentSigningKey);
        if (!string.Equals(
                EdgeBundleSignatureProtocolV1.ComputeKeyId(currentSigningKey),
                currentKeyId,
                StringComparison.Ordinal))
        {
            throw new CryptographicException(
                "The current operation-admission key binding is invalid.");
        }

        // The payload hash is hex text; it is decoded to raw bytes because SignHash signs a
        // precomputed digest instead of hashing again.
        var payload = Convert.FromHexString(ComputeAuthorizationPayloadSha256(
            businessId,
            nodeId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            requestId,
            currentKeyGeneration,
            currentKeyId,
            entries));
        var signature = Array.Empty<byte>();
        var normalized = Array.Empty<byte>();
        try
        {
            // IeeeP1363 format yields fixed-width r followed by s instead of DER; the result is
            // then passed through P256LowSSignature.Normalize before base64url encoding.
            signature = currentSigningKey.SignHash(
                payload,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalized = P256LowSSignature.Normalize(signature);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    /// <summary>Verify the current-key authorization over the exact drain fence.</summary>
    public static bool VerifyAuthorization(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        Guid requestId,
        long currentKeyGeneration,
        string currentKeyId,
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries,
        string signatureBase64Url,
        ECDsa currentVerificationKey)
    {
        // A null key throws, while a key that is not P-256 or whose id differs from currentKeyId
        // yields false.
        ArgumentNullException.ThrowIfNull(currentVerificationKey);
        if (!EdgeBundleSignatureProtocolV1.IsP256(currentVerificationKey) ||
            !string.Equals(
                EdgeBundleSignatureProtocolV1.ComputeKeyId(currentVerificationKey),
                currentKeyId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Invalid scope, identity or fence arguments throw from here, since this call sits outside
        // the try; only signature decoding and verification failures map to false.
        var payload = Convert.FromHexString(ComputeAuthorizationPayloadSha256(
            businessId,
            nodeId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            requestId,
            currentKeyGeneration,
            currentKeyId,
            entries));
        var signature = Array.Empty<byte>();
        try
        {
            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            return currentVerificationKey.VerifyHash(
                payload,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (ArgumentException)
        {
            // An ArgumentException from decoding or verification is reported as a failed
            // verification instead of propagating.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    /// <summary>Validate bounded strict-order projection of exact successor identities.</summary>
    public static void ValidateDrainFence(
        ImmutableArray<HybridEdgeOperationAdmissionDrainFenceEntryV3> entries)
    {
        // A default, uninitialized array or more than MaximumDrainFenceEntries entries is
        // rejected; a zero-length array passes and yields an empty fence.
        if (entries.IsDefault || entries.Length > MaximumDrainFenceEntries)
        {
            throw new ArgumentException(
                "The operation-admission drain fence is invalid.", nameof(entries));
        }

        string? previous = null;
        foreach (var entry in entries)
        {
            // Each entry needs a non-negative sequence and a 1 to 128 character id with no
            // whitespace or control characters, and must sort strictly after the previous id by
            // ordinal comparison. Ids "a","b" pass, while "b","a" or "a","a" fail because
            // CompareOrdinal returns a positive value or zero.
            if (entry is null || entry.LastIssuedSequence < 0 ||
                entry.LocalDeviceId is not { Length: > 0 and <= 128 } ||
                entry.LocalDeviceId.Any(character =>
                    char.IsWhiteSpace(character) || char.IsControl(character)) ||
                previous is not null &&
                    string.CompareOrdinal(previous, entry.LocalDeviceId) >= 0)
            {
                throw new ArgumentException(
                    "The operation-admission drain fence is invalid.", nameof(entries));
            }

            // Only the id is carried forward; sequences have no ordering rule between entries.
            previous = entry.LocalDeviceId;
        }
    }
}
