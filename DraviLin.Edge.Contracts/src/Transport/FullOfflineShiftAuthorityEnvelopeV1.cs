/*
 * Checks, serializes and parses a signed envelope around a full-offline shift authority payload.
 * Construction recomputes the payload's canonical SHA-256 and compares it with the carried hash.
 * Serialization wraps the payload's canonical JSON with the version, hash and signature, then
 * canonicalizes the whole object. Parse accepts input only when re-serializing the parsed result
 * gives back exactly the same bytes. Proven envelopes go into a process-wide cache under one lock,
 * which later Parse calls on the same bytes return from. Temporary byte buffers are wiped once
 * they are no longer needed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
namespace DraviLin.Edge.Contracts.Transport;
public sealed class FullOfflineShiftAuthorityEnvelopeV1 {
    public const int CurrentContractVersion = 1;
    public const int MaximumCanonicalEnvelopeBytes = 96 * 1024;
    /// <summary>
    /// Guards the three cache fields below and the byte total, which must change together.
    /// </summary>
    private static readonly object ParsedGate = new();
    /// <summary>
    /// Maps the hex SHA-256 of the envelope bytes to the parsed instance and its byte length, so
    /// eviction can subtract the right size.
    /// </summary>
    private static readonly Dictionary<string, (FullOfflineShiftAuthorityEnvelopeV1 Value, int Bytes)> ParsedEnvelopes = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds keys in insertion order, so eviction removes the oldest entries first.
    /// </summary>
    private static readonly Queue<string> ParsedOrder = new();
    private static int _parsedBytes;
    private const int MaximumParsedBytes = 8 * 1024 * 1024;
    /// <summary>
    /// Each is built once per instance on first use, and the public getters hand out copies.
    /// </summary>
    private readonly Lazy<byte[]> _canonical, _signatureInput;
    /// <summary>
    /// The decoded signature bytes are wiped at once and never kept, so the decode acts only as a
    /// format check. The payload hash must match the recomputed canonical hash, and the comparison
    /// runs in fixed time.
    /// </summary>
    private FullOfflineShiftAuthorityEnvelopeV1(FullOfflineShiftAuthorityV1 payload, string payloadSha256, string signatureBase64Url) { Payload = payload ?? throw new ArgumentNullException(nameof(payload)); HybridEdgeCommandTransportGuardV1.ValidateSha256(payloadSha256, nameof(payloadSha256)); CryptographicOperations.ZeroMemory(P256LowSSignature.DecodeBase64Url(signatureBase64Url)); if (!HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(payload.ComputeCanonicalSha256(), payloadSha256)) throw new InvalidDataException("The full-offline shift authority payload hash is invalid."); PayloadSha256 = payloadSha256; SignatureBase64Url = signatureBase64Url; _canonical = new(CreateCanonicalJsonUtf8); _signatureInput = new(payload.GetSignatureInput); }
    public int ContractVersion => CurrentContractVersion; public FullOfflineShiftAuthorityV1 Payload { get; } public string PayloadSha256 { get; } public string SignatureBase64Url { get; } public string SigningKeyId => Payload.SigningKeyId;
    /// <summary>
    /// The hash is derived from the payload here, so only the signature text comes from the caller.
    /// </summary>
    public static FullOfflineShiftAuthorityEnvelopeV1 Create(FullOfflineShiftAuthorityV1 payload, string signatureBase64Url) { ArgumentNullException.ThrowIfNull(payload); return new FullOfflineShiftAuthorityEnvelopeV1(payload, payload.ComputeCanonicalSha256(), signatureBase64Url); }
    /// <summary>
    /// ToArray returns a new array, so callers cannot change the cached bytes.
    /// </summary>
    public byte[] GetSignatureInput() => _signatureInput.Value.ToArray();
    public byte[] GetCanonicalJsonUtf8() => _canonical.Value.ToArray();
    /// <summary>
    /// The payload is written raw with validation on, and its buffer is wiped whether or not the
    /// write succeeds. The uncanonicalized buffer is wiped afterward. A canonical result over 96
    /// KiB is wiped before the throw.
    /// </summary>
    private byte[] CreateCanonicalJsonUtf8() { using var stream = new MemoryStream(); using (var writer = new Utf8JsonWriter(stream)) { writer.WriteStartObject(); writer.WriteNumber("contractVersion", ContractVersion); writer.WritePropertyName("payload"); var payloadBytes = Payload.GetCanonicalJsonUtf8(); try { writer.WriteRawValue(payloadBytes, skipInputValidation: false); } finally { CryptographicOperations.ZeroMemory(payloadBytes); } writer.WriteString("payloadSha256", PayloadSha256); writer.WriteString("signatureBase64Url", SignatureBase64Url); writer.WriteEndObject(); } var bytes = stream.ToArray(); try { var canonical = CanonicalJsonV1.CanonicalizeToUtf8(bytes); if (canonical.Length > MaximumCanonicalEnvelopeBytes) { CryptographicOperations.ZeroMemory(canonical); throw new InvalidDataException("The full-offline shift authority envelope is oversized."); } return canonical; } finally { CryptographicOperations.ZeroMemory(bytes); } }
    /// <summary>
    /// Accepts only the exact canonical envelope: version 1, a payload that parses, a matching
    /// payload hash and a canonical low-S signature. Envelopes already proven are served from a
    /// bounded cache keyed by the SHA-256 of their bytes; the oldest leave first once the cached
    /// bytes pass 8 MiB. Any failure is an InvalidDataException.
    /// </summary>
    public static FullOfflineShiftAuthorityEnvelopeV1 Parse(ReadOnlySpan<byte> canonicalEnvelopeUtf8)
    {
        // Size is checked before hashing, so oversized input costs no hash work.
        if (canonicalEnvelopeUtf8.IsEmpty || canonicalEnvelopeUtf8.Length > MaximumCanonicalEnvelopeBytes)
            throw new InvalidDataException("The full-offline shift authority envelope size is invalid.");
        var key = Convert.ToHexString(SHA256.HashData(canonicalEnvelopeUtf8));
        lock (ParsedGate)
        {
            // A cache hit returns the same shared instance without parsing again.
            if (ParsedEnvelopes.TryGetValue(key, out var cached)) return cached.Value;
        }

        // Copied because JsonDocument and FixedTimeEquals need an array. The copy is wiped in the
        // finally block.
        var original = canonicalEnvelopeUtf8.ToArray();
        var payloadBytes = Array.Empty<byte>();
        try
        {
            FullOfflineShiftAuthorityEnvelopeV1 parsed;
            using (var document = JsonDocument.Parse(original))
            {
                var root = document.RootElement;
                FullOfflineShiftAuthorityV1.RequireExactObject(
                    root, ["contractVersion", "payload", "payloadSha256", "signatureBase64Url"]);
                // A non-number, a non-integer such as 1.5, or any value other than 1 is rejected.
                if (root.GetProperty("contractVersion").ValueKind != JsonValueKind.Number ||
                    !root.GetProperty("contractVersion").TryGetInt32(out var version) ||
                    version != CurrentContractVersion)
                    throw new InvalidDataException("The full-offline shift authority envelope version is invalid.");
                // The payload's raw JSON text is re-encoded so the payload parser works on its own
                // buffer.
                payloadBytes = System.Text.Encoding.UTF8.GetBytes(root.GetProperty("payload").GetRawText());
                parsed = new FullOfflineShiftAuthorityEnvelopeV1(
                    FullOfflineShiftAuthorityV1.Parse(payloadBytes),
                    FullOfflineShiftAuthorityV1.RequiredString(root, "payloadSha256"),
                    FullOfflineShiftAuthorityV1.RequiredString(root, "signatureBase64Url"));
            }
            // Byte-for-byte equality with the re-serialized form rejects reordered keys, extra
            // whitespace or any other encoding of the same data.
            if (!CryptographicOperations.FixedTimeEquals(original, parsed._canonical.Value))
                throw new InvalidDataException("The full-offline shift authority envelope is not canonical.");
            // The lock is released between lookup and insert, so two threads can parse the same
            // bytes. TryAdd keeps one entry and counts its bytes once.
            lock (ParsedGate)
            {
                if (ParsedEnvelopes.TryAdd(key, (parsed, original.Length)))
                {
                    ParsedOrder.Enqueue(key);
                    _parsedBytes += original.Length;
                    // For example, with 96 KiB entries, 85 entries total 8160 KiB, which stays
                    // under the 8192 KiB limit. The 86th entry pushes the total to 8256 KiB and
                    // evicts the first.
                    while (_parsedBytes > MaximumParsedBytes && ParsedOrder.TryDequeue(out var oldest))
                    {
                        if (ParsedEnvelopes.Remove(oldest, out var removed)) _parsedBytes -= removed.Bytes;
                    }
                }
            }
            return parsed;
        }
        catch (InvalidDataException)
        {
            // Already the documented failure type, so it passes through unwrapped.
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException or
            InvalidOperationException or FormatException or KeyNotFoundException)
        {
            // Parser and decoding failures of these types are folded into InvalidDataException,
            // with the cause kept as the inner exception.
            throw new InvalidDataException("The full-offline shift authority envelope is invalid.", exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(original);
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }
    /// <summary>
    /// Keeps the payload and signature out of logs and debugger views.
    /// </summary>
    public override string ToString() => $"{nameof(FullOfflineShiftAuthorityEnvelopeV1)} {{ ContractVersion = {ContractVersion}, Payload = [PROTECTED], Signature = [REDACTED] }}";
}
