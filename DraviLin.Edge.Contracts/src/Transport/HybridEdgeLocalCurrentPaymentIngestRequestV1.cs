/*
 * Defines an immutable payment ingest request made of business, node, device, user, role,
 * operation and idempotency identifiers, a JSON payment object, revision and sequence counters, a
 * result hash and an optional localResult object. Create runs Validate before construction, and
 * the constructor clones both JSON elements so they outlive the document they came from.
 * GetCanonicalJsonUtf8 writes every property in alphabetical order, passes the object through
 * CanonicalJsonV1 and caps the result at 65,536 bytes. Parse checks property names and their
 * order, rebuilds the request through Create and accepts the input only if it equals the
 * re-rendered bytes.
 */
using DraviLin.Edge.Contracts.Bundles;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeLocalCurrentPaymentIngestRequestV1
{
    public const int CurrentContractVersion = 1;
    /// <summary>
    /// Written as the source property and required verbatim by Parse; the batch response reuses it
    /// as its sourceKind.
    /// </summary>
    public const string CurrentSource = "local-current-v1";
    /// <summary>
    /// 64 * 1024 is 65,536 bytes, enforced on Parse input and on the rendered request.
    /// </summary>
    public const int MaximumCanonicalBytes = 64 * 1024;
    /// <summary>
    /// 16 * 1024 is 16,384 bytes, applied only to the canonical localResult object.
    /// </summary>
    public const int MaximumResultEvidenceBytes = 16 * 1024;
    /// <summary>
    /// Passed to the transport guard as the bound for the node id.
    /// </summary>
    public const int MaximumNodeIdLength = 128;
    public const int MaximumDeviceIdLength = 128;
    /// <summary>
    /// Upper bound on the idempotency key length in characters, checked by ValidateIdempotencyKey.
    /// </summary>
    public const int MaximumIdempotencyKeyLength = 128;

    private HybridEdgeLocalCurrentPaymentIngestRequestV1(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion,
        string operationId,
        string idempotencyKey,
        JsonElement payment,
        long expectedOrderRevision,
        string localReceiptId,
        long localSequence,
        string resultSha256,
        JsonElement? localResult)
    {
        BusinessId = businessId;
        NodeId = nodeId;
        DeviceId = deviceId;
        UserId = userId;
        RoleVersion = roleVersion;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        // JsonElement.Clone detaches the value from its JsonDocument, so elements taken from the
        // document that Parse disposes stay readable after it returns.
        Payment = payment.Clone();
        ExpectedOrderRevision = expectedOrderRevision;
        LocalReceiptId = localReceiptId;
        LocalSequence = localSequence;
        ResultSha256 = resultSha256;
        // An absent localResult stays null rather than becoming an empty element.
        LocalResult = localResult?.Clone();
    }

    public int ContractVersion => CurrentContractVersion;

    public string Source => CurrentSource;

    public int BusinessId { get; }

    public string NodeId { get; }

    public string DeviceId { get; }

    public string UserId { get; }

    public int RoleVersion { get; }

    public string OperationId { get; }

    public string IdempotencyKey { get; }

    public JsonElement Payment { get; }

    public long ExpectedOrderRevision { get; }

    public string LocalReceiptId { get; }

    public long LocalSequence { get; }

    public string ResultSha256 { get; }

    public JsonElement? LocalResult { get; }

    /// <summary>
    /// Both public construction paths go through here, including Parse, so every value passes
    /// Validate before the private constructor runs.
    /// </summary>
    public static HybridEdgeLocalCurrentPaymentIngestRequestV1 Create(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion,
        string operationId,
        string idempotencyKey,
        JsonElement payment,
        long expectedOrderRevision,
        string localReceiptId,
        long localSequence,
        string resultSha256,
        JsonElement? localResult = null)
    {
        Validate(
            businessId,
            nodeId,
            deviceId,
            userId,
            roleVersion,
            operationId,
            idempotencyKey,
            payment,
            expectedOrderRevision,
            localReceiptId,
            localSequence,
            resultSha256,
            localResult);
        return new HybridEdgeLocalCurrentPaymentIngestRequestV1(
            businessId,
            nodeId,
            deviceId,
            userId,
            roleVersion,
            operationId,
            idempotencyKey,
            payment,
            expectedOrderRevision,
            localReceiptId,
            localSequence,
            resultSha256,
            localResult);
    }

    /// <summary>
    /// Properties are written in ordinal alphabetical order to match the list Parse expects.
    /// localResult appears between localReceiptId and localSequence only when it is present.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(
            stream,
            new JsonWriterOptions { Indented = false, SkipValidation = false }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("businessId", BusinessId);
            writer.WriteNumber("contractVersion", ContractVersion);
            writer.WriteString("deviceId", DeviceId);
            writer.WriteNumber("expectedOrderRevision", ExpectedOrderRevision);
            writer.WriteString("idempotencyKey", IdempotencyKey);
            writer.WriteString("localReceiptId", LocalReceiptId);
            if (LocalResult is { } localResult)
            {
                writer.WritePropertyName("localResult");
                // Both JSON values are copied as raw text, which the writer validates as JSON
                // before writing it.
                writer.WriteRawValue(localResult.GetRawText(), skipInputValidation: false);
            }

            writer.WriteNumber("localSequence", LocalSequence);
            writer.WriteString("nodeId", NodeId);
            writer.WriteString("operationId", OperationId);
            writer.WritePropertyName("payment");
            writer.WriteRawValue(Payment.GetRawText(), skipInputValidation: false);
            writer.WriteString("resultSha256", ResultSha256);
            writer.WriteNumber("roleVersion", RoleVersion);
            writer.WriteString("source", Source);
            writer.WriteString("userId", UserId);
            writer.WriteEndObject();
        }

        var preliminary = stream.ToArray();
        var result = Array.Empty<byte>();
        try
        {
            // A result over 65,536 bytes is refused after canonicalization, so a large payment can
            // make an otherwise valid request impossible to render.
            result = CanonicalJsonV1.CanonicalizeToUtf8(preliminary);
            if (result.Length > MaximumCanonicalBytes)
            {
                throw InvalidRequest();
            }

            // Swapping in an empty array keeps the finally block from zeroing the returned bytes;
            // on an exception the canonical bytes are wiped instead.
            var output = result;
            result = Array.Empty<byte>();
            return output;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(preliminary);
            CryptographicOperations.ZeroMemory(result);
        }
    }

    public static HybridEdgeLocalCurrentPaymentIngestRequestV1 Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty input and input over 65,536 bytes are rejected before any parsing.
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw InvalidRequest();
        }

        var input = canonicalJsonUtf8.ToArray();
        var reconstructed = Array.Empty<byte>();
        try
        {
            // Nesting beyond 32 levels, comments and trailing commas all fail parsing.
            using var document = JsonDocument.Parse(
                input,
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 32
                });
            var root = document.RootElement;
            // The expected names follow the same alphabetical sequence the writer emits.
            var expected = new List<string>
            {
                "businessId",
                "contractVersion",
                "deviceId",
                "expectedOrderRevision",
                "idempotencyKey",
                "localReceiptId"
            };
            // Whether localResult is present decides the list: 15 expected names with it, 14
            // without it.
            var hasLocalResult = root.TryGetProperty(
                "localResult",
                out var localResultElement);
            if (hasLocalResult)
            {
                expected.Add("localResult");
            }

            expected.AddRange([
                "localSequence",
                "nodeId",
                "operationId",
                "payment",
                "resultSha256",
                "roleVersion",
                "source",
                "userId"
            ]);
            // Because names are compared in order, a request with source placed before roleVersion
            // fails here even though every field is present.
            RequireExactObject(root, expected);
            var contractVersion = root.GetProperty("contractVersion");
            if (contractVersion.GetInt32() != CurrentContractVersion ||
                !string.Equals(RequiredString(root, "source"), CurrentSource, StringComparison.Ordinal))
            {
                throw InvalidRequest();
            }

            // GetInt32 and GetInt64 throw for non-numbers, fractions or out-of-range values, and
            // those exceptions are mapped to InvalidDataException below.
            var businessId = root.GetProperty("businessId").GetInt32();
            var nodeId = RequiredString(root, "nodeId");
            var deviceId = RequiredString(root, "deviceId");
            var userId = RequiredString(root, "userId");
            var roleVersion = root.GetProperty("roleVersion").GetInt32();
            var operationId = RequiredString(root, "operationId");
            var idempotencyKey = RequiredString(root, "idempotencyKey");
            // This element still belongs to the document; the constructor clones it before the
            // document is disposed.
            var payment = root.GetProperty("payment");
            var expectedOrderRevision = root.GetProperty("expectedOrderRevision").GetInt64();
            var localReceiptId = RequiredString(root, "localReceiptId");
            var localSequence = root.GetProperty("localSequence").GetInt64();
            var resultSha256 = RequiredString(root, "resultSha256");
            JsonElement? localResult = hasLocalResult
                ? localResultElement
                : null;

            // Create applies every field rule, so a zero businessId or a malformed identifier is
            // rejected here rather than while reading.
            var result = Create(
                businessId,
                nodeId,
                deviceId,
                userId,
                roleVersion,
                operationId,
                idempotencyKey,
                payment,
                expectedOrderRevision,
                localReceiptId,
                localSequence,
                resultSha256,
                localResult);
            reconstructed = result.GetCanonicalJsonUtf8();
            // Only byte-identical canonical input is accepted; any difference, including one of
            // length, rejects it.
            if (!CryptographicOperations.FixedTimeEquals(input, reconstructed))
            {
                throw InvalidRequest();
            }

            return result;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or
            ArgumentException or
            FormatException or
            InvalidOperationException or
            OverflowException)
        {
            throw new InvalidDataException(
                "The local-current payment ingest request is invalid.",
                exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(reconstructed);
        }
    }

    /// <summary>
    /// Prints only the business id and source; the payment is masked and the identifiers are left
    /// out.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeLocalCurrentPaymentIngestRequestV1)} {{ " +
        $"BusinessId = {BusinessId}, Source = {Source}, " +
        $"Payment = [PROTECTED] }}";

    private static void Validate(
        int businessId,
        string nodeId,
        string deviceId,
        string userId,
        int roleVersion,
        string operationId,
        string idempotencyKey,
        JsonElement payment,
        long expectedOrderRevision,
        string localReceiptId,
        long localSequence,
        string resultSha256,
        JsonElement? localResult)
    {
        // Business id and role version must be positive, and the revision and sequence must lie
        // between 1 and long.MaxValue - 1. The payment must be a JSON object rather than an array
        // or a scalar.
        if (businessId <= 0 ||
            roleVersion <= 0 ||
            expectedOrderRevision <= 0 ||
            expectedOrderRevision == long.MaxValue ||
            localSequence <= 0 ||
            localSequence == long.MaxValue ||
            payment.ValueKind != JsonValueKind.Object)
        {
            throw InvalidRequest();
        }
        // The node, device, user, operation, receipt and hash checks are delegated to the
        // transport guard, with the three UUID fields sharing one canonical-UUID check.
        HybridEdgeCommandTransportGuardV1.ValidateBoundedIdentity(
            nodeId,
            MaximumNodeIdLength,
            nameof(nodeId));
        HybridEdgeCommandTransportGuardV1.ValidateDeviceId(deviceId, nameof(deviceId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(userId, nameof(userId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(operationId, nameof(operationId));
        HybridEdgeCommandTransportGuardV1.ValidateCanonicalUuid(localReceiptId, nameof(localReceiptId));
        ValidateIdempotencyKey(idempotencyKey);
        HybridEdgeCommandTransportGuardV1.ValidateSha256(resultSha256, nameof(resultSha256));
        // An optional localResult must be an object that is already byte-identical to its
        // canonical form and at most 16,384 bytes long.
        if (localResult is { } localResult1)
        {
            if (localResult1.ValueKind != JsonValueKind.Object)
            {
                throw InvalidRequest();
            }

            var localResultBytes = Encoding.UTF8.GetBytes(localResult1.GetRawText());
            var canonicalLocalResult = Array.Empty<byte>();
            try
            {
                canonicalLocalResult = CanonicalJsonV1.CanonicalizeToUtf8(localResultBytes);
                if (canonicalLocalResult.Length > MaximumResultEvidenceBytes ||
                    !CryptographicOperations.FixedTimeEquals(localResultBytes, canonicalLocalResult))
                {
                    throw InvalidRequest();
                }
            }
            finally
            {
                CryptographicOperations.ZeroMemory(localResultBytes);
                CryptographicOperations.ZeroMemory(canonicalLocalResult);
            }
        }

        // The payment has no size cap of its own here but must already be canonical; the overall
        // 65,536-byte limit is applied when the request is rendered.
        var paymentBytes = Encoding.UTF8.GetBytes(payment.GetRawText());
        var canonicalPayment = Array.Empty<byte>();
        try
        {
            canonicalPayment = CanonicalJsonV1.CanonicalizeToUtf8(paymentBytes);
            if (!CryptographicOperations.FixedTimeEquals(paymentBytes, canonicalPayment))
            {
                throw InvalidRequest();
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(paymentBytes);
            CryptographicOperations.ZeroMemory(canonicalPayment);
        }
    }

    private static void ValidateIdempotencyKey(string value)
    {
        // The length test runs before value[0], so an empty key fails without an index error. For
        // example, "order-42:a" passes, "-order" fails on its first character and "a b" fails on
        // the space.
        if (value is null ||
            value.Length is < 1 or > MaximumIdempotencyKeyLength ||
            !char.IsAsciiLetterOrDigit(value[0]) ||
            value.Any(static character => !IsAllowedIdempotencyCharacter(character)))
        {
            // This throws ArgumentException rather than InvalidDataException; Parse wraps it, but
            // a direct Create call surfaces it unchanged.
            throw new ArgumentException(
                "A canonical idempotency key is required.",
                nameof(value));
        }

        static bool IsAllowedIdempotencyCharacter(char character) =>
            char.IsAsciiLetterOrDigit(character) ||
            character is '.' or '_' or ':' or '~' or '-';
    }

    private static string RequiredString(JsonElement owner, string name)
    {
        var value = owner.GetProperty(name);
        // A null or non-string value fails; Parse has already ensured the name is present through
        // RequireExactObject.
        return value.ValueKind == JsonValueKind.String
            ? value.GetString() ?? throw InvalidRequest()
            : throw InvalidRequest();
    }

    private static void RequireExactObject(
        JsonElement value,
        IReadOnlyCollection<string> expected)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidRequest();
        }

        // Names are compared as an ordered list, ordinally; a repeated property adds a name and so
        // fails the length check.
        var actual = value.EnumerateObject().Select(static property => property.Name).ToArray();
        if (actual.Length != expected.Count ||
            !actual.SequenceEqual(expected, StringComparer.Ordinal))
        {
            throw InvalidRequest();
        }
    }

    private static InvalidDataException InvalidRequest() =>
        new("The local-current payment ingest request is invalid.");
}
