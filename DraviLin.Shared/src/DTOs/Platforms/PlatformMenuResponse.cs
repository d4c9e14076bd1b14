/*
 * Immutable snapshot of one platform connection's menu: capability flags, panel note, features,
 * optional read and result stamps, tallies, and item lists.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.DTOs.Platforms;

/// <summary>
/// Record equality compares the list members by reference, so equal contents in different lists are
/// not equal.
/// </summary>
public sealed record PlatformMenuResponse(
    int ConnectionId,
    string Channel,
    string ChannelName,
    string DisplayName,
    bool IsSandbox,
    bool AdapterAvailable,
    bool CanRead,
    bool CanWritePrice,
    bool CanWriteMenu,
    bool CanSetAvailability,
    bool CanEdit,
    string PanelNote,
    IReadOnlyList<PlatformMenuFeatureDto> Features,
    DateTime? MenuReadAtUtc,
    string? MenuReadText,
    string? MenuResultText,
    DateTime? MenuResultAtUtc,
    PlatformMenuCountsDto Counts,
    IReadOnlyList<PlatformMenuItemDto> Items,
    IReadOnlyList<PlatformMenuPosItemDto> PosItems);
