/*
 * Builds, serializes and reparses a record that binds one cash-shift lifecycle command to its
 * kernel result. Create takes the single cash-shift intent from an evaluation and checks it
 * against the command. It also captures the command hash and the evaluation's deterministic result
 * hash. GetCanonicalJsonUtf8 turns the record into canonical JSON, and Parse accepts only bytes
 * that are already in that canonical form. Create and Parse both finish in Validate, so a record
 * from either path meets the same rules.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Unknown JSON properties make deserialization throw, so Parse rejects a payload that carries
/// extra members instead of silently dropping them.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosCashShiftLifecycleOverlayV2(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    long PreviousVersion,
    long ResultingVersion,
    PosCashShiftPersistIntent Intent)
{
    /// <summary>
    /// Passed as the projection kind when the cash-shift factory writes this overlay to the
    /// aggregate overlay store.
    /// </summary>
    internal const string ProjectionKind = "pos-cash-shift-lifecycle-v1";

    internal static HybridEdgePosCashShiftLifecycleOverlayV2 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosCashShiftLifecycleExactEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        // Exactly one intent is accepted; zero intents or several intents make the result unusable
        // for a single-shift overlay.
        if (result.CashShiftIntents.Length != 1)
        {
            throw Invalid();
        }
        var intent = result.CashShiftIntents[0];
        // The intent must come from this command's operation, target the aggregate the command
        // names, and carry the kernel result's version step. Validate repeats the operation-id and
        // version checks but not the aggregate match, so that match is enforced only here.
        if (intent is null
            || !string.Equals(intent.SourceOperationId, command.OperationId, StringComparison.Ordinal)
            || !string.Equals(
                intent.CashShiftStableSyncId,
                command.AggregateId,
                StringComparison.Ordinal)
            || result.PreviousVersion != intent.PreviousVersion
            || result.ResultingVersion != intent.ResultingVersion)
        {
            throw Invalid();
        }
        return Validate(new HybridEdgePosCashShiftLifecycleOverlayV2(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            evaluation.Evidence.DeterministicResultHash,
            result.PreviousVersion,
            result.ResultingVersion,
            intent));
    }

    internal byte[] GetCanonicalJsonUtf8()
    {
        // The raw serializer output is only an intermediate and is zeroed once canonicalization
        // finishes, whether it succeeds or throws.
        var serialized = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(serialized);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(serialized);
        }
    }

    internal static HybridEdgePosCashShiftLifecycleOverlayV2 Parse(
        ReadOnlySpan<byte> canonicalUtf8)
    {
        // The caller's span is copied, and only this copy is zeroed afterwards.
        var copy = canonicalUtf8.ToArray();
        // Starts empty so the finally block can zero it even when canonicalization throws before
        // assigning it.
        byte[] canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(copy);
            // Re-canonicalizing must reproduce the input byte for byte. A different length or any
            // different byte rejects it, so each overlay has exactly one accepted encoding.
            if (!CryptographicOperations.FixedTimeEquals(copy, canonical))
            {
                throw Invalid();
            }
            var value = JsonSerializer.Deserialize<HybridEdgePosCashShiftLifecycleOverlayV2>(copy)
                ?? throw Invalid();
            return Validate(value);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException
            or InvalidOperationException or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(copy);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static HybridEdgePosCashShiftLifecycleOverlayV2 Validate(
        HybridEdgePosCashShiftLifecycleOverlayV2 value)
    {
        // Ids must be GUIDs in hyphenated 8-4-4-4-12 form and must not be all zeros. Hashes must
        // be lowercase hex. The version must step by exactly one, on both the record and its
        // intent: a PreviousVersion of 4 requires a ResultingVersion of 5. OccurredAtUtc must be
        // set and must carry a zero offset, so a timestamp with a local offset is refused even if
        // it denotes the same instant.
        if (!Guid.TryParseExact(value.OperationId, "D", out var operation)
            || operation == Guid.Empty
            || !IsSha(value.CommandSha256)
            || !IsSha(value.KernelResultSha256)
            || value.PreviousVersion < 0
            || value.ResultingVersion != value.PreviousVersion + 1
            || value.Intent is null
            || value.Intent.SourceOperationId != value.OperationId
            || value.Intent.PreviousVersion != value.PreviousVersion
            || value.Intent.ResultingVersion != value.ResultingVersion
            || !Guid.TryParseExact(
                value.Intent.CashShiftStableSyncId,
                "D",
                out var shift)
            || shift == Guid.Empty
            || !Guid.TryParseExact(
                value.Intent.RegisterStableSyncId,
                "D",
                out var register)
            || register == Guid.Empty
            || value.Intent.OccurredAtUtc == default
            || value.Intent.OccurredAtUtc.Offset != TimeSpan.Zero)
        {
            throw Invalid();
        }
        return value;
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hex characters; uppercase digits or a 0x prefix fail.
    /// </summary>
    private static bool IsSha(string? value) =>
        value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// Every rejection uses the same message, so the message alone does not show which rule failed.
    /// </summary>
    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The cash-shift lifecycle overlay is invalid.", inner);
}
