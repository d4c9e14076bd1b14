/*
 * Takes the raw registration request and the raw server-signed activation receipt, checks the
 * receipt with the verification key the server trust gives for the receipt's own signing key id,
 * and ties it to that request field by field and by hash. It then writes two rows in one database
 * transaction: an activation row that holds both blobs and their hashes, and an upsert of the
 * per-device active-generation pointer. The returned state comes from the verified receipt, not
 * from the request.
 */
using System.Buffers.Text;
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Records a server-signed operation-admission activation together with the exact registration
/// request it answers, and makes it the active generation of its Bridge identity.
/// </summary>
internal sealed class HybridEdgeOperationAdmissionActivationStoreV3
{
    private readonly LocalNodeDatabaseService _database;
    /// <summary>
    /// Maps the server signing key id named in a receipt to the verification key passed to the
    /// verified parse.
    /// </summary>
    private readonly IHybridEdgeOperationAdmissionServerTrustV3 _serverTrust;
    /// <summary>
    /// Clock for the activated_at_utc and updated_at_utc stamps; the system clock unless another is
    /// passed.
    /// </summary>
    private readonly TimeProvider _timeProvider;

    public HybridEdgeOperationAdmissionActivationStoreV3(
        LocalNodeDatabaseService database,
        IHybridEdgeOperationAdmissionServerTrustV3 serverTrust,
        TimeProvider? timeProvider = null)
    {
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _serverTrust = serverTrust ?? throw new ArgumentNullException(nameof(serverTrust));
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    internal async Task<HybridEdgeOperationAdmissionActivationStateV3> PersistAsync(
        ReadOnlyMemory<byte> registrationRequestBytes,
        ReadOnlyMemory<byte> activationReceiptBytes,
        CancellationToken cancellationToken)
    {
        // The request carries no signature check here; its tie to the receipt rests only on the
        // canonical hash and field comparisons below.
        var request = HybridEdgeOperationAdmissionKeyProofRequestV3.Parse(registrationRequestBytes.Span);
        // This first, unverified parse only supplies ServerSigningKeyId for the key lookup. The
        // ParseAndVerify result replaces it, so every receipt field used afterwards comes from the
        // verified parse.
        var receipt = HybridEdgeOperationAdmissionKeyActivationReceiptV3.Parse(activationReceiptBytes.Span);
        receipt = HybridEdgeOperationAdmissionKeyActivationReceiptV3.ParseAndVerify(
            activationReceiptBytes.Span,
            _serverTrust.RequireVerificationKey(receipt.ServerSigningKeyId));
        // Hash of the raw request bytes as received, stored beside the blob; the receipt check
        // uses the request's canonical hash instead, so these are separate values.
        var requestSha256 = Convert.ToHexStringLower(SHA256.HashData(registrationRequestBytes.Span));
        // The decoded key bytes serve twice: hashed for the receipt comparison and stored as the
        // spki blob.
        var spki = Base64Url.DecodeFromChars(request.SubjectPublicKeyInfoBase64Url);
        // The receipt must answer this exact request for this exact key.
        if (!string.Equals(receipt.RegistrationRequestSha256, request.ComputeCanonicalSha256(), StringComparison.Ordinal)
            || receipt.BusinessId != request.BusinessId
            || !string.Equals(receipt.NodeId, request.NodeId, StringComparison.Ordinal)
            || receipt.CloudBridgeDeviceId != request.CloudBridgeDeviceId
            || receipt.BridgeTokenId != request.BridgeTokenId
            || receipt.KeyGeneration != request.KeyGeneration
            || !string.Equals(receipt.KeyId, request.KeyId, StringComparison.Ordinal)
            || !string.Equals(receipt.SubjectPublicKeyInfoSha256, Convert.ToHexStringLower(SHA256.HashData(spki)), StringComparison.Ordinal))
        {
            // Thrown before the connection opens, so nothing is written; the bootstrapper maps
            // InvalidDataException to edge_v3_registration_invalid.
            throw new InvalidDataException("The operation-admission activation does not answer its registration request.");
        }
        // ImmutableArray.Create copies the key bytes and the receipt span into arrays the state
        // owns. The receipt hash is taken over the raw bytes and is the value written to
        // activation_receipt_sha256 in both tables.
        var state = new HybridEdgeOperationAdmissionActivationStateV3(
            receipt.BusinessId,
            receipt.NodeId,
            receipt.CloudBridgeDeviceId,
            receipt.BridgeTokenId,
            receipt.KeyGeneration,
            receipt.ClockEpochId,
            receipt.KeyId,
            ImmutableArray.Create(spki),
            receipt.GenesisAdmissionRecordSha256,
            receipt.TrustedTimeFloorUtc,
            receipt.NotBeforeUtc,
            receipt.ExpiresAtUtc,
            receipt.ServerSigningKeyId,
            Convert.ToHexStringLower(SHA256.HashData(activationReceiptBytes.Span)),
            ImmutableArray.Create(activationReceiptBytes.Span));
        // Formatted once, so the activation row and the active-generation row carry the same
        // stamp.
        var now = HybridEdgeOperationAdmissionActivationRecoveryReaderV3.FormatUtc(_timeProvider.GetUtcNow());

        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        // Both statements share this transaction; leaving before CommitAsync disposes it
        // uncommitted, so neither row is kept.
        await using var transaction = connection.BeginTransaction(deferred: false);
        await using (var insert = connection.CreateCommand())
        {
            insert.Transaction = transaction;
            // ON CONFLICT DO NOTHING without a conflict target skips the row on a clash with any
            // unique constraint, so persisting the same activation again is not an error and the
            // pointer upsert still runs.
            insert.CommandText = """
INSERT INTO hybrid_edge_operation_admission_v3_activations (
    business_id, node_id, cloud_bridge_device_id, bridge_token_id, key_generation,
    clock_epoch_id, signing_key_id, signing_public_key_spki, genesis_admission_record_sha256,
    server_time_floor_utc, not_before_utc, expires_at_utc,
    registration_request_blob, registration_request_sha256,
    activation_receipt_blob, activation_receipt_sha256, server_signing_key_id, activated_at_utc)
VALUES (
    $business, $node, $device, $token, $generation,
    $clockEpoch, $keyId, $spki, $genesis,
    $floor, $notBefore, $expires,
    $request, $requestSha, $receipt, $receiptSha, $serverKeyId, $now)
ON CONFLICT DO NOTHING;
""";
            insert.Parameters.AddWithValue("$business", state.BusinessId);
            insert.Parameters.AddWithValue("$node", state.NodeId);
            // Ids are written in the hyphenated D form, as in the pointer upsert, so both tables
            // agree on the device key.
            insert.Parameters.AddWithValue("$device", state.CloudBridgeDeviceId.ToString("D"));
            insert.Parameters.AddWithValue("$token", state.BridgeTokenId.ToString("D"));
            insert.Parameters.AddWithValue("$generation", state.KeyGeneration);
            insert.Parameters.AddWithValue("$clockEpoch", state.ClockEpochId);
            insert.Parameters.AddWithValue("$keyId", state.SigningKeyId);
            insert.Parameters.AddWithValue("$spki", spki);
            insert.Parameters.AddWithValue("$genesis", state.GenesisAdmissionRecordSha256);
            // All time columns use the same FormatUtc as the now stamp, which gives them one text
            // format.
            insert.Parameters.AddWithValue("$floor", HybridEdgeOperationAdmissionActivationRecoveryReaderV3.FormatUtc(state.TrustedTimeFloorUtc));
            insert.Parameters.AddWithValue("$notBefore", HybridEdgeOperationAdmissionActivationRecoveryReaderV3.FormatUtc(state.NotBeforeUtc));
            insert.Parameters.AddWithValue("$expires", HybridEdgeOperationAdmissionActivationRecoveryReaderV3.FormatUtc(state.ExpiresAtUtc));
            insert.Parameters.AddWithValue("$request", registrationRequestBytes.ToArray());
            insert.Parameters.AddWithValue("$requestSha", requestSha256);
            insert.Parameters.AddWithValue("$receipt", activationReceiptBytes.ToArray());
            insert.Parameters.AddWithValue("$receiptSha", state.ActivationReceiptSha256);
            insert.Parameters.AddWithValue("$serverKeyId", state.ServerSigningKeyId);
            insert.Parameters.AddWithValue("$now", now);
            await insert.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await using (var activate = connection.CreateCommand())
        {
            activate.Transaction = transaction;
            // Keyed on business, node and device. A first activation inserts; a later one replaces
            // the pointer only when its generation is not lower. Example: stored generation 3; new
            // 4 replaces it; new 3 replaces it and refreshes the receipt hash and stamp; new 2
            // leaves the pointer alone, though its activation row above was still inserted.
            activate.CommandText = """
INSERT INTO hybrid_edge_operation_admission_v3_active_generation (
    business_id, node_id, cloud_bridge_device_id, key_generation, clock_epoch_id,
    signing_key_id, activation_receipt_sha256, updated_at_utc)
VALUES ($business, $node, $device, $generation, $clockEpoch, $keyId, $receiptSha, $now)
ON CONFLICT (business_id, node_id, cloud_bridge_device_id) DO UPDATE SET
    key_generation = excluded.key_generation,
    clock_epoch_id = excluded.clock_epoch_id,
    signing_key_id = excluded.signing_key_id,
    activation_receipt_sha256 = excluded.activation_receipt_sha256,
    updated_at_utc = excluded.updated_at_utc
WHERE excluded.key_generation >= hybrid_edge_operation_admission_v3_active_generation.key_generation;
""";
            activate.Parameters.AddWithValue("$business", state.BusinessId);
            activate.Parameters.AddWithValue("$node", state.NodeId);
            activate.Parameters.AddWithValue("$device", state.CloudBridgeDeviceId.ToString("D"));
            activate.Parameters.AddWithValue("$generation", state.KeyGeneration);
            activate.Parameters.AddWithValue("$clockEpoch", state.ClockEpochId);
            activate.Parameters.AddWithValue("$keyId", state.SigningKeyId);
            activate.Parameters.AddWithValue("$receiptSha", state.ActivationReceiptSha256);
            activate.Parameters.AddWithValue("$now", now);
            await activate.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        // The state describes this receipt even when the upsert kept a higher generation active.
        return state;
    }
}
