/*
 * Checks whether a command that is presented as already accepted still matches what the journal
 * holds, and returns an envelope replay, a conflict, or the result of resolving the stored entry.
 * Control runs through request validation and a runtime-policy admission lease, then a quick
 * identity probe on a plain connection. It then enters a foreground writer turn and an immediate
 * transaction, where the stored bindings are read and checked one after another. Each failed check
 * returns a conflict tagged with this method's name and its own code, and the canonical payload
 * bytes are wiped once the try block is left.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store
    : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// The admission lease lives for the whole call because of the await using, so its proof stays
    /// held while the journal is read; the request variable is replaced once further down, and
    /// every check after that point uses the replaced request.
    /// </summary>
    public async ValueTask<HybridEdgeCommandJournalV2AppendResult> ResolveAcceptedAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        CancellationToken cancellationToken
    )
    {
        ArgumentNullException.ThrowIfNull(request);
        ValidateRequest(request);
        await using HybridEdgeCommandJournalV2RuntimePolicyAdmissionLease proofLease =
            await _runtimePolicyAdmission
                .AcquireAsync(request, cancellationToken)
                .ConfigureAwait(false);
        // The admission proof is checked against this request before any payload bytes are taken
        // or hashed, so a mismatched proof fails before the database is touched.
        ValidateRuntimePolicyAdmissionProof(proofLease.Proof, request);
        // This byte buffer is wiped in the finally block. It is hashed twice below with
        // ComputeSha256, once for the retry comparison and once for the fingerprint, and both
        // calls give the same digest.
        var canonicalPayload = request.Command.GetCanonicalPayloadJsonUtf8();
        // This hash is computed from the request envelope before any database access. Below, it
        // is compared against the stored identity migration.
        string expectedOperationalEnvelopeSha256 =
            HybridEdgeOperationalCommandIdentityMigrationV1.ComputeEnvelopeSha256(
                request.OperationalEnvelope
            );
        try
        {
            // The connection is opened inside the try, so the payload buffer is still wiped if
            // opening fails or is cancelled.
            SqliteConnection connection = await _database
                .OpenConnectionAsync(cancellationToken)
                .ConfigureAwait(false);
            await using (connection)
            {
                SqliteCommand command = connection.CreateCommand();
                await using (command)
                {
                    // The probe looks in both the live journal and the compact receipts by either
                    // identity value. It runs before any writer turn, so the locked read below
                    // fetches the matching rows again instead of trusting this answer.
                    command.CommandText = """
                        SELECT EXISTS (
                            SELECT 1 FROM hybrid_edge_command_v2_journal
                            WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
                        ) OR EXISTS (
                            SELECT 1 FROM hybrid_edge_command_v2_compact_receipts
                            WHERE operation_id = $operationId OR idempotency_key = $idempotencyKey
                        );
                        """;
                    AddParameter(command, "$operationId", request.Command.OperationId);
                    AddParameter(command, "$idempotencyKey", request.Command.IdempotencyKey);
                    // When neither table has a row for the operation id or the idempotency key,
                    // the result is zero and a bare Conflict outcome is returned without taking a
                    // writer turn or opening a transaction.
                    if (
                        Convert.ToInt64(
                            await command.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false),
                            CultureInfo.InvariantCulture
                        )
                        == 0L
                    )
                    {
                        return new HybridEdgeCommandJournalV2AppendResult(
                            HybridEdgeCommandJournalV2AppendOutcome.Conflict
                        );
                    }
                }

                // The foreground writer turn is disposed only after the transaction block ends, so
                // it stays held across every commit or rollback below.
                LocalNodeSqliteWriterTurn turn = await _database
                    .WriterQueue.AcquireForegroundAsync(cancellationToken)
                    .ConfigureAwait(false);
                using (turn)
                {
                    // With deferred set to false, Microsoft.Data.Sqlite starts an immediate
                    // transaction, which takes the write lock at once so no other writer can
                    // change these rows between the reads and the commit.
                    SqliteTransaction transaction = connection.BeginTransaction(
                        deferred: false
                    );
                    await using (transaction)
                    {
                        try
                        {
                            List<StoredBinding> matches =
                                await ReadByIdentityAsync(
                                    connection,
                                    transaction,
                                    request.Command.OperationId,
                                    request.Command.IdempotencyKey,
                                    cancellationToken
                                )
                                .ConfigureAwait(false);
                            // This replay check runs before the empty-match test. A non-null
                            // result is returned as it is, with no explicit commit, and the
                            // transaction is then ended by its disposal.
                            HybridEdgeCommandJournalV2AppendResult? operationalReplay =
                                await TryResolveOperationalEnvelopeReplayAsync(
                                        connection,
                                        transaction,
                                        matches,
                                        request.OperationalEnvelope,
                                        cancellationToken
                                    )
                                    .ConfigureAwait(false);
                            if (operationalReplay != null)
                            {
                                return operationalReplay;
                            }
                            // Rows seen by the probe may be gone by the time of the locked read;
                            // that case commits and reports code 1103.
                            if (matches.Count == 0)
                            {
                                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1103);
                            }
                            // The first digest covers the command's canonical form and the second
                            // covers the raw payload bytes, and IsExactRetryCandidate compares
                            // both against the stored matches.
                            string expectedPayloadSha256 = request.Command.ComputeCanonicalSha256();
                            string expectedCommandResultSha256 = ComputeSha256(canonicalPayload);
                            if (
                                !IsExactRetryCandidate(
                                    matches,
                                    request.Command,
                                    expectedPayloadSha256,
                                    expectedCommandResultSha256
                                )
                            )
                            {
                                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1114);
                            }
                            // From here on only the first match is used, for the lease check, for
                            // evidence binding and for the dependency comparison.
                            if (!StoredLeaseBindingMatchesRequest(matches[0], request))
                            {
                                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1120);
                            }
                            if (
                                !await HybridEdgeOperationalCommandIdentityMigrationV1.MatchesAsync(
                                        connection,
                                        transaction,
                                        request.OperationalEnvelope,
                                        expectedOperationalEnvelopeSha256,
                                        cancellationToken
                                    )
                                    .ConfigureAwait(false)
                            )
                            {
                                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1133);
                            }

                            // The request is replaced by one carrying the lease and kernel
                            // evidence verified against the stored row, and the admission flag
                            // from the proof is passed in. RequireKernelEvidence in the
                            // fingerprint step depends on this binding.
                            request = await BindVerifiedLeaseAndKernelEvidenceAsync(
                                connection,
                                transaction,
                                request,
                                matches[0],
                                proofLease.Proof.IsAdmitted,
                                cancellationToken
                            ).ConfigureAwait(false);
                            // A missing branch-authority store throws here, and the catch below
                            // rolls the transaction back before rethrowing.
                            if (_branchAuthorityStore == null)
                            {
                                throw new InvalidOperationException(
                                    "The branch-authority command fence is unavailable."
                                );
                            }
                            HybridEdgeBranchAuthorityCommandFence branchFence =
                                await _branchAuthorityStore.RequireCurrentBridgeWriterFenceAsync(
                                        connection,
                                        transaction,
                                        request.Command.BusinessId,
                                        request.Command.BranchId,
                                        request.OfflineLeaseBinding.CloudBridgeDeviceId,
                                        cancellationToken
                                    )
                                    .ConfigureAwait(false);
                            // From this check onward, failures roll back instead of committing, so
                            // anything done in the transaction since it began, including the
                            // binding step, is discarded.
                            if (
                                !IsAcceptableLeaseParent(
                                    request.OfflineLeaseBinding.ParentBranchAuthority,
                                    branchFence,
                                    request.Command.BusinessId,
                                    request.Command.BranchId,
                                    request.OfflineLeaseBinding.CloudBridgeDeviceId
                                )
                            )
                            {
                                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1168);
                            }
                            // The epoch and digest of the current fence are used three times: for
                            // the authority compatibility check, in the fingerprint, and in the
                            // final resolution.
                            var fenceBinding =
                                new HybridEdgeCommandBranchAuthorityBindingV1(
                                    branchFence.AuthorityEpoch,
                                    branchFence.AuthorityDigestSha256
                                );
                            // The envelope's authority must equal the current branch fence or be
                            // accepted as compatible with it; otherwise the request is a conflict
                            // with code 1183.
                            if (
                                !HybridEdgePairedLocalOperationalAuthorityCompatibilityV1.MatchesCurrentBranchAuthorityOrCompatibility(
                                    request.OperationalEnvelope.Authority,
                                    fenceBinding
                                )
                            )
                            {
                                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1183);
                            }
                            // Stored payment-baseline and signed-refund dependencies on the first
                            // match must agree with the verified ones now carried by the request.
                            if (
                                !await MatchesStoredOperationalDependenciesAsync(
                                        connection,
                                        transaction,
                                        request.Command,
                                        request.OperationalEnvelope,
                                        request.VerifiedPaymentBaselineDependency,
                                        request.VerifiedSignedOrderRefundDependencies,
                                        matches[0],
                                        cancellationToken
                                    )
                                    .ConfigureAwait(false)
                            )
                            {
                                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
                                return Conflict(nameof(ResolveAcceptedAsync), 1197);
                            }
                            // The fingerprint combines the command, the bound kernel evidence, the
                            // payload digest, the lease binding and the fence binding, so a change
                            // in any of them yields a different value for ResolveExistingAsync to
                            // compare.
                            string fingerprint = HybridEdgeCommandJournalV2Fingerprint.Compute(
                                request.Command,
                                request.RequireKernelEvidence(),
                                ComputeSha256(canonicalPayload),
                                request.OfflineLeaseBinding,
                                fenceBinding
                            );
                            // ResolveExistingAsync receives the same connection and open
                            // transaction, so ending the transaction on this path is left to it or
                            // to disposal.
                            return await ResolveExistingAsync(
                                    connection,
                                    transaction,
                                    matches,
                                    request,
                                    fingerprint,
                                    fenceBinding,
                                    cancellationToken
                                )
                                .ConfigureAwait(false);
                        }
                        catch
                        {
                            // Rollback uses CancellationToken.None so a cancelled caller token
                            // cannot skip it; the bare throw then rethrows the original exception
                            // unchanged.
                            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                            throw;
                        }
                    }
                }
            }
        }
        finally
        {
            // This runs on every exit from the try, whether the method returns a conflict, a
            // replay, a resolved result or throws.
            CryptographicOperations.ZeroMemory(canonicalPayload);
        }
    }
}
