/*
 * Decides whether a proposed writer successor identity is backed by durable leader evidence in the
 * SQLite store. It first asks for a durable writer continuity proof and, when one is found,
 * accepts only an exact identity match. Otherwise it reads the one leader continuity row for the
 * business, checks its columns against the successor, compares the stored SHA-256 digest, verifies
 * the signed envelope, and matches the decoded payload and manifest times. All reads use the
 * caller's connection and transaction, and envelope and payload bytes are zeroed on every exit
 * once the row has been read.
 */
using System.Buffers.Binary;
using System.Data;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Data.Sqlite;
namespace DraviLin.Bridge.Services
{
    internal sealed partial class HybridEdgeBranchAuthorityStore
    {
        /// <summary>
        /// Returns false rather than throwing for any mismatch or malformed stored data; only a
        /// null connection or successor throws.
        /// </summary>
        public async Task<bool> ProjectWriterSuccessorAsync(SqliteConnection connection, SqliteTransaction transaction, HybridEdgeWriterIdentityV1 successor, DateTimeOffset trustedNowUtc, CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(connection);
            ArgumentNullException.ThrowIfNull(successor);
            // An unconfigured _durableLeaderEnvelopeVerifier, an expired successor, or a non-positive business id or epoch,
            // an empty device id or a blank node id refuses before any database read.
            if (_durableLeaderEnvelopeVerifier is null || !successor.IsCurrent(trustedNowUtc) || successor.BusinessId <= 0 || successor.BridgeDeviceId == Guid.Empty
                || successor.FencingEpoch <= 0 || string.IsNullOrWhiteSpace(successor.NodeId))
            {
                return false;
            }
            var proof = await ReadDurableWriterContinuityProofAsync(
                connection,
                transaction,
                successor.BusinessId,
                successor.NodeId,
                successor.BridgeDeviceId,
                trustedNowUtc,
                cancellationToken).ConfigureAwait(false);
            // A found proof settles the answer without consulting the continuity table; a proof
            // with no authority compares null against the successor and yields false.
            if (proof.found)
            {
                return proof.authority?.Identity == successor;
            }
            await using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // LIMIT 2 lets the code detect a second row for the same business without scanning
            // further; more than one row is treated as ambiguous and refused.
            command.CommandText = """
                SELECT node_id,
                       bridge_device_id,
                       fencing_epoch,
                       expires_at_utc,
                       canonical_envelope,
                       envelope_sha256
                FROM hybrid_edge_managed_lan_leader_continuity
                WHERE business_id = $businessId
                LIMIT 2;
                """;
            command.Parameters.AddWithValue("$businessId", successor.BusinessId);
            await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
            if (!await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
            {
                return false;
            }
            var nodeId = reader.GetString(0);
            var bridgeText = reader.GetString(1);
            var epoch = reader.GetInt64(2);
            var expiresText = reader.GetString(3);
            var envelopeBytes = (byte[])reader[4];
            var expectedHash = reader.GetString(5);
            // A second readable row means the business has duplicate continuity entries.
            var unexpectedRowPresent = await reader.ReadAsync(cancellationToken).ConfigureAwait(false);
            if (unexpectedRowPresent)
            {
                // This return is outside the try block, so the finally below would not clear the
                // envelope here.
                CryptographicOperations.ZeroMemory(envelopeBytes);
                return false;
            }
            // Starts empty so the finally can zero it even when a check fails before the payload
            // is decoded.
            var payloadBytes = Array.Empty<byte>();
            try
            {
                // Lowercase hex digest of the stored envelope bytes, checked against the digest
                // stored beside them in envelope_sha256.
                var actualHash = Convert.ToHexStringLower(SHA256.HashData(envelopeBytes));
                // The device id must be in hyphenated "D" form and the expiry in round-trip "O"
                // form read as UTC; every column must then equal the successor's field exactly.
                if (!Guid.TryParseExact(bridgeText, "D", out var bridgeDeviceId)
                    || !DateTimeOffset.TryParseExact(
                        expiresText,
                        "O",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                        out var expiresAtUtc)
                    || !string.Equals(nodeId, successor.NodeId, StringComparison.Ordinal)
                    || bridgeDeviceId != successor.BridgeDeviceId
                    || epoch != successor.FencingEpoch
                    || expiresAtUtc != successor.ExpiresAtUtc
                    || !FixedTimeEqualsSha256(actualHash, expectedHash))
                {
                    return false;
                }
                // The null-forgiving operator relies on the entry guard. Durable epochs are
                // verified at the successor's issue time, and other epochs at trustedNowUtc.
                var verification = _durableLeaderEnvelopeVerifier!.VerifyAt(
                    envelopeBytes,
                    new HybridEdgeBundleVerificationContext(
                        "hybrid-edge-lan-leader-v1",
                        successor.BusinessId,
                        BranchId: null,
                        HybridEdgeLanAuthorityScopeV1.ComputeLeaderScopeSha256(successor.BusinessId),
                        RoleVersion: 1,
                        HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime,
                        HybridEdgeLanAuthorityLimitsV1.MaximumLeaderLifetime),
                    HybridEdgeDurableWriterLifetimeV1.IsDurableEpoch(successor.FencingEpoch) ? successor.IssuedAtUtc : trustedNowUtc);
                if (!verification.IsValid || verification.Envelope is null)
                {
                    return false;
                }
                payloadBytes = verification.Envelope.DecodeCanonicalPayloadUtf8();
                var payload = JsonSerializer.Deserialize<HybridEdgeLanLeaderPayloadV1>(payloadBytes, DurableLeaderJsonOptions);
                var manifest = verification.Envelope.Manifest;
                // The payload must still be current and mirror every successor field. The manifest
                // must have been issued at the payload's issue time, and its fresh and stale
                // bounds must both equal the payload expiry.
                return payload is not null
                    && payload.IsCurrent(trustedNowUtc)
                    && payload.BusinessId == successor.BusinessId
                    && payload.BridgeDeviceId == successor.BridgeDeviceId
                    && payload.FencingEpoch == successor.FencingEpoch
                    && payload.IssuedAtUtc == successor.IssuedAtUtc
                    && payload.ExpiresAtUtc == successor.ExpiresAtUtc
                    && string.Equals(payload.NodeId, successor.NodeId, StringComparison.Ordinal)
                    && manifest.IssuedAtUtc == payload.IssuedAtUtc
                    && manifest.FreshUntilUtc == payload.ExpiresAtUtc
                    && manifest.StaleUntilUtc == payload.ExpiresAtUtc;
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException or JsonException or FormatException or OverflowException or CryptographicException)
            {
                // Parse, decode, deserialization and cryptographic failures become false; any
                // other exception, including cancellation, propagates.
                return false;
            }
            finally
            {
                // Runs on every path inside the try, including the early false returns.
                CryptographicOperations.ZeroMemory(envelopeBytes);
                CryptographicOperations.ZeroMemory(payloadBytes);
            }
        }
    }
}
