/*
 * Collects the permission-lease ids of v2 journal commands that are still unresolved for one
 * identity, reading them inside a deferred SQLite transaction. The identity is validated first. A
 * query then joins journal rows to their permission evidence and filters on the identity fields,
 * and each returned row is checked again in code against the identity and the allowed states. Any
 * row that fails those checks, and any unexpected error, rolls back and surfaces as a
 * retention-unavailable exception, so callers get either the complete set or no set.
 */
using System.Data;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads only the existing v2 command-journal unresolved-dependency lens during
/// the local permission-lease replacement transaction. It never writes the
/// journal, no-resume proof repository, transport, supervisor, bridge resolver,
/// reservation ledger, accounting, durable outbox, private IPC, or authority
/// state.
/// </summary>
internal sealed class HybridEdgeCommandJournalV2UnresolvedLeaseReader
    : IHybridEdgeOfflineCapabilityLeaseUnresolvedCommandReaderV2
{
    /// <summary>
    /// Only the service is kept; each call opens and disposes its own connection, so no connection
    /// state is shared between calls.
    /// </summary>
    private readonly LocalNodeDatabaseService _database;

    public HybridEdgeCommandJournalV2UnresolvedLeaseReader(
        LocalNodeDatabaseService database)
    {
        _database = database ??
                    throw new ArgumentNullException(nameof(database));
    }

    public async Task<IReadOnlySet<Guid>>
        ListUnresolvedOfflineCapabilityLeaseIdsAsync(
            HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
            CancellationToken cancellationToken = default)
    {
        // Runs before a connection is opened, so whatever it rejects costs no database work.
        HybridEdgeOfflineCapabilityLeaseStateContractV2.ValidateIdentity(
            identity);
        await using var connection = await _database
            .OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // A deferred SQLite transaction takes no lock until the first read, and the SELECT then
        // runs under it as one consistent read.
        await using var transaction = connection.BeginTransaction(
            deferred: true);
        try
        {
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Terminal states are excluded here, and the in-code check below narrows the rest to
            // three. The branch clause needs its explicit NULL case because `branch_id = NULL` is
            // never true in SQL. Rows come back in local_sequence order, but that order is lost
            // once they go into the set.
            command.CommandText = """
                SELECT
                    permission_lease_id,
                    transport_state,
                    cloud_bridge_device_id,
                    bridge_token_id,
                    parent_principal_lease_id,
                    fencing_epoch,
                    capability_token_sha256
                FROM hybrid_edge_command_v2_journal
                JOIN hybrid_edge_command_v2_permission_evidence
                  USING (operation_id)
                WHERE transport_state NOT IN (
                        'acked',
                        'rejected',
                        'dependency_rejected',
                        'quarantined')
                  AND command_type = $commandType
                  AND command_contract_version = $commandContractVersion
                  AND engine_version = $engineVersion
                  AND business_id = $businessId
                  AND (
                      ($branchId IS NULL AND branch_id IS NULL) OR
                      branch_id = $branchId)
                  AND node_id = $nodeId
                  AND device_id = $localDeviceId
                  AND user_id = $userId
                  AND user_scope_sha256 = $userScopeSha256
                  AND role_version = $roleVersion
                  AND required_user_permissions_sha256 =
                      $requiredUserPermissionsSha256
                ORDER BY local_sequence;
                """;
            AddParameter(command, "$commandType", identity.CommandType);
            AddParameter(
                command,
                "$commandContractVersion",
                identity.CommandContractVersion);
            AddParameter(command, "$engineVersion", identity.EngineVersion);
            AddParameter(command, "$businessId", identity.BusinessId);
            // A null branch is passed as DBNull.Value so the parameter binds as SQL NULL and the
            // query takes the IS NULL path.
            AddParameter(
                command,
                "$branchId",
                identity.BranchId.HasValue
                    ? identity.BranchId.Value
                    : DBNull.Value);
            AddParameter(command, "$nodeId", identity.NodeId);
            AddParameter(command, "$localDeviceId", identity.LocalDeviceId);
            // "D" formats the id as lowercase hyphenated text, which must match the stored column
            // text exactly.
            AddParameter(
                command,
                "$userId",
                identity.UserId.ToString("D"));
            AddParameter(
                command, "$userScopeSha256", identity.UserScopeSha256);
            AddParameter(command, "$roleVersion", identity.RoleVersion);
            AddParameter(
                command,
                "$requiredUserPermissionsSha256",
                identity.RequiredUserPermissionsSha256);

            var unresolved = new HashSet<Guid>();
            await using (var reader = await command.ExecuteReaderAsync(
                             cancellationToken).ConfigureAwait(false))
            {
                while (await reader.ReadAsync(cancellationToken)
                           .ConfigureAwait(false))
                {
                    // Guid columns are stored as text; a null here means the value was missing its
                    // canonical form.
                    var leaseId = ReadCanonicalGuid(reader, 0);
                    var transportState = reader.GetString(1);
                    var cloudDevice = ReadCanonicalGuid(reader, 2);
                    var bridgeToken = ReadCanonicalGuid(reader, 3);
                    var parentLease = ReadCanonicalGuid(reader, 4);
                    var fencingEpoch = reader.GetInt64(5);
                    var capabilityHash = reader.GetString(6);
                    // Cloud device and bridge token are not in the SQL filter, so they are
                    // compared only here. Any state outside the three in-flight values, a
                    // mismatch, a non-positive fencing epoch or a malformed hash aborts the whole
                    // read rather than skipping the row.
                    if (!leaseId.HasValue ||
                        transportState is not
                          ("pending" or "dispatching" or "ack_uncertain") ||
                        cloudDevice != identity.CloudDeviceId ||
                        bridgeToken != identity.BridgeTokenId ||
                        !parentLease.HasValue ||
                        fencingEpoch <= 0 ||
                        !HybridEdgeOfflineCapabilityLeaseStateContractV2
                            .IsLowercaseSha256(capabilityHash))
                    {
                        throw new
                            HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException();
                    }
                    // Several commands sharing one lease add a single entry to the set.
                    unresolved.Add(leaseId.Value);
                }
                // The commit happens only after every row has passed the checks.
                await transaction.CommitAsync(cancellationToken)
                    .ConfigureAwait(false);
                return unresolved;
            }
        }
        catch (OperationCanceledException)
        {
            // CancellationToken.None lets the rollback finish even though the caller's token is
            // already cancelled. The cancellation is then rethrown unchanged.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        catch (HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException)
        {
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw;
        }
        catch (Exception ex)
        {
            // Every other failure is wrapped, so callers handle a single exception type.
            await transaction.RollbackAsync(CancellationToken.None)
                .ConfigureAwait(false);
            throw new
                HybridEdgeOfflineCapabilityLeaseRetentionUnavailableException(
                    ex);
        }
    }

    private static void AddParameter(
        SqliteCommand command,
        string name,
        object value)
    {
        command.Parameters.AddWithValue(name, value);
    }

    /// <summary>
    /// Canonical means the exact lowercase "D" form and not the empty Guid. For example, an
    /// uppercase value parses, but its round-tripped text is lowercase, so the ordinal comparison
    /// fails and null is returned.
    /// </summary>
    private static Guid? ReadCanonicalGuid(
        SqliteDataReader reader,
        int ordinal)
    {
        var text = reader.GetString(ordinal);
        return Guid.TryParseExact(text, "D", out var parsed) &&
               parsed != Guid.Empty &&
               string.Equals(text, parsed.ToString("D"), StringComparison.Ordinal)
            ? parsed
            : null;
    }
}
