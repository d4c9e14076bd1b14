using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

// DailyOrderNumber/DailyBusinessDate/DailyOtherOrderNumber and UndoneCommandTypes are
// optional and left out of the JSON when null.
internal sealed record HybridEdgeSyncOutcomeNoticeV1(
    string OperationId,
    string Kind,
    string CommandType,
    string AggregateType,
    string AggregateId,
    string OrderNumber,
    string TableName,
    string TargetTableName,
    string OtherOrderNumber,
    bool RequiresAction,
    string RecordedAtUtc,
    decimal? Amount = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DailyOrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DailyBusinessDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? DailyOtherOrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<string>? UndoneCommandTypes = null);
