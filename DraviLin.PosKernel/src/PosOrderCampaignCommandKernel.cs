/*
 * Holds the action strings and outcomes for applying or reversing an order campaign.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public static class PosOrderCampaignActions
{
    /// <summary>
    /// Capitalised, unlike the lowercase complimentary item action strings.
    /// </summary>
    public const string Apply = "Apply";
    public const string Reverse = "Reverse";
}

public enum PosOrderCampaignDisposition
{
    Accepted = 0,
    Rejected = 1,
    RequiresOnlineEvaluation = 2,
}
