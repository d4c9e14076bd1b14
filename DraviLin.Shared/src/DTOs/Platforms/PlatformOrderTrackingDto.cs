namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// What tracking the platform itself reported for this order's courier, mapped to the
/// shared vocabulary (StatusWord). All optional fields are null when the platform didn't
/// report them — render what's there, skip what isn't, never fabricate.
/// </summary>
public sealed record PlatformOrderTrackingDto(
    string CourierName,
    string PlatformStatus,
    string StatusWord,
    DateTime? PlatformStatusAtUtc,
    DateTime? EtaMinUtc,
    DateTime? EtaMaxUtc,
    bool AssignmentFailed,
    string? MapUrl,
    DateTime? UpdatedAtUtc,
    bool CourierTrackingSupported,
    string? Note,
    // Additive fields. Nullable with defaults: an older sender that
    // doesn't send them still deserializes.
    DateTime? CancelSeenOnPlatformAtUtc = null,
    string? Warning = null,
    DateTime? RecoveredBySweepAtUtc = null,
    string? RecoveredText = null);

/// <summary>
/// One platform-sourced order tagged with its platform courier. Self-describing so the
/// client renders the card without joining anything in DOM state.
/// </summary>
public sealed record PlatformOrderTrackingRowDto(
    int InboundOrderId,
    int OrderId,
    string OrderSyncId,
    string Channel,
    string ChannelName,
    string ExternalDisplayCode,
    bool IsPlatformCourier,
    PlatformOrderTrackingDto Tracking);

/// <summary>
/// Wraps the rows in a named object rather than returning a bare array, so fields can be added to
/// the response later without breaking existing readers. An empty list means no platform-sourced
/// orders to show, not an error.
/// </summary>
public sealed record PlatformOrderTrackingListResponse(
    IReadOnlyList<PlatformOrderTrackingRowDto> Orders);

/// <summary>
/// Admin-only courier/assignment test request.
/// Channel comes from the URL path, not this body.
/// ExternalOrderId: OTO external_id / GetirYemek orderId / YemekSepeti/Migros barcode.
/// </summary>
public sealed record PlatformTestCourierRequest(string ExternalOrderId, string? Step = null);

/// <summary>
/// The reply to a courier test carries only a human-readable message. Clients display Message as-is
/// and should not parse it for status.
/// </summary>
public sealed record PlatformTestMessageResponse(string Message);
