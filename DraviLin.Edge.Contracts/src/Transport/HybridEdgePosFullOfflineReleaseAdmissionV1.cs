/*
 * Defines the current offline write-command release for the branch-operations profile and checks
 * whether a client's command list, contract tuple or single command matches it. A fixed, ordered
 * list of command contracts is built once when the type loads, with each entry looked up in the
 * command registry. The type list, a lookup set and a SHA-256 digest are all derived from that
 * list. The runtime catalog pairs this current release with several predecessor releases, each
 * identified by its own digest, and resolves a digest or a type list to one of them. Binding and
 * enablement checks first require the caller's command types to match the current list exactly,
 * then check the profile ID and digest, then the individual command.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace DraviLin.Edge.Contracts.Transport;

/// <summary>
/// Selects the complete current write-command tuple.
/// </summary>
#pragma warning disable CA1716
public static class HybridEdgePosFullOfflineReleaseAdmissionV1
{
    /// <summary>
    /// Profile ID shared by the current release and every predecessor profile in the catalog. It is
    /// hashed first into each digest, so changing it changes every digest.
    /// </summary>
    public const string ProfileId = "HybridEdgePosBranchOperationsCurrent";

    /// <summary>
    /// Requires the list to equal the current command types element by element, in the same order,
    /// using ordinal comparison. A null list, a different length, a reordering or a case difference
    /// all return false.
    /// </summary>
    public static bool HasExactOfflineWriteCommandTypes(IReadOnlyList<string>? commandTypes)
    {
        if (commandTypes is null || commandTypes.Count != OfflineWriteCommandTypes.Length)
        {
            return false;
        }

        for (var index = 0; index < commandTypes.Count; index++)
        {
            if (!string.Equals(
                commandTypes[index],
                OfflineWriteCommandTypes[index],
                StringComparison.Ordinal))
            {
                return false;
            }
        }

        // Final check returns false if any command type appears more than once in the matched
        // list.
        return commandTypes.Distinct(StringComparer.Ordinal).Count() == commandTypes.Count;
    }

    /// <summary>
    /// Same positional match as for command types, but on whole contracts, so each entry's version
    /// and engine version must also match.
    /// </summary>
    public static bool HasExactOfflineWriteCommandContracts(
        IReadOnlyList<HybridEdgePosReleaseCommandContractV1>? contracts)
    {
        if (contracts is null || contracts.Count != OfflineWriteCommandContracts.Length)
        {
            return false;
        }

        for (var index = 0; index < contracts.Count; index++)
        {
            if (contracts[index] != OfflineWriteCommandContracts[index])
            {
                return false;
            }
        }

        return contracts.Select(contract => contract.CommandType)
            .Distinct(StringComparer.Ordinal)
            .Count() == contracts.Count;
    }

    /// <summary>
    /// True only for a type that passes the identity bounds and appears in the current list; null
    /// or padded values fail before the set lookup.
    /// </summary>
    public static bool IsOfflineWriteCommandTypeEnabled(string? commandType) =>
        IsBoundedIdentity(commandType) &&
        OfflineWriteCommandTypeSet.Contains(commandType!);

    /// <summary>
    /// Checks the full triple against the current list. A zero or negative version, or an
    /// out-of-bounds type or engine version, returns false without searching. Example:
    /// "order.created" with version 1 fails because the list holds it at version 2.
    /// </summary>
    public static bool IsOfflineWriteCommandContractEnabled(
        string? commandType,
        int commandContractVersion,
        string? engineVersion) =>
        commandContractVersion > 0 &&
        IsBoundedIdentity(commandType) &&
        IsBoundedIdentity(engineVersion) &&
        OfflineWriteCommandContracts.Contains(new(
            commandType!, commandContractVersion, engineVersion!));

    /// <summary>
    /// Ordered list for the current release. Order is part of the contract because both exact-match
    /// checks compare by position and the digest hashes entries in sequence, so inserting or moving
    /// an entry changes the digest. The array is wrapped without copying and is not reachable from
    /// anywhere else. This initializer must stay above the digest, type list and set, because
    /// static initializers run in textual order and those three read it.
    /// </summary>
    public static ImmutableArray<HybridEdgePosReleaseCommandContractV1>
        OfflineWriteCommandContracts { get; } = ImmutableCollectionsMarshal.AsImmutableArray(
        new[]
        {
            Contract("order.created", 2, "pos-kernel-v12"),
            Contract("order.item-added", 1, "pos-kernel-v13"),
            Contract("order.item-cancelled", 1, "pos-kernel-v7"),
            Contract("order.item-quantity-updated", 1, "pos-kernel-v8"),
            Contract("order.item-options-replaced", 1, "pos-order-item-options-kernel-v1"),
            Contract("order.item-note-updated", 1, "pos-kernel-v9"),
            Contract("order.note-updated", 1, "pos-kernel-v10"),
            Contract("order.status-changed", 1, "pos-order-operational-state-kernel-v1"),
            Contract("order.completed", 1, "pos-order-operational-state-kernel-v1"),
            Contract("order.operations-finalized", 1, "pos-order-operational-state-kernel-v1"),
            Contract("order.item-status-changed", 1, "pos-order-operational-state-kernel-v1"),
            Contract("receipt.print-requested", 2, "pos-receipt-print-kernel-v1"),
            Contract("order.table-move-requested", 1, "pos-order-table-move-kernel-v1"),
            Contract("order.table-merge-requested", 1, "pos-order-merge-kernel-v1"),
            Contract("table.operational-state-changed", 1, "pos-table-operational-state-kernel-v1"),
            Contract("order.discount-applied", 2, "pos-kernel-v11"),
            Contract("order.discount-reversed", 2, "pos-kernel-v11"),
            Contract("order.campaign-applied", 1, "pos-order-campaign-kernel-v3"),
            Contract("order.campaign-reversed", 1, "pos-order-campaign-kernel-v3"),
            Contract("payment.manual-created", 1, "pos-payment-create-kernel-v2"),
            Contract("payment.cash-created", 1, "pos-payment-create-kernel-v2"),
            Contract("payment.change-confirmed", 1, "pos-order-operational-state-kernel-v1"),
            Contract("payment.reversed", 1, "pos-payment-reversal-kernel-v2"),
            Contract("payment.refunded", 1, "pos-payment-refund-kernel-v1"),
            Contract("cash-shift.lifecycle", 2, "pos-cash-shift-lifecycle-kernel-v1"),
            Contract("cash-movement.created", 1, "pos-cash-movement-kernel-v1"),
            Contract("kitchen.item-workflow", 1, "pos-kitchen-item-workflow-kernel-v1"),
            Contract("delivery.lifecycle", 2, "pos-delivery-lifecycle-kernel-v1"),
            Contract("inventory.stock-mutation", 1, "pos-inventory-stock-mutation-kernel-v1"),
            Contract("inventory.order-stock-lifecycle", 2, "pos-inventory-order-lifecycle-kernel-v2"),
            Contract("customer.created", 1, "pos-customer-create-kernel-v1"),
            Contract("order.refunded", 1, "pos-order-refund-kernel-v1"),
            Contract("customer.updated", 1, "pos-customer-update-kernel-v1"),
            Contract("customer.balance-adjusted", 1, "pos-customer-balance-adjustment-kernel-v1"),
            Contract("customer.balance-transferred", 1, "pos-customer-balance-transfer-kernel-v1"),
            Contract("purchase-order.lifecycle", 1, "purchase-order-lifecycle-kernel-v1"),
            Contract("purchase-document.post", 1, "purchase-document-posting-v1"),
            Contract("low-stock.acknowledgement", 1, "low-stock-acknowledgement-kernel-v1"),
            Contract("order.customer-bound", 1, "pos-order-customer-binding-kernel-v1"),
            Contract("order.customer-rebound", 1, "pos-order-customer-binding-kernel-v1"),
            Contract("order.customer-account-transferred", 1, "pos-order-customer-account-transfer-kernel-v1"),
            Contract("order.menu-amended", 1, "pos-order-menu-amend-kernel-v1"),
            Contract("order.item-complimentary", 1, "pos-order-item-complimentary-kernel-v1"),
            Contract("order.customer-account-transfer-reversed", 1, "pos-order-customer-account-transfer-reversal-kernel-v1"),
            Contract("catalog.product-sold-out-set", 1, "product-sold-out-kernel-v1"),
            Contract("order.items-moved", 1, "pos-order-item-move-kernel-v1"),
            Contract("order.guest-count-set", 1, "pos-order-guest-count-kernel-v1"),
            Contract("order.items-fired", 1, "pos-order-item-fire-kernel-v1")
        });

    /// <summary>
    /// Digest of the profile ID plus the ordered contracts. It identifies the current release in
    /// ResolveSupportedTuple and HasExactBinding.
    /// </summary>
    public static string CommandContractSetSha256 { get; } =
        HybridEdgePosReleaseProfileDigestV1.Compute(
            ProfileId,
            OfflineWriteCommandContracts);

    /// <summary>
    /// Command types in the same order as the contracts, used by the positional type comparison.
    /// </summary>
    public static ImmutableArray<string> OfflineWriteCommandTypes { get; } =
        OfflineWriteCommandContracts
            .Select(contract => contract.CommandType)
            .ToImmutableArray();

    /// <summary>
    /// Ordinal set, so single-type lookups don't scan the array.
    /// </summary>
    private static readonly ImmutableHashSet<string> OfflineWriteCommandTypeSet =
        OfflineWriteCommandTypes.ToImmutableHashSet(StringComparer.Ordinal);

    /// <summary>
    /// Looks each tuple up in the command registry and builds the contract from the descriptor's
    /// returned values rather than from the arguments.
    /// </summary>
    private static HybridEdgePosReleaseCommandContractV1 Contract(
        string commandType,
        int commandContractVersion,
        string engineVersion)
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType, commandContractVersion, engineVersion);
        return new(
            descriptor.CommandType,
            descriptor.CommandContractVersion,
            descriptor.EngineVersion);
    }

    /// <summary>
    /// Accepts 1 to 128 characters with no whitespace or control characters anywhere, which also
    /// rules out leading or trailing padding. Null and empty values fail.
    /// </summary>
    private static bool IsBoundedIdentity(string? value) =>
        value is { Length: > 0 and <= 128 } &&
        string.Equals(value, value.Trim(), StringComparison.Ordinal) &&
        !value.Any(character =>
            char.IsWhiteSpace(character) || char.IsControl(character));
}

/// <summary>Immutable runtime collection for one release tuple.</summary>
public sealed record HybridEdgePosReleaseProfileV1(
    string ProfileId,
    string CommandContractSetSha256,
    ImmutableArray<HybridEdgePosReleaseCommandContractV1> CommandContracts,
    ImmutableArray<string> CommandTypes);

/// <summary>
/// Resolves only release tuples that exactly match a supported command
/// contract set.
/// </summary>
public static class HybridEdgePosRuntimeReleaseProfileCatalogV1
{
    /// <summary>
    /// Oldest predecessor release. Like the others, it reuses the current profile ID and derives
    /// its digest and type list from its own contract set the same way the current release does, so
    /// the digest alone tells the profiles apart.
    /// </summary>
    public static HybridEdgePosReleaseProfileV1 DeliveryInventoryPredecessor { get; } =
        new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.DeliveryInventoryPredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.DeliveryInventoryPredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.DeliveryInventoryPredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());

    public static HybridEdgePosReleaseProfileV1
        MenuAmendPredecessor { get; } =
        new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.MenuAmendPredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.MenuAmendPredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.MenuAmendPredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());

    public static HybridEdgePosReleaseProfileV1
        ComplimentaryPredecessor { get; } =
        new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.ComplimentaryPredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.ComplimentaryPredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.ComplimentaryPredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());

    public static HybridEdgePosReleaseProfileV1
        TransferReversalPredecessor { get; } =
        new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.TransferReversalPredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.TransferReversalPredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.TransferReversalPredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());

    public static HybridEdgePosReleaseProfileV1
        ItemMoveGuestCountPredecessor { get; } =
        new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.ItemMoveGuestCountPredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.ItemMoveGuestCountPredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.ItemMoveGuestCountPredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());

    /// <summary>
    /// Newest predecessor, checked first after the current release when resolving a digest.
    /// </summary>
    public static HybridEdgePosReleaseProfileV1 ItemFirePredecessor { get; } = new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosReleaseProfileDigestV1.Compute(
            HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
            FullOfflineShiftAuthorityProfileV1.ItemFirePredecessorCommandContracts),
        FullOfflineShiftAuthorityProfileV1.ItemFirePredecessorCommandContracts,
        FullOfflineShiftAuthorityProfileV1.ItemFirePredecessorCommandContracts
            .Select(command => command.CommandType)
            .ToImmutableArray());
    /// <summary>
    /// Current release, assembled from the admission type's values instead of recomputing the
    /// digest.
    /// </summary>
    public static HybridEdgePosReleaseProfileV1 FullOffline { get; } = new(
        HybridEdgePosFullOfflineReleaseAdmissionV1.ProfileId,
        HybridEdgePosFullOfflineReleaseAdmissionV1.CommandContractSetSha256,
        HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandContracts,
        HybridEdgePosFullOfflineReleaseAdmissionV1.OfflineWriteCommandTypes);

    /// <summary>
    /// Maps a digest to its profile, trying the current release first and then the predecessors
    /// from the item-fire one back to the delivery-inventory one. An unknown digest returns null
    /// despite the non-nullable return type, so callers must pass a known digest.
    /// </summary>
    public static HybridEdgePosReleaseProfileV1 ResolveSupportedTuple(
        string tupleSha256) =>
        string.Equals(tupleSha256, FullOffline.CommandContractSetSha256, StringComparison.Ordinal)
            ? FullOffline
            : FullOfflineShiftAuthorityProfileV1.IsItemFirePredecessor(tupleSha256)
                ? ItemFirePredecessor
            : FullOfflineShiftAuthorityProfileV1.IsItemMoveGuestCountPredecessor(tupleSha256)
                ? ItemMoveGuestCountPredecessor
            : FullOfflineShiftAuthorityProfileV1.IsTransferReversalPredecessor(tupleSha256)
                ? TransferReversalPredecessor
            : FullOfflineShiftAuthorityProfileV1.IsComplimentaryPredecessor(tupleSha256)
                ? ComplimentaryPredecessor
            : FullOfflineShiftAuthorityProfileV1.IsMenuAmendPredecessor(tupleSha256)
                ? MenuAmendPredecessor
            : FullOfflineShiftAuthorityProfileV1.IsDeliveryInventoryPredecessor(tupleSha256)
                ? DeliveryInventoryPredecessor
                : null!;

    /// <summary>
    /// Succeeds only when the list exactly equals the current command types, and then always yields
    /// the current release. A predecessor's type list is not resolved here.
    /// </summary>
    public static bool TryResolve(
        IReadOnlyList<string>? commandTypes,
        out HybridEdgePosReleaseProfileV1? profile)
    {
        if (HybridEdgePosFullOfflineReleaseAdmissionV1.HasExactOfflineWriteCommandTypes(commandTypes))
        {
            profile = FullOffline;
            return true;
        }
        profile = null;
        return false;
    }

    /// <summary>
    /// Requires the current command types. It then accepts either the current profile ID with the
    /// current digest, or the same profile ID with the delivery-inventory predecessor's digest. The
    /// other predecessors' digests are rejected here, even though ResolveSupportedTuple recognises
    /// them. Example: the current types plus the delivery-inventory digest return true.
    /// </summary>
    public static bool HasExactBinding(
        string profileId,
        string commandContractSetSha256,
        IReadOnlyList<string>? commandTypes) =>
        TryResolve(commandTypes, out var profile) && profile is not null &&
        (string.Equals(profile.ProfileId, profileId, StringComparison.Ordinal) &&
         string.Equals(
             profile.CommandContractSetSha256,
             commandContractSetSha256,
             StringComparison.Ordinal) ||
         string.Equals(
             profileId,
             DeliveryInventoryPredecessor.ProfileId,
             StringComparison.Ordinal) &&
         FullOfflineShiftAuthorityProfileV1.IsDeliveryInventoryPredecessor(commandContractSetSha256));

    /// <summary>
    /// After binding, checks the type against the current release's types, since TryResolve only
    /// ever yields that profile. A null command type matches nothing.
    /// </summary>
    public static bool IsCommandTypeEnabled(
        string profileId,
        string commandContractSetSha256,
        IReadOnlyList<string>? commandTypes,
        string? commandType) =>
        HasExactBinding(profileId, commandContractSetSha256, commandTypes) &&
        TryResolve(commandTypes, out var profile) &&
        profile is not null &&
        profile.CommandTypes.Contains(commandType!, StringComparer.Ordinal);

    /// <summary>
    /// Looks the triple up in the profile that the digest resolves to. After the binding check,
    /// that is the current release or the delivery-inventory predecessor, so the lookup never
    /// reaches the null case. A null type or engine version is replaced with an empty string. The
    /// trailing clause also accepts delivery.lifecycle version 1 on
    /// pos-delivery-lifecycle-kernel-v1 for any bound caller, even though the current list carries
    /// version 2.
    /// </summary>
    public static bool IsCommandContractEnabled(
        string profileId,
        string commandContractSetSha256,
        IReadOnlyList<string>? commandTypes,
        string? commandType,
        int commandContractVersion,
        string? engineVersion) =>
        HasExactBinding(profileId, commandContractSetSha256, commandTypes) &&
        TryResolve(commandTypes, out var profile) &&
        profile is not null &&
        (ResolveSupportedTuple(commandContractSetSha256).CommandContracts.Contains(new(
             commandType ?? string.Empty,
             commandContractVersion,
             engineVersion ?? string.Empty)) ||
         commandType == "delivery.lifecycle" &&
         commandContractVersion == 1 &&
         engineVersion == "pos-delivery-lifecycle-kernel-v1");
}
#pragma warning restore CA1716
