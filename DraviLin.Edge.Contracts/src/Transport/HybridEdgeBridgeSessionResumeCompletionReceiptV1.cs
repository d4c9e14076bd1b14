/*
 * Builds, signs, serializes and strictly parses the receipt that records a completed bridge
 * session resume. Issue validates the inputs, builds a first instance only to hash the fields
 * without the hash and signature, signs that domain-separated hash with a private P-256 key, and
 * returns a second instance that recomputes and checks the hash. Parse accepts only bytes that
 * equal what GetCanonicalJsonUtf8 would produce for the same values, so Serialize and the member
 * list in Parse must keep the same alphabetical order. ParseAndVerify adds the signature check
 * against a caller-supplied key.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Signed receipt for a completed bridge session resume. Construction always validates every field
/// and, except for the transient instance Issue uses to compute the hash, recomputes the payload
/// hash, so no returned instance can hold a hash that disagrees with its own fields.
/// </summary>
public sealed class HybridEdgeBridgeSessionResumeCompletionReceiptV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// The byte cap applies in two places: to input in Parse and to output in Serialize, for both
    /// the evidence and the non-evidence form.
    /// </summary>
    public const int MaximumCanonicalBytes = 16384;
    /// <summary>
    /// Prefix mixed into the payload hash so that a signature over this receipt cannot be reused
    /// for another message type that hashes the same bytes.
    /// </summary>
    public const string SignatureDomain = "DraviLin.Edge.Bridge.SessionResume.Completion.v1";

    /// <summary>
    /// Every public path ends in this overload, which always recomputes the payload hash, so a
    /// returned instance can only carry a hash that matches its own fields.
    /// </summary>
    private HybridEdgeBridgeSessionResumeCompletionReceiptV1(
        Guid recoveryRequestId, Guid pairingCodeId, Guid challengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 descriptor,
        string tokenCommitmentSha256, DateTimeOffset completedAtUtc,
        string serverSigningKeyId, string completionPayloadSha256, string signature)
        : this(recoveryRequestId, pairingCodeId, challengeId, descriptor, tokenCommitmentSha256, completedAtUtc, serverSigningKeyId, completionPayloadSha256, signature, true)
    {
    }

    /// <summary>
    /// Only Issue passes false, for the instance whose hash is not known yet.
    /// </summary>
    private HybridEdgeBridgeSessionResumeCompletionReceiptV1(
        Guid recoveryRequestId, Guid pairingCodeId, Guid challengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 descriptor,
        string tokenCommitmentSha256, DateTimeOffset completedAtUtc,
        string serverSigningKeyId, string completionPayloadSha256, string signature, bool verifyPayloadHash)
    {
        RecoveryRequestId = recoveryRequestId; PairingCodeId = pairingCodeId; ChallengeId = challengeId;
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        TokenCommitmentSha256 = tokenCommitmentSha256; CompletedAtUtc = completedAtUtc;
        ServerSigningKeyId = serverSigningKeyId; CompletionPayloadSha256 = completionPayloadSha256; Signature = signature;
        // Format checks run before the hash check, so malformed fields fail with ArgumentException
        // or a decoding error rather than a hash mismatch.
        Validate();
        // The comparison runs in fixed time so the result does not depend on how many leading
        // characters match.
        if (verifyPayloadHash && !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(CompletionPayloadSha256, ComputeCompletionPayloadSha256()))
            throw new InvalidDataException("The session-resume completion hash is invalid.");
    }

    public int ContractVersion => CurrentContractVersion;
    public Guid RecoveryRequestId { get; }
    public Guid PairingCodeId { get; }
    public Guid ChallengeId { get; }
    public HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor { get; }
    /// <summary>
    /// These values are read from the descriptor and written flat into the JSON, next to the
    /// receipt's own fields.
    /// </summary>
    public int BusinessId => Descriptor.BusinessId;
    public string NodeId => Descriptor.NodeId;
    public Guid CloudBridgeDeviceId => Descriptor.CloudBridgeDeviceId;
    public Guid BridgeTokenId => Descriptor.BridgeTokenId;
    public long CurrentKeyGeneration => Descriptor.CurrentKeyGeneration;
    public string CurrentKeyId => Descriptor.CurrentKeyId;
    public string ActivationReceiptSha256 => Descriptor.ActivationReceiptSha256;
    public string TokenCommitmentSha256 { get; }
    public DateTimeOffset CompletedAtUtc { get; }
    public string ServerSigningKeyId { get; }
    public string CompletionPayloadSha256 { get; }
    public string Signature { get; }

    public static HybridEdgeBridgeSessionResumeCompletionReceiptV1 Issue(
        Guid recoveryRequestId, Guid pairingCodeId, Guid challengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 descriptor, string tokenCommitmentSha256,
        DateTimeOffset completedAtUtc, ECDsa serverSigningKey)
    {
        // The key must pass the private P-256 check before any other input is looked at, because
        // the key id and the signature both come from it.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.RequirePrivateP256(serverSigningKey);
        descriptor.Validate(); ValidateIdentity(recoveryRequestId, pairingCodeId, challengeId);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(tokenCommitmentSha256, nameof(tokenCommitmentSha256));
        ValidateCompletedAt(completedAtUtc);
        // The key id is derived from the signing key itself, so ServerSigningKeyId always names
        // the key that produced the signature.
        var keyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(serverSigningKey);
        // The first instance only exists to compute the payload hash. The zero hash and the
        // placeholder signature are never hashed, because Serialize(false) leaves both out, and they
        // only need to pass the format checks in Validate.
        var unsigned = new HybridEdgeBridgeSessionResumeCompletionReceiptV1(recoveryRequestId, pairingCodeId, challengeId, descriptor, tokenCommitmentSha256, completedAtUtc, keyId, new string('0', 64), PlaceholderSignature(), false);
        var hash = unsigned.ComputeCompletionPayloadSha256();
        var signature = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(serverSigningKey, hash);
        // This constructor hashes the fields again and compares the result with the hash just
        // signed, so a change that makes the two serialized forms differ fails here.
        return new HybridEdgeBridgeSessionResumeCompletionReceiptV1(recoveryRequestId, pairingCodeId, challengeId, descriptor, tokenCommitmentSha256, completedAtUtc, keyId, hash, signature);
    }

    public byte[] GetCanonicalJsonUtf8() => Serialize(true);

    /// <summary>
    /// Unlike the payload hash, this hash covers the full canonical JSON, including the payload
    /// hash and the signature, and it uses no domain prefix.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try { return HybridEdgeCommandTransportGuardV1.ComputeSha256(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public string ComputeCompletionPayloadSha256()
    {
        // Serialize(false) leaves out completionPayloadSha256 and signature, so the hash does not
        // depend on itself or on the signature over it.
        var bytes = Serialize(false);
        try { return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ComputeDomainSeparatedSha256(SignatureDomain, bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    /// <summary>
    /// Only the signature is checked here; the payload hash was already compared against the fields
    /// when the instance was built.
    /// </summary>
    public bool VerifyServerSignature(ECDsa serverVerificationKey)
        => HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(serverVerificationKey, ServerSigningKeyId, CompletionPayloadSha256, Signature);

    public static HybridEdgeBridgeSessionResumeCompletionReceiptV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Accepted input is 1 to 16384 bytes; anything larger is rejected before any JSON parsing.
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
            throw new InvalidDataException("The session-resume completion receipt is empty or oversized.");
        // The input is copied into an array that the finally block can zero; canonical starts
        // empty so zeroing it is harmless if parsing fails before it is assigned.
        var input = canonicalJsonUtf8.ToArray(); var canonical = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(input);
            var root = document.RootElement;
            var expected = new[] { "activationReceiptSha256", "bridgeTokenId", "businessId", "challengeId", "cloudBridgeDeviceId", "completedAtUtc", "completionPayloadSha256", "contractVersion", "currentKeyGeneration", "currentKeyId", "nodeId", "pairingCodeId", "recoveryRequestId", "serverSigningKeyId", "signature", "tokenCommitmentSha256" };
            // SequenceEqual compares against the names in ordinal order, so a missing, extra,
            // duplicated or reordered member all fail here; the Required helpers below can then
            // assume every member is present.
            if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Select(property => property.Name).SequenceEqual(expected, StringComparer.Ordinal) || root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The session-resume completion receipt shape is invalid.");
            // Numbers are read with GetInt32 and GetInt64, so a non-number throws
            // InvalidOperationException and an out-of-range number throws FormatException; the
            // catch below maps both to InvalidDataException.
            var descriptor = new HybridEdgeBridgeSessionResumeDescriptorV1(root.GetProperty("businessId").GetInt32(), RequiredString(root, "nodeId"), RequiredGuid(root, "cloudBridgeDeviceId"), RequiredGuid(root, "bridgeTokenId"), root.GetProperty("currentKeyGeneration").GetInt64(), RequiredString(root, "currentKeyId"), RequiredString(root, "activationReceiptSha256"));
            // Building the receipt rejects the input if completionPayloadSha256 does not match the
            // hash recomputed from the parsed fields.
            var parsed = new HybridEdgeBridgeSessionResumeCompletionReceiptV1(RequiredGuid(root, "recoveryRequestId"), RequiredGuid(root, "pairingCodeId"), RequiredGuid(root, "challengeId"), descriptor, RequiredString(root, "tokenCommitmentSha256"), RequiredTimestamp(root, "completedAtUtc"), RequiredString(root, "serverSigningKeyId"), RequiredString(root, "completionPayloadSha256"), RequiredString(root, "signature"));
            canonical = parsed.GetCanonicalJsonUtf8();
            // Writing the receipt again and comparing bytes rejects input that is valid JSON but
            // not canonical, such as extra whitespace, escaped characters, or another spelling of
            // the same timestamp or GUID.
            if (!CryptographicOperations.FixedTimeEquals(input, canonical))
                throw new InvalidDataException("The session-resume completion receipt is not canonical.");
            return parsed;
        }
        catch (InvalidDataException) { throw; }
        catch (Exception caught) when (caught is JsonException or ArgumentException or FormatException or InvalidOperationException or OverflowException) { throw new InvalidDataException("The session-resume completion receipt is invalid.", caught); }
        finally { CryptographicOperations.ZeroMemory(input); CryptographicOperations.ZeroMemory(canonical); }
    }

    public static HybridEdgeBridgeSessionResumeCompletionReceiptV1 ParseAndVerify(ReadOnlySpan<byte> canonicalJsonUtf8, ECDsa serverKey)
    {
        // Shape, canonical form and payload hash are checked first; the signature is checked only
        // after all of those pass.
        var parsed = Parse(canonicalJsonUtf8);
        // A bad signature throws CryptographicException instead of InvalidDataException, so
        // callers can tell a forged receipt from a malformed one.
        if (!parsed.VerifyServerSignature(serverKey)) throw new CryptographicException("The session-resume completion receipt signature is invalid.");
        return parsed;
    }
    public override string ToString() => $"{nameof(HybridEdgeBridgeSessionResumeCompletionReceiptV1)} {{ Scope = [REDACTED], Completion = [REDACTED] }}}}";

    /// <summary>
    /// Members are written in ordinal name order, matching the expected list in Parse; if either
    /// side changes alone, every receipt fails the canonical check.
    /// </summary>
    private byte[] Serialize(bool includeEvidence)
    {
        using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject(); writer.WriteString("activationReceiptSha256", ActivationReceiptSha256); writer.WriteString("bridgeTokenId", BridgeTokenId); writer.WriteNumber("businessId", BusinessId); writer.WriteString("challengeId", ChallengeId); writer.WriteString("cloudBridgeDeviceId", CloudBridgeDeviceId); writer.WriteString("completedAtUtc", CanonicalUtcTimestampV1.Format(CompletedAtUtc));
            if (includeEvidence) writer.WriteString("completionPayloadSha256", CompletionPayloadSha256);
            writer.WriteNumber("contractVersion", ContractVersion); writer.WriteNumber("currentKeyGeneration", CurrentKeyGeneration); writer.WriteString("currentKeyId", CurrentKeyId); writer.WriteString("nodeId", NodeId); writer.WriteString("pairingCodeId", PairingCodeId); writer.WriteString("recoveryRequestId", RecoveryRequestId);
            writer.WriteString("serverSigningKeyId", ServerSigningKeyId); if (includeEvidence) writer.WriteString("signature", Signature);
            writer.WriteString("tokenCommitmentSha256", TokenCommitmentSha256); writer.WriteEndObject();
        }
        var bytes = stream.ToArray();
        // An oversized result is zeroed before the throw, so no copy of it is left behind.
        if (bytes.Length > MaximumCanonicalBytes) { CryptographicOperations.ZeroMemory(bytes); throw new InvalidDataException("The session-resume completion receipt is oversized."); }
        return bytes;
    }

    private void Validate()
    {
        Descriptor.Validate(); ValidateIdentity(RecoveryRequestId, PairingCodeId, ChallengeId);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(TokenCommitmentSha256, nameof(TokenCommitmentSha256)); ValidateCompletedAt(CompletedAtUtc);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(ServerSigningKeyId, nameof(ServerSigningKeyId)); HybridEdgeCommandTransportGuardV1.ValidateSha256(CompletionPayloadSha256, nameof(CompletionPayloadSha256));
        // The signature is decoded only to check that it is a well-formed low-S P-256 signature;
        // it is not verified here, and the decoded bytes are zeroed.
        var signature = P256LowSSignature.DecodeBase64Url(Signature); CryptographicOperations.ZeroMemory(signature);
    }
    private static void ValidateIdentity(Guid recoveryRequestId, Guid pairingCodeId, Guid challengeId)
    { if (recoveryRequestId == Guid.Empty || pairingCodeId == Guid.Empty || challengeId == Guid.Empty) throw new ArgumentException("The session-resume completion identity is invalid."); }
    private static void ValidateCompletedAt(DateTimeOffset value)
    { if (value == default || value.Offset != TimeSpan.Zero || !CanonicalUtcTimestampV1.TryParse(CanonicalUtcTimestampV1.Format(value), out _)) throw new ArgumentException("The session-resume completion time is invalid."); }
    /// <summary>
    /// A throwaway P-256 key signs a fixed hash, so the placeholder is a well-formed low-S signature
    /// that Validate accepts; it is never verified.
    /// </summary>
    private static string PlaceholderSignature()
    { using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256); return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(key, new string('1', 64)); }
    /// <summary>
    /// Only a JSON string is accepted, so a number or null in a string member is rejected instead
    /// of being converted.
    /// </summary>
    private static string RequiredString(JsonElement root, string name) => root.GetProperty(name).ValueKind == JsonValueKind.String ? root.GetProperty(name).GetString() ?? throw new InvalidDataException($"The '{name}' member is invalid.") : throw new InvalidDataException($"The '{name}' member is invalid.");
    /// <summary>
    /// The text must pass the canonical UUID check before ParseExact with "D", which reads only the
    /// 36-character hyphenated form without braces.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name) { var value = RequiredString(root, name); HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name); return Guid.ParseExact(value, "D"); }
    /// <summary>
    /// A timestamp that CanonicalUtcTimestampV1 cannot parse is rejected here; ValidateCompletedAt
    /// then checks it again when the receipt is built.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name) => CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value) ? value : throw new InvalidDataException($"The '{name}' time is invalid.");
}
