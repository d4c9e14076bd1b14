/*
 * Immutable record grouping a command's caller identity, lease and fencing data, idempotency keys,
 * expected aggregate version and bundle pins.
 */
using System;
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

public sealed record PosOrderDiscountRuntimeBinding(
    string CommandType,
    int BusinessId,
    long? BranchId,
    string NodeId,
    string DeviceId,
    string UserId,
    string UserScopeSha256,
    int RoleVersion,
    string PermissionLeaseId,
    long FencingEpoch,
    string OperationId,
    string IdempotencyKey,
    DateTimeOffset CreatedAtUtc,
    string AggregateId,
    long ExpectedAggregateVersion,
    ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins)
{
    /// <summary>
    /// Replaces the generated ToString so only CommandType appears; identity, lease and pin values
    /// are replaced by fixed placeholders.
    /// </summary>
    public override string ToString()
        => $"{nameof(PosOrderDiscountRuntimeBinding)} {{ " +
           $"CommandType = {CommandType}, Authority = [REDACTED], " +
           "BundlePins = [PROTECTED] }}";
}
