/*
 * Checks a signed manual or cash payment-create command against its pinned bundle artifacts and
 * the caller's lease, order and cash-shift state, then runs the shared payment kernel on the
 * result. Execute resolves the command's registered descriptor and the exact artifact set.
 * ExecuteVerified parses the canonical payload, maps the bootstrap and floor bundles, and calls
 * MapAuthority to build the execution context and a hashed snapshot before
 * PosPaymentCreateKernel.Evaluate runs. The class holds no state, so each call works only on its
 * own inputs. Expected evidence failures reach the caller as InvalidDataException, and
 * cancellation passes through unchanged.
 */
using System.Collections.Immutable;
using System.Buffers;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>
/// Static entry point with no fields, so concurrent calls share nothing beyond what their own
/// inputs share.
/// </summary>
public static class PosPaymentManualRuntimeAdapter
{
    /// <summary>
    /// Validation runs in a fixed order: descriptor, then exact artifacts, then the verified run.
    /// Each stage relies on the previous one, so RequireExactArtifacts only ever sees a command
    /// whose descriptor is registered. A null Command is reported as incomplete evidence, not as a
    /// null argument.
    /// </summary>
    public static PosPaymentManualRuntimeEvaluation Execute(
        PosPaymentManualRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Cancellation is checked once before any hashing or parsing, and ExecuteVerified checks
        // it again between its stages.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            var command = request.Command
                ?? throw InvalidEvidence();
            // The registered descriptor found here is passed on so that the required bundle types
            // are resolved from the same registry entry that was identity-checked.
            var profile = RequirePaymentDescriptor(
                command,
                out var registered);
            var artifacts = RequireExactArtifacts(
                command,
                request.Artifacts,
                registered);
            // By this point every artifact's bytes hash to its pin and its pin equals the
            // command's pin at the same position. Later mappers can therefore pass pin digests in
            // place of recomputing them.
            return ExecuteVerified(
                command,
                profile,
                artifacts,
                request.Lease,
                request.ActiveLeaseId,
                request.ActiveFencingEpoch,
                request.CurrentOrderState,
                request.CurrentCashShiftState,
                cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so callers can tell an abort apart from bad
            // evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            // Exceptions already raised as InvalidDataException keep their own message and are not
            // wrapped a second time.
            throw;
        }
        catch (Exception failure) when (
            failure is ArgumentException
                or InvalidOperationException
                or JsonException
                or KeyNotFoundException
                or NotSupportedException
                or OverflowException
                or PosBootstrapKernelSnapshotMappingException
                or PosFloorOpenOrderSnapshotMappingException)
        {
            // Parser and mapper failures (a missing JSON property gives KeyNotFoundException, a
            // wrong JSON kind gives InvalidOperationException, a duplicate in SingleOrDefault
            // gives InvalidOperationException) all become one InvalidDataException that keeps the
            // original as its inner exception. Exception types not listed in the filter propagate
            // as they are.
            throw new InvalidDataException(
                "The manual payment kernel input could not be derived from exact verified Hybrid Edge evidence.",
                failure);
        }
    }

