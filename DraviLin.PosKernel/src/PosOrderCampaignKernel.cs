/*
 * Decides whether a campaign discount may be applied to or reversed on an open order, and returns
 * a result record with the new discount totals plus hashes of the input and the outcome. Execute
 * hashes a serialization of its inputs first, with the catalog included only by its snapshot hash.
 * It then validates the command, order and ledger against each other and routes to Apply or
 * Reverse. Both of those end in Accept, which recomputes the totals against the captured payment
 * floor. Every failure goes through Reject, which leaves the order version unchanged, and all
 * amounts are rounded to two decimals, midpoints away from zero.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Determinism;

namespace DraviLin.PosKernel;

/// <summary>
/// Accepted results carry a ResultSha256 and a resulting version one above the previous version.
/// Rejected results have a null ResultSha256 and identical previous and resulting versions.
/// </summary>
public sealed record PosOrderCampaignResult(
    PosOrderCampaignDisposition Disposition, string? RejectionCode, string? RejectionMessage,
    string KernelInputSha256, string? ResultSha256, string OrderStableSyncId, long PreviousOrderVersion,
    long ResultingOrderVersion, string CampaignStableSyncId, string Action, decimal CampaignDiscountAmount,
    decimal ResultingCampaignDiscountTotal, decimal ResultingDiscountTotal, decimal ResultingFinalAmount,
    PosOrderCampaignMaterialization? Materialization);

public static class PosOrderCampaignKernel
{
    /// <summary>
    /// Serialized into both the input hash and the result hash, so changing this string changes
    /// every hash produced.
    /// </summary>
    public const string EngineVersion = "pos-order-campaign-kernel-v1";

    public static PosOrderCampaignResult Execute(
        PosOrderCampaignCommand command,
        PosOpenOrderSnapshot order,
        PosCatalogSnapshot catalog,
        PosOrderCampaignLedgerSnapshot ledger,
        DateTimeOffset trustedNowUtc,
        PosOrderCampaignMaterialization? authoritativeMaterialization = null)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(catalog);
        ArgumentNullException.ThrowIfNull(ledger);
        // Computed before validation so that rejected results also carry the input hash.
        var inputSha256 = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { SchemaVersion = 1, EngineVersion, command, order, catalogSnapshotSha256 = catalog.SnapshotHash, ledger, trustedNowUtc, authoritativeMaterialization })).Sha256Hex;
        var rejection = Validate(command, order, catalog, ledger, trustedNowUtc);
        if (rejection is not null)
            return Reject(command, order, inputSha256, rejection.Value);
        // Validate already limits Action to "Apply" or "Reverse", so any other value reaching here
        // is "Reverse".
        return string.Equals(command.Action, "Apply", StringComparison.Ordinal)
            ? Apply(command, order, catalog, ledger, trustedNowUtc, inputSha256, authoritativeMaterialization)
            : Reverse(command, order, ledger, inputSha256);
    }

    private static PosOrderCampaignResult Apply(PosOrderCampaignCommand command, PosOpenOrderSnapshot order, PosCatalogSnapshot catalog, PosOrderCampaignLedgerSnapshot ledger, DateTimeOffset trustedNowUtc, string inputSha256, PosOrderCampaignMaterialization? authoritativeMaterialization)
    {
        // Only unreversed entries block this, so a campaign that was reversed can be applied
        // again.
        if (ledger.Campaigns.Any(entry => !entry.IsReversed && string.Equals(entry.CampaignStableSyncId, command.CampaignStableSyncId, StringComparison.Ordinal)))
            return Reject(command, order, inputSha256, ("campaign-already-applied", "Campaign is already active on the order."));
        if (authoritativeMaterialization is not null)
        {
            // A supplied materialization must name the same campaign and have a discount above
            // zero and no more than the order total. Its SnapshotSha256 must be 64 lowercase hex
            // characters and equal the hash recomputed from CanonicalSnapshotJson.
            if (!string.Equals(authoritativeMaterialization.CampaignStableSyncId, command.CampaignStableSyncId, StringComparison.Ordinal) ||
                authoritativeMaterialization.DiscountAmount <= 0m || authoritativeMaterialization.DiscountAmount > order.TotalAmount ||
                !Sha(authoritativeMaterialization.SnapshotSha256) ||
                DeterministicPayloadV1.Create(authoritativeMaterialization.CanonicalSnapshotJson).Sha256Hex != authoritativeMaterialization.SnapshotSha256)
                return Reject(command, order, inputSha256, ("campaign-authoritative-materialization-invalid", "Server-owned campaign materialization is invalid."));
            return Accept(command, order, ledger, inputSha256, authoritativeMaterialization.DiscountAmount, authoritativeMaterialization);
        }
        // Asks the materializer to price just this one campaign against the existing lines, passed
        // as line results with zero line discount and a net equal to TotalPrice. Complimentary
        // lines are filtered out. The index given to StableLineId is the line's position in the
        // full Items list, counted before filtering.
        var materialized = PosOrderCampaignMaterializer.Materialize(
            new PosOrderCreateCommand(order.OrderType, order.TableStableSyncId,
                System.Collections.Immutable.ImmutableArray<PosOrderItemCreateCommand>.Empty,
                System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray(new[] { command.CampaignStableSyncId })),
            catalog,
            order.Items.Select((item, index) => new { item, index }).Where(value => value.item.Complimentary is null).Select(value => new PosOrderCreateLineResult(
                StableLineId(value.item.OrderItemStableSyncId, value.index), value.item.ProductStableSyncId, value.item.Quantity,
                value.item.UnitPrice, value.item.OptionsExtraPerUnit, value.item.ExtraChargePerUnit, value.item.TotalPrice, 0m, value.item.TotalPrice)).ToImmutableArray(),
            order.OrderType, order.TotalAmount, trustedNowUtc);
        // One campaign was requested, so exactly one materialization must come back. A
        // "campaign-cloud-evaluation-required" rejection maps to RequiresOnlineEvaluation, and
        // absent codes or messages fall back to generic ones.
        if (!materialized.Accepted || materialized.Materializations.Length != 1)
            return Reject(command, order, inputSha256, (materialized.RejectionCode ?? "campaign-not-applicable", materialized.RejectionMessage ?? "Campaign could not be materialized."), materialized.RejectionCode == "campaign-cloud-evaluation-required" ? PosOrderCampaignDisposition.RequiresOnlineEvaluation : PosOrderCampaignDisposition.Rejected);
        var materialization = materialized.Materializations[0];
        return Accept(command, order, ledger, inputSha256, materialization.DiscountAmount, materialization);
    }

    private static PosOrderCampaignResult Reverse(PosOrderCampaignCommand command, PosOpenOrderSnapshot order, PosOrderCampaignLedgerSnapshot ledger, string inputSha256)
    {
        // Take(2) is enough to distinguish zero, one or several matches. Anything other than
        // exactly one is rejected, including duplicate active applications with the same source
        // operation id.
        var applications = ledger.Campaigns.Where(entry =>
            !entry.IsReversed &&
            string.Equals(entry.CampaignStableSyncId, command.CampaignStableSyncId, StringComparison.Ordinal) &&
            string.Equals(entry.SourceOperationId, command.CampaignSourceOperationId, StringComparison.Ordinal)).Take(2).ToArray();
        if (applications.Length != 1)
            return Reject(command, order, inputSha256, ("campaign-application-not-found", "The exact active campaign application was not found."));
        // A negative delta removes exactly the amount recorded for that application.
        var delta = -applications[0].DiscountAmount;
        return Accept(command, order, ledger, inputSha256, delta, null);
    }

    private static PosOrderCampaignResult Accept(PosOrderCampaignCommand command, PosOpenOrderSnapshot order, PosOrderCampaignLedgerSnapshot ledger, string inputSha256, decimal campaignDelta, PosOrderCampaignMaterialization? materialization)
    {
        // For example, active entries of 3.00 and 2.50 with a delta of +4.00 give 9.50. A manual
        // discount of 1.00 then makes 10.50 total discount, and an order total of 50.00 gives a
        // final of 39.50. That change is accepted only if TenderPaidTotal is at most 39.50.
        var campaignTotal = Round(Round(ledger.Campaigns.Where(entry => !entry.IsReversed).Sum(entry => entry.DiscountAmount)) + campaignDelta);
        var totalDiscount = Round(ledger.ManualDiscountAmount + campaignTotal);
        var final = Round(order.TotalAmount - totalDiscount);
        if (campaignTotal < 0m || totalDiscount < 0m || totalDiscount > order.TotalAmount || final < ledger.TenderPaidTotal)
            return Reject(command, order, inputSha256, ("campaign-paid-floor-invalid", "Campaign change would cross the captured payment floor."));
        // The delta is hashed as an absolute value, so Apply and Reverse results differ in this
        // hash through Action and the totals.
        var hash = DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { SchemaVersion = 1, EngineVersion, command.Action, command.OrderStableSyncId, previousVersion = order.Version, resultingVersion = order.Version + 1, command.CampaignStableSyncId, campaignDelta = Round(Math.Abs(campaignDelta)), campaignTotal, totalDiscount, final, materialization })).Sha256Hex;
        return new PosOrderCampaignResult(PosOrderCampaignDisposition.Accepted, null, null, inputSha256, hash, command.OrderStableSyncId, order.Version, order.Version + 1, command.CampaignStableSyncId, command.Action, Round(Math.Abs(campaignDelta)), campaignTotal, totalDiscount, final, materialization);
    }

    private static (string Code, string Message)? Validate(PosOrderCampaignCommand command, PosOpenOrderSnapshot order, PosCatalogSnapshot catalog, PosOrderCampaignLedgerSnapshot ledger, DateTimeOffset now)
    {
        // && binds tighter than ||, so the first clause means the action is neither "Apply" nor
        // "Reverse". The remaining checks are alternatives to it. The clock must be a non-default
        // value with a zero UTC offset.
        if (!string.Equals(command.Action, "Apply", StringComparison.Ordinal) && !string.Equals(command.Action, "Reverse", StringComparison.Ordinal) ||
            !CanonicalGuid(command.OrderStableSyncId) || !CanonicalGuid(command.CampaignStableSyncId) || command.ExpectedOrderVersion <= 0 || now == default || now.Offset != TimeSpan.Zero || !Sha(catalog.SnapshotHash))
            return ("campaign-command-invalid", "Campaign command is not canonical.");
        // The command must name the same order id and version as both the order snapshot and the
        // ledger snapshot. A stale version therefore rejects instead of acting on changed data.
        if (!string.Equals(command.OrderStableSyncId, order.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(command.OrderStableSyncId, ledger.OrderStableSyncId, StringComparison.Ordinal) ||
            command.ExpectedOrderVersion != order.Version || command.ExpectedOrderVersion != ledger.Version)
            return ("campaign-order-version-conflict", "Campaign command is not bound to the exact order version.");
        // Reversed entries are checked too, so every ledger entry needs a canonical campaign id, a
        // durable source operation id and a positive amount.
        if (order.Items.IsDefaultOrEmpty || ledger.Campaigns.IsDefault || ledger.ManualDiscountAmount < 0 || ledger.TenderPaidTotal < 0 ||
            ledger.Campaigns.Any(entry => !CanonicalGuid(entry.CampaignStableSyncId) || !CanonicalDurableIdentity(entry.SourceOperationId, 256) || entry.DiscountAmount <= 0))
            return ("campaign-snapshot-invalid", "Campaign evidence is incomplete.");
        var campaignTotal = Round(ledger.Campaigns.Where(entry => !entry.IsReversed).Sum(entry => entry.DiscountAmount));
        // After rounding, the snapshot must show its discount equal to the manual discount plus
        // active campaigns, and its final amount equal to total minus discount. Accept relies on
        // this to derive new totals from the ledger alone.
        if (Round(ledger.ManualDiscountAmount + campaignTotal) != Round(order.DiscountAmount) || Round(order.TotalAmount - order.DiscountAmount) != Round(order.FinalAmount))
            return ("campaign-financial-snapshot-conflict", "Order and campaign ledger totals do not match.");
        // Apply commands must leave both reversal fields null.
        if (command.Action == "Apply" && (command.CampaignSourceOperationId is not null || command.Reason is not null))
            return ("campaign-command-invalid", "Apply command contains reversal fields.");
        // Reverse requires a source operation id of up to 256 identity characters. The reason may
        // be null or up to 500 characters.
        if (command.Action == "Reverse" &&
            (!CanonicalDurableIdentity(command.CampaignSourceOperationId, 256) || !CanonicalOptionalText(command.Reason, 500)))
            return ("campaign-command-invalid", "Reverse command binding is invalid.");
        return null;
    }

    /// <summary>
    /// Rejected results report zero amounts and the order's current FinalAmount, so the caller sees
    /// the order as unchanged.
    /// </summary>
    private static PosOrderCampaignResult Reject(PosOrderCampaignCommand command, PosOpenOrderSnapshot order, string inputSha256, (string Code, string Message) rejection, PosOrderCampaignDisposition disposition = PosOrderCampaignDisposition.Rejected) => new(disposition, rejection.Code, rejection.Message, inputSha256, null, command.OrderStableSyncId, order.Version, order.Version, command.CampaignStableSyncId, command.Action, 0m, 0m, 0m, order.FinalAmount, null);
    /// <summary>
    /// A non-empty GUID in "D" format is used as is. Any other value becomes a GUID built from the
    /// first 16 bytes of the canonical UTF-8 of the value and index, so the same inputs always give
    /// the same id.
    /// </summary>
    private static Guid StableLineId(string value, int index) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty ? guid : new(DeterministicPayloadV1.Create(JsonSerializer.Serialize(new { value, index })).CanonicalUtf8.ToArray()[..16]);
    /// <summary>
    /// The value must equal its own lowercase "D" round trip, so braces, uppercase letters or the
    /// empty GUID are rejected.
    /// </summary>
    private static bool CanonicalGuid(string value) => Guid.TryParseExact(value, "D", out var guid) && guid != Guid.Empty && string.Equals(value, guid.ToString("D"), StringComparison.Ordinal);
    /// <summary>
    /// Null passes. Otherwise the text must be non-empty, within the limit, without leading or
    /// trailing whitespace, and free of control characters.
    /// </summary>
    private static bool CanonicalOptionalText(string? value, int maximum) => value is null || value.Length > 0 && value.Length <= maximum && value == value.Trim() && !value.Any(char.IsControl);
    /// <summary>
    /// Allows only ASCII letters and digits plus '.', ':', '_', '~' and '-', with no surrounding
    /// whitespace.
    /// </summary>
    private static bool CanonicalDurableIdentity(string? value, int maximum) => value is { Length: > 0 } && value.Length <= maximum &&
        value == value.Trim() && value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '.' or ':' or '_' or '~' or '-');
    /// <summary>
    /// Accepts only 64 lowercase hexadecimal characters. Uppercase digests fail.
    /// </summary>
    private static bool Sha(string? value) => value is { Length: 64 } && value.All(static character => character is >= '0' and <= '9' or >= 'a' and <= 'f');
    /// <summary>
    /// Two decimals, midpoints away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
    /// </summary>
    private static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
}
