/*
 * Represents a server-signed key-registration challenge and converts it to and from one canonical
 * JSON form. Issue builds the signed fields and validates them. It then hashes the payload form,
 * which leaves out the hash and signature, and signs that hash with a private P-256 key. The
 * private constructor validates the fields again and recomputes the hash, so any instance's stored
 * hash matches its fields. Parse checks the size, the exact ordered member names and the version.
 * It then builds an instance and re-serializes it, accepting only byte-identical input.
 * ParseAndVerify adds the signature check, and temporary byte buffers are zeroed after use.
 */
using System.Buffers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Server-signed challenge bound to a process load, scope, request and short lifetime.</summary>
public sealed class HybridEdgeOperationAdmissionKeyRegistrationChallengeV3
{
    public const int CurrentContractVersion = 3;
    /// <summary>
    /// Upper bound in bytes, applied both to input in Parse and to output in Serialize, so Issue
    /// cannot produce a challenge that Parse would refuse.
    /// </summary>
    public const int MaximumCanonicalBytes = 16 * 1024;
    /// <summary>
    /// Domain label mixed into the payload hash, so the hash of this payload is tied to this
    /// challenge type.
    /// </summary>
    public const string SignatureDomain = "DraviLin.Edge.OperationAdmission.KeyChallenge.v3";
    /// <summary>
    /// Longest allowed window between the challenge timestamps; ValidateWindow receives it as its
    /// limit.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Holds the signed fields; the payload hash and the signature are kept beside it as strings.
    /// </summary>
    private readonly ChallengeCore core;

