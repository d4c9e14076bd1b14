/*
 * The status string a payment bundle uses for an open order.
 */
namespace DraviLin.Edge.Contracts.Bundles;

public static class PosPaymentOpenOrderStatusesV1
{
    public const string Open = "Open";
}
