/*
 * Carries one committed order graph, as canonical UTF-8 JSON, together with its SHA-256 hex digest
 * and scope fields, to a Bridge. The constructor validates each field and copies the graph into a
 * private buffer through RequireCanonicalInput. It then rejects the envelope if the digest
 * recomputed over that copy differs from the stated one. Create derives the digest from the graph
 * itself. Parse takes the digest from the JSON, so a changed graph or a changed digest fails
 * either way. GetCanonicalJsonUtf8 embeds the graph as base64. ComputeCanonicalSha256 hashes that
 * JSON, and the ACK stores the result as ProjectionEnvelopeSha256.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>Digest-bound graph projection to one external Bridge.</summary>
public sealed class HybridEdgeExternalOrderProjectionEnvelopeV1
{
    public const int CurrentContractVersion = 1;
    public const int MaximumCanonicalGraphBytes = 1024 * 1024;
    /// <summary>
    /// Twice the graph cap, leaving room for base64 growth. A 1 MiB graph becomes 1,398,104 base64
    /// characters, under 2,097,152.
    /// </summary>
    public const int MaximumCanonicalEnvelopeBytes = 2 * 1024 * 1024;

    /// <summary>
    /// Never handed out directly. GetCanonicalGraphUtf8 returns a copy, so callers cannot alter the
    /// bytes the digest was checked against.
    /// </summary>
    private readonly byte[] _canonicalGraphUtf8;

    private HybridEdgeExternalOrderProjectionEnvelopeV1(Guid projectionId, Guid operationId, int businessId,
        string channel, string externalOperationId, Guid orderStableSyncId, long orderVersion, string canonicalGraphSha256,
        ReadOnlySpan<byte> canonicalGraphUtf8, DateTimeOffset committedAtUtc)
    {
        if (projectionId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(projectionId));
        ProjectionId = projectionId;
        if (operationId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(operationId));
        OperationId = operationId;
        if (businessId <= 0) throw new ArgumentOutOfRangeException(nameof(businessId));
        BusinessId = businessId;
        // Channel and external operation id are checked by Identity with limits 32 and 256.
        Channel = HybridEdgeExternalChannelCanonicalGuardV1.Identity(channel, 32, nameof(channel));
        ExternalOperationId = HybridEdgeExternalChannelCanonicalGuardV1.Identity(externalOperationId, 256, nameof(externalOperationId));
        if (orderStableSyncId == Guid.Empty) throw new ArgumentOutOfRangeException(nameof(orderStableSyncId));
        OrderStableSyncId = orderStableSyncId;
        if (orderVersion is <= 0 or >= 9007199254740991L)
            throw new ArgumentOutOfRangeException(nameof(orderVersion));
        OrderVersion = orderVersion;
        CanonicalGraphSha256 = HybridEdgeExternalChannelCanonicalGuardV1.Sha256(canonicalGraphSha256, nameof(canonicalGraphSha256));
        if (committedAtUtc == default || committedAtUtc.Offset != TimeSpan.Zero)
            throw new ArgumentException("A canonical UTC commit timestamp is required.", nameof(committedAtUtc));
        CommittedAtUtc = committedAtUtc;
        HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(canonicalGraphUtf8,
            MaximumCanonicalGraphBytes, out _canonicalGraphUtf8);
        // Recomputes the digest over the stored copy and compares it in fixed time with the stated
        // digest.
        if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(CanonicalJsonV1.ComputeSha256Hex(_canonicalGraphUtf8), CanonicalGraphSha256))
        {
            // Clears the graph before throwing so rejected content does not stay in memory.
            CryptographicOperations.ZeroMemory(_canonicalGraphUtf8);
            throw new InvalidDataException("The external-order canonical graph hash is invalid.");
        }
    }

    public int ContractVersion => CurrentContractVersion;
    public Guid ProjectionId { get; }
    public Guid OperationId { get; }
    public int BusinessId { get; }
    public string Channel { get; }
    public string ExternalOperationId { get; }
    public Guid OrderStableSyncId { get; }
    public long OrderVersion { get; }
    public string CanonicalGraphSha256 { get; }
    public DateTimeOffset CommittedAtUtc { get; }

    public static HybridEdgeExternalOrderProjectionEnvelopeV1 Create(
        Guid projectionId, Guid operationId, int businessId, string channel, string externalOperationId,
        Guid orderStableSyncId, long orderVersion, ReadOnlySpan<byte> canonicalGraphUtf8, DateTimeOffset committedAtUtc)
    {
        // Hashes the caller's bytes. The constructor still recomputes the digest over its own
        // canonical copy and compares.
        var hash = CanonicalJsonV1.ComputeSha256Hex(canonicalGraphUtf8);
        return new(projectionId, operationId, businessId, channel, externalOperationId,
            orderStableSyncId, orderVersion, hash, canonicalGraphUtf8, committedAtUtc);
    }

    public byte[] GetCanonicalGraphUtf8() => _canonicalGraphUtf8.ToArray();
    /// <summary>
    /// The graph is embedded as base64 next to its digest. The output passes through Canonicalize
    /// with the 2 MiB envelope cap.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("canonicalGraphBase64", Convert.ToBase64String(_canonicalGraphUtf8));
            writer.WriteString("canonicalGraphSha256", CanonicalGraphSha256);
            writer.WriteString("channel", Channel);
            writer.WriteString("committedAtUtc", CanonicalUtcTimestampV1.Format(CommittedAtUtc));
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("externalOperationId", ExternalOperationId);
            writer.WriteString("operationId", OperationId.ToString("D"));
            writer.WriteString("orderStableSyncId", OrderStableSyncId.ToString("D"));
            writer.WriteNumber("orderVersion", OrderVersion);
            writer.WriteString("projectionId", ProjectionId.ToString("D"));
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteEndObject();
        }
        return HybridEdgeExternalChannelCanonicalGuardV1.Canonicalize(stream.ToArray(), MaximumCanonicalEnvelopeBytes);
    }

    /// <summary>
    /// Plain SHA-256 of the full envelope JSON, with no domain string. The JSON buffer is zeroed
    /// afterwards.
    /// </summary>
    public string ComputeCanonicalSha256()
    {
        var bytes = GetCanonicalJsonUtf8();
        try { return HybridEdgeCommandTransportGuardV1.ComputeSha256(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
    }

    public static HybridEdgeExternalOrderProjectionEnvelopeV1 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Both start empty so the finally block can zero them regardless of where parsing fails.
        var canonical = Array.Empty<byte>();
        var graph = Array.Empty<byte>();
        try
        {
            HybridEdgeExternalChannelCanonicalGuardV1.RequireCanonicalInput(canonicalJsonUtf8,
                MaximumCanonicalEnvelopeBytes, out canonical);
            using var document = JsonDocument.Parse(canonical);
            var root = document.RootElement;
            // The exact property set required here matches what GetCanonicalJsonUtf8 writes.
            HybridEdgeExternalChannelCanonicalGuardV1.RequireExactProperties(root,
                "businessId", "canonicalGraphBase64", "canonicalGraphSha256", "channel", "committedAtUtc",
                "contractVersion", "externalOperationId", "operationId", "orderStableSyncId", "orderVersion", "projectionId");
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
                throw new InvalidDataException("The external-order projection contract is invalid.");
            // Invalid base64 raises FormatException, which the catch below wraps as
            // InvalidDataException.
            graph = Convert.FromBase64String(HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "canonicalGraphBase64"));
            return new(
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "projectionId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "operationId"),
                root.GetProperty("businessId").GetInt32(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "channel"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "externalOperationId"),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredGuid(root, "orderStableSyncId"),
                root.GetProperty("orderVersion").GetInt64(),
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredString(root, "canonicalGraphSha256"),
                graph,
                HybridEdgeExternalChannelCanonicalGuardV1.RequiredTimestamp(root, "committedAtUtc"));
        }
        catch (InvalidDataException) { throw; }
        catch (Exception exception) when (exception is ArgumentException or JsonException or FormatException
            or InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException("The external-order projection envelope is invalid.", exception);
        }
        finally
        {
            // The decoded graph is zeroed once construction ends, whether it succeeded or threw.
            CryptographicOperations.ZeroMemory(graph);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Keeps scope and graph out of logs.
    /// </summary>
    public override string ToString() =>
        nameof(HybridEdgeExternalOrderProjectionEnvelopeV1) + " { " +
        $"ContractVersion = {ContractVersion}, Scope = [PROTECTED], " +
        "Graph = [PROTECTED] }";
}
