/*
 * Derives one SHA-256 hex digest over a typed POS command's kernel inputs. The canonical payload
 * is hashed, and that hash is written into a JSON object with the command's identity, scope,
 * timestamp, version and bundle-pin fields. That object is canonicalized and hashed again.
 * Intermediate byte buffers are zeroed on every exit, including when writing or hashing throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal static class HybridEdgeCommandJournalV2KernelInputBinding
{
    // Builds the KERNEL-INPUT shaped map for a typed command and returns the sha256-hex of its
    // canonical form. All values are DERIVED from the canonical typed `command`:
    // `bundlePins` = command.BundlePins mapped 1:1, `payloadSha256` = sha256-hex of
    // command.GetCanonicalPayloadJsonUtf8(), `engineVersion` = command.EngineVersion.
    internal static string Compute(HybridEdgeTypedPosCommandV2 command)
    {
        ArgumentNullException.ThrowIfNull(command);

        // The command's own canonical payload bytes are the single digest source; no fields invented.
        byte[] payload = command.GetCanonicalPayloadJsonUtf8();
        // These start as null outside the try so the finally block zeroes only the buffers that
        // were actually produced before any failure.
        byte[]? jsonUtf8 = null;
        byte[]? canonical = null;
        try
        {
            // Only the payload's digest enters the map, so any change to the payload bytes changes
            // the final hash through this one field.
            string payloadSha256 = CanonicalJsonV1.ComputeSha256Hex(payload);

            using var buffer = new MemoryStream();
            // The inner using disposes the writer, which flushes it, before buffer.ToArray runs;
            // reading the stream earlier could miss buffered output.
            using (var writer = new Utf8JsonWriter(buffer))
            {
                writer.WriteStartObject();
                writer.WriteString("aggregateId", command.AggregateId);
                writer.WriteString("aggregateType", command.AggregateType);
                writer.WriteNumber("businessId", command.BusinessId);
                writer.WriteStartArray("bundlePins");
                foreach (HybridEdgeCommandDispatchBundlePinV2 pin in command.BundlePins)
                {
                    writer.WriteStartObject();
                    writer.WriteString("bundleType", pin.BundleType);
                    writer.WriteString("generationId", pin.GenerationId);
                    writer.WriteString("payloadSha256", pin.PayloadSha256);
                    writer.WriteString("snapshotVersion", pin.SnapshotVersion);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteString("commandType", command.CommandType);
                writer.WriteNumber("contractVersion", command.CommandContractVersion);
                // This uses the fingerprint's timestamp formatter, so the same instant renders as
                // the same string in both digests.
                writer.WriteString("createdAtUtc", HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(command.CreatedAtUtc));
                writer.WriteString("deviceId", command.DeviceId);
                writer.WriteString("engineVersion", command.EngineVersion);
                writer.WriteNumber("expectedAggregateVersion", command.ExpectedAggregateVersion.Value);
                writer.WriteString("idempotencyKey", command.IdempotencyKey);
                writer.WriteString("nodeId", command.NodeId);
                writer.WriteString("operationId", command.OperationId);
                writer.WriteString("payloadSha256", payloadSha256);
                writer.WriteNumber("roleVersion", command.RoleVersion);
                writer.WriteString("userScopeSha256", command.UserScopeSha256);
                writer.WriteString("userId", command.UserId);
                writer.WriteEndObject();
            }
            jsonUtf8 = buffer.ToArray();
            // The writer's raw output is canonicalized before hashing, so the digest follows the
            // canonical form rather than this writer's formatting.
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(jsonUtf8);
            return CanonicalJsonV1.ComputeSha256Hex(canonical);
        }
        finally
        {
            // This runs after the hex string is computed, so the returned digest is unaffected;
            // the payload array is zeroed unconditionally.
            CryptographicOperations.ZeroMemory(payload);
            if (jsonUtf8 is not null)
            {
                CryptographicOperations.ZeroMemory(jsonUtf8);
            }

            if (canonical is not null)
            {
                CryptographicOperations.ZeroMemory(canonical);
            }
        }
    }
}
