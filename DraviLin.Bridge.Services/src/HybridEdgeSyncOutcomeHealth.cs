/*
 * Positional record holding the outcome of one synchronized operation as a read-model. The four
 * optional trailing parameters are redeclared as explicit properties initialized from their
 * parameters, which replaces the generated properties so the JSON attributes can be attached to
 * them. A record built with only the required arguments therefore serializes without those four
 * keys.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// True Hybrid Edge hazır-sipariş outcome health projection'ı.
/// Queue task'ından bağımsız persisted domain event read-model'i.
/// </summary>
public sealed record HybridEdgeSyncOutcomeHealth(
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
    DateTimeOffset RecordedAtUtc,
    decimal? Amount = null,
    string? DailyOrderNumber = null,
    string? DailyBusinessDate = null,
    string? DailyOtherOrderNumber = null,
    IReadOnlyList<string>? UndoneCommandTypes = null)
{
    /// <summary>
    /// When null, this key is left out of the written JSON, while Amount has no such attribute and
    /// is not skipped by one.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyOrderNumber { get; init; } = DailyOrderNumber;
    /// <summary>
    /// Also omitted from written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyBusinessDate { get; init; } = DailyBusinessDate;
    /// <summary>
    /// Also omitted from written JSON when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? DailyOtherOrderNumber { get; init; } = DailyOtherOrderNumber;
    /// <summary>
    /// Geri alınan komut tiplerinin listesi.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<string>? UndoneCommandTypes { get; init; } = UndoneCommandTypes;
}
