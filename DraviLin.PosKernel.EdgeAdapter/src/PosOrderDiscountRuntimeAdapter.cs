/*
 * Turns signature-verified dispatch evidence into the execution context and order snapshot that
 * the discount kernel evaluates, and rejects anything that does not line up exactly; the evidence
 * is a binding, three pinned bundle artifacts and a permission lease. Map is the shared pipeline:
 * it checks the descriptor, binding, artifacts and lease, reconciles the floor's open order with
 * the discount ledger, and hashes the evidence into a snapshot binding. ResolveSignedBase runs Map
 * in signed-base mode and adds an anchor and a base chain hash. The continuation methods later
 * rebuild the context and snapshot from that signed base plus a newer canonical ledger order,
 * without re-reading artifacts. Most validation failures surface as InvalidDataException.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Determinism;

namespace DraviLin.PosKernel.EdgeAdapter;

/// <summary>Maps already signature-verified Hybrid V2 dispatch artifacts to exact discount kernel inputs.</summary>
public static class PosOrderDiscountRuntimeAdapter
{
    /// <summary>
    /// Permission the registry descriptor must demand. Map also grants authority when the bootstrap
    /// snapshot lists this permission among its granted permissions, or when the user is the
    /// business owner.
    /// </summary>
    public const string RequiredPermission = "CanTakePayments";
    /// <summary>
    /// Result of Map: the kernel context, the kernel snapshot and the ledger order the snapshot was
    /// built from, which the evaluation results hand back to callers.
    /// </summary>
    private sealed record MappedRuntime(
        PosKernelExecutionContext Context,
        PosOrderDiscountSnapshot Snapshot,
        PosDiscountLedgerOrderV1 LedgerOrder);
    /// <summary>
    /// The three artifacts in the descriptor's required order; RequireExactArtifacts fills
    /// positions 0, 1 and 2 into Bootstrap, Floor and Ledger.
    /// </summary>
    private sealed record ExactArtifacts(
        PosOrderDiscountRuntimeArtifact Bootstrap,
        PosOrderDiscountRuntimeArtifact Floor,
        PosOrderDiscountRuntimeArtifact Ledger);
    /// <summary>
    /// A record so that CampaignsMatch can compare floor and ledger campaigns by value: id, amount
    /// and reversal flag must all agree.
    /// </summary>
    private sealed record CampaignEvidence(string CampaignStableSyncId, decimal Amount, bool IsReversed);

    /// <summary>
    /// Verifies the whole evidence set once and freezes it as a signed base. The continuation
    /// methods later check their input against this base's anchor and base chain hash.
    /// </summary>
    public static PosOrderDiscountSignedBaseRuntimeAuthority ResolveSignedBase(
        PosOrderDiscountSignedBaseRuntimeRequest request,
        CancellationToken cancellationToken,
        PosDiscountLedgerOrderV1? currentOrder = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Binding);
        // Any command type other than the applied one selects the reverse contract. This value
        // goes to Map as the kernel contract version. Map's expected command type is the binding's
        // own type, so RequireDescriptor's equality test passes and the registry lookup decides.
        var expectedCommandType = string.Equals(
            request.Binding.CommandType,
            "order.discount-applied",
            StringComparison.Ordinal)
            ? "pos-order-discount-apply-v1"
            : "pos-order-discount-reverse-v1";
        // Binding fields fill the command order id and version arguments, so RequireBinding's
        // cross-checks compare the binding with itself. signedBaseOnly selects a signed-base
        // snapshot binding and skips the command version check in RequireCoherentOrder. A non-null
        // currentOrder replaces the floor and ledger reconciliation.
        var mapped = Map(request.Binding, request.Artifacts, request.Lease,
            request.ActiveLeaseId, request.ActiveFencingEpoch, request.ActivePrincipalLeaseId,
            request.Binding.CommandType, request.Binding.AggregateId,
            request.Binding.ExpectedAggregateVersion,
            expectedCommandType, cancellationToken,
            signedBaseOnly: true, currentOrder, request.SignedWindowsAreEvidence);
        // The anchor is derived from the mapped context and snapshot, and the base chain hash
        // combines anchor and snapshot. At the base version, CreateContinuationContext accepts a
        // continuation only when its chain head equals this hash.
        var anchor = PosOrderDiscountPriorEvidenceReducer.CreateAnchor(
            mapped.Context, mapped.Snapshot);
        return new PosOrderDiscountSignedBaseRuntimeAuthority(
            mapped.Context, mapped.Snapshot, mapped.LedgerOrder, anchor,
            PosOrderDiscountPriorEvidenceReducer.ComputeBaseChainSha256(
                anchor, mapped.Snapshot));
    }

    /// <summary>
    /// Evaluates an apply command against a canonical ledger order layered on an earlier signed
    /// base, without re-verifying artifacts or lease. The signed base and the verified chain head
    /// carry that trust instead.
    /// </summary>
    public static PosOrderDiscountApplyRuntimeEvaluation ExecuteApplyContinuation(
        PosOrderDiscountApplyContinuationRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Snapshot identity comes from the anchor, while money fields and discount lists come from
        // the canonical order.
        var snapshot = CreateCanonicalContinuationSnapshot(
            request.SignedBase, request.CanonicalLedgerOrder);
        // The rebuilt snapshot always starts without a customer account charge; only this request
        // flag turns it on. CanonicalSnapshotMatchesSignedBase does not compare the flag, so
        // setting it does not stop reuse of the signed context at the base version.
        if (request.HasCustomerAccountCharge)
        {
            snapshot = snapshot with { HasCustomerAccountCharge = true };
        }
        // The command's order id and expected version must equal the snapshot's, or the context
        // step throws.
        var context = CreateContinuationContext(
            request.SignedBase, snapshot, request.VerifiedChainHeadSha256,
            "pos-order-discount-apply-v1", request.Command.OrderStableSyncId,
            request.Command.ExpectedOrderVersion, cancellationToken);
        var result = PosOrderDiscountKernel.EvaluateApply(
            context, request.Command, snapshot);
        // Only accepted results are checked for well-formed digests; rejected results are returned
        // as they are.
        RequireValidAcceptedEvidence(result);
        return new PosOrderDiscountApplyRuntimeEvaluation(
            context, request.Command, snapshot, result, request.CanonicalLedgerOrder);
    }

    /// <summary>
    /// Mirror of ExecuteApplyContinuation with the reverse contract version and kernel entry point;
    /// the same version and chain-head rules apply.
    /// </summary>
    public static PosOrderDiscountReverseRuntimeEvaluation ExecuteReverseContinuation(
        PosOrderDiscountReverseContinuationRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        var snapshot = CreateCanonicalContinuationSnapshot(
            request.SignedBase, request.CanonicalLedgerOrder);
        if (request.HasCustomerAccountCharge)
        {
            snapshot = snapshot with { HasCustomerAccountCharge = true };
        }
        var context = CreateContinuationContext(
            request.SignedBase, snapshot, request.VerifiedChainHeadSha256,
            "pos-order-discount-reverse-v1", request.Command.OrderStableSyncId,
            request.Command.ExpectedOrderVersion, cancellationToken);
        var result = PosOrderDiscountKernel.EvaluateReverse(
            context, request.Command, snapshot);
        RequireValidAcceptedEvidence(result);
        return new PosOrderDiscountReverseRuntimeEvaluation(
            context, request.Command, snapshot, result,
            request.CanonicalLedgerOrder);
    }

    /// <summary>
    /// Binding for a signed base built from a caller-supplied current order. It wraps the
    /// signed-artifact binding and adds the SHA-256 of the order's canonical serialization, so any
    /// change to the order's contents yields a different binding, not only a version change.
    /// </summary>
    private static string ComputeCurrentOrderSnapshotBinding(
        PosOrderDiscountRuntimeBinding binding,
        ExactArtifacts exact,
        PosBootstrapKernelSnapshot bootstrap,
        PosDiscountLedgerOrderV1 order)
    {
        var canonicalPayload = HybridEdgeCurrentDiscountOrderV1.Serialize(order);
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            kind = "pos-order-discount-protected-current-order-v1",
            signedBase = ComputeSignedBaseSnapshotBinding(
                binding, exact, bootstrap, order),
            orderSha256 = Convert.ToHexStringLower(SHA256.HashData(canonicalPayload))
        })).Sha256Hex;
    }

    /// <summary>
    /// Hashes the identity scope, local node and device, engine and bootstrap policy, the order id
    /// and version, and the three artifact pins in bootstrap, floor, ledger order. Unlike
    /// ComputeSnapshotBinding it includes nothing from the lease, so the result depends only on
    /// signed artifacts and the order.
    /// </summary>
    private static string ComputeSignedBaseSnapshotBinding(
        PosOrderDiscountRuntimeBinding binding,
        ExactArtifacts exact,
        PosBootstrapKernelSnapshot bootstrap,
        PosDiscountLedgerOrderV1 ledgerOrder)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            kind = "pos-order-discount-signed-artifact-authority-v1",
            scope = new
            {
                businessId = binding.BusinessId,
                branchId = binding.BranchId,
                userId = binding.UserId,
                userScopeSha256 = binding.UserScopeSha256,
                roleVersion = binding.RoleVersion
            },
            local = new
            {
                nodeId = binding.NodeId,
                deviceId = binding.DeviceId,
                engineVersion = "pos-kernel-v11",
                policy = bootstrap.Policy
            },
            order = new
            {
                syncId = ledgerOrder.OrderStableSyncId,
                orderVersion = ledgerOrder.Version
            },
            artifacts = new[]
            {
                exact.Bootstrap.Pin,
                exact.Floor.Pin,
                exact.Ledger.Pin
            }.Select(pin => new
            {
                type = pin.BundleType,
                businessId = pin.BusinessId,
                branchId = pin.BranchId,
                userScopeSha256 = pin.UserScopeSha256,
                roleVersion = pin.RoleVersion,
                nodeId = pin.NodeId,
                deviceId = pin.DeviceId,
                generationId = pin.GenerationId,
                snapshotVersion = pin.SnapshotVersion,
                payloadSha256 = pin.PayloadSha256
            })
        })).Sha256Hex;
    }

    /// <summary>
    /// Rebuilds a kernel snapshot for a continuation: identity from the anchor, order state from
    /// the canonical ledger order, authority from the signed base snapshot. It throws when the
    /// order has a non-positive version, a different order id from the signed base, or a currency
    /// other than the anchor policy's.
    /// </summary>
    private static PosOrderDiscountSnapshot CreateCanonicalContinuationSnapshot(
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        PosDiscountLedgerOrderV1 canonical)
    {
        ArgumentNullException.ThrowIfNull(signedBase);
        ArgumentNullException.ThrowIfNull(canonical);
        // A signed base without an anchor cannot be continued.
        var anchor = signedBase.Anchor ?? throw InvalidEvidence();
        if (canonical.Version <= 0
            || !string.Equals(canonical.OrderStableSyncId,
                signedBase.Snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(canonical.Currency, anchor.Policy.CurrencyCode,
                StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }
        return new PosOrderDiscountSnapshot(
            anchor.TrustedArtifactSha256,
            anchor.BusinessId,
            anchor.BranchId,
            anchor.UserId,
            anchor.UserScopeSha256,
            anchor.RoleVersion,
            canonical.OrderStableSyncId,
            canonical.Version,
            canonical.Status,
            canonical.Currency,
            canonical.TotalAmount,
            canonical.ManualDiscountAmount,
            canonical.CampaignDiscountAmount,
            canonical.TaxAmount,
            canonical.FinalAmount,
            canonical.TenderPaidTotal,
            canonical.AmountDue,
            canonical.ChangeAmount,
            signedBase.Snapshot.Authority,
            canonical.ManualDiscounts.Select(MapManualDiscount).ToImmutableArray(),
            canonical.CampaignDiscounts.Select(MapCampaignDiscount).ToImmutableArray(),
            HasCustomerAccountCharge: false,
            TaxLines: MapTaxLines(canonical));
    }

    /// <summary>
    /// Chooses between reusing the signed base context and deriving a new one. Example: with a
    /// signed base at version 7, a version 7 snapshot must carry the base chain hash as head and
    /// match the signed snapshot, and gets the signed context back. At version 8 the head must
    /// differ from the base hash and a new snapshot version is computed. Version 6 throws.
    /// </summary>
    private static PosKernelExecutionContext CreateContinuationContext(
        PosOrderDiscountSignedBaseRuntimeAuthority signedBase,
        PosOrderDiscountSnapshot snapshot,
        string chainHead,
        string kernelContractVersion,
        string commandOrderId,
        long commandExpectedVersion,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any validation work.
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(signedBase);
        ArgumentNullException.ThrowIfNull(snapshot);
        // The snapshot may only move forward from the signed base. The command must target exactly
        // the snapshot's order and version, and the snapshot must carry the anchor's trusted
        // artifact hash.
        if (signedBase.Anchor is null
            || signedBase.Snapshot is null
            || snapshot.Version < signedBase.Snapshot.Version
            || commandExpectedVersion != snapshot.Version
            || !string.Equals(commandOrderId, snapshot.OrderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(signedBase.Anchor.TrustedArtifactSha256,
                snapshot.TrustedArtifactSha256, StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }

        // Computed once and used in both branches: it is required at the base version and
        // forbidden above it.
        var hasSignedBaseChainHead = FixedTimeEquals(
            chainHead, signedBase.BaseChainSha256);
        // At the signed base's own version nothing may have changed, so the original context is
        // reused, including its snapshot binding.
        if (snapshot.Version == signedBase.Snapshot.Version)
        {
            if (!hasSignedBaseChainHead
                || !CanonicalSnapshotMatchesSignedBase(snapshot, signedBase.Snapshot)
                || !string.Equals(signedBase.Context.ContractVersion,
                    kernelContractVersion, StringComparison.Ordinal))
            {
                throw InvalidEvidence();
            }
            return signedBase.Context;
        }

        // Reject stale retained evidence. A reduced slice cannot be laundered through another head.
        if (hasSignedBaseChainHead)
        {
            throw InvalidEvidence();
        }
        // The reducer derives the new snapshot version from the anchor, snapshot and chain head,
        // so a different head or snapshot gives a different value.
        var snapshotVersion = PosOrderDiscountPriorEvidenceReducer.ComputeContinuationSnapshotVersion(
            signedBase.Anchor, snapshot, chainHead);

        // Identity, engine, policy and scope come from the anchor. Operation id, idempotency key
        // and creation time stay those of the signed base context; only the contract version and
        // snapshot version are new.
        return new PosKernelExecutionContext(
            signedBase.Anchor.BusinessId,
            signedBase.Anchor.BranchId,
            signedBase.Anchor.NodeId,
            signedBase.Anchor.DeviceId,
            signedBase.Anchor.UserId,
            signedBase.Anchor.EngineVersion,
            kernelContractVersion,
            snapshotVersion,
            signedBase.Context.OperationId,
            signedBase.Context.IdempotencyKey,
            signedBase.Context.CreatedAtUtc,
            signedBase.Anchor.Policy,
            signedBase.Anchor.UserScopeSha256,
            signedBase.Anchor.RoleVersion);
    }

    /// <summary>
    /// Compares identity, every money total, authority and both discount lists in order, field by
    /// field. Tax lines and the customer account charge flag are not compared.
    /// </summary>
    private static bool CanonicalSnapshotMatchesSignedBase(
        PosOrderDiscountSnapshot canonical,
        PosOrderDiscountSnapshot signed)
    {
        return string.Equals(canonical.TrustedArtifactSha256,
                   signed.TrustedArtifactSha256, StringComparison.Ordinal)
               && canonical.BusinessId == signed.BusinessId
               && string.Equals(canonical.BranchId, signed.BranchId, StringComparison.Ordinal)
               && string.Equals(canonical.UserId, signed.UserId, StringComparison.Ordinal)
               && string.Equals(canonical.UserScopeSha256, signed.UserScopeSha256, StringComparison.Ordinal)
               && canonical.RoleVersion == signed.RoleVersion
               && string.Equals(canonical.OrderStableSyncId, signed.OrderStableSyncId,
                   StringComparison.Ordinal)
               && canonical.Version == signed.Version
               && string.Equals(canonical.Status, signed.Status, StringComparison.Ordinal)
               && string.Equals(canonical.CurrencyCode, signed.CurrencyCode, StringComparison.Ordinal)
               && canonical.TotalAmount == signed.TotalAmount
               && canonical.ManualDiscountAmount == signed.ManualDiscountAmount
               && canonical.CampaignDiscountAmount == signed.CampaignDiscountAmount
               && canonical.TaxAmount == signed.TaxAmount
               && canonical.FinalAmount == signed.FinalAmount
               && canonical.TenderPaidTotal == signed.TenderPaidTotal
               && canonical.AmountDue == signed.AmountDue
               && canonical.ChangeAmount == signed.ChangeAmount
               && object.Equals(canonical.Authority, signed.Authority)
               && canonical.ManualDiscounts.SequenceEqual(signed.ManualDiscounts)
               && canonical.CampaignDiscounts.SequenceEqual(signed.CampaignDiscounts);
    }

    /// <summary>
    /// Returns null, not an empty array, when the order has no tax lines. Each mapped line keeps
    /// only its total amount and percentage.
    /// </summary>
    public static ImmutableArray<PosOrderTaxLine>? MapTaxLines(PosDiscountLedgerOrderV1 order)
        => order.TaxLines?.Select(line => new PosOrderTaxLine(line.TotalAmount, line.TaxPercentage)).ToImmutableArray();

    /// <summary>
    /// Full path: verifies the evidence, maps it and evaluates an apply command. With
    /// signedBaseOnly false, the snapshot binding includes the lease, so the result is tied to the
    /// dispatching lease and fencing epoch.
    /// </summary>
    public static PosOrderDiscountApplyRuntimeEvaluation ExecuteApply(
        PosOrderDiscountApplyRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Command);
        // The command type is fixed to the applied event. RequireBinding checks the command's
        // order id and expected version against the binding.
        var mapped = Map(request.Binding, request.Artifacts, request.Lease, request.ActiveLeaseId, request.ActiveFencingEpoch, request.ActivePrincipalLeaseId,
            "order.discount-applied", request.Command.OrderStableSyncId, request.Command.ExpectedOrderVersion,
            "pos-order-discount-apply-v1", cancellationToken,
            signedWindowsAreEvidence: request.SignedWindowsAreEvidence);
        var result = PosOrderDiscountKernel.EvaluateApply(mapped.Context, request.Command, mapped.Snapshot);
        RequireValidAcceptedEvidence(result);
        return new PosOrderDiscountApplyRuntimeEvaluation(mapped.Context, request.Command,
            mapped.Snapshot, result, mapped.LedgerOrder);
    }

    /// <summary>
    /// Same as ExecuteApply, with the reversed command type, the reverse contract version and the
    /// reverse kernel entry point.
    /// </summary>
    public static PosOrderDiscountReverseRuntimeEvaluation ExecuteReverse(
        PosOrderDiscountReverseRuntimeRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(request.Command);
        var mapped = Map(request.Binding, request.Artifacts, request.Lease, request.ActiveLeaseId, request.ActiveFencingEpoch, request.ActivePrincipalLeaseId,
            "order.discount-reversed", request.Command.OrderStableSyncId,
            request.Command.ExpectedOrderVersion,
            "pos-order-discount-reverse-v1", cancellationToken,
            signedWindowsAreEvidence: request.SignedWindowsAreEvidence);
        var result = PosOrderDiscountKernel.EvaluateReverse(mapped.Context, request.Command, mapped.Snapshot);
        RequireValidAcceptedEvidence(result);
        return new PosOrderDiscountReverseRuntimeEvaluation(mapped.Context, request.Command,
            mapped.Snapshot, result, mapped.LedgerOrder);
    }

    /// <summary>
    /// Shared mapping pipeline. Descriptor, binding and artifact checks come first because later
    /// parsing relies on three selected, verified artifacts. The lease is checked only after the
    /// order is resolved, and the snapshot binding then picks one of three hashes. The listed
    /// parsing and argument exceptions are rewrapped as InvalidDataException, keeping the original
    /// as inner exception.
    /// </summary>
    private static MappedRuntime Map(PosOrderDiscountRuntimeBinding binding,
        ImmutableArray<PosOrderDiscountRuntimeArtifact> artifacts,
        PosOrderDiscountRuntimeLease lease,
        Guid activeLeaseId,
        long activeFencingEpoch,
        Guid activePrincipalLeaseId,
        string expectedCommandType,
        string commandOrderId,
        long commandExpectedVersion,
        string kernelContractVersion,
        CancellationToken cancellationToken,
        bool signedBaseOnly = false,
        PosDiscountLedgerOrderV1? currentOrder = null,
        bool signedWindowsAreEvidence = false)
    {
        // Cancellation is checked before the work, after artifact selection and after parsing.
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            ArgumentNullException.ThrowIfNull(binding);
            var descriptor = RequireDescriptor(binding, expectedCommandType);
            RequireBinding(binding, commandOrderId, commandExpectedVersion);
            var exact = RequireExactArtifacts(binding, artifacts, descriptor, signedWindowsAreEvidence);
            cancellationToken.ThrowIfCancellationRequested();

            // The bootstrap is mapped against its pinned digest. Both the bootstrap and floor
            // calls receive the binding's business id, user scope hash and role version, and the
            // floor payload is parsed even when currentOrder is supplied.
            var bootstrap = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                AsReadOnlyMemory(exact.Bootstrap), exact.Bootstrap.Pin.PayloadSha256,
                binding.BusinessId, binding.UserScopeSha256, binding.RoleVersion);
            var floorPayload = PosFloorPayloadV2Validator.ParseAndValidate(
                AsReadOnlyMemory(exact.Floor), binding.BusinessId, binding.UserScopeSha256,
                binding.RoleVersion);
            // The ledger is parsed and its window checked in every mode, even when a supplied
            // current order means its orders are not consulted.
            var ledgerPayload = ParseLedger(binding, exact.Ledger, signedWindowsAreEvidence);
            cancellationToken.ThrowIfCancellationRequested();
            PosDiscountLedgerOrderV1 ledgerOrder;
            string snapshotBinding;
            PosOrderDiscountAuthoritySnapshot authority;
            PosOrderDiscountSnapshot snapshot;
            // A supplied current order is accepted only in signed-base mode. It must match the
            // command's order id and version and the binding's version, and it may hold no manual
            // discount applied after the binding's creation time.
            if (currentOrder is not null)
            {
                if (!signedBaseOnly || currentOrder.OrderStableSyncId != commandOrderId
                    || currentOrder.Version != commandExpectedVersion
                    || currentOrder.Version != binding.ExpectedAggregateVersion
                    || currentOrder.ManualDiscounts.Any(
                        entry => entry.AppliedAtUtc > binding.CreatedAtUtc))
                {
                    throw InvalidEvidence();
                }
                ledgerOrder = currentOrder;
            }
            else
            {
                // The floor is mapped again into an item-cancel snapshot for the target order; it
                // supplies the open order and discount history flag that RequireCoherentOrder
                // compares.
                var floor = PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigestForItemCancel(
                    AsReadOnlyMemory(exact.Floor),
                    exact.Floor.Pin.PayloadSha256,
                    binding.BusinessId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    commandOrderId);
                // A missing open-orders list counts as empty, so such a floor fails the
                // exactly-one check with InvalidDataException.
                var floorContractOrder = RequireSingle(
                    floorPayload.OrderDetails.Data?.OpenOrders
                    ?? ImmutableArray<PosFloorOpenOrderV2>.Empty,
                    order => string.Equals(order.SyncId, commandOrderId, StringComparison.Ordinal),
                    "The verified floor does not contain exactly one target order.");
                // The ledger entry comes from ResolveLedgerOrder, which may build a zero-discount
                // entry, and the coherence check then ties it to the floor. In signed-base mode
                // the command version is passed as null, which skips the version comparisons
                // against the command and binding.
                ledgerOrder = ResolveLedgerOrder(floorContractOrder, ledgerPayload);
                RequireCoherentOrder(
                    binding,
                    signedBaseOnly ? (long?)null : commandExpectedVersion,
                    floor, floorContractOrder, ledgerOrder);
            }
            // The lease is checked in all three modes, although only the direct apply or reverse
            // binding hashes it.
            RequireLease(binding, bootstrap, descriptor, lease, activeLeaseId, activeFencingEpoch, activePrincipalLeaseId, signedWindowsAreEvidence);
            // Signed base from floor and ledger hashes the artifacts and order version. Signed
            // base from a current order also hashes that order's contents. A direct apply or
            // reverse hashes descriptor, lease, fencing epoch, permission token and pins.
            snapshotBinding = signedBaseOnly
                ? (currentOrder is null
                    ? ComputeSignedBaseSnapshotBinding(
                        binding, exact, bootstrap, ledgerOrder)
                    : ComputeCurrentOrderSnapshotBinding(
                        binding, exact, bootstrap, ledgerOrder))
                : ComputeSnapshotBinding(binding, lease, descriptor, binding.ExpectedAggregateVersion);

            // BranchId is null because RequireBinding rejects any branch-scoped binding. The
            // engine version is the one RequireDescriptor asked the registry for.
            var context = new PosKernelExecutionContext(
                binding.BusinessId,
                BranchId: null,
                binding.NodeId,
                binding.DeviceId,
                binding.UserId,
                "pos-kernel-v11",
                kernelContractVersion,
                snapshotBinding,
                binding.OperationId,
                binding.IdempotencyKey,
                binding.CreatedAtUtc,
                bootstrap.Policy,
                binding.UserScopeSha256,
                binding.RoleVersion);

            // Authority is a single yes or no: business owner, or the descriptor's permission
            // found among the bootstrap's granted permissions by ordinal comparison.
            authority = new PosOrderDiscountAuthoritySnapshot(
                bootstrap.IsBusinessOwner
                || bootstrap.GrantedPermissions.Contains(descriptor.RequiredPermission,
                    StringComparer.Ordinal));
            // The snapshot binding doubles as the snapshot's trusted artifact hash, so context and
            // snapshot carry the same hash. The customer account charge flag starts false here.
            snapshot = new PosOrderDiscountSnapshot(
                snapshotBinding,
                binding.BusinessId,
                BranchId: null,
                binding.UserId,
                binding.UserScopeSha256,
                binding.RoleVersion,
                ledgerOrder.OrderStableSyncId,
                ledgerOrder.Version,
                ledgerOrder.Status,
                ledgerOrder.Currency,
                ledgerOrder.TotalAmount,
                ledgerOrder.ManualDiscountAmount,
                ledgerOrder.CampaignDiscountAmount,
                ledgerOrder.TaxAmount,
                ledgerOrder.FinalAmount,
                ledgerOrder.TenderPaidTotal,
                ledgerOrder.AmountDue,
                ledgerOrder.ChangeAmount,
                authority,
                ledgerOrder.ManualDiscounts.Select(MapManualDiscount).ToImmutableArray(),
                ledgerOrder.CampaignDiscounts.Select(MapCampaignDiscount).ToImmutableArray(),
                HasCustomerAccountCharge: false,
                TaxLines: MapTaxLines(ledgerOrder));
            return new MappedRuntime(context, snapshot, ledgerOrder);
        }
        catch (OperationCanceledException)
        {
            // Cancellation and InvalidDataException are rethrown unchanged, and exception types
            // outside the filter below also escape without wrapping.
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidOperationException
            or JsonException or KeyNotFoundException or NotSupportedException
            or OverflowException or PosBootstrapKernelSnapshotMappingException
            or PosFloorOpenOrderSnapshotMappingException)
        {
            // Gives callers one failure type for evidence that cannot be mapped, keeping the
            // original exception as inner exception.
            throw new InvalidDataException(
                "The discount kernel input could not be derived from exact verified Hybrid Edge evidence.",
                exception);
        }
    }

    /// <summary>
    /// Besides the exact command type, the registry entry for contract version 2 and the fixed
    /// engine must describe an order aggregate. It must require the offline discount capability,
    /// this class's permission and the dispatch lease permission; any other descriptor is rejected.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(PosOrderDiscountRuntimeBinding binding, string expectedCommandType)
    {
        if (!string.Equals(binding.CommandType, expectedCommandType, StringComparison.Ordinal))
        {
            throw InvalidEvidence();
        }

        var descriptor = HybridEdgePosCommandRegistryV2.Require(binding.CommandType, 2, "pos-kernel-v11");
        if (!string.Equals(descriptor.AggregateType, "order", StringComparison.Ordinal)
            || !string.Equals(descriptor.RequiredCapability, "order-discount-offline", StringComparison.Ordinal)
            || !string.Equals(descriptor.RequiredPermission, RequiredPermission, StringComparison.Ordinal)
            || !string.Equals(descriptor.RequiredLeasePermission, "order-discount-offline.dispatch", StringComparison.Ordinal))
        {
            throw new InvalidDataException("The discount descriptor is not the exact V2 contract.");
        }
        return descriptor;
    }

    /// <summary>
    /// Structural checks on the binding: positive ids and versions, no branch, and a fencing epoch
    /// from 1 to one below long.MaxValue. Ids must be canonical lowercase GUIDs, the device id
    /// normalized, node and idempotency values bounded, and creation time strict UTC. The user
    /// scope hash must equal the one recomputed from the user id.
    /// </summary>
    private static void RequireBinding(PosOrderDiscountRuntimeBinding binding, string commandOrderId, long commandExpectedVersion)
    {
        // The command's order id and expected version must equal the binding's aggregate id and
        // version. Guid.Parse at the end of the chain cannot fail, because the short-circuit
        // reaches it only after IsCanonicalGuid has passed for the user id.
        if (binding.BusinessId <= 0 || binding.BranchId is not null || binding.RoleVersion <= 0
            || binding.FencingEpoch is <= 0 or long.MaxValue
            || binding.ExpectedAggregateVersion <= 0
            || binding.ExpectedAggregateVersion != commandExpectedVersion
            || !string.Equals(binding.AggregateId, commandOrderId, StringComparison.Ordinal)
            || !IsCanonicalGuid(binding.AggregateId) || !IsCanonicalGuid(binding.OperationId)
            || !HasCanonicalLocalDeviceIdentity(binding.DeviceId) || !IsCanonicalGuid(binding.UserId)
            || !IsCanonicalGuid(binding.PermissionLeaseId)
            || !IsBoundedIdentity(binding.NodeId, 128) || !IsBoundedIdentity(binding.IdempotencyKey, 128)
            || !IsLowercaseSha256(binding.UserScopeSha256) || !IsStrictUtc(binding.CreatedAtUtc)
            || !FixedTimeEquals(binding.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(Guid.Parse(binding.UserId))))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Pairs each required bundle type, in descriptor order, with the pin at the same index in the
    /// binding and with the one artifact of that type. Pins and artifacts must each number exactly
    /// as many as the required types, and artifact types must be distinct. Example: types
    /// bootstrap, floor, ledger need pins in that order, while the artifacts may arrive in any
    /// order.
    /// </summary>
    private static ExactArtifacts RequireExactArtifacts(PosOrderDiscountRuntimeBinding binding,
        ImmutableArray<PosOrderDiscountRuntimeArtifact> artifacts,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool signedWindowsAreEvidence)
    {
        // A null artifact or pin fails here before the type selection dereferences it.
        if (binding.BundlePins.IsDefaultOrEmpty
            || binding.BundlePins.Length != descriptor.RequiredBundleTypes.Length
            || artifacts.IsDefaultOrEmpty || artifacts.Length != descriptor.RequiredBundleTypes.Length
            || artifacts.Any(static artifact => artifact?.Pin is null)
            || artifacts.Select(static artifact => artifact.Pin.BundleType).Distinct(StringComparer.Ordinal).Count() != artifacts.Length)
        {
            throw InvalidEvidence();
        }
        var selected = new PosOrderDiscountRuntimeArtifact[descriptor.RequiredBundleTypes.Length];
        for (var index = 0; index < selected.Length; index++)
        {
            var requiredType = descriptor.RequiredBundleTypes[index];
            var exactPin = binding.BundlePins[index];
            // Take(2) is enough to tell one match from several.
            var matches = artifacts.Where(artifact => string.Equals(
                artifact.Pin.BundleType, requiredType, StringComparison.Ordinal)).Take(2).ToArray();
            // The pin carried by the artifact must equal, by Equals, the pin the binding holds at
            // this position.
            if (exactPin is null || !string.Equals(exactPin.BundleType, requiredType, StringComparison.Ordinal)
                || matches.Length != 1 || !Equals(exactPin, matches[0].Pin))
            {
                throw InvalidEvidence();
            }
            // Each selected artifact is verified before it is stored and used.
            RequireVerifiedArtifact(binding, matches[0], signedWindowsAreEvidence);
            selected[index] = matches[0];
        }
        // Positions 0, 1 and 2 become Bootstrap, Floor and Ledger, so the code treats the
        // descriptor's first three types as those bundles.
        return new ExactArtifacts(selected[0], selected[1], selected[2]);
    }

    /// <summary>
    /// Accepts an artifact only if its envelope signature is marked verified and its payload is
    /// non-empty and matches the pinned digest. Its pin must match the binding's scope, node and
    /// device, and its validity window must have started by the binding's creation time.
    /// </summary>
    private static void RequireVerifiedArtifact(PosOrderDiscountRuntimeBinding binding, PosOrderDiscountRuntimeArtifact artifact, bool signedWindowsAreEvidence)
    {
        var pin = artifact.Pin;
        // The pin's payload hash is proven to be 64 lowercase hex characters before the snapshot
        // version check slices it. The snapshot version must be the bundle type, a hyphen and the
        // first 32 hex characters of the payload hash. With signedWindowsAreEvidence set, an
        // expired window is allowed, but it must still have started before the binding was
        // created.
        if (!artifact.IsEnvelopeSignatureVerified || artifact.CanonicalPayloadUtf8.IsDefaultOrEmpty
            || IsOversizedDiscountLedgerArtifact(artifact)
            || pin.BusinessId != binding.BusinessId || pin.BranchId != binding.BranchId || pin.RoleVersion != binding.RoleVersion
            || !string.Equals(pin.NodeId, binding.NodeId, StringComparison.Ordinal)
            || !string.Equals(pin.DeviceId, binding.DeviceId, StringComparison.Ordinal)
            || !FixedTimeEquals(pin.UserScopeSha256, binding.UserScopeSha256)
            || !IsLowercaseSha256(pin.GenerationId) || !IsLowercaseSha256(pin.PayloadSha256)
            || !IsBoundedIdentity(pin.SnapshotVersion, 128)
            || !string.Equals(pin.SnapshotVersion, pin.BundleType + "-" + pin.PayloadSha256[..32], StringComparison.Ordinal)
            || !IsLowercaseSha256(artifact.VerifiedPayloadSha256)
            || !FixedTimeEquals(pin.PayloadSha256, artifact.VerifiedPayloadSha256)
            || !IsStrictUtc(artifact.NotBeforeUtc) || !IsStrictUtc(artifact.ExpiresAtUtc)
            || artifact.ExpiresAtUtc <= artifact.NotBeforeUtc
            || IsOverlongDiscountLedgerArtifact(artifact)
            || artifact.NotBeforeUtc > binding.CreatedAtUtc
            || (!signedWindowsAreEvidence && artifact.ExpiresAtUtc <= binding.CreatedAtUtc)
            || TrustedCanonicalPayloadDigest.Validate(
                artifact.CanonicalPayloadUtf8.AsSpan(), pin.PayloadSha256)
                != TrustedCanonicalPayloadDigestStatus.Valid)
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Reads capturedAtUtc from the raw JSON first because the validator takes it as an argument.
    /// The payload's snapshot version must then equal the capture time in ticks and the artifact
    /// window must equal the payload window. Capture must be no later than the binding, and the
    /// lifetime within the ledger maximum.
    /// </summary>
    private static PosDiscountLedgerPayloadV1 ParseLedger(PosOrderDiscountRuntimeBinding binding,
        PosOrderDiscountRuntimeArtifact artifact, bool signedWindowsAreEvidence)
    {
        // A missing capturedAtUtc property raises KeyNotFoundException, which Map wraps as
        // InvalidDataException.
        using var document = JsonDocument.Parse(AsReadOnlyMemory(artifact));
        var capturedAt = document.RootElement.GetProperty("capturedAtUtc").GetDateTimeOffset();
        var payload = PosDiscountLedgerPayloadV1Validator.ParseAndValidate(
            AsReadOnlyMemory(artifact), binding.BusinessId,
            binding.UserId, binding.UserScopeSha256, binding.RoleVersion, capturedAt);
        // The snapshot version is limited to 1 through one below long.MaxValue before it is
        // compared with the capture ticks.
        if (payload.SnapshotVersion is <= 0 or long.MaxValue
            || payload.SnapshotVersion != payload.CapturedAtUtc.Ticks
            || artifact.NotBeforeUtc != payload.CapturedAtUtc || artifact.ExpiresAtUtc != payload.ExpiresAtUtc
            || payload.CapturedAtUtc > binding.CreatedAtUtc
            || (!signedWindowsAreEvidence && payload.ExpiresAtUtc <= binding.CreatedAtUtc)
            || payload.ExpiresAtUtc - payload.CapturedAtUtc
                > PosDiscountLedgerPayloadV1.MaximumLifetime)
        {
            throw InvalidEvidence();
        }
        return payload;
    }

    /// <summary>
    /// Only ledger bundles get this lifetime cap; every other bundle type returns false.
    /// </summary>
    private static bool IsOverlongDiscountLedgerArtifact(PosOrderDiscountRuntimeArtifact artifact)
        => string.Equals(artifact.Pin.BundleType, "pos-discount-ledger-v1", StringComparison.Ordinal)
            && artifact.ExpiresAtUtc - artifact.NotBeforeUtc
                > PosDiscountLedgerPayloadV1.MaximumLifetime;

    /// <summary>
    /// Caps ledger payloads at 2,097,152 bytes, that is 2 MiB; other bundle types are not limited
    /// by this check.
    /// </summary>
    private static bool IsOversizedDiscountLedgerArtifact(
        PosOrderDiscountRuntimeArtifact artifact)
        => string.Equals(artifact.Pin.BundleType, "pos-discount-ledger-v1", StringComparison.Ordinal)
            && artifact.CanonicalPayloadUtf8.Length
                > 2097152;

    /// <summary>
    /// Cross-checks the floor's view of the order against the ledger entry. The floor's single
    /// discount amount must equal the ledger's manual plus campaign amounts: a floor discount of 15
    /// matches ledger amounts of 10 and 5. History flags must agree with whether the ledger lists
    /// manual or campaign entries, and campaigns must match one for one.
    /// </summary>
    private static void RequireCoherentOrder(PosOrderDiscountRuntimeBinding binding, long? commandExpectedVersion,
        PosOrderItemCancelSnapshot floor,
        PosFloorOpenOrderV2 floorContractOrder,
        PosDiscountLedgerOrderV1 ledger)
    {
        var openOrder = floor.Order;
        var hasManualHistory = ledger.ManualDiscounts.Length > 0;
        if ((commandExpectedVersion is long expectedVersion
                && (expectedVersion != ledger.Version
                    || binding.ExpectedAggregateVersion != ledger.Version))
            ||
            openOrder.Version != ledger.Version
            || !string.Equals(openOrder.OrderStableSyncId, ledger.OrderStableSyncId, StringComparison.Ordinal)
            || !string.Equals(openOrder.Status, ledger.Status, StringComparison.Ordinal)
            || !string.Equals(openOrder.CurrencyCode, ledger.Currency, StringComparison.Ordinal)
            || openOrder.TotalAmount != ledger.TotalAmount
            || openOrder.DiscountAmount != ledger.ManualDiscountAmount + ledger.CampaignDiscountAmount
            || openOrder.TaxAmount != ledger.TaxAmount
            || openOrder.FinalAmount != ledger.FinalAmount
            || openOrder.AmountPaid != ledger.TenderPaidTotal
            || openOrder.AmountDue != ledger.AmountDue
            || openOrder.ChangeAmount != ledger.ChangeAmount
            || floor.HasDiscountHistory != hasManualHistory
            || openOrder.HasCampaignHistory != ledger.CampaignDiscounts.Length > 0
            || !CampaignsMatch(floorContractOrder, ledger))
        {
            throw new InvalidDataException("The exact floor and discount ledger disagree about the target order.");
        }
    }

    /// <summary>
    /// Both sides are sorted by campaign id ordinally and compared pairwise by value. Arrival order
    /// does not matter, but count, amount and reversal state do, and reversed campaigns are
    /// compared like active ones.
    /// </summary>
    private static bool CampaignsMatch(PosFloorOpenOrderV2 floor, PosDiscountLedgerOrderV1 ledger)
    {
        var floorCampaigns = floor.AppliedCampaigns.Select(value => new CampaignEvidence(
                value.CampaignSyncId, value.DiscountAmount, value.IsReversed))
            .OrderBy(value => value.CampaignStableSyncId, StringComparer.Ordinal).ToArray();
        var ledgerCampaigns = ledger.CampaignDiscounts.Select(value => new CampaignEvidence(
                value.CampaignStableSyncId, value.Amount, value.IsReversed))
            .OrderBy(value => value.CampaignStableSyncId, StringComparer.Ordinal).ToArray();
        return floorCampaigns.SequenceEqual(ledgerCampaigns);
    }

    /// <summary>
    /// The lease must be signature-verified, unrevoked and the active one for this binding's lease
    /// id, fencing epoch and parent principal lease. It must be scoped to the same business, user,
    /// role, node and device, and grant exactly the descriptor's scope, capability, permission,
    /// command, contract and engine. Its window must start at issue, last at most the descriptor
    /// maximum and have begun by the binding's creation time.
    /// </summary>
    private static void RequireLease(PosOrderDiscountRuntimeBinding binding,
        PosBootstrapKernelSnapshot bootstrap,
        HybridEdgePosCommandDescriptorV2 descriptor,
        PosOrderDiscountRuntimeLease? lease,
        Guid activeLeaseId,
        long activeFencingEpoch,
        Guid activePrincipalLeaseId,
        bool signedWindowsAreEvidence)
    {
        // A null lease raises ArgumentNullException, which Map wraps. The parses below cannot fail
        // because RequireBinding already required canonical GUIDs.
        ArgumentNullException.ThrowIfNull(lease);
        var permissionLeaseId = Guid.Parse(binding.PermissionLeaseId);
        var userId = Guid.Parse(binding.UserId);
        // The active lease id, fencing epoch and principal lease id come from the caller, so a
        // validly signed lease still fails when any of them differs.
        if (!lease.IsLeaseSignatureVerified || lease.IsRevoked || lease.LeaseId != permissionLeaseId
            || activeLeaseId != permissionLeaseId || lease.FencingEpoch != binding.FencingEpoch
            || activeFencingEpoch != binding.FencingEpoch || lease.FencingEpoch is <= 0 or long.MaxValue
            || lease.BusinessId != binding.BusinessId || lease.BranchId is not null
            || lease.UserId != userId || lease.RoleVersion != binding.RoleVersion
            || !string.Equals(lease.NodeId, binding.NodeId, StringComparison.Ordinal)
            || !string.Equals(lease.LocalDeviceId, binding.DeviceId, StringComparison.Ordinal)
            || !FixedTimeEquals(lease.UserScopeSha256, binding.UserScopeSha256)
            || lease.ParentPrincipalLeaseId == Guid.Empty
            || activePrincipalLeaseId != lease.ParentPrincipalLeaseId
            || lease.CloudBridgeDeviceId == Guid.Empty || lease.BridgeTokenId == Guid.Empty
            || !string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal)
            || !string.Equals(lease.Capability, descriptor.RequiredCapability, StringComparison.Ordinal)
            || !string.Equals(lease.Permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal)
            || !string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal)
            || lease.CommandContractVersion != descriptor.CommandContractVersion
            || !string.Equals(lease.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal)
            || !IsStrictUtc(lease.IssuedAtUtc) || !IsStrictUtc(lease.NotBeforeUtc)
            || !IsStrictUtc(lease.ExpiresAtUtc) || lease.IssuedAtUtc != lease.NotBeforeUtc
            || lease.ExpiresAtUtc <= lease.NotBeforeUtc
            || lease.ExpiresAtUtc - lease.IssuedAtUtc > descriptor.MaximumLeaseLifetime
            || lease.NotBeforeUtc > binding.CreatedAtUtc
            || (!signedWindowsAreEvidence && lease.ExpiresAtUtc <= binding.CreatedAtUtc)
            || !IsLowercaseSha256(lease.TokenSha256)
            || bootstrap.BusinessId != binding.BusinessId || bootstrap.RoleVersion != binding.RoleVersion
            || !FixedTimeEquals(bootstrap.UserScopeSha256, binding.UserScopeSha256)
            || !FixedTimeEquals(binding.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(lease.UserId)))
        {
            throw InvalidEvidence();
        }
    }

    /// <summary>
    /// Hashes the descriptor's permission fields and a scope that includes the parent principal
    /// lease. It also covers the aggregate's node, device, id and version, the permission lease id,
    /// fencing epoch and token hash, and the binding's pins in binding order. A renewed lease or
    /// new epoch therefore yields a different binding for the same order version.
    /// </summary>
    private static string ComputeSnapshotBinding(PosOrderDiscountRuntimeBinding binding, PosOrderDiscountRuntimeLease lease,
        HybridEdgePosCommandDescriptorV2 descriptor,
        long effectiveAggregateVersion)
    {
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            kind = "pos-order-discount-runtime-binding-v1",
            permission = new
            {
                commandType = descriptor.CommandType,
                commandContractVersion = descriptor.CommandContractVersion,
                engineVersion = descriptor.EngineVersion,
                scopeKey = descriptor.OfflineLeaseScopeKey
            },
            scope = new
            {
                businessId = binding.BusinessId,
                branchId = binding.BranchId,
                userId = binding.UserId,
                userScopeSha256 = binding.UserScopeSha256,
                roleVersion = binding.RoleVersion,
                parentPrincipalLeaseId = lease.ParentPrincipalLeaseId.ToString("D")
            },
            aggregate = new
            {
                nodeId = binding.NodeId,
                deviceId = binding.DeviceId,
                aggregateId = binding.AggregateId,
                orderVersion = effectiveAggregateVersion,
                permissionLeaseId = binding.PermissionLeaseId,
                fencingEpoch = binding.FencingEpoch,
                permissionTokenSha256 = lease.TokenSha256
            },
            artifacts = binding.BundlePins.Select(pin => new
                {
                    type = pin.BundleType,
                    generationId = pin.GenerationId,
                    snapshotVersion = pin.SnapshotVersion,
                    payloadSha256 = pin.PayloadSha256
                })
        })).Sha256Hex;
    }

    /// <summary>
    /// Copies every ledger manual entry field, including the apply and reversal command hashes,
    /// into the kernel snapshot shape.
    /// </summary>
    private static PosOrderManualDiscountSnapshot MapManualDiscount(PosDiscountManualEntryV1 value)
        => new(value.SourceOperationId, value.Amount, value.DiscountType, value.PercentValue, value.Reason,
            value.AppliedByUserId, value.AppliedAtUtc, value.IsReversed,
            value.ReversalSourceOperationId, value.ReversalCommandSha256, value.ApplyCommandSha256);

    private static PosOrderCampaignDiscountSnapshot MapCampaignDiscount(PosDiscountCampaignEntryV1 value)
        => new(value.CampaignStableSyncId, value.Amount, value.IsReversed);

    /// <summary>
    /// When the kernel accepts, all three digests must be 64 lowercase hex characters, or an
    /// InvalidDataException is thrown instead of returning the evaluation.
    /// </summary>
    private static void RequireValidAcceptedEvidence(PosOrderDiscountResult result)
    {
        if (result.Disposition == PosOrderDiscountDisposition.Accepted
            && (!IsLowercaseSha256(result.CommandSha256)
                || !IsLowercaseSha256(result.PreStateSha256)
                || !IsLowercaseSha256(result.ResultSha256)))
        {
            throw new InvalidDataException("The shared discount kernel returned malformed evidence.");
        }
    }

    /// <summary>
    /// Stops scanning after a second match; zero or several matches both throw with the given
    /// message.
    /// </summary>
    private static T RequireSingle<T>(IEnumerable<T> source, Func<T, bool> predicate, string message)
    {
        var matches = source.Where(predicate).Take(2).ToArray();
        if (matches.Length != 1)
        {
            throw new InvalidDataException(message);
        }
        return matches[0];
    }

    /// <summary>
    /// Wraps the immutable array's own backing array without copying; a default array yields empty
    /// memory.
    /// </summary>
    private static ReadOnlyMemory<byte> AsReadOnlyMemory(PosOrderDiscountRuntimeArtifact artifact)
        => System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsArray(
            artifact.CanonicalPayloadUtf8)?.AsMemory() ?? ReadOnlyMemory<byte>.Empty;

    /// <summary>
    /// Accepts only the hyphenated D form in lowercase, and never the empty GUID. An uppercase GUID
    /// parses but fails the round-trip comparison with ToString("D").
    /// </summary>
    private static bool IsCanonicalGuid(string? value)
        => value is not null && Guid.TryParseExact(value, "D", out var parsed) && parsed != Guid.Empty
           && string.Equals(value, parsed.ToString("D"), StringComparison.Ordinal);

    /// <summary>
    /// The value must already be in normalized form; a value that only becomes valid after
    /// normalizing is rejected.
    /// </summary>
    private static bool HasCanonicalLocalDeviceIdentity(string? value)
        => HybridEdgeTransportHeaders.TryNormalizeLocalDeviceId(value, out var normalized)
           && string.Equals(value, normalized, StringComparison.Ordinal);

    /// <summary>
    /// Non-empty, within the limit, without leading or trailing whitespace and without control
    /// characters anywhere.
    /// </summary>
    private static bool IsBoundedIdentity(string? value, int maximumLength)
        => value is { Length: > 0 } && value.Length <= maximumLength
           && string.Equals(value, value.Trim(), StringComparison.Ordinal)
           && !value.Any(char.IsControl);

    /// <summary>
    /// Rejects the default value and any non-zero offset, so 10:00+02:00 fails even though it names
    /// a valid instant.
    /// </summary>
    private static bool IsStrictUtc(DateTimeOffset value)
        => value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// Exactly 64 characters from 0-9 and a-f; uppercase hex is rejected.
    /// </summary>
    private static bool IsLowercaseSha256(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Null or different lengths return false at once. Equal-length strings are compared as ASCII
    /// bytes in constant time, and both byte copies are zeroed afterwards.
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
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// Shared exception for any binding, artifact or lease mismatch; Map's catch rethrows it
    /// unchanged.
    /// </summary>
    private static InvalidDataException InvalidEvidence()
        => new("The discount runtime evidence is incomplete or unbound.");

    /// <summary>
    /// Uses the ledger entry for the floor order when the versions match. If the ledger lacks the
    /// order or holds an older version, a zero-discount entry is built from the floor. That happens
    /// only when the floor shows no discount or commission history, no discount amounts and no
    /// campaigns, and any older entry holds no discount entries. Example: floor version 5, ledger
    /// version 3 with empty lists gives version 5; ledger version 6 throws.
    /// </summary>
    private static PosDiscountLedgerOrderV1 ResolveLedgerOrder(PosFloorOpenOrderV2 floor,
        PosDiscountLedgerPayloadV1 ledger)
    {
        // SingleOrDefault throws InvalidOperationException if the ledger lists the order twice,
        // and Map turns that into InvalidDataException.
        var exact = ledger.Orders.SingleOrDefault(
            order => string.Equals(order.OrderStableSyncId, floor.SyncId, StringComparison.Ordinal));
        if (exact?.Version == floor.Version)
        {
            return exact;
        }

        if ((exact is null || exact.Version < floor.Version)
            && !floor.HasDiscountHistory && !floor.HasCommissionHistory
            && floor.DiscountAmount == 0m && floor.ActiveManualDiscountAmount == 0m
            && floor.ActiveCampaignDiscountAmount == 0m
            && floor.AppliedCampaigns.IsEmpty
            && (exact is null || (exact.ManualDiscounts.IsEmpty && exact.CampaignDiscounts.IsEmpty)))
        {
            // Manual and campaign amounts are zero and both lists empty; tax, final, paid, due and
            // change amounts come from the floor.
            return new PosDiscountLedgerOrderV1(floor.SyncId, floor.Version, floor.Status,
                floor.Currency, floor.TotalAmount, 0m, 0m, floor.TaxAmount,
                floor.FinalAmount, floor.AmountPaid, floor.AmountDue, floor.ChangeAmount,
                ImmutableArray<PosDiscountManualEntryV1>.Empty,
                ImmutableArray<PosDiscountCampaignEntryV1>.Empty);
        }

        throw new InvalidDataException(
            "The verified floor does not provide the complete discount history missing from its exact ledger revision.");
    }
}
