/*
 * Defines a signed, time-limited challenge that lets a bridge resume its session, and its
 * canonical JSON form. The server side calls Issue: it checks the inputs, hashes a payload object
 * with every field except the hash and signature under SignatureDomain, and signs that hash. The
 * receiving side calls Parse or ParseAndVerify, which accept only bytes identical to the type's
 * own serialization and then check the server signature. The holder of the old key signs the full
 * canonical JSON under ProofDomain with SignOldKeyProof, and VerifyOldKeyProof checks that proof.
 * Every construction path runs the private constructor, which validates all fields and recomputes
 * the payload hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeBridgeSessionResumeChallengeV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Upper bound on the full canonical JSON, enforced both when reading input in Parse and when
    /// writing output in GetCanonicalJsonUtf8.
    /// </summary>
    public const int MaximumCanonicalBytes = 16 * 1024;
    public const string SignatureDomain =
        "DraviLin.Edge.Bridge.SessionResume.Challenge.v1";
    public const string ProofDomain =
        "DraviLin.Edge.Bridge.SessionResume.OldKeyProof.v1";

    /// <summary>
    /// Longest allowed span from IssuedAtUtc to ExpiresAtUtc, enforced by ValidateCore.
    /// </summary>
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(2);

    private HybridEdgeBridgeSessionResumeChallengeV1(
        Guid recoveryRequestId,
        Guid pairingCodeId,
        Guid challengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 descriptor,
        string tokenCommitmentSha256,
        string challengeNonce,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        string serverSigningKeyId,
        string challengePayloadSha256,
        string signature)
    {
        RecoveryRequestId = recoveryRequestId;
        PairingCodeId = pairingCodeId;
        ChallengeId = challengeId;
        Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
        TokenCommitmentSha256 = tokenCommitmentSha256;
        ChallengeNonce = challengeNonce;
        IssuedAtUtc = issuedAtUtc;
        NotBeforeUtc = notBeforeUtc;
        ExpiresAtUtc = expiresAtUtc;
        ServerSigningKeyId = serverSigningKeyId;
        ChallengePayloadSha256 = challengePayloadSha256;
        Signature = signature;
        // Validate runs first so the hash recomputation below always sees well-formed fields. The
        // comparison then rejects any instance whose stored payload hash does not match its own
        // fields, so a parsed challenge is internally consistent before its signature is ever
        // checked.
        Validate();
        if (!string.Equals(
                ChallengePayloadSha256,
                ComputeChallengePayloadSha256(),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The resume challenge hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;

    public Guid RecoveryRequestId { get; }

    public Guid PairingCodeId { get; }

    public Guid ChallengeId { get; }

    public HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor { get; }

    public int BusinessId => Descriptor.BusinessId;

    public string NodeId => Descriptor.NodeId;

    public Guid CloudBridgeDeviceId => Descriptor.CloudBridgeDeviceId;

    public Guid BridgeTokenId => Descriptor.BridgeTokenId;

    public long CurrentKeyGeneration => Descriptor.CurrentKeyGeneration;

    public string CurrentKeyId => Descriptor.CurrentKeyId;

    public string ActivationReceiptSha256 => Descriptor.ActivationReceiptSha256;

    public string TokenCommitmentSha256 { get; }

    public string ChallengeNonce { get; }

    public DateTimeOffset IssuedAtUtc { get; }

    public DateTimeOffset NotBeforeUtc { get; }

    public DateTimeOffset ExpiresAtUtc { get; }

    public string ServerSigningKeyId { get; }

    public string ChallengePayloadSha256 { get; }

    public string Signature { get; }

    public static HybridEdgeBridgeSessionResumeChallengeV1 Issue(
        Guid recoveryRequestId,
        Guid pairingCodeId,
        Guid challengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 descriptor,
        string tokenCommitmentSha256,
        string challengeNonce,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        ECDsa serverSigningKey)
    {
        // All key and input checks run before any hashing or signing, so bad input never yields a
        // signature.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
            .RequirePrivateP256(serverSigningKey);
        descriptor.Validate();
        ValidateIdentity(recoveryRequestId, pairingCodeId, challengeId);
        ValidateCommitment(tokenCommitmentSha256);
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(
            challengeNonce,
            nameof(challengeNonce));
        // The key id is derived from the signing key rather than taken as a parameter, so
        // ServerSigningKeyId always names the key that made the signature.
        var serverKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(serverSigningKey);
        // Core holds the ten signed fields, which lets the window check and the payload hash run
        // before an instance exists. The constructor later recomputes the same hash through
        // WriteCore, so ComputePayloadSha256 and WriteCore must emit the same members in the same
        // order, or every freshly issued challenge will throw.
        var core = new Core(
            recoveryRequestId,
            pairingCodeId,
            challengeId,
            descriptor,
            tokenCommitmentSha256,
            challengeNonce,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            serverKeyId);
        ValidateCore(core);
        var payloadHash = ComputePayloadSha256(core);
        var signature = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
            .SignHash(serverSigningKey, payloadHash);
        return new HybridEdgeBridgeSessionResumeChallengeV1(
            recoveryRequestId,
            pairingCodeId,
            challengeId,
            descriptor,
            tokenCommitmentSha256,
            challengeNonce,
            issuedAtUtc,
            notBeforeUtc,
            expiresAtUtc,
            serverKeyId,
            payloadHash,
            signature);
    }

    /// <summary>
    /// The window is half open: a challenge is current from NotBeforeUtc up to, but not including,
    /// ExpiresAtUtc. With expiry at 10:02:00Z, a nowUtc of 10:02:00Z returns false. A nowUtc with a
    /// non-zero offset returns false even when it names the same instant.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc)
    {
        return nowUtc.Offset == TimeSpan.Zero
               && NotBeforeUtc <= nowUtc
               && nowUtc < ExpiresAtUtc;
    }

    public bool VerifyServerSignature(ECDsa serverVerificationKey)
    {
        // The signature is over ChallengePayloadSha256 alone. It still covers every signed field,
        // because the constructor has already confirmed that this hash matches the fields.
        return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(
            serverVerificationKey,
            ServerSigningKeyId,
            ChallengePayloadSha256,
            Signature);
    }

    /// <summary>
    /// The full form adds challengePayloadSha256 and signature to the payload members. The members
    /// are written in ordinal name order, which is the exact list RequireExactRoot demands, so
    /// Parse can compare its input byte for byte with this output.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        writer.WriteStartObject();
        writer.WriteString("activationReceiptSha256", ActivationReceiptSha256);
        writer.WriteString("bridgeTokenId", BridgeTokenId);
        writer.WriteNumber("businessId", BusinessId);
        writer.WriteString("challengeId", ChallengeId);
        writer.WriteString("challengeNonce", ChallengeNonce);
        writer.WriteString(
            "challengePayloadSha256",
            ChallengePayloadSha256);
        writer.WriteString("cloudBridgeDeviceId", CloudBridgeDeviceId);
        writer.WriteNumber("contractVersion", ContractVersion);
        writer.WriteNumber("currentKeyGeneration", CurrentKeyGeneration);
        writer.WriteString("currentKeyId", CurrentKeyId);
        writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
        writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
        writer.WriteString("nodeId", NodeId);
        writer.WriteString("notBeforeUtc", CanonicalUtcTimestampV1.Format(NotBeforeUtc));
        writer.WriteString("pairingCodeId", PairingCodeId);
        writer.WriteString("recoveryRequestId", RecoveryRequestId);
        writer.WriteString("serverSigningKeyId", ServerSigningKeyId);
        writer.WriteString("signature", Signature);
        writer.WriteString("tokenCommitmentSha256", TokenCommitmentSha256);
        writer.WriteEndObject();
        writer.Flush();
        var bytes = stream.ToArray();
        // The buffer is zeroed before throwing, so oversized output is never left in memory or
        // returned.
        if (bytes.Length > MaximumCanonicalBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new InvalidDataException("The resume challenge is oversized.");
        }

        return bytes;
    }

    /// <summary>
    /// Produces the payload without the hash and signature members. Its bytes are what
    /// ChallengePayloadSha256 is computed over.
    /// </summary>
    public byte[] GetCanonicalPayloadJsonUtf8()
    {
        using var stream = new MemoryStream();
        using var writer = new Utf8JsonWriter(stream);
        WriteCore(writer);
        writer.Flush();
        return stream.ToArray();
    }

    public string ComputeChallengePayloadSha256()
    {
        // The serialized payload is zeroed in finally whether or not hashing succeeds. Only the
        // hash string leaves this method.
        var data = GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(
                    SignatureDomain,
                    data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    /// <summary>
    /// Hashes the full form, signature included, with a plain SHA-256 and no domain string. This
    /// differs from ComputeChallengePayloadSha256, which hashes only the payload under
    /// SignatureDomain.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var data = GetCanonicalJsonUtf8();
        try
        {
            return HybridEdgeCommandTransportGuardV1.ComputeSha256(data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    public static string SignOldKeyProof(
        HybridEdgeBridgeSessionResumeChallengeV1 challenge,
        ECDsa oldSigningKey)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
            .RequirePrivateP256(oldSigningKey);
        // The proof hashes the full canonical JSON, including the server's signature and payload
        // hash, so it binds the old key to this exact signed challenge. ProofDomain keeps this
        // hash separate from the SignatureDomain hash over the payload.
        var data = challenge.GetCanonicalJsonUtf8();
        try
        {
            var hash = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(ProofDomain, data);
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .SignHash(oldSigningKey, hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    public bool VerifyOldKeyProof(
        string signatureBase64Url,
        ECDsa oldVerificationKey)
    {
        ArgumentNullException.ThrowIfNull(oldVerificationKey);
        // The canonical bytes are produced outside the try, so an oversized challenge throws here
        // instead of returning false. A null key also throws, through the guard above.
        var data = GetCanonicalJsonUtf8();
        var hash = Array.Empty<byte>();
        var signature = Array.Empty<byte>();
        try
        {
            // The domain-separated hash is returned as a hex string, so it is turned back into raw
            // bytes before ECDsa.VerifyHash is called.
            hash = Convert.FromHexString(
                HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                    .ComputeDomainSeparatedSha256(ProofDomain, data));
            signature = P256LowSSignature.DecodeBase64Url(signatureBase64Url);
            // IEEE P1363 format means the signature is the fixed-width r and s values
            // concatenated, not a DER sequence.
            return oldVerificationKey.VerifyHash(
                hash,
                signature,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception exception) when (
            exception is ArgumentException or CryptographicException)
        {
            return false;
        }
        finally
        {
            // All three buffers are zeroed on every path. Buffers that were never filled are still
            // the empty arrays set above, so zeroing them does nothing.
            CryptographicOperations.ZeroMemory(data);
            CryptographicOperations.ZeroMemory(hash);
            CryptographicOperations.ZeroMemory(signature);
        }
    }

    public static HybridEdgeBridgeSessionResumeChallengeV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // The size check runs before any copy or JSON parsing, so empty or huge input is rejected
        // cheaply.
        if (canonicalJsonUtf8.IsEmpty
            || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException("The resume challenge is empty or oversized.");
        }

        // The input is copied into an array so the copy can be zeroed in finally; the caller's
        // span is left as it was.
        var copy = canonicalJsonUtf8.ToArray();
        var normalized = Array.Empty<byte>();
        try
        {
            using var document = JsonDocument.Parse(copy);
            var root = document.RootElement;
            // RequireExactRoot guarantees every member below is present, so GetProperty cannot
            // fail on a missing name. A wrong JSON kind, such as a string businessId, makes
            // GetInt32 throw, and the catch below wraps that error.
            RequireExactRoot(root);
            var descriptor = new HybridEdgeBridgeSessionResumeDescriptorV1(
                root.GetProperty("businessId").GetInt32(),
                RequiredString(root, "nodeId"),
                RequiredGuid(root, "cloudBridgeDeviceId"),
                RequiredGuid(root, "bridgeTokenId"),
                root.GetProperty("currentKeyGeneration").GetInt64(),
                RequiredString(root, "currentKeyId"),
                RequiredString(root, "activationReceiptSha256"));
            var value = new HybridEdgeBridgeSessionResumeChallengeV1(
                RequiredGuid(root, "recoveryRequestId"),
                RequiredGuid(root, "pairingCodeId"),
                RequiredGuid(root, "challengeId"),
                descriptor,
                RequiredString(root, "tokenCommitmentSha256"),
                RequiredString(root, "challengeNonce"),
                RequiredTimestamp(root, "issuedAtUtc"),
                RequiredTimestamp(root, "notBeforeUtc"),
                RequiredTimestamp(root, "expiresAtUtc"),
                RequiredString(root, "serverSigningKeyId"),
                RequiredString(root, "challengePayloadSha256"),
                RequiredString(root, "signature"));
            // contractVersion is never read. Re-serializing writes CurrentContractVersion, so any
            // other value, any whitespace, or any escaping the writer would not reproduce makes
            // the bytes differ and is rejected. For example, {"activationReceiptSha256": ...} with
            // a space after the colon fails here.
            normalized = value.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(copy, normalized))
            {
                throw new InvalidDataException("The resume challenge is not canonical.");
            }

            return value;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            throw new InvalidDataException(
                "The resume challenge is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(normalized);
        }
    }

    public static HybridEdgeBridgeSessionResumeChallengeV1 ParseAndVerify(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        ECDsa serverVerificationKey)
    {
        // Parse runs first, so the signature is checked only on bytes that are canonical and whose
        // payload hash matches their fields.
        var value = Parse(canonicalJsonUtf8);
        if (!value.VerifyServerSignature(serverVerificationKey))
        {
            throw new CryptographicException(
                "The resume challenge signature is invalid.");
        }

        return value;
    }

    public override string ToString()
    {
        return "HybridEdgeBridgeSessionResumeChallengeV1 { Scope = [REDACTED], Challenge = [REDACTED] }}";
    }

    /// <summary>
    /// Re-runs on stored fields the same checks Issue applies to its inputs, plus format checks on
    /// the key id, payload hash and signature. Parsed data therefore meets the same rules as issued
    /// data.
    /// </summary>
    private void Validate()
    {
        Descriptor.Validate();
        ValidateIdentity(RecoveryRequestId, PairingCodeId, ChallengeId);
        ValidateCommitment(TokenCommitmentSha256);
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(ChallengeNonce, nameof(ChallengeNonce));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(ServerSigningKeyId, nameof(ServerSigningKeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            ChallengePayloadSha256,
            nameof(ChallengePayloadSha256));
        // Called only for its checks; the decoded bytes are discarded.
        P256LowSSignature.DecodeBase64Url(Signature);
        ValidateCore(new Core(
            RecoveryRequestId,
            PairingCodeId,
            ChallengeId,
            Descriptor,
            TokenCommitmentSha256,
            ChallengeNonce,
            IssuedAtUtc,
            NotBeforeUtc,
            ExpiresAtUtc,
            ServerSigningKeyId));
    }

    private static void ValidateCore(Core value)
    {
        // Rules: every timestamp has a zero offset, IssuedAtUtc is not the default value,
        // IssuedAtUtc is at or before NotBeforeUtc, NotBeforeUtc is strictly before ExpiresAtUtc,
        // and the whole span is at most two minutes. Example: issued at 10:00:00, not before
        // 10:00:30 and expires at 10:02:00 passes, while expiry at 10:02:01 fails the lifetime
        // test.
        if (value.IssuedAtUtc == default
            || value.IssuedAtUtc.Offset != TimeSpan.Zero
            || value.NotBeforeUtc.Offset != TimeSpan.Zero
            || value.ExpiresAtUtc.Offset != TimeSpan.Zero
            || value.IssuedAtUtc > value.NotBeforeUtc
            || value.NotBeforeUtc >= value.ExpiresAtUtc
            || value.ExpiresAtUtc - value.IssuedAtUtc > MaximumLifetime)
        {
            throw new ArgumentException("The resume challenge window is invalid.");
        }
    }

    private static void ValidateIdentity(
        Guid recoveryRequestId,
        Guid pairingCodeId,
        Guid challengeId)
    {
        // An empty Guid in any of the three identifiers is rejected. Guid.Empty also serializes to
        // a canonical UUID string, so this check is the only thing stopping it.
        if (recoveryRequestId == Guid.Empty
            || pairingCodeId == Guid.Empty
            || challengeId == Guid.Empty)
        {
            throw new ArgumentException("The resume challenge identity is invalid.");
        }
    }

    private static void ValidateCommitment(string value)
    {
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value,
            nameof(TokenCommitmentSha256));
    }

    /// <summary>
    /// Must stay member-for-member identical to ComputePayloadSha256, because the constructor
    /// compares the hash of this output with the hash computed at issue time.
    /// </summary>
    private void WriteCore(Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        writer.WriteString("activationReceiptSha256", ActivationReceiptSha256);
        writer.WriteString("bridgeTokenId", BridgeTokenId);
        writer.WriteNumber("businessId", BusinessId);
        writer.WriteString("challengeId", ChallengeId);
        writer.WriteString("challengeNonce", ChallengeNonce);
        writer.WriteString("cloudBridgeDeviceId", CloudBridgeDeviceId);
        writer.WriteNumber("contractVersion", ContractVersion);
        writer.WriteNumber("currentKeyGeneration", CurrentKeyGeneration);
        writer.WriteString("currentKeyId", CurrentKeyId);
        writer.WriteString("expiresAtUtc", CanonicalUtcTimestampV1.Format(ExpiresAtUtc));
        writer.WriteString("issuedAtUtc", CanonicalUtcTimestampV1.Format(IssuedAtUtc));
        writer.WriteString("nodeId", NodeId);
        writer.WriteString("notBeforeUtc", CanonicalUtcTimestampV1.Format(NotBeforeUtc));
        writer.WriteString("pairingCodeId", PairingCodeId);
        writer.WriteString("recoveryRequestId", RecoveryRequestId);
        writer.WriteString("serverSigningKeyId", ServerSigningKeyId);
        writer.WriteString("tokenCommitmentSha256", TokenCommitmentSha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Builds the payload from Core instead of an instance, because Issue needs the hash before it
    /// can call the constructor. The inner using disposes the writer, which flushes it, before
    /// stream.ToArray reads the bytes.
    /// </summary>
    private static string ComputePayloadSha256(Core value)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString(
                "activationReceiptSha256",
                value.Descriptor.ActivationReceiptSha256);
            writer.WriteString("bridgeTokenId", value.Descriptor.BridgeTokenId);
            writer.WriteNumber("businessId", value.Descriptor.BusinessId);
            writer.WriteString("challengeId", value.ChallengeId);
            writer.WriteString("challengeNonce", value.ChallengeNonce);
            writer.WriteString(
                "cloudBridgeDeviceId",
                value.Descriptor.CloudBridgeDeviceId);
            writer.WriteNumber("contractVersion", CurrentContractVersion);
            writer.WriteNumber("currentKeyGeneration", value.Descriptor.CurrentKeyGeneration);
            writer.WriteString("currentKeyId", value.Descriptor.CurrentKeyId);
            writer.WriteString(
                "expiresAtUtc",
                CanonicalUtcTimestampV1.Format(value.ExpiresAtUtc));
            writer.WriteString(
                "issuedAtUtc",
                CanonicalUtcTimestampV1.Format(value.IssuedAtUtc));
            writer.WriteString("nodeId", value.Descriptor.NodeId);
            writer.WriteString(
                "notBeforeUtc",
                CanonicalUtcTimestampV1.Format(value.NotBeforeUtc));
            writer.WriteString("pairingCodeId", value.PairingCodeId);
            writer.WriteString("recoveryRequestId", value.RecoveryRequestId);
            writer.WriteString("serverSigningKeyId", value.ServerSigningKeyId);
            writer.WriteString("tokenCommitmentSha256", value.TokenCommitmentSha256);
            writer.WriteEndObject();
        }

        var data = stream.ToArray();
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(SignatureDomain, data);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(data);
        }
    }

    private static void RequireExactRoot(JsonElement root)
    {
        // The list is in ordinal name order and matches the member order of GetCanonicalJsonUtf8.
        string[] required =
        [
            "activationReceiptSha256",
            "bridgeTokenId",
            "businessId",
            "challengeId",
            "challengeNonce",
            "challengePayloadSha256",
            "cloudBridgeDeviceId",
            "contractVersion",
            "currentKeyGeneration",
            "currentKeyId",
            "expiresAtUtc",
            "issuedAtUtc",
            "nodeId",
            "notBeforeUtc",
            "pairingCodeId",
            "recoveryRequestId",
            "serverSigningKeyId",
            "signature",
            "tokenCommitmentSha256"
        ];
        // SequenceEqual demands exactly these names, in this order, each once. A missing member,
        // an extra member, a duplicate or a reordering all fail, as does a root that is not an
        // object.
        if (root.ValueKind != JsonValueKind.Object
            || !root.EnumerateObject().Select(property => property.Name)
                .SequenceEqual(required, StringComparer.Ordinal))
        {
            throw new InvalidDataException("The resume challenge shape is invalid.");
        }
    }

    private static string RequiredString(JsonElement root, string name)
    {
        // Only a JSON string is accepted; a JSON null, a number or a boolean fails. The string's
        // content is checked later by the constructor.
        return root.GetProperty(name).ValueKind == JsonValueKind.String
               && root.GetProperty(name).GetString() is { } value
            ? value
            : throw new InvalidDataException("The '" + name + "' member is invalid.");
    }

    private static Guid RequiredGuid(JsonElement root, string name)
    {
        var value = RequiredString(root, name);
        // The canonical UUID check runs before ParseExact with "D", which takes only the
        // 36-character hyphenated form. Any spelling the writer would not reproduce still fails
        // the byte comparison in Parse.
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    private static DateTimeOffset RequiredTimestamp(JsonElement root, string name)
    {
        // Parsing goes through the same CanonicalUtcTimestampV1 used for writing, so a timestamp
        // that parses still has to re-serialize to identical text.
        return CanonicalUtcTimestampV1.TryParse(RequiredString(root, name), out var value)
            ? value
            : throw new InvalidDataException("The '" + name + "' time is invalid.");
    }

    /// <summary>
    /// The signed fields, without the payload hash and signature, which are produced from these
    /// values.
    /// </summary>
    private sealed record Core(
        Guid RecoveryRequestId,
        Guid PairingCodeId,
        Guid ChallengeId,
        HybridEdgeBridgeSessionResumeDescriptorV1 Descriptor,
        string TokenCommitmentSha256,
        string ChallengeNonce,
        DateTimeOffset IssuedAtUtc,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string ServerSigningKeyId);
}
