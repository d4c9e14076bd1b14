using System;
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

/// <summary>
/// <c>Campaigns</c> tablosunun POS-side okunabilir kopyası.
/// </summary>
public sealed record PosCatalogCampaignSnapshot(
    string StableSyncId,
    string Name,
    string Kind,
    decimal DiscountValue,
    decimal? MinimumOrderAmount,
    decimal? MaximumDiscountAmount,
    int Priority,
    bool IsActive,
    bool IsCurrentlyEffective,
    string EvaluationMode,
    DateTimeOffset StartAtUtc,
    DateTimeOffset EndAtUtc,
    ImmutableArray<int> ValidIsoWeekDays,
    TimeSpan? ValidFromTime,
    TimeSpan? ValidToTime,
    bool AutoApply,
    ImmutableArray<PosCatalogCampaignRuleSnapshot> Rules);
