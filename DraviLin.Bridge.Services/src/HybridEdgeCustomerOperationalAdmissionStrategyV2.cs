/*
 * Admits customer and order-customer POS commands for local execution, one command type per
 * instance, fixed when the constructor builds the descriptor. EvaluateAsync routes the request to
 * a parser for that type. Each parsed command then runs through EvaluateWithArtifactsAsync with
 * the aggregate id and expected version used for its concurrency check. That shared path acquires
 * signed bundle generations, checks the extra customer grant, requires an open till shift for
 * local cash collections and runs the kernel evidence evaluator. An accepted result carries a
 * journal side effect from CreateOverlaySideEffect, while failures become rejection reasons, an
 * online-required result or, for cancellation, a rethrow.
 */
using System.Collections.Immutable;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCustomerOperationalAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// These fixed placeholder identifiers are kept as constants for use elsewhere in this partial
    /// class.
    /// </summary>
    private const string FakeLeaseId = "00000000-0000-0000-0000-000000000024";
    private static readonly Guid FakeCloudDeviceId = Guid.Parse("00000000-0000-0000-0000-000000000021");
    private static readonly Guid FakeBridgeTokenId = Guid.Parse("00000000-0000-0000-0000-000000000022");
    private static readonly Guid FakeParentLeaseId = Guid.Parse("00000000-0000-0000-0000-000000000023");
    private const string FakeTokenSha = "0000000000000000000000000000000000000000000000000000000000000024";
    /// <summary>
    /// Supplies the signed generations and pins that EvaluateWithArtifactsAsync needs; it is the
    /// only dependency whose failure turns into an online-required result rather than a rejection.
    /// </summary>
    private readonly HybridEdgeCustomerOperationalArtifactAcquisitionV1 _artifactAcquisition;
    /// <summary>
    /// Recomputes the kernel canonical input hash and deterministic result hash. Both hashes go
    /// into the accepted plan, and the result hash also goes into every overlay write.
    /// </summary>
    private readonly HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 _evaluator;
    /// <summary>
    /// Not used directly here; it is handed to the side-effect factory so the overlay rows are
    /// written when the journal commits the command.
    /// </summary>
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    /// <summary>
    /// Log entries from this strategy are written under the intake service's logger category, not
    /// under this class's own name.
    /// </summary>
    private readonly Microsoft.Extensions.Logging.ILogger<HybridEdgeCustomerOperationalCommandIntakeServiceV2> _logger;
    /// <summary>
    /// Optional. When it is null, accepted order commands stage only their overlay writes and never
    /// re-materialize the local current order.
    /// </summary>
    private readonly LocalCurrentOrderStore? _localCurrentStore;
    private readonly LocalCashStore? _localCash;
    private readonly ConfigurationService? _configuration;

    internal HybridEdgeCustomerOperationalAdmissionStrategyV2(
        string commandType,
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 artifactAcquisition,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        Microsoft.Extensions.Logging.ILogger<
            HybridEdgeCustomerOperationalCommandIntakeServiceV2> logger,
        LocalCurrentOrderStore? localCurrentStore = null,
        LocalCashStore? localCash = null,
        ConfigurationService? configuration = null)
    {
        // These two optional dependencies are read only through UsesLocalCashLane. If either one
        // is null, the open-shift check and the till cash movement are both skipped.
        _localCash = localCash;
        _configuration = configuration;
        // Only these seven command types are handled. Any other type fails at construction, before
        // a descriptor is looked up.
        if (commandType is not ("customer.updated" or "customer.balance-adjusted"
            or "customer.balance-transferred" or "order.customer-bound"
            or "order.customer-rebound"
            or "order.customer-account-transferred"
            or "order.customer-account-transfer-reversed"))
        {
            throw new ArgumentOutOfRangeException(nameof(commandType));
        }

        // The four dependencies used on every evaluation are required and throw when null. The
        // three stores and the configuration may be omitted, which only turns off their features.
        _artifactAcquisition = artifactAcquisition ??
            throw new ArgumentNullException(nameof(artifactAcquisition));
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _localCurrentStore = localCurrentStore;
        // Every command type maps to descriptor version 1. Both order.customer-bound and
        // order.customer-rebound fall through to the shared order binding kernel.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            commandType,
            commandType == "customer.updated" ? 1 :
            commandType == "customer.balance-adjusted" ? 1 :
            commandType == "customer.balance-transferred" ? 1 :
            commandType == "order.customer-account-transferred" ? 1 :
            commandType == "order.customer-account-transfer-reversed" ? 1 : 1,
            commandType == "customer.updated" ? "pos-customer-update-kernel-v1" :
            commandType == "customer.balance-adjusted" ? "pos-customer-balance-adjustment-kernel-v1" :
            commandType == "customer.balance-transferred" ?
            "pos-customer-balance-transfer-kernel-v1" :
            commandType == "order.customer-account-transferred" ?
            "pos-order-customer-account-transfer-kernel-v1" :
            commandType == "order.customer-account-transfer-reversed" ?
            "pos-order-customer-account-transfer-reversal-kernel-v1" :
            "pos-order-customer-binding-kernel-v1");
    }

    /// <summary>
    /// Fixed for the lifetime of the instance. The command type chosen at construction decides
    /// which parser, aggregate key and kernel every later call uses.
    /// </summary>
    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    /// <summary>
    /// Sends the request to the evaluator for the descriptor's command type. The final fallback
    /// covers both order binding types.
    /// </summary>
    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Null arguments throw before any dispatch, so none of the per-type evaluators has to
        // check them again.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        // The type checks here must stay in step with the constructor's mapping. Any type not
        // matched above lands in order binding.
        if (Descriptor.CommandType == "customer.updated")
        {
            return await EvaluateCustomerUpdateAsync(
                request,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        if (Descriptor.CommandType == "customer.balance-adjusted")
        {
            return await EvaluateCustomerBalanceAsync(
                request,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        if (Descriptor.CommandType == "customer.balance-transferred")
        {
            return await EvaluateCustomerBalanceTransferAsync(
                request,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        if (Descriptor.CommandType == "order.customer-account-transferred")
        {
            return await EvaluateOrderCustomerAccountTransferAsync(
                request,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        if (Descriptor.CommandType == "order.customer-account-transfer-reversed")
        {
            return await EvaluateOrderCustomerAccountTransferReversalAsync(
                request,
                binding,
                cancellationToken).ConfigureAwait(false);
        }
        return await EvaluateOrderBindingAsync(
            request,
            binding,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a customer edit and checks it against the customer's stable sync id and expected
    /// revision.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateCustomerUpdateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // A parse failure or a null command is rejected with the same reason for every command
        // type, so callers cannot tell a malformed payload from other kernel rejections.
        if (!HybridEdgeCustomerOperationalRequestParserV2.TryParseCustomerUpdate(
            request,
            out HybridEdgePosCustomerUpdateCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        // The canonical payload is built once and passed to EvaluateWithArtifactsAsync. The same
        // bytes go into the typed kernel command and into the accepted plan, so the two cannot
        // differ.
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.CustomerStableSyncId,
            command.ExpectedCustomerRevision,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a balance adjustment. Its adjustment type and payment method later decide the extra
    /// grant check, the open-shift check and the till cash movement.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2>
        EvaluateCustomerBalanceAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerOperationalRequestParserV2.TryParseCustomerBalance(
            request,
            out HybridEdgePosCustomerBalanceAdjustmentCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.CustomerStableSyncId,
            command.ExpectedCustomerRevision,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses a customer-to-customer balance transfer. This is the only command whose overlay write
    /// set is built from both the source and target customer data in the parsed command.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2>
        EvaluateCustomerBalanceTransferAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerOperationalRequestParserV2
            .TryParseCustomerBalanceTransfer(
                request,
                out HybridEdgePosCustomerBalanceTransferCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        // A balance transfer is checked against the source customer's id and revision only.
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.SourceCustomerStableSyncId,
            command.SourceExpectedCustomerRevision,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Handles both order.customer-bound and order.customer-rebound. The descriptor, not the
    /// payload, tells the two apart when the order overlay write is built.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2>
        EvaluateOrderBindingAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerOperationalRequestParserV2.TryParseOrderBinding(
            request,
            out HybridEdgePosOrderCustomerBindingCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        // Order commands check concurrency by order version, while customer commands check it by
        // customer revision.
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses an order account transfer. Like order binding, an accepted transfer also
    /// re-materializes the local current order when that store is configured.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2>
        EvaluateOrderCustomerAccountTransferAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerOperationalRequestParserV2
            .TryParseOrderCustomerAccountTransfer(
                request,
                out HybridEdgePosOrderCustomerAccountTransferCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        // The concurrency key is the order's stable sync id and expected order version, and no
        // customer revision is passed here.
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Parses the reversal of an order account transfer. It is keyed by the order, but on
    /// acceptance it does not touch the local current order.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2>
        EvaluateOrderCustomerAccountTransferReversalAsync(
            HybridEdgeOperationIntakeRequestV2 request,
            HybridEdgeBundleAcquisitionAuthorityBinding binding,
            CancellationToken cancellationToken)
    {
        if (!HybridEdgeCustomerOperationalRequestParserV2
            .TryParseOrderCustomerAccountTransferReversal(
                request,
                out HybridEdgePosOrderCustomerAccountTransferReversalCommandV1? command) ||
            command is null)
        {
            return Reject();
        }
        // A reversal with no customer financial mutation has nothing to apply locally. It goes to
        // the cloud service rather than being rejected.
        if (command.CustomerFinancialMutation is null)
        {
            // This returns RequiresOnline rather than Rejected, so the caller can forward the
            // command instead of failing it.
            return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                "customer_operational_signed_snapshot_unavailable");
        }
        return await EvaluateWithArtifactsAsync(
            request,
            binding,
            command.OrderStableSyncId,
            command.ExpectedOrderVersion,
            command.CreateCanonicalPayload(),
            command,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Shared admission path: acquires the command's signed bundles, checks the extra grant and the
    /// cash shift a cash collection needs, recomputes the kernel evidence and hands the overlay
    /// writes to the journal with the plan.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateWithArtifactsAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string aggregateId,
        long expectedAggregateVersion,
        byte[] canonicalPayload,
        object parsedCommand,
        CancellationToken cancellationToken)
    {
        // The outer try turns the evaluator's and parsers' exceptions into admission results. Only
        // cancellation and exception types outside the listed filters escape to the caller.
        try
        {
            HybridEdgeCustomerOperationalArtifactsV1 artifacts;
            // Only an InvalidOperationException raised by acquisition means the snapshot is
            // unavailable. Any other acquisition exception falls through to the outer handlers
            // below.
            try
            {
                artifacts = await _artifactAcquisition.AcquireAsync(
                    binding.AcquisitionRequest,
                    Descriptor,
                    binding.NodeId,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (InvalidOperationException)
            {
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    HybridEdgeCustomerOperationalCommandIntakeResultV2.SnapshotUnavailableReason);
            }

            // The artifacts are disposed on every path out of this block, including early
            // rejections and exceptions, so all use of the generations stays inside it.
            using (artifacts)
            {
                // The grant check runs before the cash-shift check. A user lacking the permission
                // gets the permission reason even when no shift is open.
                if (!HasAdditionalCustomerGrant(artifacts.Generations, binding, parsedCommand))
                {
                    return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                        HybridEdgeCustomerOperationalCommandIntakeResultV2.BalancePermissionReason);
                }

                // A cash collection taken into the local till needs that till's shift open.
                if (parsedCommand is HybridEdgePosCustomerBalanceAdjustmentCommandV1
                    {
                        AdjustmentType: HybridEdgePosCustomerBalanceAdjustmentCommandV1.Debit,
                        PaymentMethod: DraviLin.PosKernel.Customers.PosCustomerCollection.CashPaymentMethod,
                    }
                    && UsesLocalCashLane()
                    && !await _localCash!.HasOpenShiftForCollectionAsync(
                        binding.BusinessId, binding.NodeId, null, cancellationToken).ConfigureAwait(false))
                {
                    return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                        "customer_collection_cash_shift_required");
                }

                // The lease is built for the descriptor's single required permission, using the
                // class's fixed identifiers and a fencing epoch of 1. Its LeaseId and FencingEpoch
                // go into the typed command, and the whole lease goes to the evaluator.
                var lease = HybridEdgeOfflineCapabilityLeaseBinding.FromSinglePermission(
                    Descriptor.RequiredPermission,
                    FakeLeaseId,
                    1L,
                    FakeTokenSha,
                    FakeCloudDeviceId,
                    FakeBridgeTokenId,
                    FakeParentLeaseId);
                // request.CreatedAtUtc must have a value. The same timestamp stamps the typed
                // command and every side-effect write built later for this request.
                var typed = HybridEdgeTypedPosCommandV2.Create(
                    Descriptor,
                    request.OperationId,
                    request.IdempotencyKey,
                    binding.BusinessId,
                    null,
                    binding.NodeId,
                    binding.DeviceId,
                    binding.UserId,
                    binding.UserScopeSha256,
                    binding.RoleVersion,
                    lease.LeaseId,
                    lease.FencingEpoch,
                    request.CreatedAtUtc!.Value,
                    aggregateId,
                    expectedAggregateVersion,
                    canonicalPayload,
                    artifacts.Pins);
                // The evaluator sees the same generations the grant check used, so both decisions
                // rest on one snapshot. Exceptions it raises are handled by the catch blocks
                // below.
                var evidence = await _evaluator.EvaluateAsync(
                    typed,
                    artifacts.Generations,
                    lease,
                    cancellationToken).ConfigureAwait(false);
                // The plan repeats the binding identity, aggregate key, payload and pins, and adds
                // both evidence hashes. The side effect passed with it is built here but commits
                // with the journal entry.
                return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
                    new HybridEdgePosCommandRuntimePlanV2(
                        binding.BusinessId,
                        binding.NodeId,
                        binding.DeviceId,
                        binding.UserId,
                        binding.UserScopeSha256,
                        binding.RoleVersion,
                        aggregateId,
                        expectedAggregateVersion,
                        canonicalPayload,
                        evidence.KernelCanonicalInputHash,
                        evidence.DeterministicResultHash,
                        artifacts.Pins,
                        CreateOverlaySideEffect(
                            binding,
                            request,
                            parsedCommand,
                            evidence.DeterministicResultHash)));
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown before the other handlers, so a cancelled request is never
            // reported as a rejection or a no-change result.
            throw;
        }
        catch (HybridEdgeCustomerOperationalNoOpException)
        {
            // A command that would change nothing is reported as a rejection with the no-change
            // reason, not as an accepted no-op.
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                HybridEdgeCustomerOperationalCommandIntakeResultV2.NoChangeReason);
        }
        catch (InvalidDataException exception)
        {
            // The refusal's message text is logged because MapRefusal matches on that exact string
            // to choose the reason.
            _logger.LogWarning(
                "Hybrid Edge customer operational evidence refused. Command={Command}, Cause={Cause}",
                Descriptor.CommandType,
                exception.Message);
            // For example, an evaluator message equal to DebtLimitExceededMessage yields
            // DebtLimitExceededReason. Any message outside the mapped constants yields the generic
            // rejected reason.
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(MapRefusal(exception.Message));
        }
        catch (Exception exception) when (exception is ArgumentException or JsonException
            or NotSupportedException or OverflowException or KeyNotFoundException
            or PosBootstrapKernelSnapshotMappingException)
        {
            // Only the exception type name is logged here, not the message. The caller then gets
            // the same reason as a parse failure.
            _logger.LogWarning(
                "Hybrid Edge customer operational admission failed closed. Command={Command}, FailureType={FailureType}",
                Descriptor.CommandType,
                exception.GetType().Name);
            return Reject();
        }
    }

    /// <summary>
    /// The evaluator's named refusals keep their own reasons; any other refusal is the generic
    /// kernel rejection.
    /// </summary>
    private static string MapRefusal(string message) => message switch
    {
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.ActiveCustomerAccountChargeMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.AccountChargeLockedReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.DeliveryCourierStageMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.DeliveryCourierStageReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.DebtLimitExceededMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.DebtLimitExceededReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.AccountLedgerNotCoveredMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.SnapshotUnavailableReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.LedgerReversalAlreadyReversedMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.LedgerReversalAlreadyReversedReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.LedgerReversalNotReversibleMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.LedgerReversalNotReversibleReason,
        HybridEdgeCustomerOperationalKernelEvidenceEvaluatorV2.LedgerReversalNotCoveredMessage =>
            HybridEdgeCustomerOperationalCommandIntakeResultV2.SnapshotUnavailableReason,
        _ => HybridEdgeCustomerOperationalCommandIntakeResultV2.RejectedReason,
    };

    /// <summary>
    /// Returns true when the signed-in principal may run this command offline under its extra
    /// permission rule.
    /// </summary>
    private bool HasAdditionalCustomerGrant(
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        object parsedCommand)
    {
        // The extra permission is looked up by command type alone. A null result means the
        // descriptor's required permission is enough.
        string? additionalPermission =
            HybridEdgeCommandUserGrantsV1.AdditionalPermission(
                Descriptor.CommandType);
        // A command type with no additional permission needs nothing beyond the descriptor's
        // required permission, so it passes here.
        if (additionalPermission is null)
        {
            return true;
        }
        // The bootstrap payload is parsed and validated against the binding's business, user scope
        // and role version, so grants come only from the bootstrap generation named in this
        // journal set.
        PosBootstrapPayloadV1 bootstrap =
            PosBootstrapPayloadV1Validator.ParseAndValidate(
                generations.Require("pos-bootstrap-v1")
                    .CanonicalPayloadUtf8,
                binding.BusinessId,
                binding.UserScopeSha256,
                binding.RoleVersion);
        // The last argument is the adjustment type for a balance adjustment, or "ManualAdjustment"
        // when that adjustment carries a reversal. For example, a reversal of a Debit is checked
        // as "ManualAdjustment", while every other command passes string.Empty.
        return HasAdditionalGrant(
            bootstrap.Principal,
            bootstrap.OfflineUsers,
            Descriptor.CommandType,
            Descriptor.RequiredPermission,
            additionalPermission,
            parsedCommand is HybridEdgePosCustomerBalanceAdjustmentCommandV1 balanceCommand
                ? balanceCommand.Reversal is null
                    ? balanceCommand.AdjustmentType
                    : "ManualAdjustment"
                : string.Empty);
    }

    /// <summary>
    /// Static and driven only by its arguments, so it can be called apart from an instance. For
    /// example, take a principal who is not an owner, lacks the extra grants and holds the required
    /// permission. If the roster has one owner holding the additional permission, the result is
    /// false. If no owner holds it, or the roster is empty, the result is true.
    /// </summary>
    internal static bool HasAdditionalGrant(
        PosBootstrapPrincipalSnapshotV1 principal,
        PosOfflineUserSetV1 roster,
        string commandType,
        string requiredPermission,
        string additionalPermission,
        string balanceAdjustmentType)
    {
        // Lookups use Contains with an ordinal comparer, so "customer.edit" and "Customer.Edit"
        // count as different permissions.
        ImmutableArray<string> grants = principal.GrantedPermissions;
        // A business owner, or a principal holding the grants that
        // HybridEdgeCommandUserGrantsV1.HasAdditional asks for, passes at once. Permission names
        // are compared ordinally, so they are case-sensitive.
        if (principal.IsBusinessOwner ||
            HybridEdgeCommandUserGrantsV1.HasAdditional(
                commandType,
                balanceAdjustmentType,
                permission => grants.Contains(permission, StringComparer.Ordinal)))
        {
            // An owner passes even without the required permission, because the roster and
            // base-permission checks below are not reached.
            return true;
        }
        // Otherwise the principal needs the base permission, and only while no business owner in
        // the offline roster holds the additional permission, so that an owner can keep the
        // additional grant for themselves.
        return !roster.Users.Any(user =>
                user.IsBusinessOwner &&
                user.GrantedPermissions.Contains(
                    additionalPermission,
                    StringComparer.Ordinal)) &&
            grants.Contains(requiredPermission, StringComparer.Ordinal);
    }

    /// <summary>
    /// Builds the side effect that the command journal commits together with an accepted command.
    /// </summary>
    private IHybridEdgeCommandJournalV2TransactionalSideEffect CreateOverlaySideEffect(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgeOperationIntakeRequestV2 request,
        object parsedCommand,
        string resultSha256)
    {
        // The writes are built lazily from the command hash supplied by the journal, so each
        // overlay row records both the command and result hashes. Transfer commands produce
        // several writes. Every other command produces exactly one, and a payload of an unknown
        // type throws.
        IHybridEdgeCommandJournalV2TransactionalSideEffect orderTableTransferSideEffect =
            HybridEdgePosOrderTableTransferOverlaySideEffectV2.Create(
                _overlayStore,
                commandSha256 => parsedCommand switch
                {
                    HybridEdgePosCustomerBalanceTransferCommandV1 balanceTransfer =>
                        HybridEdgeCustomerOperationalOverlayV1
                            .CreateCustomerBalanceTransferWrites(
                                binding.BusinessId,
                                binding.NodeId,
                                request.OperationId,
                                balanceTransfer,
                                request.CreatedAtUtc!.Value,
                                commandSha256,
                                resultSha256),
                    HybridEdgePosOrderCustomerAccountTransferCommandV1 accountTransfer =>
                        HybridEdgeCustomerOperationalOverlayV1
                            .CreateOrderCustomerAccountTransferWrites(
                                binding.BusinessId,
                                binding.NodeId,
                                request.OperationId,
                                accountTransfer,
                                request.CreatedAtUtc!.Value,
                                commandSha256,
                                resultSha256),
                    HybridEdgePosOrderCustomerAccountTransferReversalCommandV1 reversal =>
                        HybridEdgeCustomerOperationalOverlayV1
                            .CreateOrderCustomerAccountTransferReversalWrites(
                                binding.BusinessId,
                                binding.NodeId,
                                request.OperationId,
                                reversal,
                                request.CreatedAtUtc!.Value,
                                commandSha256,
                                resultSha256),
                    _ => new[]
                    {
                        parsedCommand is HybridEdgePosCustomerUpdateCommandV1 customer
                            ? HybridEdgeCustomerOperationalOverlayV1.CreateCustomerWrite(
                                binding.BusinessId,
                                binding.NodeId,
                                request.OperationId,
                                customer,
                                request.CreatedAtUtc!.Value,
                                commandSha256,
                                resultSha256)
                            : parsedCommand is
                                HybridEdgePosCustomerBalanceAdjustmentCommandV1 balance
                                ? HybridEdgeCustomerOperationalOverlayV1
                                    .CreateCustomerBalanceWrite(
                                        binding.BusinessId,
                                        binding.NodeId,
                                        request.OperationId,
                                        balance,
                                        request.CreatedAtUtc!.Value,
                                        commandSha256,
                                        resultSha256)
                                : parsedCommand is
                                    HybridEdgePosOrderCustomerBindingCommandV1 order
                                    ? HybridEdgeCustomerOperationalOverlayV1
                                        .CreateOrderWrite(
                                            binding.BusinessId,
                                            binding.NodeId,
                                            request.OperationId,
                                            Descriptor.CommandType,
                                            order,
                                            request.CreatedAtUtc!.Value,
                                            commandSha256,
                                            resultSha256)
                                    : throw new InvalidDataException(
                                        "The customer operational overlay has no command payload."),
                    },
                });
        // A customer edit carrying a card or address changes keeps them pending beside the overlay,
        // so the card read shows them until the cloud's customer read includes them.
        if (parsedCommand is HybridEdgePosCustomerUpdateCommandV1 { Card: not null } cardUpdate)
        {
            // The pending card effect wraps the overlay effect passed in, so each later wrapper
            // receives the whole chain built so far.
            orderTableTransferSideEffect = BridgeGuestServiceStore.CreatePendingCardSideEffect(
                orderTableTransferSideEffect, binding.BusinessId, binding.NodeId, request.OperationId,
                cardUpdate, request.CreatedAtUtc!.Value);
        }

        // The property pattern does not match when Addresses is null or empty. An edit carrying
        // both a card and addresses ends up with the card effect nested inside the addresses
        // effect.
        if (parsedCommand is HybridEdgePosCustomerUpdateCommandV1 { Addresses.Count: > 0 } addressUpdate)
        {
            orderTableTransferSideEffect = BridgeGuestServiceStore.CreatePendingAddressesSideEffect(
                orderTableTransferSideEffect, binding.BusinessId, binding.NodeId, request.OperationId,
                addressUpdate, request.CreatedAtUtc!.Value);
        }

        // Cash taken on a customer account goes into the local till as its cash movement.
        if (parsedCommand is HybridEdgePosCustomerBalanceAdjustmentCommandV1
            {
                AdjustmentType: HybridEdgePosCustomerBalanceAdjustmentCommandV1.Debit,
                PaymentMethod: DraviLin.PosKernel.Customers.PosCustomerCollection.CashPaymentMethod,
            } collection
            && UsesLocalCashLane())
        {
            // This repeats the condition that required an open shift during admission. The till
            // movement records the binding's user, the operation id and the collection's amount
            // and description.
            orderTableTransferSideEffect = _localCash!.CreateCustomerCollectionCashSideEffect(
                orderTableTransferSideEffect, binding.BusinessId, binding.NodeId, binding.UserId,
                request.OperationId, collection.Amount, collection.Description);
        }

        // With no local current-order store, only the overlay writes are staged.
        if (_localCurrentStore is null)
        {
            // Without the current-order store, order commands are still accepted; only the
            // overlay, pending and cash effects are committed.
            return orderTableTransferSideEffect;
        }
        // Only order binding and order account transfer commands re-materialize the local current
        // order, keyed by business, node and order, at the order version the command expected. A
        // transfer reversal and the customer-level commands leave that store untouched.
        IHybridEdgeCommandJournalV2TransactionalSideEffect? orderUpdateSideEffect =
            parsedCommand is HybridEdgePosOrderCustomerBindingCommandV1 orderCommand
            ? _localCurrentStore.CreateMaterializeTransactionalSideEffect(
                new LocalCurrentOrderKey(
                    binding.BusinessId,
                    binding.NodeId,
                    orderCommand.OrderStableSyncId),
                orderCommand.ExpectedOrderVersion)
            : parsedCommand is HybridEdgePosOrderCustomerAccountTransferCommandV1 transferCommand
                ? _localCurrentStore.CreateMaterializeTransactionalSideEffect(
                    new LocalCurrentOrderKey(
                        binding.BusinessId,
                        binding.NodeId,
                        transferCommand.OrderStableSyncId),
                    transferCommand.ExpectedOrderVersion)
                : null;
        // When both apply, the two side effects are composed so the overlay writes and the order
        // update take part in the same journal transaction.
        return orderUpdateSideEffect is null
            ? orderTableTransferSideEffect
            : _localCurrentStore.ComposeTransactionalSideEffects(
                orderTableTransferSideEffect,
                orderUpdateSideEffect);
    }

    /// <summary>
    /// Local cash writes are used only when both the cash store and the configuration were supplied
    /// and the simple trust policy is active for the current configuration.
    /// </summary>
    private bool UsesLocalCashLane() =>
        _localCash is not null &&
        _configuration is not null &&
        HybridEdgeSimpleTrustPolicy.IsActiveFor(_configuration.GetConfiguration());

    /// <summary>
    /// This is the single rejection reason shared by all parse failures in this strategy.
    /// </summary>
    private static HybridEdgePosCommandAdmissionEvaluationV2 Reject() =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
            "customer_operational_kernel_rejected");
}