    private HybridEdgeOperationAdmissionKeyRegistrationChallengeV3(
        ChallengeCore core,
        string challengePayloadSha256,
        string signature)
    {
        ValidateCore(core);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(challengePayloadSha256, nameof(challengePayloadSha256));
        // The signature string is decoded only as a format check; the decoded bytes are not kept
        // and are cleared at once.
        P256LowSSignature.DecodeBase64Url(signature).AsSpan().Clear();
        this.core = core;
        ChallengePayloadSha256 = challengePayloadSha256;
        Signature = signature;
        // Recomputing the hash from the fields binds the stored hash to them, so a parsed
        // challenge whose hash does not match its fields is rejected before any signature check.
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                ChallengePayloadSha256,
                ComputeChallengePayloadSha256()))
        {
            throw new InvalidDataException("The operation-admission key challenge hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;
    public int BusinessId => core.BusinessId;
    public string NodeId => core.NodeId;
    public Guid CloudBridgeDeviceId => core.CloudBridgeDeviceId;
    public Guid BridgeTokenId => core.BridgeTokenId;
    public long KeyGeneration => core.KeyGeneration;
    public Guid RequestId => core.RequestId;
    public Guid ChallengeId => core.ChallengeId;
    public string ChallengeNonce => core.ChallengeNonce;
    public DateTimeOffset IssuedAtUtc => core.IssuedAtUtc;
    public DateTimeOffset NotBeforeUtc => core.NotBeforeUtc;
    public DateTimeOffset ExpiresAtUtc => core.ExpiresAtUtc;
    public string ServerSigningKeyId => core.ServerSigningKeyId;
    public string ChallengePayloadSha256 { get; }
    public string Signature { get; }

    public static HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 Issue(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        long keyGeneration,
        Guid requestId,
        Guid challengeId,
        string challengeNonce,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        ECDsa serverSigningKey)
    {
        // The key is checked before anything else, because its key id and the signature both come
        // from it.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.RequirePrivateP256(serverSigningKey);
        // The server key id is derived from the signing key itself, so the id a verifier sees
        // always names the key that signed.
        var core = new ChallengeCore(
            businessId,
            nodeId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            keyGeneration,
            requestId,
            challengeId,
            challengeNonce,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            EdgeBundleSignatureProtocolV1.ComputeKeyId(serverSigningKey));
        // Validation runs before hashing so that nothing invalid is ever signed; the constructor
        // repeats it for the Parse path.
        ValidateCore(core);
        var hash = ComputePayloadSha256(core);
        var signature = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(
            serverSigningKey,
            hash);
        return new HybridEdgeOperationAdmissionKeyRegistrationChallengeV3(core, hash, signature);
    }

    public bool IsCurrent(DateTimeOffset nowUtc)
    {
        // Window is start-inclusive and end-exclusive, and the time must carry a zero offset. With
        // NotBefore 10:00Z and Expires 10:05Z, 10:05Z returns false, and a local time with an
        // offset returns false even if it falls inside the window.
        return nowUtc.Offset == TimeSpan.Zero && NotBeforeUtc <= nowUtc && nowUtc < ExpiresAtUtc;
    }

    public byte[] GetCanonicalPayloadJsonUtf8()
    {
        return SerializePayload(core);
    }

    public byte[] GetCanonicalJsonUtf8()
    {
        return SerializeWire(core, ChallengePayloadSha256, Signature);
    }

    public string ComputeChallengePayloadSha256()
    {
        return ComputePayloadSha256(core);
    }

    /// <summary>
    /// Hashes the full wire form, including the payload hash and the signature, unlike
    /// ComputeChallengePayloadSha256; the temporary bytes are zeroed afterwards.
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

    /// <summary>
    /// Verifies over the stored payload hash; because the constructor tied that hash to the fields,
    /// a valid signature covers every signed field.
    /// </summary>
    public bool VerifyServerSignature(ECDsa serverVerificationKey)
    {
        return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(
            serverVerificationKey,
            ServerSigningKeyId,
            ChallengePayloadSha256,
            Signature);
    }

    public static HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Length is checked before copying, so oversized input is refused without allocating a
        // copy.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException("The operation-admission key challenge is empty or oversized.");
        }

        // An array copy is made so it can be compared against the re-serialized bytes and zeroed
        // in the finally block.
        var inputBytes = canonicalJsonUtf8.ToArray();
        try
        {
            using var document = JsonDocument.Parse(inputBytes);
            var root = document.RootElement;
            // Shape is checked before any member is read, so missing, extra, reordered or repeated
            // members are refused up front.
            RequireExactRoot(root);
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException("The operation-admission key challenge version is invalid.");
            }

            var values = new HybridEdgeOperationAdmissionKeyRegistrationChallengeV3(
                new ChallengeCore(
                    root.GetProperty("businessId").GetInt32(),
                    RequiredString(root, "nodeId"),
                    RequiredGuid(root, "cloudBridgeDeviceId"),
                    RequiredGuid(root, "bridgeTokenId"),
                    root.GetProperty("keyGeneration").GetInt64(),
                    RequiredGuid(root, "requestId"),
                    RequiredGuid(root, "challengeId"),
                    RequiredString(root, "challengeNonce"),
                    RequiredTimestamp(root, "issuedAtUtc"),
                    RequiredTimestamp(root, "notBeforeUtc"),
                    RequiredTimestamp(root, "expiresAtUtc"),
                    RequiredString(root, "serverSigningKeyId")),
                RequiredString(root, "challengePayloadSha256"),
                RequiredString(root, "signature"));
            // Re-serializing and comparing byte for byte rejects any input that differs from the
            // canonical writer's output, such as different whitespace, escaping or value spelling.
            var canonical = values.GetCanonicalJsonUtf8();
            try
            {
                if (!CryptographicOperations.FixedTimeEquals(inputBytes, canonical))
                {
                    throw new InvalidDataException("The operation-admission key challenge is not canonical.");
                }
                return values;
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or FormatException or
            InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException("The operation-admission key challenge is invalid.", exception);
        }
        finally
        {
            // The input copy is zeroed on success and on every failure path.
            CryptographicOperations.ZeroMemory(inputBytes);
        }
    }

    public static HybridEdgeOperationAdmissionKeyRegistrationChallengeV3 ParseAndVerify(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        ECDsa serverVerificationKey)
    {
        // Parse checks only the structure and the hash; the caller's key decides here whether the
        // server signature holds.
        var value = Parse(canonicalJsonUtf8);
        if (!value.VerifyServerSignature(serverVerificationKey))
        {
            throw new CryptographicException("The operation-admission key challenge signature is invalid.");
        }
        return value;
    }

    public override string ToString()
    {
        // Only the version and key generation are shown; scope, nonce and signature stay out of
        // logs.
        return $"{nameof(HybridEdgeOperationAdmissionKeyRegistrationChallengeV3)} {{ "
            + $"ContractVersion = {ContractVersion}, KeyGeneration = {KeyGeneration}, "
            + "Scope = [REDACTED], Challenge = [REDACTED], Signature = [REDACTED] }";
    }

    private static void ValidateCore(ChallengeCore value)
    {
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            value.BusinessId,
            value.NodeId,
            value.CloudBridgeDeviceId,
            value.BridgeTokenId,
            value.KeyGeneration);
        // Empty GUIDs are refused for both identities, because they could not tell one request or
        // challenge from another.
        if (value.RequestId == Guid.Empty || value.ChallengeId == Guid.Empty)
        {
            throw new ArgumentException("The operation-admission challenge identities are invalid.");
        }
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(value.ChallengeNonce, nameof(value.ChallengeNonce));
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateWindow(
            value.IssuedAtUtc,
            value.NotBeforeUtc,
            value.ExpiresAtUtc,
            MaximumLifetime);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.ServerSigningKeyId,
            nameof(value.ServerSigningKeyId));
    }

    /// <summary>
    /// The payload form leaves out the hash and signature, because both are derived from it.
    /// </summary>
    private static string ComputePayloadSha256(ChallengeCore value)
    {
        var payload = SerializePayload(value);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(
                SignatureDomain,
                payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    private static byte[] SerializePayload(ChallengeCore value)
    {
        return Serialize(value, null, null);
    }

    private static byte[] SerializeWire(
        ChallengeCore value,
        string payloadSha256,
        string signature)
    {
        return Serialize(value, payloadSha256, signature);
    }

    private static byte[] Serialize(
        ChallengeCore value,
        string? payloadSha256,
        string? signature)
    {
        // Hash and signature go together: the payload form passes neither and the wire form passes
        // both, so a half-filled form is refused.
        if ((payloadSha256 == null) != (signature == null))
        {
            throw new ArgumentException("The challenge evidence is incomplete.");
        }

        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            // Members are written in ordinal alphabetical order, the same order RequireExactRoot
            // expects; changing either list without the other makes every Parse fail.
            writer.WriteStartObject();
            writer.WriteString("bridgeTokenId", value.BridgeTokenId);
            writer.WriteNumber("businessId", value.BusinessId);
            writer.WriteString("challengeId", value.ChallengeId);
            writer.WriteString("challengeNonce", value.ChallengeNonce);
            if (payloadSha256 != null)
            {
                writer.WriteString("challengePayloadSha256", payloadSha256);
            }
            writer.WriteString("cloudBridgeDeviceId", value.CloudBridgeDeviceId);
            writer.WriteNumber("contractVersion", CurrentContractVersion);
            writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(value.ExpiresAtUtc));
            writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(value.IssuedAtUtc));
            writer.WriteNumber("keyGeneration", value.KeyGeneration);
            writer.WriteString("nodeId", value.NodeId);
            writer.WriteString("notBeforeUtc", CanonicalUtcTimestampV1.Format(value.NotBeforeUtc));
            writer.WriteString("requestId", value.RequestId);
            writer.WriteString("serverSigningKeyId", value.ServerSigningKeyId);
            if (signature != null)
            {
                writer.WriteString("signature", signature);
            }
            writer.WriteEndObject();
        }

        // Size is checked on the finished bytes, which are zeroed before throwing.
        var bytes = stream.ToArray();
        if (bytes.Length > MaximumCanonicalBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("The operation-admission key challenge is oversized.");
        }
        return bytes;
    }

    private static void RequireExactRoot(JsonElement root)
    {
        // Lists all 15 wire members in writer order, including challengePayloadSha256 and
        // signature.
        string[] names =
        {
            "bridgeTokenId",
            "businessId",
            "challengeId",
            "challengeNonce",
            "challengePayloadSha256",
            "cloudBridgeDeviceId",
            "contractVersion",
            "expiresAtUtc",
            "issuedAtUtc",
            "keyGeneration",
            "nodeId",
            "notBeforeUtc",
            "requestId",
            "serverSigningKeyId",
            "signature"
        };
        // Comparing the full name sequence means a duplicated member adds an entry and fails,
        // rather than being silently read once.
        if (root.ValueKind != JsonValueKind.Object || !root
                .EnumerateObject()
                .Select(item => item.Name)
                .SequenceEqual(names, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The operation-admission key challenge shape is invalid.");
        }
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // A JSON null has kind Null and is refused; the ?? branch guards the nullable return of
        // GetString.
        return root.GetProperty(name).ValueKind == JsonValueKind.String
            ? root.GetProperty(name).GetString()
                ?? throw new InvalidDataException($"The '{name}' member is invalid.")
            : throw new InvalidDataException($"The '{name}' member is invalid.");
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        // The text is checked as a canonical UUID before the exact "D" parse; the later byte
        // comparison in Parse still rejects any spelling the writer would not reproduce.
        var text = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(text, name);
        return Guid.ParseExact(text, "D");
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        // Parsed with the same CanonicalUtcTimestampV1 type that Serialize uses to format, so a
        // valid timestamp round-trips to identical text.
        return CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value)
            ? value
            : throw new InvalidDataException($"The '{name}' time is invalid.");
    }

    /// <summary>
    /// Private record of the signed fields; only Issue and Parse build one, and each passes it to
    /// the constructor.
    /// </summary>
    private sealed record ChallengeCore(
        int BusinessId,
        string NodeId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        long KeyGeneration,
        Guid RequestId,
        Guid ChallengeId,
        string ChallengeNonce,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string ServerSigningKeyId);
}
