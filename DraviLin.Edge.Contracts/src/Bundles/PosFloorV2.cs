/*
 * Defines immutable contract records for a version 2 point-of-sale floor bundle, covering delivery
 * details, a courier roster and the payload that groups the floor sections. Each constructor
 * validates or normalizes its input, mostly through PosBundleContractGuardV1, and throws on bad
 * data, so System.Text.Json deserialization also fails instead of producing an invalid object. The
 * Disallow attribute makes JSON with unknown members fail as well. The payload constructor also
 * checks the sections against each other: board summaries against order details, orders against
 * board tables, and contacts against orders.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorDeliveryOperationalV1
{
    /// <summary>
    /// The ordinal comparer makes membership case-sensitive, so "preparing" is not the same value
    /// as "Preparing".
    /// </summary>
    private static readonly IReadOnlySet<string> DeliveryStatuses = new HashSet<string>(StringComparer.Ordinal)
    {
        "Preparing", "Assigned", "ReadyForPickup", "PickedUp", "OnTheWay", "Delivered", "Cancelled",
    };

    public PosFloorDeliveryOperationalV1(
        string deliveryStatus,
        string courierStableReadKey,
        string courierDisplayName,
        bool isWorkflowBypassed,
        bool isActuallyDelivered,
        string paymentMethod)
    {
        // A null status stays null and skips the allowlist; a non-null status is checked against
        // the set with a length bound of 32.
        DeliveryStatus = deliveryStatus is null
            ? null
            : PosBundleContractGuardV1.ValidateAllowlistedValue(deliveryStatus, DeliveryStatuses, 32, nameof(deliveryStatus));
        // A null courier key is kept as null; only non-null keys are passed to the guard to be
        // normalized.
        CourierStableReadKey = courierStableReadKey is null
            ? null
            : PosBundleContractGuardV1.NormalizeStableReadKey(
                courierStableReadKey,
                nameof(courierStableReadKey));
        CourierDisplayName = PosBundleContractGuardV1.ValidateOptionalText(
            courierDisplayName,
            100,
            nameof(courierDisplayName));
        // Both flags are stored as given and are not checked against DeliveryStatus.
        IsWorkflowBypassed = isWorkflowBypassed;
        IsActuallyDelivered = isActuallyDelivered;
        PaymentMethod = PosBundleContractGuardV1.ValidateOptionalText(paymentMethod, 50, nameof(paymentMethod));
    }

    public string DeliveryStatus { get; }
    public string CourierStableReadKey { get; }
    public string CourierDisplayName { get; }
    public bool IsWorkflowBypassed { get; }
    public bool IsActuallyDelivered { get; }
    public string PaymentMethod { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorCourierRosterV1
{
    /// <summary>
    /// Passed to MaterializeBounded as the upper bound on the number of roster entries.
    /// </summary>
    public const int MaximumCourierCount = 512;

    [JsonConstructor]
    public PosFloorCourierRosterV1(ImmutableArray<PosFloorCourierAuthorityV1> items)
    {
        var materialized = PosBundleContractGuardV1.MaterializeBounded(items, MaximumCourierCount, nameof(items));
        // Both identifiers must be unique across the roster, so two entries with the same user id
        // but different courier ids are rejected as well.
        PosBundleContractGuardV1.EnsureUnique(materialized, static item => item.CourierStableSyncId, nameof(items));
        PosBundleContractGuardV1.EnsureUnique(materialized, static item => item.CourierUserStableSyncId, nameof(items));
        // Sorting by courier id with an ordinal comparer makes the order of Items independent of
        // the input order; for example "b" and "A" become "A", "b", because uppercase letters sort
        // first in ordinal order.
        Items = ImmutableArray.ToImmutableArray(materialized
            .OrderBy(static item => item.CourierStableSyncId, StringComparer.Ordinal));
    }

    /// <summary>
    /// Lets the serializer write this get-only property, which is filled only by the constructor.
    /// </summary>
    [JsonInclude]
    public ImmutableArray<PosFloorCourierAuthorityV1> Items { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorCourierAuthorityV1
{
    [JsonConstructor]
    public PosFloorCourierAuthorityV1(
        string courierStableSyncId,
        string courierUserStableSyncId,
        string displayName,
        bool isActive,
        bool isAvailable,
        long revision)
    {
        // The display name must already be trimmed: " Sam" fails because trimming changes it. A
        // null name also fails, because the pattern needs a non-null string, and so does a name
        // longer than 100 characters or a revision below 1.
        var trimmedDisplayName = displayName?.Trim();
        if (!string.Equals(displayName, trimmedDisplayName, StringComparison.Ordinal)
            || trimmedDisplayName is not { Length: <= 100 } || revision < 1)
            throw new ArgumentException("Courier authority data is not canonical.", nameof(displayName));
        CourierStableSyncId = PosBundleContractGuardV1.NormalizeSyncId(courierStableSyncId, nameof(courierStableSyncId));
        CourierUserStableSyncId = PosBundleContractGuardV1.NormalizeSyncId(
            courierUserStableSyncId,
            nameof(courierUserStableSyncId));
        // The check above already caps the length at 100, so the bound of 400 passed here never
        // decides the outcome.
        DisplayName = PosBundleContractGuardV1.ValidateRequiredText(trimmedDisplayName, 400, nameof(displayName));
        IsActive = isActive;
        IsAvailable = isAvailable;
        Revision = revision;
    }

    public string CourierStableSyncId { get; }
    public string CourierUserStableSyncId { get; }
    public string DisplayName { get; }
    public bool IsActive { get; }
    public bool IsAvailable { get; }
    public long Revision { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorPayloadV2
{
    /// <summary>
    /// 4 × 1024 × 1024 bytes, that is 4 MiB.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 4194304;
    private const string BundleTypeName = "pos-floor-v2";
    /// <summary>
    /// Version and bundle type are fixed values; they are serialized so the JSON constructor can
    /// reject payloads written for another contract.
    /// </summary>
    public int ContractVersion => 2;

    public string BundleType => BundleTypeName;

    public PosFloorScopeV1 Scope { get; }

    public PosBundleSectionV1<PosFloorBoardV1> Board { get; }

    public PosBundleSectionV1<PosFloorOrderDetailsV2> OrderDetails { get; }

    public PosBundleSectionV1<PosFloorCustomerContactsV1> CustomerContacts { get; }

    public PosBundleSectionV1<PosFloorCourierRosterV1> CourierRoster { get; }

    /// <summary>
    /// Lets code build a payload without passing the version and type, which the JSON constructor
    /// would reject if they were wrong.
    /// </summary>
    public PosFloorPayloadV2(
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV1> board,
        PosBundleSectionV1<PosFloorOrderDetailsV2> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts,
        PosBundleSectionV1<PosFloorCourierRosterV1> courierRoster)
        : this(2, BundleTypeName, scope, board, orderDetails, customerContacts, courierRoster)
    {
    }

    [JsonConstructor]
    public PosFloorPayloadV2(
        int contractVersion,
        string bundleType,
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV1> board,
        PosBundleSectionV1<PosFloorOrderDetailsV2> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts,
        PosBundleSectionV1<PosFloorCourierRosterV1> courierRoster)
    {
        if (contractVersion != 2)
            throw new ArgumentOutOfRangeException(
                nameof(contractVersion),
                "The POS floor contract version is unsupported.");

        if (!string.Equals(bundleType, BundleTypeName, StringComparison.Ordinal))
            throw new ArgumentException("The POS floor bundle type is invalid.", nameof(bundleType));

        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(orderDetails);
        ArgumentNullException.ThrowIfNull(customerContacts);
        ArgumentNullException.ThrowIfNull(courierRoster);

        // The board and order cross-checks run only when both sections carry data; if either is
        // null they are skipped.
        if (board.Data is not null && orderDetails.Data is not null)
        {
            var summarySyncIds = board.Data.OpenOrderSummaries.Select(static item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            var detailSyncIds = orderDetails.Data.OpenOrders.Select(static item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            // Details may include orders that have no summary, but not the other way round:
            // summaries {A} with details {A, B} pass, while summaries {A, C} with details {A}
            // throw.
            if (!summarySyncIds.IsSubsetOf(detailSyncIds))
                throw new ArgumentException("Every floor summary must have matching order details.", nameof(orderDetails));
            // Runs after the subset check, so the dictionary lookup inside it always finds a
            // detail.
            EnsureSummariesMatchDetails(board.Data.OpenOrderSummaries, orderDetails.Data.OpenOrders);

            var tableSyncIds = board.Data.Tables.Select(static item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            // Every open order's table sync id must name a table on the board.
            PosBundleContractGuardV1.EnsureReferencesExist(orderDetails.Data.OpenOrders.Select(static item => item.TableSyncId), tableSyncIds, nameof(orderDetails));
        }

        // Contacts are checked only when that section is Available; in other states its items are
        // not checked.
        if (customerContacts.State == PosBundleSectionStateV1.Available)
        {
            if (orderDetails.State != PosBundleSectionStateV1.Available || orderDetails.Data is null)
                throw new ArgumentException("Protected contacts require available order details.", nameof(customerContacts));

            var boundedOrderSyncIds = orderDetails.Data.OpenOrders
                .Select(static item => item.SyncId)
                .ToHashSet(StringComparer.Ordinal);
            // A targeted order may carry contacts even when it is not among the open orders.
            if (orderDetails.Data.TargetedOrder is { } targetedOrder)
                boundedOrderSyncIds.Add(targetedOrder.SyncId);

            PosBundleContractGuardV1.EnsureReferencesExist(
                customerContacts.Data!.Items.Select(static item => item.OrderSyncId),
                boundedOrderSyncIds,
                nameof(customerContacts));
        }

        Scope = scope;
        Board = board;
        OrderDetails = orderDetails;
        CustomerContacts = customerContacts;
        CourierRoster = courierRoster;
    }

    private static void EnsureSummariesMatchDetails(
        IEnumerable<PosFloorOpenOrderSummaryV1> summaries,
        IEnumerable<PosFloorOpenOrderV2> details)
    {
        // ToDictionary throws if two details share a sync id.
        var detailsBySyncId = details.ToDictionary(static item => item.SyncId, StringComparer.Ordinal);
        foreach (var summary in summaries)
        {
            var detail = detailsBySyncId[summary.SyncId];
            // Every shared field, covering table, number, type, status, all amounts, the prepaid
            // flag, version and both timestamps, must be exactly equal; text is compared
            // ordinally, so a difference in case counts as a mismatch.
            var matches =
                string.Equals(summary.TableSyncId, detail.TableSyncId, StringComparison.Ordinal)
                && string.Equals(summary.OrderNumber, detail.OrderNumber, StringComparison.Ordinal)
                && string.Equals(summary.OrderType, detail.OrderType, StringComparison.Ordinal)
                && string.Equals(summary.Status, detail.Status, StringComparison.Ordinal)
                && summary.TotalAmount == detail.TotalAmount
                && summary.DiscountAmount == detail.DiscountAmount
                && summary.TaxAmount == detail.TaxAmount
                && summary.FinalAmount == detail.FinalAmount
                && summary.AmountPaid == detail.AmountPaid
                && summary.AmountDue == detail.AmountDue
                && summary.ChangeAmount == detail.ChangeAmount
                && summary.RefundDueAmount == detail.RefundDueAmount
                && summary.IsPrePaid == detail.IsPrePaid
                && summary.Version == detail.Version
                && summary.CreatedAtUtc == detail.CreatedAtUtc
                && summary.UpdatedAtUtc == detail.UpdatedAtUtc;

            if (!matches)
                throw new ArgumentException("A floor summary does not match its canonical order detail.", nameof(details));
        }
    }
}
