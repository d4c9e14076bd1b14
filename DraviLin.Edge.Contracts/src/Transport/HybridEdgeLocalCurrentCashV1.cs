/*
 * Defines the JSON wire records for local current-cash sync: a cash shift snapshot, the response
 * to an ingest call, and a report of an operation left unsynced. Each Parse deserializes first and
 * turns any JsonException into an InvalidDataException. It then checks the fields against the
 * contract and throws InvalidDataException on any mismatch, so callers get either a checked record
 * or an exception. The response uses the shared options and identity checks of
 * HybridEdgeLocalCurrentCashContractV1, while the report has its own stricter options and size
 * limits.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

public sealed record HybridEdgeLocalCurrentCashShiftStateV1(string CashShiftSyncId,bool IsOpen,DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,decimal OpeningAmount,decimal ExpectedClosingAmount,decimal? ActualClosingAmount,
    string? OpenedByUserId=null,string? ClosedByUserId=null);

public sealed record HybridEdgeLocalCurrentCashIngestResponseV1(int ContractVersion,string OperationId,string IdempotencyKey,
    string Disposition,string ReasonCode,string? ReceiptId,HybridEdgeLocalCurrentCashShiftStateV1? CashShift)
{
    /// <summary>
    /// Of the four dispositions Parse accepts, only "deferred" makes this false.
    /// </summary>
    public bool IsTerminal=>Disposition is "applied" or "replayed" or "rejected";
    public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this,
        HybridEdgeLocalCurrentCashContractV1.JsonOptions);
    public static HybridEdgeLocalCurrentCashIngestResponseV1 Parse(ReadOnlySpan<byte> jsonUtf8)
    {
        HybridEdgeLocalCurrentCashIngestResponseV1? value;
        try { value=JsonSerializer.Deserialize<HybridEdgeLocalCurrentCashIngestResponseV1>(
            jsonUtf8,HybridEdgeLocalCurrentCashContractV1.JsonOptions); }
        catch(JsonException e) { throw new InvalidDataException("The local cash response is not valid JSON.",e); }
        // A null CashShift is accepted, and a present shift must carry a UUID sync id. The
        // contract version must be exactly 1.
        if (value is null || value.ContractVersion!=1 ||
            !HybridEdgeLocalCurrentCashContractV1.IsUuid(value.OperationId) ||
            !HybridEdgeLocalCurrentCashContractV1.IsIdentity(value.IdempotencyKey) ||
            value.Disposition is not ("applied" or "replayed" or "deferred" or "rejected") ||
            !HybridEdgeLocalCurrentCashContractV1.IsIdentity(value.ReasonCode) ||
            value.CashShift is not null && !HybridEdgeLocalCurrentCashContractV1.IsUuid(value.CashShift.CashShiftSyncId))
            throw new InvalidDataException("The local cash response is not exact.");
        return value;
    }
}

public sealed record HybridEdgeLocalCurrentCashUnsyncedReportV1(int ContractVersion,int BusinessId,string NodeId,string DeviceId,
    string OperationId,string CommandType,decimal? Amount,string? CashShiftSyncId,DateTimeOffset OccurredAtUtc,string Reason)
{
    /// <summary>
    /// These options reject unknown properties, trailing commas, comments and nesting deeper than
    /// four levels, so a report with an extra field fails instead of having that field dropped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions=new()
    { PropertyNamingPolicy=JsonNamingPolicy.CamelCase,DefaultIgnoreCondition=JsonIgnoreCondition.Never,
      UnmappedMemberHandling=JsonUnmappedMemberHandling.Disallow,AllowTrailingCommas=false,
      ReadCommentHandling=JsonCommentHandling.Disallow,MaxDepth=4 };
    public const int CurrentContractVersion=1;public const string Path="/api/v1/hybrid-edge/local-current/cash/unsynced";
    public const int MaximumRequestBytes=4096;public const int MaximumReasonLength=128;
    public const string RecordedStatus="recorded";public const string AlreadyRecordedStatus="already_recorded";
    public const string AppliedStatus="applied";
    public byte[] ToJsonUtf8()=>JsonSerializer.SerializeToUtf8Bytes(this,JsonOptions);
    public static HybridEdgeLocalCurrentCashUnsyncedReportV1 Parse(ReadOnlySpan<byte> jsonUtf8)
    {
        // The size check runs before deserializing, so an empty body or one over 4096 bytes is
        // rejected without parsing.
        if (jsonUtf8.IsEmpty||jsonUtf8.Length>MaximumRequestBytes) throw Invalid();
        HybridEdgeLocalCurrentCashUnsyncedReportV1? value;
        try { value=JsonSerializer.Deserialize<HybridEdgeLocalCurrentCashUnsyncedReportV1>(jsonUtf8,JsonOptions); }
        catch(JsonException e) { throw new InvalidDataException("The unsynced cash report is not valid JSON.",e); }
        // A present Amount must have at most two decimals and a magnitude of at most one billion:
        // 12.345 rounds to a different value and fails, while 12.30 passes. OccurredAtUtc must be
        // set and have a zero offset, so the same instant written with +02:00 fails.
        if (value is null || value.ContractVersion!=1 || value.BusinessId<=0 ||
            !HybridEdgeLocalCurrentCashContractV1.IsIdentity(value.NodeId) ||
            !HybridEdgeLocalCurrentCashContractV1.IsIdentity(value.DeviceId) ||
            !HybridEdgeLocalCurrentCashContractV1.IsUuid(value.OperationId) ||
            !HybridEdgeLocalCurrentCashContractV1.IsIdentity(value.CommandType) ||
            value.CommandType.Length>64 ||
            value.Amount is{} amount&&(Math.Round(amount,2)!=amount||Math.Abs(amount)>1_000_000_000m) ||
            value.CashShiftSyncId is not null&&!HybridEdgeLocalCurrentCashContractV1.IsUuid(value.CashShiftSyncId) ||
            value.OccurredAtUtc==default||value.OccurredAtUtc.Offset!=TimeSpan.Zero ||
            string.IsNullOrWhiteSpace(value.Reason)||value.Reason.Length>MaximumReasonLength ||
            value.Reason.Any(char.IsControl)) throw Invalid();
        return value;
    }
    /// <summary>
    /// This returns the exception rather than throwing it, so each check site writes throw
    /// Invalid() and shares one message.
    /// </summary>
    private static InvalidDataException Invalid()=>new("The unsynced cash report is not exact.");
}
