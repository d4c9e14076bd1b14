/*
 * Represents one campaign discount applied on the floor. All checking happens in the constructor,
 * so every instance holds only values returned by the PosBundleContractGuardV1 checks. That
 * includes instances System.Text.Json builds through this single public constructor.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Deserialization fails if the JSON carries a property that maps to no member here.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorAppliedCampaignV1
{
    private const decimal MaximumMoney = 999_999_999.99m;

    public PosFloorAppliedCampaignV1(
        string stableReadKey,
        string campaignSyncId,
        decimal discountAmount,
        bool isReversed,
        DateTimeOffset appliedAtUtc)
    {
        StableReadKey = PosBundleContractGuardV1.NormalizeStableReadKey(stableReadKey, nameof(stableReadKey));
        CampaignSyncId = PosBundleContractGuardV1.NormalizeSyncId(campaignSyncId, nameof(campaignSyncId));
        DiscountAmount = PosBundleContractGuardV1.ValidateNonNegative(
            discountAmount,
            MaximumMoney,
            nameof(discountAmount));
        IsReversed = isReversed;
        AppliedAtUtc = PosBundleContractGuardV1.ValidateUtc(appliedAtUtc, nameof(appliedAtUtc));
    }

    public string StableReadKey { get; }
    public string CampaignSyncId { get; }
    public decimal DiscountAmount { get; }
    public bool IsReversed { get; }
    public DateTimeOffset AppliedAtUtc { get; }
}
