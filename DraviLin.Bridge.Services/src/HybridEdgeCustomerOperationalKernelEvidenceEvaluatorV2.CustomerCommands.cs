/*
 * Turns customer-related typed POS commands into kernel evidence: a pre-state hash and a result
 * hash. The entry point dispatches on the exact command type. Only customer updates and balance
 * adjustments are evaluated on this path; the other customer and order-customer types are rejected
 * there. Every evaluator follows the same order. It checks the descriptor, parses the payload and
 * fetches the pinned generations by their descriptor position. It then builds a base from the
 * signed customer read, or from a locally created customer's base, and folds the overlay entries.
 * Next it compares the expected revision or version, checks cancellation, and finally either
 * hashes canonical state itself or delegates to a runtime kernel.
 */
using System.ComponentModel;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Customers;

namespace DraviLin.Bridge.Services;

/// <summary>Evaluates customer commands against exact signed and aggregate-overlay state.</summary>
internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Passes only when all four checks hold. The operation id must parse in the hyphenated "D"
    /// form, so a braced or bare-hex GUID fails. It must not be the all-zero GUID, the receipt id
    /// must be supported, and the result digest must pass IsLowerSha256.
    /// </summary>
    private static bool HasExactLocalCreateDependency(
        HybridEdgeLocalCustomerCreateDependencyV1 dependency) =>
        Guid.TryParseExact(dependency.OperationId, "D", out var operationId)
        && operationId != Guid.Empty
        && HybridEdgeOperationalReceiptIdV1.IsSupported(dependency.ReceiptId)
        && IsLowerSha256(dependency.ResultSha256);

    /// <summary>
    /// The internal entry point supplies no local create bases. Customers are then resolved only
    /// from the signed customer read plus the overlay entries.
    /// </summary>
    internal static HybridEdgeCommandKernelEvidenceV2 Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken)
        => Evaluate(command, exactGenerations, entries, cancellationToken, (CustomerLocalCreateBasesV2?)null);

    private static HybridEdgeCommandKernelEvidenceV2 Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken,
        CustomerLocalCreateBasesV2? localCustomerBases)
    {
        // The null checks run before the cancellation check, so a missing argument is always
        // reported as ArgumentNullException even when cancellation was already requested.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(entries);
        cancellationToken.ThrowIfCancellationRequested();
        // The match is an exact string comparison. Transfers and order-customer commands throw
        // because this signature carries a single overlay chain and no order state, and those
        // evaluators need more.
        return command.CommandType switch
        {
            "customer.updated" => EvaluateCustomer(
                command, exactGenerations, entries, cancellationToken, localCustomerBases),
            "customer.balance-adjusted" => EvaluateCustomerBalance(
                command, exactGenerations, entries, cancellationToken, localCustomerBases),
            "customer.balance-transferred" => throw new InvalidDataException(
                "Customer balance transfers require both aggregate chains."),
            "order.customer-bound" or "order.customer-rebound" => throw new InvalidDataException(
                "Order-customer commands require their exact mixed prefix."),
            "order.customer-account-transferred" or "order.customer-account-transfer-reversed" => throw new InvalidDataException(
                "Order-customer commands require their exact mixed prefix."),
            _ => throw new InvalidDataException("The command is not a customer operational contract.")
        };
    }

    private static HybridEdgeCommandKernelEvidenceV2 EvaluateCustomer(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken,
        CustomerLocalCreateBasesV2? localCustomerBases)
    {
        // The generation ids are listed in the order that RequireGeneration indexes below:
        // bootstrap at 0, customer read at 1.
        RequireDescriptor(typed, "customer.updated", 1, "pos-customer-update-kernel-v1",
            "customer", 2, ["pos-bootstrap-v1", "pos-customer-read-v1"]);
        var command = ParseCustomerCommand(typed);
        var bootstrap = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 1);
        // The bootstrap generation is verified against the command before any customer state is
        // built from the pinned snapshots.
        VerifyBootstrap(typed, bootstrap);
        // The contact base comes from the signed customer read, or from the local create base for
        // this customer when one is supplied. The overlay entries are then folded over it, and the
        // command's operation id is passed to the fold.
        var snapshot = FoldCustomer(CreateCustomerContactBase(
            typed,
            customers,
            command.CustomerStableSyncId,
            command.ExpectedCustomerRevision,
            localCustomerBases?.For(command.CustomerStableSyncId)), entries, typed.OperationId);
        // This is an optimistic concurrency check against the folded state. For example, an
        // expected revision of 4 against a folded revision of 5 throws, because an earlier overlay
        // entry already changed the customer.
        if (snapshot.Revision != command.ExpectedCustomerRevision)
        {
            throw new InvalidDataException("The customer update revision does not match signed/local pre-state.");
        }
        // A distinct exception type is used here, so callers can tell an update with no effect
        // apart from invalid data.
        if (HasNoEffectiveChange(snapshot, command))
        {
            throw new HybridEdgeCustomerOperationalNoOpException(
                "The customer update would not change the signed/local state.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The short property names are part of the hashed canonical form, so renaming any of them
        // changes every pre-state digest. The hash binds the payload digest, the signed base
        // digest and each folded contact field.
        var preState = HashCanonical(new
        {
            t = typed.CommandType,
            b = Sha(typed.GetCanonicalPayloadJsonUtf8()),
            @base = customers.Pin.PayloadSha256,
            id = snapshot.CustomerStableSyncId,
            a = snapshot.Address,
            e = snapshot.Email,
            ia = snapshot.IsActive,
            n = snapshot.Name,
            nt = snapshot.Notes,
            p = snapshot.Phone,
            r = snapshot.Revision
        });
        // The result records the requested values and the revision step. With an expected revision
        // of 4, next is 5. The checked addition throws OverflowException instead of wrapping when
        // the expected revision is already the type's maximum.
        var result = HashCanonical(new
        {
            t = typed.CommandType,
            id = command.CustomerStableSyncId,
            a = command.Address,
            e = command.Email,
            ia = command.IsActive,
            n = command.Name,
            nt = command.Notes,
            p = command.Phone,
            rev = command.ExpectedCustomerRevision,
            next = checked(command.ExpectedCustomerRevision + 1)
        });
        return new(preState, result);
    }

    private static HybridEdgeCommandKernelEvidenceV2 EvaluateCustomerBalance(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken,
        CustomerLocalCreateBasesV2? localCustomerBases)
    {
        RequireDescriptor(
            typed,
            "customer.balance-adjusted",
            1,
            "pos-customer-balance-adjustment-kernel-v1",
            "customer",
            2,
            ["pos-bootstrap-v1", "pos-customer-read-v1"]);
        var command = ParseCustomerBalanceCommand(typed);
        var bootstrap = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 1);
        // Rights are mapped from the bootstrap's canonical payload against its pinned digest. They
        // are scoped to the command's business, user scope and role version, and the balance
        // kernel receives them as its authority input.
        var rights = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            bootstrap.CanonicalPayloadUtf8,
            bootstrap.Pin.PayloadSha256,
            typed.BusinessId,
            typed.UserScopeSha256,
            typed.RoleVersion);
        // The contacts are parsed once and reused both for the pre-state snapshot and for the
        // reversal check below.
        var contacts = ParseCustomerPayload(typed, customers);
        var preState = CreateCustomerBalanceSnapshot(
            typed, customers, contacts, command.CustomerStableSyncId,
            command.ExpectedCustomerRevision, localCustomerBases?.For(command.CustomerStableSyncId));
        var folded = FoldCustomerBalance(preState, entries, typed.OperationId);
        // The revision is compared after folding, so a balance change already queued in the
        // overlay makes a stale expected revision fail here.
        if (folded.CustomerRevision != command.ExpectedCustomerRevision)
        {
            throw new InvalidDataException("The customer balance revision does not match signed/local pre-state.");
        }

        // Reversal targets are checked only when the command carries one. The check uses the
        // contacts, the unfolded pre-state, the overlay entries and the adjustment amount.
        if (command.Reversal is { } target)
        {
            ValidateLedgerReversalTarget(contacts, preState, entries, typed.OperationId, command.Amount, target);
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Unlike the update path, the hashes here come from the adjustment adapter, which receives
        // both pinned snapshot versions, the full actor context, the rights and the folded balance
        // state.
        var result = PosCustomerBalanceAdjustmentRuntimeAdapter.Execute(new(
            typed.BusinessId,
            null,
            typed.NodeId,
            typed.DeviceId,
            typed.UserId,
            typed.UserScopeSha256,
            typed.RoleVersion,
            bootstrap.Pin.SnapshotVersion,
            customers.Pin.SnapshotVersion,
            typed.OperationId,
            typed.IdempotencyKey,
            typed.CreatedAtUtc,
            new(command.CustomerStableSyncId, command.ExpectedCustomerRevision,
                command.AdjustmentType, command.Amount, command.Description, command.PaymentMethod,
                command.Reference, command.Reversal is null ? null : new(command.Reversal.LedgerTransactionId, command.Reversal.SourceOperationId))),
            rights,
            folded);
        // Evidence is accepted only when all four properties match: the disposition is Accepted,
        // both hashes are 64 characters long (a hex SHA-256 digest), and a resulting balance
        // exists. Any other outcome throws and reports the kernel's rejection code, or "unknown"
        // when it has none.
        if (result is not
            {
                Disposition: PosCustomerBalanceAdjustmentDisposition.Accepted,
                PreStateSha256.Length: 64,
                ResultSha256.Length: 64,
                ResultingBalance: not null
            })
        {
            throw new InvalidDataException(
                $"The customer balance kernel did not produce accepted evidence (rejection: {result.RejectionCode ?? "unknown"}).");
        }
        return new(result.PreStateSha256, result.ResultSha256);
    }

    /// <summary>
    /// Each side of a transfer has its own overlay chain. Source and target are built from the same
    /// parsed contacts but folded separately, so entries for one customer never affect the other's
    /// snapshot.
    /// </summary>
    private static HybridEdgeCommandKernelEvidenceV2 EvaluateCustomerBalanceTransfer(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> sourceEntries,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> targetEntries,
        CancellationToken cancellationToken,
        CustomerLocalCreateBasesV2? localCustomerBases)
    {
        RequireDescriptor(
            typed,
            "customer.balance-transferred",
            1,
            "pos-customer-balance-transfer-kernel-v1",
            "customer",
            2,
            ["pos-bootstrap-v1", "pos-customer-read-v1"]);
        var command = ParseCustomerBalanceTransferCommand(typed);
        var bootstrap = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 1);
        var rights = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            bootstrap.CanonicalPayloadUtf8,
            bootstrap.Pin.PayloadSha256,
            typed.BusinessId,
            typed.UserScopeSha256,
            typed.RoleVersion);
        var contacts = ParseCustomerPayload(typed, customers);
        var source = CreateCustomerBalanceSnapshot(
            typed, customers, contacts, command.SourceCustomerStableSyncId,
            command.SourceExpectedCustomerRevision, localCustomerBases?.For(command.SourceCustomerStableSyncId));
        var target = CreateCustomerBalanceSnapshot(
            typed, customers, contacts, command.TargetCustomerStableSyncId,
            command.TargetExpectedCustomerRevision, localCustomerBases?.For(command.TargetCustomerStableSyncId));
        var foldedSource = FoldCustomerBalance(source, sourceEntries, typed.OperationId);
        var foldedTarget = FoldCustomerBalance(target, targetEntries, typed.OperationId);
        // Both revisions must match. A stale revision on either side rejects the whole transfer.
        if (foldedSource.CustomerRevision != command.SourceExpectedCustomerRevision
            || foldedTarget.CustomerRevision != command.TargetExpectedCustomerRevision)
        {
            throw new InvalidDataException("The customer transfer revisions do not match signed/local pre-state.");
        }
        cancellationToken.ThrowIfCancellationRequested();
        // The kernel's base hash combines the bootstrap digest with both folded snapshot hashes. A
        // change to either customer's folded state, or to the bootstrap, therefore changes the
        // base.
        var result = PosCustomerBalanceTransferKernel.Evaluate(
            new(typed.BusinessId, null, typed.NodeId, typed.DeviceId, typed.UserId,
                "pos-customer-balance-transfer-kernel-v1",
                "pos-customer-balance-transfer-v1",
                HashCanonical(new
                {
                    bootstrap = bootstrap.Pin.PayloadSha256,
                    source = foldedSource.SnapshotHash,
                    target = foldedTarget.SnapshotHash
                }),
                typed.OperationId,
                typed.IdempotencyKey,
                typed.CreatedAtUtc,
                rights.Policy,
                typed.UserScopeSha256,
                typed.RoleVersion),
            new(command.SourceCustomerStableSyncId, command.SourceExpectedCustomerRevision,
                command.TargetCustomerStableSyncId, command.TargetExpectedCustomerRevision,
                command.Amount, command.Description, command.Reference),
            foldedSource with
            {
                CustomerManagementEnabled = rights.CustomerManagementEnabled,
                Authority = new(
                    rights.IsBusinessOwner
                    || rights.GrantedPermissions.Contains("CanViewCustomerAccounts", StringComparer.Ordinal))
            },
            foldedTarget with
            {
                CustomerManagementEnabled = rights.CustomerManagementEnabled,
                Authority = new(
                    rights.IsBusinessOwner
                    || rights.GrantedPermissions.Contains("CanViewCustomerAccounts", StringComparer.Ordinal))
            });
        // As with adjustments, only accepted results with two 64-character digests and both
        // resulting balances count as evidence.
        if (result is not
            {
                Disposition: PosCustomerBalanceTransferDisposition.Accepted,
                PreStateSha256.Length: 64,
                ResultSha256.Length: 64,
                SourceResultingBalance: not null,
                TargetResultingBalance: not null
            })
        {
            throw new InvalidDataException(
                $"The customer balance transfer kernel did not produce accepted evidence (rejection: {result.RejectionCode ?? "unknown"}).");
        }
        return new(result.PreStateSha256, result.ResultSha256);
    }

    /// <summary>
    /// The descriptor is checked against the command's own type, so this method serves several
    /// order-customer types. MatchesTransition then decides whether that type fits the current
    /// binding.
    /// </summary>
    private static HybridEdgeCommandKernelEvidenceV2 EvaluateOrderBinding(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        OrderCustomerCurrentStateV2 current,
        CancellationToken cancellationToken,
        HybridEdgeLocalCustomerContactV1? localCustomerTarget)
    {
        RequireDescriptor(
            typed,
            typed.CommandType,
            1,
            "pos-order-customer-binding-kernel-v1",
            "order",
            3,
            ["pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1"]);
        var command = ParseOrderCommand(typed);
        var bootstrap = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        // Order commands pin three generations, indexed in descriptor order: bootstrap 0, floor 1,
        // customer read 2.
        var floor = RequireGeneration(typed, generations, "pos-floor-v3", 1);
        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 2);
        VerifyBootstrap(typed, bootstrap);
        // The order id must match as well as the version, so a current state loaded for a
        // different order with the same version is rejected.
        if (current.OrderState.Order.Version != command.ExpectedOrderVersion
            || !string.Equals(current.OrderState.Order.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The order binding version does not match signed/local pre-state.");
        }
        if (!MatchesTransition(typed.CommandType, command, current.CustomerStableSyncId))
        {
            throw new InvalidDataException("The order-customer transition does not match signed/local pre-state.");
        }
        // SingleOrDefault throws if the signed customer read lists the same stable id twice.
        var target = ParseCustomers(typed, customers).SingleOrDefault(
            contact => string.Equals(contact.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal));
        // A staged local contact is used only when the signed read has no such customer and the
        // staged contact's id matches the command's target.
        var localTarget =
            target == null
            && localCustomerTarget is { } staged
            && string.Equals(staged.Contact.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal)
                ? staged
                : null;
        var targetContact = target ?? localTarget?.Contact;
        // The command is rejected in any of these cases: the resolved contact is missing or
        // inactive; a signed target lacks a positive Id (null included); or a local target already
        // has an Id or a revision other than 1. A locally staged customer must still be unsynced
        // and at its first revision.
        if (targetContact is not { IsActive: true }
            || target is { Id: not > 0 }
            || localTarget is
            {
                Contact.Id: not null
            } or { Contact.HybridEdgeRevision: not 1 })
        {
            throw new InvalidDataException("The target customer is not active in signed/local contact state.");
        }
        // Orders in the courier stage of delivery cannot change customer.
        if (PosDeliveryCourierStage.IsCourierStage(
                current.OrderState.Order.OrderType,
                current.OrderState.Order.DeliveryStatus,
                current.OrderState.Order.IsDeliveryWorkflowBypassed,
                current.OrderState.Order.IsActuallyDelivered))
        {
            throw new InvalidDataException(DeliveryCourierStageMessage);
        }
        // The comparison with true treats a null charge flag as no active charge.
        if (current.HasActiveCustomerAccountCharge == true)
        {
            throw new InvalidDataException(ActiveCustomerAccountChargeMessage);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // When a local target is used, its create dependency (operation, receipt and result
        // digest) is part of the pre-state. This binds the evidence to that specific local create.
        var preState = HashCanonical(new
        {
            t = typed.CommandType,
            b = Sha(typed.GetCanonicalPayloadJsonUtf8()),
            customerBase = customers.Pin.PayloadSha256,
            current = current.CustomerStableSyncId,
            version = current.OrderState.Order.Version,
            @base = floor.Pin.PayloadSha256,
            localCreate = localTarget is null ? null : new
            {
                operation = localTarget.CreateDependency.OperationId,
                receipt = localTarget.CreateDependency.ReceiptId,
                result = localTarget.CreateDependency.ResultSha256
            },
            current.OrderState.Order.OrderStableSyncId,
            target = targetContact.CustomerStableSyncId
        });
        // The result records the transition from the previous customer to the requested one, and
        // the order version step. With an expected version of 7, next is 8, and the checked
        // addition rejects overflow.
        var result = HashCanonical(new
        {
            t = typed.CommandType,
            c = command.CustomerContact,
            customer = command.CustomerStableSyncId,
            order = command.OrderStableSyncId,
            previous = current.CustomerStableSyncId,
            expected = command.ExpectedOrderVersion,
            next = checked(command.ExpectedOrderVersion + 1)
        });
        return new(preState, result);
    }
}
