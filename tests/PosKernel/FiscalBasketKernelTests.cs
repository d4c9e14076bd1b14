/*
 * Checks that the fiscal basket builder turns an order into a basket whose status depends on the
 * amount paid, the price and whether the input is well formed.
 */
using System.Collections.Immutable;
using DraviLin.PosKernel.Fiscal;

namespace DraviLin.Tests.PosKernel;

public sealed class FiscalBasketKernelTests
{
    private const string Order = "9c0d1e2f-3a4b-4c5d-8e7f-8a9b0c1d2e3f";
    private const string Line = "0d1e2f3a-4b5c-4d6e-9f8a-9b0c1d2e3f4a";

    /// <summary>
    /// One line of 1 × unitPrice at 10% with the included tax rounded to two places (100 gives
    /// 9.09), one 10% department, and a single cash payment only when paid is above zero.
    /// </summary>
    private static PosFiscalBasketInputV1 Input(decimal paid, decimal unitPrice = 100m, string orderId = Order) => new(
        42, orderId, "A-17", 1, "TRY", true, 10m,
        unitPrice, 0m, decimal.Round(unitPrice / 11m, 2), unitPrice, 0m, 0m,
        [new PosFiscalBasketLineInputV1(Line, "Mercimek çorbası", 1m, unitPrice, unitPrice, 10m, false, false, "adet")],
        paid > 0m ? [new PosFiscalBasketPaymentInputV1("pay-1", "cash", null!, "Nakit", paid)] : [],
        [new PosFiscalDepartmentV1(10m, 1, "KDV 10")],
        new PosFiscalDeviceProfileV1("profile-1", 100, 40, 8));

    [Fact]
    public void PaidOrderGivesReadyBasketWithOneDepartmentLine()
    {
        var result = PosFiscalBasketKernelV1.Build(Input(100m));

        Assert.Equal(PosFiscalBasketStatusV1.Ready, result.Status);
        Assert.True(result.CanIssue);
        var line = Assert.Single(result.Basket.Lines);
        Assert.Equal(1, line.DepartmentNo);
        // Net is in minor units, so 100.00 becomes 10000.
        Assert.Equal(10000, line.NetMinor);
    }

    [Fact]
    public void StatusFollowsPaymentPriceAndInput()
    {
        // 60 paid against 100 leaves it awaiting payment, a zero price with no payment is
        // NotRequired, and an order id that is not a GUID is rejected and cannot be issued.
        Assert.Equal(PosFiscalBasketStatusV1.AwaitingPayment, PosFiscalBasketKernelV1.Build(Input(60m)).Status);
        Assert.Equal(PosFiscalBasketStatusV1.NotRequired, PosFiscalBasketKernelV1.Build(Input(0m, unitPrice: 0m)).Status);
        var invalid = PosFiscalBasketKernelV1.Build(Input(100m, orderId: "not-a-guid"));
        Assert.Equal(PosFiscalBasketStatusV1.Rejected, invalid.Status);
        Assert.False(invalid.CanIssue);
    }
}
