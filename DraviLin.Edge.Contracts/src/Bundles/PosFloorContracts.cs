/*
 * Defines immutable, JSON-bound contracts for a business-level POS floor bundle, where each
 * constructor runs its checks before any value exists. PosFloorScopeV1 records whose bundle it is.
 * PosFloorBoardV1 caps, deduplicates and cross-references areas, tables and open order summaries,
 * then stores them in a fixed order. PosFloorPayloadV1 joins the scope with three sections and
 * checks that board summaries, order details and customer contacts describe the same orders and
 * tables. Shared checks come from PosBundleContractGuardV1.
 */
namespace DraviLin.Edge.Contracts.Bundles;

using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

using DraviLin.Determinism;

/// <summary>
/// Unknown JSON members make deserialization fail instead of being ignored.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorScopeV1
{
    public PosFloorScopeV1(
        int businessId,
        int? branchId,
        string userScopeSha256,
        int roleVersion)
    {
        if (businessId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(businessId), "Business scope must be positive.");
        }

        // Any non-null branch is rejected, so BranchId on a constructed scope is null.
        if (branchId.HasValue)
        {
            throw new ArgumentException("POS floor v1 is business-level.", nameof(branchId));
        }

        if (roleVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(roleVersion), "Role version must be positive.");
        }

        BusinessId = businessId;
        BranchId = branchId;
        // The stored hash is whatever NormalizeSha256 returns, so comparisons should use
        // UserScopeSha256 rather than the raw argument.
        UserScopeSha256 = PosBundleContractGuardV1.NormalizeSha256(userScopeSha256, nameof(userScopeSha256));
        RoleVersion = roleVersion;
    }

    public int BusinessId { get; }
    public int? BranchId { get; }
    public string UserScopeSha256 { get; }
    public int RoleVersion { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorBoardV1
{
    public const int MaximumAreaCount = 1_024;
    public const int MaximumTableCount = 4_096;
    public const int MaximumOpenOrderSummaryCount = 10_000;

    public PosFloorBoardV1(
        ImmutableArray<PosFloorAreaV1> areas,
        ImmutableArray<PosFloorTableV1> tables,
        ImmutableArray<PosFloorOpenOrderSummaryV1> openOrderSummaries)
    {
        // Each collection is capped before the uniqueness and reference checks, so the later
        // dictionaries and sorts work on at most these counts.
        var boundedAreas = PosBundleContractGuardV1.MaterializeBounded(areas, MaximumAreaCount, nameof(areas));
        var boundedTables = PosBundleContractGuardV1.MaterializeBounded(tables, MaximumTableCount, nameof(tables));
        var boundedSummaries = PosBundleContractGuardV1.MaterializeBounded(openOrderSummaries, MaximumOpenOrderSummaryCount, nameof(openOrderSummaries));
        // Areas are unique by StableReadKey, and tables and summaries by SyncId; without this, the
        // ToDictionary call below would throw on a repeated area key.
        PosBundleContractGuardV1.EnsureUnique(boundedAreas, item => item.StableReadKey, nameof(areas));
        PosBundleContractGuardV1.EnsureUnique(boundedTables, item => item.SyncId, nameof(tables));
        PosBundleContractGuardV1.EnsureUnique(boundedSummaries, item => item.SyncId, nameof(openOrderSummaries));

        var areaNames = boundedAreas.ToDictionary(
            item => item.StableReadKey,
            item => item.Name,
            StringComparer.Ordinal);
        // Tables may only name areas in this board, which lets the table sort look up area names
        // with the indexer without a missing key.
        PosBundleContractGuardV1.EnsureReferencesExist(
            boundedTables.Select(item => item.AreaStableReadKey),
            new HashSet<string>(areaNames.Keys, StringComparer.Ordinal),
            nameof(tables));
        // Summaries must point at tables in this same board.
        var tableIds = boundedTables.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
        PosBundleContractGuardV1.EnsureReferencesExist(
            boundedSummaries.Select(item => item.TableSyncId),
            tableIds,
            nameof(openOrderSummaries));

        // Areas sort by DisplayOrder, then by ordinal Name, so "Zeta" comes before "alpha", with
        // the unique key as the final tie-break.
        Areas = boundedAreas
            .OrderBy(item => item.DisplayOrder)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ThenBy(item => item.StableReadKey, StringComparer.Ordinal)
            .ToImmutableArray();
        // Tables with an area come first because false sorts before true. They are grouped by area
        // Name, not area DisplayOrder, then ordered by Position and Name. The unique SyncId makes
        // the order total.
        Tables = boundedTables
            .OrderBy(item => item.AreaStableReadKey is null)
            .ThenBy(item => item.AreaStableReadKey is null ? string.Empty : areaNames[item.AreaStableReadKey!], StringComparer.Ordinal)
            .ThenBy(item => item.Position)
            .ThenBy(item => item.Name, StringComparer.Ordinal)
            .ThenBy(item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
        // Newest first, using UpdatedAtUtc and falling back to CreatedAtUtc. Equal times fall back
        // to descending ordinal SyncId.
        OpenOrderSummaries = boundedSummaries
            .OrderByDescending(item => item.UpdatedAtUtc ?? item.CreatedAtUtc)
            .ThenByDescending(item => item.SyncId, StringComparer.Ordinal)
            .ToImmutableArray();
    }

    [JsonInclude]
    public ImmutableArray<PosFloorAreaV1> Areas { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorTableV1> Tables { get; }

    [JsonInclude]
    public ImmutableArray<PosFloorOpenOrderSummaryV1> OpenOrderSummaries { get; }
}

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosFloorPayloadV1
{
    public const int MaximumCanonicalPayloadBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Supplies the only version and bundle type the main constructor accepts.
    /// </summary>
    public PosFloorPayloadV1(
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV1> board,
        PosBundleSectionV1<PosFloorOrderDetailsV1> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts)
        : this(1, "pos-floor-v1", scope, board, orderDetails, customerContacts)
    {
    }

    /// <summary>
    /// Deserialization goes through this constructor, so JSON with another version or bundle type
    /// is rejected. The two values are only checked, never stored.
    /// </summary>
    [JsonConstructor]
    public PosFloorPayloadV1(
        int contractVersion,
        string bundleType,
        PosFloorScopeV1 scope,
        PosBundleSectionV1<PosFloorBoardV1> board,
        PosBundleSectionV1<PosFloorOrderDetailsV1> orderDetails,
        PosBundleSectionV1<PosFloorCustomerContactsV1> customerContacts)
    {
        if (contractVersion != 1)
        {
            throw new ArgumentOutOfRangeException(nameof(contractVersion), "The POS floor contract version is unsupported.");
        }

        if (!string.Equals(bundleType, "pos-floor-v1", StringComparison.Ordinal))
        {
            throw new ArgumentException("The POS floor bundle type is invalid.", nameof(bundleType));
        }

        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(orderDetails);
        ArgumentNullException.ThrowIfNull(customerContacts);

        // Cross-section checks run only when both sections carry data; if either is null, nothing
        // is compared.
        if (board.Data is not null && orderDetails.Data is not null)
        {
            var boardIds = board.Data.OpenOrderSummaries.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            var detailIds = orderDetails.Data.OpenOrders.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            // Set equality in both directions: every summary has a detail and every detail has a
            // summary. This must run first because EnsureSummariesMatchDetails indexes details by
            // summary id and would otherwise throw KeyNotFoundException.
            if (!boardIds.SetEquals(detailIds))
            {
                throw new ArgumentException("Floor summaries and order details must describe the same orders.", nameof(orderDetails));
            }

            EnsureSummariesMatchDetails(board.Data.OpenOrderSummaries, orderDetails.Data.OpenOrders);

            var boardTableIds = board.Data.Tables.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            // Details must name tables on the board. Summaries were already checked against tables
            // by the board constructor.
            PosBundleContractGuardV1.EnsureReferencesExist(
                orderDetails.Data.OpenOrders.Select(item => item.TableSyncId),
                boardTableIds,
                nameof(orderDetails));
        }

        // Available contacts need available order details with data. Each contact's OrderSyncId
        // must then be one of those open orders. Data is dereferenced with the expectation that an
        // Available section has data.
        if (customerContacts.State == PosBundleSectionStateV1.Available)
        {
            if (orderDetails.State != PosBundleSectionStateV1.Available || orderDetails.Data is null)
            {
                throw new ArgumentException("Protected contacts require available order details.", nameof(customerContacts));
            }

            var orderIds = orderDetails.Data.OpenOrders.Select(item => item.SyncId).ToHashSet(StringComparer.Ordinal);
            var orderIdSelection = customerContacts.Data!.Items.Select(item => item.OrderSyncId);
            PosBundleContractGuardV1.EnsureReferencesExist(orderIdSelection, orderIds, nameof(customerContacts));
        }

        Scope = scope;
        Board = board;
        OrderDetails = orderDetails;
        CustomerContacts = customerContacts;
    }

    /// <summary>
    /// Constant whatever the constructor received, since any other value is rejected there.
    /// </summary>
    public int ContractVersion => 1;
    public string BundleType => "pos-floor-v1";
    public PosFloorScopeV1 Scope { get; }
    public PosBundleSectionV1<PosFloorBoardV1> Board { get; }
    public PosBundleSectionV1<PosFloorOrderDetailsV1> OrderDetails { get; }
    public PosBundleSectionV1<PosFloorCustomerContactsV1> CustomerContacts { get; }

    internal static void EnsureSummariesMatchDetails(
        IEnumerable<PosFloorOpenOrderSummaryV1> summaries,
        IEnumerable<PosFloorOpenOrderV1> details)
    {
        // Duplicate detail SyncIds make ToDictionary throw ArgumentException.
        var detailsById = details.ToDictionary(item => item.SyncId, StringComparer.Ordinal);
        foreach (var summary in summaries)
        {
            var detail = detailsById[summary.SyncId];
            // Every shared field must match exactly: strings ordinally and amounts, flags,
            // versions and timestamps with !=. For example, a summary AmountDue of 12.50 against a
            // detail's 12.00 rejects the whole payload.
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
                    "A floor summary does not match its canonical order detail.",
                    nameof(details));
            }
        }
    }
}
