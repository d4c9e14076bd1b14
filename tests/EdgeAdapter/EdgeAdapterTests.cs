/*
 * Exercises the POS kernel edge adapters directly with fixed data: firing order items, table
 * operational state, cash movements, customer balance adjustments, and signed-payload digest
 * checks. Each test builds a runtime request or context, a bootstrap with chosen owner and
 * permission settings, and a snapshot of the current state, then calls the adapter. Assertions
 * then check the disposition, the rejection code, the resulting versions and amounts, and any
 * print, audit or side-effect intents produced. EdgeTestData supplies the shared business, user,
 * scope and version values.
 */
using System.Collections.Immutable;
using System.Text;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Customers;

namespace DraviLin.Tests.EdgeAdapter;

/// <summary>
/// Shared values every adapter test binds to. Now is fixed so that time-window checks and digests
/// come out the same on every run.
/// </summary>
internal static class EdgeTestData
{
    public const int Business = 42;
    public const int Role = 3;
    public const string UserId = "5d1c3a2b-7e4f-4a6b-9c8d-0e1f2a3b4c5d";
    public const string OperationId = "0f9e8d7c-6b5a-4c3d-8e2f-1a0b9c8d7e6f";
    public static readonly DateTimeOffset Now = new(2025, 3, 14, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// Scope and both SHA values are 64-character strings in the shape of lowercase SHA-256 hex
    /// digests; tests change a single character class to make them mismatch.
    /// </summary>
    public static readonly string Scope = new('a', 64);
    public static readonly string BootstrapSha = new('b', 64);
    public static readonly string FloorSha = new('c', 64);
    /// <summary>
    /// Version strings are a fixed prefix followed by 32 characters; the table test swaps the floor
    /// prefix to v2 to reach an unknown generation.
    /// </summary>
    public static readonly string BootstrapVersion = "pos-bootstrap-v1-" + new string('1', 32);
    public static readonly string FloorVersion = "pos-floor-v3-" + new string('2', 32);

    /// <summary>
    /// By default the bootstrap is not the owner and has no permissions; tests opt in to the owner
    /// flag or to the adapter's required permission, and the business policy is always all-true
    /// with TRY currency.
    /// </summary>
    public static PosBootstrapKernelSnapshot Bootstrap(bool owner = false, params string[] permissions) => new(
        BootstrapSha, Business, Scope, Role, owner, [.. permissions],
        new PosKernelBusinessPolicy(true, true, true, true, true, true, "TRY"));
}

/// <summary>
/// Fires held order lines through the adapter and turns the accepted result into print intents.
/// </summary>
public sealed class OrderItemFireAdapterTests
{
    private const string Order = "0b5a3c1e-9d2f-4e6a-8b7c-1d2e3f405162";
    private const string Line = "1a2b3c4d-0000-4000-8000-000000000001";

    /// <summary>
    /// The command expects order version 4 and fires a single line.
    /// </summary>
    private static PosOrderItemFireRuntimeRequest Request() => new(
        EdgeTestData.Business, "node-1", "till-01", EdgeTestData.UserId, EdgeTestData.Scope, EdgeTestData.Role,
        EdgeTestData.BootstrapVersion, EdgeTestData.FloorVersion, EdgeTestData.FloorSha, EdgeTestData.OperationId,
        "idem-1", EdgeTestData.Now, new PosOrderItemFireCommand(Order, 4, [Line]));

    /// <summary>
    /// The order is at version 4, and its only line is pending and held, which is what makes it
    /// fireable.
    /// </summary>
    private static PosOpenOrderSnapshot OrderSnapshot() => new(
        EdgeTestData.FloorSha, Order, 4, null, "DineIn", "New", "TRY", 90m, 0m, 0m, 90m, 0m, 90m, 0m, false,
        "None", false, false, false, false,
        [new PosOpenOrderItemSnapshot(Line, 2m, 0m, 90m, "Active", "Pending", false,
            ProductName: "Lahmacun", SelectedOptions: [], IsHeld: true)]);

