/*
 * Defines the key for offline capability lease retention state, made of business, node and local
 * device id, which is checked whenever a key is created. Also defines an exception with a fixed
 * message for when that retention state is unavailable.
 */
using System;
using System.Collections.Concurrent;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// As a record struct, two keys are equal when all three fields are equal.
/// </summary>
internal readonly record struct HybridEdgeOfflineCapabilityLeaseRetentionGateKey(
    int BusinessId,
    string NodeId,
    string LocalDeviceId)
{
    /// <summary>
    /// The identity is checked by the state contract first, and then again by the rules in Create.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseRetentionGateKey From(
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(identity);
        return Create(identity.BusinessId, identity.NodeId, identity.LocalDeviceId);
    }

    /// <summary>
    /// Business must be positive. The node must be non-blank, at most 128 characters and without
    /// surrounding whitespace. The device id must already be in normalized form: an id that
    /// normalization would change is rejected instead of being silently rewritten.
    /// </summary>
    internal static HybridEdgeOfflineCapabilityLeaseRetentionGateKey Create(
        int businessId,
        string? nodeId,
        string? localDeviceId)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId));
        }
        if (string.IsNullOrWhiteSpace(nodeId) || nodeId.Length > 128 ||
            !string.Equals(nodeId, nodeId.Trim(), StringComparison.Ordinal))
        {
            throw new ArgumentException("The retention node binding is invalid.", nameof(nodeId));
        }
        if (!HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(localDeviceId, out var canonicalDeviceId) ||
            !string.Equals(localDeviceId, canonicalDeviceId, StringComparison.Ordinal))
        {
            throw new ArgumentException("The retention device binding is invalid.", nameof(localDeviceId));
        }
        return new HybridEdgeOfflineCapabilityLeaseRetentionGateKey(
            businessId,
            nodeId,
            localDeviceId!);
    }
}

internal sealed class HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException : Exception
{
    internal const string SafeMessage = "The offline capability lease retention state is unavailable.";
    internal HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException()
        : base(SafeMessage)
    {
    }

    internal HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException(
        Exception innerException)
        : base(SafeMessage, innerException)
    {
    }

    /// <summary>
    /// Returns only the type name and the fixed message, leaving out the inner exception and the
    /// stack trace.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)}: {SafeMessage}";
}
