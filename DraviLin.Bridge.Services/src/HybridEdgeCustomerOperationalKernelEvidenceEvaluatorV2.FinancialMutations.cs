/*
 * Turns an order-to-customer-account transfer command into a pair of evidence digests, and checks
 * customer balance mutations carried by transfer and payment commands. Each financial check
 * follows the same path: a signed customer snapshot is built from the pinned customer bundle, the
 * local overlay entries above it are read in the caller's SQLite transaction, and the result is
 * folded into a pre-state that the mutation's expected revision, balance and open-account flag
 * must equal exactly. Helpers resolve locally created customer contacts for binding and customer
 * commands. FoldCustomer replays contact and balance overlay entries onto a customer state.
 */
using System.Data;
using System.Data.Common;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.Shared.Enums;
using DraviLin.Shared.Validators;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Returns an acknowledgement digest that binds every input the decision rests on (payload
    /// hash, bundle pins, prior order and customer state) and a changed digest that binds only the
    /// intended effect. Any mismatch throws InvalidDataException, so no evidence is produced for a
    /// rejected command.
    /// </summary>
    private async Task<HybridEdgeCommandKernelEvidenceV2> EvaluateOrderCustomerAccountTransferAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        OrderCustomerCurrentStateV2 current,
        CancellationToken cancellationToken,
        HybridEdgeLocalCustomerContactV1 localCustomerTarget)
    {
        // The three bundle names here are the same ones RequireGeneration asks for below at
        // positions 0, 1 and 2.
        RequireDescriptor(
            typed,
            "order.customer-account-transferred",
            1,
            "pos-order-customer-account-transfer-kernel-v1",
            "order",
            3,
            new[] { "pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1" });
        var command = ParseOrderCustomerAccountTransferCommand(typed);
        var orderGeneration = RequireGeneration(typed, generations, "pos-bootstrap-v1", 0);
        var floorGeneration = RequireGeneration(typed, generations, "pos-floor-v3", 1);
        var customerGeneration = RequireGeneration(typed, generations, "pos-customer-read-v1", 2);
        // The bootstrap generation is verified before any order field is compared against the
        // command.
        VerifyBootstrap(typed, orderGeneration);
        var order = current.OrderState.Order;
        // Every condition must hold. For example, a local order at version 7 with a command
        // expecting 6 is rejected, and so is an amount due of zero, or a previous customer id that
        // differs from the order's current binding.
        if (order.Version != command.ExpectedOrderVersion ||
            !string.Equals(order.OrderStableSyncId, command.OrderStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(command.PreviousCustomerStableSyncId, current.CustomerStableSyncId, StringComparison.Ordinal) ||
            order.AmountDue != command.AmountDue ||
            command.AmountDue <= 0 ||
            !order.Status.IsTransferableToCustomerAccount())
            throw new InvalidDataException("The customer-account transfer does not match signed/local order state.");
        // SingleOrDefault throws if the signed bundle holds two contacts with the same stable id.
        // No match gives null.
        var targetCustomer = ParseCustomers(typed, customerGeneration).SingleOrDefault(
            contact => string.Equals(contact.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal));
        // The locally created contact is used only when the signed bundle has no such customer and
        // the local contact carries the same stable id, so a signed contact always takes
        // precedence.
        var localTarget = targetCustomer is null &&
                          localCustomerTarget is not null &&
                          string.Equals(localCustomerTarget.Contact.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal)
            ? localCustomerTarget
            : null;
        var target = targetCustomer ?? localTarget?.Contact;
        // `targetCustomer?.Id is not > 0` is also true when targetCustomer is null, so the local
        // branch is checked then. A signed contact needs a positive Id. A local one needs a null
        // Id and HybridEdgeRevision exactly 1. A signed contact with Id 0 is rejected.
        if (target is null || !target.IsActive || (targetCustomer?.Id is not > 0 && (localTarget is null || localTarget.Contact.Id is not null || localTarget.Contact.HybridEdgeRevision is not 1)))
            throw new InvalidDataException("The transfer target customer is not active in signed/local contact state.");
        // With a financial mutation attached, the customer's balance pre-state and debt limit are
        // checked and the mutation is hashed into both digests. Without one, only the order-level
        // evidence below is produced.
        var mutation = command.CustomerFinancialMutation;
        if (mutation is not null)
        {
            // The snapshot is requested at the mutation's expected revision, and localTarget is
            // passed so that a customer existing only locally can still be given a snapshot.
            var customerPayload = ParseCustomerPayload(typed, customerGeneration);
            var signedCustomer = CreateCustomerBalanceSnapshot(
                typed,
                customerGeneration,
                customerPayload,
                command.CustomerStableSyncId,
                mutation.ExpectedCustomerRevision,
                localTarget);
            // The entries are read inside the same transaction as the order state, so the fold
            // below sees one consistent view of the local overlay between the signed revision and
            // the expected revision.
            var entries = await _overlayStore.ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
                connection,
                transaction,
                typed.BusinessId,
                typed.NodeId,
                command.CustomerStableSyncId,
                mutation.ExpectedCustomerRevision,
                signedCustomer.CustomerRevision,
                cancellationToken).ConfigureAwait(false);
            // The folded snapshot is the exact pre-state that
            // RequireOrderCustomerFinancialMutation compares the mutation against.
            var customer = FoldCustomerBalance(signedCustomer, entries, typed.OperationId);
            RequireOrderCustomerFinancialMutation(typed, command, mutation, customer);
            // A customer known only locally has no signed payload to read a limit from, so it gets
            // a debt limit of 0.
            var debtLimit = localTarget is null
                ? ReadSignedCustomerDebtLimit(customerPayload, signedCustomer)
                : 0m;
            // DebtLimitValidator decides whether charging AmountDue onto the folded balance stays
            // within the limit for this account type. A refusal throws with the shared
            // DebtLimitExceededMessage.
            if (!DebtLimitValidator.CanPlaceOrder(customer.IsOpenAccount, debtLimit, customer.CurrentBalance, command.AmountDue))
                throw new InvalidDataException(DebtLimitExceededMessage);
            // Cancellation is checked after all reads and before hashing, so a cancelled call
            // never returns evidence.
            cancellationToken.ThrowIfCancellationRequested();
            // The contact dependency is null for a signed target. For a local one it ties the
            // digest to the create operation's id, receipt and result hash. The customer snapshot
            // hash and every mutation field are included, so a change to any of them changes the
            // acknowledgement.
            var ackDigest = HashCanonical(new
            {
                typed.CommandType,
                PayloadSha256 = Sha(typed.GetCanonicalPayloadJsonUtf8()),
                CustomerBundleSha256 = customerGeneration.Pin.PayloadSha256,
                PreviousCustomerStableSyncId = current.CustomerStableSyncId,
                PreviousOrderVersion = current.OrderState.Order.Version,
                FloorSha256 = floorGeneration.Pin.PayloadSha256,
                order.AmountDue,
                current.OrderState.Order.OrderStableSyncId,
                target.CustomerStableSyncId,
                CustomerContactDependency = localTarget is null ? null : new
                {
                    localTarget.CreateDependency.OperationId,
                    localTarget.CreateDependency.ReceiptId,
                    localTarget.CreateDependency.ResultSha256
                },
                customer.SnapshotHash,
                CustomerFinancialMutation = new
                {
                    mutation.CustomerId,
                    mutation.CustomerStableSyncId,
                    mutation.ExpectedCustomerRevision,
                    mutation.ExpectedBalance,
                    mutation.ExpectedIsOpenAccount,
                    mutation.ResultingCustomerRevision,
                    mutation.ResultingBalance,
                    mutation.Amount,
                    mutation.AdjustmentKind,
                    mutation.TransactionType,
                    mutation.SourceOperationId
                }
            });
            // checked() makes an expected order version at the maximum of its type throw instead
            // of wrapping. For example, expected version 6 records resulting version 7.
            var changedDigest = HashCanonical(new
            {
                typed.CommandType,
                command.AmountDue,
                command.CustomerStableSyncId,
                command.OrderStableSyncId,
                PreviousCustomerStableSyncId = current.CustomerStableSyncId,
                PreviousOrderVersion = command.ExpectedOrderVersion,
                ResultingOrderVersion = checked(command.ExpectedOrderVersion + 1),
                CustomerFinancialMutation = new
                {
                    mutation.CustomerId,
                    mutation.CustomerStableSyncId,
                    mutation.ExpectedCustomerRevision,
                    mutation.ExpectedBalance,
                    mutation.ExpectedIsOpenAccount,
                    mutation.ResultingCustomerRevision,
                    mutation.ResultingBalance,
                    mutation.Amount,
                    mutation.AdjustmentKind,
                    mutation.TransactionType,
                    mutation.SourceOperationId
                }
            });
            return new HybridEdgeCommandKernelEvidenceV2(ackDigest, changedDigest);
        }
        // Path for a transfer without a financial mutation. No customer balance is read or
        // checked.
        cancellationToken.ThrowIfCancellationRequested();
        // Same shape as the mutation-path acknowledgement, but without the customer snapshot hash
        // and the mutation block.
        var ack = HashCanonical(new
        {
            typed.CommandType,
            PayloadSha256 = Sha(typed.GetCanonicalPayloadJsonUtf8()),
            CustomerBundleSha256 = customerGeneration.Pin.PayloadSha256,
            PreviousCustomerStableSyncId = current.CustomerStableSyncId,
            PreviousOrderVersion = current.OrderState.Order.Version,
            FloorSha256 = floorGeneration.Pin.PayloadSha256,
            order.AmountDue,
            current.OrderState.Order.OrderStableSyncId,
            target.CustomerStableSyncId,
            CustomerContactDependency = localTarget is null ? null : new
            {
                localTarget.CreateDependency.OperationId,
                localTarget.CreateDependency.ReceiptId,
                localTarget.CreateDependency.ResultSha256
            }
        });
        // Binds only the command's effect and the order version step, and leaves out bundle pins
        // and the contact dependency.
        var changed = HashCanonical(new
        {
            typed.CommandType,
            command.AmountDue,
            command.CustomerStableSyncId,
            command.OrderStableSyncId,
            PreviousCustomerStableSyncId = current.CustomerStableSyncId,
            PreviousOrderVersion = command.ExpectedOrderVersion,
            ResultingOrderVersion = checked(command.ExpectedOrderVersion + 1)
        });
        return new HybridEdgeCommandKernelEvidenceV2(ack, changed);
    }

    /// <summary>
    /// Requires the mutation to be a "credit" of type "OrderTransfer" for exactly the order's
    /// AmountDue, raised by this same operation for the command's customer, and to start from the
    /// folded pre-state. For example, AmountDue 25.00 needs Amount 25.00. The snapshot must also
    /// have its account ledger included.
    /// </summary>
    private static void RequireOrderCustomerFinancialMutation(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgePosOrderCustomerAccountTransferCommandV1 command,
        HybridEdgeCustomerFinancialMutationV1 mutation,
        PosCustomerBalanceAdjustmentSnapshot current)
    {
        mutation.Validate();
        if (!string.Equals(mutation.SourceOperationId, typed.OperationId, StringComparison.Ordinal) ||
            !string.Equals(mutation.CustomerStableSyncId, command.CustomerStableSyncId, StringComparison.Ordinal) ||
            mutation.CustomerId != current.CustomerId ||
            mutation.ExpectedCustomerRevision != current.CustomerRevision ||
            mutation.ExpectedBalance != current.CurrentBalance ||
            mutation.ExpectedIsOpenAccount != current.IsOpenAccount ||
            mutation.Amount != command.AmountDue ||
            !string.Equals(mutation.TransactionType, "OrderTransfer", StringComparison.Ordinal) ||
            !string.Equals(mutation.AdjustmentKind, "credit", StringComparison.Ordinal) ||
            !current.AccountLedgerIncluded)
            throw new InvalidDataException("The customer financial mutation does not match the exact customer pre-state.");
    }

    /// <summary>
    /// Opens its own connection and transaction, runs the in-transaction check and commits. Any
    /// exception rolls back and is rethrown.
    /// </summary>
    internal async ValueTask ValidateFinancialCustomerMutationAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeCustomerFinancialMutationV1 mutation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(mutation);
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred SQLite transaction takes its locks on first access rather than at BEGIN.
        await using var transaction = connection.BeginTransaction(deferred: true);
        try
        {
            await ValidateFinancialCustomerMutationAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                mutation,
                cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // CancellationToken.None lets the rollback run even when cancellation caused the
            // failure.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Runs inside a caller-owned transaction, so the caller decides whether to commit. The
    /// transaction must belong to this connection, and the connection must be open.
    /// </summary>
    internal async ValueTask ValidateFinancialCustomerMutationAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeCustomerFinancialMutationV1 mutation,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(mutation);
        if (!ReferenceEquals(transaction.Connection, connection) || connection.State != ConnectionState.Open)
            throw new InvalidDataException("The financial customer mutation transaction is unavailable.");
        mutation.Validate();
        // Only the manual and cash payment commands get the extra order-context check. Other
        // command types go straight to the customer pin and balance checks.
        if (command.CommandType is "payment.manual-created" or
            "payment.cash-created")
        {
            await ValidatePaymentCustomerFinancialMutationContextAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                mutation,
                cancellationToken).ConfigureAwait(false);
        }
        // Take(2) is enough to tell exactly one pin from none or duplicates. Both of those fail on
        // the next line.
        var customerPins = command.BundlePins
            .Where(pin => string.Equals(pin.BundleType, "pos-customer-read-v1", StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (customerPins.Length != 1)
            throw new InvalidDataException("The financial customer mutation has no exact customer pin.");
        var customerGeneration = exactGenerations.Require("pos-customer-read-v1");
        // The generation taken from the exact set must equal the command's own pin, so the balance
        // is read from the bundle the command was signed against.
        if (!Equals(customerGeneration.Pin, customerPins[0]))
            throw new InvalidDataException("The financial customer generation does not match its command pin.");
        // A null result is possible. It is passed on to CreateCustomerBalanceSnapshot as it is.
        var localTarget = await _localContacts.ResolveActiveCreateContactAsync(
            connection,
            transaction,
            command.BusinessId,
            mutation.CustomerStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var customerPayload = ParseCustomerPayload(command, customerGeneration);
        var signed = CreateCustomerBalanceSnapshot(command, customerGeneration, customerPayload, mutation.CustomerStableSyncId, mutation.ExpectedCustomerRevision, localTarget);
        var localEntries = await _overlayStore.ReadExactCurrentCustomerLocalPrefixInTransactionAsync(
            connection,
            transaction,
            command.BusinessId,
            command.NodeId,
            mutation.CustomerStableSyncId,
            mutation.ExpectedCustomerRevision,
            signed.CustomerRevision,
            cancellationToken).ConfigureAwait(false);
        var customer = FoldCustomerBalance(signed, localEntries, command.OperationId);
        // Unlike the transfer check, this general check does not constrain amount, adjustment kind
        // or transaction type. It compares only identity, the pre-state and ledger inclusion.
        if (!string.Equals(mutation.SourceOperationId, command.OperationId, StringComparison.Ordinal) ||
            mutation.CustomerId != customer.CustomerId ||
            mutation.ExpectedCustomerRevision != customer.CustomerRevision ||
            mutation.ExpectedBalance != customer.CurrentBalance ||
            mutation.ExpectedIsOpenAccount != customer.IsOpenAccount ||
            !customer.AccountLedgerIncluded)
            throw new InvalidDataException("The financial customer mutation does not match the exact customer prefix.");
    }

    /// <summary>
    /// Ties a payment's customer mutation to the current order. The order must be at the command's
    /// expected aggregate version and id, bound to the mutation's customer, and must carry a
    /// settlement source list.
    /// </summary>
    private async Task ValidatePaymentCustomerFinancialMutationContextAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeCustomerFinancialMutationV1 mutation,
        CancellationToken cancellationToken)
    {
        var order = await ResolveExactCurrentOrderStateAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            cancellationToken,
            false).ConfigureAwait(false);
        // A null CustomerAccountSettlementPaymentSourceOperationIds is treated as having no
        // customer-order pre-state and rejected.
        if (order.OrderState.Order.Version != command.ExpectedAggregateVersion ||
            !string.Equals(order.OrderState.Order.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal) ||
            !string.Equals(order.CustomerStableSyncId, mutation.CustomerStableSyncId, StringComparison.Ordinal) ||
            order.CustomerAccountSettlementPaymentSourceOperationIds is null)
            throw new InvalidDataException("The financial payment mutation has no exact customer-order pre-state.");
        // Only two shapes are accepted. "Payment"/"debit" requires an active customer account
        // charge on the order, and "OrderPayment"/"none" requires that there is none. For example,
        // "Payment"/"credit" or "OrderPayment"/"none" on an order with an active charge both
        // throw.
        var expectedPaymentTransfer = mutation.TransactionType == "Payment" &&
                                      mutation.AdjustmentKind == "debit";
        var expectedSettlementTransfer = mutation.TransactionType == "OrderPayment" &&
                                         mutation.AdjustmentKind == "none";
        if (!(expectedPaymentTransfer || expectedSettlementTransfer) ||
            order.HasActiveCustomerAccountCharge != expectedPaymentTransfer)
            throw new InvalidDataException("The financial payment mutation does not match the exact active-charge state.");
    }

    /// <summary>
    /// Only the three customer-binding order commands have a target customer. All other command
    /// types return null without a lookup.
    /// </summary>
    private async Task<HybridEdgeLocalCustomerContactV1?> ResolveLocalCustomerTargetAsync(
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        if (command.CommandType is not "order.customer-bound" and
            not "order.customer-rebound" and
            not "order.customer-account-transferred")
            return null;
        // The account-transfer command has its own payload shape, so it is parsed with its own
        // parser. The bind and rebind commands share ParseOrderCommand.
        var customerStableSyncId = command.CommandType == "order.customer-account-transferred"
            ? ParseOrderCustomerAccountTransferCommand(command).CustomerStableSyncId
            : ParseOrderCommand(command).CustomerStableSyncId;
        return await _localContacts.ResolveActiveCreateContactAsync(
            command.BusinessId,
            customerStableSyncId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same resolution as the overload above, but the lookup runs on the caller's connection and
    /// transaction.
    /// </summary>
    private async Task<HybridEdgeLocalCustomerContactV1?> ResolveLocalCustomerTargetAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        if (command.CommandType is not "order.customer-bound" and
            not "order.customer-rebound" and
            not "order.customer-account-transferred")
            return null;
        var customerStableSyncId = command.CommandType == "order.customer-account-transferred"
            ? ParseOrderCustomerAccountTransferCommand(command).CustomerStableSyncId
            : ParseOrderCommand(command).CustomerStableSyncId;
        return await _localContacts.ResolveActiveCreateContactAsync(
            connection,
            transaction,
            command.BusinessId,
            customerStableSyncId,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resolves local contacts for the primary customer and, for balance transfers, the target.
    /// Returns null when the command type has no customer targets or when neither id is a local
    /// contact.
    /// </summary>
    private async Task<CustomerLocalCreateBasesV2?> ResolveLocalCustomerBasesAsync(
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        var targets = ReadCurrentCustomerTargets(command);
        if (targets is null) return null;
        var primary = await _localContacts.ResolveActiveCreateContactAsync(
            command.BusinessId,
            targets.PrimaryStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var target = targets.TargetStableSyncId is null
            ? null
            : await _localContacts.ResolveActiveCreateContactAsync(
                command.BusinessId,
                targets.TargetStableSyncId,
                cancellationToken).ConfigureAwait(false);
        return primary is null && target is null ? null : new CustomerLocalCreateBasesV2(primary, target);
    }

    /// <summary>
    /// Transactional twin of the overload above. Each lookup runs in the caller's transaction.
    /// </summary>
    private async Task<CustomerLocalCreateBasesV2?> ResolveLocalCustomerBasesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        CancellationToken cancellationToken)
    {
        var targets = ReadCurrentCustomerTargets(command);
        if (targets is null) return null;
        var primary = await _localContacts.ResolveActiveCreateContactAsync(
            connection,
            transaction,
            command.BusinessId,
            targets.PrimaryStableSyncId,
            cancellationToken).ConfigureAwait(false);
        var target = targets.TargetStableSyncId is null
            ? null
            : await _localContacts.ResolveActiveCreateContactAsync(
                connection,
                transaction,
                command.BusinessId,
                targets.TargetStableSyncId,
                cancellationToken).ConfigureAwait(false);
        return primary is null && target is null ? null : new CustomerLocalCreateBasesV2(primary, target);
    }

    /// <summary>
    /// Unrecognised command types map to null, which makes the callers above skip the contact
    /// lookups.
    /// </summary>
    private static CustomerStableTargetsV2? ReadCurrentCustomerTargets(HybridEdgeTypedPosCommandV2 command) =>
        command.CommandType switch
        {
            "customer.updated" =>
                new CustomerStableTargetsV2(ParseCustomerCommand(command).CustomerStableSyncId, null),
            "customer.balance-adjusted" =>
                new CustomerStableTargetsV2(ParseCustomerBalanceCommand(command).CustomerStableSyncId, null),
            "customer.balance-transferred" =>
                ReadCustomerTransferTargets(command),
            _ => null
        };

    /// <summary>
    /// The transfer's source customer becomes the primary target and its destination becomes the
    /// second target.
    /// </summary>
    private static CustomerStableTargetsV2 ReadCustomerTransferTargets(HybridEdgeTypedPosCommandV2 command)
    {
        var parsed = ParseCustomerBalanceTransferCommand(command);
        return new CustomerStableTargetsV2(parsed.SourceCustomerStableSyncId, parsed.TargetCustomerStableSyncId);
    }

    /// <summary>
    /// True only when no card or addresses are supplied and every scalar field matches ordinally.
    /// For example, "Ann" and "ann" count as a change.
    /// </summary>
    private static bool HasNoEffectiveChange(CustomerState current, HybridEdgePosCustomerUpdateCommandV1 command)
    {
        return command.Card is null &&
               command.Addresses is null &&
               string.Equals(current.Name, command.Name, StringComparison.Ordinal) &&
               string.Equals(current.Phone, command.Phone, StringComparison.Ordinal) &&
               string.Equals(current.Email, command.Email, StringComparison.Ordinal) &&
               string.Equals(current.Address, command.Address, StringComparison.Ordinal) &&
               string.Equals(current.Notes, command.Notes, StringComparison.Ordinal) &&
               current.IsActive == command.IsActive;
    }

    /// <summary>Folds proven V2 entries above the exact signed customer snapshot.</summary>
    private static CustomerState FoldCustomer(
        CustomerState baseCustomer,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        string operationId)
    {
        // Folding starts from the signed snapshot and advances one revision per accepted entry.
        var current = baseCustomer;
        foreach (var entry in entries)
        {
            // Folding stops at this operation's own entry, so that entry and every entry after it
            // are left out of the result.
            if (string.Equals(entry.OperationId, operationId, StringComparison.Ordinal)) break;
            // Each entry must target this customer and step the running revision by exactly one.
            // For example, from base revision 4, the entries 4→5 and 5→6 fold, while a 5→7 entry
            // throws.
            if (!string.Equals(entry.AggregateType, "customer", StringComparison.Ordinal) ||
                !string.Equals(entry.AggregateId, baseCustomer.CustomerStableSyncId, StringComparison.Ordinal) ||
                entry.PreviousAggregateVersion != current.Revision ||
                entry.ResultingAggregateVersion != current.Revision + 1)
                throw new InvalidDataException("The customer overlay chain contains an unsupported entry.");
            // Entries of a payload kind other than contact or balance overlays throw rather than
            // being skipped.
            if (entry.PayloadKind == "pos-customer-contact-overlay-v1")
            {
                var payload = HybridEdgeCustomerUpdateOverlayPayloadV1.Parse(
                    entry.GetCanonicalPayloadJsonUtf8().AsSpan());
                // The parsed payload must agree with its envelope on operation id, customer id,
                // revision step and the result and command hashes. FixedSha makes those hash
                // comparisons.
                if (!string.Equals(payload.OperationId, entry.OperationId, StringComparison.Ordinal) ||
                    !string.Equals(payload.CustomerStableSyncId, current.CustomerStableSyncId, StringComparison.Ordinal) ||
                    payload.PreviousCustomerRevision != current.Revision ||
                    payload.ResultingCustomerRevision != entry.ResultingAggregateVersion ||
                    !FixedSha(payload.ResultSha256, entry.ResultSha256) ||
                    !FixedSha(payload.CommandSha256, entry.CommandSha256))
                    throw new InvalidDataException("The customer overlay chain is not revision-contiguous.");
                // Contact fields are replaced wholesale from the payload. Only the stable id is
                // carried over.
                current = new CustomerState(
                    current.CustomerStableSyncId,
                    payload.ResultingCustomerRevision,
                    payload.Name,
                    payload.Phone,
                    payload.Email,
                    payload.Address,
                    payload.Notes,
                    payload.IsActive);
            }
            else if (entry.PayloadKind == "pos-customer-balance-overlay-v1")
            {
                var payload = HybridEdgeCustomerBalanceOverlayPayloadV1.Parse(
                    entry.GetCanonicalPayloadJsonUtf8().AsSpan());
                if (!IsValidCustomerBalanceOverlay(payload, entry, current.CustomerStableSyncId, current.Revision))
                    throw new InvalidDataException("The customer balance overlay chain is invalid.");
                // A balance overlay only advances the revision and leaves every contact field
                // unchanged.
                current = current with { Revision = payload.ResultingCustomerRevision };
            }
            else throw new InvalidDataException("The customer overlay chain contains an unsupported entry.");
        }

        // With no entries, or when the first entry belongs to this operation, the base customer is
        // returned unchanged.
        return current;
    }
}
