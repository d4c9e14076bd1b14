using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One order as it appears in a business day's sales: its identifiers, the
/// payment types used, when it was reported and its amount, plus the optional
/// daily order number and business date.
/// </summary>
internal sealed record LocalDaySalesOrder(
    string OrderStableSyncId,
    string OrderNumber,
    string TableStableSyncId,
    string OrderType,
    IReadOnlyList<string> PaymentTypes,
    DateTimeOffset? ReportedAtUtc,
    decimal Amount,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyOrderNumber = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DailyBusinessDate = null);
