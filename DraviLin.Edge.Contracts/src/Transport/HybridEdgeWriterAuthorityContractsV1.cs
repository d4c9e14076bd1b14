/*
 * Defines the signed writer lease payload, the challenge and acquire request records, and a
 * protocol class that proves an ECDSA key is held by signing a challenge. The payload constructor
 * validates every field before storing it, so any instance that exists has passed those checks.
 * SignPossession and VerifyPossession share ComputeProofHash, which validates the challenge,
 * serializes it to web-style JSON, canonicalizes the bytes, and hashes them with a
 * domain-separated SHA-256. Because both sides hash the same canonical form, changing any
 * serialized challenge field invalidates the proof.
 */
using System.Globalization;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Signed core-issued writer lease authority.
/// </summary>
public sealed record HybridEdgeWriterAuthorityPayloadV1
{
    /// <summary>
    /// These backing fields are assigned only at the end of the constructor, after every check has
    /// passed.
    /// </summary>
    private readonly int _businessId;
    private readonly Guid _bridgeDeviceId;
    private readonly string _nodeId = null!;
    private readonly long _fencingEpoch;
    private readonly DateTimeOffset _issuedAtUtc;
    private readonly DateTimeOffset _expiresAtUtc;
    private readonly Guid _bridgeTokenId;
    private readonly string? _signingKeyId;
    private readonly long _keyGeneration;

    public HybridEdgeWriterAuthorityPayloadV1(
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        long fencingEpoch,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc,
        Guid bridgeTokenId,
        string? signingKeyId,
        long keyGeneration)
    {
        // The identity instance is discarded. Only the checks in its constructor matter here, so
        // the identity's rules also apply to the payload.
        new HybridEdgeWriterIdentityV1(
            businessId,
            bridgeDeviceId,
            nodeId,
            fencingEpoch,
            issuedAtUtc,
            expiresAtUtc);

        // A payload is keyless only when it has no key id and generation 0. For example, key id
        // "k1" with generation 0 is not keyless, and it fails because the generation is not above
        // 0.
        bool keyless = signingKeyId is null && keyGeneration == 0;
        // The epoch must be durable and the token id must be non-empty. A keyed payload needs a
        // generation of at least 1 and below long.MaxValue.
        if (!HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(fencingEpoch)
            || bridgeTokenId == Guid.Empty
            || !keyless && (keyGeneration <= 0 || keyGeneration == long.MaxValue))
        {
            throw new ArgumentException("Invalid core writer authority.");
        }

        // A key id is only checked for length when a key is present. It is limited to 128
        // characters.
        if (!keyless)
            HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
                signingKeyId!,
                128,
                nameof(signingKeyId));

        _businessId = businessId;
        _bridgeDeviceId = bridgeDeviceId;
        _nodeId = nodeId;
        _fencingEpoch = fencingEpoch;
        _issuedAtUtc = issuedAtUtc;
        _expiresAtUtc = expiresAtUtc;
        _bridgeTokenId = bridgeTokenId;
        _signingKeyId = signingKeyId;
        _keyGeneration = keyGeneration;
    }

    public int ContractVersion => HybridEdgeWriterAuthorityProtocolV1.ContractVersion;
    public int BusinessId => _businessId;
    public Guid BridgeDeviceId => _bridgeDeviceId;
    public string NodeId => _nodeId;
    public long FencingEpoch => _fencingEpoch;
    public DateTimeOffset IssuedAtUtc => _issuedAtUtc;
    public DateTimeOffset ExpiresAtUtc => _expiresAtUtc;
    public Guid BridgeTokenId => _bridgeTokenId;
    public string? SigningKeyId => _signingKeyId;
    public long KeyGeneration => _keyGeneration;
    /// <summary>
    /// JsonIgnore keeps this derived flag out of the serialized payload.
    /// </summary>
    [JsonIgnore] public bool IsKeyless => SigningKeyId is null;

    /// <summary>
    /// Rebuilds the identity from the stored fields and drops the token id and the signing-key
    /// fields.
    /// </summary>
    public HybridEdgeWriterIdentityV1 ToWriterIdentity() =>
        new(
            BusinessId,
            BridgeDeviceId,
            NodeId,
            FencingEpoch,
            IssuedAtUtc,
            ExpiresAtUtc);
}

/// <summary>
/// Authority-minted challenge request. Payload business and bridge identity are
/// supplied by the authenticated edge connection, not trusted from this body.
/// </summary>
public sealed record HybridEdgeWriterChallengeRequestV1(
    string NodeId,
    string? SigningKeyId = null,
    long KeyGeneration = 0)
{
    /// <summary>
    /// Derived from the two key fields and never serialized.
    /// </summary>
    [JsonIgnore]
    public bool IsKeyless => SigningKeyId is null && KeyGeneration == 0;
}

