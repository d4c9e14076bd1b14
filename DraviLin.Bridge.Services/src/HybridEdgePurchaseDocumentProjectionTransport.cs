/*
 * Turns a purchase-document post command into a stock projection, and reads that projection back
 * from storage. Create checks the command envelope, decodes its payload, runs the posting
 * calculation and builds the record. CreateWrite turns a record into an aggregate overlay write
 * that carries the canonical JSON. Parse accepts only bytes that are already canonical. Every path
 * goes through Validate, which re-derives line ids, stock chains, per-source totals and the
 * effects hash from the record's own fields. A separate diagnostics helper times reads and limits
 * timing logs for slow reads to about one per second when an environment switch is on.
 */
using System.Diagnostics;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.Purchasing;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Deserialization throws JsonException on any property the record does not declare, and Parse
/// reports that as InvalidDataException.
/// </summary>
[System.Text.Json.Serialization.JsonUnmappedMemberHandling(System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePurchaseDocumentPostingOverlayV1(
    int BusinessId,
    Guid DocumentId,
    long PreviousRevision,
    string CommandSha256,
    DateTimeOffset ReceivedAt,
    PurchaseDocumentPostingCalculation Calculation,
    DateTimeOffset PostedAt,
    PurchaseDocumentPreviewRequest Document)
{
    /// <summary>
    /// Tag stored with each overlay write, so readers can tell which shape the stored payload has.
    /// </summary>
    internal const string ProjectionKind = "purchase-document-posting-v1";

    /// <summary>
    /// The result describes the revision this posting produces, one above PreviousRevision.
    /// Validate rejects long.MaxValue, so the addition cannot overflow.
    /// </summary>
    internal PurchaseDocumentCanonicalResult GetCanonicalResult()
    {
        return PurchaseDocumentCanonicalResult.Create(
            DocumentId,
            Calculation.PostingId,
            PreviousRevision + 1,
            Calculation.Status,
            Calculation.EffectsSha256);
    }

    /// <summary>
    /// Throws InvalidDataException unless the envelope, the decoded request and the calculation all
    /// agree on document, revision and posting id.
    /// </summary>
    internal static HybridEdgePurchaseDocumentPostingOverlayV1 Create(
        HybridEdgeTypedPosCommandV2 command,
        PurchaseDocumentPreview preview,
        IReadOnlyList<PurchaseDocumentReceiptBalance> balances)
    {
        ArgumentNullException.ThrowIfNull(command);
        // Only an unbranched purchase-document.post command on a purchase-document aggregate is
        // accepted.
        if (!string.Equals(command.CommandType, "purchase-document.post", StringComparison.Ordinal) ||
            !string.Equals(command.AggregateType, "purchase-document", StringComparison.Ordinal) ||
            command.BranchId != null)
        {
            throw Invalid();
        }

        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            PurchaseDocumentPostRequest request = PurchaseDocumentCommandCodec.Decode(payload);
            // The aggregate id is compared as the lowercase hyphenated "D" form of the document
            // Guid, so an id that differs only in letter case or format does not match.
            if (!string.Equals(request.Document.DocumentId.ToString("D"), command.AggregateId, StringComparison.Ordinal) ||
                request.Document.ExpectedRevision != command.ExpectedAggregateVersion)
            {
                throw Invalid();
            }

            PurchaseDocumentPostingCalculation calculation = PurchaseDocumentPostingCalculator.Calculate(
                command.BusinessId,
                request,
                preview,
                balances);
            // The command's operation id must be the posting id the calculator derives, which ties
            // one command to one posting.
            if (!calculation.IsValid || !string.Equals(
                calculation.PostingId.ToString("D"),
                command.OperationId,
                StringComparison.Ordinal))
            {
                throw Invalid();
            }

            // PostedAt is taken from the command's CreatedAtUtc, and Validate later requires its
            // offset to be zero.
            return Validate(new HybridEdgePurchaseDocumentPostingOverlayV1(
                command.BusinessId,
                request.Document.DocumentId,
                request.Document.ExpectedRevision,
                command.ComputeCanonicalSha256(),
                request.ReceivedAt,
                calculation,
                command.CreatedAtUtc,
                request.Document));
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Validates the record again before serializing it, because a record built by its constructor
    /// or by a with-expression has skipped Create.
    /// </summary>
    internal HybridEdgeAggregateOverlayWriteV2 CreateWrite(string nodeId)
    {
        Validate(this);
        byte[] payload = GetCanonicalJsonUtf8();
        try
        {
            return new HybridEdgeAggregateOverlayWriteV2(
                Calculation.PostingId.ToString("D"),
                BusinessId,
                nodeId,
                "purchase-document",
                DocumentId.ToString("D"),
                "purchase-document.post",
                PreviousRevision,
                PreviousRevision + 1,
                CommandSha256,
                GetCanonicalResult().Sha256,
                ProjectionKind,
                payload);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Serializes the record, then canonicalizes the bytes. Parse later demands exactly this form.
    /// </summary>
    internal byte[] GetCanonicalJsonUtf8()
    {
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Reads a stored posting back: only the canonical bytes GetCanonicalJsonUtf8 writes are
    /// accepted, and the posting is validated again as Create validated it.
    /// </summary>
    internal static HybridEdgePurchaseDocumentPostingOverlayV1 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        // The span is copied so that the buffer can be zeroed in the finally block.
        byte[] raw = canonicalUtf8.ToArray();
        byte[] canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            // The input must be byte-identical to its canonical form. Reordered keys or extra
            // whitespace fail here even if the JSON is otherwise valid.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(raw, canonical))
            {
                throw Invalid();
            }

            // A JSON null literal deserializes to null and is rejected.
            return Validate(JsonSerializer.Deserialize<HybridEdgePurchaseDocumentPostingOverlayV1>(raw)
                ?? throw Invalid());
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or NotSupportedException)
        {
            // InvalidDataException thrown inside the try does not match this filter and passes
            // through unchanged. Only parser and argument errors are wrapped.
            throw Invalid(exception);
        }
        finally
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(raw);
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Returns the same instance when every rule holds. Otherwise it throws InvalidDataException
    /// without saying which rule failed.
    /// </summary>
    private static HybridEdgePurchaseDocumentPostingOverlayV1 Validate(HybridEdgePurchaseDocumentPostingOverlayV1 value)
    {
        var calculation = value.Calculation;
        // Header rules: the embedded document must match the id and revision, timestamps must be
        // set, and PostedAt must be UTC. Status must be Corrected exactly when the document is a
        // correction. The posting id must be the one derived from business, document and previous
        // revision.
        if (value.Document == null ||
            value.Document.DocumentId != value.DocumentId ||
            value.Document.ExpectedRevision != value.PreviousRevision ||
            value.BusinessId <= 0 ||
            value.DocumentId == Guid.Empty ||
            value.PreviousRevision < 0 ||
            value.PreviousRevision == long.MaxValue ||
            value.ReceivedAt == default ||
            value.PostedAt == default ||
            value.PostedAt.Offset != TimeSpan.Zero ||
            !IsSha(value.CommandSha256) ||
            calculation == null ||
            calculation.Issues == null ||
            !calculation.IsValid ||
            calculation.Lines == null ||
            calculation.Sources == null ||
            calculation.Lines.Count > 500 ||
            !IsSha(calculation.PayloadSha256) ||
            !IsSha(calculation.EffectsSha256) ||
            calculation.Status is not ("Posted" or "PartiallyPosted" or "Corrected") ||
            value.Document.IsCorrection != (calculation.Status == "Corrected") ||
            calculation.PostingId !=
                PurchaseDocumentIdentity.GetPostingId(value.BusinessId, value.DocumentId, value.PreviousRevision))
        {
            throw Invalid();
        }

        // Keyed by stock kind and source; holds the last StockAfter seen for each stock so that
        // lines on the same stock must chain.
        var lineIds = new HashSet<Guid>();
        var stockStates = new Dictionary<(PurchaseStockKind Kind, Guid Id), (Guid BaseUnitId, decimal StockAfter)>();
        foreach (var line in calculation.Lines)
        {
            // Quantities allow 3 decimals, costs 2 and unit cost 4; a value with more decimals
            // changes when rounded and is rejected. Outside corrections, quantity must be positive
            // and cost non-negative.
            if (line == null ||
                !lineIds.Add(line.LineId) ||
                line.LineId == Guid.Empty ||
                line.Id != PurchaseDocumentPostingCalculator.GetLineId(calculation.PostingId, line.LineId) ||
                line.StockSourceId == Guid.Empty ||
                line.BaseUnitId == Guid.Empty ||
                line.StockKind is not (
                    PurchaseStockKind.ProductVariant or
                    PurchaseStockKind.Product or
                    PurchaseStockKind.Ingredient) ||
                (!value.Document.IsCorrection && line.QuantityDelta <= 0) ||
                Math.Abs(line.QuantityDelta) > 999_999_999.999m ||
                decimal.Round(line.QuantityDelta, 3) != line.QuantityDelta ||
                (!value.Document.IsCorrection && line.CostDelta < 0) ||
                Math.Abs(line.CostDelta) > 999_999_999_999.99m ||
                decimal.Round(line.CostDelta, 2) != line.CostDelta ||
                line.UnitCost < 0 ||
                line.UnitCost > 999_999_999_999.99m ||
                decimal.Round(line.UnitCost, 4) != line.UnitCost ||
                Math.Abs(line.StockBefore) > 999_999_999.999m ||
                Math.Abs(line.StockAfter) > 999_999_999.999m ||
                line.StockAfter != line.StockBefore + line.QuantityDelta)
            {
                throw Invalid();
            }

            // Example: a line on a stock goes from 10 to 15, so the next line on that stock must
            // start at 15 and use the same base unit.
            var key = (line.StockKind, line.StockSourceId);
            if (stockStates.TryGetValue(key, out var previous) &&
                (previous.BaseUnitId != line.BaseUnitId || previous.StockAfter != line.StockBefore))
            {
                throw Invalid();
            }

            stockStates[key] = (line.BaseUnitId, line.StockAfter);
        }

        // For a correction, the document's own lines are recalculated and looked up by LineId to
        // supply base cost and quantity.
        var corrected = value.Document.IsCorrection
            ? PurchaseDocumentCalculator.Calculate(value.Document.Calculation).Lines
                .ToDictionary(line => line.Id)
            : null;
        // Rebuilds the expected sources, one per stock, ordered by kind and then id. For a
        // non-correction, unit cost is a quantity-weighted average: 2 at 1.5 plus 3 at 2.0 gives
        // 9/5 = 1.8. The chain check keeps each group's first StockBefore and last StockAfter at
        // its two ends.
        var expectedSources = calculation.Lines
            .GroupBy(line => (line.StockKind, line.StockSourceId, line.BaseUnitId))
            .Select(group => new PurchaseDocumentIncomingSource(
                group.Key.StockKind,
                group.Key.StockSourceId,
                group.Key.BaseUnitId,
                group.Sum(line => line.QuantityDelta),
                group.Sum(line => line.CostDelta),
                corrected == null
                    ? decimal.Round(
                        group.Sum(line => line.UnitCost * line.QuantityDelta) /
                        group.Sum(line => line.QuantityDelta),
                        4,
                        MidpointRounding.AwayFromZero)
                    : decimal.Round(
                        group.Sum(line => corrected[line.LineId].BaseCurrencyCost) /
                        group.Sum(line => corrected[line.LineId].BaseQuantity),
                        4,
                        MidpointRounding.AwayFromZero),
                group.First().StockBefore,
                group.Last().StockAfter))
            .OrderBy(source => source.StockKind)
            .ThenBy(source => source.StockSourceId)
            .ToArray();
        // Stored sources must equal the rebuilt ones element by element under default equality,
        // and the effects hash is recomputed from the lines.
        if (!expectedSources.SequenceEqual(calculation.Sources) ||
            calculation.EffectsSha256 != PurchaseDocumentPostingCalculator.ComputeEffectsHash(
                value.BusinessId,
                value.DocumentId,
                value.PreviousRevision,
                calculation.PostingId,
                calculation.PayloadSha256,
                calculation.Lines))
        {
            throw Invalid();
        }

        return value;
    }

    /// <summary>
    /// Accepts only 64 lowercase hex characters; uppercase digests fail.
    /// </summary>
    private static bool IsSha(string? value)
    {
        return value != null && value.Length == 64 && value.All(static c =>
            c is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// One fixed message for every failure; the optional inner exception keeps the parser's cause.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null)
    {
        return new InvalidDataException("The purchase document stock projection is invalid.", inner);
    }

    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, so logs never show
    /// document contents.
    /// </summary>
    public override string ToString() => "HybridEdgePurchaseDocumentPostingOverlayV1 { Payload = [PROTECTED] }";
}

/// <summary>
/// Helpers for timing reads, active only when the environment variable is exactly "1".
/// </summary>
internal static class HybridEdgeReadDiagnostics
{
    internal const string EnvironmentVariable = "RENBEVEX_EDGE_READ_TIMING";
    /// <summary>
    /// Read once, at type initialization; changing the variable later has no effect.
    /// </summary>
    private static readonly bool Enabled = string.Equals(
        Environment.GetEnvironmentVariable(EnvironmentVariable),
        "1",
        StringComparison.Ordinal);

    /// <summary>
    /// Zero means timing is off. ElapsedMs and ShouldLog treat a zero start as nothing to measure.
    /// </summary>
    internal static long Start() => Enabled ? Stopwatch.GetTimestamp() : 0;

    /// <summary>
    /// Clamped at zero so a result is never negative.
    /// </summary>
    internal static double ElapsedMs(long startedAt)
    {
        return startedAt == 0
            ? 0
            : Math.Max(0, Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
    }

    /// <summary>
    /// True only for reads of at least 25 ms, and at most once per second for each caller-owned
    /// nextLogAt field. A field that starts at zero lets the first slow read log.
    /// </summary>
    internal static bool ShouldLog(ref long nextLogAt, long startedAt)
    {
        if (!Enabled || startedAt == 0 || ElapsedMs(startedAt) < 25d)
        {
            return false;
        }

        // When threads race, only the one whose compare-exchange still sees the scheduled value
        // moves the deadline forward by 1000 ms and logs.
        var now = Environment.TickCount64;
        var scheduled = Volatile.Read(ref nextLogAt);
        return now >= scheduled &&
            Interlocked.CompareExchange(ref nextLogAt, now + 1_000, scheduled) == scheduled;
    }

    /// <summary>
    /// Swallows every exception from the write delegate, so a failing log call never reaches the
    /// read that triggered it.
    /// </summary>
    internal static void TryWrite(Action write)
    {
        try
        {
            write();
        }
        catch (Exception)
        {
        }
    }
}
