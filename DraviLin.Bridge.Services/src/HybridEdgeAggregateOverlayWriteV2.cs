/*
 * Holds one aggregate overlay write: identifiers, the version step from previous to resulting,
 * command and result hashes, and a UTF-8 JSON payload. The payload is copied on the way in and
 * out, and its SHA-256 is computed once at construction.
 */
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgeAggregateOverlayWriteV2
{
    private readonly byte[] _canonicalPayloadJsonUtf8;

    internal HybridEdgeAggregateOverlayWriteV2(string operationId, int businessId, string nodeId, string aggregateType, string aggregateId, string commandType, long previousAggregateVersion, long resultingAggregateVersion, string commandSha256, string resultSha256, string payloadKind, byte[] canonicalPayloadJsonUtf8)
    {
        OperationId = operationId; BusinessId = businessId; NodeId = nodeId; AggregateType = aggregateType; AggregateId = aggregateId; CommandType = commandType; PreviousAggregateVersion = previousAggregateVersion; ResultingAggregateVersion = resultingAggregateVersion; CommandSha256 = commandSha256; ResultSha256 = resultSha256; PayloadKind = payloadKind;
        // Only the payload is null-checked; a null throws before any copy or hash is made.
        var source = canonicalPayloadJsonUtf8 ?? throw new ArgumentNullException(nameof(canonicalPayloadJsonUtf8));
        _canonicalPayloadJsonUtf8 = source.ToArray();
        // Hashed from the stored copy, so later edits to the caller's array cannot change it.
        PayloadSha256 = Sha(_canonicalPayloadJsonUtf8);
    }

    internal string OperationId { get; }
    internal int BusinessId { get; }
    internal string NodeId { get; }
    internal string AggregateType { get; }
    internal string AggregateId { get; }
    internal string CommandType { get; }
    internal long PreviousAggregateVersion { get; }
    internal long ResultingAggregateVersion { get; }
    internal string CommandSha256 { get; }
    internal string ResultSha256 { get; }
    internal string PayloadKind { get; }
    internal string PayloadSha256 { get; }
    /// <summary>
    /// Returns a fresh copy on each call, so callers cannot alter the stored payload.
    /// </summary>
    internal byte[] GetCanonicalPayloadJsonUtf8() => _canonicalPayloadJsonUtf8.ToArray();

    /// <summary>
    /// Prints only the payload kind; identifiers and payload bytes are left out.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeAggregateOverlayWriteV2)} {{ " +
           $"PayloadKind = {PayloadKind}, Payload = [PROTECTED] }}";

    /// <summary>
    /// The 32 hash bytes become 64 hex characters, lowercased so equal payloads give equal strings.
    /// </summary>
    private static string Sha(ReadOnlySpan<byte> value) => Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
}
