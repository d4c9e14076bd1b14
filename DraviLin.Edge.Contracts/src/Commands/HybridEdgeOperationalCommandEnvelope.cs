/*
 * Builds, serializes and parses a versioned operational command envelope whose bytes can be
 * hashed. Create checks the inputs against the registry descriptor and the actor, authority and
 * dependency rules, then stores the normalized values and a cloned payload. GetCanonicalJsonUtf8
 * writes every field, runs the draft through CanonicalJsonV1 and enforces the size cap, and
 * ComputeCanonicalSha256 hashes that output. Parse accepts only input that is already canonical
 * and rebuilds the envelope through Create. It then requires that re-serializing yields the input
 * byte for byte, so Parse and GetCanonicalJsonUtf8 must stay in step field by field. Temporary
 * byte buffers are zeroed after use.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Edge.Contracts.Commands;

/// <summary>
/// Hybrid Edge tarafından hazırlanan operasyonel komut zarfı.
/// </summary>
public sealed class HybridEdgeOperationalCommandEnvelope
{
    /// <summary>Bu repo içindeki Edge envelope sözleşme sürümü.</summary>
    public const int CurrentContractVersion = 1;

    /// <summary>Upper bound for the canonical envelope size in bytes.</summary>
    public const int MaximumCanonicalBytes = 262144;

    /// <summary>Upper bound for the bound dependency receipts.</summary>
    public const int MaximumDependencyReceipts = 32;

    /// <summary>
    /// The payload is exposed only through Payload, which returns a fresh clone on every read.
    /// </summary>
    private readonly JsonElement _payload;

    /// <summary>
    /// The constructor is private so that every instance passes through Create's checks. It only
    /// assigns fields.
    /// </summary>
    private HybridEdgeOperationalCommandEnvelope(
        string commandType,
        int commandContractVersion,
        int payloadSchemaVersion,
        string engineVersion,
        string operationId,
        string idempotencyKey,
        string aggregateType,
        string aggregateId,
        long expectedAggregateVersion,
        HybridEdgeOperationalActorBinding actor,
        HybridEdgeOperationalAuthorityBinding authority,
        ImmutableArray<HybridEdgeOperationalDependencyReceipt> dependencies,
        DateTimeOffset createdAtUtc,
        JsonElement payload)
    {
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        PayloadSchemaVersion = payloadSchemaVersion;
        EngineVersion = engineVersion;
        OperationId = operationId;
        IdempotencyKey = idempotencyKey;
        AggregateType = aggregateType;
        AggregateId = aggregateId;
        ExpectedAggregateVersion = expectedAggregateVersion;
        Actor = actor;
        Authority = authority;
        Dependencies = dependencies;
        CreatedAtUtc = createdAtUtc;
        // Clone detaches the value from its JsonDocument, so the envelope stays usable after Parse
        // disposes the document it read from.
        _payload = payload.Clone();
    }

    /// <summary>Envelope container schema.</summary>
    public int ContractVersion => CurrentContractVersion;
    /// <summary>Registered command type.</summary>
    public string CommandType { get; }
    /// <summary>Runtime command contract version; not the container schema.</summary>
    public int CommandContractVersion { get; }
    /// <summary>Registered payload schema version.</summary>
    public int PayloadSchemaVersion { get; }
    /// <summary>Pinned Edge protocol version.</summary>
    public string EngineVersion { get; }
    /// <summary>Normalized operation id.</summary>
    public string OperationId { get; }
    /// <summary>Stable idempotency boundary.</summary>
    public string IdempotencyKey { get; }
    /// <summary>Registered aggregate scope.</summary>
    public string AggregateType { get; }
    /// <summary>Normalized aggregate id.</summary>
    public string AggregateId { get; }
    /// <summary>Aggregate version the command expects.</summary>
    public long ExpectedAggregateVersion { get; }
    /// <summary>Actor and node binding.</summary>
    public HybridEdgeOperationalActorBinding Actor { get; }
    /// <summary>Writer authority binding.</summary>
    public HybridEdgeOperationalAuthorityBinding Authority { get; }
    /// <summary>Ordered dependency receipts.</summary>
    public ImmutableArray<HybridEdgeOperationalDependencyReceipt> Dependencies { get; }
    /// <summary>Caller-supplied explicit UTC creation time.</summary>
    public DateTimeOffset CreatedAtUtc { get; }

    /// <summary>Detached copy of the retained JSON value.</summary>
    public JsonElement Payload => _payload.Clone();

    /// <summary>
    /// Normalizes and validates the operational envelope against the command registry.
    /// </summary>
    public static HybridEdgeOperationalCommandEnvelope Create(
        string commandType,
        int commandContractVersion,
        int payloadSchemaVersion,
        string engineVersion,
        string operationId,
        string idempotencyKey,
        string aggregateType,
        string aggregateId,
        long expectedAggregateVersion,
        HybridEdgeOperationalActorBinding actor,
        HybridEdgeOperationalAuthorityBinding authority,
        IEnumerable<HybridEdgeOperationalDependencyReceipt> dependencies,
        DateTimeOffset createdAtUtc,
        JsonElement payload)
    {
        // The descriptor supplies the command type, contract version and engine version stored in
        // the envelope. The caller's values are used only for the lookup.
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType,
            commandContractVersion,
            engineVersion);

        // The comparison is ordinal, so an aggregate type that differs only in case is rejected.
        if (!string.Equals(descriptor.AggregateType, aggregateType, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "The operational aggregate type is not the registered command aggregate.",
                nameof(aggregateType));
        }

        // The payload schema must equal the registered one. Values outside 1..1000, such as 0 or
        // 1001, fail the same way as a mismatch with the descriptor.
        if (payloadSchemaVersion <= 0 ||
            payloadSchemaVersion > 1000 ||
            payloadSchemaVersion != descriptor.PayloadSchemaVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(payloadSchemaVersion));
        }

        // Negative versions and long.MaxValue are always rejected. Zero is rejected only when the
        // descriptor requires an expected version and the caller's command type is not one of the
        // five listed types. For example, order.created with 0 is accepted, while any other
        // version-requiring type with 0 throws.
        if (expectedAggregateVersion < 0 ||
            expectedAggregateVersion == long.MaxValue ||
            (descriptor.RequiresExpectedAggregateVersion &&
             !string.Equals(commandType, "order.created", StringComparison.Ordinal) &&
             !string.Equals(commandType, "customer.created", StringComparison.Ordinal) &&
             !string.Equals(commandType, "cash-shift.lifecycle", StringComparison.Ordinal) &&
             !string.Equals(commandType, "purchase-order.lifecycle", StringComparison.Ordinal) &&
             !string.Equals(commandType, "purchase-document.post", StringComparison.Ordinal) &&
             expectedAggregateVersion == 0))
        {
            throw new ArgumentOutOfRangeException(nameof(expectedAggregateVersion));
        }

        // Rejects the default value and any non-zero offset, so a time at +03:00 fails even though
        // it names a valid instant.
        if (createdAtUtc == default || createdAtUtc.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException(
                "The command creation time must be explicit UTC.",
                nameof(createdAtUtc));
        }

        // Arrays, strings and other scalars are refused. So is Undefined, which a default
        // JsonElement reports.
        if (payload.ValueKind != JsonValueKind.Object)
        {
            throw new ArgumentException(
                "The operational payload must be a JSON object.",
                nameof(payload));
        }

        if (actor is null)
        {
            throw new ArgumentNullException(nameof(actor));
        }

        if (authority is null)
        {
            throw new ArgumentNullException(nameof(authority));
        }

        // The actor is validated first and then passed to the authority check, so authority is
        // evaluated against an already checked actor.
        actor.Validate();
        authority.Validate(actor);
        ImmutableArray<HybridEdgeOperationalDependencyReceipt> normalizedDependencies =
            NormalizeDependencies(dependencies);

        // Stored ids go through the guard normalizers, so the envelope may hold different text
        // than was supplied. Parse relies on this to reject non-normalized input.
        return new HybridEdgeOperationalCommandEnvelope(
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            payloadSchemaVersion,
            descriptor.EngineVersion,
            HybridEdgePosOrderCommandGuardV1.NormalizeOperationId(operationId, nameof(operationId)),
            HybridEdgePosOrderCommandGuardV1.NormalizeIdempotencyKey(idempotencyKey, nameof(idempotencyKey)),
            descriptor.AggregateType,
            HybridEdgePosOrderCommandGuardV1.NormalizeStableId(aggregateId, nameof(aggregateId)),
            expectedAggregateVersion,
            actor,
            authority,
            normalizedDependencies,
            createdAtUtc,
            payload);
    }

    /// <summary>Returns rooted, sorted, minified canonical envelope JSON.</summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        // The writer's inner using block ends before ToArray, so its buffered output has been
        // flushed into the stream by then.
        using var stream = new MemoryStream();
        // The buffer starts empty so the finally block can zero it even when writing fails before
        // ToArray.
        byte[] raw = Array.Empty<byte>();
        try
        {
            using (var writer = new Utf8JsonWriter(stream))
            {
                // Fields are written in a fixed order here, but the returned byte order is
                // whatever CanonicalJsonV1 produces from this draft.
                writer.WriteStartObject();
                writer.WriteNumber("contractVersion", ContractVersion);
                writer.WriteString("commandType", CommandType);
                writer.WriteNumber("commandContractVersion", CommandContractVersion);
                writer.WriteNumber("payloadSchemaVersion", PayloadSchemaVersion);
                writer.WriteString("engineVersion", EngineVersion);
                writer.WriteString("operationId", OperationId);
                writer.WriteString("idempotencyKey", IdempotencyKey);
                writer.WriteString("aggregateType", AggregateType);
                writer.WriteString("aggregateId", AggregateId);
                writer.WriteNumber("expectedAggregateVersion", ExpectedAggregateVersion);
                WriteActor(writer, Actor);
                WriteAuthority(writer, Authority);
                writer.WriteStartArray("dependencies");
                foreach (HybridEdgeOperationalDependencyReceipt dependency in Dependencies)
                {
                    writer.WriteStartObject();
                    writer.WriteString("operationId", dependency.OperationId);
                    writer.WriteString("receiptId", dependency.ReceiptId);
                    // A missing hash is written as an explicit null, so every receipt object
                    // carries the three properties that ParseDependencies requires.
                    if (dependency.ResultSha256 is null)
                    {
                        writer.WriteNull("resultSha256");
                    }
                    else
                    {
                        writer.WriteString("resultSha256", dependency.ResultSha256);
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                // The timestamp goes through CanonicalUtcTimestampV1.Format so that Parse can read
                // it back with the matching TryParse.
                writer.WriteString(
                    "createdAtUtc",
                    CanonicalUtcTimestampV1.Format(CreatedAtUtc));
                writer.WritePropertyName("payload");
                // Uses the getter, which writes a clone of the stored payload.
                Payload.WriteTo(writer);
                writer.WriteEndObject();
            }

            raw = stream.ToArray();
            // The raw draft is only an intermediate. The canonical form is what callers hash and
            // what Parse compares against.
            byte[] canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            int size = checked(canonical.Length);
            // The 256 KiB cap is the same one Parse applies to its input. An oversized result is
            // zeroed before throwing, while a successful result passes to the caller.
            if (size <= 0 || size > MaximumCanonicalBytes)
            {
                CryptographicOperations.ZeroMemory(canonical);
                throw new InvalidDataException(
                    "The operational command envelope is oversized.");
            }

            return canonical;
        }
        finally
        {
            // Runs on success and on failure, clearing the raw draft bytes.
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>Returns lowercase SHA-256 over <see cref="GetCanonicalJsonUtf8"/>.</summary>
    public string ComputeCanonicalSha256()
    {
        // The hash input is the exact canonical bytes, so a change to any serialized field alters
        // the 64-character lowercase hex result.
        byte[] canonical = GetCanonicalJsonUtf8();
        try
        {
            return Convert.ToHexString(SHA256.HashData(canonical)).ToLowerInvariant();
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Parses one exact rooted canonical operational envelope.
    /// </summary>
    public static HybridEdgeOperationalCommandEnvelope Parse(
        ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        // Empty or over-limit input is refused before any copying or parsing work.
        if (canonicalJsonUtf8.IsEmpty ||
            canonicalJsonUtf8.Length > MaximumCanonicalBytes)
        {
            throw InvalidEnvelope(null);
        }

        // The input is copied so the copy can be zeroed afterwards.
        byte[] rawInput = canonicalJsonUtf8.ToArray();
        byte[] canonical = Array.Empty<byte>();
        try
        {
            // The input must already be canonical. If canonicalizing changes even one byte, it is
            // refused.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(rawInput);
            if (!canonical.AsSpan().SequenceEqual(rawInput))
            {
                throw InvalidEnvelope(null);
            }

            using JsonDocument document = JsonDocument.Parse(rawInput);
            JsonElement root = document.RootElement;
            // Each of the fifteen listed names must appear exactly once, and no other name may
            // appear.
            RequireExactProperties(
                root,
                "actor",
                "aggregateId",
                "aggregateType",
                "authority",
                "commandContractVersion",
                "commandType",
                "contractVersion",
                "createdAtUtc",
                "dependencies",
                "engineVersion",
                "expectedAggregateVersion",
                "idempotencyKey",
                "operationId",
                "payloadSchemaVersion",
                "payload");

            // A non-number raises InvalidOperationException and an out-of-range number raises
            // FormatException. The catch below turns both into the envelope error.
            int version = root.GetProperty("contractVersion").GetInt32();
            if (version != CurrentContractVersion)
            {
                throw InvalidEnvelope(null);
            }

            // GetString throws on a non-string value. A JSON null yields null here and is left to
            // Create's checks.
            string commandType = root.GetProperty("commandType").GetString()!;
            int contractVersion = root.GetProperty("commandContractVersion").GetInt32();
            int payloadSchemaVersion = root.GetProperty("payloadSchemaVersion").GetInt32();
            string engine = root.GetProperty("engineVersion").GetString()!;
            string operationId = root.GetProperty("operationId").GetString()!;
            string idempotencyKey = root.GetProperty("idempotencyKey").GetString()!;
            string aggregateType = root.GetProperty("aggregateType").GetString()!;
            string aggregateId = root.GetProperty("aggregateId").GetString()!;
            long expectedAggregateVersion = root.GetProperty("expectedAggregateVersion").GetInt64();
            HybridEdgeOperationalActorBinding actor =
                ParseActor(root.GetProperty("actor"));
            HybridEdgeOperationalAuthorityBinding authority =
                ParseAuthority(root.GetProperty("authority"));
            // ParseDependencies materializes the receipts while the document is still open.
            IEnumerable<HybridEdgeOperationalDependencyReceipt> dependencies =
                ParseDependencies(root.GetProperty("dependencies"));
            // ParseTimestamp turns a failed read into the generic envelope error.
            DateTimeOffset createdAt = ParseTimestamp(
                root.GetProperty("createdAtUtc").GetString());

            // Create re-runs the full validation, so parsed input obeys the same rules as
            // envelopes built locally.
            var envelope = Create(
                commandType,
                contractVersion,
                payloadSchemaVersion,
                engine,
                operationId,
                idempotencyKey,
                aggregateType,
                aggregateId,
                expectedAggregateVersion,
                actor,
                authority,
                dependencies,
                createdAt,
                root.GetProperty("payload"));

            // This is a round-trip check: re-serializing must reproduce the input bytes exactly.
            // Any value that Create would normalize differently, such as an id not already in
            // normalized form, is rejected.
            byte[] normalized = envelope.GetCanonicalJsonUtf8();
            try
            {
                if (!normalized.AsSpan().SequenceEqual(rawInput))
                {
                    throw InvalidEnvelope(null);
                }

                return envelope;
            }
            finally
            {
                // normalized is zeroed whether or not the comparison passed.
                CryptographicOperations.ZeroMemory(normalized);
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or
            InvalidDataException or
            JsonException or
            FormatException or
            InvalidOperationException or
            OverflowException)
        {
            throw InvalidEnvelope(exception);
        }
        finally
        {
            // Both buffers are zeroed on every exit, and canonical may still be the empty
            // placeholder.
            CryptographicOperations.ZeroMemory(rawInput);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static ImmutableArray<HybridEdgeOperationalDependencyReceipt> NormalizeDependencies(
        IEnumerable<HybridEdgeOperationalDependencyReceipt> values)
    {
        // A null sequence means no dependencies rather than an error.
        ImmutableArray<HybridEdgeOperationalDependencyReceipt> receipts = values is null
            ? ImmutableArray<HybridEdgeOperationalDependencyReceipt>.Empty
            : values.ToImmutableArray();
        // More than 32 receipts, or any null entry, rejects the whole set.
        if (receipts.Length > MaximumDependencyReceipts ||
            receipts.Any(value => value is null))
        {
            throw new ArgumentException(
                "The dependency receipt set is invalid.",
                nameof(values));
        }

        foreach (HybridEdgeOperationalDependencyReceipt receipt in receipts)
        {
            receipt.Validate();
        }

        // Receipts are sorted by ordinal OperationId and then ReceiptId, so the stored and
        // serialized order does not depend on the caller's order. For example, inputs b, a become
        // a, b.
        ImmutableArray<HybridEdgeOperationalDependencyReceipt> ordered = receipts
            .OrderBy(value => value.OperationId, StringComparer.Ordinal)
            .ThenBy(value => value.ReceiptId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Each dependency operation may appear only once, so two receipts with OperationId a throw
        // even when their receipt ids differ.
        if (ordered.Select(value => value.OperationId).Distinct(StringComparer.Ordinal).Count() != ordered.Length)
        {
            throw new ArgumentException(
                "A dependency operation may be bound only once.",
                nameof(values));
        }

        return ordered;
    }

    private static void WriteActor(
        Utf8JsonWriter writer,
        HybridEdgeOperationalActorBinding actor)
    {
        writer.WriteStartObject("actor");
        writer.WriteNumber("businessId", actor.BusinessId);
        // Null is written explicitly so branchId is always present, as ParseActor's exact property
        // check requires.
        if (actor.BranchId is null)
        {
            writer.WriteNull("branchId");
        }
        else
        {
            writer.WriteNumber("branchId", actor.BranchId.Value);
        }
        writer.WriteString("nodeId", actor.NodeId);
        writer.WriteString("deviceId", actor.DeviceId);
        writer.WriteString("userId", actor.UserId);
        writer.WriteNumber("roleVersion", actor.RoleVersion);
        writer.WriteEndObject();
    }

    private static void WriteAuthority(
        Utf8JsonWriter writer,
        HybridEdgeOperationalAuthorityBinding authority)
    {
        // These four names must match the set that ParseAuthority requires.
        writer.WriteStartObject("authority");
        writer.WriteString("mode", authority.Mode);
        writer.WriteString("writer", authority.Writer);
        writer.WriteNumber("authorityEpoch", authority.AuthorityEpoch);
        writer.WriteString("writerProofSha256", authority.WriterProofSha256);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Reading a number or string of the wrong JSON kind throws, and the exception surfaces through
    /// Parse's catch filter.
    /// </summary>
    private static HybridEdgeOperationalActorBinding ParseActor(JsonElement value)
    {
        RequireExactProperties(
            value,
            "branchId",
            "businessId",
            "deviceId",
            "nodeId",
            "roleVersion",
            "userId");
        return new HybridEdgeOperationalActorBinding(
            value.GetProperty("businessId").GetInt32(),
            ReadNullableInt32(value.GetProperty("branchId")),
            value.GetProperty("nodeId").GetString()!,
            value.GetProperty("deviceId").GetString()!,
            value.GetProperty("userId").GetString()!,
            value.GetProperty("roleVersion").GetInt32());
    }

    /// <summary>
    /// Builds the binding without validating it. Create calls Validate with the actor afterwards.
    /// </summary>
    private static HybridEdgeOperationalAuthorityBinding ParseAuthority(JsonElement value)
    {
        RequireExactProperties(
            value,
            "authorityEpoch",
            "mode",
            "writer",
            "writerProofSha256");
        return new HybridEdgeOperationalAuthorityBinding(
            value.GetProperty("mode").GetString()!,
            value.GetProperty("writer").GetString()!,
            value.GetProperty("authorityEpoch").GetInt64(),
            value.GetProperty("writerProofSha256").GetString()!);
    }

    private static IEnumerable<HybridEdgeOperationalDependencyReceipt> ParseDependencies(JsonElement value)
    {
        // The 32-item cap is checked before any element is read.
        if (value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > MaximumDependencyReceipts)
        {
            throw InvalidEnvelope(null);
        }

        // ToArray forces every element to be read now, while Parse's JsonDocument is still alive
        // and inside its catch.
        return value.EnumerateArray()
            .Select(item =>
            {
                RequireExactProperties(
                    item,
                    "operationId",
                    "receiptId",
                    "resultSha256");
                // Only an explicit JSON null maps to null. A number or other non-string value
                // makes GetString throw.
                JsonElement resultSha256 = item.GetProperty("resultSha256");
                return new HybridEdgeOperationalDependencyReceipt(
                    item.GetProperty("operationId").GetString()!,
                    item.GetProperty("receiptId").GetString()!,
                    resultSha256.ValueKind == JsonValueKind.Null ? null : resultSha256.GetString());
            })
            .ToArray();
    }

    /// <summary>
    /// Accepts null or an Int32 number. Anything else throws from GetInt32.
    /// </summary>
    private static int? ReadNullableInt32(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.Null ? null : value.GetInt32();
    }

    /// <summary>
    /// Any value that CanonicalUtcTimestampV1.TryParse rejects becomes the generic envelope error.
    /// </summary>
    private static DateTimeOffset ParseTimestamp(string? value)
    {
        if (!CanonicalUtcTimestampV1.TryParse(value, out DateTimeOffset parsed))
        {
            throw InvalidEnvelope(null);
        }

        return parsed;
    }

    /// <summary>
    /// The order of names does not matter, since the check is by count, uniqueness and membership.
    /// </summary>
    private static void RequireExactProperties(
        JsonElement value,
        params string[] names)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw InvalidEnvelope(null);
        }

        // JsonDocument keeps duplicate property names, so they are all listed here rather than
        // collapsed.
        string[] actual = value.EnumerateObject().Select(property => property.Name).ToArray();
        // For example, {"a":1,"a":2} checked against names a and b has a matching count of 2 but
        // only 1 distinct name, so it throws. {"a":1,"c":2} fails the membership test because b is
        // missing.
        if (actual.Length != names.Length ||
            actual.Distinct(StringComparer.Ordinal).Count() != actual.Length ||
            names.Any(name => !actual.Contains(name, StringComparer.Ordinal)))
        {
            throw InvalidEnvelope(null);
        }
    }

    /// <summary>
    /// Every failure carries one fixed message. The cause, when known, is carried only as the inner
    /// exception.
    /// </summary>
    private static InvalidDataException InvalidEnvelope(Exception? inner = null)
    {
        return new InvalidDataException("The operational command envelope is invalid.", inner);
    }
}
