using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Pairs the kernel's canonical input hash with its deterministic result hash. This record enforces
/// no format on either value.
/// </summary>
public sealed record HybridEdgeCommandKernelEvidenceV2(
    string KernelCanonicalInputHash,
    string DeterministicResultHash)
{
    /// <summary>
    /// The evidence as the JSON object the dispatch envelope carries under "kernelEvidence"; the
    /// caller disposes the document.
    /// </summary>
    public JsonDocument CreateDocument()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("deterministicResultHash", DeterministicResultHash);
            writer.WriteString("kernelCanonicalInputHash", KernelCanonicalInputHash);
            writer.WriteEndObject();
        }
        return JsonDocument.Parse(stream.ToArray());
    }
}
