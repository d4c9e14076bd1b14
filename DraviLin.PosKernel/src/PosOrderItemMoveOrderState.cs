/*
 * Holds an open order plus its campaign and manual-discount state.
 */
using System.Text.Json.Serialization;
namespace DraviLin.PosKernel;
public sealed record PosOrderItemMoveOrderState(
    PosOpenOrderSnapshot Order,
    bool HasActiveCampaign,
    int ActiveManualDiscountCount)
{
    /// <summary>
    /// Left out of written JSON when it is zero.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public decimal UnsettledPaymentAmount { get; init; }
}
