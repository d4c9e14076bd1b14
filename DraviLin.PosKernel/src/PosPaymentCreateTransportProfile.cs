using System.Collections.Immutable;

namespace DraviLin.PosKernel;

// The typed inventory of payment-create boundaries. The gates sit above ONE
// transport-neutral evaluator, so an unlisted profile is refused there.
public sealed class PosPaymentCreateTransportProfile
{
    /// <summary>
    /// Manual and Cash share command contract, engine version and user permission; they differ in
    /// command type, capability, scope key, lease permission, bundle list and the cash-fence flag.
    /// </summary>
    public static readonly PosPaymentCreateTransportProfile Manual = new(
        commandType: "payment.manual-created",
        commandContractVersion: 1,
        engineVersion: "pos-payment-create-kernel-v2",
        capability: "payment-manual-offline",
        requiredUserPermission: "CanTakePayments",
        scopeKey: "payment-manual-created-v1",
        leasePermission: "payment-manual-offline.dispatch",
        requiredBundleTypes: ImmutableArray.Create(
            "pos-bootstrap-v1",
            "pos-floor-v3",
            "pos-payment-policy-v1",
            "pos-payment-open-orders-v1"),
        requiresCashFence: false);

    // The same evaluator behind the same gates, with the till fence ceilings
    // stamped on the remote operation: the shift lifecycle member proves the
    // register has not been closed and carries the category drawer identities;
    // the cash-fence member carries the per-category till net and deposit fact.
    public static readonly PosPaymentCreateTransportProfile Cash = new(
        commandType: "payment.cash-created",
        commandContractVersion: 1,
        engineVersion: "pos-payment-create-kernel-v2",
        capability: "payment-cash-offline",
        requiredUserPermission: "CanTakePayments",
        scopeKey: "payment-cash-created-v1",
        leasePermission: "payment-cash-offline.dispatch",
        requiredBundleTypes: ImmutableArray.Create(
            "pos-bootstrap-v1",
            "pos-floor-v3",
            "pos-payment-policy-v1",
            "pos-payment-open-orders-v1",
            "pos-cash-shift-lifecycle-snapshot-v1",
            "pos-cash-register-fence-v2"),
        requiresCashFence: true);

    /// <summary>
    /// Private so that Manual and Cash are the only instances; IsTrusted depends on that, since it
    /// compares references.
    /// </summary>
    private PosPaymentCreateTransportProfile(
        string commandType,
        int commandContractVersion,
        string engineVersion,
        string capability,
        string requiredUserPermission,
        string scopeKey,
        string leasePermission,
        ImmutableArray<string> requiredBundleTypes,
        bool requiresCashFence)
    {
        // Values are stored as given with no validation, so a typo in a static member's argument
        // only shows up where the string is compared.
        CommandType = commandType;
        CommandContractVersion = commandContractVersion;
        EngineVersion = engineVersion;
        Capability = capability;
        RequiredUserPermission = requiredUserPermission;
        ScopeKey = scopeKey;
        LeasePermission = leasePermission;
        RequiredBundleTypes = requiredBundleTypes;
        RequiresCashFence = requiresCashFence;
    }

    public string CommandType { get; }
    public int CommandContractVersion { get; }
    public string EngineVersion { get; }
    public string Capability { get; }
    public string RequiredUserPermission { get; }
    public string ScopeKey { get; }
    public string LeasePermission { get; }
    /// <summary>
    /// The Cash list is the Manual list plus the shift lifecycle snapshot and register fence
    /// bundles, matching RequiresCashFence being true only for Cash.
    /// </summary>
    public ImmutableArray<string> RequiredBundleTypes { get; }
    public bool RequiresCashFence { get; }

    // Identity, not value: a profile can only be one of the two typed members.
    internal static bool IsTrusted(PosPaymentCreateTransportProfile profile)
        => ReferenceEquals(profile, Manual) || ReferenceEquals(profile, Cash);
}
