/*
 * Version-1 request and overlay-member records for redispatching a Hybrid Edge technical conflict.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Serilog;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeTechnicalConflictRedispatchRequestV1(
    int ContractVersion,
    string ConflictResponseSha256,
    string ReasonCode);

/// <summary>
/// Each member holds the aggregate's previous and resulting versions along with hash fields for the
/// command, result, payload and protected payload.
/// </summary>
internal sealed record HybridEdgeTechnicalConflictRedispatchOverlayMemberV1(
    int ClaimOrdinal,
    int BundleSize,
    string AggregateType,
    string AggregateId,
    long PreviousAggregateVersion,
    long ResultingAggregateVersion,
    string CommandSha256,
    string ResultSha256,
    string PayloadKind,
    string PayloadSha256,
    string ProtectionKeyId,
    string ProtectedPayloadSha256);