public sealed record HybridEdgeWriterChallengeV1(
    Guid ChallengeId,
    int BusinessId,
    Guid BridgeDeviceId,
    Guid BridgeTokenId,
    string NodeId,
    string? SigningKeyId,
    long KeyGeneration,
    string NonceBase64Url,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc)
{
    /// <summary>
    /// Excluding this flag from JSON matters here because the challenge is serialized to build the
    /// proof hash.
    /// </summary>
    [JsonIgnore]
    public bool IsKeyless => SigningKeyId is null && KeyGeneration == 0;
}

/// <summary>
/// The request refers to a challenge by its id and carries the base64url signature produced by
/// SignPossession.
/// </summary>
public sealed record HybridEdgeWriterAcquireRequestV1(
    Guid ChallengeId,
    string ProofBase64Url);

public static class HybridEdgeWriterAuthorityProtocolV1
{
    public const int ContractVersion = 1;
    public const int ChallengeLifetimeSeconds = 120;
    /// <summary>
    /// Mixed into the proof hash so that a signature made for this purpose does not match hashes
    /// built for other domains.
    /// </summary>
    private const string ProofDomain =
        "DraviLin.HybridEdge.WriterPossession.v1";

    /// <summary>
    /// Web defaults produce camelCase property names, and those names become part of the canonical
    /// bytes that are hashed.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(
        JsonSerializerDefaults.Web);

    /// <summary>
    /// Returns the lowercase hex SHA-256 of the fixed prefix, a newline, and the invariant decimal
    /// id. For example, business 42 hashes the prefix followed by "\n42". An id of zero or below
    /// throws.
    /// </summary>
    public static string ComputeScopeSha256(int businessId)
    {
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DraviLin.HybridEdge.WriterAuthority.v1\n" +
            businessId.ToString(CultureInfo.InvariantCulture))));
    }

    /// <summary>
    /// Proof-possession only. It does not authenticate a key as authorized.
    /// </summary>
    public static string SignPossession(
        ECDsa signingKey,
        HybridEdgeWriterChallengeV1 challenge) =>
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.SignHash(
            signingKey,
            ComputeProofHash(challenge));

    /// <summary>
    /// Invalid challenges, malformed proofs and cryptographic failures all return false instead of
    /// throwing. SignPossession does not catch these errors.
    /// </summary>
    public static bool VerifyPossession(
        ECDsa verificationKey,
        HybridEdgeWriterChallengeV1 challenge,
        string proofBase64Url)
    {
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.VerifyHash(
                verificationKey,
                challenge.SigningKeyId,
                ComputeProofHash(challenge),
                proofBase64Url);
        }
        catch (Exception exception) when (exception is ArgumentException
            or CryptographicException or FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sign and verify both run this validation, so neither will produce or accept a proof over a
    /// malformed challenge.
    /// </summary>
    private static string ComputeProofHash(HybridEdgeWriterChallengeV1 challenge)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateScope(
            challenge.BusinessId,
            challenge.NodeId,
            challenge.BridgeDeviceId,
            challenge.BridgeTokenId,
            challenge.KeyGeneration);
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            challenge.SigningKeyId,
            128,
            nameof(challenge));
        // The challenge window is validated against the 120-second challenge lifetime.
        HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.ValidateWindow(
            challenge.IssuedAtUtc,
            challenge.IssuedAtUtc,
            challenge.ExpiresAtUtc,
            TimeSpan.FromSeconds(ChallengeLifetimeSeconds));
        // A challenge with an empty id is rejected.
        if (challenge.ChallengeId == Guid.Empty)
            throw new ArgumentException("Challenge identity is required.");

        // The nonce is decoded only to check that it is exactly 32 bytes. The hash covers the
        // nonce's base64url text through serialization, not these bytes.
        var nonce = HybridEdgeOperationAdmissionKeyBootstrapProtocolV3.DecodeBase64Url(
            challenge.NonceBase64Url,
            32,
            nameof(challenge));
        try
        {
            if (nonce.Length != 32) throw new ArgumentException("A 256-bit nonce is required.");
        }
        finally { CryptographicOperations.ZeroMemory(nonce); }

        // The whole challenge record is serialized, and canonicalizing it gives signer and
        // verifier identical bytes. Both buffers are zeroed after hashing.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(challenge, JsonOptions);
        var canonical = CanonicalJsonV1.CanonicalizeToUtf8(bytes);
        try
        {
            return HybridEdgeOperationAdmissionKeyBootstrapProtocolV3
                .ComputeDomainSeparatedSha256(ProofDomain, canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }
}
