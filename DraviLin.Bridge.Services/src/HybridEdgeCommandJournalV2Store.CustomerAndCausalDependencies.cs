/*
 * Decides, inside the caller's SQLite connection and transaction, whether a typed POS command's
 * dependencies and fences hold up against the local command journal. For customer mutations it
 * checks whether a version gap over the fence can be bridged by a kernel-verified canonical
 * baseline. For customer.created and refund commands it finds the prior journal rows and records
 * causal edges to them. For PaymentCreate and TypedOrderUpdate it checks the optional
 * payment-predecessor dependency, re-reading authenticated terminal acknowledgements where a
 * compact local receipt is not enough. Parent-authority lease checks, runtime-policy proof binding
 * and post-commit event publication sit alongside. Checks either return false or throw
 * InvalidDataException, and every database step uses the caller's transaction, so reads and
 * inserts see one consistent journal.
 */
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns durable, replay-safe local acceptance of one typed direct POS command.
/// </summary>
internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Returns true only when four checks pass in order: the command is a canonical customer
    /// mutation, there is a strict version gap over the fence, the baseline matches, and the
    /// fence's latest operation resolves to an acked predecessor at exactly the fence's local
    /// sequence and expected version. A final journal check after that sequence must also pass. Any
    /// failed step returns false without writing anything.
    /// </summary>
    private async Task<bool> HasVerifiedCustomerCanonicalBaselineFenceRebaseAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        AggregateFence? fence,
        HybridEdgeVerifiedCustomerCanonicalBaselineV1? verifiedCanonicalBaseline,
        CancellationToken cancellationToken)
    {
        // The null-forgiving read of ExpectedAggregateVersion is reached only after
        // IsCanonicalCustomerMutation has proven it lies in 1..int.MaxValue-1. Moving the gap test
        // ahead of that check could dereference a null version.
        if (fence is null
            || !IsCanonicalCustomerMutation(command)
            || !HasStrictAggregateVersionGap(
                fence.LatestExpectedAggregateVersion,
                command.ExpectedAggregateVersion!.Value)
            || !MatchesVerifiedCustomerCanonicalBaseline(
                command,
                kernelEvidence,
                verifiedCanonicalBaseline))
        {
            return false;
        }

        // The verified kernel hash and the exact kernel-owned bundle name the
        // customer stable identity. The local payment receipt carries that
        // same stable identity, so the predecessor is resolved without trusting
        // an unverified presentation order id from the response body.
        var paymentPredecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            fence.LatestOperationId,
            requireExpectedVersion: false,
            cancellationToken).ConfigureAwait(false);

        // The resolved predecessor must be the very entry the fence recorded, matching both local
        // sequence and expected version, and the cloud must have acknowledged it. A pending or
        // differently sequenced predecessor does not allow the rebase.
        if (paymentPredecessor is null
            || paymentPredecessor.LocalSequence != fence.LatestLocalSequence
            || paymentPredecessor.ExpectedAggregateVersion
                != fence.LatestExpectedAggregateVersion
            || !string.Equals(
                paymentPredecessor.TransportState,
                "acked",
                StringComparison.Ordinal))
        {
            return false;
        }

        // The outcome now rests only on the journal entries after the fence's latest local
        // sequence, as judged by the called helper.
        return await HasNoUnresolvedOrNewerAggregateJournalEntriesAsync(
            connection,
            transaction,
            command,
            fence.LatestLocalSequence,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Binds the baseline to this exact command. The customer revision must equal the expected
    /// version and the stable sync id must equal the aggregate id. Both kernel hashes are compared
    /// in fixed time, and exactly one customer-read bundle pin must carry the baseline's payload
    /// hash.
    /// </summary>
    private static bool MatchesVerifiedCustomerCanonicalBaseline(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        HybridEdgeVerifiedCustomerCanonicalBaselineV1? baseline)
    {
        if (baseline is null
            || !IsCanonicalCustomerMutation(command)
            || !command.ExpectedAggregateVersion.HasValue
            || baseline.ExpectedCustomerRevision
                != command.ExpectedAggregateVersion.Value
            || !string.Equals(
                baseline.CustomerStableSyncId,
                command.AggregateId,
                StringComparison.Ordinal)
            || !FixedTimeSha256Equals(
                baseline.KernelCanonicalInputHash,
                kernelEvidence.KernelCanonicalInputHash)
            || !FixedTimeSha256Equals(
                baseline.DeterministicResultHash,
                kernelEvidence.DeterministicResultHash))
        {
            return false;
        }

        // The response is deliberately anonymous. The exact ordered bundle pin
        // binds that anonymous proof back to the one-instance kernel hashes and
        // prevents a matching canonical hash from being attached to a different
        // customer-read bundle or stable identity.
        var customerReadPins = command.BundlePins
            .Where(static pin => string.Equals(
                pin.BundleType,
                "pos-customer-read-v1",
                StringComparison.Ordinal))
            .Take(2)
            .ToArray();

        return customerReadPins.Length == 1
            && FixedTimeSha256Equals(
                baseline.CustomerReadPayloadSha256,
                customerReadPins[0].PayloadSha256);
    }

    /// <summary>
    /// Accepts only branch-less "customer" aggregates with an expected version from 1 to
    /// int.MaxValue-1 and one of three command types. customer.created is not among them, and an
    /// expected version of 0 or null returns false.
    /// </summary>
    private static bool IsCanonicalCustomerMutation(
        HybridEdgeTypedPosCommandV2 command)
    {
        return string.Equals(
                command.AggregateType,
                "customer",
                StringComparison.Ordinal)
            && command.BranchId is null
            && command.ExpectedAggregateVersion is > 0 and < int.MaxValue
            && (string.Equals(
                    command.CommandType,
                    "customer.updated",
                    StringComparison.Ordinal)
                || string.Equals(
                    command.CommandType,
                    "customer.balance-adjusted",
                    StringComparison.Ordinal)
                || string.Equals(
                    command.CommandType,
                    "customer.balance-transferred",
                    StringComparison.Ordinal));
    }

    /// <summary>
    /// True for any cash-movement.created command. For cash-shift.lifecycle it is true only when
    /// the parsed payload's Operation is exactly "Close", compared ordinally. Every other command
    /// type returns false without parsing.
    /// </summary>
    private static bool IsCashMovementOrCloseFenceAdvance(
        HybridEdgeTypedPosCommandV2 command)
    {
        if (string.Equals(
            command.CommandType,
            "cash-movement.created",
            StringComparison.Ordinal))
        {
            return true;
        }
        if (!string.Equals(
            command.CommandType,
            "cash-shift.lifecycle",
            StringComparison.Ordinal))
        {
            return false;
        }
        // The canonical payload bytes are zeroed in the finally block, so they are wiped whether
        // Parse succeeds or throws. A parse exception still propagates to the caller.
        var payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            return HybridEdgePosCashShiftLifecyclePayloadV1
                .Parse(payload)
                .Operation == "Close";
        }
        finally
        {
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// Publishes a committed durable event only when its write result asks
    /// for publication, so watchers never see an append that might roll back.
    /// </summary>
    private void PublishCommitted(LocalNodeDurableEventWriteResult? writeResult)
    {
        // A null result, or a ShouldPublish of false, publishes nothing. When no broadcast service
        // is present, publication is skipped silently.
        if (writeResult?.ShouldPublish == true)
        {
            _eventBroadcastService?.Publish(writeResult.Event);
        }
    }

    /// <summary>
    /// Publishes each result in enumeration order through the single-result overload, so the same
    /// ShouldPublish rule applies per item. The sequence is enumerated once.
    /// </summary>
    private void PublishCommitted(
        IEnumerable<LocalNodeDurableEventWriteResult> writeResults)
    {
        foreach (var writeResult in writeResults)
        {
            PublishCommitted(writeResult);
        }
    }

    /// <summary>
    /// Accepts the parent if it matches the current authority fence. Otherwise it is accepted only
    /// while simple trust is active and the parent belongs to the same business and branch. That
    /// fallback does not consult the current fence at all, and a null _simpleTrust counts as
    /// inactive.
    /// </summary>
    private bool IsAcceptableLeaseParent(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        HybridEdgeBranchAuthorityCommandFence? current,
        int businessId,
        long? branchId,
        Guid cloudBridgeDeviceId) =>
        ParentAuthorityMatchesCurrentFence(parent, current, businessId, branchId, cloudBridgeDeviceId)
            || ((_simpleTrust?.IsActive ?? false) && IsSameTenantParent(parent, businessId, branchId));

    /// <summary>
    /// Requires a non-null parent, a positive business id, and a branch id that is null or within
    /// 1..int.MaxValue. The parent's ids must then match. For example, branchId 7 needs
    /// parent.BranchId 7, branchId null needs parent.BranchId null, and branchId 0 fails. The
    /// checked cast cannot overflow because the range test runs first.
    /// </summary>
    internal static bool IsSameTenantParent(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        int businessId,
        long? branchId) =>
        parent is not null && businessId > 0
            && branchId is not (<= 0 or > int.MaxValue) && parent!.BusinessId == businessId
            && parent.BranchId == (branchId is null ? null : checked((int)branchId.Value));

    internal static bool ParentAuthorityMatchesCurrentFence(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parent,
        HybridEdgeBranchAuthorityCommandFence? current,
        int businessId,
        long? branchId,
        Guid cloudBridgeDeviceId)
    {
        int? localBranchId;
        // The relational pattern is false for null, so a branch-less request passes through, while
        // 0, negatives and values above int.MaxValue are rejected before the cast.
        if (current is null || branchId is <= 0 or > int.MaxValue)
        {
            return false;
        }
        localBranchId = branchId is null
            ? null
            : checked((int)branchId.Value);
        // Acceptance is decided entirely by the helper's classification of the parent against the
        // current fence's authority id, epoch, digest, contract version and expiry.
        return HybridEdgeBridgeParentAuthorityLeaseRelationHelperV2.IsAccepted(
            HybridEdgeBridgeParentAuthorityLeaseRelationHelperV2.Classify(
                parent, businessId, localBranchId, cloudBridgeDeviceId, current.ParentAuthorityId,
                current.AuthorityEpoch, current.AuthorityDigestSha256, current.ParentAuthorityContractVersion,
                current.ParentAuthorityExpiresAtUtc));
    }

    /// <summary>
    /// Null arguments throw ArgumentNullException. The proof must name the same command type,
    /// compared ordinally, and report an exact binding to the request, otherwise
    /// InvalidDataException is thrown. The release payload profile is checked only after that
    /// binding is confirmed.
    /// </summary>
    private static void ValidateRuntimePolicyAdmissionProof(
        HybridEdgeCommandJournalV2RuntimePolicyProof proof,
        HybridEdgeCommandJournalV2AppendRequest request)
    {
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(request);
        if (!string.Equals(
                proof.CommandType,
                request.Command.CommandType,
                StringComparison.Ordinal)
            || !proof.HasExactBinding(request))
        {
            throw new InvalidDataException(
                "The runtime-policy admission proof is not bound to the exact command authority.");
        }

        ValidateReleasePayloadProfile(proof, request.Command);
    }

    /// <summary>
    /// Records causal edges from a new command to the earlier customer.created entries it depends
    /// on. Required prerequisites always get an edge. Other bindings get one only when the
    /// envelope's dependencies match them, and a mismatch throws before any edge is inserted.
    /// </summary>
    private async Task InsertCustomerCreateCausalDependencyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        long localSequence,
        string createdAtUtc,
        CancellationToken cancellationToken)
    {
        var prerequisites = await ResolveCustomerCreatePrerequisitesAsync(
            connection,
            transaction,
            command,
            localSequence,
            cancellationToken).ConfigureAwait(false);

        // With nothing found locally, a command that carries customer stable ids must not declare
        // operational dependencies, because they would have no local receipt to bind to. Commands
        // without readable stable ids return here without that check.
        if (prerequisites.IsEmpty)
        {
            if (TryReadCustomerStableSyncIds(command, out _)
                && operationalEnvelope.Dependencies.Length != 0)
            {
                throw new InvalidDataException(
                    "The operational customer dependency has no exact local prerequisite.");
            }
            return;
        }

        ImmutableArray<HybridEdgeCommandJournalV2Store.CustomerCreatePrerequisiteBinding>
            operationalDependencies;
        if (!MatchesOperationalCustomerDependencies(
            operationalEnvelope,
            prerequisites,
            out operationalDependencies))
        {
            throw new InvalidDataException(
                "The operational customer dependency does not match its exact local receipt.");
        }

        // Required and matched operational bindings are concatenated, so one binding may be passed
        // to the insert helper twice. Each edge runs from the new command's operation id to the
        // dependency's operation id with the same timestamp.
        foreach (var dependency in prerequisites.Required.Concat(
            operationalDependencies))
        {
            await InsertCausalDependencyIfMissingAsync(
                connection,
                transaction,
                command.OperationId,
                dependency.OperationId,
                createdAtUtc,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Persists the causal edges from a refund to its exact local dependency
    /// receipts. A dependency without a local receipt is skipped; any
    /// dependency that does not match its exact local receipt is rejected.
    /// </summary>
    private static async Task InsertRefundCausalDependenciesAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        ImmutableArray<HybridEdgeOperationalDependencyReceipt>
            verifiedSignedOrderRefundDependencies,
        long localSequence,
        string createdAtUtc,
        CancellationToken cancellationToken)
    {
        // Non-refund commands get no refund edges and are not validated here.
        if (!IsRefundCommand(command))
        {
            return;
        }

        ImmutableArray<OperationalDependencyExpectation> expectations;
        // The whole expectation set is checked against the envelope before any lookup, so a
        // malformed or mismatched set throws before any refund edge is written.
        if (!TryReadRefundDependencyExpectations(command, out expectations)
            || !MatchesOperationalDependencies(operationalEnvelope, expectations))
        {
            throw new InvalidDataException(
                "The refund dependency receipt set is invalid.");
        }

        foreach (var expectation in expectations)
        {
            LocalOperationalDependencyResolution dependency =
                await ResolveLocalRefundDependencyAsync(
                    connection,
                    transaction,
                    command,
                    expectation,
                    verifiedSignedOrderRefundDependencies,
                    localSequence,
                    cancellationToken).ConfigureAwait(false);
            if (!dependency.Exists)
            {
                continue;
            }
            // A row that exists but is not exact aborts the loop. Edges inserted for earlier
            // expectations remain in the caller's transaction, and their fate depends on how the
            // caller handles the exception.
            if (!dependency.IsExact)
            {
                throw new InvalidDataException(
                    "A refund dependency does not match its exact local payment receipt.");
            }

            await InsertCausalDependencyIfMissingAsync(
                connection,
                transaction,
                command.OperationId,
                dependency.OperationId,
                createdAtUtc,
                cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Splits the command's one or two customer stable ids into required and optional create
    /// bindings. Ids with no earlier customer.created row are skipped. Creates proven terminal by a
    /// re-verified acknowledgement become optional, and all others are required. Without readable
    /// stable ids, both lists are empty.
    /// </summary>
    private async Task<CustomerCreatePrerequisiteResolution>
        ResolveCustomerCreatePrerequisitesAsync(
            SqliteConnection connection,
            SqliteTransaction transaction,
            HybridEdgeTypedPosCommandV2 command,
            long localSequence,
            CancellationToken cancellationToken)
    {
        if (!TryReadCustomerStableSyncIds(
            command,
            out var customerStableIds))
        {
            return new CustomerCreatePrerequisiteResolution(
                ImmutableArray<CustomerCreatePrerequisiteBinding>.Empty,
                ImmutableArray<CustomerCreatePrerequisiteBinding>.Empty);
        }

        // Both builders are sized to the id count, one or two, since each id yields at most one
        // binding.
        var required =
            ImmutableArray.CreateBuilder<CustomerCreatePrerequisiteBinding>(
                customerStableIds.Length);
        var optional =
            ImmutableArray.CreateBuilder<CustomerCreatePrerequisiteBinding>(
                customerStableIds.Length);

        foreach (var customerStableId in customerStableIds)
        {
            var candidate = await ResolveCustomerCreatePrerequisiteAsync(
                connection,
                transaction,
                command,
                customerStableId,
                localSequence,
                cancellationToken).ConfigureAwait(false);
            if (candidate is null)
            {
                continue;
            }
            if (await HasVerifiedCanonicalCustomerCreateAsync(
                    connection,
                    transaction,
                    candidate,
                    cancellationToken).ConfigureAwait(false))
            {
                // The verified immutable baseline, rather than the compact local
                // receipt, proves that customer.created is terminal.
                optional.Add(candidate.Binding);
                continue;
            }
            required.Add(candidate.Binding);
        }

        return new CustomerCreatePrerequisiteResolution(
            required.ToImmutable(),
            optional.ToImmutable());
    }

    /// <summary>
    /// Finds the customer.created journal row for one stable id in the same business. The row must
    /// be branch-less and strictly earlier than the current local sequence. The query returns null
    /// when there is none and throws when two rows exist.
    /// </summary>
    private static async Task<CustomerCreatePrerequisiteCandidate?> ResolveCustomerCreatePrerequisiteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        string customerStableId,
        long localSequence,
        CancellationToken cancellationToken)
    {
        await using var lookup = connection.CreateCommand();
        lookup.Transaction = transaction;
        // The LIMIT 2 with newest-first order reads just enough rows to detect ambiguity without
        // scanning further history. The local_sequence bound excludes the command being appended
        // and anything after it.
        lookup.CommandText = """
SELECT operation_id, receipt_id, deterministic_result_hash,
       expected_aggregate_version, cloud_receipt_id,
       transport_state
FROM hybrid_edge_command_v2_journal
WHERE business_id = $businessId
  AND branch_id IS NULL
  AND aggregate_type = 'customer'
  AND aggregate_id = $customerStableId
  AND command_type = $customerCommandType
  AND local_sequence < $localSequence
ORDER BY local_sequence DESC
LIMIT 2;
""";
        AddParameter(lookup, "$businessId", command.BusinessId);
        AddParameter(lookup, "$customerStableId", customerStableId);
        AddParameter(
            lookup,
            "$customerCommandType",
            "customer.created");
        AddParameter(lookup, "$localSequence", localSequence);

        var matches = new List<CustomerCreatePrerequisiteCandidate>(capacity: 2);
        await using var reader = await lookup.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // cloud_receipt_id may be NULL, for example before an acknowledgement. The other five
            // columns are read without null checks.
            matches.Add(new CustomerCreatePrerequisiteCandidate(
                new CustomerCreatePrerequisiteBinding(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2)),
                reader.GetInt64(3),
                reader.IsDBNull(4) ? null : reader.GetString(4),
                reader.GetString(5)));
        }
        return matches.Count switch
        {
            0 => null,
            1 => matches[0],
            _ => throw new InvalidDataException(
                "The customer stable identity has ambiguous local creation evidence.")
        };
    }

    /// <summary>
    /// Returns true only for an acked create at expected version 0 that has a cloud receipt, when a
    /// terminal-ack verifier is configured. The stored terminal response must also read back with a
    /// cloud receipt, the same operation and receipt ids, and a resulting version of 1. For
    /// example, create at expected 0 yields resulting version 1.
    /// </summary>
    private async Task<bool> HasVerifiedCanonicalCustomerCreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        CustomerCreatePrerequisiteCandidate candidate,
        CancellationToken cancellationToken)
    {
        if (!string.Equals(
                candidate.TransportState,
                "acked",
                StringComparison.Ordinal)
            || candidate.ExpectedAggregateVersion != 0
            || candidate.CloudReceiptId is not { } cloudReceiptId)
        {
            return false;
        }
        // When no verifier is configured the create cannot be proven terminal, so it falls back to
        // a required prerequisite.
        var verifier = _database.TerminalAckResponseVerifierV2;
        if (verifier is null)
        {
            return false;
        }
        var response = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader.ReadExactAsync(
            connection,
            transaction,
            candidate.Binding.OperationId,
            verifier,
            _protector,
            cancellationToken).ConfigureAwait(false);
        return response is not null
            && response.CloudReceiptId is not null
            && response.ResultingAggregateVersion == 1
            && string.Equals(
                response.OperationId,
                candidate.Binding.OperationId,
                StringComparison.Ordinal)
            && string.Equals(
                response.CloudReceiptId,
                cloudReceiptId,
                StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the ordered stable-id set: the primary id first, then an optional target. Each id
    /// must parse as a non-empty "D"-format GUID and round-trip byte-for-byte through
    /// ToString("D"). Because that output is lowercase, an uppercase-hex id parses but is rejected.
    /// On any failure the out value stays empty.
    /// </summary>
    private static bool TryCreateCustomerStableIdSet(
        string primaryCustomerStableSyncId,
        string? targetCustomerStableSyncId,
        out ImmutableArray<string> customerStableSyncIds)
    {
        customerStableSyncIds = ImmutableArray<string>.Empty;

        if (!Guid.TryParseExact(primaryCustomerStableSyncId, "D", out var primaryId)
            || primaryId == Guid.Empty
            || !string.Equals(
                primaryCustomerStableSyncId,
                primaryId.ToString("D"),
                StringComparison.Ordinal))
        {
            return false;
        }

        if (targetCustomerStableSyncId is null)
        {
            customerStableSyncIds = ImmutableArray.Create(
                primaryCustomerStableSyncId);
            return true;
        }

        // The target must differ from the primary, so a transfer can never name the same customer
        // twice.
        if (!Guid.TryParseExact(targetCustomerStableSyncId, "D", out var targetId)
            || targetId == Guid.Empty
            || targetId == primaryId
            || !string.Equals(
                targetCustomerStableSyncId,
                targetId.ToString("D"),
                StringComparison.Ordinal))
        {
            return false;
        }

        customerStableSyncIds = ImmutableArray.Create(
            primaryCustomerStableSyncId,
            targetCustomerStableSyncId);
        return true;
    }

    /// <summary>
    /// Checks only the count and shape of declared dependencies, without any database access.
    /// Refunds must match their expectations exactly. PaymentCreate and TypedOrderUpdate allow
    /// none, or one carrying a result hash. Commands with customer stable ids allow up to one
    /// hashed dependency per id, and any other command allows none.
    /// </summary>
    private static bool HasAllowedOperationalDependencyShape(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope envelope)
    {
        if (IsRefundCommand(command))
        {
            return TryReadRefundDependencyExpectations(command, out var expectations)
                && MatchesOperationalDependencies(envelope, expectations);
        }

        if (IsPaymentCreateCommand(command) || IsTypedOrderUpdateCommand(command))
        {
            return envelope.Dependencies.Length switch
            {
                0 => true,
                1 => envelope.Dependencies[0].ResultSha256 is not null,
                _ => false
            };
        }

        if (!TryReadCustomerStableSyncIds(command, out var customerStableSyncIds))
        {
            return envelope.Dependencies.Length == 0;
        }

        // For example, a balance transfer with primary and target ids may declare zero, one or two
        // dependencies, each with a result hash. A third dependency fails.
        return envelope.Dependencies.Length <= customerStableSyncIds.Length
            && envelope.Dependencies.All(static dependency =>
                dependency.ResultSha256 is not null);
    }

    /// <summary>
    /// Validates a current PaymentCreate or TypedOrderUpdate's optional
    /// payment-predecessor dependency against the local fence.
    /// </summary>
    private async Task<bool> MatchesOperationalPaymentPredecessorDependencyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        string? predecessorOperationId,
        DraviLin.Edge.Contracts.Commands.HybridEdgeOperationalDependencyReceipt?
            verifiedBaselineDependency,
        CancellationToken cancellationToken)
    {
        // A TypedOrderUpdate with no dependencies passes. One that declares dependencies needs a
        // named predecessor, resolved with its expected version enforced. That predecessor must be
        // in a live transport state and match the declared dependency exactly, with its acked
        // status deciding which receipt form is compared.
        if (IsTypedOrderUpdateCommand(command))
        {
            if (operationalEnvelope.Dependencies.IsEmpty)
            {
                return true;
            }
            if (predecessorOperationId is null)
            {
                return false;
            }

            // Unlike a new PaymentCreate, a current-state TypedOrderUpdate's
            // single dependency is the local same-aggregate predecessor it
            // expects, whether that predecessor gap is zero or many versions.
            var currentPredecessor = await ResolvePaymentPredecessorAsync(
                connection,
                transaction,
                command,
                predecessorOperationId,
                requireExpectedVersion: true,
                cancellationToken).ConfigureAwait(false);
            return currentPredecessor is not null
                && IsLivePaymentPredecessorTransportState(currentPredecessor.TransportState)
                && MatchesExactPaymentPredecessorDependency(
                    operationalEnvelope.Dependencies,
                    currentPredecessor.OperationId,
                    currentPredecessor.ReceiptId,
                    currentPredecessor.ResultSha256,
                    currentPredecessor.CloudReceiptId,
                    string.Equals(
                        currentPredecessor.TransportState,
                        "acked",
                        StringComparison.Ordinal));
        }

        if (!IsPaymentCreateCommand(command))
        {
            // Only a PaymentCreate may have a matching payment predecessor.
            return true;
        }

        if (predecessorOperationId is null)
        {
            // Without a local predecessor, only the already kernel-verified
            // immutable canonical baseline may stand as the sole dependency.
            return verifiedBaselineDependency is not null
                && MatchesExactOperationalDependency(
                    operationalEnvelope,
                    verifiedBaselineDependency);
        }

        // Here the expected version is not enforced during resolution, because contiguity and gap
        // are tested explicitly below. An unresolvable predecessor fails.
        var predecessor = await ResolvePaymentPredecessorAsync(
            connection,
            transaction,
            command,
            predecessorOperationId,
            requireExpectedVersion: false,
            cancellationToken).ConfigureAwait(false);
        if (predecessor is null)
        {
            return false;
        }

        var predecessorContiguous = HasContiguousAggregateVersion(
            predecessor.ExpectedAggregateVersion,
            command.ExpectedAggregateVersion!.Value);
        var predecessorAcknowledged = string.Equals(
            predecessor.TransportState,
            "acked",
            StringComparison.Ordinal);

        // A contiguous predecessor is covered by its exact receipt dependency,
        // by the verified immutable baseline, or by a verified canonical
        // order.created predecessor.
        if (predecessorContiguous && (MatchesExactPaymentPredecessorDependency(
                operationalEnvelope.Dependencies,
                predecessor.OperationId,
                predecessor.ReceiptId,
                predecessor.ResultSha256,
                predecessor.CloudReceiptId,
                predecessorAcknowledged)
            || MatchesVerifiedPaymentBaselineDependency(
                operationalEnvelope.Dependencies,
                predecessor.OperationId,
                predecessorAcknowledged,
                verifiedBaselineDependency)))
        {
            return true;
        }
        if (predecessorContiguous && await MatchesVerifiedCanonicalOrderCreatePredecessorDependencyAsync(
            connection,
            transaction,
            command,
            predecessor,
            operationalEnvelope.Dependencies,
            cancellationToken).ConfigureAwait(false))
        {
            return true;
        }

        // Last path, and the only one for a non-contiguous predecessor: a strict version gap, a
        // live predecessor and an exact match to the verified baseline dependency. A contiguous
        // predecessor that failed the tests above also reaches this check, which then fails on the
        // gap test.
        return HasStrictAggregateVersionGap(
            predecessor.ExpectedAggregateVersion,
            command.ExpectedAggregateVersion!.Value)
            && IsLivePaymentPredecessorTransportState(predecessor.TransportState)
            && verifiedBaselineDependency is not null
            && MatchesExactOperationalDependency(
                operationalEnvelope,
                verifiedBaselineDependency);
    }

    /// <summary>
    /// Covers a payment at expected version 1 whose predecessor is the acked order.created at
    /// version 0. There must be exactly one dependency, with a result hash, the predecessor's
    /// operation id, and the predecessor's cloud receipt id rather than its local receipt id.
    /// </summary>
    private async Task<bool> MatchesVerifiedCanonicalOrderCreatePredecessorDependencyAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        PaymentPredecessorBinding predecessor,
        ImmutableArray<HybridEdgeOperationalDependencyReceipt> dependencies,
        CancellationToken cancellationToken)
    {
        if (command.ExpectedAggregateVersion != 1
            || predecessor.ExpectedAggregateVersion != 0
            || !string.Equals(
                predecessor.CommandType,
                "order.created",
                StringComparison.Ordinal)
            || !string.Equals(
                predecessor.TransportState,
                "acked",
                StringComparison.Ordinal)
            || predecessor.CloudReceiptId is null
            || dependencies.Length != 1)
        {
            return false;
        }
        var dependencyResultSha256 = dependencies[0].ResultSha256;
        if (dependencyResultSha256 is null
            || !string.Equals(
                dependencies[0].OperationId,
                predecessor.OperationId,
                StringComparison.Ordinal)
            || !string.Equals(
                dependencies[0].ReceiptId,
                predecessor.CloudReceiptId,
                StringComparison.Ordinal))
        {
            return false;
        }

        // The terminal response is authenticated again before its anonymous
        // verified proof is accepted as exact dependency authority. The compact
        // local receipt only names the exact operation; it is never sufficient.
        var verifier = _database.TerminalAckResponseVerifierV2;
        if (verifier is null)
        {
            return false;
        }
        var response = await HybridEdgeCommandJournalV2ProtectedTerminalAckReader
            .ReadExactAsync(
                connection,
                transaction,
                predecessor.OperationId,
                verifier,
                _protector,
                cancellationToken).ConfigureAwait(false);
        // The re-read response must agree on operation and cloud receipt, and its resulting
        // version must equal the command's expected version. For example, order.created at 0
        // yields 1, matching the payment's expected 1. Its result hash must equal the declared
        // dependency hash in fixed time.
        return response is not null
            && response.CloudReceiptId is not null
            && response.ResultSha256 is not null
            && response.ResultingAggregateVersion is not null
            && string.Equals(
                response.OperationId,
                predecessor.OperationId,
                StringComparison.Ordinal)
            && string.Equals(
                response.CloudReceiptId,
                predecessor.CloudReceiptId,
                StringComparison.Ordinal)
            && response.ResultingAggregateVersion == command.ExpectedAggregateVersion
            && HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(
                response.ResultSha256,
                dependencyResultSha256);
    }
}
