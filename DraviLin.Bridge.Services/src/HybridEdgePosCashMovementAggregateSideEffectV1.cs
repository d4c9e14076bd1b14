/*
 * Turns one POS command's cash-drawer movement into a checked overlay record, serializes it to
 * canonical JSON and hands it to the aggregate overlay store as a transactional side effect. The
 * record can be built from a cash-movement kernel evaluation, a cash payment or reversal
 * transition, or a refund evaluation. Each path first checks that its inputs agree on operation
 * id, aggregate, direction and versions, then runs the shared Validate. The factory acts only on
 * "cash-movement.created" commands. It gets an exact evaluation and compares its hashes with the
 * journal's evidence in fixed time before building, serializing and storing the overlay, and it
 * zeroes every temporary byte buffer afterwards.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Unmapped members are disallowed, so deserialization in Parse rejects JSON that carries any
/// property this record does not declare.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record HybridEdgePosCashMovementOverlayV1(
    string OperationId,
    string CommandSha256,
    string KernelResultSha256,
    long PreviousVersion,
    long ResultingVersion,
    PosCashMovementPersistIntent Intent)
{
    /// <summary>
    /// Stored with the canonical bytes so the overlay store can tell this payload's shape apart
    /// from others.
    /// </summary>
    internal const string ProjectionKind = "pos-cash-movement-v1";

    internal static HybridEdgePosCashMovementOverlayV1 Create(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosCashMovementExactEvaluationV2 evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        // The kernel result must hold exactly one intent. That intent must name this command's
        // operation id as its source and the command's aggregate id as its cash shift, and its
        // versions must equal the result's.
        if (result.CashMovementIntents.Length != 1
            || result.CashMovementIntents[0] is not { } intent
            || !string.Equals(intent.SourceOperationId, command.OperationId, StringComparison.Ordinal)
            || !string.Equals(intent.CashShiftStableSyncId, command.AggregateId, StringComparison.Ordinal)
            || result.PreviousVersion != intent.PreviousVersion
            || result.ResultingVersion != intent.ResultingVersion)
            throw Invalid();
        return Validate(new HybridEdgePosCashMovementOverlayV1(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            evaluation.Evidence.DeterministicResultHash,
            result.PreviousVersion,
            result.ResultingVersion,
            intent));
    }

    internal static HybridEdgePosCashMovementOverlayV1 CreateFromPayment(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentAggregateTransitionV1 transition)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(transition);
        // A payment transition without a cash movement is rejected, not treated as having no side
        // effect.
        var delta = transition.CashMovement ?? throw Invalid();

        if ((command.CommandType != "payment.cash-created" && command.CommandType != "payment.reversed")
            || !string.Equals(command.OperationId, transition.OperationId, StringComparison.Ordinal)
            || !string.Equals(command.AggregateId, transition.AggregateId, StringComparison.Ordinal)
            || !string.Equals(command.UserId, command.UserId.Trim(), StringComparison.Ordinal))
            throw Invalid();
        var reversed = string.Equals(command.CommandType, "payment.reversed", StringComparison.Ordinal);
        // A cash payment must be an Inflow, which becomes CashIn, and a reversal must be an
        // Outflow, which becomes CashOut; Validate later checks the closing amounts against that
        // type.
        if ((!reversed && !string.Equals(delta.Direction, "Inflow", StringComparison.Ordinal))
            || (reversed && !string.Equals(delta.Direction, "Outflow", StringComparison.Ordinal)))
            throw Invalid();

        // The transition carries amounts in minor units, so FromMinorUnits turns 12345 into 123.45
        // before they reach the intent.
        var intent = new PosCashMovementPersistIntent(
            delta.CashShiftStableSyncId,
            delta.RegisterStableSyncId,
            command.UserId,
            transition.CurrencyCode,
            FromMinorUnits(delta.AmountMinor),
            reversed ? "CashOut" : "CashIn",
            "Cash",
            null,
            true,
            FromMinorUnits(delta.PreviousExpectedClosingAmountMinor),
            FromMinorUnits(delta.ResultingExpectedClosingAmountMinor),
            delta.PreviousVersion,
            delta.ResultingVersion,
            command.OperationId,
            command.IdempotencyKey,
            delta.OccurredAtUtc);
        return Validate(new HybridEdgePosCashMovementOverlayV1(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            transition.KernelResultSha256,
            delta.PreviousVersion,
            delta.ResultingVersion,
            intent));
    }

    internal static HybridEdgePosCashMovementOverlayV1 CreateFromRefund(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgePosPaymentRefundExactEvaluation evaluation)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(evaluation);
        var result = evaluation.KernelResult;
        var movement = result.CashMovementIntent ?? throw Invalid();
        // The refund must be accepted and carry a result hash. Its movement must point at the
        // payment named in the payload and at the command's aggregate as its order, and it must be
        // an Outflow.
        if (!result.IsAccepted
            || result.ResultSha256 is null
            || !string.Equals(command.CommandType, "payment.refunded", StringComparison.Ordinal)
            || !string.Equals(movement.PaymentStableSyncId, evaluation.Payload.PaymentSourceOperationId, StringComparison.Ordinal)
            || !string.Equals(movement.OrderStableSyncId, command.AggregateId, StringComparison.Ordinal)
            || !string.Equals(movement.Direction, "Outflow", StringComparison.Ordinal))
            throw Invalid();
        var intent = new PosCashMovementPersistIntent(
            movement.CashShiftStableSyncId,
            movement.RegisterStableSyncId,
            command.UserId,
            movement.CurrencyCode,
            movement.Amount,
            "CashOut",
            "Cash",
            null,
            true,
            movement.PreviousExpectedClosingAmount,
            movement.ResultingExpectedClosingAmount,
            movement.PreviousVersion,
            movement.ResultingVersion,
            command.OperationId,
            command.IdempotencyKey,
            movement.OccurredAtUtc);
        return Validate(new HybridEdgePosCashMovementOverlayV1(
            command.OperationId,
            command.ComputeCanonicalSha256(),
            result.ResultSha256,
            movement.PreviousVersion,
            movement.ResultingVersion,
            intent));
    }

    /// <summary>
    /// Serializes, then canonicalizes, and zeroes the intermediate raw bytes whether or not
    /// canonicalization succeeds; the returned array belongs to the caller.
    /// </summary>
    internal byte[] GetCanonicalJsonUtf8()
    {
        var raw = JsonSerializer.SerializeToUtf8Bytes(this);
        try
        {
            return CanonicalJsonV1.CanonicalizeToUtf8(raw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
        }
    }

    /// <summary>
    /// Accepts only input that is already canonical: re-canonicalizing it must reproduce the same
    /// bytes, so reordered keys or extra whitespace fail. JSON, argument, state and overflow errors
    /// are rewrapped as InvalidDataException.
    /// </summary>
    internal static HybridEdgePosCashMovementOverlayV1 Parse(ReadOnlySpan<byte> canonicalUtf8)
    {
        var raw = canonicalUtf8.ToArray();
        // Starts as an empty array so the finally block can zero it even when canonicalization
        // throws.
        var canonical = Array.Empty<byte>();
        try
        {
            canonical = CanonicalJsonV1.CanonicalizeToUtf8(raw);
            if (!CryptographicOperations.FixedTimeEquals(raw, canonical))
                throw Invalid();
            return Validate(JsonSerializer.Deserialize
                <HybridEdgePosCashMovementOverlayV1>(raw) ?? throw Invalid());
        }
        catch (Exception exception) when (exception is JsonException
            or ArgumentException or InvalidOperationException or OverflowException)
        {
            throw Invalid(exception);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(raw);
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    /// <summary>
    /// Ids must be non-empty GUIDs in "D" form. Hashes must be 64 lowercase hex characters, and
    /// versions must step by one from at least 1, for example 4 to 5. Currency must be three
    /// letters A–Z. The amount must be above zero and at most 9,999,999.99, closing amounts from 0
    /// up to the same limit, all with at most two decimals. The time must be non-default with a
    /// zero offset.
    /// </summary>
    private static HybridEdgePosCashMovementOverlayV1 Validate(
        HybridEdgePosCashMovementOverlayV1 value)
    {
        if (!Guid.TryParseExact(value.OperationId, "D", out var operationId)
            || operationId == Guid.Empty
            || !IsSha(value.CommandSha256)
            || !IsSha(value.KernelResultSha256)
            || value.PreviousVersion <= 0
            || value.ResultingVersion != value.PreviousVersion + 1
            || value.Intent is null
            || !string.Equals(value.Intent.SourceOperationId, value.OperationId, StringComparison.Ordinal)
            || value.Intent.PreviousVersion != value.PreviousVersion
            || value.Intent.ResultingVersion != value.ResultingVersion
            || !Guid.TryParseExact(value.Intent.CashShiftStableSyncId, "D", out var cashShift)
            || cashShift == Guid.Empty
            || !Guid.TryParseExact(value.Intent.RegisterStableSyncId, "D", out var register)
            || register == Guid.Empty
            || !value.Intent.AffectsCashDrawer
            || !Guid.TryParseExact(value.Intent.UserId, "D", out var userId)
            || userId == Guid.Empty
            || value.Intent.CurrencyCode is not { Length: 3 } currencyCode
            || currencyCode.Any(character => character < 'A' || character > 'Z')
            || value.Intent.Amount <= 0m
            || value.Intent.Amount > 9_999_999.99m
            || MoneyScale(value.Intent.Amount) > 2
            || value.Intent.PreviousExpectedClosingAmount < 0m
            || value.Intent.PreviousExpectedClosingAmount > 9_999_999.99m
            || value.Intent.ResultingExpectedClosingAmount < 0m
            || value.Intent.ResultingExpectedClosingAmount > 9_999_999.99m
            || MoneyScale(value.Intent.PreviousExpectedClosingAmount) > 2
            || MoneyScale(value.Intent.ResultingExpectedClosingAmount) > 2
            || !HasExactCashDelta(value.Intent)
            || value.Intent.OccurredAtUtc == default
            || value.Intent.OccurredAtUtc.Offset != TimeSpan.Zero)
            throw Invalid();
        return value;
    }

    /// <summary>
    /// Example: previous 100.00 with CashIn 25.50 needs resulting 125.50, while CashOut 150.00 from
    /// 100.00 fails because the drawer would go below zero. Any movement type outside the four
    /// listed fails.
    /// </summary>
    private static bool HasExactCashDelta(PosCashMovementPersistIntent intent) => intent.MovementType switch
    {
        "Income" or "CashIn" => intent.ResultingExpectedClosingAmount
            == decimal.Round(intent.PreviousExpectedClosingAmount + intent.Amount, 2, MidpointRounding.AwayFromZero),
        "Expense" or "CashOut" => intent.PreviousExpectedClosingAmount >= intent.Amount
            && intent.ResultingExpectedClosingAmount
                == decimal.Round(intent.PreviousExpectedClosingAmount - intent.Amount, 2, MidpointRounding.AwayFromZero),
        _ => false,
    };

    private static decimal FromMinorUnits(long value)
    {
        // 999,999,999 minor units is 9,999,999.99, the same ceiling Validate applies to amounts;
        // negative values are rejected.
        if (value < 0 || value > 999_999_999L)
            throw Invalid();
        return value / 100m;
    }

    /// <summary>
    /// Reads the scale from bits 16–22 of the decimal's flags word, so 1.50m gives 2 and 1.500m
    /// gives 3, which Validate rejects even though the value is the same.
    /// </summary>
    private static int MoneyScale(decimal value) => (decimal.GetBits(value)[3] >> 16) & 0x7F;

    /// <summary>
    /// Only lowercase hex passes, so an uppercase digest fails validation.
    /// </summary>
    private static bool IsSha(string value) => value is { Length: 64 }
        && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));

    private static InvalidDataException Invalid(Exception? inner = null) =>
        new("The cash-movement overlay is invalid.", inner);
}

/// <summary>
/// Produces the overlay-store side effect for a journaled cash-movement command after re-deriving
/// the kernel evaluation and matching it against the evidence the journal holds.
/// </summary>
internal sealed class HybridEdgePosCashMovementVerifiedSideEffectFactoryV2
    : IHybridEdgeCommandJournalV2VerifiedSideEffectFactory
{
    private readonly HybridEdgePosCashMovementKernelEvidenceEvaluatorV2 _evaluator;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;

    public HybridEdgePosCashMovementVerifiedSideEffectFactoryV2(
        HybridEdgePosCashMovementKernelEvidenceEvaluatorV2 evaluator,
        HybridEdgeAggregateOverlayStoreV2 overlayStore)
    {
        _evaluator = evaluator ?? throw new ArgumentNullException(nameof(evaluator));
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
    }

    public ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken) =>
        CreateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            kernelEvidence,
            cancellationToken);

    internal async ValueTask<IHybridEdgeCommandJournalV2TransactionalSideEffect?> CreateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        HybridEdgeCommandKernelEvidenceV2 kernelEvidence,
        CancellationToken cancellationToken,
        SqliteConnection? connection = null,
        SqliteTransaction? transaction = null,
        bool isExisting = false)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        ArgumentNullException.ThrowIfNull(kernelEvidence);
        cancellationToken.ThrowIfCancellationRequested();
        // Any other command type yields null, meaning no side effect from this factory.
        if (command.CommandType != "cash-movement.created")
            return null;
        // For a new command inside an open connection and transaction, it takes the evaluation
        // already validated there. Otherwise it evaluates again, passing on the connection, the
        // transaction and isExisting.
        var exact = !isExisting && connection is not null && transaction is not null
            ? await _evaluator.TakeValidatedSideEffectEvaluationAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken).ConfigureAwait(false)
            : await _evaluator.EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken,
                connection,
                transaction,
                isExisting).ConfigureAwait(false);
        // Both the kernel input hash and the result hash must match before anything is written; a
        // mismatch throws instead of storing an overlay.
        if (!FixedSha(kernelEvidence.KernelCanonicalInputHash, exact.Evidence.KernelCanonicalInputHash)
            || !FixedSha(kernelEvidence.DeterministicResultHash, exact.Evidence.DeterministicResultHash))
            throw new InvalidDataException("The cash-movement overlay evidence does not match the journal.");
        var overlay = HybridEdgePosCashMovementOverlayV1.Create(command, exact);
        var canonical = overlay.GetCanonicalJsonUtf8();
        try
        {
            return _overlayStore.CreateTransactionalSideEffect(new HybridEdgeAggregateOverlayWriteV2(
                command.OperationId,
                command.BusinessId,
                command.NodeId,
                command.AggregateType,
                command.AggregateId,
                command.CommandType,
                overlay.PreviousVersion,
                overlay.ResultingVersion,
                overlay.CommandSha256,
                overlay.KernelResultSha256,
                HybridEdgePosCashMovementOverlayV1.ProjectionKind,
                canonical));
        }
        finally
        {
            // The canonical bytes are wiped as soon as CreateTransactionalSideEffect returns or
            // throws.
            CryptographicOperations.ZeroMemory(canonical);
        }
    }

    private static bool FixedSha(string? left, string? right)
    {
        // Null or wrong-length values return false before any bytes are compared; the check is
        // case-sensitive and runs in constant time over the ASCII bytes.
        if (left is not { Length: 64 } || right is not { Length: 64 })
            return false;
        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        try
        {
            return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }
}
