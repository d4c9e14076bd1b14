/*
 * Holds the server-signed record that an operation-admission key moved from its current generation
 * to the successor described by an embedded activation receipt. Both private constructors run
 * Validate, which binds the request id, the cutover time and the successor generation to the
 * activation receipt. The constructor without a flag also recomputes the rotation payload hash and
 * rejects a mismatch. Issue builds a prototype with placeholder evidence, hashes the evidence-free
 * serialization and signs it, then builds the final receipt through the checking constructor.
 * Parse accepts only the exact bytes GetCanonicalJsonUtf8 would produce, and VerifyServerSignature
 * checks the stored hash with a P-256 server key.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Signed current-key-to-successor rotation evidence.</summary>
public sealed class HybridEdgeOperationAdmissionKeyRotationReceiptV3
{
    public const int CurrentContractVersion = 3;
    /// <summary>
    /// Parse rejects input above 48 KiB (49152 bytes) before parsing.
    /// </summary>
    public const int MaximumCanonicalBytes = 48 * 1024;
    /// <summary>
    /// Domain for ComputeRotationPayloadSha256; the server signature covers that domain-separated
    /// hash, not the canonical bytes themselves.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.Edge.OperationAdmission.KeyRotationReceipt.v3";

    public int ContractVersion => CurrentContractVersion;
    public HybridEdgeOperationAdmissionKeyActivationReceiptV3 ActivationReceipt { get; }
    public long CurrentKeyGeneration { get; }
    public string CurrentKeyId { get; }
    public DateTimeOffset CutoverAtUtc { get; }
    public string DrainFenceSha256 { get; }
    public Guid RequestId { get; }
    public string ServerSigningKeyId { get; }
    /// <summary>
    /// Successor values are read from the activation receipt instead of stored, so they cannot
    /// disagree with it; Parse checks the JSON mirror copies against them.
    /// </summary>
    public long SuccessorKeyGeneration => ActivationReceipt.KeyGeneration;
    public string SuccessorKeyId => ActivationReceipt.KeyId;
    public string RotationPayloadSha256 { get; }
    public string Signature { get; }

    private HybridEdgeOperationAdmissionKeyRotationReceiptV3(
        HybridEdgeOperationAdmissionKeyActivationReceiptV3 activationReceipt,
        long currentKeyGeneration,
        string currentKeyId,
        DateTimeOffset cutoverAtUtc,
        string drainFenceSha256,
        Guid requestId,
        string serverSigningKeyId,
        string rotationPayloadSha256,
        string signature)
    {
        // A null activation receipt throws here, before Validate dereferences it.
        ActivationReceipt = activationReceipt ??
                            throw new ArgumentNullException(nameof(activationReceipt));
        CurrentKeyGeneration = currentKeyGeneration;
        CurrentKeyId = currentKeyId;
        CutoverAtUtc = cutoverAtUtc;
        DrainFenceSha256 = drainFenceSha256;
        RequestId = requestId;
        ServerSigningKeyId = serverSigningKeyId;
        RotationPayloadSha256 = rotationPayloadSha256;
        Signature = signature;
        // Field checks come first, then the stored payload hash must equal one recomputed from the
        // fields, so no receipt can be built whose hash does not match its fields.
        Validate();
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                RotationPayloadSha256, ComputeRotationPayloadSha256()))
        {
            throw new InvalidDataException(
                "The operation-admission rotation receipt hash is invalid.");
        }
    }

    public static HybridEdgeOperationAdmissionKeyRotationReceiptV3 Issue(
        HybridEdgeOperationAdmissionKeyActivationReceiptV3 activationReceipt,
        long currentKeyGeneration,
        string currentKeyId,
        DateTimeOffset cutoverAtUtc,
        string drainFenceSha256,
        Guid requestId,
        ECDsa serverSigningKey)
    {
        // The server key must be a private P-256 key; its computed id is stored in the receipt so
        // a verifier can match the key it is given.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.RequirePrivateP256(serverSigningKey);
        var serverSigningKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(serverSigningKey);
        // The prototype carries a 64-character placeholder hash and a placeholder signature in
        // real encoding only so Validate's format checks pass; validateEvidence is false because
        // the placeholder hash cannot match.
        var prototype = new HybridEdgeOperationAdmissionKeyRotationReceiptV3(
            activationReceipt,
            currentKeyGeneration,
            currentKeyId,
            cutoverAtUtc,
            drainFenceSha256,
            requestId,
            serverSigningKeyId,
            new string('0', 64),
            PlaceholderSignature(),
            validateEvidence: false);
        // The payload serialization leaves out rotationPayloadSha256 and signature, so the
        // placeholders do not affect it and the final receipt hashes to the same value.
        var payloadSha256 = prototype.ComputeRotationPayloadSha256();
        var signature = SignHash(serverSigningKey, payloadSha256);
        // The final instance goes through the checking constructor, which recomputes and compares
        // the hash once more.
        return new HybridEdgeOperationAdmissionKeyRotationReceiptV3(
            activationReceipt,
            currentKeyGeneration,
            currentKeyId,
            cutoverAtUtc,
            drainFenceSha256,
            requestId,
            serverSigningKeyId,
            payloadSha256,
            signature);
    }

    /// <summary>
    /// Used by Issue for the prototype; it still runs Validate and, with validateEvidence false,
    /// skips only the hash comparison.
    /// </summary>
    private HybridEdgeOperationAdmissionKeyRotationReceiptV3(
        HybridEdgeOperationAdmissionKeyActivationReceiptV3 activationReceipt,
        long currentKeyGeneration,
        string currentKeyId,
        DateTimeOffset cutoverAtUtc,
        string drainFenceSha256,
        Guid requestId,
        string serverSigningKeyId,
        string rotationPayloadSha256,
        string signature,
        bool validateEvidence)
    {
        ActivationReceipt = activationReceipt;
        CurrentKeyGeneration = currentKeyGeneration;
        CurrentKeyId = currentKeyId;
        CutoverAtUtc = cutoverAtUtc;
        DrainFenceSha256 = drainFenceSha256;
        RequestId = requestId;
        ServerSigningKeyId = serverSigningKeyId;
        RotationPayloadSha256 = rotationPayloadSha256;
        Signature = signature;
        Validate();
        if (validateEvidence &&
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                RotationPayloadSha256, ComputeRotationPayloadSha256()))
        {
            throw new InvalidDataException(
                "The operation-admission rotation receipt hash is invalid.");
        }
    }

    /// <summary>
    /// Full serialization including the hash and signature; this is the only form Parse accepts.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => Serialize(includeEvidence: true);

    /// <summary>
    /// SHA-256 of the full canonical bytes, evidence included, computed by ComputeSha256 with no
    /// domain argument; it is a different value from RotationPayloadSha256.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Hashes the evidence-free serialization under SignatureDomain; this value is signed in Issue
    /// and compared in the constructor.
    /// </summary>
    public string ComputeRotationPayloadSha256()
    {
        var bytes = Serialize(includeEvidence: false);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(
                SignatureDomain, bytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public bool VerifyServerSignature(ECDsa serverVerificationKey)
    {
        // A key that is not P-256, or whose computed id differs from ServerSigningKeyId, returns
        // false without verifying.
        if (!EdgeBundleSignatureProtocolV1.IsP256(serverVerificationKey) ||
            !string.Equals(
                EdgeBundleSignatureProtocolV1.ComputeKeyId(serverVerificationKey),
                ServerSigningKeyId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // Verification uses the stored hash, which the constructor has already matched against the
        // fields for every instance Issue or Parse returns.
        var payload = Convert.FromHexString(RotationPayloadSha256);
        var signature = Array.Empty<byte>();
        try
        {
            signature = P256LowSSignature.DecodeBase64Url(Signature);
            return serverVerificationKey.VerifyHash(
                payload, signature, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (ArgumentException)
        {
            // A malformed signature that surfaces as ArgumentException counts as a failed
            // verification.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    public static HybridEdgeOperationAdmissionKeyRotationReceiptV3 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Size bounds are checked first; the span is then copied so it can be compared and wiped.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException(
                "The operation-admission rotation receipt is empty or oversized.");
        }

        var bytes = canonicalJsonUtf8.ToArray();
        var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(bytes);
            var root = document.RootElement;
            // Members must appear exactly in this order, the order Serialize writes, so a missing,
            // extra, repeated or reordered member fails; the Required helpers below rely on this
            // check for presence.
            string[] names =
            [
                "activationReceipt",
                "contractVersion",
                "currentKeyGeneration",
                "currentKeyId",
                "cutoverAtUtc",
                "drainFenceSha256",
                "requestId",
                "rotationPayloadSha256",
                "serverSigningKeyId",
                "signature",
                "successorKeyGeneration",
                "successorKeyId",
            ];
            // Besides the member list, only contract version 3 is accepted.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.EnumerateObject().Select(property => property.Name)
                    .SequenceEqual(names, StringComparer.Ordinal) ||
                root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException(
                    "The operation-admission rotation receipt shape is invalid.");
            }

            // The nested activation object is re-encoded from the parsed element and handed to the
            // activation receipt's own Parse. Any difference from its canonical form is caught by
            // the outer byte comparison, because Serialize embeds that canonical form.
            var activationBytes = JsonSerializer.SerializeToUtf8Bytes(
                root.GetProperty("activationReceipt"));
            try
            {
                var activation = HybridEdgeOperationAdmissionKeyActivationReceiptV3.Parse(
                    activationBytes);
                // The checking constructor runs Validate and the payload hash comparison, so
                // mismatched fields or hash throw here as ArgumentException or
                // InvalidDataException.
                var parsed = new HybridEdgeOperationAdmissionKeyRotationReceiptV3(
                    activation,
                    root.GetProperty("currentKeyGeneration").GetInt64(),
                    RequiredString(root, "currentKeyId"),
                    RequiredTimestamp(root, "cutoverAtUtc"),
                    RequiredString(root, "drainFenceSha256"),
                    RequiredGuid(root, "requestId"),
                    RequiredString(root, "serverSigningKeyId"),
                    RequiredString(root, "rotationPayloadSha256"),
                    RequiredString(root, "signature"));
                // successorKeyGeneration and successorKeyId are redundant copies in the JSON and
                // must equal the activation receipt's KeyGeneration and KeyId; an activation
                // generation of 5 requires successorKeyGeneration 5.
                if (root.GetProperty("successorKeyGeneration").GetInt64() !=
                        parsed.SuccessorKeyGeneration ||
                    !string.Equals(
                        RequiredString(root, "successorKeyId"),
                        parsed.SuccessorKeyId,
                        StringComparison.Ordinal))
                {
                    throw new InvalidDataException(
                        "The operation-admission successor mirror is invalid.");
                }

                canonical = parsed.GetCanonicalJsonUtf8();
                // Byte comparison with the re-serialized receipt rejects any other encoding of the
                // same values, such as added whitespace or different escaping.
                if (!CryptographicOperations.FixedTimeEquals(bytes, canonical))
                {
                    throw new InvalidDataException(
                        "The operation-admission rotation receipt is not canonical.");
                }

                return parsed;
            }
            finally
            {
                // Wiped even when parsing the activation receipt throws.
                CryptographicOperations.ZeroMemory(activationBytes);
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception)
            when (exception is JsonException or ArgumentException or InvalidOperationException
                or FormatException or OverflowException)
        {
            // FormatException is included because Guid.ParseExact in RequiredGuid can raise it.
            throw new InvalidDataException(
                "The operation-admission rotation receipt is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private void Validate()
    {
        // Generation must be at least 1 and below long.MaxValue so the checked +1 cannot overflow;
        // a current generation of 4 requires a successor of 5. The two key ids must differ, and
        // the request id and cutover must equal the activation's RequestId and ActivatedAtUtc,
        // with the cutover non-default and at offset zero.
        if (CurrentKeyGeneration <= 0 || CurrentKeyGeneration == long.MaxValue ||
            SuccessorKeyGeneration != checked(CurrentKeyGeneration + 1) ||
            string.Equals(CurrentKeyId, SuccessorKeyId, StringComparison.Ordinal) ||
            RequestId == Guid.Empty || RequestId != ActivationReceipt.RequestId ||
            CutoverAtUtc == default || CutoverAtUtc.Offset != TimeSpan.Zero ||
            CutoverAtUtc != ActivationReceipt.ActivatedAtUtc)
        {
            throw new ArgumentException(
                "The operation-admission rotation receipt binding is invalid.");
        }

        // Each identifier and hash field must pass the transport guard's SHA-256 text check.
        HybridEdgeCommandTransportGuardV1.ValidateSha256(CurrentKeyId, nameof(CurrentKeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(DrainFenceSha256, nameof(DrainFenceSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            ServerSigningKeyId, nameof(ServerSigningKeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            RotationPayloadSha256, nameof(RotationPayloadSha256));
        // Decoding the signature only proves it is well-formed base64url; the decoded bytes are
        // wiped and discarded, and the cryptographic check happens in VerifyServerSignature.
        CryptographicOperations.ZeroMemory(P256LowSSignature.DecodeBase64Url(Signature));
    }

    private byte[] Serialize(bool includeEvidence)
    {
        // The activation receipt's canonical bytes are embedded raw, so its exact encoding is part
        // of both this receipt's canonical bytes and its payload hash.
        var activation = ActivationReceipt.GetCanonicalJsonUtf8();
        try
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("activationReceipt");
                writer.WriteRawValue(activation);
                writer.WriteNumber("contractVersion", ContractVersion);
                writer.WriteNumber("currentKeyGeneration", CurrentKeyGeneration);
                writer.WriteString("currentKeyId", CurrentKeyId);
                // The cutover is written through CanonicalUtcTimestampV1.Format, the counterpart
                // of the TryParse used by RequiredTimestamp.
                writer.WriteString("cutoverAtUtc",
                    CanonicalUtcTimestampV1.Format(CutoverAtUtc));
                writer.WriteString("drainFenceSha256", DrainFenceSha256);
                writer.WriteString("requestId", RequestId);
                // With includeEvidence false, rotationPayloadSha256 and signature are left out
                // because the hash and signature are computed over this output and cannot cover
                // themselves; the other members keep the same order either way.
                if (includeEvidence)
                {
                    writer.WriteString("rotationPayloadSha256", RotationPayloadSha256);
                }

                writer.WriteString("serverSigningKeyId", ServerSigningKeyId);
                if (includeEvidence)
                {
                    writer.WriteString("signature", Signature);
                }

                writer.WriteNumber("successorKeyGeneration", SuccessorKeyGeneration);
                writer.WriteString("successorKeyId", SuccessorKeyId);
                writer.WriteEndObject();
            }

            return stream.ToArray();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(activation);
        }
    }

    /// <summary>
    /// Converts the hex digest to bytes, signs it in fixed-width format, normalizes and
    /// base64url-encodes the result, and wipes every intermediate buffer.
    /// </summary>
    private static string SignHash(ECDsa key, string sha256)
    {
        var hash = Convert.FromHexString(sha256);
        var signature = Array.Empty<byte>();
        var normalized = Array.Empty<byte>();
        try
        {
            signature = key.SignHash(hash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            normalized = P256LowSSignature.Normalize(signature);
            return P256LowSSignature.EncodeBase64Url(normalized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(hash);
            CryptographicOperations.ZeroMemory(signature);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    private static string PlaceholderSignature()
    {
        // A throwaway P-256 key signs a fixed hash-shaped value, giving a signature string that
        // decodes like a real one for the Issue prototype; the key is disposed, and the value
        // never reaches a returned receipt.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return SignHash(key, new string('1', 64));
    }

    /// <summary>
    /// Throws InvalidDataException for a non-string member; presence is assumed, since Parse has
    /// already matched the member names.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
        => root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString()!
            : throw new InvalidDataException($"The '{name}' member is invalid.");

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        // The string must pass the canonical UUID check before ParseExact with the "D" format, the
        // hyphenated 8-4-4-4-12 layout.
        var value = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        // A timestamp that CanonicalUtcTimestampV1 cannot parse is reported as
        // InvalidDataException naming the member.
        if (!CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value))
        {
            throw new InvalidDataException($"The '{name}' time is invalid.");
        }

        return value;
    }
}
