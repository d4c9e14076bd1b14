/*
 * Holds a version-3 POS floor bundle: a fixed header, a scope and four data sections. The JSON
 * constructor rejects a wrong header or a null section. When both the board and the order details
 * carry data, it also checks that the two sections agree with each other. The second constructor
 * fills in the header. GetCanonicalJsonUtf8 serializes the record and canonicalizes the bytes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

/// <summary>
/// Unknown JSON properties make deserialization fail instead of being dropped silently.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorPayloadV3 : IEquatable<PosFloorPayloadV3>
{
    [JsonConstructor]
    public PosFloorPayloadV3(
        int contractVersion,
        string bundleType,
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV3> board,
        PosBundleSectionV1<PosFloorOrderDetailsV2> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts,
        PosBundleSectionV1<PosFloorCourierRosterV1> courierRoster)
    {
        // The header must match exactly and is case-sensitive, so "POS-floor-v3" or version 2 is
        // rejected.
        if (contractVersion != 3
            || !string.Equals(
                bundleType,
                "pos-floor-v3",
                StringComparison.Ordinal))
        {
            throw new ArgumentException("The POS floor v3 header is invalid.");
        }

        Scope = scope ?? throw new ArgumentNullException(nameof(scope));
        Board = board ?? throw new ArgumentNullException(nameof(board));
        OrderDetails = orderDetails ?? throw new ArgumentNullException(nameof(orderDetails));
        CustomerContacts = customerContacts ?? throw new ArgumentNullException(nameof(customerContacts));
        CourierRoster = courierRoster ?? throw new ArgumentNullException(nameof(courierRoster));

        // If either section has no data, every cross-section check is skipped and the payload is
        // accepted as it is.
        if (Board.Data is null || OrderDetails.Data is null)
        {
            return;
        }

        var summaryIds = Board.Data.OpenOrderSummaries
            .Select(item => item.SyncId)
            .ToHashSet(StringComparer.Ordinal);
        var detailIds = OrderDetails.Data.OpenOrders
            .Select(item => item.SyncId)
            .ToHashSet(StringComparer.Ordinal);
        // Every summary id must appear among the detail ids, but details may hold extra orders;
        // summaries {a,b} with details {a,b,c} pass, while {a,d} fails.
        if (!summaryIds.IsSubsetOf(detailIds))
        {
            throw new ArgumentException("Every floor summary must have matching order details.");
        }

        // This runs after the subset check, so the dictionary lookup inside it always finds a
        // detail for each summary.
        EnsureSummariesMatchDetails(
            Board.Data.OpenOrderSummaries,
            OrderDetails.Data.OpenOrders);

        var tableIds = Board.Data.Tables
            .Select(item => item.SyncId)
            .ToHashSet(StringComparer.Ordinal);
        // Each open order's TableSyncId is checked against the set of board table ids, and
        // failures are reported under the orderDetails name.
        PosBundleContractGuardV1.EnsureReferencesExist(
            OrderDetails.Data.OpenOrders.Select(item => item.TableSyncId),
            tableIds,
            nameof(orderDetails));
    }

    /// <summary>
    /// The header is fixed here, so its check always passes, but the null and consistency checks
    /// still run.
    /// </summary>
    public PosFloorPayloadV3(
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV3> board,
        PosBundleSectionV1<PosFloorOrderDetailsV2> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts,
        PosBundleSectionV1<PosFloorCourierRosterV1> courierRoster)
        : this(
            3,
            "pos-floor-v3",
            scope,
            board,
            orderDetails,
            customerContacts,
            courierRoster)
    {
    }

    /// <summary>
    /// ContractVersion and BundleType are constants rather than stored values, so serialization
    /// always writes the version-3 header.
    /// </summary>
    public int ContractVersion => 3;

    public string BundleType => "pos-floor-v3";

    public PosFloorScopeV1 Scope { get; }

    public PosBundleSectionV1<PosFloorBoardV3> Board { get; }

    public PosBundleSectionV1<PosFloorOrderDetailsV2> OrderDetails { get; }

    public PosBundleSectionV1<PosFloorCustomerContactsV1> CustomerContacts { get; }

    public PosBundleSectionV1<PosFloorCourierRosterV1> CourierRoster { get; }

    /// <summary>
    /// Serializes with a new set of web defaults on each call, which gives camelCase names, and
    /// then passes the bytes to CanonicalJsonV1.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        return CanonicalJsonV1.CanonicalizeToUtf8(
            JsonSerializer.SerializeToUtf8Bytes(
                this,
                new JsonSerializerOptions(JsonSerializerDefaults.Web)));
    }

    private static void EnsureSummariesMatchDetails(
        IEnumerable<PosFloorOpenOrderSummaryV1> summaries,
        IEnumerable<PosFloorOpenOrderV2> details)
    {
        // ToDictionary throws ArgumentException if two details share a SyncId.
        var detailById = details.ToDictionary(
            item => item.SyncId,
            StringComparer.Ordinal);
        foreach (var summary in summaries)
        {
            var detail = detailById[summary.SyncId];
            // Compares each field using ordinal string equality or value equality; one difference
            // is enough, so a summary AmountDue of 10.00 against 9.50 in the detail throws.
            if (!string.Equals(summary.TableSyncId, detail.TableSyncId, StringComparison.Ordinal)
                || !string.Equals(summary.OrderNumber, detail.OrderNumber, StringComparison.Ordinal)
                || !string.Equals(summary.OrderType, detail.OrderType, StringComparison.Ordinal)
                || !string.Equals(summary.Status, detail.Status, StringComparison.Ordinal)
                || summary.TotalAmount != detail.TotalAmount
                || summary.DiscountAmount != detail.DiscountAmount
                || summary.TaxAmount != detail.TaxAmount
                || summary.FinalAmount != detail.FinalAmount
                || summary.AmountPaid != detail.AmountPaid
                || summary.AmountDue != detail.AmountDue
                || summary.ChangeAmount != detail.ChangeAmount
                || summary.RefundDueAmount != detail.RefundDueAmount
                || summary.IsPrePaid != detail.IsPrePaid
                || summary.Version != detail.Version
                || summary.CreatedAtUtc != detail.CreatedAtUtc
                || summary.UpdatedAtUtc != detail.UpdatedAtUtc)
            {
                throw new ArgumentException(
                    "A floor-v3 summary does not match its canonical order detail.",
                    nameof(details));
            }
        }
    }
}
