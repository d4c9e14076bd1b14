/*
 * Immutable records carrying a store overview: a summary, whether business hours are set, a
 * per-day hours list, and one entry per platform connection with its local store, hours, menu
 * counts and platform-reported state.
 */
namespace DraviLin.Shared.DTOs.Platforms;

public sealed record PlatformStoreHoursDayDto(string Day, string Text, bool Closed);
/// <summary>
/// The last four parameters are optional, so callers that omit them get CloseWhenUnreachable true,
/// both unreachable timestamps null and HoursTodayOnly false.
/// </summary>
public sealed record PlatformStoreConnectionDto(
    int ConnectionId,
    string Channel,
    string ChannelName,
    string DisplayName,
    bool IsSandbox,
    bool AdapterAvailable,
    string StoreState,
    string StoreText,
    DateTime? PausedUntilUtc,
    int? BusyExtraMinutes,
    int PrepMinutes,
    string HoursState,
    string HoursText,
    int MappedItemCount,
    int SoldOutCount,
    bool? PlatformStoreOpen,
    string PlatformStoreText,
    DateTime? PlatformStoreSeenAtUtc,
    IReadOnlyList<PlatformStoreFeatureDto> Features,
    bool CloseWhenUnreachable = true,
    DateTime? UnreachableClosedAtUtc = null,
    DateTime? UnreachableReopenedAtUtc = null,
    bool HoursTodayOnly = false);
public sealed record PlatformStoreOverviewResponse(
    string Summary,
    bool BusinessHoursSet,
    IReadOnlyList<PlatformStoreHoursDayDto> BusinessHours,
    IReadOnlyList<PlatformStoreConnectionDto> Connections);