    /// <summary>
    /// Runs the parsing and mapping stages in order and returns the kernel result together with the
    /// context, snapshot and pinned policy and order records that produced it.
    /// </summary>
    private static PosPaymentManualRuntimeEvaluation ExecuteVerified(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateTransportProfile profile,
        ExactArtifacts artifacts,
        PosPaymentManualRuntimeLease lease,
        Guid activeLeaseId,
        long activeFencingEpoch,
        PosPaymentManualRuntimeOrderState? currentOrderState,
        PosPaymentManualRuntimeCashShiftState? currentCashShiftState,
        CancellationToken cancellationToken)
    {
        // Starts as an empty array so the finally block can zero it even if fetching the payload
        // throws.
        byte[] canonicalPayload = Array.Empty<byte>();
        try
        {
            // The payload is read again here, independently of the read in RequireExactArtifacts,
            // and this buffer is zeroed in the finally block whether or not parsing succeeds.
            canonicalPayload =
                transport.GetCanonicalPayloadJsonUtf8();
            var command = ParseCommand(
                transport,
                profile,
                canonicalPayload);
            cancellationToken.ThrowIfCancellationRequested();
            // Maps the bootstrap bundle, passing the pin's digest, which RequireExactArtifacts has
            // already matched against these bytes, together with the transport's business, user
            // scope and role version.
            var bootstrap =
                PosBootstrapKernelSnapshotMapper
                    .MapCanonicalPayloadWithTrustedDigest(
                        AsReadOnlyMemory(artifacts.Bootstrap),
                        artifacts.Bootstrap.Pin.PayloadSha256,
                        transport.BusinessId,
                        transport.UserScopeSha256,
                        transport.RoleVersion);
            cancellationToken.ThrowIfCancellationRequested();
            // Returns null when the floor bundle has no entry for the target order.
            // RequireSignedOrderPresence and ResolveCurrentOrder then decide whether that absence
            // is allowed.
            var floorOrder = MapOptionalFloorOrder(
                transport,
                command,
                artifacts.Floor);
            cancellationToken.ThrowIfCancellationRequested();
            var authority = MapAuthority(
                transport,
                profile,
                command,
                bootstrap,
                floorOrder,
                artifacts,
                lease,
                activeLeaseId,
                activeFencingEpoch,
                currentOrderState,
                currentCashShiftState);
            cancellationToken.ThrowIfCancellationRequested();
            // The kernel receives the context and snapshot built by MapAuthority, and the snapshot
            // already carries its own normalized hash.
            var result = PosPaymentCreateKernel.Evaluate(
                profile,
                authority.Context,
                command,
                authority.Snapshot);
            // Only an Accepted disposition is checked, and its command and result digests must be
            // 64 lowercase hex characters. Any other disposition is returned as the kernel
            // produced it.
            RequireValidAcceptedEvidence(result);
            return new PosPaymentManualRuntimeEvaluation(
                authority.Context,
                command,
                authority.Snapshot,
                result,
                authority.PinnedTender,
                authority.PinnedOrder);
        }
        finally
        {
            // Zeroes the canonical payload on every exit path, including exceptions from the
            // kernel.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }

    /// <summary>
    /// Builds the kernel context and the payment snapshot. It parses the policy and open-order
    /// bundles, checks that they come from one generation, pins the tender and the order, and then
    /// maps the lease, order, tender and cash state. It ends by hashing the snapshot. The order of
    /// steps matters: the lease snapshot must exist before the cash fence and cash state can be
    /// checked against it.
    /// </summary>
    private static RuntimeAuthority MapAuthority(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateTransportProfile profile,
        PosPaymentCreateCommand command,
        PosBootstrapKernelSnapshot bootstrap,
        PosOpenOrderSnapshot? floorOrder,
        ExactArtifacts artifacts,
        PosPaymentManualRuntimeLease lease,
        Guid activeLeaseId,
        long activeFencingEpoch,
        PosPaymentManualRuntimeOrderState? currentOrderState,
        PosPaymentManualRuntimeCashShiftState? currentCashShiftState)
    {
        var policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
            AsReadOnlyMemory(artifacts.Policy),
            transport.BusinessId,
            transport.UserScopeSha256,
            transport.RoleVersion);
        var openOrders =
            PosPaymentOpenOrdersPayloadV1Validator.ParseAndValidate(
                AsReadOnlyMemory(artifacts.OpenOrders),
                transport.BusinessId,
                transport.UserScopeSha256,
                transport.RoleVersion);
        // Policy and open orders must carry the same snapshot sync id and version, and each pin's
        // version string must equal its payload's version. This stops a tender from one generation
        // being paired with orders from another.
        RequireCoherentPaymentGeneration(
            policy,
            openOrders,
            artifacts.Policy.Pin,
            artifacts.OpenOrders.Pin);
        // Exactly one tender in the signed policy must carry the command's payment type id. Zero
        // matches or two matches throw with the given message.
        var pinnedTender = RequireSingle(
            policy.PaymentTypes,
            tender => string.Equals(
                tender.SyncId,
                command.PaymentTypeStableSyncId,
                StringComparison.Ordinal),
            "The signed payment policy does not contain exactly one target tender.");
        // Take(2) is enough to tell absent, unique and duplicated apart. A count of 2 is then
        // rejected by RequireSignedOrderPresence.
        var pinnedOrders = openOrders.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Compares whether the floor bundle and the payment open-orders bundle agree on the
        // order's presence, before any order data is used.
        RequireSignedOrderPresence(
            floorOrder is not null,
            pinnedOrders.Length,
            currentOrderState);
        var pinnedOrder = pinnedOrders.SingleOrDefault();
        // Coherence can only be checked when both signed sources contain the order. When only one
        // has it, presence skew was already vetted above.
        if (floorOrder is not null && pinnedOrder is not null)
        {
            RequireOrderCoherence(
                transport,
                floorOrder,
                pinnedOrder);
        }

        var context = new PosKernelExecutionContext(
            BusinessId: transport.BusinessId,
            BranchId: null,
            NodeId: transport.NodeId,
            DeviceId: transport.DeviceId,
            UserId: transport.UserId,
            EngineVersion: "pos-payment-create-kernel-v2",
            ContractVersion: "payment-created-v1",
            SnapshotVersion: "payment-create-snapshot-v1",
            OperationId: transport.OperationId,
            IdempotencyKey: transport.IdempotencyKey,
            CreatedAtUtc: transport.CreatedAtUtc,
            Policy: bootstrap.Policy,
            UserScopeSha256: null,
            RoleVersion: 0);
        // The lease is checked against the transport, the bootstrap and the active lease id and
        // epoch. Every failed predicate is reported together in one exception.
        var authorizationLease =
            MapLease(
                transport,
                bootstrap,
                lease,
                activeLeaseId,
                activeFencingEpoch);
        // A signed order source exists only when both bundles contain the order. MapOrder then
        // takes the floor view and stamps it with the open-orders payload digest.
        var orderSource = floorOrder is not null && pinnedOrder is not null
            ? MapOrder(
                floorOrder,
                pinnedOrder,
                artifacts.OpenOrders.Pin.PayloadSha256)
            : null;
        // Picks either the local current order or the signed one, then rebinds its SnapshotHash to
        // the open-orders digest. The kernel therefore always sees the signed generation's hash,
        // even for a locally held order.
        var order = BindCurrentOrderToSignedAuthority(
            ResolveCurrentOrder(transport, orderSource, currentOrderState),
            artifacts.OpenOrders.Pin.PayloadSha256);
        // The customer binding comes from the floor bundle's contact section. An unavailable
        // section or no matching contact gives null.
        var customerStableSyncId = ResolveSignedOrderCustomerStableSyncId(
            transport,
            command,
            artifacts.Floor);
        // The local current state's revenue center wins over the signed order's. The value is null
        // when neither source supplies one, and MapTender then skips the per-center override.
        var revenueCenterStableSyncId =
            currentOrderState?.RevenueCenterStableSyncId
            ?? pinnedOrder?.RevenueCenterStableSyncId;
        var tender = MapTender(
            profile,
            pinnedTender,
            revenueCenterStableSyncId,
            artifacts.Policy.Pin.PayloadSha256);
        // Only the cash profile needs a register fence, and it must have both the fence artifact
        // and a cash claim in the payload. For the manual profile the fence is null.
        var cashFence = profile.RequiresCashFence
            ? MapCashFence(
                command,
                authorizationLease,
                artifacts.CashFence
                    ?? throw new InvalidDataException(
                        "The cash payment command is missing its exact cash-register fence."))
            : null;
        // For cash, the signed shift snapshot, the fence and the current shift state must all be
        // present and agree. For a non-drawer tender, supplying any current cash-shift state is
        // itself an error, so stray drawer state cannot ride along with a manual payment.
        var cashState = profile.RequiresCashFence
            ? MapCashState(
                transport,
                command,
                authorizationLease,
                artifacts.CashShiftSnapshot
                    ?? throw new InvalidDataException(
                        "The cash payment command is missing its exact cash-shift snapshot."),
                cashFence!,
                currentCashShiftState
                    ?? throw new InvalidDataException(
                        "The current cash-shift state is unavailable."))
            : currentCashShiftState is null
                ? null
                : throw new InvalidDataException(
                    "A non-drawer payment cannot carry current cash-shift state.");
        // Only pins whose bundle type the profile needs enter the snapshot, keeping the command's
        // pin order. Pins for other bundle types do not take part in the snapshot hash.
        var pins = transport.BundlePins
            .Where(pin => profile.RequiredBundleTypes.Contains(
                pin.BundleType,
                StringComparer.Ordinal))
            .Select(MapPin)
            .ToImmutableArray();
        // SnapshotSha256 is left empty here because the hash is computed over this record. The
        // pinnedOrder! uses are reached only when currentOrderState is null. In that case
        // ResolveCurrentOrder has already thrown unless a signed order existed, and a signed order
        // implies pinnedOrder is not null.
        var snapshotWithoutHash = new PosPaymentCreateSnapshot(
            SnapshotSha256: string.Empty,
            BundlePins: pins,
            Order: order,
            PaymentType: tender,
            AuthorizationLease: authorizationLease,
            AuthorizationCloudBridgeDeviceId:
                authorizationLease.CloudBridgeDeviceId,
            AuthorizationBridgeTokenId:
                authorizationLease.BridgeTokenId,
            AuthorizationParentPrincipalLeaseId:
                authorizationLease.ParentPrincipalLeaseId,
            transport.PermissionLeaseId,
            EnvelopeAuthorizationFencingEpoch:
                transport.FencingEpoch,
            OrderRevenueCenterStableSyncId:
                revenueCenterStableSyncId,
            CustomerStableSyncId:
                customerStableSyncId,
            HasCustomerOrOpenAccountLedgerHistory:
                currentOrderState?.HasCustomerOrOpenAccountLedgerHistory
                ?? HasCustomerOrLedgerRisk(pinnedOrder!.Risk),
            IsCourierCollection:
                currentOrderState?.IsCourierCollection
                ?? pinnedOrder!.Risk.RequiresOnlineCourierSettlement,
            HasUnsupportedPaymentHistory:
                currentOrderState?
                    .HasUnsupportedPaymentHistory
                ?? HasUnsupportedHistory(pinnedOrder!.Risk),
            RequiresReceiptSideEffect:
                pinnedTender.RequiresReceiptSideEffect,
            CashState: cashState,
            OpenCashRegisterFence: cashFence,
            HasQualifiedItemReturnCollection:
                currentOrderState
                    ?.HasQualifiedItemReturnCollection == true,
            HasOnlyPaymentRefundHistory: false);
        // Fills in the hash with a non-destructive copy, so the hashed content and the returned
        // record differ only in SnapshotSha256.
        var snapshot = snapshotWithoutHash with
        {
            SnapshotSha256 =
                PosPaymentCreateKernel
                    .ComputeNormalizedSnapshotSha256(
                        snapshotWithoutHash),
        };
        return new RuntimeAuthority(
            context,
            snapshot,
            pinnedTender,
            pinnedOrder!);
    }

    /// <summary>
    /// Maps the command type to a transport profile, looks up its registered descriptor, and
    /// rejects any command whose descriptor is not that exact registered instance.
    /// </summary>
    private static PosPaymentCreateTransportProfile RequirePaymentDescriptor(
        HybridEdgeTypedPosCommandV2 command,
        out HybridEdgePosCommandDescriptorV2 registered)
    {
        // Only the two payment-create command types are accepted, and any other type throws before
        // a registry lookup is made.
        var profile = command.CommandType switch
        {
            "payment.manual-created" => PosPaymentCreateTransportProfile.Manual,
            "payment.cash-created" => PosPaymentCreateTransportProfile.Cash,
            _ => throw new InvalidDataException(
                "The command is not an active payment-create V2 contract."),
        };
        // The registry is queried with the profile's contract version and the kernel engine name,
        // so a command type registered under another version or engine fails here.
        registered = HybridEdgePosCommandRegistryV2.Require(
            command.CommandType,
            profile.CommandContractVersion,
            "pos-payment-create-kernel-v2");
        // ReferenceEquals requires the command to hold the registry's own descriptor object, not
        // an equal copy. The aggregate must be "order", the capability and the "CanTakePayments"
        // permission must match, and offline admission must be enabled.
        if (!ReferenceEquals(command.Descriptor, registered) ||
            !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredCapability,
                profile.Capability,
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredPermission,
                "CanTakePayments",
                StringComparison.Ordinal) ||
            !command.Descriptor.OfflineAdmissionEnabled)
        {
            throw new InvalidDataException(
                "The command is not the active payment-create V2 contract.");
        }
        return profile;
    }

