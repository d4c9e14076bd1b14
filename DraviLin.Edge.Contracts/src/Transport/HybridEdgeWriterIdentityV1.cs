/*
 * Validated identity of a node acting as writer: business, bridge device, node, fencing epoch and
 * a UTC validity window. It is built directly or from a verified LAN leader payload, and IsCurrent
 * tells whether a given moment lies inside the window.
 */
using System;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeWriterIdentityV1
{
    public HybridEdgeWriterIdentityV1(
        int businessId,
        Guid bridgeDeviceId,
        string nodeId,
        long fencingEpoch,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset expiresAtUtc)
    {
        // 9007199254740991 is 2^53 - 1, the largest integer a double holds exactly. Both times
        // must carry offset zero, and expiry must be strictly after issue.
        if (businessId <= 0 ||
            bridgeDeviceId == Guid.Empty ||
            fencingEpoch is <= 0 or > 9007199254740991L ||
            issuedAtUtc == default ||
            issuedAtUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc.Offset != TimeSpan.Zero ||
            expiresAtUtc <= issuedAtUtc)
        {
            throw new ArgumentException("Invalid writer identity.");
        }
        // The node id is checked after the numeric and time checks, so those failures take
        // precedence.
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(nodeId, 128, nameof(nodeId));
        BusinessId = businessId;
        BridgeDeviceId = bridgeDeviceId;
        NodeId = nodeId;
        FencingEpoch = fencingEpoch;
        IssuedAtUtc = issuedAtUtc;
        ExpiresAtUtc = expiresAtUtc;
    }

    public int BusinessId { get; }
    public Guid BridgeDeviceId { get; }
    public string NodeId { get; }
    public long FencingEpoch { get; }
    public DateTimeOffset IssuedAtUtc { get; }
    public DateTimeOffset ExpiresAtUtc { get; }
    /// <summary>
    /// The window is half-open: issued 10:00 and expiring 10:05 is current at 10:00 but not at
    /// 10:05. A default time is never current.
    /// </summary>
    public bool IsCurrent(DateTimeOffset nowUtc) => nowUtc != default && IssuedAtUtc <= nowUtc.ToUniversalTime() && ExpiresAtUtc > nowUtc.ToUniversalTime();
    /// <summary>
    /// Copies the leader payload's fields through the public constructor, so they are validated
    /// again here.
    /// </summary>
    public static HybridEdgeWriterIdentityV1 FromVerifiedLanLeader(HybridEdgeLanLeaderPayloadV1 verifiedLeader)
    {
        ArgumentNullException.ThrowIfNull(verifiedLeader);
        return new HybridEdgeWriterIdentityV1(
            verifiedLeader.BusinessId,
            verifiedLeader.BridgeDeviceId,
            verifiedLeader.NodeId,
            verifiedLeader.FencingEpoch,
            verifiedLeader.IssuedAtUtc,
            verifiedLeader.ExpiresAtUtc);
    }
}