    [Fact]
    public void FiresHeldLineAndPlansOneKitchenTicket()
    {
        // Worked result: the expected version 4 becomes 5, the fired line is returned, and the
        // context snapshot version is replaced by a 64-character hex digest.
        var runtime = PosOrderItemFireRuntimeAdapter.Execute(
            Request(), EdgeTestData.Bootstrap(permissions: PosOrderItemFireRuntimeAdapter.RequiredPermission),
            OrderSnapshot());

        Assert.Equal(PosOrderItemFireDisposition.Accepted, runtime.Result.Disposition);
        Assert.Equal(5, runtime.Result.ResultingOrderVersion);
        Assert.Equal(Line, Assert.Single(runtime.Result.FiredOrderItemStableSyncIds));
        Assert.Matches("^[0-9a-f]{64}$", runtime.Context.SnapshotVersion);
        // Exactly one KITCHEN ticket is planned for the order, and its canonical payload carries
        // the product name.
        var ticket = Assert.Single(PosOrderItemFirePrintIntents.CreateForFire(
            EdgeTestData.OperationId, runtime.Result, EdgeTestData.Now));
        Assert.Equal("KITCHEN", ticket.JobType);
        Assert.Equal(Order, ticket.TargetStableId);
        Assert.Contains("Lahmacun", ticket.CanonicalPayloadJson);
    }

    [Fact]
    public void NonOwnerWithoutPermissionIsRejectedBeforeTheKernelAndPrintsNothing()
    {
        // Without the owner flag or the permission, the rejection is a scope mismatch rather than
        // a permission code, and the context keeps the floor SHA as its snapshot version.
        var runtime = PosOrderItemFireRuntimeAdapter.Execute(Request(), EdgeTestData.Bootstrap(), OrderSnapshot());
        // Even the owner is refused when the request's scope digest differs from the bootstrap
        // scope.
        var otherScope = PosOrderItemFireRuntimeAdapter.Execute(
            Request() with { UserScopeSha256 = new string('d', 64) }, EdgeTestData.Bootstrap(owner: true),
            OrderSnapshot());

        Assert.Equal("runtime-snapshot-scope-mismatch", runtime.Result.RejectionCode);
        Assert.Equal(EdgeTestData.FloorSha, runtime.Context.SnapshotVersion);
        Assert.Equal("runtime-snapshot-scope-mismatch", otherScope.Result.RejectionCode);
        // A rejected fire produces no print intents.
        Assert.Empty(PosOrderItemFirePrintIntents.CreateForFire(EdgeTestData.OperationId, runtime.Result,
            EdgeTestData.Now));
    }
}

public sealed class TableOperationalStateAdapterTests
{
    private const string Table = "6a7b8c9d-0e1f-4a2b-8c3d-4e5f6a7b8c9d";

    /// <summary>
    /// Builds the JSON payload by hand with keys in alphabetical order; extra text is inserted
    /// before tableSyncId so that unknown fields can be tested.
    /// </summary>
    private static byte[] Payload(string targetState, string extra = "") => Encoding.UTF8.GetBytes(
        "{\"expectedFloorSha256\":\"" + EdgeTestData.FloorSha + "\",\"expectedTableVersion\":3," + extra +
        "\"tableSyncId\":\"" + Table + "\",\"targetState\":\"" + targetState + "\"}");

    private static PosTableOperationalStateRuntimeRequest Request(PosTableOperationalStateCommand command) => new(
        EdgeTestData.Business, null, "node-1", "till-01", EdgeTestData.UserId, EdgeTestData.Scope,
        EdgeTestData.Role, EdgeTestData.BootstrapVersion, EdgeTestData.FloorVersion, EdgeTestData.OperationId,
        "idem-1", EdgeTestData.Now, command);

    /// <summary>
    /// The floor holds the table at version 3 with status Free; the second flag is the one the
    /// closed-table test sets to true.
    /// </summary>
    private static PosTableOperationalStateSnapshot Floor() => new(
        EdgeTestData.FloorSha, new PosTableOccupancySnapshot(Table, 3, true, false, "Free", null));

    [Fact]
    public void ReservesAFreeTableFromTheCanonicalPayload()
    {
        // Parsing comes first, so a malformed payload never reaches the adapter.
        var command = PosTableOperationalStateCommandPayloadParser.Parse(Payload("Reserved"));

        var runtime = PosTableOperationalStateRuntimeAdapter.ExecuteWithContext(Request(command),
            EdgeTestData.Bootstrap(permissions: PosTableOperationalStateRuntimeAdapter.RequiredPermission), Floor());

        Assert.Equal(PosTableOperationalStateDisposition.Accepted, runtime.Result.Disposition);
        // An accepted change raises table version 3 to 4 and records exactly one audit intent.
        Assert.Equal(4, runtime.Result.ResultingTableVersion);
        Assert.Equal("Reserved", runtime.Result.ResultingStatus);
        Assert.Single(runtime.Result.AuditIntents);
    }

