/*
 * Turns a typed offline payment refund or reversal command into kernel evidence by checking it
 * against the exact signed bundle generations it pinned, the offline capability lease, local
 * payment records and, for drawer payments, the cash shift. Every entry point funnels into one of
 * two core methods, which run in a fixed order: descriptor and lease binding, pinned generations
 * by index, payload parsing, bootstrap, policy and reversal targets, source selection, source
 * checks, cash state, and last the kernel. A connection and transaction are either both given, in
 * which case local source and shift reads go through them, or both null. Evidence that cannot be
 * derived raises InvalidDataException, while kernel outcomes that need Cloud and a cash shift that
 * moved past its claim raise their own exceptions so callers can route them differently. The
 * command's canonical payload buffer is zeroed when each evaluation ends.
 */
using Microsoft.Data.Sqlite;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Serilog;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosPaymentRefundKernelEvidenceEvaluator(
    HybridEdgePosLocalPaymentSourceEvidenceResolverV1 localSourceResolver,
    HybridEdgeOfflineCapabilityLeaseStateStoreV2 leaseStateStore,
    HybridEdgeOfflineCashRegisterFenceStateStoreV2 cashFenceStateStore,
    HybridEdgeCurrentCashShiftStateResolver currentCashShiftResolver)
    : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
      IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// Envelope parsing is strict: no case folding, unknown members rejected and nesting capped at
    /// 8, so a fence envelope carrying extra or differently cased fields fails to deserialize
    /// instead of being partly read.
    /// </summary>
    private static readonly JsonSerializerOptions EnvelopeJson = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 8,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Each of the four constructor dependencies is checked for null when the instance is built, so
    /// a missing store fails at construction rather than on the first command.
    /// </summary>
    private readonly HybridEdgePosLocalPaymentSourceEvidenceResolverV1 _localSourceResolver =
        localSourceResolver ?? throw new ArgumentNullException(nameof(localSourceResolver));

    /// <summary>
    /// Looked up by exact lease identity, id, epoch, token hash and parent lease, both for the cash
    /// state of drawer payments and for the reversal authorization lease.
    /// </summary>
    private readonly HybridEdgeOfflineCapabilityLeaseStateStoreV2 _leaseStateStore =
        leaseStateStore ?? throw new ArgumentNullException(nameof(leaseStateStore));

    /// <summary>
    /// Supplies the stored cash-register fence for a found lease; its envelope is then compared
    /// with the pinned fence generation.
    /// </summary>
    private readonly HybridEdgeOfflineCashRegisterFenceStateStoreV2 _cashFenceStateStore =
        cashFenceStateStore ?? throw new ArgumentNullException(nameof(cashFenceStateStore));

    /// <summary>
    /// Reads the live cash shift, either through its own connection or inside the caller's SQLite
    /// transaction.
    /// </summary>
    private readonly HybridEdgeCurrentCashShiftStateResolver _currentCashShiftResolver =
        currentCashShiftResolver ?? throw new ArgumentNullException(nameof(currentCashShiftResolver));

    /// <summary>
    /// Interface entry for a new refund command outside any transaction: runs the full exact
    /// evaluation and returns only the command and result hashes, dropping the kernel result,
    /// payload and source.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// New-command path without a transaction: the local source and the live shift are read through
    /// the resolvers' standalone overloads, and the cash state comes from the live shift.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentRefundExactEvaluation> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection: null,
            transaction: null,
            isExisting: false,
            cancellationToken);
    }


    /// <summary>
    /// Same as the overload above, but the connection and transaction are passed down to the source
    /// and shift resolvers, so their reads run inside the caller's transaction.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentRefundExactEvaluation> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection,
            transaction,
            isExisting: false,
            cancellationToken);
    }

    /// <summary>
    /// Explicit implementation of the transactional interface; connection and transaction come
    /// first here, as in the transactional EvaluateExistingAsync, unlike the EvaluateExactAsync
    /// overloads.
    /// </summary>
    ValueTask<HybridEdgeCommandKernelEvidenceV2> IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator.EvaluateAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateTransactionalEvidenceAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    /// <summary>
    /// Returns only the Evidence hashes of a transactional new-command evaluation.
    /// </summary>
    private async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateTransactionalEvidenceAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// Existing-command path: the cash state is rebuilt from the payload's claim and the live shift
    /// is never read, so a command that is already recorded is judged on the claim it carried.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentRefundExactEvaluation> EvaluateExistingExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection: null,
            transaction: null,
            isExisting: true,
            cancellationToken);
    }


    /// <summary>
    /// Hash-only form of the existing-command evaluation without a transaction.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExistingExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// Existing-command path inside the caller's transaction; the transaction still reaches the
    /// local source resolver, though no live shift is read.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentRefundExactEvaluation> EvaluateExistingExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection,
            transaction,
            isExisting: true,
            cancellationToken);
    }

    /// <summary>
    /// Hash-only form of the transactional existing-command evaluation.
    /// </summary>
    internal async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateExistingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExistingExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection,
            transaction,
            cancellationToken).ConfigureAwait(false)).Evidence;
    }

    /// <summary>
    /// Derives the refund kernel input from the exact pinned generations: bootstrap, payment
    /// policy and signed reversal targets, the refunded payment's source and, for a drawer refund,
    /// the cash state. A new command is checked against the live shift; an existing one rebuilds
    /// the cash state from its claim. A cloud-only outcome is reported apart from bad evidence.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentRefundExactEvaluation> EvaluateExactCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        bool isExisting,
        CancellationToken cancellationToken)
    {
        // Null arguments throw ArgumentNullException rather than InvalidDataException, so callers
        // can tell a programming error from bad evidence.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // A connection without a transaction, or the reverse, is rejected as bad evidence; the
        // later branches use the transactional resolver overloads only when both are present.
        if ((connection is null) != (transaction is null)) throw InvalidEvidence();
        cancellationToken.ThrowIfCancellationRequested();
        // The descriptor check runs before any payload bytes are read, so a command of the wrong
        // type or contract never reaches payload parsing.
        HybridEdgePosCommandDescriptorV2 descriptor = RequireDescriptor(command);
        // The lease permissions, lease id and fencing epoch are checked before parsing; any
        // mismatch throws InvalidDataException.
        RequireLeaseBinding(command, offlineLeaseBinding, descriptor);
        // Starts as an empty array so the finally block can zero it even if reading the payload
        // throws.
        byte[] payloadBytes = [];
        try
        {
            // The bytes read here are zeroed in the finally block on every exit path, so nothing
            // may keep a reference to this array after the method returns.
            payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            // The list of bundle types is derived from the descriptor and payload together; its
            // order fixes the order in which the command's pins must appear.
            ImmutableArray<string> requiredBundleTypes =
                HybridEdgeTypedPosCommandV2.ResolveRequiredBundleTypes(descriptor, payloadBytes);
            // Returns the generations in required-type order after checking each against its pin,
            // its signature flag and its payload hash.
            ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> requiredGenerations =
                RequireExactGenerations(command, exactGenerations, requiredBundleTypes);
            // Parsing happens only after the generations are verified, on the same canonical bytes
            // the bundle types were derived from.
            HybridEdgePosPaymentRefundPayloadV1 payload = HybridEdgePosPaymentRefundPayloadV1.Parse(payloadBytes);
            // Binds the command's aggregate id and version to the payload's order before any
            // bundle content is used.
            RequireAggregateBinding(command, payload);
            // Each bundle type needed below must appear exactly once among the verified
            // generations.
            HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration =
                RequireGeneration(requiredGenerations, "pos-bootstrap-v1");
            // The bootstrap is mapped with the pin's payload hash as its digest, and with the
            // command's business, user scope hash and role version as the expected scope.
            PosBootstrapKernelSnapshot bootstrap =
                PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    bootstrapGeneration.CanonicalPayloadUtf8,
                    bootstrapGeneration.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            HybridEdgeCommandJournalV2ExactGeneration policyGeneration =
                RequireGeneration(requiredGenerations, "pos-payment-policy-v1");
            // The policy payload is parsed and validated for the same business, user scope and
            // role version as the command.
            PosPaymentPolicyPayloadV1 policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                policyGeneration.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            HybridEdgeCommandJournalV2ExactGeneration targetsGeneration =
                RequireGeneration(requiredGenerations, "pos-payment-reversal-targets-v2");
            // The targets validator also receives the generation's issue time, which
            // RequireGenerationValidity then requires to equal the targets' capture time.
            PosPaymentReversalTargetsPayloadV2 targets =
                PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                    targetsGeneration.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    targetsGeneration.IssuedAtUtc);
            // Policy and targets must be at their pinned snapshot versions, and the command time
            // inside the targets' window, before a source is chosen.
            RequireGenerationValidity(command, policy, targets, policyGeneration.Pin, targetsGeneration);
            // Picks the source payment from the signed targets, or from the local store when the
            // signed target is missing, differs, or a customer mutation must be checked.
            PosPaymentReversalTargetV2 source = await ResolveSourceTargetAsync(
                    command, payload, policy, targets, connection, transaction, cancellationToken)
                .ConfigureAwait(false);
            // The tender may have left the policy since the payment; the signed source still
            // names its collection mode.
            PosPaymentPolicyTenderV1? tender = policy.PaymentTypes
                .Where(candidate => Fixed(candidate.SyncId, payload.PaymentTypeStableSyncId))
                .Take(2)
                .ToArray() switch
            {
                [] => null,
                [var single] => single,
                _ => throw InvalidEvidence()
            };
            // When the tender is gone from the policy, null is passed on and the source check
            // treats it as passing the collection-mode comparison; two matching tenders were
            // already rejected above.
            RequireExactSourceEvidence(payload, bootstrap, tender!, source, descriptor);
            // The claim is rebuilt from the payload fields in this order: register, shift,
            // register epoch, shift version and expected closing amount.
            PosCashRegisterClaim? claim = payload.CashClaim is null
                ? null
                : new PosCashRegisterClaim(
                    payload.CashClaim.RegisterSyncId,
                    payload.CashClaim.CashShiftSyncId,
                    payload.CashClaim.RegisterEpoch,
                    payload.CashClaim.CashShiftVersion,
                    payload.CashClaim.ExpectedClosingAmount);
            // Existing commands take the cash state from the claim alone; new commands must also
            // match the lease, the stored and pinned fence, the shift snapshot and the live shift.
            PosPaymentRefundCashStateSnapshot? cashState = isExisting
                ? CreateExistingCashState(source, claim)
                : await ResolveCurrentCashStateAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        source,
                        claim,
                        connection,
                        transaction,
                        cancellationToken)
                    .ConfigureAwait(false);
            // The kernel command takes the requested values from the payload and the identity,
            // idempotency key and time from the command, so the kernel can compare what was asked
            // with the snapshot built next.
            PosPaymentRefundCommand kernelCommand = new(
                command.OperationId,
                command.IdempotencyKey,
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                payload.PaymentSourceOperationId,
                payload.ExpectedPaymentRevision,
                payload.PaymentTypeStableSyncId,
                payload.RequestedAmount,
                payload.CurrencyCode,
                payload.Reason,
                payload.OriginalPaymentReceiptId,
                payload.OriginalPaymentResultSha256,
                payload.AuthorizationProofSha256,
                command.CreatedAtUtc,
                claim);
            // The snapshot takes order, payment and amounts from the resolved source, not the
            // payload, except the authorization proof hash. Example: amount 120.00, captured
            // 100.00, refunded 30.00 gives 70.00 refundable and 20.00 change.
            PosPaymentRefundSnapshot snapshot = new(
                source.OrderStableSyncId,
                source.OrderVersion,
                source.SourcePaymentOperationId,
                source.PaymentRevision,
                source.PaymentTypeStableSyncId,
                source.Currency,
                source.OriginalPaymentReceiptId,
                source.OriginalPaymentResultSha256,
                payload.AuthorizationProofSha256,
                MapReversalCollectionMode(source.CollectionMode),
                source.CapturedAmount,
                source.RefundedAmount,
                RoundMoney(source.CapturedAmount - source.RefundedAmount),
                RoundMoney(source.Amount - source.CapturedAmount),
                source.AffectsCashDrawer,
                cashState);
            // The kernel decides acceptance; this method only turns its outcome into exceptions or
            // evidence.
            PosPaymentRefundResult result = PosPaymentRefundKernel.Evaluate(kernelCommand, snapshot);
            // Cloud-required outcomes throw their own exception carrying the kernel's reason code,
            // so the caller can route them instead of treating them as invalid evidence.
            if (result.Disposition == PosPaymentRefundDisposition.RequiresCloud)
                throw new HybridEdgePosPaymentRefundRequiresCloudException(result.ReasonCode);
            // Any other non-accepted result, or an accepted one missing either hash, is reported
            // as invalid evidence.
            if (!result.IsAccepted || result.CommandSha256 is null || result.ResultSha256 is null)
                throw InvalidEvidence();
            // Returns the hashes together with the full result, the parsed payload and the chosen
            // source for callers that need more than the evidence.
            return new HybridEdgePosPaymentRefundExactEvaluation(
                new HybridEdgeCommandKernelEvidenceV2(result.CommandSha256, result.ResultSha256),
                result,
                payload,
                source);
        }
        finally
        {
            // Zeroing here covers the accepted, cloud-required, cash-conflict and invalid-evidence
            // exits alike.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// For the existing-command path, the cash state is rebuilt from the claim alone, without
    /// reading the live shift. The claim must be present exactly when the source affects the cash
    /// drawer.
    /// </summary>
    private static PosPaymentRefundCashStateSnapshot? CreateExistingCashState(
        PosPaymentReversalTargetV2 sourceTarget,
        PosCashRegisterClaim? claim)
    {
        // A source outside the cash drawer must come with no claim and yields no cash state.
        if (!sourceTarget.AffectsCashDrawer)
        {
            if (claim is not null)
                throw InvalidEvidence();
            return null;
        }
        // A drawer source requires a claim; without one there is nothing to rebuild the state
        // from.
        if (claim is null)
            throw InvalidEvidence();
        // The snapshot copies the claim's five values, sets the currency to the literal shown and
        // marks the shift open, without any live shift read to confirm either.
        return new PosPaymentRefundCashStateSnapshot(
            claim.RegisterStableSyncId,
            claim.CashShiftStableSyncId,
            claim.RegisterEpoch,
            claim.CashShiftVersion,
            claim.ExpectedClosingAmount,
            "TRY",
            true);
    }

    /// <summary>
    /// Chooses the reversal target that backs a refund. The signed target is returned when it
    /// matches exactly; otherwise local evidence must be usable. Both paths check any customer
    /// restore mutation against the command's operation id and requested amount.
    /// </summary>
    private async Task<PosPaymentReversalTargetV2> ResolveSourceTargetAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentRefundPayloadV1 payload,
        PosPaymentPolicyPayloadV1 policy,
        PosPaymentReversalTargetsPayloadV2 targets,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Signed targets are matched on source operation, order and order version. More than one
        // match makes the evidence ambiguous and is rejected.
        PosPaymentReversalTargetV2[] signedMatches = targets.Targets.Where(candidate =>
            Fixed(candidate.SourcePaymentOperationId, payload.PaymentSourceOperationId) &&
            Fixed(candidate.OrderStableSyncId, payload.OrderStableSyncId) &&
            candidate.OrderVersion == payload.ExpectedOrderVersion).Take(2).ToArray();
        if (signedMatches.Length > 1)
            throw InvalidEvidence();
        // Exact means the single signed match also carries the payload's receipt id and original
        // result hash; a match on the three keys with a different receipt counts as no signed
        // source.
        bool hasExactSignedSource = signedMatches.Length == 1 &&
            Fixed(signedMatches[0].OriginalPaymentReceiptId, payload.OriginalPaymentReceiptId) &&
            Fixed(signedMatches[0].OriginalPaymentResultSha256, payload.OriginalPaymentResultSha256);
        // Returns early only when the signed target matches exactly and the payload carries no
        // customer mutation. With a mutation, the restore must be checked against the original
        // mutation or the local source.
        if (hasExactSignedSource && payload.CustomerFinancialMutation is null)
            return signedMatches[0];

        // Only an exact signed source can provide an original mutation; when it has none, or there
        // is no exact source, the local evidence decides.
        HybridEdgeCustomerFinancialMutationV1? originalMutation =
            hasExactSignedSource ? signedMatches[0].OriginalCustomerFinancialMutation : null;
        // When the signed target carries its own original customer mutation, the restore is
        // verified against it and the local store is not consulted.
        if (originalMutation is not null)
        {
            // The static check compares the signed original mutation, source operation and
            // captured amount with the payload's mutation, the command's operation id and the
            // requested amount.
            HybridEdgePosLocalPaymentSourceEvidenceV1.RequireExactCustomerRestoreMutation(
                originalMutation,
                signedMatches[0].SourcePaymentOperationId,
                signedMatches[0].CapturedAmount,
                payload.CustomerFinancialMutation,
                command.OperationId,
                payload.RequestedAmount);
            return signedMatches[0];
        }

        // Both resolver overloads take the same arguments; the transactional one reads inside the
        // caller's transaction. A null result means no local source was found and is rejected
        // below.
        HybridEdgePosLocalPaymentSourceEvidenceV1? localEvidence = connection is null || transaction is null
            ? await _localSourceResolver.ResolveAsync(
                command.BusinessId,
                command.NodeId,
                payload.OrderStableSyncId,
                payload.PaymentSourceOperationId,
                payload.ExpectedOrderVersion,
                policy,
                payload.PaymentTypeStableSyncId,
                targets,
                cancellationToken)
                .ConfigureAwait(false)
            : await _localSourceResolver.ResolveAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                payload.OrderStableSyncId,
                payload.PaymentSourceOperationId,
                payload.ExpectedOrderVersion,
                policy,
                payload.PaymentTypeStableSyncId,
                targets,
                cancellationToken)
                .ConfigureAwait(false);
        // A local source that is missing, already reversed, or has no capacity left to return
        // cannot back a refund.
        if (localEvidence is null || localEvidence.IsReversed || localEvidence.RemainingReturnCapacity <= 0m)
            throw InvalidEvidence();
        // The local evidence checks the payload's customer mutation against its own record of the
        // original payment.
        localEvidence.RequireExactCustomerRestoreMutation(
            payload.CustomerFinancialMutation,
            command.OperationId,
            payload.RequestedAmount);
        // An exact signed source still wins when it exists, so the local lookup here only served
        // to verify the customer mutation.
        if (hasExactSignedSource)
            return signedMatches[0];
        // Without an exact signed match, the target is built from the local evidence.
        return localEvidence.CreateReversalTarget();
    }

    /// <summary>
    /// Checks a drawer payment's cash claim against the lease, the stored fence, the pinned fence
    /// and shift snapshot generations and the live shift, and returns the cash state the kernel
    /// sees. Shared by new refunds and by all reversals.
    /// </summary>
    private async Task<PosPaymentRefundCashStateSnapshot?> ResolveCurrentCashStateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        PosPaymentReversalTargetV2 sourceTarget,
        PosCashRegisterClaim? claim,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Same claim-presence rule as the existing-command path: no drawer, no claim, no state.
        if (!sourceTarget.AffectsCashDrawer)
        {
            if (claim is not null)
                throw InvalidEvidence();
            return null;
        }
        if (claim is null)
            throw InvalidEvidence();
        // Building the identity also checks the command's user id form, lease id and fencing epoch
        // against the binding.
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity = CreateIdentity(command, offlineLeaseBinding);
        // The lease id must be in canonical lowercase hyphenated form before it is used for the
        // lookup.
        Guid canonicalLeaseId = ParseCanonicalLeaseId(offlineLeaseBinding.LeaseId);
        // The lease is looked up by every binding field; when no exact match comes back, the claim
        // cannot be tied to a lease and is rejected.
        HybridEdgeOfflineCapabilityLeaseStateV2? lease = await _leaseStateStore.FindExactAsync(
            identity,
            canonicalLeaseId,
            offlineLeaseBinding.FencingEpoch,
            offlineLeaseBinding.CapabilityTokenSha256,
            offlineLeaseBinding.ParentPrincipalLeaseId,
            cancellationToken)
            .ConfigureAwait(false);
        if (lease is null)
            throw InvalidEvidence();
        // The stored fence is loaded for the found lease; a missing fence is invalid evidence.
        HybridEdgeOfflineCashRegisterFenceStateV2? cashFence = await _cashFenceStateStore.LoadExactAsync(
            identity,
            lease,
            cancellationToken).ConfigureAwait(false);
        if (cashFence is null)
            throw InvalidEvidence();
        // The stored fence must equal the pinned fence generation byte for byte before the pinned
        // payload is parsed below.
        EnsureExactFenceGeneration(exactGenerations, lease, cashFence);
        // The pinned fence is validated against the command and binding identity and against the
        // claim's register and register epoch.
        PosCashRegisterFencePayloadV2 capturedFence = PosCashRegisterFencePayloadV2Validator.ParseAndValidate(
            exactGenerations.Require("pos-cash-register-fence-v2").CanonicalPayloadUtf8,
            command.BusinessId,
            command.NodeId,
            command.DeviceId,
            offlineLeaseBinding.CloudBridgeDeviceId.ToString("D"),
            offlineLeaseBinding.BridgeTokenId.ToString("D"),
            command.UserId,
            command.UserScopeSha256,
            command.RoleVersion,
            offlineLeaseBinding.LeaseId,
            offlineLeaseBinding.FencingEpoch,
            claim.RegisterStableSyncId,
            claim.RegisterEpoch);
        // The fence must name the claimed register, shift and epoch and the source currency, and
        // the command time must fall in the half-open window from NotBeforeUtc up to ExpiresAtUtc.
        if (!string.Equals(claim.RegisterStableSyncId, capturedFence.RegisterSyncId, StringComparison.Ordinal) ||
            !string.Equals(claim.CashShiftStableSyncId, capturedFence.ShiftSyncId, StringComparison.Ordinal) ||
            claim.RegisterEpoch != capturedFence.RegisterEpoch ||
            !string.Equals(sourceTarget.Currency, capturedFence.Currency, StringComparison.Ordinal) ||
            command.CreatedAtUtc < capturedFence.NotBeforeUtc ||
            command.CreatedAtUtc >= capturedFence.ExpiresAtUtc)
            throw InvalidEvidence();
        // The shift lifecycle snapshot is taken from the exact generation set, like the fence, and
        // parsed for the command's business, user scope and role version.
        PosCashShiftLifecycleSnapshotPayloadV1 shiftSnapshot =
            PosCashShiftLifecycleSnapshotPayloadV1Validator.ParseAndValidate(
                exactGenerations.Require("pos-cash-shift-lifecycle-snapshot-v1").CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
        // The snapshot must be scoped to this command's business, node, device, bridge and user,
        // with no branch.
        RequireExactShiftScope(command, offlineLeaseBinding, shiftSnapshot);
        // The live shift is resolved from the snapshot, through the caller's transaction when one
        // is given. Example: a claim at version 7 against an open matching shift at version 8 ends
        // in a cash conflict; at version 7 with a different closing amount it ends in invalid
        // data.
        HybridEdgeCurrentCashShiftState currentShift = connection is null || transaction is null
            ? await _currentCashShiftResolver.ResolveAsync(
                command.BusinessId,
                command.NodeId,
                shiftSnapshot,
                cancellationToken).ConfigureAwait(false)
            : await _currentCashShiftResolver.ResolveAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                shiftSnapshot,
                cancellationToken).ConfigureAwait(false);
        // A shift that is still open on the same register and shift, with the same currency, but
        // whose version has moved past the claimed one, means another cash movement landed after
        // the claim was made. That case is reported as a cash conflict rather than invalid
        // evidence, so it must be tested before the general mismatch check below, which would
        // otherwise catch it first.
        if (currentShift.IsOpen &&
            currentShift.RegisterStableSyncId == claim.RegisterStableSyncId &&
            currentShift.CashShiftStableSyncId == claim.CashShiftStableSyncId &&
            currentShift.RegisterEpoch >= claim.RegisterEpoch &&
            currentShift.CurrencyCode == sourceTarget.Currency &&
            currentShift.Version > claim.CashShiftVersion)
            throw new HybridEdgePosPaymentRefundCashConflictException();
        // Any other difference between the live shift and the claim is rejected. The register
        // epoch may be newer than the claim, but the version and the expected closing amount must
        // match exactly, and the shift must be open.
        if (!currentShift.IsOpen ||
            !string.Equals(currentShift.RegisterStableSyncId, claim.RegisterStableSyncId, StringComparison.Ordinal) ||
            !string.Equals(currentShift.CashShiftStableSyncId, claim.CashShiftStableSyncId, StringComparison.Ordinal) ||
            currentShift.RegisterEpoch < claim.RegisterEpoch ||
            currentShift.Version != claim.CashShiftVersion ||
            currentShift.ExpectedClosingAmount != claim.ExpectedClosingAmount ||
            !string.Equals(currentShift.CurrencyCode, sourceTarget.Currency, StringComparison.Ordinal))
            throw new InvalidDataException(
                "The payment-refund current cash binding differs: " +
                $"Open={currentShift.IsOpen}, " +
                $"RegisterMatches={currentShift.RegisterStableSyncId == claim.RegisterStableSyncId}, " +
                $"ShiftMatches={currentShift.CashShiftStableSyncId == claim.CashShiftStableSyncId}, " +
                $"Epoch={currentShift.RegisterEpoch}/{claim.RegisterEpoch}, " +
                $"Version={currentShift.Version}/{claim.CashShiftVersion}, " +
                $"BalanceMatches={currentShift.ExpectedClosingAmount == claim.ExpectedClosingAmount}, " +
                $"CurrencyMatches={currentShift.CurrencyCode == sourceTarget.Currency}.");
        // The returned snapshot takes its epoch and closing amount from the claim. Register,
        // shift, version and currency come from the live shift, which has just been shown to agree
        // with the claim.
        return new PosPaymentRefundCashStateSnapshot(
            currentShift.RegisterStableSyncId,
            currentShift.CashShiftStableSyncId,
            claim.RegisterEpoch,
            currentShift.Version,
            claim.ExpectedClosingAmount,
            currentShift.CurrencyCode,
            currentShift.IsOpen);
    }

    /// <summary>
    /// The stored fence must agree with the lease, and its envelope must match the pinned
    /// generation in three ways: payload hash, envelope hash used as the generation id, and the
    /// exact canonical payload bytes.
    /// </summary>
    private static void EnsureExactFenceGeneration(
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseStateV2 lease,
        HybridEdgeOfflineCashRegisterFenceStateV2 fence)
    {
        // The fence must first agree with the lease under the fence contract, before its envelope
        // is read.
        HybridEdgeOfflineCashRegisterFenceStateContractV2.ValidateAgainstLease(fence, lease);
        HybridEdgeCommandJournalV2ExactGeneration generation =
            exactGenerations.Require("pos-cash-register-fence-v2");
        byte[] envelopeBytes = [];
        byte[] payloadBytes = [];
        try
        {
            // The canonical envelope bytes are parsed with the strict options above, so extra or
            // differently cased members fail here.
            envelopeBytes = fence.GetCanonicalEnvelopeUtf8();
            EdgeBundleEnvelopeV1? envelope = JsonSerializer.Deserialize<EdgeBundleEnvelopeV1>(
                envelopeBytes,
                EnvelopeJson);
            // A JSON null literal deserializes to null and is rejected rather than read as an
            // empty envelope.
            if (envelope is null)
                throw InvalidEvidence();
            // The payload is decoded from the envelope so it can be compared with the pinned
            // bytes.
            payloadBytes = envelope.DecodeCanonicalPayloadUtf8();
            // Three checks: the envelope's payload hash against the pin's hash, the stored
            // envelope hash against the pin's generation id, and the decoded bytes against the
            // pinned bytes in fixed time.
            if (!Fixed(envelope.PayloadSha256, generation.Pin.PayloadSha256) ||
                !Fixed(fence.EnvelopeSha256, generation.Pin.GenerationId) ||
                !CryptographicOperations.FixedTimeEquals(payloadBytes, generation.CanonicalPayloadUtf8.Span))
                throw InvalidEvidence();
        }
        finally
        {
            // The buffers start empty, so zeroing is harmless if deserialization throws before
            // they are filled.
            CryptographicOperations.ZeroMemory(envelopeBytes);
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// The user id must be a non-empty GUID in lowercase "D" form, written exactly as it
    /// round-trips. The command's lease id and fencing epoch must also equal the binding's.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateIdentity(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        // Example: an uppercase user id parses but fails the round-trip comparison with the
        // lowercase form, so it is rejected; the all-zero GUID is rejected as well.
        if (!Guid.TryParseExact(
                command.UserId,
                "D",
                out Guid userId) ||
            userId == Guid.Empty ||
            !string.Equals(command.UserId, userId.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(command.PermissionLeaseId, binding.LeaseId, StringComparison.Ordinal) ||
            command.FencingEpoch != binding.FencingEpoch)
            throw InvalidEvidence();
        // The descriptor checks that ran earlier reject any branch id, so here the branch is
        // passed as null; the checked cast would throw OverflowException for a value beyond int.
        return HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
            command.Descriptor,
            command.BusinessId,
            command.BranchId.HasValue ? checked((int)command.BranchId.Value) : null,
            command.NodeId,
            command.DeviceId,
            binding.CloudBridgeDeviceId,
            binding.BridgeTokenId,
            userId,
            command.UserScopeSha256,
            command.RoleVersion);
    }

    /// <summary>
    /// Accepts only the canonical lowercase hyphenated form and rejects the empty GUID, so two
    /// spellings of the same lease id cannot both pass.
    /// </summary>
    private static Guid ParseCanonicalLeaseId(string value)
    {
        // Example: a brace-wrapped id fails the D-format parse, and an uppercase one fails the
        // round-trip comparison with the lowercase form.
        if (!Guid.TryParseExact(
                value,
                "D",
                out Guid leaseId) ||
            leaseId == Guid.Empty ||
            !string.Equals(value, leaseId.ToString("D"), StringComparison.Ordinal))
            throw InvalidEvidence();
        return leaseId;
    }

    /// <summary>
    /// Compares every scope field of the shift snapshot with the command and binding; GUIDs from
    /// the binding are compared in lowercase hyphenated form.
    /// </summary>
    private static void RequireExactShiftScope(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding,
        PosCashShiftLifecycleSnapshotPayloadV1 snapshot)
    {
        PosCashRegisterFenceScopeV2 scope = snapshot.Scope;
        // The shift snapshot must be scoped to exactly this node, device, bridge and user, and
        // must carry no branch scope.
        if (scope.BusinessId != command.BusinessId ||
            scope.BranchId.HasValue ||
            !string.Equals(scope.NodeId, command.NodeId, StringComparison.Ordinal) ||
            !string.Equals(scope.LocalDeviceId, command.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(scope.CloudBridgeDeviceId, binding.CloudBridgeDeviceId.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(scope.BridgeTokenId, binding.BridgeTokenId.ToString("D"), StringComparison.Ordinal) ||
            !string.Equals(scope.UserId, command.UserId, StringComparison.Ordinal) ||
            !string.Equals(scope.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal) ||
            scope.RoleVersion != command.RoleVersion)
            throw InvalidEvidence();
    }

    /// <summary>
    /// Returns the registry's refund descriptor after checking that the command is bound to it and
    /// that the descriptor still has offline admission and the expected capability and permissions.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        // Looked up by command type, contract version and kernel name; the reversal path uses its
        // own entry.
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "payment.refunded",
            1,
            "pos-payment-refund-kernel-v1");
        // Reference equality ties the command to the registry's own descriptor instance. The
        // descriptor's capability and permissions are checked against the values this evaluator
        // expects, so a changed registry entry is refused.
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            !descriptor.OfflineAdmissionEnabled ||
            command.CommandType != descriptor.CommandType ||
            command.CommandContractVersion != 1 ||
            command.EngineVersion != descriptor.EngineVersion ||
            command.AggregateType != "order" || command.BranchId.HasValue ||
            descriptor.RequiredCapability != "payment-refund" ||
            descriptor.RequiredPermission != "CanIssueRefund" ||
            descriptor.RequiredLeasePermission != "payment-refund.dispatch")
            throw InvalidEvidence();
        return descriptor;
    }

    /// <summary>
    /// Shared by refunds and reversals: ties the command's permission lease and fencing epoch to
    /// the binding and checks the binding's permission list and its hash.
    /// </summary>
    private static void RequireLeaseBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // The helper derives the permission list the descriptor requires, given the binding's
        // list.
        ImmutableArray<string> requiredUserPermissions =
            HybridEdgeRequiredUserPermissionsV2.RequireExact(
                descriptor,
                binding.RequiredUserPermissions);
        // The hash is recomputed from the required list and then compared in fixed time with the
        // hash the binding stores.
        string requiredUserPermissionsSha256 =
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(requiredUserPermissions);
        // The permission list must match the descriptor in the same order, compared ordinally, and
        // its hash must match the binding's stored hash.
        if (command.PermissionLeaseId != binding.LeaseId ||
            command.FencingEpoch != binding.FencingEpoch ||
            !requiredUserPermissions.SequenceEqual(
                binding.RequiredUserPermissions,
                StringComparer.Ordinal) ||
            !Fixed(
                requiredUserPermissionsSha256,
                binding.RequiredUserPermissionsSha256))
            throw InvalidEvidence();
    }

    /// <summary>
    /// Walks the required bundle types in order and returns the matching generations after checking
    /// each against the pin at the same index.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> RequireExactGenerations(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        ImmutableArray<string> requiredBundleTypes)
    {
        // Pins, generations and required bundle types must have equal counts, and pin order must
        // follow the order of the required types, because pins are compared by index.
        if (requiredBundleTypes.IsDefaultOrEmpty ||
            command.BundlePins.Length != requiredBundleTypes.Length ||
            exactGenerations.Generations.Length != requiredBundleTypes.Length)
            throw InvalidEvidence();
        // The builder is sized to the required count, and MoveToImmutable below succeeds only when
        // exactly that many items were added.
        ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration>.Builder builder =
            ImmutableArray.CreateBuilder<HybridEdgeCommandJournalV2ExactGeneration>(
                requiredBundleTypes.Length);
        for (int index = 0; index < requiredBundleTypes.Length; index++)
        {
            string bundleType = requiredBundleTypes[index];
            // Pins are read by index, so a command listing its pins in another order fails even
            // when the same pins are present.
            HybridEdgeCommandDispatchBundlePinV2 pin = command.BundlePins[index];
            // The generation is found by type, independent of its position in the set.
            HybridEdgeCommandJournalV2ExactGeneration generation = exactGenerations.Require(bundleType);
            // Each generation must be the pinned one, carry a verified signature, and hash to the
            // pinned payload digest.
            if (pin.BundleType != bundleType ||
                !Equals(pin, generation.Pin) ||
                !generation.IsEnvelopeSignatureVerified ||
                !ContentMatchesPin(generation))
                throw InvalidEvidence();
            builder.Add(generation);
        }
        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Finds the single generation of a bundle type among the already verified generations.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> generations,
        string bundleType)
    {
        // Take(2) stops after a second match, which is enough to tell a unique match from a
        // duplicate.
        HybridEdgeCommandJournalV2ExactGeneration[] matches = generations
            .Where(generation => string.Equals(
                generation.Pin.BundleType,
                bundleType,
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();
        // Exactly one generation of the type is allowed; zero or two are both rejected.
        if (matches.Length != 1)
            throw InvalidEvidence();
        return matches[0];
    }

    /// <summary>
    /// Example: a payload naming order version 5 needs a command whose expected aggregate version
    /// is also 5, and an operation id different from the refunded payment's.
    /// </summary>
    private static void RequireAggregateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentRefundPayloadV1 payload)
    {
        // The command must target the payload's order at its expected version. A command cannot
        // reuse the operation id of the payment it refunds.
        if (command.AggregateId != payload.OrderStableSyncId ||
            command.ExpectedAggregateVersion != payload.ExpectedOrderVersion ||
            command.OperationId == payload.PaymentSourceOperationId)
            throw InvalidEvidence();
    }

    /// <summary>
    /// Example: targets captured at time T and expiring at T plus 30 minutes admit a command
    /// created at T but not one created at T plus 30 minutes.
    /// </summary>
    private static void RequireGenerationValidity(
        HybridEdgeTypedPosCommandV2 command,
        PosPaymentPolicyPayloadV1 policy,
        PosPaymentReversalTargetsPayloadV2 targets,
        HybridEdgeCommandDispatchBundlePinV2 policyPin,
        HybridEdgeCommandJournalV2ExactGeneration targetGeneration)
    {
        // Both bundles must be at their pinned snapshot versions. The command time must fall in
        // the half-open range from the targets capture time up to the expiry.
        if (!PinVersionMatches(policyPin, policy.SnapshotVersion) ||
            !PinVersionMatches(targetGeneration.Pin, targets.SnapshotVersion) ||
            targets.CapturedAtUtc != targetGeneration.IssuedAtUtc ||
            command.CreatedAtUtc < targets.CapturedAtUtc ||
            command.CreatedAtUtc >= targets.ExpiresAtUtc)
            throw InvalidEvidence();
    }

    /// <summary>
    /// Checks that the resolved source agrees field by field with the refund payload and that the
    /// user holds the refund permission or owns the business.
    /// </summary>
    private static void RequireExactSourceEvidence(
        HybridEdgePosPaymentRefundPayloadV1 payload,
        PosBootstrapKernelSnapshot bootstrap,
        PosPaymentPolicyTenderV1 tender,
        PosPaymentReversalTargetV2 source,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        PosPaymentReversalLedgerEvidenceV2 evidence = source.LedgerEvidence;
        // Example: captured 100.00 with 30.00 already refunded leaves 70.00 reversible. Tendered
        // 120.00 against 100.00 captured gives 20.00 change.
        decimal reversible = RoundMoney(source.CapturedAmount - source.RefundedAmount);
        decimal change = RoundMoney(source.Amount - source.CapturedAmount);
        // Authorization comes from the bootstrap: business owners pass without the permission
        // appearing in their granted list.
        bool hasAuthorization = bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(descriptor.RequiredPermission, StringComparer.Ordinal);
        // Payload amounts must equal the source's rounded values, and the ledger must be verified
        // with a positive capture, returns within the capture and net collected equal to their
        // rounded difference. Example: captured 100.00 and returned 30.00 need net 70.00.
        bool exactSource = Fixed(source.OrderStableSyncId, payload.OrderStableSyncId) &&
            source.OrderVersion == payload.ExpectedOrderVersion &&
            Fixed(source.SourcePaymentOperationId, payload.PaymentSourceOperationId) &&
            source.PaymentRevision == payload.ExpectedPaymentRevision &&
            Fixed(source.PaymentTypeStableSyncId, payload.PaymentTypeStableSyncId) &&
            source.AffectsCashDrawer == payload.AffectsCashDrawer &&
            source.CapturedAmount == payload.CapturedAmount &&
            source.RefundedAmount == payload.AlreadyReturnedAmount &&
            reversible == payload.RemainingReturnCapacity &&
            change == payload.ChangeAmount &&
            source.Currency == payload.CurrencyCode &&
            bootstrap.Policy.CurrencyCode == payload.CurrencyCode &&
            Fixed(source.OriginalPaymentReceiptId, payload.OriginalPaymentReceiptId) &&
            Fixed(source.OriginalPaymentResultSha256, payload.OriginalPaymentResultSha256) &&
            (tender is null || tender.CollectionMode == source.CollectionMode) &&
            source.IsCollectingTender && !source.IsReversed && source.TenderStatus == "Completed" &&
            evidence.IsLedgerTruthVerified && evidence.TotalCaptured > 0m &&
            evidence.TotalReturned >= 0m && evidence.TotalReturned <= evidence.TotalCaptured &&
            evidence.NetCollected == RoundMoney(evidence.TotalCaptured - evidence.TotalReturned);
        // Both failures produce the same exception, so a permission gap and a mismatched source
        // look alike to the caller.
        if (!hasAuthorization || !exactSource)
            throw InvalidEvidence();
    }

    /// <summary>
    /// Returns the single value matching the predicate; zero or several matches are invalid
    /// evidence. Used for the reversal tender, where a missing tender is not allowed.
    /// </summary>
    private static T RequireSingle<T>(IEnumerable<T> values, Func<T, bool> predicate)
    {
        T[] matches = values.Where(predicate).Take(2).ToArray();
        if (matches.Length != 1)
            throw InvalidEvidence();
        return matches[0];
    }

    /// <summary>
    /// Snapshot versions are compared as invariant-culture decimal strings, so 42 must be pinned as
    /// "42".
    /// </summary>
    private static bool PinVersionMatches(HybridEdgeCommandDispatchBundlePinV2 pin, long version) =>
        string.Equals(
            pin.SnapshotVersion,
            version.ToString(CultureInfo.InvariantCulture),
            StringComparison.Ordinal);

    /// <summary>
    /// Hashes the pinned canonical payload with SHA-256 and compares its lowercase hex with the
    /// pin's payload hash.
    /// </summary>
    private static bool ContentMatchesPin(HybridEdgeCommandJournalV2ExactGeneration generation)
    {
        byte[] actual = SHA256.HashData(generation.CanonicalPayloadUtf8.Span);
        try
        {
            // The pin's hash must be lowercase hex; an uppercase value fails the ordinal byte
            // comparison.
            return Fixed(Convert.ToHexStringLower(actual), generation.Pin.PayloadSha256);
        }
        finally
        {
            // The digest buffer is cleared after the comparison, whatever its result.
            CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>
    /// Null or different-length inputs return false before any byte comparison. Non-ASCII
    /// characters encode to '?', so such strings compare only by position and length.
    /// </summary>
    private static bool Fixed(string? left, string? right)
    {
        // Lengths are compared first, so only equal-length content reaches the fixed-time byte
        // comparison.
        if (left is null || right is null || left.Length != right.Length) return false;
        byte[] leftBytes = Encoding.ASCII.GetBytes(left);
        byte[] rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            // Both arrays have equal length here because ASCII encoding yields one byte per
            // character.
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    private static decimal RoundMoney(decimal value)
    {
        // Rounds to cents with halves away from zero: 2.345 becomes 2.35 and -2.345 becomes -2.35.
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Returns rather than throws, so call sites write throw InvalidEvidence() and the compiler
    /// sees each failing branch end.
    /// </summary>
    private static InvalidDataException InvalidEvidence(Exception? inner = null) =>
        new(
            "The payment-refund kernel input could not be derived from exact signed Bridge evidence.",
            inner);

    /// <summary>
    /// New reversal without a transaction; the core method always resolves a reversal's cash state
    /// from the live shift.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentReversalExactEvaluation> EvaluateReversalExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateReversalExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection: null,
            transaction: null,
            cancellationToken);
    }

    /// <summary>
    /// Same reversal evaluation with the local source and shift reads done in the caller's
    /// connection and transaction.
    /// </summary>
    internal ValueTask<HybridEdgePosPaymentReversalExactEvaluation> EvaluateReversalExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        SqliteConnection connection,
        SqliteTransaction transaction,
        CancellationToken cancellationToken)
    {
        return EvaluateReversalExactCoreAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            connection,
            transaction,
            cancellationToken);
    }

    /// <summary>
    /// Builds and runs the reversal kernel: the same descriptor, lease, generation and targets
    /// checks as refunds, then a source check requiring a full, unrefunded capture, the live cash
    /// state, the reversal lease and a hashed snapshot.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentReversalExactEvaluation> EvaluateReversalExactCoreAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // A connection and a transaction must be supplied together or not at all.
        if ((connection is null) != (transaction is null)) throw InvalidEvidence();
        cancellationToken.ThrowIfCancellationRequested();
        // Uses the reversal registry entry, whose capability and lease permission differ from the
        // refund entry's while the user permission is the same.
        HybridEdgePosCommandDescriptorV2 descriptor = RequireReversalDescriptor(command);
        // The lease binding check is shared with refunds and runs before the payload is read.
        RequireLeaseBinding(command, offlineLeaseBinding, descriptor);
        byte[] payloadBytes = [];
        try
        {
            payloadBytes = command.GetCanonicalPayloadJsonUtf8();
            ImmutableArray<string> requiredBundleTypes =
                HybridEdgeTypedPosCommandV2.ResolveRequiredBundleTypes(descriptor, payloadBytes);
            ImmutableArray<HybridEdgeCommandJournalV2ExactGeneration> requiredGenerations =
                RequireExactGenerations(command, exactGenerations, requiredBundleTypes);
            // Parsed only after the generations are verified, into the reversal payload type.
            HybridEdgePosPaymentReversalPayloadV1 payload =
                HybridEdgePosPaymentReversalPayloadV1.Parse(payloadBytes);
            // Same order and operation binding rule as refunds.
            RequireReversalAggregateBinding(command, payload);
            HybridEdgeCommandJournalV2ExactGeneration bootstrapGeneration =
                RequireGeneration(requiredGenerations, "pos-bootstrap-v1");
            // Bootstrap, policy and targets are obtained and scoped exactly as on the refund path.
            PosBootstrapKernelSnapshot bootstrap =
                PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    bootstrapGeneration.CanonicalPayloadUtf8,
                    bootstrapGeneration.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            HybridEdgeCommandJournalV2ExactGeneration policyGeneration =
                RequireGeneration(requiredGenerations, "pos-payment-policy-v1");
            PosPaymentPolicyPayloadV1 policy = PosPaymentPolicyPayloadV1Validator.ParseAndValidate(
                policyGeneration.CanonicalPayloadUtf8,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            HybridEdgeCommandJournalV2ExactGeneration targetsGeneration =
                RequireGeneration(requiredGenerations, "pos-payment-reversal-targets-v2");
            PosPaymentReversalTargetsPayloadV2 targets =
                PosPaymentReversalTargetsPayloadV2Validator.ParseAndValidate(
                    targetsGeneration.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    targetsGeneration.IssuedAtUtc);
            RequireGenerationValidity(command, policy, targets, policyGeneration.Pin, targetsGeneration);
            // Differs from the refund resolver in logging when it falls past the signed target and
            // in checking the customer mutation against the reversal amount.
            PosPaymentReversalTargetV2 source = await ResolveReversalSourceTargetAsync(
                    command,
                    payload,
                    policy,
                    targets,
                    targetsGeneration,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // An order with a zero final amount cannot be reversed here.
            if (source.OrderFinalAmount == 0m) throw InvalidEvidence();
            // Unlike the refund path, the tender must still be in the policy exactly once; a
            // tender removed since the payment makes the reversal invalid.
            PosPaymentPolicyTenderV1 tender = RequireSingle(
                policy.PaymentTypes,
                candidate => Fixed(candidate.SyncId, payload.PaymentTypeStableSyncId));
            // Checks the full-capture rule and the tender codes before any cash or lease state is
            // read.
            RequireExactReversalSource(payload, bootstrap, tender, source, descriptor);
            PosCashRegisterClaim? claim = payload.CashClaim is null
                ? null
                : new PosCashRegisterClaim(
                    payload.CashClaim.RegisterSyncId,
                    payload.CashClaim.CashShiftSyncId,
                    payload.CashClaim.RegisterEpoch,
                    payload.CashClaim.CashShiftVersion,
                    payload.CashClaim.ExpectedClosingAmount);
            // Reversals always check the live shift; there is no claim-only branch here.
            PosPaymentRefundCashStateSnapshot? cashState = await ResolveCurrentCashStateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    source,
                    claim,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // Loaded for every reversal, including those outside the cash drawer, because the
            // kernel snapshot needs the authorization lease.
            PosPaymentManualRuntimeLease lease = await LoadExactReversalLeaseAsync(
                    command,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
            // The execution context carries no branch, the bootstrap policy and the fixed kernel,
            // contract and snapshot names shown.
            PosKernelExecutionContext executionContext = new(
                command.BusinessId,
                BranchId: null,
                command.NodeId,
                command.DeviceId,
                command.UserId,
                "pos-payment-reversal-kernel-v2",
                ContractVersion: "payment-reversed-v1",
                SnapshotVersion: "payment-reversal-snapshot-v1",
                OperationId: command.OperationId,
                IdempotencyKey: command.IdempotencyKey,
                CreatedAtUtc: command.CreatedAtUtc,
                Policy: bootstrap.Policy);
            // The kernel command carries the payload's values plus the command's permission lease
            // id and fencing epoch, which the lease snapshot must also match.
            PosPaymentReversalCommand kernelCommand = new(
                payload.OrderStableSyncId,
                payload.ExpectedOrderVersion,
                payload.PaymentSourceOperationId,
                payload.PaymentTypeStableSyncId,
                payload.Amount,
                payload.CurrencyCode,
                payload.Reason,
                command.PermissionLeaseId,
                command.FencingEpoch);
            // The payment type snapshot is keyed by the policy bundle's payload hash; unknown
            // category or mode strings throw invalid evidence in the mappers.
            PosPaymentReversalPaymentTypeSnapshot paymentType = new(
                policyGeneration.Pin.PayloadSha256,
                tender.SyncId,
                tender.Name,
                tender.IsActive,
                MapReversalCategory(tender.Category),
                MapReversalCollectionMode(tender.CollectionMode),
                tender.AffectsCashDrawer);
            // The order and payment snapshots are both keyed by the targets bundle's payload hash,
            // and their order and payment details all come from the resolved source.
            PosPaymentReversalSnapshot unnormalized = new(
                SnapshotSha256: string.Empty,
                new PosPaymentReversalOrderSnapshot(
                    targetsGeneration.Pin.PayloadSha256,
                    source.OrderStableSyncId,
                    source.OrderVersion,
                    source.OrderStatus,
                    source.Currency,
                    source.OrderFinalAmount,
                    source.OrderAmountPaid,
                    source.OrderAmountDue),
                paymentType,
                new PosPaymentReversalPaymentSnapshot(
                    targetsGeneration.Pin.PayloadSha256,
                    source.SourcePaymentOperationId,
                    source.OrderStableSyncId,
                    source.PaymentTypeStableSyncId,
                    source.CapturedAmount,
                    source.Currency,
                    source.IsReversed,
                    source.RefundedAmount),
                MapReversalAuthorizationLease(command, bootstrap, lease, minimumValidFencingEpoch: lease.FencingEpoch),
                MapReversalLedgerEvidence(source));
            // The snapshot hash is computed over the snapshot with an empty hash field, then
            // stored into a copy. Changing any other field afterwards would invalidate it.
            PosPaymentReversalSnapshot snapshot = unnormalized with
            {
                SnapshotSha256 = PosPaymentReversalKernel.ComputeNormalizedSnapshotSha256(unnormalized)
            };
            // The kernel receives the copy with its computed snapshot hash in place.
            PosPaymentReversalResult result = PosPaymentReversalKernel.Evaluate(
                executionContext,
                kernelCommand,
                snapshot);
            // A cloud-required result is reported separately so the caller can route it to Cloud
            // instead of treating it as bad evidence.
            if (result.Disposition == PosPaymentReversalDisposition.RequiresOnline)
                throw new HybridEdgePosPaymentReversalRequiresCloudException(
                    result.RejectionCode ?? "The payment reversal requires Cloud authority.");
            // Only an accepted result with both hashes becomes evidence; any other disposition is
            // invalid.
            if (result.Disposition != PosPaymentReversalDisposition.Accepted ||
                result.CommandSha256 is null || result.ResultSha256 is null)
                throw InvalidEvidence();
            HybridEdgeCommandKernelEvidenceV2 evidence = new(
                result.CommandSha256,
                result.ResultSha256);
            // Built only after the kernel accepts, so a rejected reversal never produces a cash
            // movement.
            PosCashMovementIntent? cashMovement = CreateReversalCashMovement(
                command,
                payload,
                cashState);
            return new HybridEdgePosPaymentReversalExactEvaluation(
                evidence,
                result,
                snapshot,
                payload,
                source,
                cashMovement);
        }
        finally
        {
            // The canonical payload bytes are cleared on every exit path, including on failures.
            CryptographicOperations.ZeroMemory(payloadBytes);
        }
    }

    /// <summary>
    /// Same selection rules as the refund source resolver, with the reversal amount as the restore
    /// amount and a warning logged whenever the local store is consulted.
    /// </summary>
    private async Task<PosPaymentReversalTargetV2> ResolveReversalSourceTargetAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentReversalPayloadV1 payload,
        PosPaymentPolicyPayloadV1 policy,
        PosPaymentReversalTargetsPayloadV2 targets,
        HybridEdgeCommandJournalV2ExactGeneration targetsGeneration,
        SqliteConnection? connection,
        SqliteTransaction? transaction,
        CancellationToken cancellationToken)
    {
        // Take(2) is enough to tell a unique match from an ambiguous one. More than one signed
        // target for the same source, order and order version is rejected outright.
        PosPaymentReversalTargetV2[] signed = targets.Targets.Where(candidate =>
            Fixed(candidate.SourcePaymentOperationId, payload.PaymentSourceOperationId) &&
            Fixed(candidate.OrderStableSyncId, payload.OrderStableSyncId) &&
            candidate.OrderVersion == payload.ExpectedOrderVersion).Take(2).ToArray();
        if (signed.Length > 1)
            throw InvalidEvidence();
        bool hasExactSignedSource = signed.Length == 1 &&
            Fixed(signed[0].OriginalPaymentReceiptId, payload.OriginalPaymentReceiptId) &&
            Fixed(signed[0].OriginalPaymentResultSha256, payload.OriginalPaymentResultSha256);
        // The signed target is used directly only when the receipt and result hash also match and
        // there is no customer mutation to check. Otherwise the customer mutation has to be
        // verified against either the signed original or the local evidence.
        if (hasExactSignedSource && payload.CustomerFinancialMutation is null)
            return signed[0];

        // An exact signed source whose target carries no original mutation still falls through to
        // the local store.
        HybridEdgeCustomerFinancialMutationV1? originalMutation =
            hasExactSignedSource ? signed[0].OriginalCustomerFinancialMutation : null;
        if (originalMutation is not null)
        {
            // Checks the payload's mutation against the signed original for the reversal amount.
            HybridEdgePosLocalPaymentSourceEvidenceV1.RequireExactCustomerRestoreMutation(
                originalMutation,
                signed[0].SourcePaymentOperationId,
                signed[0].CapturedAmount,
                payload.CustomerFinancialMutation,
                command.OperationId,
                payload.Amount);
            return signed[0];
        }

        // This is diagnostic only. It records up to two signed order versions for the same source,
        // which shows whether the fall-through came from an order-version mismatch.
        long[] sameSourceOrderVersions = targets.Targets.Where(candidate =>
            Fixed(candidate.SourcePaymentOperationId, payload.PaymentSourceOperationId) &&
            Fixed(candidate.OrderStableSyncId, payload.OrderStableSyncId))
            .Select(candidate => candidate.OrderVersion)
            .Take(2)
            .ToArray();
        // Logged before the local lookup, so it appears even when the local store then has no
        // usable source. Example: SameSourceOrderVersions of 4 for a request at version 5 shows
        // the signed target was at an older order version.
        Log.Warning(
            "Hybrid Edge payment reversal signed source target fell through. OperationId={OperationId}, RequestedOrderVersion={RequestedOrderVersion}, TargetsGenerationId={TargetsGenerationId}, TargetsPayloadSha256={TargetsPayloadSha256}, TargetsCapturedAtUtc={TargetsCapturedAtUtc}, SameSourceOrderVersions={SameSourceOrderVersions}",
            command.OperationId,
            payload.ExpectedOrderVersion,
            targetsGeneration.Pin.GenerationId,
            targetsGeneration.Pin.PayloadSha256,
            targets.CapturedAtUtc,
            string.Join(',', sameSourceOrderVersions));
        // Same transactional or standalone local lookup as on the refund path.
        HybridEdgePosLocalPaymentSourceEvidenceV1? localEvidence = connection is null || transaction is null
            ? await _localSourceResolver.ResolveAsync(
                command.BusinessId,
                command.NodeId,
                payload.OrderStableSyncId,
                payload.PaymentSourceOperationId,
                payload.ExpectedOrderVersion,
                policy,
                payload.PaymentTypeStableSyncId,
                targets,
                cancellationToken)
                .ConfigureAwait(false)
            : await _localSourceResolver.ResolveAsync(
                connection,
                transaction,
                command.BusinessId,
                command.NodeId,
                payload.OrderStableSyncId,
                payload.PaymentSourceOperationId,
                payload.ExpectedOrderVersion,
                policy,
                payload.PaymentTypeStableSyncId,
                targets,
                cancellationToken)
                .ConfigureAwait(false);
        // Missing, reversed or fully returned local sources cannot back a reversal.
        if (localEvidence is null || localEvidence.IsReversed || localEvidence.RemainingReturnCapacity <= 0m)
            throw InvalidEvidence();
        // Checks the payload's mutation against the local record, using the reversal amount.
        localEvidence.RequireExactCustomerRestoreMutation(
            payload.CustomerFinancialMutation,
            command.OperationId,
            payload.Amount);
        // Even when the local evidence is consulted only to verify the customer mutation, an exact
        // signed target still wins over the locally built target.
        if (hasExactSignedSource)
            return signed[0];
        // Without an exact signed match, the reversal target comes from the local evidence.
        return localEvidence.CreateReversalTarget();
    }

    /// <summary>
    /// Checks the reversal payload against the resolved source and the current policy tender, plus
    /// the refund permission or business ownership.
    /// </summary>
    private static void RequireExactReversalSource(
        HybridEdgePosPaymentReversalPayloadV1 payload,
        PosBootstrapKernelSnapshot bootstrap,
        PosPaymentPolicyTenderV1 tender,
        PosPaymentReversalTargetV2 source,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        bool hasAuthorization = bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(descriptor.RequiredPermission, StringComparer.Ordinal);
        // A reversal must cover the whole capture with nothing refunded yet. The payment id must
        // equal the source operation id, and the tender's category and mode codes must match both
        // the payload and the source.
        bool exactSource = tender.IsActive &&
            Fixed(source.OrderStableSyncId, payload.OrderStableSyncId) &&
            source.OrderVersion == payload.ExpectedOrderVersion &&
            Fixed(source.SourcePaymentOperationId, payload.PaymentSourceOperationId) &&
            Fixed(payload.PaymentStableSyncId, source.SourcePaymentOperationId) &&
            source.PaymentRevision == payload.ExpectedPaymentRevision &&
            Fixed(source.PaymentTypeStableSyncId, payload.PaymentTypeStableSyncId) &&
            source.AffectsCashDrawer == payload.AffectsCashDrawer &&
            source.CapturedAmount == payload.Amount &&
            source.RefundedAmount == 0m &&
            payload.RemainingReversibleAmount == source.CapturedAmount &&
            source.Currency == payload.CurrencyCode && bootstrap.Policy.CurrencyCode == payload.CurrencyCode &&
            Fixed(source.OriginalPaymentReceiptId, payload.OriginalPaymentReceiptId) &&
            Fixed(source.OriginalPaymentResultSha256, payload.OriginalPaymentResultSha256) &&
            MapReversalCategoryCode(tender.Category) == payload.PaymentTypeCategory &&
            MapReversalCollectionModeCode(tender.CollectionMode) == payload.CollectionMode &&
            tender.Category == source.TenderCategory && tender.CollectionMode == source.CollectionMode &&
            source.IsCollectingTender && !source.IsReversed && source.TenderStatus == "Completed";
        // Example: a capture of 50.00 with nothing refunded needs Amount and
        // RemainingReversibleAmount both at 50.00; after a 10.00 refund the source fails.
        // Permission and source failures give the same exception.
        if (!hasAuthorization || !exactSource) throw InvalidEvidence();
    }

    /// <summary>
    /// Finds the exact binding lease and maps it to the runtime lease used by the kernel snapshot;
    /// a missing lease is invalid evidence.
    /// </summary>
    private async Task<PosPaymentManualRuntimeLease> LoadExactReversalLeaseAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding,
        CancellationToken cancellationToken)
    {
        // Building the identity checks the user id form and the binding's lease id and epoch, as
        // on the cash path.
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity = CreateIdentity(command, binding);
        HybridEdgeOfflineCapabilityLeaseStateV2? lease = await _leaseStateStore.FindExactAsync(
            identity,
            ParseCanonicalLeaseId(binding.LeaseId),
            binding.FencingEpoch,
            binding.CapabilityTokenSha256,
            binding.ParentPrincipalLeaseId,
            cancellationToken).ConfigureAwait(false);
        if (lease is null) throw InvalidEvidence();
        // The set is created with the found lease's own id and epoch as its current values.
        HybridEdgeOfflineCapabilityLeaseStateSetV2 stateSet = HybridEdgeOfflineCapabilityLeaseStateSetV2.Create(
            lease.LeaseId,
            lease.FencingEpoch,
            [lease]);
        // The state set is built from this one lease, so the mapped lease carries the lease id and
        // epoch that were just found.
        return HybridEdgePosPaymentManualLeaseMapperV2.Map(command, stateSet);
    }

    /// <summary>
    /// Checks the runtime lease against the command, descriptor and bootstrap, then copies it into
    /// the kernel's authorization snapshot.
    /// </summary>
    private static PosPaymentAuthorizationLeaseSnapshot MapReversalAuthorizationLease(
        HybridEdgeTypedPosCommandV2 command,
        PosBootstrapKernelSnapshot bootstrap,
        PosPaymentManualRuntimeLease lease,
        long minimumValidFencingEpoch)
    {
        // The descriptor comes from the command, which RequireReversalDescriptor has already tied
        // to the registry's reversal entry.
        HybridEdgePosCommandDescriptorV2 descriptor = command.Descriptor;
        // The lease must be issued and become valid at the same instant, must cover the command
        // time in the half-open validity window, and must not outlive the kernel's maximum lease
        // lifetime.
        bool valid =
            lease.LeaseId.ToString("D") == command.PermissionLeaseId &&
            lease.FencingEpoch == command.FencingEpoch &&
            lease.BusinessId == command.BusinessId &&
            lease.BranchId is null &&
            lease.NodeId == command.NodeId &&
            lease.LocalDeviceId == command.DeviceId &&
            lease.UserId.ToString("D") == command.UserId &&
            lease.RoleVersion == command.RoleVersion &&
            Fixed(lease.UserScopeSha256, command.UserScopeSha256) &&
            bootstrap.BusinessId == command.BusinessId &&
            bootstrap.RoleVersion == command.RoleVersion &&
            Fixed(bootstrap.UserScopeSha256, command.UserScopeSha256) &&
            lease.ScopeKey == descriptor.OfflineLeaseScopeKey &&
            lease.Capability == descriptor.RequiredCapability &&
            lease.Permission == descriptor.RequiredLeasePermission &&
            lease.CommandType == descriptor.CommandType &&
            lease.CommandContractVersion == descriptor.CommandContractVersion &&
            lease.EngineVersion == descriptor.EngineVersion &&
            lease.IssuedAtUtc == lease.NotBeforeUtc &&
            command.CreatedAtUtc >= lease.NotBeforeUtc &&
            command.CreatedAtUtc < lease.ExpiresAtUtc &&
            lease.ExpiresAtUtc - lease.NotBeforeUtc <= PosPaymentReversalKernel.MaximumAuthorizationLeaseLifetime &&
            minimumValidFencingEpoch > 0L &&
            lease.FencingEpoch >= minimumValidFencingEpoch;
        // Example: a lease valid from T to T plus the maximum lifetime admits a command at T but
        // not one at the expiry instant. The caller passes the lease's own epoch as the minimum,
        // so the epoch check reduces to requiring a positive epoch.
        if (!valid) throw InvalidEvidence();
        // Permission is computed here, not required; the kernel receives it as a flag, and
        // RequireExactReversalSource has already required it.
        bool hasPermission = bootstrap.IsBusinessOwner ||
            bootstrap.GrantedPermissions.Contains(descriptor.RequiredPermission, StringComparer.Ordinal);
        // The token hash fills both token fields, the branch is null, user scope verification is
        // set true and revocation false.
        return new PosPaymentAuthorizationLeaseSnapshot(
            lease.TokenSha256,
            lease.LeaseId.ToString("D"),
            lease.BusinessId,
            null,
            lease.NodeId,
            lease.LocalDeviceId,
            lease.CloudBridgeDeviceId.ToString("D"),
            lease.BridgeTokenId.ToString("D"),
            lease.UserId.ToString("D"),
            lease.ParentPrincipalLeaseId.ToString("D"),
            lease.UserScopeSha256,
            lease.RoleVersion,
            IsUserScopeVerified: true,
            hasPermission,
            descriptor.RequiredPermission,
            lease.ScopeKey,
            lease.Capability,
            lease.Permission,
            lease.CommandType,
            lease.CommandContractVersion,
            lease.EngineVersion,
            IsRevoked: false,
            lease.FencingEpoch,
            minimumValidFencingEpoch,
            lease.TokenSha256,
            lease.IssuedAtUtc,
            lease.NotBeforeUtc,
            lease.ExpiresAtUtc);
    }

    /// <summary>
    /// Copies the source's signed ledger evidence into the kernel's snapshot field by field,
    /// without checking it again here.
    /// </summary>
    private static PosPaymentReversalLedgerEvidenceSnapshot MapReversalLedgerEvidence(
        PosPaymentReversalTargetV2 source)
    {
        PosPaymentReversalLedgerEvidenceV2 evidence = source.LedgerEvidence;
        return new PosPaymentReversalLedgerEvidenceSnapshot(
            evidence.EvidenceSha256,
            evidence.IsLedgerTruthVerified,
            evidence.PaymentStatus,
            evidence.IsCollectingTender,
            evidence.RequiresGiftCardLedger,
            evidence.RequiresCashLedger,
            evidence.HasCampaignDiscount,
            evidence.HasCustomerAccountLedger,
            evidence.HasProviderLedger,
            evidence.HasReversalHistory,
            evidence.HasRefundHistory,
            evidence.TotalCaptured,
            evidence.TotalReturned,
            evidence.NetCollected);
    }

    /// <summary>
    /// Builds the drawer outflow for a cash reversal. Non-cash reversals must carry no cash state.
    /// For cash reversals, the drawer must hold at least the reversed amount. Example: an expected
    /// closing amount of 150.00 with a reversal of 40.00 gives an after-amount of 110.00, and the
    /// shift version moves from 7 to 8.
    /// </summary>
    private static PosCashMovementIntent? CreateReversalCashMovement(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentReversalPayloadV1 payload,
        PosPaymentRefundCashStateSnapshot? state)
    {
        if (!payload.AffectsCashDrawer)
        {
            if (state is not null) throw InvalidEvidence();
            return null;
        }
        // A missing state, or a drawer holding less than the amount, is invalid; an equal amount
        // is allowed and leaves 0.00.
        if (state is null || state.ExpectedClosingAmount < payload.Amount)
            throw InvalidEvidence();
        // The checked arithmetic throws on overflow instead of wrapping the shift version to a
        // negative value.
        long nextVersion = checked(state.CashShiftVersion + 1L);
        // The movement records the previous and next shift versions and balances, with the fixed
        // direction label shown.
        return new PosCashMovementIntent(
            payload.PaymentSourceOperationId,
            payload.OrderStableSyncId,
            state.RegisterStableSyncId,
            state.CashShiftStableSyncId,
            state.RegisterEpoch,
            state.CashShiftVersion,
            nextVersion,
            state.ExpectedClosingAmount,
            RoundMoney(state.ExpectedClosingAmount - payload.Amount),
            payload.Amount,
            payload.CurrencyCode,
            "Outflow",
            command.CreatedAtUtc);
    }

    /// <summary>
    /// Reversal counterpart of RequireDescriptor; its branch test with is not null matches HasValue
    /// there.
    /// </summary>
    private static HybridEdgePosCommandDescriptorV2 RequireReversalDescriptor(
        HybridEdgeTypedPosCommandV2 command)
    {
        HybridEdgePosCommandDescriptorV2 descriptor = HybridEdgePosCommandRegistryV2.Require(
            "payment.reversed", 1, "pos-payment-reversal-kernel-v2");
        if (!ReferenceEquals(command.Descriptor, descriptor) ||
            !descriptor.OfflineAdmissionEnabled ||
            command.CommandType != descriptor.CommandType ||
            command.CommandContractVersion != 1 ||
            command.EngineVersion != descriptor.EngineVersion ||
            command.AggregateType != "order" ||
            command.BranchId is not null ||
            descriptor.RequiredCapability != "payment-reversal" ||
            descriptor.RequiredPermission != "CanIssueRefund" ||
            descriptor.RequiredLeasePermission != "payment-reversal.dispatch")
            throw InvalidEvidence();
        return descriptor;
    }

    /// <summary>
    /// Same binding rule as refunds: order and version must match, and the reversal cannot reuse
    /// the paid operation's id.
    /// </summary>
    private static void RequireReversalAggregateBinding(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentReversalPayloadV1 payload)
    {
        if (command.AggregateId != payload.OrderStableSyncId ||
            command.ExpectedAggregateVersion != payload.ExpectedOrderVersion ||
            command.OperationId == payload.PaymentSourceOperationId)
            throw InvalidEvidence();
    }

    /// <summary>
    /// Maps policy category names to the kernel enum; names match case-sensitively and any other
    /// name is invalid evidence.
    /// </summary>
    private static PosPaymentTenderCategory MapReversalCategory(string category) =>
        category switch
        {
            "Cash" => PosPaymentTenderCategory.Cash,
            "Card" => PosPaymentTenderCategory.Card,
            "CreditCard" => PosPaymentTenderCategory.CreditCard,
            "DebitCard" => PosPaymentTenderCategory.DebitCard,
            "Digital" => PosPaymentTenderCategory.Digital,
            "BankTransfer" => PosPaymentTenderCategory.BankTransfer,
            "Check" => PosPaymentTenderCategory.Check,
            "Other" => PosPaymentTenderCategory.Other,
            "GiftCard" => PosPaymentTenderCategory.GiftCard,
            "Provider" => PosPaymentTenderCategory.Provider,
            "DigitalWallet" => PosPaymentTenderCategory.DigitalWallet,
            "Voucher" => PosPaymentTenderCategory.Voucher,
            "CustomerAccount" => PosPaymentTenderCategory.CustomerAccount,
            "CustomerCredit" => PosPaymentTenderCategory.CustomerCredit,
            "Credit" => PosPaymentTenderCategory.Credit,
            _ => throw InvalidEvidence()
        };

    /// <summary>
    /// These codes must match the payload's category numbers. GiftCard, Provider and CustomerCredit
    /// have no code and are rejected, even though the enum mapping accepts them.
    /// </summary>
    private static int MapReversalCategoryCode(string category) =>
        category switch
        {
            "Cash" => 1,
            "Card" => 2,
            "Digital" => 3,
            "BankTransfer" => 4,
            "Check" => 5,
            "Credit" => 6,
            "Other" => 7,
            "CreditCard" => 8,
            "DebitCard" => 9,
            "DigitalWallet" => 10,
            "Voucher" => 11,
            "CustomerAccount" => 12,
            _ => throw InvalidEvidence()
        };

    /// <summary>
    /// Maps collection-mode strings from the policy and the signed targets to the kernel enum, for
    /// both refund and reversal snapshots; any other string is invalid evidence.
    /// </summary>
    private static PosPaymentCollectionMode MapReversalCollectionMode(string value) =>
        value switch
        {
            "online-only" => PosPaymentCollectionMode.OnlineOnly,
            "manual-external-record" => PosPaymentCollectionMode.ManualExternalRecord,
            "provider-integrated" => PosPaymentCollectionMode.ProviderIntegrated,
            _ => throw InvalidEvidence()
        };

    /// <summary>
    /// The mode code is the enum's numeric value, so reordering PosPaymentCollectionMode changes
    /// which payloads match.
    /// </summary>
    private static int MapReversalCollectionModeCode(string value) =>
        (int)MapReversalCollectionMode(value);
}