    /// <summary>
    /// Returns the artifacts that match the command's pins one to one, ordered as the descriptor
    /// requires, each with bytes that hash to its pin.
    /// </summary>
    private static ExactArtifacts RequireExactArtifacts(
        HybridEdgeTypedPosCommandV2 command,
        ImmutableArray<PosPaymentManualRuntimeArtifact> artifacts,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // The required bundle types can depend on the payload, so the canonical bytes are read
        // here and zeroed as soon as the types are resolved.
        var canonical = command.GetCanonicalPayloadJsonUtf8();
        ImmutableArray<string> requiredTypes;
        try
        {
            requiredTypes = HybridEdgeTypedPosCommandV2
                .ResolveRequiredBundleTypes(descriptor, canonical);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(canonical);
        }
        // Rejects missing pins, count mismatches against the required types, null artifacts or
        // pins, and repeated bundle types. For example, with four required types, three artifacts
        // or two artifacts sharing one type both fail here.
        if (command.BundlePins.IsDefaultOrEmpty ||
            command.BundlePins.Length != requiredTypes.Length ||
            artifacts.IsDefaultOrEmpty ||
            artifacts.Length != requiredTypes.Length ||
            artifacts.Any(artifact => artifact is null || artifact.Pin is null) ||
            artifacts
                .Select(artifact => artifact.Pin.BundleType)
                .Distinct(StringComparer.Ordinal)
                .Count() != artifacts.Length)
        {
            throw new InvalidDataException(
                "The manual payment command does not contain its exact kernel bundle set.");
        }
        // Fills the array in required-type order. Index i must match the command's pin i, so a pin
        // list in a different order fails even if it holds the same pins.
        var orderedArtifacts =
            new PosPaymentManualRuntimeArtifact[requiredTypes.Length];
        for (var index = 0; index < orderedArtifacts.Length; index++)
        {
            var bundleType = requiredTypes[index];
            var matching = artifacts
                .Where(artifact => string.Equals(
                    artifact.Pin.BundleType,
                    bundleType,
                    StringComparison.Ordinal))
                .Take(2)
                .ToArray();
            // Equals compares the command's pin with the artifact's pin through the pin type's own
            // equality. ContentMatchesPin then rehashes the artifact bytes so a pin cannot be
            // paired with different content.
            if (matching.Length != 1 ||
                !Equals(command.BundlePins[index], matching[0].Pin) ||
                !ContentMatchesPin(matching[0]))
            {
                throw new InvalidDataException(
                    "A manual payment generation does not match its signed command pin.");
            }
            orderedArtifacts[index] = matching[0];
        }
        // Single throws when one of the four mandatory bundle types is absent, and Execute turns
        // that into InvalidDataException. The two cash bundles are optional here and become null
        // when absent.
        return new ExactArtifacts(
            Bootstrap: orderedArtifacts.Single(
                artifact => artifact.Pin.BundleType == "pos-bootstrap-v1"),
            Floor: orderedArtifacts.Single(
                artifact => artifact.Pin.BundleType == "pos-floor-v3"),
            Policy: orderedArtifacts.Single(
                artifact => artifact.Pin.BundleType == "pos-payment-policy-v1"),
            OpenOrders: orderedArtifacts.Single(
                artifact => artifact.Pin.BundleType == "pos-payment-open-orders-v1"),
            CashShiftSnapshot: orderedArtifacts.SingleOrDefault(
                artifact => artifact.Pin.BundleType == "pos-cash-shift-lifecycle-snapshot-v1"),
            CashFence: orderedArtifacts.SingleOrDefault(
                artifact => artifact.Pin.BundleType == "pos-cash-register-fence-v2"));
    }

    /// <summary>
    /// Builds the kernel command from the canonical JSON. It then requires the order id and version
    /// to equal the transport's aggregate binding, and requires printReceipt to be false.
    /// </summary>
    private static PosPaymentCreateCommand ParseCommand(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateTransportProfile profile,
        ReadOnlyMemory<byte> canonicalPayload)
    {
        using var document = JsonDocument.Parse(
            canonicalPayload,
            default(JsonDocumentOptions));
        var root = document.RootElement;
        // A cash profile needs a "cashClaim" object, and a missing property throws
        // KeyNotFoundException. Non-cash profiles never read it.
        var cashClaim = profile.RequiresCashFence
            ? ParseCashClaim(root.GetProperty("cashClaim"))
            : null;
        var valueLedgerKind =
            ParseValueLedgerKind(root);
        var valueLedgerCustomerStableSyncId =
            ParseValueLedgerCustomerStableSyncId(
                root,
                valueLedgerKind);
        // Cash payments and value-ledger claims exclude each other, so a cash command with any
        // ledger kind other than None is rejected.
        if (profile.RequiresCashFence &&
            valueLedgerKind != PosPaymentValueLedgerKind.None)
        {
            throw new InvalidDataException(
                "A cash payment cannot carry a value-ledger claim.");
        }
        // The payment id is taken from the transport's OperationId, and the lease id and fencing
        // epoch come from the transport, not from the payload.
        var command = new PosPaymentCreateCommand(
            OrderStableSyncId:
                root.GetProperty("orderSyncId").GetString()!,
            ExpectedOrderVersion:
                root.GetProperty("expectedOrderVersion").GetInt64(),
            PaymentStableSyncId:
                transport.OperationId,
            PaymentTypeStableSyncId:
                root.GetProperty("paymentTypeSyncId").GetString()!,
            Amount:
                root.GetProperty("amount").GetDecimal(),
            CurrencyCode:
                root.GetProperty("currencyCode").GetString()!,
            PermissionLeaseId:
                transport.PermissionLeaseId,
            AuthorizationFencingEpoch:
                transport.FencingEpoch,
            PaidItems:
                ParsePaidItems(root.GetProperty("paidItems")),
            PrintReceipt:
                root.GetProperty("printReceipt").GetBoolean(),
            CashRegisterClaim:
                cashClaim,
            ValueLedgerKind:
                valueLedgerKind,
            ValueLedgerCustomerStableSyncId:
                valueLedgerCustomerStableSyncId);
        // The payload's order id and expected version must equal the transport aggregate id and
        // version. A true printReceipt is always rejected on this path.
        if (!string.Equals(
                transport.AggregateId,
                command.OrderStableSyncId,
                StringComparison.Ordinal) ||
            transport.ExpectedAggregateVersion !=
                command.ExpectedOrderVersion ||
            command.PrintReceipt)
        {
            throw new InvalidDataException(
                "The payment payload does not match its closed aggregate binding.");
        }
        return command;
    }