    [Fact]
    public void ClosingAClosedTableIsRefusedAndTheTableIsStillReportedClosed()
    {
        var command = PosTableOperationalStateCommandPayloadParser.Parse(Payload("Closed"));
        var closed = new PosTableOperationalStateSnapshot(
            EdgeTestData.FloorSha, new PosTableOccupancySnapshot(Table, 3, true, true, "Free", null));

        var runtime = PosTableOperationalStateRuntimeAdapter.ExecuteWithContext(Request(command),
            EdgeTestData.Bootstrap(permissions: PosTableOperationalStateRuntimeAdapter.RequiredPermission), closed);

        // Closing an already closed table is rejected as a no-op, yet the result still reports the
        // table as Closed.
        Assert.Equal("table-state-no-op", runtime.Result.RejectionCode);
        Assert.Equal("Closed", runtime.Result.ResultingStatus);
        Assert.True(runtime.Result.ResultingIsClosed);
    }

    [Fact]
    public void RefusesExtraFieldsBranchScopeAndUnknownFloorGeneration()
    {
        // An unknown field makes parsing throw, and so does a target state in lowercase, so state
        // names are matched case-sensitively.
        Assert.Throws<InvalidDataException>(() =>
            PosTableOperationalStateCommandPayloadParser.Parse(Payload("Reserved", "\"note\":\"x\",")));
        Assert.Throws<InvalidDataException>(() => PosTableOperationalStateCommandPayloadParser.Parse(Payload("reserved")));

        var command = PosTableOperationalStateCommandPayloadParser.Parse(Payload("Closed"));
        var bootstrap = EdgeTestData.Bootstrap(owner: true);
        // The owner bootstrap removes permission as a factor, so the branch id alone causes the
        // binding rejection.
        var branch = PosTableOperationalStateRuntimeAdapter.ExecuteWithContext(
            Request(command) with { BranchId = "branch-1" }, bootstrap, Floor());
        // A floor version one generation older is also a binding rejection, and the resulting
        // table version is left at 0.
        var oldFloor = PosTableOperationalStateRuntimeAdapter.ExecuteWithContext(
            Request(command) with { FloorSnapshotVersion = "pos-floor-v2-" + new string('2', 32) }, bootstrap, Floor());

        Assert.Equal("runtime-table-state-binding-invalid", branch.Result.RejectionCode);
        Assert.Equal("runtime-table-state-binding-invalid", oldFloor.Result.RejectionCode);
        Assert.Equal(0, oldFloor.Result.ResultingTableVersion);
    }
}

/// <summary>
/// Evaluates cash movements against a signed shift lifecycle snapshot and, optionally, a newer
/// local shift state.
/// </summary>
public sealed class CashMovementAdapterTests
{
    private const string Register = "4d5e6f7a-8b9c-4d0e-9f2a-3b4c5d6e7f8a";
    private const string Shift = "5e6f7a8b-9c0d-4e1f-8a3b-4c5d6e7f8a9b";
    private const string Lease = "6f7a8b9c-0d1e-4f2a-8b4c-5d6e7f8a9b0c";

    /// <summary>
    /// The context takes its engine, contract and snapshot versions from the cash movement kernel's
    /// own constants.
    /// </summary>
    private static PosKernelExecutionContext Context() => new(
        EdgeTestData.Business, null, "node-1", "till-01", EdgeTestData.UserId, PosCashMovementKernel.EngineVersion,
        PosCashMovementKernel.ContractVersion, PosCashMovementKernel.SnapshotVersion, EdgeTestData.OperationId,
        "idem-1", EdgeTestData.Now, new PosKernelBusinessPolicy(true, true, true, true, true, true, "TRY"),
        EdgeTestData.Scope, EdgeTestData.Role);

    /// <summary>
    /// A cash-out of 30.50 TRY from the shift at version 4 on the register.
    /// </summary>
    private static HybridEdgePosCashMovementPayloadV1 Payload() => new(
        true, 30.50m, Shift, "TRY", "Kasa", 4, "CashOut", "Nakit", 2, Register, EdgeTestData.OperationId);

