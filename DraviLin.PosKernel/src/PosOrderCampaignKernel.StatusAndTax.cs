/*
 * Follows the campaign financial kernel with two stages: one derives amount due, order status and
 * completion from an accepted result and the tender ledger, and the other first recomputes the
 * final amount with tax. Each stage hashes its inputs and its outcome as JSON through
 * DeterministicPayloadV1, embedding the upstream hashes so that results chain. The tax stage runs
 * the financial kernel, then the tax calculator, then BindFinancialResult, and finally rehashes
 * the outcome under its own engine name.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

public sealed record PosOrderCampaignResultV2(
    PosOrderCampaignResult FinancialResult,
    string KernelInputSha256,
    string? ResultSha256,
    decimal ResultingAmountDue,
    string ResultingStatus,
    bool CompletesOrder)
{
    /// <summary>
    /// Set only by the tax stage; it is null otherwise, and then it is omitted from serialized
    /// JSON.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public decimal? ResultingTaxAmount { get; init; }

    public PosOrderCampaignDisposition Disposition => FinancialResult.Disposition;
    public string? RejectionCode => FinancialResult.RejectionCode;
    public string? RejectionMessage => FinancialResult.RejectionMessage;
}

public static class PosOrderCampaignStatusKernelV2
{
    public const string EngineVersion = "pos-order-campaign-kernel-v2";

    /// <summary>
    /// Unpaid statuses that can be kept instead of falling back to Pending, but only when the
    /// caller asks for it; matching is ordinal and case-sensitive.
    /// </summary>
    private static readonly HashSet<string> KeptUnpaidOperationalStatuses = new(
        ["Processing", "InProgress", "Preparing", "Ready", "Delivered", "Parked"],
        StringComparer.Ordinal);

    public static PosOrderCampaignResultV2 Execute(PosOrderCampaignCommand command, PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog, PosOrderCampaignLedgerSnapshot ledger, DateTimeOffset trustedNowUtc,
        PosOrderCampaignMaterialization? authoritativeMaterialization = null)
        => BindFinancialResult(PosOrderCampaignKernel.Execute(command, order, catalog, ledger, trustedNowUtc,
            authoritativeMaterialization), order, ledger);

    public static PosOrderCampaignResultV2 BindFinancialResult(PosOrderCampaignResult financial,
        PosOpenOrderSnapshot order, PosOrderCampaignLedgerSnapshot ledger, bool keepsUnpaidOperationalStatus = false)
    {
        ArgumentNullException.ThrowIfNull(financial);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(ledger);
        // Anything not accepted, or missing an upstream hash, keeps the order's current amount due
        // and status, with no result hash and no completion.
        if (financial.Disposition != PosOrderCampaignDisposition.Accepted
            || financial.KernelInputSha256 is null || financial.ResultSha256 is null)
            return new PosOrderCampaignResultV2(financial, financial.KernelInputSha256!, null, order.AmountDue,
                order.Status, false);

        // Overpayment clamps to zero: a final of 8.00 with 10.00 paid gives 0.00, and a final of
        // 25.00 with 10.00 paid gives 15.00.
        var due = Round(Math.Max(0m, financial.ResultingFinalAmount - ledger.TenderPaidTotal));
        var completed = due == 0m && PosOrderOperationalStateKernel.IsOperationallyComplete(order);
        // While something is due, any payment forces PartiallyPaid; with no payment, a kept
        // operational status beats Pending only when the flag is set. Nothing due gives Completed
        // if the order is operationally complete, and Paid otherwise.
        var status = due > 0m
            ? ledger.TenderPaidTotal > 0m ? "PartiallyPaid" :
              keepsUnpaidOperationalStatus && KeptUnpaidOperationalStatuses.Contains(order.Status) ? order.Status : "Pending"
            : completed ? "Completed" : "Paid";
        var kernelInput = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            version = 2, engine = EngineVersion, upstream = financial.KernelInputSha256,
            upstreamResult = financial.ResultSha256, due, status, completes = completed
        }));
        // Hashes the financial fields together with due, status and completion, so a change to any
        // of them changes the result hash.
        var result = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            version = 2, engine = EngineVersion, upstream = financial.KernelInputSha256,
            upstreamResult = financial.ResultSha256, financial.Action, financial.OrderStableSyncId,
            financial.PreviousOrderVersion, financial.ResultingOrderVersion, financial.CampaignStableSyncId,
            financial.CampaignDiscountAmount, financial.ResultingCampaignDiscountTotal,
            financial.ResultingDiscountTotal, financial.ResultingFinalAmount, due, status, completed
        }));
        return new PosOrderCampaignResultV2(financial, kernelInput.Sha256Hex, result.Sha256Hex, due, status,
            completed);
    }

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}

public static class PosOrderCampaignTaxKernelV3
{
    public const string EngineVersion = "pos-order-campaign-kernel-v3";

    public static PosOrderCampaignResultV2 Execute(PosOrderCampaignCommand command, PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog, PosOrderCampaignLedgerSnapshot ledger, DateTimeOffset trustedNowUtc,
        decimal taxPercentage, bool taxIncludedInPrices,
        PosOrderCampaignMaterialization? authoritativeMaterialization = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(ledger);
        // Order, command and ledger are hashed whole, but the catalog is hashed only by its
        // snapshot hash.
        var input = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            version = 3, engine = EngineVersion, command, order, catalogSnapshotHash = catalog.SnapshotHash,
            ledger, trustedNowUtc, taxPercentage, taxIncludedInPrices, authoritativeMaterialization
        }));
        // Inconsistent stored totals or line rates, a negative tax rate or a negative paid total
        // are rejected before the financial kernel runs.
        if (!PosOrderTaxCalculator.HasConsistentStoredTotals(order)
            || !PosOrderTaxCalculator.HasValidLineRates(order.Items) || taxPercentage < 0m
            || ledger.TenderPaidTotal < 0m)
            return Rejection("campaign-financial-snapshot-conflict", "Order and campaign tax evidence do not match.");
        // The financial kernel gets a pre-tax final amount and no payments; the paid floor is
        // checked below against the tax-inclusive final amount instead.
        var financial = PosOrderCampaignKernel.Execute(command,
            order with { FinalAmount = Round(order.TotalAmount - order.DiscountAmount) },
            catalog, ledger with { TenderPaidTotal = 0m }, trustedNowUtc, authoritativeMaterialization);
        if (financial.Disposition != PosOrderCampaignDisposition.Accepted)
            return Rejection(financial.RejectionCode!, financial.RejectionMessage!, financial.Disposition);
        // The taxable base is the order total less the new discount total.
        var tax = PosOrderTaxCalculator.Calculate(
            Round(order.TotalAmount - financial.ResultingDiscountTotal),
            PosOrderTaxCalculator.Lines(order.Items), taxPercentage, taxIncludedInPrices);
        // For example, 50.00 already paid against a new tax-inclusive final of 48.00 is rejected.
        if (tax.FinalAmount < ledger.TenderPaidTotal)
            return Rejection("campaign-paid-floor-invalid",
                "Campaign change would cross the captured payment floor.");
        // Passing true lets an unpaid order keep a status such as Preparing instead of reverting
        // to Pending.
        var bound = PosOrderCampaignStatusKernelV2.BindFinancialResult(
            financial with { ResultingFinalAmount = tax.FinalAmount }, order, ledger, true);
        // The version 3 result hash is chained to this stage's input hash and includes the tax
        // amount.
        var result = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            version = 3, engine = EngineVersion, upstream = input.Sha256Hex,
            upstreamResult = financial.ResultSha256, financial.Action, financial.OrderStableSyncId,
            financial.PreviousOrderVersion, financial.ResultingOrderVersion, financial.CampaignStableSyncId,
            financial.CampaignDiscountAmount, financial.ResultingCampaignDiscountTotal,
            financial.ResultingDiscountTotal, tax.TaxAmount, tax.FinalAmount, bound.ResultingAmountDue,
            bound.ResultingStatus, bound.CompletesOrder
        }));
        // The wrapper and the nested financial result both take the version 3 hashes, replacing
        // those from the status stage and the financial kernel.
        return bound with
        {
            FinancialResult = bound.FinancialResult with { KernelInputSha256 = input.Sha256Hex, ResultSha256 = result.Sha256Hex },
            KernelInputSha256 = input.Sha256Hex,
            ResultSha256 = result.Sha256Hex,
            ResultingTaxAmount = tax.TaxAmount
        };

        // Rejections carry the input hash, zero discount amounts, the current order version as
        // both previous and resulting, and an unchanged amount due and status.
        PosOrderCampaignResultV2 Rejection(string code, string message,
            PosOrderCampaignDisposition disposition = PosOrderCampaignDisposition.Rejected)
            => new(new PosOrderCampaignResult(disposition, code, message, input.Sha256Hex, null,
                command.OrderStableSyncId, order.Version, order.Version, command.CampaignStableSyncId, command.Action,
                0m, 0m, 0m, order.FinalAmount, null), input.Sha256Hex, null, order.AmountDue, order.Status, false);
    }

    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