    /// <summary>
    /// Reads the paid-items array into allocations in payload order. An empty array gives an empty
    /// list, and a non-array value throws.
    /// </summary>
    private static ImmutableArray<PosPaymentItemAllocation> ParsePaidItems(
        JsonElement paidItems)
    {
        if (paidItems.ValueKind != JsonValueKind.Array)
        {
            throw new InvalidDataException(
                "The payment item allocations payload is invalid.");
        }
        var builder = ImmutableArray.CreateBuilder<PosPaymentItemAllocation>();
        foreach (var item in paidItems.EnumerateArray())
        {
            builder.Add(new PosPaymentItemAllocation(
                OrderItemStableSyncId:
                    item.GetProperty("orderItemStableSyncId").GetString()!,
                ExpectedItemVersion:
                    item.GetProperty("expectedItemVersion").GetInt64(),
                Quantity:
                    item.GetProperty("quantity").GetDecimal()));
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Reads the five cash-claim fields. A missing property or a wrong JSON kind throws, and
    /// Execute wraps that error.
    /// </summary>
    private static PosCashRegisterClaim ParseCashClaim(
        JsonElement claim)
    {
        return new PosCashRegisterClaim(
            RegisterStableSyncId:
                claim.GetProperty("registerSyncId").GetString()!,
            CashShiftStableSyncId:
                claim.GetProperty("cashShiftSyncId").GetString()!,
            RegisterEpoch:
                claim.GetProperty("registerEpoch").GetInt64(),
            CashShiftVersion:
                claim.GetProperty("cashShiftVersion").GetInt64(),
            ExpectedClosingAmount:
                claim.GetProperty("expectedClosingAmount").GetDecimal());
    }

    /// <summary>
    /// A missing "valueLedger" means no ledger claim. If it is present, it must be an object whose
    /// string "kind" is one of the three known values. For example, {"kind":"coupon"} throws.
    /// </summary>
    private static PosPaymentValueLedgerKind ParseValueLedgerKind(
        JsonElement root)
    {
        if (!root.TryGetProperty("valueLedger", out var claim))
        {
            return PosPaymentValueLedgerKind.None;
        }
        if (claim.ValueKind != JsonValueKind.Object ||
            !claim.TryGetProperty("kind", out var kind) ||
            kind.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException(
                "The payment value-ledger claim kind is unsupported.");
        }
        return kind.GetString() switch
        {
            "gift-card" => PosPaymentValueLedgerKind.GiftCard,
            "store-credit" => PosPaymentValueLedgerKind.StoreCredit,
            "loyalty" => PosPaymentValueLedgerKind.Loyalty,
            _ => throw new InvalidDataException(
                "The payment value-ledger claim kind is unsupported."),
        };
    }

    /// <summary>
    /// Gift-card and absent claims carry no customer. Store credit reads "storeCreditSnapshot" and
    /// loyalty reads "loyaltySnapshot", each of which must name a customer.
    /// </summary>
    private static string? ParseValueLedgerCustomerStableSyncId(
        JsonElement root,
        PosPaymentValueLedgerKind kind)
    {
        return kind switch
        {
            PosPaymentValueLedgerKind.None or
            PosPaymentValueLedgerKind.GiftCard =>
                null,
            PosPaymentValueLedgerKind.StoreCredit =>
                ParseValueLedgerSnapshotCustomerStableSyncId(
                    root,
                    "storeCreditSnapshot"),
            PosPaymentValueLedgerKind.Loyalty =>
                ParseValueLedgerSnapshotCustomerStableSyncId(
                    root,
                    "loyaltySnapshot"),
            _ => throw new InvalidDataException(
                "The payment value-ledger claim kind is unsupported."),
        };
    }

    /// <summary>
    /// Walks valueLedger, then the named snapshot, then customerStableSyncId, and checks each
    /// level's JSON kind. A missing, empty or whitespace-only customer id throws.
    /// </summary>
    private static string ParseValueLedgerSnapshotCustomerStableSyncId(
        JsonElement root,
        string snapshotPropertyName)
    {
        if (!root.TryGetProperty(
                "valueLedger",
                out var claim) ||
            claim.ValueKind != JsonValueKind.Object ||
            !claim.TryGetProperty(
                snapshotPropertyName,
                out var snapshot) ||
            snapshot.ValueKind != JsonValueKind.Object ||
            !snapshot.TryGetProperty(
                "customerStableSyncId",
                out var customer) ||
            customer.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(customer.GetString()))
        {
            throw new InvalidDataException(
                "The payment value-ledger customer binding is invalid.");
        }
        return customer.GetString()!;
    }

    /// <summary>
    /// Every lease predicate is evaluated before any throw. The exception message is the
    /// comma-joined list of the predicate names that failed, for example "NodeId,RoleVersion". The
    /// result is the kernel's lease snapshot.
    /// </summary>
    private static PosPaymentAuthorizationLeaseSnapshot MapLease(
        HybridEdgeTypedPosCommandV2 command,
        PosBootstrapKernelSnapshot bootstrap,
        PosPaymentManualRuntimeLease lease,
        Guid activeLeaseId,
        long activeFencingEpoch)
    {
        ArgumentNullException.ThrowIfNull(lease);
        var descriptor = command.Descriptor;
        // Both ids must be canonical lowercase UUID-D strings. A malformed value throws at once,
        // before any predicate runs.
        var renewToken = ParseCanonicalId(
            command.PermissionLeaseId,
            nameof(command.PermissionLeaseId));
        var principalUserId = ParseCanonicalId(
            command.UserId,
            nameof(command.UserId));
        // Capacity equals the number of predicates, so the list never grows even if every check
        // fails.
        var mismatches = new List<string>(
            capacity: LeasePredicateNames.Count);
        // Local helper that records the name of each failed predicate without stopping, so all
        // mismatches are collected.
        void Check(bool matches, string predicateName)
        {
            if (!matches)
            {
                mismatches.Add(predicateName);
            }
        }

        Check(lease.LeaseId == renewToken, LeasePredicateNames.LeaseId);
        Check(
            lease.FencingEpoch == command.FencingEpoch,
            LeasePredicateNames.LeaseFencingEpoch);
        Check(
            activeLeaseId == renewToken,
            LeasePredicateNames.ActiveLeaseId);
        Check(
            activeFencingEpoch == command.FencingEpoch,
            LeasePredicateNames.ActiveFencingEpoch);
        Check(
            lease.BusinessId == command.BusinessId,
            LeasePredicateNames.BusinessId);
        Check(
            lease.BranchId is null,
            LeasePredicateNames.BranchIdNull);
        Check(
            lease.UserId == principalUserId,
            LeasePredicateNames.UserId);
        Check(
            lease.RoleVersion == command.RoleVersion,
            LeasePredicateNames.RoleVersion);
        Check(
            string.Equals(
                lease.NodeId,
                command.NodeId,
                StringComparison.Ordinal),
            LeasePredicateNames.NodeId);
        Check(
            string.Equals(
                lease.LocalDeviceId,
                command.DeviceId,
                StringComparison.Ordinal),
            LeasePredicateNames.LocalDeviceId);
        Check(
            FixedTimeEquals(
                lease.UserScopeSha256,
                command.UserScopeSha256),
            LeasePredicateNames.UserScopeSha256);
        Check(
            bootstrap.BusinessId == command.BusinessId,
            LeasePredicateNames.BootstrapBusinessId);
        Check(
            bootstrap.RoleVersion == command.RoleVersion,
            LeasePredicateNames.BootstrapRoleVersion);
        Check(
            FixedTimeEquals(
                bootstrap.UserScopeSha256,
                command.UserScopeSha256),
            LeasePredicateNames.BootstrapUserScopeSha256);
        Check(
            string.Equals(
                lease.ScopeKey,
                descriptor.OfflineLeaseScopeKey,
                StringComparison.Ordinal),
            LeasePredicateNames.ScopeKey);
        Check(
            string.Equals(
                lease.Capability,
                descriptor.RequiredCapability,
                StringComparison.Ordinal),
            LeasePredicateNames.Capability);
        Check(
            string.Equals(
                lease.Permission,
                descriptor.RequiredLeasePermission,
                StringComparison.Ordinal),
            LeasePredicateNames.Permission);
        Check(
            string.Equals(
                lease.CommandType,
                descriptor.CommandType,
                StringComparison.Ordinal),
            LeasePredicateNames.CommandType);
        Check(
            lease.CommandContractVersion ==
                descriptor.CommandContractVersion,
            LeasePredicateNames.CommandContractVersion);
        Check(
            string.Equals(
                lease.EngineVersion,
                descriptor.EngineVersion,
                StringComparison.Ordinal),
            LeasePredicateNames.EngineVersion);
        Check(
            lease.CloudBridgeDeviceId != Guid.Empty,
            LeasePredicateNames.CloudBridgeDeviceIdPresent);
        Check(
            lease.BridgeTokenId != Guid.Empty,
            LeasePredicateNames.BridgeTokenIdPresent);
        Check(
            lease.ParentPrincipalLeaseId != Guid.Empty,
            LeasePredicateNames.ParentPrincipalLeaseIdPresent);
        Check(
            IsStrictUtc(lease.IssuedAtUtc),
            LeasePredicateNames.IssuedAtUtcStrictUtc);
        Check(
            IsStrictUtc(lease.NotBeforeUtc),
            LeasePredicateNames.NotBeforeUtcStrictUtc);
        Check(
            IsStrictUtc(lease.ExpiresAtUtc),
            LeasePredicateNames.ExpiresAtUtcStrictUtc);
        Check(
            lease.IssuedAtUtc == lease.NotBeforeUtc,
            LeasePredicateNames.IssuedAtUtcEqualsNotBeforeUtc);
        Check(
            lease.ExpiresAtUtc > lease.NotBeforeUtc,
            LeasePredicateNames.ExpiresAtUtcAfterNotBeforeUtc);
        Check(
            lease.NotBeforeUtc <= command.CreatedAtUtc,
            LeasePredicateNames.CommandCreatedAtUtcAtOrAfterLeaseNotBeforeUtc);
        Check(
            lease.ExpiresAtUtc > command.CreatedAtUtc,
            LeasePredicateNames.CommandCreatedAtUtcBeforeLeaseExpiresAtUtc);
        Check(
            lease.ExpiresAtUtc - lease.IssuedAtUtc <=
                descriptor.MaximumLeaseLifetime,
            LeasePredicateNames.LeaseLifetimeWithinMaximum);
        Check(
            descriptor.MaximumLeaseLifetime ==
                PosPaymentCreateKernel.MaximumAuthorizationLeaseLifetime,
            LeasePredicateNames.MaximumLeaseLifetimeMatchesKernel);
        Check(
            IsLowercaseSha256(lease.TokenSha256),
            LeasePredicateNames.TokenSha256Canonical);
        Check(
            FixedTimeEquals(
                command.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(lease.UserId)),
            LeasePredicateNames.UserScopeSha256MatchesLeaseUserId);
        // Any recorded mismatch rejects the lease. The message names the predicates only, not the
        // values involved.
        if (mismatches.Count != 0)
        {
            throw new InvalidDataException(
                string.Join(
                    ',',
                    mismatches));
        }
        // Business owners pass without a grant. Others need the descriptor's permission among
        // their granted permissions, compared with exact case. The outcome is passed to the kernel
        // as IsRequiredPermissionVerified and does not throw here.
        var hasPermission = bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(
                descriptor.RequiredPermission,
                StringComparer.Ordinal);
        // The snapshot is built only from the lease, after every predicate has tied it to the
        // command. Its hash is the token digest, and the active fencing epoch becomes the minimum
        // valid epoch.
        return new PosPaymentAuthorizationLeaseSnapshot(
            SnapshotSha256: lease.TokenSha256,
            LeaseId: lease.LeaseId.ToString("D"),
            BusinessId: lease.BusinessId,
            BranchId: null,
            NodeId: lease.NodeId,
            LocalDeviceId: lease.LocalDeviceId,
            CloudBridgeDeviceId:
                lease.CloudBridgeDeviceId.ToString("D"),
            BridgeTokenId:
                lease.BridgeTokenId.ToString("D"),
            UserId:
                lease.UserId.ToString("D"),
            ParentPrincipalLeaseId:
                lease.ParentPrincipalLeaseId.ToString("D"),
            UserScopeSha256: lease.UserScopeSha256,
            RoleVersion: lease.RoleVersion,
            IsUserScopeVerified: true,
            IsRequiredPermissionVerified: hasPermission,
            RequiredUserPermission: descriptor.RequiredPermission,
            ScopeKey: lease.ScopeKey,
            Capability: lease.Capability,
            Permission: lease.Permission,
            CommandType: lease.CommandType,
            CommandContractVersion: lease.CommandContractVersion,
            EngineVersion: lease.EngineVersion,
            IsRevoked: false,
            FencingEpoch: lease.FencingEpoch,
            MinimumValidFencingEpoch: activeFencingEpoch,
            TokenSha256: lease.TokenSha256,
            IssuedAtUtc: lease.IssuedAtUtc,
            NotBeforeUtc: lease.NotBeforeUtc,
            ExpiresAtUtc: lease.ExpiresAtUtc);
    }

    /// <summary>
    /// Rejects a policy and open-orders pair that differ in sync id or version, or whose version is
    /// long.MaxValue. It also rejects the pair when either pin's version string does not match its
    /// payload's version.
    /// </summary>
    private static void RequireCoherentPaymentGeneration(
        PosPaymentPolicyPayloadV1 policy,
        PosPaymentOpenOrdersPayloadV1 openOrders,
        HybridEdgeCommandDispatchBundlePinV2 policyPin,
        HybridEdgeCommandDispatchBundlePinV2 openOrdersPin)
    {
        if (!string.Equals(
                policy.SnapshotSyncId,
                openOrders.SnapshotSyncId,
                StringComparison.Ordinal) ||
            policy.SnapshotVersion !=
                openOrders.SnapshotVersion ||
            policy.SnapshotVersion == long.MaxValue ||
            !PinVersionMatches(policyPin, policy.SnapshotVersion) ||
            !PinVersionMatches(
                openOrdersPin,
                openOrders.SnapshotVersion))
        {
            throw new InvalidDataException(
                "The payment policy and open-order authority are not the same signed snapshot generation.");
        }
    }

    /// <summary>
    /// Parses the pin's version with NumberStyles.None, which accepts decimal digits only. A sign,
    /// whitespace or separator makes the comparison false.
    /// </summary>
    private static bool PinVersionMatches(
        HybridEdgeCommandDispatchBundlePinV2 pin,
        long payloadVersion)
    {
        return long.TryParse(
                pin.SnapshotVersion,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out var pinned) &&
            pinned == payloadVersion;
    }

    /// <summary>
    /// Both signed views of the order must agree on identity, version, type, currency and every
    /// financial figure. The transport aggregate id must also be that order's id.
    /// </summary>
    private static void RequireOrderCoherence(
        HybridEdgeTypedPosCommandV2 transport,
        PosOpenOrderSnapshot floor,
        PosPaymentOpenOrderV1 payment)
    {
        if (!string.Equals(
                floor.OrderStableSyncId,
                payment.SyncId,
                StringComparison.Ordinal) ||
            floor.Version != payment.Version ||
            !string.Equals(
                transport.AggregateId,
                payment.SyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                floor.OrderType,
                payment.OrderType,
                StringComparison.Ordinal) ||
            !string.Equals(
                floor.CurrencyCode,
                payment.Financial.Currency,
                StringComparison.Ordinal) ||
            floor.FinalAmount != payment.Financial.FinalAmount ||
            floor.AmountPaid != payment.Financial.AmountPaid ||
            floor.AmountDue != payment.Financial.AmountDue ||
            floor.ChangeAmount != payment.Financial.ChangeAmount ||
            floor.IsPrePaid != payment.Financial.IsPrePaid)
        {
            throw new InvalidDataException(
                "The floor and payment authority disagree about the target order.");
        }
    }

    /// <summary>
    /// Parses the floor bundle and requires its order-details section to be available. It returns
    /// the mapped snapshot of the target order, or null when the section does not list it.
    /// </summary>
    private static PosOpenOrderSnapshot? MapOptionalFloorOrder(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateCommand command,
        PosPaymentManualRuntimeArtifact artifact)
    {
        var floor = PosFloorPayloadV3Validator.ParseAndValidate(
            AsReadOnlyMemory(artifact),
            transport.BusinessId,
            transport.UserScopeSha256,
            transport.RoleVersion);
        if (floor.OrderDetails.State !=
                PosBundleSectionStateV1.Available ||
            floor.OrderDetails.Data is null)
        {
            throw new InvalidDataException(
                "The signed floor-v3 order authority is unavailable.");
        }
        var matches = floor.OrderDetails.Data.OpenOrders
            .Where(order => string.Equals(
                order.SyncId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Two listings of the target order in the floor bundle are rejected, not resolved by
        // picking one.
        if (matches.Length > 1)
        {
            throw new InvalidDataException(
                "The signed floor-v3 authority repeats the target order.");
        }
        // On a match, the mapper parses the artifact again and extracts the target order, using
        // the pin digest as the snapshot digest.
        return matches.Length == 0
            ? null
            : PosFloorOpenOrderSnapshotMapper
                .MapCanonicalFloorV3PayloadWithTrustedDigest(
                    AsReadOnlyMemory(artifact),
                    artifact.Pin.PayloadSha256,
                    transport.BusinessId,
                    transport.UserScopeSha256,
                    transport.RoleVersion,
                    command.OrderStableSyncId);
    }

    /// <summary>
    /// Enforces the rules for where the order may appear across the two signed bundles and the
    /// caller's local state.
    /// </summary>
    private static void RequireSignedOrderPresence(
        bool hasFloorOrder,
        int matchingPaymentOrderCount,
        PosPaymentManualRuntimeOrderState? currentOrderState)
    {
        // Skew means one signed bundle has the order and the other does not. For example, the
        // floor bundle has it while the open-orders bundle has no matching entry.
        var presenceSkew =
            hasFloorOrder != (matchingPaymentOrderCount == 1);
        // Skew is allowed only for a locally created order whose state explicitly allows skew and
        // has no retained cloud-origin base. A retained cloud-origin base requires the order to be
        // absent from both bundles, not locally created and without the skew allowance.
        if (matchingPaymentOrderCount is < 0 or > 1 ||
            presenceSkew &&
                (currentOrderState is null ||
                    !currentOrderState.AllowsSignedOrderPresenceSkew ||
                    !currentOrderState.IsLocallyCreated ||
                    currentOrderState.HasVerifiedRetainedCloudOriginBase) ||
            currentOrderState is not null &&
                currentOrderState.HasVerifiedRetainedCloudOriginBase &&
                (hasFloorOrder ||
                    matchingPaymentOrderCount != 0 ||
                    currentOrderState.IsLocallyCreated ||
                    currentOrderState.AllowsSignedOrderPresenceSkew))
        {
            throw new InvalidDataException(
                "The signed floor and payment authority disagree about target-order presence.");
        }
    }

    /// <summary>
    /// Parses the floor bundle again and returns the customer sync id bound to the target order, or
    /// null when none is bound.
    /// </summary>
    private static string? ResolveSignedOrderCustomerStableSyncId(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateCommand command,
        PosPaymentManualRuntimeArtifact artifact)
    {
        var floor = PosFloorPayloadV3Validator.ParseAndValidate(
            AsReadOnlyMemory(artifact),
            transport.BusinessId,
            transport.UserScopeSha256,
            transport.RoleVersion);
        // An unavailable contacts section yields no customer instead of an error, unlike the
        // order-details section in MapOptionalFloorOrder.
        if (floor.CustomerContacts.State !=
                PosBundleSectionStateV1.Available ||
            floor.CustomerContacts.Data is null)
        {
            return null;
        }
        var matches = floor.CustomerContacts.Data.Items
            .Where(contact => string.Equals(
                contact.OrderSyncId,
                command.OrderStableSyncId,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        if (matches.Length > 1)
        {
            throw new InvalidDataException(
                "The signed floor-v3 authority repeats the target customer binding.");
        }
        return matches.Length == 1
            ? matches[0].CustomerSyncId
            : null;
    }

    /// <summary>
    /// Takes the floor view of the order, stamps it with the open-orders digest, and copies history
    /// from the payment view. For example, AmountPaid 0 with no completed operations gives
    /// HasPaymentHistory false.
    /// </summary>
    private static PosOpenOrderSnapshot MapOrder(
        PosOpenOrderSnapshot floor,
        PosPaymentOpenOrderV1 payment,
        string authoritySha256)
    {
        return floor with
        {
            SnapshotHash = authoritySha256,
            HasPaymentHistory =
                payment.Financial.AmountPaid > 0m ||
                payment.Risk.CompletedPaymentOperationIds.Length > 0,
            HasRefundHistory = payment.Risk.HasRefundHistory,
        };
    }

    /// <summary>
    /// Chooses the order the kernel evaluates. Without local state the signed base must exist. With
    /// local state, the local order is used only after it passes every consistency rule.
    /// </summary>
    private static PosOpenOrderSnapshot ResolveCurrentOrder(
        HybridEdgeTypedPosCommandV2 transport,
        PosOpenOrderSnapshot? signedBase,
        PosPaymentManualRuntimeOrderState? current)
    {
        // No local state leaves the signed base as the only source. If there is no signed base
        // either, the command is rejected.
        if (current is null)
        {
            return signedBase
                ?? throw new InvalidDataException(
                    "The target order has neither signed nor local current authority.");
        }
        var order = current.Order
            ?? throw new InvalidDataException(
                "The protected current payment-order state is incomplete.");
        var hadSignedBase = signedBase is not null;
        var hasVerifiedRetainedCloudOriginBase =
            current.HasVerifiedRetainedCloudOriginBase;
        // The local order must match the transport binding and have a version strictly between 0
        // and long.MaxValue, a 3-character currency and initialized items. Refund history is
        // allowed only for a qualified item-return collection that is partially refunded or
        // partially paid and still has an amount due. It must have exactly one origin (locally
        // created, a signed base, or a retained cloud base). When a signed base exists, the local
        // order must keep the base's id, type and currency, be at least its version, and not allow
        // skew.
        if (string.Equals(
                order.OrderStableSyncId,
                transport.AggregateId,
                StringComparison.Ordinal) &&
            order.Version == transport.ExpectedAggregateVersion &&
            order.Version > 0 &&
            order.Version < long.MaxValue &&
            order.CurrencyCode is { Length: 3 } &&
            !order.Items.IsDefault &&
            (!order.HasRefundHistory ||
                (current.HasQualifiedItemReturnCollection &&
                    (order.Status == "PartiallyRefunded" ||
                        order.Status == "PartiallyPaid") &&
                    order.AmountDue > 0m)) &&
            !(current.IsLocallyCreated && hadSignedBase) &&
            (current.IsLocallyCreated ||
                hadSignedBase ||
                hasVerifiedRetainedCloudOriginBase) &&
            !(hasVerifiedRetainedCloudOriginBase &&
                (current.IsLocallyCreated ||
                    current.AllowsSignedOrderPresenceSkew ||
                    hadSignedBase)) &&
            (signedBase is null ||
                !current.AllowsSignedOrderPresenceSkew &&
                    order.OrderStableSyncId ==
                        signedBase.OrderStableSyncId &&
                    order.OrderType ==
                        signedBase.OrderType &&
                    order.CurrencyCode ==
                        signedBase.CurrencyCode &&
                    order.Version >=
                        signedBase.Version))
        {
            return order;
        }
        throw new InvalidDataException(
            "The protected current payment-order state is invalid.");
    }

    /// <summary>
    /// Both hashes must be 64 lowercase hex characters. The order's hash is then replaced by the
    /// open-orders digest, so the snapshot always names the signed generation.
    /// </summary>
    internal static PosOpenOrderSnapshot BindCurrentOrderToSignedAuthority(
        PosOpenOrderSnapshot order,
        string signedOpenOrdersAuthoritySha256)
    {
        ArgumentNullException.ThrowIfNull(order);
        if (!IsLowercaseSha256(order.SnapshotHash) ||
            !IsLowercaseSha256(signedOpenOrdersAuthoritySha256))
        {
            throw new InvalidDataException(
                "The current payment-order authority binding is malformed.");
        }
        return order with
        {
            SnapshotHash = signedOpenOrdersAuthoritySha256,
        };
    }

    /// <summary>
    /// Converts a signed tender into the kernel policy snapshot. Category and collection mode come
    /// from closed string sets, and the drawer flag must agree with the transport profile. Limits
    /// and commission may be overridden for the order's revenue center.
    /// </summary>
    private static PosPaymentTypePolicySnapshot MapTender(
        PosPaymentCreateTransportProfile profile,
        PosPaymentPolicyTenderV1 tender,
        string? revenueCenterStableSyncId,
        string policySha256)
    {
        var category = tender.Category switch
        {
            "Cash" => PosPaymentTenderCategory.Cash,
            "CreditCard" => PosPaymentTenderCategory.CreditCard,
            "DebitCard" => PosPaymentTenderCategory.DebitCard,
            "Card" => PosPaymentTenderCategory.Card,
            "GiftCard" => PosPaymentTenderCategory.GiftCard,
            "Provider" => PosPaymentTenderCategory.Provider,
            "DigitalWallet" => PosPaymentTenderCategory.DigitalWallet,
            "Digital" => PosPaymentTenderCategory.Digital,
            "Voucher" => PosPaymentTenderCategory.Voucher,
            "CustomerAccount" => PosPaymentTenderCategory.CustomerAccount,
            "CustomerCredit" => PosPaymentTenderCategory.CustomerCredit,
            "Credit" => PosPaymentTenderCategory.Credit,
            "BankTransfer" => PosPaymentTenderCategory.BankTransfer,
            "Check" => PosPaymentTenderCategory.Check,
            "Other" => PosPaymentTenderCategory.Other,
            _ => throw new InvalidDataException(
                "The payment adapter rejects unsupported tender categories."),
        };
        var collectionMode = tender.CollectionMode switch
        {
            "online-only" => PosPaymentCollectionMode.OnlineOnly,
            "manual-external-record" => PosPaymentCollectionMode
                .ManualExternalRecord,
            "provider-integrated" => PosPaymentCollectionMode
                .ProviderIntegrated,
            _ => throw new InvalidDataException(
                "The payment adapter rejects unsupported collection modes."),
        };
        // A cash profile needs a drawer-affecting tender and a manual profile needs a non-drawer
        // tender, so the two can never be crossed.
        if (profile.RequiresCashFence !=
                tender.AffectsCashDrawer)
        {
            throw new InvalidDataException(
                "The payment transport profile does not match the signed drawer-impact flag.");
        }
        var restricted = string.Equals(
            tender.RevenueCenters.Mode,
            "restricted",
            StringComparison.Ordinal);
        // Allowed centers are sorted ordinally, so the snapshot and its hash do not depend on the
        // order in the signed policy.
        var eligibleRevenueCenters = tender.RevenueCenters
            .EligibleRevenueCenters
            .Select(item => item.RevenueCenterStableSyncId)
            .OrderBy(item => item, StringComparer.Ordinal)
            .ToImmutableArray();
        // With no revenue center there is no binding. With duplicate entries for one center,
        // SingleOrDefault throws and Execute wraps the error.
        var binding = revenueCenterStableSyncId is null
            ? null
            : tender.RevenueCenters.EligibleRevenueCenters
                .SingleOrDefault(item => string.Equals(
                    item.RevenueCenterStableSyncId,
                    revenueCenterStableSyncId,
                    StringComparison.Ordinal));
        // The minimum falls back from the center binding to the tender's own minimum and then to
        // 0.
        var minimiumAmount = binding?.EffectiveMinimumAmount
            ?? tender.MinimumAmount ?? 0m;
        // The maximum falls back from the binding to the tender and then to 1,000,000, and is
        // always capped at 1,000,000. For example, a tender maximum of 2,500,000 gives 1,000,000
        // and a binding maximum of 500 gives 500.
        var maximiumAmount = Math.Min(
            binding?.EffectiveMaximumAmount
                ?? tender.MaximumAmount
                ?? 1_000_000m,
            1_000_000m);
        return new PosPaymentTypePolicySnapshot(
            SnapshotSha256: policySha256,
            PaymentTypeStableSyncId: tender.SyncId,
            PaymentTypeName: tender.Name,
            IsActive: tender.IsActive,
            Category: category,
            CollectionMode: collectionMode,
            MinimumAmount: minimiumAmount,
            MaximumAmount: maximiumAmount,
            AllowsPartialPayment: tender.AllowPartialPayment,
            RequiresApproval: tender.RequiresApproval,
            CommissionRate: binding?.EffectiveCommissionRate
                ?? tender.CommissionRate,
            FixedCommissionAmount:
                tender.FixedCommissionAmount,
            PrintReceipt: tender.PrintReceipt,
            AffectsCashDrawer: tender.AffectsCashDrawer,
            restricted,
            AllowedRevenueCenterStableSyncIds: eligibleRevenueCenters,
            RequiredValueLedgerKind: PosPaymentValueLedgerPolicy.Resolve(
                tender.Code,
                tender.Name,
                category == PosPaymentTenderCategory.Voucher,
                collectionMode == PosPaymentCollectionMode.ManualExternalRecord));
    }

    /// <summary>
    /// Validates the cash-register fence bundle against the lease snapshot and the payload's cash
    /// claim, and maps it to the kernel's open-fence snapshot.
    /// </summary>
    private static PosOpenCashRegisterFenceSnapshot MapCashFence(
        PosPaymentCreateCommand command,
        PosPaymentAuthorizationLeaseSnapshot authorizationLease,
        PosPaymentManualRuntimeArtifact artifact)
    {
        var claim = command.CashRegisterClaim
            ?? throw new InvalidDataException(
                "The cash payment command is missing its cash-register claim.");
        var fence = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
            AsReadOnlyMemory(artifact),
            expectedBusinessId: authorizationLease.BusinessId,
            expectedNodeId: authorizationLease.NodeId,
            expectedLocalDeviceId: authorizationLease.LocalDeviceId,
            expectedCloudBridgeDeviceId: authorizationLease.CloudBridgeDeviceId,
            expectedBridgeTokenId: authorizationLease.BridgeTokenId,
            expectedUserId: authorizationLease.UserId,
            expectedUserScopeSha256: authorizationLease.UserScopeSha256,
            expectedRoleVersion: authorizationLease.RoleVersion,
            expectedAuthorizationLeaseId: authorizationLease.LeaseId,
            expectedAuthorizationFencingEpoch:
                authorizationLease.FencingEpoch,
            expectedRegisterSyncId:
                claim.RegisterStableSyncId,
            expectedRegisterEpoch:
                claim.RegisterEpoch);
        // Checks the fence's register, shift and epoch against the claim again after validation.
        // The shift id is compared only here, because the validator is not given it.
        if (!string.Equals(
                claim.RegisterStableSyncId,
                fence.RegisterSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                claim.CashShiftStableSyncId,
                fence.ShiftSyncId,
                StringComparison.Ordinal) ||
            claim.RegisterEpoch != fence.RegisterEpoch)
        {
            throw new InvalidDataException(
                "The cash payment claim does not match its exact cash-register fence.");
        }
        return new PosOpenCashRegisterFenceSnapshot(
            SnapshotSha256: artifact.Pin.PayloadSha256,
            BusinessId: fence.Scope.BusinessId,
            BranchId: null,
            NodeId: fence.Scope.NodeId,
            DeviceId: fence.Scope.LocalDeviceId,
            UserId: fence.Scope.UserId,
            AuthorizationLeaseId:
                fence.AuthorizationLeaseId,
            AuthorizationCloudBridgeDeviceId:
                fence.Scope.CloudBridgeDeviceId,
            AuthorizationBridgeTokenId:
                fence.Scope.BridgeTokenId,
            AuthorizationFencingEpoch:
                fence.AuthorizationFencingEpoch,
            RegisterStableSyncId:
                fence.RegisterSyncId,
            CashShiftStableSyncId:
                fence.ShiftSyncId,
            RegisterEpoch:
                fence.RegisterEpoch,
            CurrencyCode:
                fence.Currency,
            IsOpen:
                true,
            IssuedAtUtc:
                fence.NotBeforeUtc,
            ExpiresAtUtc:
                fence.ExpiresAtUtc);
    }

    /// <summary>
    /// Validates the signed cash-shift snapshot against the transport and lease. It then requires
    /// the caller's current shift state to agree with that snapshot, the fence and the payload
    /// claim, and returns the current state as the kernel's cash state.
    /// </summary>
    private static PosPaymentCreateCashStateSnapshot MapCashState(
        HybridEdgeTypedPosCommandV2 transport,
        PosPaymentCreateCommand command,
        PosPaymentAuthorizationLeaseSnapshot authorizationLease,
        PosPaymentManualRuntimeArtifact artifact,
        PosOpenCashRegisterFenceSnapshot fence,
        PosPaymentManualRuntimeCashShiftState current)
    {
        var snapshot = PosCashShiftLifecycleSnapshotPayloadV1Validator
            .ParseAndValidate(
                AsReadOnlyMemory(artifact),
                transport.BusinessId,
                transport.UserScopeSha256,
                transport.RoleVersion);
        var scope = snapshot.Scope;
        var active = snapshot.ActiveShift;
        var claim = command.CashRegisterClaim
            ?? throw new InvalidDataException(
                "The cash payment command is missing its cash-register claim.");
        // The signed scope must name the same business, node, device, bridge, user, user scope and
        // role version. The snapshot must not be expired at command time, must have exactly one
        // open active shift with untrusted cash history absent, and the register must be active.
        // The current state must point at that register, shift and epoch.
        var signedScopeMatches = scope.BusinessId == transport.BusinessId &&
            scope.BranchId is null &&
            string.Equals(
                scope.NodeId,
                transport.NodeId,
                StringComparison.Ordinal) &&
            string.Equals(
                scope.LocalDeviceId,
                transport.DeviceId,
                StringComparison.Ordinal) &&
            string.Equals(
                scope.CloudBridgeDeviceId,
                authorizationLease.CloudBridgeDeviceId,
                StringComparison.Ordinal) &&
            string.Equals(
                scope.BridgeTokenId,
                authorizationLease.BridgeTokenId,
                StringComparison.Ordinal) &&
            string.Equals(
                scope.UserId,
                transport.UserId,
                StringComparison.Ordinal) &&
            FixedTimeEquals(
                scope.UserScopeSha256,
                transport.UserScopeSha256) &&
            scope.RoleVersion == transport.RoleVersion &&
            PinVersionMatches(
                artifact.Pin,
                snapshot.SnapshotVersion) &&
            transport.CreatedAtUtc < snapshot.ExpiresAtUtc &&
            !snapshot.HasMultipleActiveShifts &&
            !snapshot.HasUntrustedCashMovementHistory &&
            snapshot.Register.IsActive &&
            active is not null &&
            active.IsOpen &&
            current.IsOpen &&
            string.Equals(
                snapshot.Register.RegisterStableSyncId,
                active.RegisterStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                snapshot.Register.CurrencyCode,
                active.CurrencyCode,
                StringComparison.Ordinal) &&
            string.Equals(
                current.RegisterStableSyncId,
                active.RegisterStableSyncId,
                StringComparison.Ordinal) &&
            string.Equals(
                current.CashShiftStableSyncId,
                active.CashShiftStableSyncId,
                StringComparison.Ordinal) &&
            current.RegisterEpoch ==
                snapshot.Register.RegisterEpoch;
        // The active! access is safe to evaluate because a false signedScopeMatches short-circuits
        // first. The current shift version may be ahead of the signed one; if it equals it, the
        // closing amount must match too. For example, signed version 4 and current version 5 pass,
        // while current version 3 fails. The current state must also equal the fence and the claim
        // field by field, and the command's currency.
        if (!signedScopeMatches ||
            current.CashShiftVersion < active!.Version ||
            current.CashShiftVersion <= 0 ||
            current.CashShiftVersion == long.MaxValue ||
            current.CashShiftVersion == active.Version &&
                current.ExpectedClosingAmount != active.ExpectedClosingAmount ||
            !string.Equals(
                current.CurrencyCode,
                active.CurrencyCode,
                StringComparison.Ordinal) ||
            !string.Equals(
                current.RegisterStableSyncId,
                fence.RegisterStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                current.CashShiftStableSyncId,
                fence.CashShiftStableSyncId,
                StringComparison.Ordinal) ||
            current.RegisterEpoch != fence.RegisterEpoch ||
            !string.Equals(
                current.RegisterStableSyncId,
                claim.RegisterStableSyncId,
                StringComparison.Ordinal) ||
            !string.Equals(
                current.CashShiftStableSyncId,
                claim.CashShiftStableSyncId,
                StringComparison.Ordinal) ||
            current.RegisterEpoch != claim.RegisterEpoch ||
            current.CashShiftVersion != claim.CashShiftVersion ||
            current.ExpectedClosingAmount !=
                claim.ExpectedClosingAmount ||
            !string.Equals(
                current.CurrencyCode,
                command.CurrencyCode,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The current cash-shift state does not match its exact signed authority.");
        }
        // The snapshot copies the current local values, which the checks above have made equal to
        // the claim.
        return new PosPaymentCreateCashStateSnapshot(
            RegisterStableSyncId:
                current.RegisterStableSyncId,
            CashShiftStableSyncId:
                current.CashShiftStableSyncId,
            RegisterEpoch:
                current.RegisterEpoch,
            CashShiftVersion:
                current.CashShiftVersion,
            ExpectedClosingAmount:
                current.ExpectedClosingAmount,
            CurrencyCode:
                current.CurrencyCode,
            IsOpen:
                current.IsOpen);
    }

    /// <summary>
    /// Copies a transport pin field by field into the kernel's pin snapshot.
    /// </summary>
    private static PosPaymentBundlePinSnapshot MapPin(
        HybridEdgeCommandDispatchBundlePinV2 pin)
    {
        return new PosPaymentBundlePinSnapshot(
            pin.BundleType,
            pin.BusinessId,
            pin.BranchId,
            pin.UserScopeSha256,
            pin.RoleVersion,
            pin.NodeId,
            pin.DeviceId,
            pin.GenerationId,
            pin.SnapshotVersion,
            pin.PayloadSha256);
    }

    /// <summary>
    /// Hashes the artifact bytes with SHA-256 and compares the lowercase hex digest with the pin in
    /// fixed time. Missing or empty bytes never match, and an uppercase pin digest cannot match
    /// either.
    /// </summary>
    private static bool ContentMatchesPin(
        PosPaymentManualRuntimeArtifact artifact)
    {
        if (artifact.Pin is null ||
            artifact.CanonicalPayloadUtf8.IsDefaultOrEmpty)
        {
            return false;
        }
        var digest = SHA256.HashData(artifact.CanonicalPayloadUtf8.AsSpan());
        try
        {
            return FixedTimeEquals(
                Convert.ToHexStringLower(digest),
                artifact.Pin.PayloadSha256);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(digest);
        }
    }

    /// <summary>
    /// Exposes the ImmutableArray's backing array as memory without copying. A default array has no
    /// backing array and gives empty memory.
    /// </summary>
    private static ReadOnlyMemory<byte> AsReadOnlyMemory(
        PosPaymentManualRuntimeArtifact artifact)
    {
        byte[]? backing =
            ImmutableCollectionsMarshal
                .AsArray(artifact.CanonicalPayloadUtf8);
        Memory<byte>? memory = backing is null
            ? null
            : new Memory<byte>(backing);
        return memory is { } value
            ? value
            : ReadOnlyMemory<byte>.Empty;
    }

    /// <summary>
    /// Rejects an Accepted result whose command or result digest is not lowercase SHA-256 hex.
    /// </summary>
    private static void RequireValidAcceptedEvidence(
        PosPaymentCreateResult result)
    {
        if (result.Disposition ==
                PosPaymentCreateDisposition.Accepted &&
            (!IsLowercaseSha256(result.CommandSha256) ||
                !IsLowercaseSha256(result.ResultSha256)))
        {
            throw new InvalidDataException(
                "The shared payment kernel returned malformed evidence.");
        }
    }

    /// <summary>
    /// Used when there is no local order state. Any ledger, open-account, customer-account or
    /// credit history counts as ledger risk.
    /// </summary>
    private static bool HasCustomerOrLedgerRisk(
        PosPaymentOpenOrderRiskStateV1 risk)
    {
        return risk.HasCustomerLedgerOrOpenAccountHistory ||
            risk.HasCustomerAccountPaymentHistory ||
            risk.HasCreditPaymentHistory;
    }

    /// <summary>
    /// Used when there is no local order state. Gift-card, provider, customer-account or credit
    /// history marks the order as having unsupported payment history.
    /// </summary>
    private static bool HasUnsupportedHistory(
        PosPaymentOpenOrderRiskStateV1 risk)
    {
        return risk.HasGiftCardPaymentHistory ||
            risk.HasProviderPaymentHistory ||
            risk.HasCustomerAccountPaymentHistory ||
            risk.HasCreditPaymentHistory;
    }

    /// <summary>
    /// Stops enumerating after a second match. Exactly one match is returned, and zero or more than
    /// one throws with the caller's message.
    /// </summary>
    private static T RequireSingle<T>(
        IEnumerable<T> source,
        Func<T, bool> predicate,
        string message)
    {
        var matches = source.Where(predicate).Take(2).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException(message);
        }
        return matches[0];
    }

    /// <summary>
    /// Accepts only lowercase hyphenated UUIDs other than the empty one. The round-trip check
    /// rejects uppercase input that TryParseExact would otherwise accept.
    /// </summary>
    private static Guid ParseCanonicalId(string value, string parameterName)
    {
        if (!Guid.TryParseExact(value, "D", out var id) ||
            id == Guid.Empty ||
            !string.Equals(
                id.ToString("D"),
                value,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                $"The {parameterName} identity is not canonical UUID-D.");
        }
        return id;
    }

    /// <summary>
    /// Accepts only non-default values with a zero offset. A time at +02:00 is rejected even when
    /// it names the same instant.
    /// </summary>
    private static bool IsStrictUtc(DateTimeOffset value)
    {
        return value != default && value.Offset == TimeSpan.Zero;
    }

    /// <summary>
    /// True only for exactly 64 characters drawn from 0-9 and a-f. Null, uppercase or shorter
    /// strings are false.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
    {
        return value is { Length: 64 } &&
            value.All(character =>
                character is >= 'a' and <= 'f' ||
                    character is >= '0' and <= '9');
    }

    /// <summary>
    /// Null inputs or different lengths return false at once. Equal-length strings are compared in
    /// constant time over their ASCII bytes, and the byte copies are zeroed afterwards.
    /// </summary>
    private static bool FixedTimeEquals(string? left, string? right)
    {
        if (left is null || right is null || left.Length != right.Length)
        {
            return false;
        }
        var leftBytes = System.Text.Encoding.ASCII.GetBytes(left);
        var rightBytes = System.Text.Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                leftBytes,
                rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Shared error for a request whose command is missing.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
    {
        return new InvalidDataException(
            "The manual payment runtime evidence is incomplete.");
    }

    /// <summary>
    /// Carries the mapped context and hashed snapshot, plus the signed tender and order records,
    /// back to ExecuteVerified for the evaluation result.
    /// </summary>
    private sealed record RuntimeAuthority(
        PosKernelExecutionContext Context,
        PosPaymentCreateSnapshot Snapshot,
        PosPaymentPolicyTenderV1 PinnedTender,
        PosPaymentOpenOrderV1 PinnedOrder);

    /// <summary>
    /// Holds one artifact per role, already verified against its pin. The cash-shift and fence
    /// entries are null for the manual profile.
    /// </summary>
    private sealed record ExactArtifacts(
        PosPaymentManualRuntimeArtifact Bootstrap,
        PosPaymentManualRuntimeArtifact Floor,
        PosPaymentManualRuntimeArtifact Policy,
        PosPaymentManualRuntimeArtifact OpenOrders,
        PosPaymentManualRuntimeArtifact? CashShiftSnapshot,
        PosPaymentManualRuntimeArtifact? CashFence);

    /// <summary>
    /// Names reported in the lease mismatch message, with one name per predicate checked in
    /// MapLease.
    /// </summary>
    private static class LeasePredicateNames
    {
        /// <summary>
        /// Count matches the 34 names below and is used only as the initial capacity of the
        /// mismatch list.
        /// </summary>
        internal const int Count = 34;
        internal const string LeaseId =
            "LeaseId";
        internal const string LeaseFencingEpoch =
            "LeaseFencingEpoch";
        internal const string ActiveLeaseId =
            "ActiveLeaseId";
        internal const string ActiveFencingEpoch =
            "ActiveFencingEpoch";
        internal const string BusinessId =
            "BusinessId";
        internal const string BranchIdNull =
            "BranchIdNull";
        internal const string UserId =
            "UserId";
        internal const string RoleVersion =
            "RoleVersion";
        internal const string NodeId =
            "NodeId";
        internal const string LocalDeviceId =
            "LocalDeviceId";
        internal const string UserScopeSha256 =
            "UserScopeSha256";
        internal const string BootstrapBusinessId =
            "BootstrapBusinessId";
        internal const string BootstrapRoleVersion =
            "BootstrapRoleVersion";
        internal const string BootstrapUserScopeSha256 =
            "BootstrapUserScopeSha256";
        internal const string ScopeKey =
            "ScopeKey";
        internal const string Capability =
            "Capability";
        internal const string Permission =
            "Permission";
        internal const string CommandType =
            "CommandType";
        internal const string CommandContractVersion =
            "CommandContractVersion";
        internal const string EngineVersion =
            "EngineVersion";
        internal const string CloudBridgeDeviceIdPresent =
            "CloudBridgeDeviceIdPresent";
        internal const string BridgeTokenIdPresent =
            "BridgeTokenIdPresent";
        internal const string ParentPrincipalLeaseIdPresent =
            "ParentPrincipalLeaseIdPresent";
        internal const string IssuedAtUtcStrictUtc =
            "IssuedAtUtcStrictUtc";
        internal const string NotBeforeUtcStrictUtc =
            "NotBeforeUtcStrictUtc";
        internal const string ExpiresAtUtcStrictUtc =
            "ExpiresAtUtcStrictUtc";
        internal const string IssuedAtUtcEqualsNotBeforeUtc =
            "IssuedAtUtcEqualsNotBeforeUtc";
        internal const string ExpiresAtUtcAfterNotBeforeUtc =
            "ExpiresAtUtcAfterNotBeforeUtc";
        internal const string CommandCreatedAtUtcAtOrAfterLeaseNotBeforeUtc =
            "CommandCreatedAtUtcAtOrAfterLeaseNotBeforeUtc";
        internal const string CommandCreatedAtUtcBeforeLeaseExpiresAtUtc =
            "CommandCreatedAtUtcBeforeLeaseExpiresAtUtc";
        internal const string LeaseLifetimeWithinMaximum =
            "LeaseLifetimeWithinMaximum";
        internal const string MaximumLeaseLifetimeMatchesKernel =
            "MaximumLeaseLifetimeMatchesKernel";
        internal const string TokenSha256Canonical =
            "TokenSha256Canonical";
        internal const string UserScopeSha256MatchesLeaseUserId =
            "UserScopeSha256MatchesLeaseUserId";
    }
}
