/*
 * Defines the three fixed transport profiles for offline gift-card ledger commands. Each profile
 * pairs a command type with a capability, a required user permission, a scope key, a lease
 * permission and the operation kinds it allows. The constructor is private, so the only instances
 * this class builds are Administration, Redemption and Refund. IsTrusted accepts a profile only
 * when it is one of those three objects.
 */
using System.Collections.Immutable;

namespace DraviLin.PosKernel;

public sealed class PosGiftCardLedgerTransportProfile
{
    public string CommandType { get; }
    /// <summary>
    /// The contract version and engine version are expression-bodied constants, so they are
    /// identical for every profile.
    /// </summary>
    public int CommandContractVersion => 1;
    public string EngineVersion => "pos-gift-card-ledger-kernel-v1";
    public string Capability { get; }
    public string RequiredUserPermission { get; }
    public string ScopeKey { get; }
    public string LeasePermission { get; }
    public ImmutableArray<PosGiftCardOperationKind> AllowedOperations { get; }

    /// <summary>
    /// Administration is the one profile that permits several operations: create, load and
    /// deactivate.
    /// </summary>
    public static readonly PosGiftCardLedgerTransportProfile Administration = new(
        "gift-card.admin-mutated",
        "gift-card-administration-offline",
        "CanManageGiftCards",
        "gift-card-administration-v1",
        "gift-card-administration-offline.dispatch",
        [
            PosGiftCardOperationKind.Create,
            PosGiftCardOperationKind.Load,
            PosGiftCardOperationKind.Deactivate,
        ]);

    public static readonly PosGiftCardLedgerTransportProfile Redemption = new(
        "gift-card.redeemed",
        "gift-card-redemption-offline",
        "CanTakePayments",
        "gift-card-redemption-v1",
        "gift-card-redemption-offline.dispatch",
        [PosGiftCardOperationKind.Redeem]);

    public static readonly PosGiftCardLedgerTransportProfile Refund = new(
        "gift-card.refunded",
        "gift-card-refund-offline",
        "CanIssueRefund",
        "gift-card-refund-v1",
        "gift-card-refund-offline.dispatch",
        [PosGiftCardOperationKind.Refund]);

    private PosGiftCardLedgerTransportProfile(
        string commandType,
        string capability,
        string requiredUserPermission,
        string scopeKey,
        string leasePermission,
        ImmutableArray<PosGiftCardOperationKind> allowedOperations)
    {
        CommandType = commandType;
        Capability = capability;
        RequiredUserPermission = requiredUserPermission;
        ScopeKey = scopeKey;
        LeasePermission = leasePermission;
        AllowedOperations = allowedOperations;
    }

    /// <summary>
    /// This compares object identity, not values, so a profile passes only if it is the very object
    /// held in one of the three static fields; matching strings alone are not enough.
    /// </summary>
    internal static bool IsTrusted(PosGiftCardLedgerTransportProfile profile) =>
        ReferenceEquals(profile, Administration) ||
        ReferenceEquals(profile, Redemption) ||
        ReferenceEquals(profile, Refund);
}
