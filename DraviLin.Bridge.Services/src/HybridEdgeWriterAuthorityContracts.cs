/*
 * Verifies signed writer-authority grants, checks them against the live activation and signing
 * key, and holds the latest accepted grant in memory. HybridEdgeWriterAuthorityVerifier turns an
 * envelope into a HybridEdgeVerifiedWriterAuthority only when the signature, scope, writer
 * identity and time window all match exactly. HybridEdgeWriterAuthorityIdentityVerifier then
 * checks the grant against the active activation record and proves the leased signing key pairs
 * with the activated public key. HybridEdgeWriterAuthorityEvidenceStore accepts grants only in
 * fencing order within one configuration session and forgets them when that session changes.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeVerifiedWriterAuthority(
    HybridEdgeWriterAuthorityPayloadV1 Payload,
    EdgeBundleEnvelopeV1 Envelope)
{
    /// <summary>
    /// Derived from Payload on each access rather than stored, so it cannot disagree with the
    /// payload.
    /// </summary>
    internal HybridEdgeWriterIdentityV1 Identity => Payload.ToWriterIdentity();
}

/// <summary>
/// All mutable state is read and written under _gate, so the flag, the current grant and its
/// session change together.
/// </summary>
internal sealed class HybridEdgeWriterAuthorityEvidenceStore
{
    private readonly ConfigurationService? _configuration;
    private readonly object _gate = new();
    private HybridEdgeVerifiedWriterAuthority? _current;
    /// <summary>
    /// Set to true by both PublishVerified (on success) and RejectCoreAuthority, and never reset
    /// within this class.
    /// </summary>
    private bool _hasCoreAuthority;
    private Configuration? _session;
    public HybridEdgeWriterAuthorityEvidenceStore(ConfigurationService? configuration = null)
        => _configuration = configuration;
    internal bool HasCoreAuthority
    {
        get
        {
            lock (_gate)
                return _hasCoreAuthority;
        }
    }
    internal HybridEdgeVerifiedWriterAuthority? GetSnapshot()
    {
        // Without a configuration service the current grant is always returned. Otherwise it is
        // returned only while the session it was published under still equals the live
        // configuration, so a changed token or device hides it.
        lock (_gate)
            return _configuration is null ||
                _session is not null &&
                SameSession(_session, _configuration.GetConfiguration())
                ? _current
                : null;
    }
    internal bool PublishVerified(HybridEdgeVerifiedWriterAuthority authority,
        Configuration? session = null)
    {
        ArgumentNullException.ThrowIfNull(authority);
        lock (_gate)
        {
            // With a configuration service, a publish must name a session that is still current; a
            // null or outdated session is refused.
            if (_configuration is not null &&
                (session is null || !SameSession(session, _configuration.GetConfiguration())))
                return false;
            // A new session drops the previous grant, so fencing order restarts instead of
            // comparing grants across sessions.
            if (_session is not null && session is not null && !SameSession(_session, session))
                _current = null;
            if (_current is { } current)
            {
                var next = authority.Identity;
                var previous = current.Identity;
                // A higher epoch always wins. At the same epoch the writer, token and key
                // generation must be unchanged and the issue and expiry times must not go back.
                // For example, epoch 4 after epoch 5 is refused, while epoch 5 with a later expiry
                // replaces epoch 5.
                if (next.FencingEpoch < previous.FencingEpoch ||
                    (next.FencingEpoch == previous.FencingEpoch &&
                     (next.BusinessId != previous.BusinessId ||
                      next.BridgeDeviceId != previous.BridgeDeviceId ||
                      next.NodeId != previous.NodeId ||
                      authority.Payload.BridgeTokenId != current.Payload.BridgeTokenId ||
                      RollsBackKeyGeneration(authority.Payload, current.Payload) ||
                      next.IssuedAtUtc < previous.IssuedAtUtc ||
                      next.ExpiresAtUtc < previous.ExpiresAtUtc)))
                    return false;
            }
            _hasCoreAuthority = true;
            _current = authority;
            _session = session;
            return true;
        }
    }
    /// <summary>
    /// Clears the grant but still sets the flag, so HasCoreAuthority reads true while GetSnapshot
    /// returns null.
    /// </summary>
    internal void RejectCoreAuthority()
    {
        lock (_gate)
        {
            _hasCoreAuthority = true;
            _current = null;
        }
    }
    /// <summary>
    /// A keyless grant never counts as a rollback. Otherwise next generation 3 against previous
    /// generation 5 is a rollback.
    /// </summary>
    internal static bool RollsBackKeyGeneration(HybridEdgeWriterAuthorityPayloadV1 next,
        HybridEdgeWriterAuthorityPayloadV1 previous)
        => !next.IsKeyless && next.KeyGeneration < previous.KeyGeneration;
    /// <summary>
    /// Any change in these six fields, including a new device token or session revision, makes a
    /// different session.
    /// </summary>
    internal static bool SameSession(Configuration expected, Configuration actual)
        => expected.BusinessId == actual.BusinessId &&
            expected.DeviceId == actual.DeviceId &&
            expected.DeviceToken == actual.DeviceToken &&
            expected.LocalNode.NodeId == actual.LocalNode.NodeId &&
            expected.ApiUrl == actual.ApiUrl &&
            expected.DeviceSessionRevision == actual.DeviceSessionRevision;
}

internal sealed class HybridEdgeWriterAuthorityIdentityVerifier
{
    private readonly IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 _activations;
    private readonly IHybridEdgeOperationAdmissionSigningKeyProviderV3 _keys;
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;
    public HybridEdgeWriterAuthorityIdentityVerifier(
        IHybridEdgeOperationAdmissionActivationRecoveryReaderV3 activations,
        IHybridEdgeOperationAdmissionSigningKeyProviderV3 keys,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null)
    {
        _activations = activations;
        _keys = keys;
        _simpleTrust = simpleTrust;
    }
    /// <summary>
    /// Returns true only if the grant names this configuration's writer and, outside simple trust,
    /// its key material matches the active activation and the leased private key.
    /// </summary>
    internal async Task<bool> VerifyCurrentAsync(Configuration configuration,
        HybridEdgeVerifiedWriterAuthority authority, CancellationToken cancellationToken)
    {
        var grant = authority.Payload;
        // While simple trust is active, matching business, device and node is enough and no key
        // check follows.
        if (_simpleTrust?.IsActive == true &&
            grant.BusinessId == configuration.BusinessId &&
            grant.BridgeDeviceId == configuration.DeviceId &&
            grant.NodeId == configuration.LocalNode.NodeId)
            return true;
        // Keyless grants have no key to check, so outside simple trust they are refused.
        if (grant.IsKeyless)
            return false;
        var activation = await _activations.ReadActiveAsync(configuration, cancellationToken)
            .ConfigureAwait(false);
        // The grant must agree field by field with both the configuration and the active
        // activation record. A missing activation fails.
        if (activation is null ||
            grant.BusinessId != configuration.BusinessId ||
            grant.BridgeDeviceId != configuration.DeviceId ||
            grant.NodeId != configuration.LocalNode.NodeId ||
            grant.BusinessId != activation.BusinessId ||
            grant.NodeId != activation.NodeId ||
            grant.BridgeDeviceId != activation.CloudBridgeDeviceId ||
            grant.BridgeTokenId != activation.BridgeTokenId ||
            grant.SigningKeyId != activation.SigningKeyId ||
            grant.KeyGeneration != activation.KeyGeneration)
            return false;
        // The lease is acquired for the activation's identity and disposed when the method
        // returns.
        using var lease = await _keys.AcquireAsync(
            new HybridEdgeOperationAdmissionSigningIdentityV3(
                activation.BusinessId, activation.NodeId, activation.CloudBridgeDeviceId,
                activation.BridgeTokenId), cancellationToken).ConfigureAwait(false);
        if (lease.SigningKeyId != grant.SigningKeyId ||
            lease.KeyGeneration != grant.KeyGeneration ||
            lease.ActivationReceipt?.BridgeTokenId != grant.BridgeTokenId)
            return false;
        using var publicKey = ECDsa.Create();
        publicKey.ImportSubjectPublicKeyInfo(activation.SigningPublicKeySpki.AsSpan(), out var read);
        // The SPKI must be consumed in full and be a P-256 key; trailing bytes or another curve
        // fail.
        if (read != activation.SigningPublicKeySpki.Length ||
            !EdgeBundleSignatureProtocolV1.IsP256(publicKey))
            return false;
        // Signing a fresh 32-byte random challenge with the leased private key and checking it
        // with the activation's public key proves the two form one key pair. Both buffers are
        // zeroed afterwards.
        var challenge = RandomNumberGenerator.GetBytes(32);
        byte[] signature = [];
        try
        {
            signature = lease.SigningKey.SignData(challenge, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            return publicKey.VerifyData(challenge, signature, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(challenge);
            CryptographicOperations.ZeroMemory(signature);
        }
    }
}

internal sealed class HybridEdgeWriterAuthorityVerifier
{
    /// <summary>
    /// Web defaults plus a depth limit of 16; any unknown payload member makes deserialization
    /// throw, which VerifyAt turns into null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 16,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };
    private readonly HybridEdgeBundleVerifier _verifier;
    internal const int MaximumEnvelopeBytes = 256 * 1024;
    public HybridEdgeWriterAuthorityVerifier(HybridEdgeBundleVerifier verifier) => _verifier = verifier;

    /// <summary>
    /// Verifies a signed writer grant for this business, node and device at atUtc. With
    /// temporallyExcluded the grant is judged at its own signed issue time, so an expired grant
    /// still reads back for ordering. Returns null for anything that does not verify exactly.
    /// </summary>
    internal HybridEdgeVerifiedWriterAuthority? VerifyAt(
        ReadOnlySpan<byte> envelope,
        int businessId,
        string nodeId,
        Guid bridgeDeviceId,
        DateTimeOffset atUtc,
        bool temporallyExcluded)
    {
        // Size is checked before any parsing: at most 262144 bytes, a positive business id, a node
        // id and a non-empty device id.
        if (envelope.IsEmpty || envelope.Length > MaximumEnvelopeBytes || businessId <= 0
            || string.IsNullOrEmpty(nodeId) || bridgeDeviceId == Guid.Empty)
            return null;
        byte[] payloadBytes = [];
        try
        {
            var verifiedAtUtc = atUtc;
            // The issue time is read from the unverified JSON only to choose the verification
            // instant, so atUtc is ignored in this mode. A missing or malformed property throws
            // and is caught below.
            if (temporallyExcluded)
            {
                using var document = JsonDocument.Parse(envelope.ToArray());
                verifiedAtUtc = document.RootElement.GetProperty("manifest")
                    .GetProperty("issuedAtUtc").GetDateTimeOffset();
            }
            // The context binds the check to the writer-authority bundle type, contract version
            // and a scope hash derived from the business id.
            var verification = _verifier.VerifyAt(
                envelope,
                new HybridEdgeBundleVerificationContext(
                    EdgeBundleTypes.HybridEdgeWriterAuthorityV1,
                    businessId,
                    null,
                    HybridEdgeWriterAuthorityProtocolV1.ComputeScopeSha256(businessId),
                    HybridEdgeWriterAuthorityProtocolV1.ContractVersion,
                    HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime,
                    HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime),
                verifiedAtUtc);
            if (!verification.IsValid || verification.Envelope is not { } verifiedEnvelope)
                return null;
            payloadBytes = verifiedEnvelope.DecodeCanonicalPayloadUtf8();
            var payload = JsonSerializer.Deserialize<HybridEdgeWriterAuthorityPayloadV1>(payloadBytes, JsonOptions);
            var manifest = verifiedEnvelope.Manifest;
            // The grant must name exactly this writer, and the signed manifest window must be the
            // payload's own window, with no stale grace.
            if (payload is null
                || payload.BusinessId != businessId
                || payload.BridgeDeviceId != bridgeDeviceId
                || !string.Equals(payload.NodeId, nodeId, StringComparison.Ordinal)
                || manifest.IssuedAtUtc != payload.IssuedAtUtc
                || manifest.FreshUntilUtc != payload.ExpiresAtUtc
                || manifest.StaleUntilUtc != payload.ExpiresAtUtc
                || (!temporallyExcluded && (atUtc < payload.IssuedAtUtc || atUtc >= payload.ExpiresAtUtc)))
                return null;
            // In the non-excluded mode the grant is valid for issue time ≤ atUtc < expiry: issued
            // 10:00 and expiring 10:05, it verifies at 10:04:59 and returns null at 10:05.
            return new HybridEdgeVerifiedWriterAuthority(payload, verifiedEnvelope);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException
            or JsonException or FormatException or InvalidOperationException or KeyNotFoundException)
        {
            // Only parse, format and lookup failures are mapped to null; other exception types
            // propagate.
            return null;
        }
        finally
        {
            // Decoded payload bytes are cleared on every path, including early null returns.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }
}
