using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgePurchaseDocumentPostPayloadV1
{
    public const int MaximumPayloadBytes = 786_432;
    private readonly byte[] _canonical;

    private HybridEdgePurchaseDocumentPostPayloadV1(
        byte[] canonical,
        Guid documentId,
        long revision)
    {
        _canonical = canonical;
        DocumentId = documentId;
        ExpectedRevision = revision;
    }

    public Guid DocumentId { get; }
    public long ExpectedRevision { get; }

    /// <summary>
    /// Returns a copy so callers cannot change the stored canonical bytes.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8() => _canonical.ToArray();

    private static void RequireProperties(
        JsonElement value, string[] names, string[]? optionalNames = null)
    {
        if (value.ValueKind != JsonValueKind.Object)
            throw Invalid();
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        var optional = new HashSet<string>(
            optionalNames ?? [], StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
        {
            // Each name is removed when first seen, so a repeated required or optional property
            // finds no entry and is rejected.
            if (!expected.Remove(property.Name) &&
                !optional.Remove(property.Name))
                throw Invalid();
        }
        // Any required name left over was missing from the object.
        if (expected.Count != 0) throw Invalid();
    }

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The purchase document command payload is invalid.", inner);

    /// <summary>
    /// Payload contents are left out of the text so that logs do not carry document data.
    /// </summary>
    public override string ToString() =>
        "HybridEdgePurchaseDocumentPostPayloadV1 { Payload = [REDACTED] }";
}
