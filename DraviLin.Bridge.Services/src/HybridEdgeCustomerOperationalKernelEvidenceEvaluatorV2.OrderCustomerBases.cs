/*
 * Builds and checks the base state that customer-order and customer commands are evaluated
 * against, and throws InvalidDataException as soon as any binding, identity, version or duplicate
 * check fails. An order base comes from one of two sources. The first is a protected local create
 * root, read inside the caller's SQLite transaction through the _overlayStore field. The second is
 * the signed pos-floor-v3 bundle carried by the command's exact generations. Customer update and
 * balance commands instead get a prefix plan built from the signed pos-customer-read-v1 contacts,
 * falling back to an exact local customer create when the signed read lacks the contact. The
 * public-facing signed path checks the descriptor, the three generations and the bootstrap before
 * it resolves the floor.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Materialises and evaluates the native customer-order command family over one signed customer-order floor.
/// </summary>
internal sealed partial class HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Loads only the verified protected local order root selected by the caller without scanning replay history.
    /// </summary>
    private async Task<ProtectedLocalOrderBaseV2> CreateProtectedLocalOrderBaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        int businessId,
        string nodeId,
        string orderStableSyncId,
        IReadOnlyList<HybridEdgeAggregateOverlayEntryV2> entries,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Sorting by LocalSequence and then by OperationId with ordinal comparison gives ties a
        // fixed order, so ordered[0] is the same earliest entry on every run.
        var ordered = entries.OrderBy(static entry => entry.LocalSequence).ThenBy(static entry => entry.OperationId, StringComparer.Ordinal).ToArray();
        // Taking two roots is enough to tell "exactly one" from "more than one" without scanning
        // every entry.
        var roots = ordered.Where(IsProtectedLocalOrderCreateRoot).Take(2).ToArray();
        // The single root must also be the earliest entry. For example, if an update sorts ahead
        // of the create, or two create roots exist, the base is rejected rather than built from a
        // later point.
        if (roots.Length != 1 || ordered.Length == 0 || !string.Equals(ordered[0].OperationId, roots[0].OperationId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The protected local customer-order create root is unavailable.");
        }

        var root = roots[0];
        // The protected command is read through the same connection and transaction as the caller,
        // so it is matched against the same overlay state the entries came from.
        var protectedCommand = await _overlayStore.ReadExactReceiptPrintProtectedCommandInTransactionAsync(connection, transaction, root, cancellationToken).ConfigureAwait(false);
        var customerBase = CreateExactProtectedLocalOrderCustomerBase(protectedCommand, root, businessId, nodeId, orderStableSyncId);
        // The fourth flag is true only for a Delivery order with a positive amount due: 12.50 due
        // sets it, 0 due does not. The returned entries keep the sorted order but drop the root
        // itself, because the base order was already built from the root's snapshot.
        return new ProtectedLocalOrderBaseV2(
            new HybridEdgeCurrentOrderStateV1(
                customerBase.Order,
                null,
                false,
                string.Equals(customerBase.Order.OrderType, "Delivery", StringComparison.Ordinal)
                    && customerBase.Order.AmountDue > 0m,
                false,
                true,
                false,
                CustomerFinancialBase: customerBase.CustomerFinancialBase),
            customerBase.CustomerFinancialBase.CustomerStableSyncId,
            ordered.Where(entry => !string.Equals(entry.OperationId, customerBase.SourceOperationId, StringComparison.Ordinal)).ToArray());
    }

    internal static HybridEdgeExactProtectedLocalOrderCustomerBaseV1 CreateExactProtectedLocalOrderCustomerBase(
        HybridEdgeTypedPosCommandV2 protectedCommand,
        HybridEdgeAggregateOverlayEntryV2 root,
        int businessId,
        string nodeId,
        string orderStableSyncId)
    {
        ArgumentNullException.ThrowIfNull(protectedCommand);
        ArgumentNullException.ThrowIfNull(root);
        // Starting with an empty array lets the finally block run safely when a check throws
        // before the payload is read.
        var payloadJson = Array.Empty<byte>();
        try
        {

        // The overlay root and the protected command must agree with the caller and with each
        // other on business, node and order id. The command must also be an order.created at
        // expected version 0, which matches the 0→1 transition that
        // IsProtectedLocalOrderCreateRoot requires of the root.
        if (!IsProtectedLocalOrderCreateRoot(root)
            || root.BusinessId != businessId
            || !string.Equals(root.NodeId, nodeId, StringComparison.Ordinal)
            || !string.Equals(root.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || protectedCommand.CommandType != "order.created"
            || protectedCommand.BusinessId != businessId
            || !string.Equals(protectedCommand.NodeId, nodeId, StringComparison.Ordinal)
            || !string.Equals(protectedCommand.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(protectedCommand.AggregateId, orderStableSyncId, StringComparison.Ordinal)
            || protectedCommand.ExpectedAggregateVersion != 0L)
        {
            throw new InvalidDataException("The protected local customer-order create binding is invalid.");
        }

        // The canonical UTF-8 payload is kept in payloadJson so the finally block can zero it
        // after parsing.
        payloadJson = protectedCommand.GetCanonicalPayloadJsonUtf8();
        var payload = HybridEdgePosOrderCreatePayloadV2.Parse(payloadJson);
        if (!string.Equals(payload.OrderSyncId, orderStableSyncId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The protected local customer-order identity is invalid.");
        }

        // The order itself comes from the root's snapshot entry, not from the payload. Its version
        // must equal the root's resulting version, which the root predicate fixes at 1.
        var order = HybridEdgeLocalOperationalOrderReadService.ParseExactOrderSnapshotEntry(root);
        if (order.Version != root.ResultingAggregateVersion
            || !string.Equals(order.OrderStableSyncId, orderStableSyncId, StringComparison.Ordinal))
        {
            throw new InvalidDataException("The protected local customer-order base is invalid.");
        }

        // An order with no customer keeps a null customer id. Any other id is normalised before it
        // becomes part of the financial base.
        var customerStableSyncId = payload.Order.CustomerStableSyncId is null
            ? null
            : PosCustomerContactV1.NormalizeStableId(payload.Order.CustomerStableSyncId, nameof(payload.Order.CustomerStableSyncId));
        // A freshly created local order starts with no active account charge and an empty ordinal
        // set of settlement payment sources. Its display name is taken from the payload's
        // take-away name.
        var customerFinancialBase = new HybridEdgeCurrentOrderCustomerFinancialStateV1(
            order.OrderStableSyncId,
            order.Version,
            customerStableSyncId,
            false,
            ImmutableHashSet<string>.Empty.WithComparer(StringComparer.Ordinal),
            CustomerDisplayName: payload.Order.TakeAwayDisplayName);
        // The root's operation id is returned as the source operation, which
        // CreateProtectedLocalOrderBaseAsync uses to filter the root out of the remaining entries.
        return new HybridEdgeExactProtectedLocalOrderCustomerBaseV1(
            root.OperationId,
            order,
            customerFinancialBase,
            payload.Order.Notes,
            payload.Order.ScheduledForUtc);
        }
        finally
        {
            // Zeroing runs on success and on every throw. When validation fails before the payload
            // is read, it clears only the empty array.
            CryptographicOperations.ZeroMemory(payloadJson);
        }
    }

    /// <summary>
    /// An entry counts as a create root only if it is an order.created on the order aggregate,
    /// carries an open-order snapshot payload, and moves the version from 0 to 1.
    /// </summary>
    private static bool IsProtectedLocalOrderCreateRoot(HybridEdgeAggregateOverlayEntryV2 entry)
    {
        return string.Equals(entry.AggregateType, "order", StringComparison.Ordinal)
            && entry.CommandType == "order.created"
            && entry.PayloadKind == "pos-open-order-snapshot-v1"
            && entry.PreviousAggregateVersion == 0L
            && entry.ResultingAggregateVersion == 1L;
    }

    /// <summary>
    /// A null read, or a read for another order, returns false through short-circuiting before the
    /// version fence is evaluated. An invalid fence therefore throws only for a read of this same
    /// order.
    /// </summary>
    private static bool IsExactTargetedOrderRead(
        PosFloorTargetedOrderReadV1 targetedRead,
        HybridEdgeTypedPosCommandV2 command)
    {
        return targetedRead is not null
            && string.Equals(targetedRead.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
            && targetedRead.ExpectedOrderVersion == RequireOrderCustomerExpectedVersion(command);
    }

    private static OrderCustomerSignedBaseResolutionV2 CreateOrderCustomerSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        // The floor must be the generation at index 1. Its payload is validated against the
        // command's business, user scope hash and role version before any order data is used.
        var floor = RequireGeneration(command, exactGenerations, "pos-floor-v3", 1);
        var envelope = PosFloorPayloadV3Validator.ParseAndValidate(
            floor.CanonicalPayloadUtf8,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        var data = envelope.OrderDetails.Data
            ?? throw new InvalidDataException("The signed customer-order floor is unavailable.");
        // Open orders and the targeted order are searched together. An order listed both in
        // OpenOrders and as TargetedOrder yields two matches and is rejected as a duplicate. A
        // null TargetedOrder is skipped by the null test.
        var matchingOpenOrders = data.OpenOrders.Append(data.TargetedOrder)
            .Where(candidate => candidate is not null
                && string.Equals(candidate.SyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matchingOpenOrders.Length > 1)
        {
            throw new InvalidDataException("The signed customer-order floor has duplicate identities.");
        }

        var targetedRead = data.TargetedOrderRead;
        var sameOrderTargetedRead = IsExactTargetedOrderRead(targetedRead, command);
        if (matchingOpenOrders.Length == 0)
        {
            // An absent-open-order read is a valid signed absence, but the newly
            // selected targeted order may be only a local head or full snapshot.
            // The exact protected-local floor remains the only base in that case.
            return new OrderCustomerSignedBaseResolutionV2(null, sameOrderTargetedRead);
        }

        // When the signed targeted order is this command's order, the targeted read must also name
        // this order at exactly the command's expected version.
        if (data.TargetedOrder is not null
            && string.Equals(data.TargetedOrder.SyncId, command.AggregateId, StringComparison.Ordinal)
            && !sameOrderTargetedRead)
        {
            throw new InvalidDataException("The signed targeted customer-order detail is not bound to the command.");
        }

        var contactsPayload = envelope.CustomerContacts.Data
            ?? throw new InvalidDataException("The signed customer-order contact section is unavailable.");
        PosOpenOrderSnapshot order;
        try
        {
            // Mapping is tied to the floor pin's payload hash, and a mapping failure is rewrapped
            // as InvalidDataException so callers see a single failure type.
            order = PosFloorOpenOrderSnapshotMapper.MapTrustedOrder(matchingOpenOrders[0], floor.Pin.PayloadSha256);
        }
        catch (PosFloorOpenOrderSnapshotMappingException exception)
        {
            throw new InvalidDataException("The signed customer-order floor cannot be mapped.", exception);
        }

        var matchingContacts = contactsPayload.Items
            .Where(candidate => string.Equals(candidate.OrderSyncId, command.AggregateId, StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // The signed order may lag the command but not lead it. With an expected version of 5, a
        // signed version of 4 or 5 passes and 6 throws. More than one contact row for the order
        // also throws.
        if (matchingContacts.Length > 1 || order.Version > RequireOrderCustomerExpectedVersion(command))
        {
            throw new InvalidDataException("The signed customer-order base is outside the command fence.");
        }

        // Unless historical absence is being preserved, both active-charge facts must be present.
        // When it is preserved, nulls pass through to the financial base unchanged.
        if (!preserveHistoricalMissingActiveChargeFact)
        {
            if (matchingOpenOrders[0].HasActiveCustomerAccountCharge is null
                || matchingOpenOrders[0].CustomerAccountSettlementPaymentSourceOperationIds is null)
            {
                throw new InvalidDataException("The signed customer-order floor lacks its active-charge facts.");
            }
        }

        var customerFinancialBase = CreateVerifiedSignedOrderCustomerFinancialBase(
            order,
            matchingOpenOrders[0],
            contactsPayload);
        // The flags repeat the Delivery-with-amount-due rule of the local base. The sixth flag is
        // false here, where the protected local base sets it to true.
        return new OrderCustomerSignedBaseResolutionV2(new OrderCustomerBaseV2(
            new HybridEdgeCurrentOrderStateV1(
                order,
                null,
                false,
                string.Equals(order.OrderType, "Delivery", StringComparison.Ordinal)
                    && order.AmountDue > 0m,
                false,
                false,
                false,
                null,
                false,
                customerFinancialBase),
            customerFinancialBase.CustomerStableSyncId,
            customerFinancialBase.HasActiveCustomerAccountCharge,
            customerFinancialBase.CustomerAccountSettlementPaymentSourceOperationIds), sameOrderTargetedRead);
    }

    /// <summary>
    /// The descriptor is checked first, then bootstrap, floor and customer-read generations must
    /// sit at indices 0, 1 and 2, and the bootstrap is verified. Only then is the floor resolved. A
    /// null result means the signed floor holds no open order with this id.
    /// </summary>
    internal static HybridEdgeCurrentOrderStateV1? CreateVerifiedCurrentOrderCustomerSignedBase(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        bool preserveHistoricalMissingActiveChargeFact)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        RequireOrderCustomerDescriptor(command);
        var bootstrap = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
        RequireGeneration(command, exactGenerations, "pos-floor-v3", 1);
        RequireGeneration(command, exactGenerations, "pos-customer-read-v1", 2);
        VerifyBootstrap(command, bootstrap);
        return CreateOrderCustomerSignedBase(
            command,
            exactGenerations,
            preserveHistoricalMissingActiveChargeFact).Base?.OrderState;
    }

    internal static HybridEdgeCurrentOrderCustomerFinancialStateV1 CreateVerifiedSignedOrderCustomerFinancialBase(
        PosOpenOrderSnapshot order,
        PosFloorOpenOrderV2 source,
        PosFloorCustomerContactsV1 contacts)
    {
        ArgumentNullException.ThrowIfNull(order);
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(contacts);
        // The mapped snapshot and its signed source must describe the same order at the same
        // version, so facts from one version cannot be attached to another.
        if (!string.Equals(order.OrderStableSyncId, source.SyncId, StringComparison.Ordinal)
            || order.Version != source.Version)
        {
            throw new InvalidDataException("The signed customer-order fact is outside its order base.");
        }

        var matchingContacts = contacts.Items.Where(candidate =>
                string.Equals(candidate.OrderSyncId, order.OrderStableSyncId, StringComparison.Ordinal))
            .Take(2).ToArray();
        if (matchingContacts.Length > 1)
        {
            throw new InvalidDataException("The signed customer-order fact has duplicate contacts.");
        }

        // With no matching contact, both the customer id and the display name are null. Null
        // settlement ids stay null rather than becoming an empty set.
        var contact = matchingContacts.SingleOrDefault();
        var settlementSources = source.CustomerAccountSettlementPaymentSourceOperationIds?.ToImmutableHashSet(StringComparer.Ordinal);
        return new HybridEdgeCurrentOrderCustomerFinancialStateV1(
            order.OrderStableSyncId,
            order.Version,
            contact?.CustomerSyncId,
            source.HasActiveCustomerAccountCharge,
            settlementSources,
            false,
            contact?.DisplayName);
    }

    private static HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.CustomerCurrentPrefixPlanV2?
        CreateCurrentCustomerPrefixPlan(
            HybridEdgeTypedPosCommandV2 typed,
            HybridEdgeCommandJournalV2ExactGenerationSet generations,
            CustomerLocalCreateBasesV2? localCustomerBases)
    {
        ArgumentNullException.ThrowIfNull(typed);
        ArgumentNullException.ThrowIfNull(generations);
        // Commands other than the three customer commands get no prefix plan.
        if (typed.CommandType is not "customer.updated"
            and not "customer.balance-adjusted"
            and not "customer.balance-transferred")
        {
            return null;
        }

        // The command must carry exactly two bundle pins, and the second must be the customer
        // read, which is then required as generation 1.
        if (typed.BundlePins.Length != 2
            || typed.BundlePins[1].BundleType != "pos-customer-read-v1")
        {
            throw new InvalidDataException("The customer prefix bundle binding is invalid.");
        }

        var customers = RequireGeneration(typed, generations, "pos-customer-read-v1", 1);
        if (typed.CommandType == "customer.updated")
        {
            var command = ParseCustomerCommand(typed);
            // A signed contact is used when present. Otherwise the exact local create for that
            // customer is the base.
            var current = CreateCustomerContactBase(typed, customers, command.CustomerStableSyncId, command.ExpectedCustomerRevision, localCustomerBases?.For(command.CustomerStableSyncId));
            return new CustomerCurrentPrefixPlanV2(new CustomerCurrentPrefixV2(
                command.CustomerStableSyncId,
                command.ExpectedCustomerRevision,
                current.Revision), null);
        }

        // The customer payload is parsed once and shared by the balance-adjust and transfer
        // branches.
        var payload = ParseCustomerPayload(typed, customers);
        if (typed.CommandType == "customer.balance-adjusted")
        {
            var command = ParseCustomerBalanceCommand(typed);
            var current = CreateCustomerBalanceSnapshot(
                typed,
                customers,
                payload,
                command.CustomerStableSyncId,
                command.ExpectedCustomerRevision,
                localCustomerBases?.For(command.CustomerStableSyncId));
            // Each prefix records the customer id, the revision the command expects and the
            // revision found. Only a transfer fills the second prefix.
            return new CustomerCurrentPrefixPlanV2(new CustomerCurrentPrefixV2(
                command.CustomerStableSyncId,
                command.ExpectedCustomerRevision,
                current.CustomerRevision), null);
        }

        var transfer = ParseCustomerBalanceTransferCommand(typed);
        // A transfer builds independent snapshots for its source and target customers, each
        // checked against its own expected revision and its own local create.
        var source = CreateCustomerBalanceSnapshot(
            typed,
            customers,
            payload,
            transfer.SourceCustomerStableSyncId,
            transfer.SourceExpectedCustomerRevision,
            localCustomerBases?.For(transfer.SourceCustomerStableSyncId));
        var target = CreateCustomerBalanceSnapshot(
            typed,
            customers,
            payload,
            transfer.TargetCustomerStableSyncId,
            transfer.TargetExpectedCustomerRevision,
            localCustomerBases?.For(transfer.TargetCustomerStableSyncId));
        return new CustomerCurrentPrefixPlanV2(
            new CustomerCurrentPrefixV2(
                transfer.SourceCustomerStableSyncId,
                transfer.SourceExpectedCustomerRevision,
                source.CustomerRevision),
            new CustomerCurrentPrefixV2(
                transfer.TargetCustomerStableSyncId,
                transfer.TargetExpectedCustomerRevision,
                target.CustomerRevision));
    }

    private static bool IsOrderCustomerCommand(string commandType)
    {
        // These four types form the order-customer family whose descriptors
        // RequireOrderCustomerDescriptor checks.
        return commandType is "order.customer-bound"
            or "order.customer-rebound"
            or "order.customer-account-transferred"
            or "order.customer-account-transfer-reversed";
    }

    private static void RequireOrderCustomerDescriptor(HybridEdgeTypedPosCommandV2 typed)
    {
        // Each supported type is bound to its own kernel descriptor name, all on the order
        // aggregate with the same three bundle types in the same order. Any other type throws.
        if (typed.CommandType == "order.customer-account-transfer-reversed")
        {
            RequireDescriptor(typed, "order.customer-account-transfer-reversed", 1, "pos-order-customer-account-transfer-reversal-kernel-v1", "order", 3, "pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1");
            return;
        }

        if (typed.CommandType == "order.customer-account-transferred")
        {
            RequireDescriptor(typed, "order.customer-account-transferred", 1, "pos-order-customer-account-transfer-kernel-v1", "order", 3, "pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1");
            return;
        }

        if (typed.CommandType is not "order.customer-bound" and not "order.customer-rebound")
        {
            throw new InvalidDataException("The customer-order command type is unsupported.");
        }

        RequireDescriptor(typed, typed.CommandType, 1, "pos-order-customer-binding-kernel-v1", "order", 3, "pos-bootstrap-v1", "pos-floor-v3", "pos-customer-read-v1");
    }

    private static long RequireOrderCustomerExpectedVersion(HybridEdgeTypedPosCommandV2 command)
    {
        // A missing expected version becomes 0 and is rejected. For example, null and 0 throw, 3
        // returns 3, and long.MaxValue also throws. The aggregate type must be order.
        var expectedVersion = command.ExpectedAggregateVersion ?? 0L;
        if (expectedVersion <= 0L || expectedVersion == long.MaxValue || !string.Equals(command.AggregateType, "order", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The customer-order version fence is invalid.");
        }

        return expectedVersion;
    }

    private static PosCustomerContactV1 RequireSignedCustomerContact(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGeneration customers,
        string customerStableSyncId,
        long expectedCustomerRevision)
    {
        // SingleOrDefault throws if two signed contacts share the stable id.
        var contact = ParseCustomers(typed, customers).SingleOrDefault(candidate =>
            string.Equals(candidate.CustomerStableSyncId, customerStableSyncId, StringComparison.Ordinal));
        // The expected revision must be positive, the contact must exist with a positive Id and a
        // positive revision, and that revision may not exceed the expected one. For example,
        // expected 4 accepts signed revision 3 or 4 and rejects 5.
        if (expectedCustomerRevision <= 0L || contact?.Id is not > 0
            || contact.HybridEdgeRevision is not > 0L
            || contact.HybridEdgeRevision > expectedCustomerRevision)
        {
            throw new InvalidDataException("The signed customer contact has no usable revision fence.");
        }

        return contact;
    }

    private static CustomerState CreateCustomerContactBase(
        HybridEdgeTypedPosCommandV2 typed,
        HybridEdgeCommandJournalV2ExactGeneration customers,
        string customerStableSyncId,
        long expectedCustomerRevision,
        HybridEdgeLocalCustomerContactV1? localCreate)
    {
        // The signed read takes precedence. The local create is consulted only when no signed
        // contact has this stable id.
        var signed = ParseCustomers(typed, customers).SingleOrDefault(candidate => string.Equals(candidate.CustomerStableSyncId, customerStableSyncId, StringComparison.Ordinal));
        if (signed is not null)
        {
            return ToCustomerState(RequireSignedCustomerContact(typed, customers, customerStableSyncId, expectedCustomerRevision));
        }

        return CreateLocalCustomerState(typed, customerStableSyncId, expectedCustomerRevision, localCreate);
    }

    private static CustomerState CreateLocalCustomerState(
        HybridEdgeTypedPosCommandV2 typed,
        string customerStableSyncId,
        long expectedCustomerRevision,
        HybridEdgeLocalCustomerContactV1? localCreate)
    {
        // A local create is accepted only when its contact has a null Id and revision exactly 1,
        // and matches the command's business and the requested stable id. The expected revision
        // must be at least 1, so expected 3 with a local revision of 1 passes. Its create
        // dependency must also be exact.
        if (localCreate is not
            {
                Contact:
                {
                    Id: null,
                    HybridEdgeRevision: 1L,
                    BusinessId: var businessId
                } contact,
            } holder
            || businessId != typed.BusinessId
            || !string.Equals(contact.CustomerStableSyncId, customerStableSyncId, StringComparison.Ordinal)
            || expectedCustomerRevision < 1L
            || !HasExactLocalCreateDependency(holder.CreateDependency))
        {
            throw new InvalidDataException("The local customer-create base is not exact.");
        }

        return ToCustomerState(contact);
    }
}
