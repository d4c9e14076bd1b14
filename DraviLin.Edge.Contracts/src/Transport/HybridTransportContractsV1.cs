/*
 * Version-1 transport records for taking and describing the LAN leader role: a challenge with a
 * nonce and validity window, an acquire request that answers a challenge by its id with a
 * certificate proof, the leader payload, and a session grant request. The payload builds its field
 * values through HybridEdgeLanLeaderDescriptorV1 and can turn back into that descriptor using the
 * signing key id and signature of a given envelope.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLanCertificateChallengeV1(
    Guid ChallengeId,
    string NonceBase64Url,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc);

public sealed record HybridEdgeLanLeaderAcquireRequestV1(
    Guid ChallengeId,
    string CertificateProofBase64Url);

public sealed record HybridEdgeLanLeaderPayloadV1
{
    public HybridEdgeLanLeaderPayloadV1(
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        long fencingEpoch,
        string endpointBaseUrl,
        string certificateSpkiSha256,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        // The arguments pass through the descriptor's constructor and the properties are copied
        // back from it, so whatever that constructor does to the values also applies to the
        // payload.
        var descriptor = new HybridEdgeLanLeaderDescriptorV1(
            businessId,
            bridgeDeviceId,
            nodeId,
            fencingEpoch,
            endpointBaseUrl,
            certificateSpkiSha256,
            issuedAtUtc,
            expiresAtUtc,
            "payload",
            "payload");
        BusinessId = descriptor.BusinessId;
        BridgeDeviceId = descriptor.BridgeDeviceId;
        NodeId = descriptor.NodeId;
        FencingEpoch = descriptor.FencingEpoch;
        EndpointBaseUrl = descriptor.EndpointBaseUrl;
        CertificateSpkiSha256 = descriptor.CertificateSpkiSha256;
        IssuedAtUtc = descriptor.IssuedAtUtc;
        ExpiresAtUtc = descriptor.ExpiresAtUtc;
    }

    /// <summary>
    /// Explicit orders 0–8 fix the JSON field order, with the constant version always written
    /// first.
    /// </summary>
    [JsonPropertyOrder(0)]
    public int ContractVersion => 1;

    [JsonPropertyOrder(1)]
    public int BusinessId { get; }

    [JsonPropertyOrder(2)]
    public Guid BridgeDeviceId { get; }

    [JsonPropertyOrder(3)]
    public string NodeId { get; }

    [JsonPropertyOrder(4)]
    public long FencingEpoch { get; }

    [JsonPropertyOrder(5)]
    public string EndpointBaseUrl { get; }

    [JsonPropertyOrder(6)]
    public string CertificateSpkiSha256 { get; }

    [JsonPropertyOrder(7)]
    public DateTimeOffset IssuedAtUtc { get; }

    [JsonPropertyOrder(8)]
    public DateTimeOffset ExpiresAtUtc { get; }

    public bool IsCurrent(DateTimeOffset nowUtc)
    {
        // The window is half-open: issued 10:00 and expiring 10:05 gives true at 10:00 and false
        // at 10:05.
        return IssuedAtUtc <= nowUtc.ToUniversalTime() && ExpiresAtUtc > nowUtc.ToUniversalTime();
    }

    public HybridEdgeLanLeaderDescriptorV1 ToVerifiedDescriptor(Bundles.EdgeBundleEnvelopeV1 verifiedEnvelope)
    {
        // The last two arguments come from the envelope's manifest key id and signature.
        return new HybridEdgeLanLeaderDescriptorV1(
            BusinessId,
            BridgeDeviceId,
            NodeId,
            FencingEpoch,
            EndpointBaseUrl,
            CertificateSpkiSha256,
            IssuedAtUtc,
            ExpiresAtUtc,
            verifiedEnvelope.Manifest.SigningKeyId,
            verifiedEnvelope.Signature.SignatureBase64Url);
    }
}

/// <summary>
/// The expected bridge, node and fencing epoch name the leader the client means to reach.
/// </summary>
public sealed record HybridEdgeLanSessionGrantRequestV1(
    string ClientDeviceId,
    string ClientPublicKeySpkiBase64,
    Guid ExpectedBridgeDeviceId,
    string ExpectedNodeId,
    long ExpectedFencingEpoch);
