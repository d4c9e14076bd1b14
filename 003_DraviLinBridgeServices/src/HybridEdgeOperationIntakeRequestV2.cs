using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Carries one offline operation from a device into intake; the operational envelope is attached in
/// code after deserialization, not read from the request body.
/// </summary>
public sealed record HybridEdgeOperationIntakeRequestV2(
    string OperationId,
    int? BranchId,
    string DeviceId,
    string UserId,
    string EntityType,
    string EntityId,
    string OperationType,
    string BaseVersion,
    JsonElement Payload,
    string IdempotencyKey,
    int SchemaVersion,
    DateTimeOffset? CreatedAtUtc)
{
    /// <summary>
    /// Ignored by System.Text.Json, so incoming JSON cannot set the envelope and it is never
    /// written back out.
    /// </summary>
    [JsonIgnore]
    public HybridEdgeOperationalCommandEnvelope? OperationalEnvelope { get; init; }
}
