using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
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

    /// <summary>Business of the attached envelope's actor; 0 without an envelope.</summary>
    [JsonIgnore]
    public int BusinessId => OperationalEnvelope?.Actor.BusinessId ?? 0;

    /// <summary>Node of the attached envelope's actor; null without an envelope.</summary>
    [JsonIgnore]
    public string? NodeId => OperationalEnvelope?.Actor.NodeId;

    /// <summary>The device that sent the operation: the envelope's actor device, else DeviceId.</summary>
    [JsonIgnore]
    public string SourceDeviceId => OperationalEnvelope?.Actor.DeviceId ?? DeviceId;

    /// <summary>Role version of the attached envelope's actor; 0 without an envelope.</summary>
    [JsonIgnore]
    public int RoleVersion => OperationalEnvelope?.Actor.RoleVersion ?? 0;

    /// <summary>SHA-256 of the payload's canonical JSON bytes.</summary>
    [JsonIgnore]
    public ReadOnlyMemory<byte> BodySha256
    {
        get
        {
            var canonical = CanonicalJsonV1.CanonicalizeToUtf8(JsonSerializer.SerializeToUtf8Bytes(Payload));
            try
            {
                return SHA256.HashData(canonical);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }
}