    /// <summary>
    /// The authority window runs from one hour before Now to one hour after; the shift opened two
    /// hours earlier with 100 in the drawer.
    /// </summary>
    private static PosCashShiftLifecycleSnapshotPayloadV1 Signed()
    {
        var from = EdgeTestData.Now.AddHours(-1);
        var until = EdgeTestData.Now.AddHours(1);
        return new PosCashShiftLifecycleSnapshotPayloadV1(
            new PosCashRegisterFenceScopeV2(EdgeTestData.Business, null, "node-1", "till-01",
                "7a8b9c0d-1e2f-4a3b-8c5d-6e7f8a9b0c1d", "8b9c0d1e-2f3a-4b4c-9d6e-7f8a9b0c1d2e", EdgeTestData.UserId,
                EdgeTestData.Scope, EdgeTestData.Role),
            "9c0d1e2f-3a4b-4c5d-8e7f-8a9b0c1d2e3f", 1, from, until,
            new PosCashShiftLifecycleRegisterV1(Register, "TRY", true, 2, from, until),
            new PosCashShiftLifecycleAuthorityV1(EdgeTestData.BootstrapSha, Lease,
                PosCashMovementKernel.RequiredPermission, PosCashMovementKernel.RequiredCapability,
                PosCashMovementKernel.RequiredCommandType, PosCashMovementKernel.EngineVersion, false, 5, 1,
                from, from, until),
            new PosCashShiftLifecycleStateV1(Shift, Register, 4, EdgeTestData.UserId, "TRY", true, 100m, 100m, 0m,
                EdgeTestData.Now.AddHours(-2), null),
            false, false, 0m, []);
    }

    [Fact]
    public void CashOutFromTheSignedShiftLowersTheDrawer()
    {
        // Worked amounts: an expected closing amount of 100 minus 30.50 gives 69.50, and shift
        // version 4 becomes 5.
        var result = PosCashMovementRuntimeAdapter.Evaluate(Context(), Payload(), Signed(), Lease, 5);

        Assert.Equal(PosCashMovementDisposition.Accepted, result.Disposition);
        Assert.Equal(69.50m, Assert.Single(result.CashMovementIntents).ResultingExpectedClosingAmount);
        Assert.Equal(5, result.ResultingVersion);
    }

    [Fact]
    public void LocalCurrentShiftReplacesTheSignedOneAndStaleFenceIsRefused()
    {
        // The local shift is already at version 5 with 80 expected, so the payload's version 4 is
        // stale against it.
        var local = new PosCashShiftStateSnapshot(Shift, Register, 5, EdgeTestData.UserId, "TRY", true, 100m, 80m,
            0m, EdgeTestData.Now.AddHours(-2), null);

        var stale = PosCashMovementRuntimeAdapter.Evaluate(Context(), Payload(), Signed(), Lease, 5, local);
        // The same request with fence argument 4 instead of 5 needs to go online, and it produces
        // no movement intents.
        var fenced = PosCashMovementRuntimeAdapter.Evaluate(Context(), Payload(), Signed(), Lease, 4);

        Assert.Equal("cash-shift-version-mismatch", stale.RejectionCode);
        Assert.Equal(PosCashMovementDisposition.RequiresOnline, fenced.Disposition);
        Assert.Equal("cash-movement-authority-invalid", fenced.RejectionCode);
        Assert.Empty(fenced.CashMovementIntents);
    }
}

/// <summary>
/// Adjusts a customer balance from a cached customer snapshot under bootstrap permissions.
/// </summary>
public sealed class CustomerBalanceAdapterTests
{
    private const string Customer = "3b2a1c0d-9e8f-4a7b-8c6d-5e4f3a2b1c0d";

    /// <summary>
    /// The branch id defaults to null, and the null-forgiving operator lets null reach the request.
    /// </summary>
    private static PosCustomerBalanceAdjustmentRuntimeRequest Request(string? branchId = null) => new(
        EdgeTestData.Business, branchId!, "node-1", "till-01", EdgeTestData.UserId, EdgeTestData.Scope,
        EdgeTestData.Role, EdgeTestData.BootstrapVersion, "pos-customer-read-v1-" + new string('3', 32),
        EdgeTestData.OperationId, "idem-1", EdgeTestData.Now,
        new PosCustomerBalanceAdjustmentCommand(Customer, 3, PosCustomerBalanceAdjustmentKernel.Debit, 20m,
            "Tahsilat", "Nakit", null));

    private static PosCustomerBalanceAdjustmentSnapshot Snapshot() => new(
        EdgeTestData.FloorSha, true, 12, Customer, 3, 50m, false, 0, null, null, true,
        new PosCustomerBalanceAdjustmentAuthoritySnapshot(true));

