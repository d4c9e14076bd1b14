/*
 * Declares two immutable value records: one describes a campaign rule, and one records a campaign
 * applied to an order with its discount and snapshot data.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

public sealed record PosCatalogCampaignRuleSnapshot(
    string StableSyncId,
    string StableDomainKey,
    string Kind,
    string OperatorName,
    string EntityStableSyncId,
    decimal? Value,
    string TextValue);

/// <summary>
/// Record equality compares every field, so two materializations are equal only when both snapshot
/// strings and the discount also match.
/// </summary>
public sealed record PosOrderCampaignMaterialization(
    string CampaignStableSyncId,
    string CampaignName,
    string CampaignKind,
    decimal DiscountAmount,
    string SnapshotSha256,
    string CanonicalSnapshotJson);
