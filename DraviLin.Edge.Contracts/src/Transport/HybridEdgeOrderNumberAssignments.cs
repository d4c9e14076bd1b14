using System;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Cloud-to-Edge offline order number transport contract. Carried over the
/// existing outbound sync/bootstrap polling; the Edge never listens. Additive:
/// old contract consumers ignore these unknown fields (default is null).
/// </summary>
public sealed record HybridEdgeOrderNumberAssignmentV1(
    Guid OrderSyncId,
    string Number,
    Guid? ReservationId,
    // Additive, optional Cloud MSSQL Daily Order Number identity. Absent on
    // the legacy emergency (Edge-configured) transport; ignored by old consumers.
    // JSON property name comes from the global camelCase policy (Daily).
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    HybridEdgeDailyOrderNumberV1? Daily = null);

/// <summary>
/// Batch of order number assignments sent from the cloud to the Edge; each entry may carry a Daily
/// number alongside the plain display number.
/// </summary>
public sealed record HybridEdgeOrderNumberAssignmentsRequestV1(
    HybridEdgeOrderNumberAssignmentV1[] Assignments);

/// <summary>
/// DailyStored is left out of the JSON when null, so a receipt without Daily data keeps the older
/// shape that has only "accepted".
/// </summary>
public sealed record HybridEdgeOrderNumberAssignmentsReceiptV1(
    [property: JsonPropertyName("accepted")] bool Accepted,
    [property: JsonPropertyName("dailyStored")]
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid[]? DailyStored = null);
