/*
 * Models a proof that a dedicated P-256 admission key answers a server-signed registration
 * challenge, and builds, serializes, parses and verifies that proof. Create signs a
 * domain-separated hash of the canonical payload, which leaves out the two evidence members; the
 * full canonical JSON adds them. Parse accepts only bytes equal to that full canonical JSON. Each
 * constructor call checks the scope and that the key id and public-key hash both equal the SPKI's
 * SHA-256. Unless told otherwise, it also checks that the stored payload hash matches a
 * recomputation. Verify then checks the challenge's server signature and the proof signature
 * against the embedded key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeOperationAdmissionKeyProofRequestV3
{
    public const int CurrentContractVersion = 3;
    public const string RequiredKeyPurpose = "operation-admission-v3";
    public const string SignatureDomain =
        "DraviLin.Edge.OperationAdmission.KeyProof.v3";
    /// <summary>
    /// Caps both the input Parse accepts and any serialized output, so a proof built here can
    /// always be parsed back on size.
    /// </summary>
    public const int MaximumCanonicalBytes = 48 * 1_024;

    /// <summary>
    /// Caps the decoded SubjectPublicKeyInfo, which also limits its base64url text to twice this
    /// many characters.
    /// </summary>
    private const int MaximumSpkiBytes = 512;

    /// <summary>
    /// Runs for every instance, so a proof object always holds a valid scope, a consistent key
    /// binding and a decodable signature. validateEvidence false is passed only for the preliminary
    /// instance in Create, whose payload hash is a placeholder.
    /// </summary>
    private HybridEdgeOperationAdmissionKeyProofRequestV3(
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
        string subjectPublicKeyInfoBase64Url,
        string subjectPublicKeyInfoSha256,
        string keyId,
        string proofPayloadSha256,
        string proofSignature,
        bool validateEvidence = true)
    {
        Challenge = challenge ?? throw new ArgumentNullException(nameof(challenge));
        SubjectPublicKeyInfoBase64Url = subjectPublicKeyInfoBase64Url;
        SubjectPublicKeyInfoSha256 = subjectPublicKeyInfoSha256;
        KeyId = keyId;
        ProofPayloadSha256 = proofPayloadSha256;
        ProofSignature = proofSignature;
        ValidateBindingAndKey();
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            proofPayloadSha256,
            nameof(proofPayloadSha256));
        // Decodes the signature only to prove it is well formed, then zeroes the bytes; checking
        // it against the key is left to Verify.
        CryptographicOperations.ZeroMemory(P256LowSSignature.DecodeBase64Url(proofSignature));
        // The stored hash must equal, in fixed time, the domain-separated hash recomputed from the
        // payload members.
        if (validateEvidence &&
            !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                ProofPayloadSha256, ComputeProofPayloadSha256()))
        {
            throw new InvalidDataException(
                "The operation-admission key proof hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;
    /// <summary>
    /// Scope values are read through the challenge, so the proof cannot carry a scope that differs
    /// from the challenge it answers.
    /// </summary>
    public int BusinessId => Challenge.BusinessId;
    public string NodeId => Challenge.NodeId;
    public Guid CloudBridgeDeviceId => Challenge.CloudBridgeDeviceId;
    public Guid BridgeTokenId => Challenge.BridgeTokenId;
    public long KeyGeneration => Challenge.KeyGeneration;
    public string KeyPurpose => RequiredKeyPurpose;
    public HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 Challenge { get; }
    public string SubjectPublicKeyInfoBase64Url { get; }
    public string SubjectPublicKeyInfoSha256 { get; }
    public string KeyId { get; }
    public string ProofPayloadSha256 { get; }
    public string ProofSignature { get; }

    /// <summary>
    /// Builds in two passes. The preliminary instance carries placeholder evidence only so that
    /// ComputeProofPayloadSha256 can run, which works because the payload JSON omits both evidence
    /// members. The resulting hash is signed with the admission key, and the final instance
    /// rechecks it.
    /// </summary>
    public static HybridEdgeOperationAdmissionKeyProofRequestV3 Create(
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge,
        ECDsa serverVerificationKey,
        ECDsa dedicatedAdmissionSigningKey)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        ArgumentNullException.ThrowIfNull(serverVerificationKey);
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.RequirePrivateP256(
            dedicatedAdmissionSigningKey);
        // The challenge must carry a valid server signature before anything is signed with the
        // admission key.
        if (!challenge.VerifyServerSignature(serverVerificationKey))
        {
            throw new CryptographicException(
                "The operation-admission registration challenge is untrusted.");
        }

        // The exported SPKI supplies both the encoded key and its SHA-256, and that hash must also
        // equal the id from ComputeKeyId, or the constructor throws.
        var spki = dedicatedAdmissionSigningKey.ExportSubjectPublicKeyInfo();
        try
        {
            var keyHash = HybridEdgeCommandTransportGuardV1.ComputeSha256(spki);
            var preliminary = new HybridEdgeOperationAdmissionKeyProofRequestV3(
                challenge,
                HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.EncodeBase64Url(spki),
                keyHash,
                EdgeBundleSignatureProtocolV1.ComputeKeyId(dedicatedAdmissionSigningKey),
                new string('0', 64),
                CreatePlaceholderSignature(),
                validateEvidence: false);
            var payloadHash = preliminary.ComputeProofPayloadSha256();
            var signature =
                HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(
                    dedicatedAdmissionSigningKey,
                    payloadHash);
            return new HybridEdgeOperationAdmissionKeyProofRequestV3(
                challenge,
                preliminary.SubjectPublicKeyInfoBase64Url,
                keyHash,
                preliminary.KeyId,
                payloadHash,
                signature);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(spki);
        }
    }

    public byte[] GetCanonicalPayloadJsonUtf8() => Serialize(false);
    public byte[] GetCanonicalJsonUtf8() => Serialize(true);

    /// <summary>
    /// Hashes the evidence-free payload JSON under SignatureDomain, so the hash and signature cover
    /// every member except themselves.
    /// </summary>
    public string ComputeProofPayloadSha256()
    {
        var canonical = GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(SignatureDomain, canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Gives a plain SHA-256 of the full canonical JSON, evidence included and with no domain
    /// prefix, so it never equals the proof payload hash for the same proof.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var canonical = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    public bool Verify(ECDsa serverVerificationKey)
    {
        // Returns false for an untrusted challenge. It also returns false for an SPKI that fails
        // to decode, import fully or name a P-256 key, or for a signature that fails against KeyId
        // and ProofPayloadSha256. The payload hash was already matched to the content when the
        // instance was built.
        if (!Challenge.VerifyServerSignature(serverVerificationKey)) return false;

        var spki = Array.Empty<byte>();
        ECDsa? verificationKey = null;
        try
        {
            spki = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.DecodeBase64Url(
                SubjectPublicKeyInfoBase64Url,
                MaximumSpkiBytes,
                nameof(SubjectPublicKeyInfoBase64Url));
            verificationKey = ECDsa.Create();
            verificationKey.ImportSubjectPublicKeyInfo(spki, out var read);
            // Requiring read to equal the buffer length rejects SPKI bytes with trailing data
            // after the key structure.
            if (read != spki.Length || !EdgeBundleSignatureProtocolV1.IsP256(verificationKey))
            {
                return false;
            }

            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(
                verificationKey,
                KeyId,
                ProofPayloadSha256,
                ProofSignature);
        }
        catch (Exception exception) when (exception is ArgumentException or CryptographicException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(spki);
            verificationKey?.Dispose();
        }
    }

    public static HybridEdgeOperationAdmissionKeyProofRequestV3 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // The input must be between 1 byte and 48 KiB before any JSON work starts.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException(
                "The operation-admission key proof is empty or oversized.");
        }

        // Copies the input into an owned array so it can be zeroed afterwards and compared byte
        // for byte with the reserialized proof.
        var raw = canonicalJsonUtf8.ToArray();
        var challengeBytes = Array.Empty<byte>();
        var comparison = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            // Runs before any GetProperty call, so every member read below is known to exist.
            RequireExactRoot(root);
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException(
                    "The operation-admission key proof version is invalid.");
            }

            // The nested challenge is reparsed from its raw text by the challenge's own Parse, and
            // its scope must then match the duplicated top-level members.
            challengeBytes = Encoding.UTF8.GetBytes(
                root.GetProperty("challenge").GetRawText());
            var challenge =
                HybridEdgeOperationAdmissionKeyRegistrationChallengeV3.Parse(challengeBytes);
            RequireMirror(root, challenge);
            var parsed = new HybridEdgeOperationAdmissionKeyProofRequestV3(
                challenge,
                RequiredString(root, "subjectPublicKeyInfoBase64Url"),
                RequiredString(root, "subjectPublicKeyInfoSha256"),
                RequiredString(root, "keyId"),
                RequiredString(root, "proofPayloadSha256"),
                RequiredString(root, "proofSignature"));
            // Reserializing and comparing with the input rejects any non-canonical spelling, such
            // as extra whitespace or escaped characters, even when the values are equal.
            comparison = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(raw, comparison))
            {
                throw new InvalidDataException(
                    "The operation-admission key proof is not canonical.");
            }

            return parsed;
        }
        catch (InvalidDataException)
        {
            // Errors that are already specific propagate unchanged. The next clause maps the
            // listed JSON, argument, format and crypto exceptions to one generic
            // InvalidDataException.
            throw;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or
            FormatException or InvalidOperationException or OverflowException or
            CryptographicException)
        {
            throw new InvalidDataException(
                "The operation-admission key proof is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(challengeBytes);
            CryptographicOperations.ZeroMemory(comparison);
        }
    }

    public static HybridEdgeOperationAdmissionKeyProofRequestV3 ParseAndVerify(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        ECDsa serverVerificationKey)
    {
        // Parse checks only shape and internal consistency; here Verify must also succeed with the
        // server key, or CryptographicException is thrown.
        var proof = Parse(canonicalJsonUtf8);
        if (!proof.Verify(serverVerificationKey))
        {
            throw new CryptographicException(
                "The operation-admission key proof is untrusted.");
        }

        return proof;
    }

    /// <summary>
    /// Shows only the version and generation, redacting scope, key and proof values.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOperationAdmissionKeyProofRequestV3)} {{ " +
           $"{nameof(ContractVersion)} = {ContractVersion}, " +
           $"{nameof(KeyGeneration)} = {KeyGeneration}, " +
           "Scope = [REDACTED], Key = [REDACTED], Proof = [REDACTED] }";

    private void ValidateBindingAndKey()
    {
        // The SPKI must decode within 512 bytes and import completely as a P-256 key. It must also
        // hash to the value held by both SubjectPublicKeyInfoSha256 and KeyId, and ComputeKeyId on
        // the imported key must return KeyId. Failures throw ArgumentException, which Parse turns
        // into InvalidDataException.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            BusinessId,
            NodeId,
            CloudBridgeDeviceId,
            BridgeTokenId,
            KeyGeneration);
        var spki = Array.Empty<byte>();
        ECDsa? key = null;
        try
        {
            spki = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.DecodeBase64Url(
                SubjectPublicKeyInfoBase64Url,
                MaximumSpkiBytes,
                nameof(SubjectPublicKeyInfoBase64Url));
            HybridEdgeCommandTransportGuardV1.ValidateSha256(
                SubjectPublicKeyInfoSha256,
                nameof(SubjectPublicKeyInfoSha256));
            HybridEdgeCommandTransportGuardV1.ValidateSha256(KeyId, nameof(KeyId));
            key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(spki, out var read);
            var computed = HybridEdgeCommandTransportGuardV1.ComputeSha256(spki);
            if (read != spki.Length || !EdgeBundleSignatureProtocolV1.IsP256(key) ||
                !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                    SubjectPublicKeyInfoSha256, computed) ||
                !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(KeyId, computed) ||
                !string.Equals(
                    EdgeBundleSignatureProtocolV1.ComputeKeyId(key), KeyId,
                    StringComparison.Ordinal))
            {
                throw new ArgumentException(
                    "The operation-admission public key binding is invalid.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(spki);
            key?.Dispose();
        }
    }

    private byte[] Serialize(bool includeEvidence)
    {
        var challengeBytes = Challenge.GetCanonicalJsonUtf8();
        try
        {
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(
                stream,
                new JsonWriterOptions { Indented = false }))
            {
                // Writes members in ordinal order of their names, matching the list in
                // RequireExactRoot. The evidence members sit between nodeId and the SPKI members,
                // so the order holds with or without them.
                writer.WriteStartObject();
                writer.WriteString("bridgeTokenId", BridgeTokenId);
                writer.WriteNumber("businessId", BusinessId);
                writer.WritePropertyName("challenge");
                // Embeds the challenge's own canonical bytes, so the proof's canonical form also
                // fixes the challenge's form; the writer still validates them as JSON.
                writer.WriteRawValue(challengeBytes, skipInputValidation: false);
                writer.WriteString("cloudBridgeDeviceId", CloudBridgeDeviceId);
                writer.WriteNumber("contractVersion", ContractVersion);
                writer.WriteNumber("keyGeneration", KeyGeneration);
                writer.WriteString("keyId", KeyId);
                writer.WriteString("keyPurpose", KeyPurpose);
                writer.WriteString("nodeId", NodeId);
                if (includeEvidence)
                {
                    writer.WriteString("proofPayloadSha256", ProofPayloadSha256);
                    writer.WriteString("proofSignature", ProofSignature);
                }
                writer.WriteString(
                    "subjectPublicKeyInfoBase64Url",
                    SubjectPublicKeyInfoBase64Url);
                writer.WriteString(
                    "subjectPublicKeyInfoSha256",
                    SubjectPublicKeyInfoSha256);
                writer.WriteEndObject();
            }

            var bytes = stream.ToArray();
            // Applies the same 48 KiB cap that Parse enforces.
            if (bytes.Length > MaximumCanonicalBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new InvalidDataException(
                    "The operation-admission key proof is oversized.");
            }

            return bytes;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(challengeBytes);
        }
    }

    private static void RequireMirror(
        JsonElement root,
        HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 challenge)
    {
        // Each duplicated scope member must equal the challenge value exactly, and keyPurpose must
        // be the fixed purpose. Strings compare ordinally, and the GUIDs must be canonical text.
        if (root.GetProperty("businessId").GetInt32() != challenge.BusinessId ||
            RequiredString(root, "nodeId") != challenge.NodeId ||
            RequiredGuid(root, "cloudBridgeDeviceId") != challenge.CloudBridgeDeviceId ||
            RequiredGuid(root, "bridgeTokenId") != challenge.BridgeTokenId ||
            root.GetProperty("keyGeneration").GetInt64() != challenge.KeyGeneration ||
            RequiredString(root, "keyPurpose") != RequiredKeyPurpose)
        {
            throw new InvalidDataException(
                "The key proof does not mirror its exact challenge scope.");
        }
    }

    private static void RequireExactRoot(JsonElement root)
    {
        string[] expected =
        {
            "bridgeTokenId",
            "businessId",
            "challenge",
            "cloudBridgeDeviceId",
            "contractVersion",
            "keyGeneration",
            "keyId",
            "keyPurpose",
            "nodeId",
            "proofPayloadSha256",
            "proofSignature",
            "subjectPublicKeyInfoBase64Url",
            "subjectPublicKeyInfoSha256"
        };
        // Names are compared in sequence, so a reordered, missing, extra or duplicated member
        // fails, as does a root that is not an object.
        if (root.ValueKind != JsonValueKind.Object ||
            !root.EnumerateObject().Select(static item => item.Name).SequenceEqual(
                expected,
                StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The operation-admission key proof shape is invalid.");
        }
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // Rejects a member that is not a JSON string, including null, instead of converting it.
        return root.GetProperty(name).ValueKind == JsonValueKind.String &&
               root.GetProperty(name).GetString() is { } value
            ? value
            : throw new InvalidDataException($"The '{name}' member is invalid.");
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        // The text must pass ValidateCanonicalUuid before it is parsed exactly in the hyphenated
        // "D" format.
        var value = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    private static string CreatePlaceholderSignature()
    {
        // A fresh P-256 key signs a fixed digest only to yield a well-formed signature for the
        // preliminary instance in Create; the key is disposed, and the signature is never verified
        // or kept.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(
            key,
            new string('0', 64));
    }
}
