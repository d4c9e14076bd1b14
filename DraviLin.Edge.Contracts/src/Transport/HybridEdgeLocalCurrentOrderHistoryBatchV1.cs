/*
 * Immutable positional record holding a batch of order entries with identifying, watermark and
 * paging fields (NextCursor, HasMore), each bound to a fixed camelCase JSON name.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// The property: target puts each JsonPropertyName on the generated property, where
/// System.Text.Json reads it, so renaming a parameter keeps its JSON name unchanged.
/// </summary>
public sealed record HybridEdgeLocalCurrentOrderHistoryBatchV1(
    [property: JsonPropertyName("contractType")] string ContractType,
    [property: JsonPropertyName("contractVersion")] int ContractVersion,
    [property: JsonPropertyName("sourceKind")] string SourceKind,
    [property: JsonPropertyName("businessId")] int BusinessId,
    [property: JsonPropertyName("nodeId")] string NodeId,
    [property: JsonPropertyName("sourceGenerationId")] string SourceGenerationId,
    [property: JsonPropertyName("coverageWatermark")] string CoverageWatermark,
    [property: JsonPropertyName("capturedAtUtc")] DateTimeOffset CapturedAtUtc,
    [property: JsonPropertyName("nextCursor")] string NextCursor,
    [property: JsonPropertyName("hasMore")] bool HasMore,
    [property: JsonPropertyName("orders")] IReadOnlyList<HybridEdgeLocalCurrentOrderHistoryOrderV1> Orders);