    [Fact]
    public void CollectionLowersTheCustomerDebt()
    {
        // Worked amounts: a 20 debit against a balance of 50 leaves 30, and customer version 3
        // becomes 4.
        var result = PosCustomerBalanceAdjustmentRuntimeAdapter.Execute(Request(),
            EdgeTestData.Bootstrap(permissions: PosCustomerBalanceAdjustmentRuntimeAdapter.RequiredPermission),
            Snapshot());

        Assert.Equal(PosCustomerBalanceAdjustmentDisposition.Accepted, result.Disposition);
        Assert.Equal(30m, result.ResultingBalance);
        Assert.Equal(4, result.ResultingCustomerVersion);
    }

    [Fact]
    public void BootstrapPermissionOverridesTheCachedAuthority_BranchScopeIsRefused()
    {
        // The snapshot's authority flag is true, but a bootstrap without the permission is still
        // denied.
        var unpermitted = PosCustomerBalanceAdjustmentRuntimeAdapter.Execute(Request(), EdgeTestData.Bootstrap(),
            Snapshot());
        // A branch-scoped request is rejected as a scope mismatch even for the owner, and it
        // produces no side-effect intents.
        var branch = PosCustomerBalanceAdjustmentRuntimeAdapter.Execute(Request("branch-1"),
            EdgeTestData.Bootstrap(owner: true), Snapshot());

        Assert.Equal("permission-denied", unpermitted.RejectionCode);
        Assert.Equal(PosCustomerBalanceAdjustmentDisposition.Rejected, branch.Disposition);
        Assert.Equal("runtime-snapshot-scope-mismatch", branch.RejectionCode);
        Assert.Empty(branch.SideEffectIntents);
    }
}

/// <summary>
/// Checks digest validation of signed payloads and the command-contract check of the manual payment
/// runtime.
/// </summary>
public sealed class SignedPayloadDigestTests
{
    [Fact]
    public void BootstrapBytesMustMatchTheirCanonicalDigest()
    {
        var bytes = Encoding.UTF8.GetBytes("{\"bundleType\":\"pos-bootstrap-v1\"}");

        // A well-formed lowercase digest that does not match the bytes gives
        // payload-hash-mismatch, while the uppercase form at 648 fails as payload-hash-invalid
        // before any comparison result.
        var mismatch = Assert.Throws<PosBootstrapKernelSnapshotMappingException>(() =>
            PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(bytes, new string('e', 64),
                EdgeTestData.Business, EdgeTestData.Scope, EdgeTestData.Role));
        var uppercase = Assert.Throws<PosBootstrapKernelSnapshotMappingException>(() =>
            PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(bytes, new string('E', 64),
                EdgeTestData.Business, EdgeTestData.Scope, EdgeTestData.Role));

        Assert.Equal("payload-hash-mismatch", mismatch.Code);
        Assert.Equal("payload-hash-invalid", uppercase.Code);
    }

    [Fact]
    public void ManualPaymentRuntimeRefusesACommandThatIsNotAPaymentContract()
    {
        var descriptor = HybridEdgePosCommandRegistryV2.Require("order.items-fired", 1, "pos-order-item-fire-kernel-v1");
        const string order = "0b5a3c1e-9d2f-4e6a-8b7c-1d2e3f405162";
        // One bundle pin is built for each bundle type the order-items-fired descriptor requires,
        // so the command itself is well formed.
        var pins = descriptor.RequiredBundleTypes
            .Select(type => new HybridEdgeCommandDispatchBundlePinV2(type, 7, null, EdgeTestData.Scope, 3, "node-1",
                "device-1", new string('b', 64), "snap-1", new string('c', 64)))
            .ToImmutableArray();
        var fire = new HybridEdgePosOrderItemFireCommandV1(order, 4, ["1a2b3c4d-0000-4000-8000-000000000001"]);
        var command = HybridEdgeTypedPosCommandV2.Create(descriptor, "7f1e2d3c-4b5a-4968-8776-655443322110",
            "idem-1", 7, null, "node-1", "device-1", "2c3d4e5f-0000-4000-8000-00000000000a", EdgeTestData.Scope, 3,
            "3d4e5f60-0000-4000-8000-00000000000b", 5, EdgeTestData.Now, order, 4, fire.CreateCanonicalPayload(),
            pins);

        // A valid order-fire command handed to the manual payment adapter throws
        // InvalidDataException, because it is not a payment contract.
        Assert.Throws<InvalidDataException>(() => PosPaymentManualRuntimeAdapter.Execute(
            new PosPaymentManualRuntimeRequest(command, [], null!, Guid.NewGuid(), 5), CancellationToken.None));
    }
}
