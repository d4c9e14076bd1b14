/*
 * Builds, signs, serializes and parses a server-issued receipt that activates an edge node's
 * operation-admission key for a bounded time window. Issue checks the node's key-proof request
 * against a challenge key and derives a genesis commitment over the scope, key and clock epoch. It
 * then signs a domain-separated hash of the payload JSON. Parse accepts only bytes identical to
 * what Serialize would produce, and ParseAndVerify adds the server-signature check. Issue and
 * Parse both end in the private constructor, which reruns ValidateCore and recomputes the payload
 * hash, so an instance never holds fields that disagree with its hash.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeOperationAdmissionKeyActivationReceiptV3
{
    /// <summary>
    /// Written into every serialization and required to equal 3 on Parse; it is part of the signed
    /// payload, so changing it in a receipt breaks the payload hash.
    /// </summary>
    public const int CurrentContractVersion = 3;
    /// <summary>
    /// Cap of 24 × 1024 = 24576 bytes, enforced on raw input in Parse and on every output of
    /// Serialize, so an accepted receipt always re-serializes within the same limit.
    /// </summary>
    public const int MaximumCanonicalBytes = 24 * 1024;
    /// <summary>
    /// Domain passed to the domain-separated hash of the payload-only JSON; that digest is what the
    /// receipt key signs and what ActivationPayloadSha256 must match.
    /// </summary>
    public const string SignatureDomain =
        "DraviLin.Edge.OperationAdmission.KeyActivation.v3";
    /// <summary>
    /// Separate domain for the genesis commitment, so that digest is computed under a different
    /// domain string than the payload signature hash.
    /// </summary>
    public const string GenesisCommitmentDomain =
        "DraviLin.Edge.OperationAdmission.ClockGenesis.v3";

    /// <summary>
    /// Limit on ExpiresAtUtc minus NotBeforeUtc; the checks use '&gt;', so exactly 30 days is
    /// accepted and 30 days plus one tick is rejected.
    /// </summary>
    private static readonly TimeSpan MaximumValidity = TimeSpan.FromDays(30);
    /// <summary>
    /// Holds every signed field; the payload hash and signature live outside it because they are
    /// computed from its serialization.
    /// </summary>
    private readonly ActivationCore core;

    /// <summary>
    /// The only construction point, used by both Issue and Parse. It validates the core, checks
    /// that the hash text is a SHA-256 string and that the signature decodes, then recomputes the
    /// payload hash from the core and compares it in fixed time. The signature itself is not
    /// verified here, because that needs a server key; VerifyServerSignature does it.
    /// </summary>
    private HybridEdgeOperationAdmissionKeyActivationReceiptV3(
        ActivationCore core,
        string activationPayloadSha256,
        string signature)
    {
        ValidateCore(core);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            activationPayloadSha256,
            nameof(activationPayloadSha256));
        // Decoding only proves that the signature text is acceptable to the decoder; the decoded
        // bytes are not kept and are wiped at once.
        CryptographicOperations.ZeroMemory(
            P256LowSSignature.DecodeBase64Url(signature));
        this.core = core;
        ActivationPayloadSha256 = activationPayloadSha256;
        Signature = signature;
        // Recomputation must run after core is assigned, because ComputeActivationPayloadSha256
        // reads the instance field.
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                ActivationPayloadSha256,
                ComputeActivationPayloadSha256()))
        {
            throw new InvalidDataException(
                "The operation-admission activation hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;
    public DateTimeOffset ActivatedAtUtc => core.ActivatedAtUtc;
    public int BusinessId => core.BusinessId;
    public string NodeId => core.NodeId;
    public Guid CloudBridgeDeviceId => core.CloudBridgeDeviceId;
    public Guid BridgeTokenId => core.BridgeTokenId;
    public long KeyGeneration => core.KeyGeneration;
    public string KeyId => core.KeyId;
    public string SubjectPublicKeyInfoSha256 => core.SubjectPublicKeyInfoSha256;
    public Guid RequestId => core.RequestId;
    public string RegistrationRequestSha256 => core.RegistrationRequestSha256;
    public string ClockEpochId => core.ClockEpochId;
    public string GenesisNonce => core.GenesisNonce;
    public string GenesisAdmissionRecordSha256 =>
        core.GenesisAdmissionRecordSha256;
    public DateTimeOffset TrustedTimeFloorUtc => core.TrustedTimeFloorUtc;
    public DateTimeOffset NotBeforeUtc => core.NotBeforeUtc;
    public DateTimeOffset ExpiresAtUtc => core.ExpiresAtUtc;
    public string ServerSigningKeyId => core.ServerSigningKeyId;
    /// <summary>
    /// Domain-separated SHA-256 of the payload JSON without this member and Signature; the
    /// constructor guarantees it matches the core.
    /// </summary>
    public string ActivationPayloadSha256 { get; }
    public string Signature { get; }

    /// <summary>
    /// Overload for one P-256 key that both verifies the challenge in the request and signs the
    /// receipt, so that key must hold its private part.
    /// </summary>
    public static HybridEdgeOperationAdmissionKeyActivationReceiptV3 Issue(
        HybridEdgeOperationAdmissionKeyProofRequestV3 request,
        string clockEpochId,
        string genesisNonce,
        DateTimeOffset trustedTimeFloorUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        ECDsa serverSigningKey)
    {
        return Issue(
            request,
            clockEpochId,
            genesisNonce,
            trustedTimeFloorUtc,
            notBeforeUtc,
            expiresAtUtc,
            serverSigningKey,
            serverSigningKey);
    }

    /// <summary>
    /// Checks, in order, that the challenge key is P-256, that the receipt key is a private P-256
    /// key, that the request's proof verifies under the challenge key, that the time window is well
    /// formed, and that the epoch id and nonce are well formed. Only after all of these pass is the
    /// core built and signed.
    /// </summary>
    public static HybridEdgeOperationAdmissionKeyActivationReceiptV3 Issue(
        HybridEdgeOperationAdmissionKeyProofRequestV3 request,
        string clockEpochId,
        string genesisNonce,
        DateTimeOffset trustedTimeFloorUtc,
        DateTimeOffset notBeforeUtc,
        DateTimeOffset expiresAtUtc,
        ECDsa challengeVerificationKey,
        ECDsa receiptSigningKey)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(challengeVerificationKey);
        if (!EdgeBundleSignatureProtocolV1.IsP256(challengeVerificationKey))
        {
            throw new ArgumentException(
                "A P-256 challenge verification key is required.",
                nameof(challengeVerificationKey));
        }

        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
            .RequirePrivateP256(receiptSigningKey);

        // This is the only check of the node's proof. A failure raises CryptographicException,
        // distinct from the ArgumentException thrown for malformed parameters.
        if (!request.Verify(challengeVerificationKey))
        {
            throw new CryptographicException(
                "The operation-admission key proof is untrusted.");
        }
        // All three instants must be UTC, with NotBefore <= floor < Expires and a span of at most
        // 30 days, and the floor must lie inside the request challenge's validity. Example: floor
        // 12:00 and NotBefore 11:00 with Expires at 11:00 thirty days later passes; Expires at
        // 12:00 the same day fails, because the floor must be strictly earlier. ValidateCore
        // repeats every check except the challenge one.
        if (trustedTimeFloorUtc == default
            || trustedTimeFloorUtc.Offset != TimeSpan.Zero
            || !request.Challenge.IsCurrent(trustedTimeFloorUtc)
            || notBeforeUtc.Offset != TimeSpan.Zero
            || expiresAtUtc.Offset != TimeSpan.Zero
            || notBeforeUtc > trustedTimeFloorUtc
            || trustedTimeFloorUtc >= expiresAtUtc
            || expiresAtUtc - notBeforeUtc > MaximumValidity)
        {
            throw new ArgumentException(
                "The operation-admission activation time window is invalid.");
        }

        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            clockEpochId,
            nameof(clockEpochId));
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(
            genesisNonce,
            nameof(genesisNonce));
        // The commitment binds scope, key id, clock epoch and nonce. ValidateCore recomputes it
        // from the stored fields, so a change to any of them invalidates the receipt.
        string committedGenesis = ComputeGenesisAdmissionRecordSha256(
            request.BusinessId,
            request.NodeId,
            request.CloudBridgeDeviceId,
            request.BridgeTokenId,
            request.KeyGeneration,
            request.KeyId,
            clockEpochId,
            genesisNonce);

        // The floor is passed twice, as ActivatedAtUtc and as TrustedTimeFloorUtc, which
        // ValidateCore requires to be equal. RegistrationRequestSha256 is the hash of the
        // request's canonical form, and ServerSigningKeyId is derived from the receipt key.
        ActivationCore core = new(
            trustedTimeFloorUtc,
            request.BusinessId,
            request.NodeId,
            request.CloudBridgeDeviceId,
            request.BridgeTokenId,
            request.KeyGeneration,
            request.KeyId,
            request.SubjectPublicKeyInfoSha256,
            request.Challenge.RequestId,
            request.ComputeCanonicalSha256(),
            clockEpochId,
            genesisNonce,
            committedGenesis,
            trustedTimeFloorUtc,
            notBeforeUtc,
            expiresAtUtc,
            EdgeBundleSignatureProtocolV1.ComputeKeyId(receiptSigningKey));
        // Validating before hashing means a core that breaks an invariant, such as a KeyId
        // differing from SubjectPublicKeyInfoSha256, is rejected before anything is signed.
        ValidateCore(core);
        // The signature covers this digest rather than the raw JSON; the constructor recomputes
        // the same digest and compares it.
        string payloadHash = ComputePayloadSha256(core);
        string signature = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
            .SignHash(receiptSigningKey, payloadHash);
        return new HybridEdgeOperationAdmissionKeyActivationReceiptV3(
            core,
            payloadHash,
            signature);
    }
    /// <summary>
    /// Half-open window [NotBeforeUtc, ExpiresAtUtc). A non-UTC offset fails even when the instant
    /// lies inside the window: 13:00+01:00 is refused while 12:00+00:00 passes.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc)
    {
        return nowUtc.Offset == TimeSpan.Zero
            && NotBeforeUtc <= nowUtc
            && nowUtc < ExpiresAtUtc;
    }

    /// <summary>
    /// The payload form omits activationPayloadSha256 and signature; it is the input to the signed
    /// hash.
    /// </summary>
    public byte[] GetCanonicalPayloadJsonUtf8()
    {
        return Serialize(core, payloadSha256: null, signature: null);
    }

    /// <summary>
    /// Full form, including hash and signature; Parse requires input bytes identical to this
    /// output.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        return Serialize(core, ActivationPayloadSha256, Signature);
    }

    public string ComputeActivationPayloadSha256()
    {
        return ComputePayloadSha256(core);
    }

    /// <summary>
    /// Hashes the full canonical JSON, signature included, with the guard's SHA-256 helper.
    /// ComputeActivationPayloadSha256 instead uses the signature domain over the payload-only form.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        byte[] canonical = GetCanonicalJsonUtf8();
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
    /// Checks the stored signature over ActivationPayloadSha256 with the given key and also passes
    /// ServerSigningKeyId to the protocol helper. Parse does not call this; ParseAndVerify does.
    /// </summary>
    public bool VerifyServerSignature(ECDsa serverVerificationKey)
    {
        return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(
            serverVerificationKey,
            ServerSigningKeyId,
            ActivationPayloadSha256,
            Signature);
    }

    /// <summary>
    /// Validates every input, then writes a compact JSON object with members in ordinal-sorted
    /// order and hashes it under GenesisCommitmentDomain. Guids are written by Utf8JsonWriter in
    /// lowercase hyphenated form and the integers as JSON numbers, so identical inputs give
    /// identical bytes and the same digest.
    /// </summary>
    public static string ComputeGenesisAdmissionRecordSha256(
        int businessId,
        string nodeId,
        Guid cloudBridgeDeviceId,
        Guid bridgeTokenId,
        long keyGeneration,
        string keyId,
        string clockEpochId,
        string genesisNonce)
    {
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            businessId,
            nodeId,
            cloudBridgeDeviceId,
            bridgeTokenId,
            keyGeneration);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            clockEpochId,
            nameof(clockEpochId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(keyId, nameof(keyId));
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(
            genesisNonce,
            nameof(genesisNonce));

        using MemoryStream stream = new();
        // The inner using block disposes and flushes the writer before ToArray reads the stream.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("bridgeTokenId", bridgeTokenId);
            writer.WriteNumber("businessId", businessId);
            writer.WriteString("clockEpochId", clockEpochId);
            writer.WriteString("cloudBridgeDeviceId", cloudBridgeDeviceId);
            writer.WriteString("genesisNonce", genesisNonce);
            writer.WriteNumber("keyGeneration", keyGeneration);
            writer.WriteString("keyId", keyId);
            writer.WriteString("nodeId", nodeId);
            writer.WriteEndObject();
        }

        byte[] canonical = stream.ToArray();
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(GenesisCommitmentDomain, canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Accepts only byte-for-byte canonical input. After the size check it parses the JSON,
    /// requires the exact member list and version, and builds the receipt through the validating
    /// constructor. It then re-serializes and compares, so any difference in whitespace, escaping
    /// or order fails. The signature is not checked here.
    /// </summary>
    public static HybridEdgeOperationAdmissionKeyActivationReceiptV3 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty
            || canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw new InvalidDataException(
                "The operation-admission activation is empty or oversized.");
        }

        // Copied so the input can be compared with the rewritten bytes and wiped afterwards.
        byte[] input = canonicalJsonUtf8.ToArray();
        // Starts empty so the finally block can wipe it even when parsing fails before
        // re-serialization.
        byte[] rewritten = [];
        try
        {
            using JsonDocument document = JsonDocument.Parse(input);
            JsonElement root = document.RootElement;
            // Names must appear in exactly this order and count, so missing, extra or duplicated
            // members are refused here, and the later GetProperty calls always find their member.
            RequireExactRoot(root);
            if (root.GetProperty("contractVersion").GetInt32()
                != CurrentContractVersion)
            {
                throw new InvalidDataException(
                    "The operation-admission activation version is invalid.");
            }
            HybridEdgeOperationAdmissionKeyActivationReceiptV3 parsed =
                new(
                    new ActivationCore(
                        RequiredTimestamp(root, "activatedAtUtc"),
                        root.GetProperty("businessId").GetInt32(),
                        RequiredString(root, "nodeId"),
                        RequiredGuid(root, "cloudBridgeDeviceId"),
                        RequiredGuid(root, "bridgeTokenId"),
                        root.GetProperty("keyGeneration").GetInt64(),
                        RequiredString(root, "keyId"),
                        RequiredString(root, "subjectPublicKeyInfoSha256"),
                        RequiredGuid(root, "requestId"),
                        RequiredString(root, "registrationRequestSha256"),
                        RequiredString(root, "clockEpochId"),
                        RequiredString(root, "genesisNonce"),
                        RequiredString(
                            root,
                            "genesisAdmissionRecordSha256"),
                        RequiredTimestamp(root, "trustedTimeFloorUtc"),
                        RequiredTimestamp(root, "notBeforeUtc"),
                        RequiredTimestamp(root, "expiresAtUtc"),
                        RequiredString(root, "serverSigningKeyId")),
                    RequiredString(root, "activationPayloadSha256"),
                    RequiredString(root, "signature"));
            // Re-serialization makes the canonical form the only accepted encoding;
            // FixedTimeEquals also returns false on any length difference.
            rewritten = parsed.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(
                    input,
                    rewritten))
            {
                throw new InvalidDataException(
                    "The operation-admission activation is not canonical.");
            }
            return parsed;
        }
        catch (InvalidDataException)
        {
            // Errors already reported as InvalidDataException, from the shape check, the
            // constructor or the canonical comparison, pass through unchanged.
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException
            or ArgumentException
            or FormatException
            or InvalidOperationException
            or OverflowException)
        {
            // Parser, conversion and validation failures are wrapped into one InvalidDataException
            // that keeps the original as its inner exception. Examples are a string where
            // businessId expects a number, or an ArgumentException from ValidateCore.
            throw new InvalidDataException(
                "The operation-admission activation is invalid.",
                exception);
        }
        finally
        {
            // Both buffers are wiped on every exit path, success included.
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(rewritten);
        }
    }

    /// <summary>
    /// Parse runs first, so structure, commitments and payload hash are confirmed before the
    /// signature is checked with the supplied key.
    /// </summary>
    public static HybridEdgeOperationAdmissionKeyActivationReceiptV3
        ParseAndVerify(
            ReadOnlySpan<byte> canonicalJsonUtf8,
            ECDsa serverVerificationKey)
    {
        HybridEdgeOperationAdmissionKeyActivationReceiptV3 value =
            Parse(canonicalJsonUtf8);
        if (!value.VerifyServerSignature(serverVerificationKey))
        {
            throw new CryptographicException(
                "The operation-admission activation signature is invalid.");
        }
        return value;
    }

    /// <summary>
    /// Shows only the version and key generation; scope, genesis, key and signature are replaced by
    /// fixed markers.
    /// </summary>
    public override string ToString()
    {
        return $"{nameof(
                    HybridEdgeOperationAdmissionKeyActivationReceiptV3)} {{ " +
            $"ContractVersion = {ContractVersion}, " +
            $"KeyGeneration = {KeyGeneration}, " +
            $"Scope = [REDACTED], " +
            $"Genesis = [REDACTED], " +
            $"Key = [REDACTED], " +
            $"Signature = [REDACTED] }}";
    }
    /// <summary>
    /// Immutable set of signed fields. The field order here matches the positional arguments in
    /// Issue and Parse, not the JSON member order.
    /// </summary>
    private sealed record ActivationCore(
        DateTimeOffset ActivatedAtUtc,
        int BusinessId,
        string NodeId,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        long KeyGeneration,
        string KeyId,
        string SubjectPublicKeyInfoSha256,
        Guid RequestId,
        string RegistrationRequestSha256,
        string ClockEpochId,
        string GenesisNonce,
        string GenesisAdmissionRecordSha256,
        DateTimeOffset TrustedTimeFloorUtc,
        DateTimeOffset NotBeforeUtc,
        DateTimeOffset ExpiresAtUtc,
        string ServerSigningKeyId);

    /// <summary>
    /// Shared invariant check for Issue and the constructor. Besides the format checks, it requires
    /// ActivatedAtUtc to equal TrustedTimeFloorUtc, recomputes the genesis commitment from the
    /// stored fields, and requires KeyId to equal SubjectPublicKeyInfoSha256.
    /// </summary>
    private static void ValidateCore(ActivationCore value)
    {
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            value.BusinessId,
            value.NodeId,
            value.CloudBridgeDeviceId,
            value.BridgeTokenId,
            value.KeyGeneration);
        // The time rules mirror those in Issue except the challenge check, which needs the request
        // and so cannot run here. RequestId must not be the empty Guid, and ActivatedAtUtc must
        // not be the default value.
        if (value.RequestId == Guid.Empty
            || value.ActivatedAtUtc == default
            || value.ActivatedAtUtc.Offset != TimeSpan.Zero
            || value.TrustedTimeFloorUtc.Offset != TimeSpan.Zero
            || value.ActivatedAtUtc != value.TrustedTimeFloorUtc
            || value.NotBeforeUtc.Offset != TimeSpan.Zero
            || value.ExpiresAtUtc.Offset != TimeSpan.Zero
            || value.NotBeforeUtc > value.TrustedTimeFloorUtc
            || value.TrustedTimeFloorUtc >= value.ExpiresAtUtc
            || value.ExpiresAtUtc - value.NotBeforeUtc > MaximumValidity)
        {
            throw new ArgumentException(
                "The operation-admission activation binding is invalid.");
        }
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(
            value.ClockEpochId,
            nameof(value.ClockEpochId));
        HybridEdgeCommandTransportGuardV1.ValidateBase64Url(
            value.GenesisNonce,
            nameof(value.GenesisNonce));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.KeyId,
            nameof(value.KeyId));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.SubjectPublicKeyInfoSha256,
            nameof(value.SubjectPublicKeyInfoSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.RegistrationRequestSha256,
            nameof(value.RegistrationRequestSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.GenesisAdmissionRecordSha256,
            nameof(value.GenesisAdmissionRecordSha256));
        HybridEdgeCommandTransportGuardV1.ValidateSha256(
            value.ServerSigningKeyId,
            nameof(value.ServerSigningKeyId));
        string committed = ComputeGenesisAdmissionRecordSha256(
            value.BusinessId,
            value.NodeId,
            value.CloudBridgeDeviceId,
            value.BridgeTokenId,
            value.KeyGeneration,
            value.KeyId,
            value.ClockEpochId,
            value.GenesisNonce);
        // Both comparisons use fixed-time equality. A mismatch raises InvalidDataException rather
        // than the ArgumentException used for format errors.
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                value.GenesisAdmissionRecordSha256,
                committed)
            || !HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                value.KeyId,
                value.SubjectPublicKeyInfoSha256))
        {
            throw new InvalidDataException(
                "The operation-admission activation commitment is invalid.");
        }
    }

    /// <summary>
    /// Hashes the payload-only JSON under SignatureDomain and wipes the buffer afterwards.
    /// </summary>
    private static string ComputePayloadSha256(ActivationCore value)
    {
        byte[] payload = Serialize(value, payloadSha256: null, signature: null);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(SignatureDomain, payload);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Writes members in ordinal-sorted name order so the output is deterministic; RequireExactRoot
    /// lists the same order and must stay in step with it. The hash and signature members appear
    /// only in the full form, each in its sorted place.
    /// </summary>
    private static byte[] Serialize(
        ActivationCore value,
        string? payloadSha256,
        string? signature)
    {
        bool hasPayloadSha = payloadSha256 != null;
        // Hash and signature must be both present or both absent; supplying only one throws, so no
        // half-signed form can be produced.
        if (hasPayloadSha != (signature != null))
        {
            throw new ArgumentException(
                "The activation evidence is incomplete.");
        }
        using MemoryStream stream = new();
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteString(
                "activatedAtUtc",
                CanonicalUtcTimestampV1.Format(
                    value.ActivatedAtUtc));
            if (hasPayloadSha)
            {
                writer.WriteString(
                    "activationPayloadSha256",
                    payloadSha256!);
            }
            writer.WriteString(
                "bridgeTokenId",
                value.BridgeTokenId);
            writer.WriteNumber("businessId", value.BusinessId);
            writer.WriteString(
                "clockEpochId",
                value.ClockEpochId);
            writer.WriteString(
                "cloudBridgeDeviceId",
                value.CloudBridgeDeviceId);
            writer.WriteNumber("contractVersion", CurrentContractVersion);
            writer.WriteString(
                "expiresAtUtc",
                CanonicalUtcTimestampV1.Format(
                    value.ExpiresAtUtc));
            writer.WriteString(
                "genesisAdmissionRecordSha256",
                value.GenesisAdmissionRecordSha256);
            writer.WriteString("genesisNonce", value.GenesisNonce);
            writer.WriteNumber("keyGeneration", value.KeyGeneration);
            writer.WriteString("keyId", value.KeyId);
            writer.WriteString("nodeId", value.NodeId);
            writer.WriteString(
                "notBeforeUtc",
                CanonicalUtcTimestampV1.Format(
                    value.NotBeforeUtc));
            writer.WriteString(
                "registrationRequestSha256",
                value.RegistrationRequestSha256);
            writer.WriteString("requestId", value.RequestId);
            writer.WriteString(
                "serverSigningKeyId",
                value.ServerSigningKeyId);
            if (hasPayloadSha)
            {
                writer.WriteString("signature", signature!);
            }
            writer.WriteString(
                "subjectPublicKeyInfoSha256",
                value.SubjectPublicKeyInfoSha256);
            writer.WriteString(
                "trustedTimeFloorUtc",
                CanonicalUtcTimestampV1.Format(
                    value.TrustedTimeFloorUtc));
            writer.WriteEndObject();
        }
        byte[] result = stream.ToArray();
        // The size cap applies to output too, so Issue fails rather than emitting a receipt that
        // Parse would refuse.
        if (result.Length > MaximumCanonicalBytes)
        {
            CryptographicOperations.ZeroMemory(result);
            throw new InvalidDataException(
                "The operation-admission activation is oversized.");
        }
        return result;
    }

    /// <summary>
    /// Compares the root's member names, in document order and by ordinal comparison, against the
    /// fixed list; a root that is not an object also fails.
    /// </summary>
    private static void RequireExactRoot(JsonElement root)
    {
        string[] names =
        [
            "activatedAtUtc",
            "activationPayloadSha256",
            "bridgeTokenId",
            "businessId",
            "clockEpochId",
            "cloudBridgeDeviceId",
            "contractVersion",
            "expiresAtUtc",
            "genesisAdmissionRecordSha256",
            "genesisNonce",
            "keyGeneration",
            "keyId",
            "nodeId",
            "notBeforeUtc",
            "registrationRequestSha256",
            "requestId",
            "serverSigningKeyId",
            "signature",
            "subjectPublicKeyInfoSha256",
            "trustedTimeFloorUtc"
        ];
        if (root.ValueKind != JsonValueKind.Object
            || !root.EnumerateObject()
                .Select(static item => item.Name)
                .SequenceEqual(names, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "The operation-admission activation shape is invalid.");
        }
    }

    /// <summary>
    /// Requires a JSON string; a null, number or other kind raises InvalidDataException naming the
    /// member.
    /// </summary>
    private static string RequiredString(JsonElement root, string name)
    {
        return root.GetProperty(name).ValueKind == JsonValueKind.String
            && root.GetProperty(name).GetString() is { } value
                ? value
                : throw new InvalidDataException(
                    $"The '{name}' member is invalid.");
    }

    /// <summary>
    /// Canonical-UUID validation runs before ParseExact with "D", which accepts only the
    /// 36-character hyphenated form.
    /// </summary>
    private static Guid RequiredGuid(JsonElement root, string name)
    {
        string value = RequiredString(root, name);
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(value, name);
        return Guid.ParseExact(value, "D");
    }

    /// <summary>
    /// Leaves the format rules to CanonicalUtcTimestampV1; any text it refuses raises
    /// InvalidDataException naming the member.
    /// </summary>
    private static DateTimeOffset RequiredTimestamp(
        JsonElement root,
        string name)
    {
        return CanonicalUtcTimestampV1.TryParse(
                RequiredString(root, name),
                out DateTimeOffset value)
            ? value
            : throw new InvalidDataException(
                $"The '{name}' time is invalid.");
    }
}
