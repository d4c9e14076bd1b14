/*
 * Validates a command's operation-bound print evidence and its shift authority, then records one
 * pending print-job row per materialization in SQLite inside the caller's journal transaction.
 * WriteAsync drives the flow. CreateExpected checks the authority (full-offline or paired-local)
 * and the evidence against the journal command, and builds the expected jobs keyed by lineage
 * receipt id. A Cloud claim read and ReadAndValidateExistingAsync then decide whether to skip,
 * accept an exact replay, reject, or insert. Stored rows are compared column by column with their
 * expected jobs before and after inserting, so an operation has either no rows or the complete
 * matching set.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>Writes exact operation-bound local print jobs in the caller's current transaction.</summary>
internal sealed class HybridEdgeLocalOperationBoundPrintJobWriterV1
{
    /// <summary>
    /// Runs every read and insert on the given connection and transaction, so commit or rollback
    /// stays with the caller. Example: with no Cloud claim, no existing rows and three
    /// materializations, three rows are inserted and then re-read. The same call replayed as an
    /// exact duplicate finds those three matching rows and returns without writing.
    /// </summary>
    internal async ValueTask WriteAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeLocalOperationBoundPrintJobWriteV1 write,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        ArgumentNullException.ThrowIfNull(write);
        cancellationToken.ThrowIfCancellationRequested();
        // Reference identity ensures the commands created below join the journal's own transaction
        // and not one opened on another connection.
        if (!ReferenceEquals(transaction.Connection, connection))
        {
            throw new ArgumentException(
                "The local print writer requires the journal transaction.",
                nameof(transaction));
        }

        // Evidence and authority are validated before any database read, so an invalid write fails
        // even when a Cloud claim would later make it a no-op.
        var expected = CreateExpected(write);
        var cloudClaim = await HybridEdgeLocalOperationBoundPrintJobStoreV1
            .ReadCloudClaimAsync(
                connection,
                transaction,
                write.JournalContext.Command.OperationId,
                write.JournalContext.Command.BusinessId,
                write.JournalContext.Command.NodeId,
                write.JournalContext.OfflineLeaseBinding.CloudBridgeDeviceId,
                cancellationToken)
            .ConfigureAwait(false);
        // With allowNoRows true this returns either 0 or exactly expected.Count; a partial set or
        // any row that differs from the plan throws.
        var existingCount = await ReadAndValidateExistingAsync(
            connection,
            transaction,
            write.JournalContext.Command.OperationId,
            expected,
            allowNoRows: true,
            cancellationToken).ConfigureAwait(false);
        // An Exact Cloud claim means the operation is handled by the Cloud side, so no local rows
        // may exist and none are added.
        if (cloudClaim == HybridEdgeLocalOperationBoundPrintCloudClaimReadV1.Exact)
        {
            if (existingCount != 0)
            {
                throw new InvalidDataException(
                    "A Cloud print claim conflicts with a local print plan.");
            }

            return;
        }

        // A Conflict claim rejects the write before any duplicate or insert handling is reached.
        if (cloudClaim == HybridEdgeLocalOperationBoundPrintCloudClaimReadV1.Conflict)
        {
            throw new InvalidDataException(
                "A Cloud-printed source operation conflicts with local print scope.");
        }

        // For a replayed command, every row found above was already matched against this plan, so
        // equal counts mean the whole set is present.
        if (write.JournalContext.IsExactDuplicate)
        {
            // An exact duplicate for a different required plan must remain
            // rejected even if its jobs were already inserted by an older
            // accepted plan. Never silently merge two print plans.
            if (existingCount != expected.Count)
            {
                throw new InvalidDataException(
                    "The duplicate local print job set is incomplete.");
            }

            return;
        }

        // A first-time command must find the operation's slot empty; any row already there came
        // from another write and is rejected.
        if (existingCount != 0)
        {
            throw new InvalidDataException(
                "A new accepted command conflicts with local print jobs.");
        }

        // Inserting in ascending lineage receipt id gives the same insert order for a plan
        // whatever the order of evidence.Materializations.
        foreach (var item in expected.Values.OrderBy(static value =>
                     value.Materialization.LineageReceiptId))
        {
            await InsertAsync(
                connection,
                transaction,
                item,
                cancellationToken).ConfigureAwait(false);
        }

        // The re-read with allowNoRows false confirms the stored rows are exactly the expected
        // set. With no materializations nothing is inserted, and zero rows pass because
        // expected.Count is also zero.
        await ReadAndValidateExistingAsync(
            connection,
            transaction,
            write.JournalContext.Command.OperationId,
            expected,
            allowNoRows: false,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Requires non-null journal context, evidence and shift authority, validates the authority,
    /// then checks each identity field of the evidence against the journal command or lease.
    /// Produces one ExpectedJob per materialization, keyed by lineage receipt id and sharing the
    /// evidence hash and creation time.
    /// </summary>
    private static IReadOnlyDictionary<Guid, ExpectedJob> CreateExpected(
        HybridEdgeLocalOperationBoundPrintJobWriteV1 write)
    {
        var context = write.JournalContext
            ?? throw new InvalidDataException("The local print journal context is missing.");
        var evidence = write.Evidence
            ?? throw new InvalidDataException("The local print evidence is missing.");
        var authority = write.ShiftAuthority
            ?? throw new InvalidDataException("The verified shift authority is missing.");
        // Must follow the null checks because RequireExactAuthority dereferences ShiftAuthority
        // with the null-forgiving operator.
        RequireExactAuthority(write);

        // This hash is written to every row and compared again by Matches on replay, so the same
        // evidence must produce the same canonical JSON each time.
        var evidenceSha = PosOperationBoundPrintIntentPlannerV1.ComputeSha256(
            PosOperationBoundPrintIntentPlannerV1.GetCanonicalEvidenceJson(evidence));
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        // A command carrying a BranchId is rejected outright. The other checks are exact ordinal
        // or value comparisons between evidence and command or lease, plus a fixed capability
        // name.
        if (command.BranchId.HasValue ||
            evidence.BusinessId != command.BusinessId ||
            !string.Equals(evidence.NodeId, command.NodeId, StringComparison.Ordinal) ||
            !string.Equals(evidence.LocalDeviceId, command.DeviceId, StringComparison.Ordinal) ||
            evidence.CloudBridgeDeviceId != lease.CloudBridgeDeviceId ||
            !string.Equals(evidence.UserId, command.UserId, StringComparison.Ordinal) ||
            !HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                evidence.UserScopeSha256,
                command.UserScopeSha256) ||
            evidence.RoleVersion != command.RoleVersion ||
            !string.Equals(evidence.CommandType, command.CommandType, StringComparison.Ordinal) ||
            !string.Equals(evidence.EngineVersion, command.EngineVersion, StringComparison.Ordinal) ||
            !string.Equals(evidence.PermissionLeaseId, command.PermissionLeaseId, StringComparison.Ordinal) ||
            evidence.FencingEpoch != command.FencingEpoch ||
            !string.Equals(evidence.SourceOperationId, command.OperationId, StringComparison.Ordinal) ||
            !string.Equals(
                evidence.Capability,
                "printer.dispatch.operation-bound-v1",
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The local print evidence does not match the accepted command.");
        }

        var output = new Dictionary<Guid, ExpectedJob>();
        // Each payload is checked for canonical form and hash before it is added. An empty
        // materialization list yields an empty dictionary.
        foreach (var materialization in evidence.Materializations)
        {
            RequireCanonicalPayload(materialization);
            // TryAdd makes a second materialization with the same lineage receipt id fail instead
            // of replacing the first; the evidence's printer settings snapshot hash travels as
            // PrintProofSha256.
            if (!output.TryAdd(
                    materialization.LineageReceiptId,
                    new ExpectedJob(
                        context,
                        authority,
                        evidence.PrinterSettingsSnapshotSha256,
                        evidenceSha,
                        materialization,
                        write.CreatedAtUtc)))
            {
                throw new InvalidDataException(
                    "The local print lineage set contains a duplicate.");
            }
        }

        return output;
    }

    /// <summary>
    /// Re-canonicalizes the payload and requires its UTF-8 text to equal the input exactly and its
    /// SHA-256 hex to match the stated hash. Input that is valid JSON but not already in canonical
    /// form fails the text comparison even when the stated hash is right.
    /// </summary>
    private static void RequireCanonicalPayload(
        PosOperationBoundPrintMaterializationV1 materialization)
    {
        var bytes = Array.Empty<byte>();
        try
        {
            bytes = CanonicalJsonV1.CanonicalizeToUtf8(
                materialization.CanonicalPayloadJson);
            if (!string.Equals(
                    Encoding.UTF8.GetString(bytes),
                    materialization.CanonicalPayloadJson,
                    StringComparison.Ordinal) ||
                !HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                    CanonicalJsonV1.ComputeSha256Hex(bytes),
                    materialization.CanonicalPayloadSha256))
            {
                throw new InvalidDataException(
                    "The local print payload is not canonical and exact.");
            }
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or
            JsonException or FormatException or OverflowException)
        {
            // Parse and hash errors, and the mismatch thrown above, all leave as one
            // InvalidDataException carrying the original as inner exception, so callers see a
            // single message.
            throw new InvalidDataException(
                "The local print payload is not canonical and exact.", exception);
        }
        finally
        {
            // The canonical bytes are cleared whether or not the checks pass; if canonicalization
            // threw, bytes is still the empty array and clearing does nothing.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    /// <summary>
    /// Sends paired-local authority to its own checks. Otherwise it requires UTC timestamps and
    /// well-formed hashes, computes the profile, contract, binding and lifetime results, and throws
    /// once if any of them is false.
    /// </summary>
    private static void RequireExactAuthority(
        HybridEdgeLocalOperationBoundPrintJobWriteV1 write)
    {
        var context = write.JournalContext;
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        var authority = write.ShiftAuthority!;
        if (HybridEdgeLocalOperationBoundPrintPairedAuthorityV1.IsPairedLocal(authority))
        {
            RequirePairedLocalAuthority(write);
            return;
        }
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            write.CreatedAtUtc,
            nameof(write.CreatedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.VerifiedAtUtc,
            nameof(authority.VerifiedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.IssuedAtUtc,
            nameof(authority.IssuedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.NotBeforeUtc,
            nameof(authority.NotBeforeUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.ExpiresAtUtc,
            nameof(authority.ExpiresAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireSha256(
            authority.PayloadSha256,
            nameof(authority.PayloadSha256));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireSha256(
            authority.SigningKeyId,
            nameof(authority.SigningKeyId));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireSha256(
            authority.FullOfflineProfileTupleSha256,
            nameof(authority.FullOfflineProfileTupleSha256));
        // The profile passes only for the fixed profile id together with the profile's own command
        // tuple hash.
        var profile =
            string.Equals(
                authority.FullOfflineProfileId,
                "HybridEdgePosBranchOperationsCurrent",
                StringComparison.Ordinal) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                authority.FullOfflineProfileTupleSha256,
                FullOfflineShiftAuthorityProfileV1.CommandTupleSha256);
        // Command type, contract version and engine version must all match within one entry of the
        // profile's command contracts; fields that each match a different entry do not count.
        var contract = FullOfflineShiftAuthorityProfileV1.CommandContracts.Any(
            contract =>
                string.Equals(
                    contract.CommandType,
                    authority.CommandType,
                    StringComparison.Ordinal) &&
                contract.CommandContractVersion == authority.CommandContractVersion &&
                string.Equals(
                    contract.EngineVersion,
                    authority.EngineVersion,
                    StringComparison.Ordinal));
        // Ties the authority to the journal command and offline lease: same business, user, node,
        // device, bridge token and parent lease, and a user scope hash recomputed from the
        // authority's user id. It also requires an open cash shift with positive id, version and
        // revisions and a non-empty sync id.
        var binding =
            authority.BusinessId == command.BusinessId &&
            HybridEdgeLocalOperationBoundPrintGuardV1.IsExactGuid(
                command.UserId,
                authority.UserId) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                command.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(authority.UserId)) &&
            string.Equals(
                authority.NodeId, command.NodeId, StringComparison.Ordinal) &&
            string.Equals(
                authority.LocalDeviceId, command.DeviceId, StringComparison.Ordinal) &&
            authority.CloudBridgeDeviceId == lease.CloudBridgeDeviceId &&
            authority.BridgeTokenId == lease.BridgeTokenId &&
            authority.ParentPrincipalLeaseId ==
                lease.ParentPrincipalLeaseId &&
            authority.RoleVersion == command.RoleVersion &&
            authority.CashShiftId > 0 &&
            authority.CashShiftSyncId != Guid.Empty &&
            authority.CashShiftVersion > 0 &&
            authority.CashShiftIsOpen &&
            authority.DeviceSessionRevision > 0 &&
            authority.RuntimePolicyRevision > 0 &&
            string.Equals(
                authority.CommandType, command.CommandType, StringComparison.Ordinal) &&
            authority.CommandContractVersion == command.CommandContractVersion &&
            string.Equals(
                authority.EngineVersion, command.EngineVersion, StringComparison.Ordinal);
        // Example: issued 10:00, not before 10:00 and expiring 18:00 gives an eight-hour span that
        // must not exceed MaximumLifetime. Verification at 12:00 passes, but at exactly 18:00 it
        // fails because VerifiedAtUtc must be strictly before ExpiresAtUtc. CreatedAtUtc only has
        // to be UTC; it is not placed in this window.
        var verifiedLifetime =
            authority.IssuedAtUtc <= authority.NotBeforeUtc &&
            authority.NotBeforeUtc < authority.ExpiresAtUtc &&
            authority.ExpiresAtUtc - authority.IssuedAtUtc <=
                FullOfflineShiftAuthorityV1.MaximumLifetime &&
            authority.NotBeforeUtc <= authority.VerifiedAtUtc &&
            authority.VerifiedAtUtc < authority.ExpiresAtUtc;
        if (!profile || !contract || !binding || !verifiedLifetime)
        {
            throw new InvalidDataException(
                "The full-offline shift authority is not exact and current.");
        }
    }

    /// <summary>
    /// Uses the same UTC, hash-format and command/lease binding checks as the full-offline path. It
    /// checks no profile, contract list, lifetime ordering or positive cash shift numbers; instead
    /// the payload hash must equal the signing key id and the authority must carry the paired
    /// compatibility sentinels.
    /// </summary>
    private static void RequirePairedLocalAuthority(
        HybridEdgeLocalOperationBoundPrintJobWriteV1 write)
    {
        var context = write.JournalContext;
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        var authority = write.ShiftAuthority!;
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            write.CreatedAtUtc,
            nameof(write.CreatedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.VerifiedAtUtc,
            nameof(authority.VerifiedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.IssuedAtUtc,
            nameof(authority.IssuedAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.NotBeforeUtc,
            nameof(authority.NotBeforeUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireUtc(
            authority.ExpiresAtUtc,
            nameof(authority.ExpiresAtUtc));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireSha256(
            authority.PayloadSha256,
            nameof(authority.PayloadSha256));
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireSha256(
            authority.SigningKeyId,
            nameof(authority.SigningKeyId));
        var binding =
            authority.BusinessId == command.BusinessId &&
            HybridEdgeLocalOperationBoundPrintGuardV1.IsExactGuid(
                command.UserId,
                authority.UserId) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                command.UserScopeSha256,
                EdgeUserScopeV1.ComputeSha256(authority.UserId)) &&
            string.Equals(
                authority.NodeId,
                command.NodeId,
                StringComparison.Ordinal) &&
            string.Equals(
                authority.LocalDeviceId,
                command.DeviceId,
                StringComparison.Ordinal) &&
            authority.CloudBridgeDeviceId == lease.CloudBridgeDeviceId &&
            authority.BridgeTokenId == lease.BridgeTokenId &&
            authority.ParentPrincipalLeaseId ==
                lease.ParentPrincipalLeaseId &&
            authority.RoleVersion == command.RoleVersion &&
            authority.CashShiftIsOpen &&
            string.Equals(
                authority.CommandType,
                command.CommandType,
                StringComparison.Ordinal) &&
            authority.CommandContractVersion == command.CommandContractVersion &&
            string.Equals(
                authority.EngineVersion,
                command.EngineVersion,
                StringComparison.Ordinal) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                authority.PayloadSha256,
                authority.SigningKeyId) &&
            HybridEdgeLocalOperationBoundPrintPairedAuthorityV1
                .HasExactCompatibilitySentinels(authority);
        if (!binding)
        {
            throw new InvalidDataException(
                "The paired local print authority is not exact.");
        }
    }

    /// <summary>
    /// Writes one row with cash_shift_is_open fixed at 1, state 'pending', and both created and
    /// updated times taken from CreatedAtUtc. Guids are stored in "D" format and times through
    /// FormatUtc, the same forms Matches compares against, so a change here needs the same change
    /// there.
    /// </summary>
    private static async Task InsertAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        ExpectedJob expected,
        CancellationToken cancellationToken)
    {
        var context = expected.Context;
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        var authority = expected.Authority;
        var materialization = expected.Materialization;
        await using var insert = connection.CreateCommand();
        insert.Transaction = transaction;
        insert.CommandText = """
INSERT INTO hybrid_edge_local_operation_bound_print_jobs_v1 (
    lineage_receipt_id, source_operation_id, business_id,
    node_id, local_device_id, cloud_bridge_device_id,
    user_id, user_scope_sha256, role_version,
    bridge_token_id, parent_principal_lease_id,
    cash_shift_id, cash_shift_sync_id, cash_shift_version,
    cash_shift_is_open, device_session_revision,
    runtime_policy_revision, full_offline_profile_id,
    full_offline_profile_tuple_sha256, command_type,
    command_contract_version, engine_version,
    shift_authority_payload_sha256,
    shift_authority_signing_key_id,
    shift_authority_issued_at_utc,
    shift_authority_not_before_utc,
    shift_authority_expires_at_utc,
    print_authority_proof_sha256, evidence_sha256,
    job_type, kind, target_stable_id, printer_id,
    route_key, target_printer_name, copy_ordinal,
    canonical_payload_json, canonical_payload_sha256,
    state, created_at_utc, updated_at_utc)
VALUES (
    $lineageReceiptId, $sourceOperationId, $businessId,
    $nodeId, $localDeviceId, $cloudBridgeDeviceId,
    $userId, $userScopeSha256, $roleVersion,
    $bridgeTokenId, $parentPrincipalLeaseId,
    $cashShiftId, $cashShiftSyncId, $cashShiftVersion,
    1, $deviceSessionRevision, $runtimePolicyRevision,
    $profileId, $profileTupleSha256,
    $commandType, $commandContractVersion, $engineVersion,
    $shiftPayloadSha256, $shiftSigningKeyId,
    $shiftIssuedAtUtc, $shiftNotBeforeUtc, $shiftExpiresAtUtc,
    $printProofSha256, $evidenceSha256,
    $jobType, $kind, $targetStableId, $printerId,
    $routeKey, $targetPrinterName, $copyOrdinal,
    $payloadJson, $payloadSha256,
    'pending', $createdAtUtc, $createdAtUtc);
""";
        Add(insert, "$lineageReceiptId", materialization.LineageReceiptId.ToString("D"));
        Add(insert, "$sourceOperationId", command.OperationId);
        Add(insert, "$businessId", command.BusinessId);
        Add(insert, "$nodeId", command.NodeId);
        Add(insert, "$localDeviceId", command.DeviceId);
        Add(insert, "$cloudBridgeDeviceId", lease.CloudBridgeDeviceId.ToString("D"));
        // The user id column is taken from the authority; CreateExpected has already required it
        // to be the same guid as the command's user id.
        Add(insert, "$userId", authority.UserId.ToString("D"));
        Add(insert, "$userScopeSha256", command.UserScopeSha256);
        Add(insert, "$roleVersion", command.RoleVersion);
        Add(insert, "$bridgeTokenId", lease.BridgeTokenId.ToString("D"));
        Add(insert, "$parentPrincipalLeaseId", lease.ParentPrincipalLeaseId.ToString("D"));
        Add(insert, "$cashShiftId", authority.CashShiftId);
        Add(insert, "$cashShiftSyncId", authority.CashShiftSyncId.ToString("D"));
        Add(insert, "$cashShiftVersion", authority.CashShiftVersion);
        Add(insert, "$deviceSessionRevision", authority.DeviceSessionRevision);
        Add(insert, "$runtimePolicyRevision", authority.RuntimePolicyRevision);
        Add(insert, "$profileId", authority.FullOfflineProfileId);
        Add(insert, "$profileTupleSha256", authority.FullOfflineProfileTupleSha256);
        Add(insert, "$commandType", command.CommandType);
        Add(insert, "$commandContractVersion", command.CommandContractVersion);
        Add(insert, "$engineVersion", command.EngineVersion);
        Add(insert, "$shiftPayloadSha256", authority.PayloadSha256);
        Add(insert, "$shiftSigningKeyId", authority.SigningKeyId);
        Add(insert, "$shiftIssuedAtUtc", HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(authority.IssuedAtUtc));
        Add(insert, "$shiftNotBeforeUtc", HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(authority.NotBeforeUtc));
        Add(insert, "$shiftExpiresAtUtc", HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(authority.ExpiresAtUtc));
        // Holds the evidence's printer settings snapshot hash, as assigned in CreateExpected.
        Add(insert, "$printProofSha256", expected.PrintProofSha256);
        Add(insert, "$evidenceSha256", expected.EvidenceSha256);
        Add(insert, "$jobType", materialization.JobType);
        Add(insert, "$kind", materialization.Kind);
        Add(insert, "$targetStableId", materialization.TargetStableId);
        Add(insert, "$printerId", materialization.PrinterId);
        Add(insert, "$routeKey", materialization.RouteKey);
        Add(insert, "$targetPrinterName", materialization.TargetPrinterName);
        Add(insert, "$copyOrdinal", materialization.CopyOrdinal);
        Add(insert, "$payloadJson", materialization.CanonicalPayloadJson);
        Add(insert, "$payloadSha256", materialization.CanonicalPayloadSha256);
        Add(insert, "$createdAtUtc", HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(expected.CreatedAtUtc));
        // A constraint or SQLite error propagates from here and leaves the caller's transaction to
        // be rolled back by the caller.
        await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads each row stored for the operation and returns how many there are. With three expected
    /// jobs, 0 rows is accepted only when allowNoRows is true, and 3 matching rows always pass. A
    /// count of 1 or 2, or any row that does not match, throws.
    /// </summary>
    private static async Task<int> ReadAndValidateExistingAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        IReadOnlyDictionary<Guid, ExpectedJob> expected,
        bool allowNoRows,
        CancellationToken cancellationToken)
    {
        HybridEdgeLocalOperationBoundPrintGuardV1.RequireIdentity(
            operationId,
            160,
            nameof(operationId));
        await using var query = connection.CreateCommand();
        query.Transaction = transaction;
        // The select leaves out state and updated_at_utc, so rows whose state has moved past
        // 'pending' still validate on replay. Matches reads by ordinal, so this column order must
        // stay aligned with it.
        query.CommandText = """
SELECT lineage_receipt_id, business_id, node_id,
       local_device_id, cloud_bridge_device_id, user_id,
       user_scope_sha256, role_version, bridge_token_id,
       parent_principal_lease_id, cash_shift_id,
       cash_shift_sync_id, cash_shift_version,
       cash_shift_is_open, device_session_revision,
       runtime_policy_revision,
       full_offline_profile_id,
       full_offline_profile_tuple_sha256, command_type,
       command_contract_version, engine_version,
       shift_authority_payload_sha256,
       shift_authority_signing_key_id,
       shift_authority_issued_at_utc,
       shift_authority_not_before_utc,
       shift_authority_expires_at_utc,
       print_authority_proof_sha256, evidence_sha256,
       job_type, kind, target_stable_id, printer_id,
       route_key, target_printer_name, copy_ordinal,
       canonical_payload_json, canonical_payload_sha256,
       created_at_utc
FROM hybrid_edge_local_operation_bound_print_jobs_v1
WHERE source_operation_id = $operationId
ORDER BY lineage_receipt_id;
""";
        Add(query, "$operationId", operationId);
        var count = 0;
        await using var reader = await query
            .ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            count++;
            // A key that is not a "D"-format guid or not in the plan makes the whole read throw,
            // so no stray row for the operation is tolerated.
            if (!Guid.TryParseExact(reader.GetString(0), "D", out var id) ||
                !expected.TryGetValue(id, out var item) ||
                !Matches(reader, item))
            {
                throw new InvalidDataException(
                    "The stored local print job conflicts with its evidence.");
            }
        }

        // && binds tighter than ||. The first clause demands the full set when rows are required;
        // the second rejects a partial set even when an empty result is allowed.
        if (!allowNoRows && count != expected.Count ||
            count != 0 && count != expected.Count)
        {
            throw new InvalidDataException(
                "The stored local print job set is incomplete.");
        }

        return count;
    }

    /// <summary>
    /// Compares a stored row with its expected job by ordinals 1 to 37; ordinal 0 is the key
    /// already used for the lookup. Strings are compared ordinally, hashes through FixedSha, and
    /// times as FormatUtc strings. The stored open flag must be 1 and the authority's
    /// CashShiftIsOpen must also be true.
    /// </summary>
    private static bool Matches(SqliteDataReader reader, ExpectedJob item)
    {
        var context = item.Context;
        var command = context.Command;
        var lease = context.OfflineLeaseBinding;
        var authority = item.Authority;
        var materialization = item.Materialization;
        return reader.GetInt32(1) == command.BusinessId &&
            reader.GetString(2) == command.NodeId &&
            reader.GetString(3) == command.DeviceId &&
            reader.GetString(4) == lease.CloudBridgeDeviceId.ToString("D") &&
            reader.GetString(5) == authority.UserId.ToString("D") &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(6),
                command.UserScopeSha256) &&
            reader.GetInt32(7) == command.RoleVersion &&
            reader.GetString(8) == lease.BridgeTokenId.ToString("D") &&
            reader.GetString(9) == lease.ParentPrincipalLeaseId.ToString("D") &&
            reader.GetInt32(10) == authority.CashShiftId &&
            reader.GetString(11) == authority.CashShiftSyncId.ToString("D") &&
            reader.GetInt64(12) == authority.CashShiftVersion &&
            reader.GetInt32(13) == 1 &&
            authority.CashShiftIsOpen &&
            reader.GetInt64(14) == authority.DeviceSessionRevision &&
            reader.GetInt64(15) == authority.RuntimePolicyRevision &&
            reader.GetString(16) == authority.FullOfflineProfileId &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(17),
                authority.FullOfflineProfileTupleSha256) &&
            reader.GetString(18) == command.CommandType &&
            reader.GetInt32(19) == command.CommandContractVersion &&
            reader.GetString(20) == command.EngineVersion &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(21),
                authority.PayloadSha256) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(22),
                authority.SigningKeyId) &&
            reader.GetString(23) == HybridEdgeLocalOperationBoundPrintGuardV1
                .FormatUtc(authority.IssuedAtUtc) &&
            reader.GetString(24) == HybridEdgeLocalOperationBoundPrintGuardV1
                .FormatUtc(authority.NotBeforeUtc) &&
            reader.GetString(25) == HybridEdgeLocalOperationBoundPrintGuardV1
                .FormatUtc(authority.ExpiresAtUtc) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(26), item.PrintProofSha256) &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(27), item.EvidenceSha256) &&
            reader.GetString(28) == materialization.JobType &&
            reader.GetString(29) == materialization.Kind &&
            reader.GetString(30) == materialization.TargetStableId &&
            reader.GetInt64(31) == materialization.PrinterId &&
            reader.GetString(32) == materialization.RouteKey &&
            reader.GetString(33) == materialization.TargetPrinterName &&
            reader.GetInt32(34) == materialization.CopyOrdinal &&
            reader.GetString(35) == materialization.CanonicalPayloadJson &&
            HybridEdgeLocalOperationBoundPrintGuardV1.FixedSha(
                reader.GetString(36),
                materialization.CanonicalPayloadSha256) &&
            reader.GetString(37) ==
                HybridEdgeLocalOperationBoundPrintGuardV1.FormatUtc(
                    item.CreatedAtUtc);
    }

    /// <summary>
    /// AddWithValue binds each value using its runtime type, so ints, longs and strings go in as
    /// given and guids are passed already formatted as strings.
    /// </summary>
    private static void Add(SqliteCommand command, string name, object value)
    {
        command.Parameters.AddWithValue(name, value);
    }

    /// <summary>
    /// One expected row: the shared journal context, authority, proof and evidence hashes and
    /// creation time, plus the materialization that supplies the job-specific columns and the
    /// lineage receipt id key.
    /// </summary>
    private sealed record ExpectedJob(
        HybridEdgeCommandJournalV2TransactionalWriteContext Context,
        HybridEdgeVerifiedFullOfflineShiftPrintAuthorityV1 Authority,
        string PrintProofSha256,
        string EvidenceSha256,
        PosOperationBoundPrintMaterializationV1 Materialization,
        DateTimeOffset CreatedAtUtc);
}
