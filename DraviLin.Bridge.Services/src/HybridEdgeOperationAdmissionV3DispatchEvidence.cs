/*
 * Checks, inside the caller's SQLite transaction, that a journaled V3 operation carries a valid
 * signed admission for the dispatch about to be sent. ReadVerifiedOrUnadmittedAsync uses the
 * journal row to decide whether the operation counts as admitted, and if it does, it calls
 * ReadVerifiedAsync. That method loads the stored proof, public key and hashes for the operation
 * id and local sequence. It then checks the proof hash, parses the proof with the stored key, and
 * compares each bound field with the command, the envelope and the operational envelope.
 */
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads the stored V3 admission proof of a journaled operation and proves it is the signed
/// admission of exactly the command, kernel evidence, lease and envelope about to be sent.
/// </summary>
internal static class HybridEdgeOperationAdmissionV3DispatchEvidence
{
    /// <summary>
    /// Null for a row that was never admitted under V3; an admitted row must verify or throws.
    /// </summary>
    internal static async Task<HybridEdgeOperationAdmissionV3?> ReadVerifiedOrUnadmittedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        long localSequence,
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        CancellationToken cancellationToken)
    {
        await using SqliteCommand state = connection.CreateCommand();
        state.Transaction = transaction;
        state.CommandText =
            """
            SELECT journal.operation_admission_state,
                   EXISTS (SELECT 1 FROM hybrid_edge_operation_admission_v3 AS admission
                           WHERE admission.operation_id = journal.operation_id)
            FROM hybrid_edge_command_v2_journal AS journal
            WHERE journal.operation_id = $operationId;
            """;
        state.Parameters.AddWithValue("$operationId", operationId);
        bool admitted;
        await using (SqliteDataReader reader = await state.ExecuteReaderAsync(cancellationToken)
            .ConfigureAwait(false))
        {
            // An unknown operation id throws instead of reading as unadmitted, so verification can
            // be skipped only for a journal row that exists.
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException("The journal row of the admission is unavailable.");
            }
            // Either signal marks the row admitted: the journal state text "admitted_v3", or any
            // admission row for the operation id (EXISTS yields 1). Example: a null state with an
            // admission row present still forces full verification.
            admitted = (!reader.IsDBNull(0)
                    && string.Equals(reader.GetString(0), "admitted_v3", StringComparison.Ordinal))
                || reader.GetInt64(1) == 1L;
        }
        // Null is returned only when neither signal is present.
        return admitted
            ? await ReadVerifiedAsync(
                    connection, transaction, operationId, localSequence, envelope,
                    operationalEnvelope, cancellationToken)
                .ConfigureAwait(false)
            : null;
    }

    internal static async Task<HybridEdgeOperationAdmissionV3> ReadVerifiedAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string operationId,
        long localSequence,
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(operationalEnvelope);
        byte[] proof;
        string proofSha256;
        byte[] publicKey;
        string recordSha256;
        await using (SqliteCommand select = connection.CreateCommand())
        {
            select.Transaction = transaction;
            select.CommandText =
                """
                SELECT canonical_proof_blob, canonical_proof_sha256, signing_public_key_spki,
                       admission_record_sha256
                FROM hybrid_edge_operation_admission_v3
                WHERE operation_id = $operationId AND local_sequence = $localSequence;
                """;
            select.Parameters.AddWithValue("$operationId", operationId);
            // The proof row must match both the operation id and the local sequence; an admission
            // stored under another sequence reads as unavailable and throws.
            select.Parameters.AddWithValue("$localSequence", localSequence);
            await using SqliteDataReader reader = await select.ExecuteReaderAsync(cancellationToken)
                .ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                throw new InvalidDataException("The V3 admission proof is unavailable.");
            }
            proof = (byte[])reader.GetValue(0);
            proofSha256 = reader.GetString(1);
            publicKey = (byte[])reader.GetValue(2);
            recordSha256 = reader.GetString(3);
        }

        try
        {
            // The stored proof is rehashed and compared in fixed time with its stored SHA-256
            // before any parsing, so a proof changed without its hash is refused at this step.
            if (!HybridEdgeCommandDispatchGuard.FixedTimeEqualsSha256(
                    HybridEdgeCommandDispatchGuard.ComputeSha256(proof), proofSha256))
            {
                throw new InvalidDataException("The V3 admission proof hash is invalid.");
            }
            using ECDsa verificationKey = ECDsa.Create();
            // The curve and point come from the stored SubjectPublicKeyInfo; nothing here catches
            // an import failure, so it propagates as is rather than as InvalidDataException.
            verificationKey.ImportSubjectPublicKeyInfo(publicKey, out _);
            HybridEdgeOperationAdmissionV3 admission =
                HybridEdgeOperationAdmissionV3.ParseAndVerify(proof, verificationKey);
            HybridEdgeTypedPosCommandV2 command = envelope.Command;
            // Each field the admission binds must equal the outgoing dispatch. These are the
            // stored record hash, the command identity and hashes, the kernel input and result
            // hashes, a freshly computed operational envelope hash, the lease, the fencing epoch,
            // and the capability token and permission hashes. The lease id is formatted "D", so
            // the envelope must hold it as lowercase hyphenated text; a braced or uppercase form
            // fails.
            if (!string.Equals(admission.AdmissionRecordSha256, recordSha256, StringComparison.Ordinal)
                || !string.Equals(admission.CommandType, command.CommandType, StringComparison.Ordinal)
                || !string.Equals(admission.EngineVersion, command.EngineVersion, StringComparison.Ordinal)
                || admission.BusinessId != command.BusinessId
                || admission.BranchId != command.BranchId
                || !string.Equals(admission.NodeId, command.NodeId, StringComparison.Ordinal)
                || !string.Equals(admission.LocalDeviceId, command.DeviceId, StringComparison.Ordinal)
                || !string.Equals(admission.CommandSha256, envelope.CommandSha256, StringComparison.Ordinal)
                || !string.Equals(
                    admission.CommandPayloadSha256, envelope.CommandPayloadSha256, StringComparison.Ordinal)
                || !string.Equals(
                    admission.KernelCanonicalInputSha256,
                    envelope.KernelCanonicalInputHash,
                    StringComparison.Ordinal)
                || !string.Equals(
                    admission.DeterministicResultSha256,
                    envelope.DeterministicResultHash,
                    StringComparison.Ordinal)
                || !string.Equals(
                    admission.OperationalEnvelopeSha256,
                    operationalEnvelope.ComputeCanonicalSha256(),
                    StringComparison.Ordinal)
                || !string.Equals(
                    admission.PermissionLeaseId.ToString("D"),
                    envelope.PermissionLeaseId,
                    StringComparison.Ordinal)
                || admission.FencingEpoch != envelope.FencingEpoch
                || !string.Equals(
                    admission.CapabilityTokenSha256,
                    envelope.CapabilityTokenSha256,
                    StringComparison.Ordinal)
                || !string.Equals(
                    admission.RequiredUserPermissionsSha256,
                    envelope.RequiredUserPermissionsSha256,
                    StringComparison.Ordinal))
            {
                throw new InvalidDataException("The V3 admission proof does not bind this dispatch.");
            }
            return admission;
        }
        finally
        {
            // The proof bytes are cleared whether verification returns or throws.
            CryptographicOperations.ZeroMemory(proof);
        }
    }
}
