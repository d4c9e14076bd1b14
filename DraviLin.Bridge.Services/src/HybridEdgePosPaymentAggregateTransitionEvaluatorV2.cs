/*
 * Routes typed POS payment commands, by their command type string, to a manual, cash or reversal
 * evaluator, and maps each evaluator's kernel result into an aggregate transition through
 * PosPaymentAggregateTransitionMapperV1. Each operation has two shapes: one without a database
 * handle, and one taking a SqliteConnection and SqliteTransaction. For create commands, the
 * transactional shape first resolves current order state inside that transaction. For other
 * command types it falls back to the plain shape. Print-intent methods follow the same routing but
 * return the raw kernel create result without mapping. Unrecognised command types produce null,
 * while a reversal with no reversal evaluator configured throws InvalidDataException.
 */
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Typed Edge aggregate evaluator for every supported payment lane.
/// </summary>
internal sealed class HybridEdgePosPaymentAggregateTransitionEvaluatorV2
    : IHybridEdgePosPaymentAggregateTransitionEvaluatorV2
{
    private readonly HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 _manualEvaluator;
    private readonly HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 _cashEvaluator;
    private readonly HybridEdgeCurrentPaymentOrderStateResolver _currentOrderStateResolver;
    /// <summary>
    /// Optional dependency. When it is null, both reversal paths throw InvalidDataException, and
    /// only the manual and cash lanes work.
    /// </summary>
    private readonly HybridEdgePosPaymentRefundKernelEvidenceEvaluator? _reversalEvaluator;

    /// <summary>
    /// The manual, cash and order-state dependencies are required and rejected when null. The
    /// reversal evaluator may be omitted and defaults to null.
    /// </summary>
    public HybridEdgePosPaymentAggregateTransitionEvaluatorV2(
        HybridEdgePosPaymentManualKernelEvidenceEvaluatorV2 manualEvaluator,
        HybridEdgePosPaymentCashKernelEvidenceEvaluatorV2 cashEvaluator,
        HybridEdgeCurrentPaymentOrderStateResolver currentOrderStateResolver,
        HybridEdgePosPaymentRefundKernelEvidenceEvaluator? reversalEvaluator = null)
    {
        _manualEvaluator = manualEvaluator ??
            throw new ArgumentNullException(nameof(manualEvaluator));
        _cashEvaluator = cashEvaluator ??
            throw new ArgumentNullException(nameof(cashEvaluator));
        _currentOrderStateResolver = currentOrderStateResolver ??
            throw new ArgumentNullException(nameof(currentOrderStateResolver));
        _reversalEvaluator = reversalEvaluator;
    }

    /// <summary>
    /// Plain dispatch that needs no database handle. It returns null for any command type other
    /// than the three payment strings, so callers must treat null as "not handled here" rather than
    /// as a failed evaluation.
    /// </summary>
    public async ValueTask<HybridEdgePosPaymentAggregateTransitionV1?> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // Cancellation is checked once before dispatch. Any later checks depend on the evaluators
        // receiving the token.
        cancellationToken.ThrowIfCancellationRequested();

        return command.CommandType switch
        {
            "payment.manual-created" =>
                await EvaluateManualAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false),
            "payment.cash-created" =>
                await EvaluateCashAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false),
            "payment.reversed" =>
                await EvaluateReversalAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false),
            _ => null
        };
    }

    /// <summary>
    /// Transactional dispatch. Reversals and creates read through the supplied connection and
    /// transaction. Any other type is handed to the plain overload, which returns null for unknown
    /// types.
    /// </summary>
    public async ValueTask<HybridEdgePosPaymentAggregateTransitionV1?> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);

        // Reversal is handled first, so the fallback below never receives a reversal command. This
        // keeps reversals on the connection-aware evaluator.
        if (command.CommandType == "payment.reversed")
        {
            if (_reversalEvaluator == null)
            {
                throw new InvalidDataException(
                    "The payment-reversal evaluator is unavailable.");
            }

            var reversal = await _reversalEvaluator.EvaluateReversalExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    connection,
                    transaction,
                    cancellationToken)
                .ConfigureAwait(false);
            // The reversal mapping passes four values. These include the evaluator's cash movement
            // intent and the customer mutation taken from the evaluation payload rather than from
            // the command.
            return PosPaymentAggregateTransitionMapperV1.Map(
                reversal.KernelResult,
                reversal.Snapshot.PaymentType,
                reversal.CashMovementIntent,
                reversal.Payload.CustomerFinancialMutation);
        }

        // Only the two create types need current order state. For example, a "payment.reversed"
        // command never reaches this test, and an unknown type falls through to the plain
        // overload, which yields null.
        if (command.CommandType is not
            ("payment.manual-created" or
             "payment.cash-created"))
        {
            return await EvaluateAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        // Order state is resolved in the same transaction before the create evaluator runs, so
        // evaluation sees the order as it stands in this transaction.
        var evaluation = await EvaluateCurrentCreateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        // For creates, the customer financial mutation comes from the parsed protected command
        // draft, not from the evaluation result.
        return PosPaymentAggregateTransitionMapperV1.Map(
            evaluation.KernelResult,
            evaluation.Snapshot.PaymentType,
            ReadExactCreateCustomerFinancialMutation(command));
    }

    /// <summary>
    /// Print intent needs only the kernel create result, so no aggregate mapping is done. Reversals
    /// and unknown types return null here.
    /// </summary>
    public async ValueTask<PosPaymentCreateResult?> EvaluatePrintIntentAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();

        return command.CommandType switch
        {
            "payment.manual-created" =>
                (await _manualEvaluator.EvaluateExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false))
                .KernelResult,
            "payment.cash-created" =>
                (await _cashEvaluator.EvaluateExactAsync(
                        command,
                        exactGenerations,
                        offlineLeaseBinding,
                        cancellationToken)
                    .ConfigureAwait(false))
                .KernelResult,
            _ => null
        };
    }

    /// <summary>
    /// Transactional print intent. Non-create types, including "payment.reversed", are delegated to
    /// the plain overload and so come back null.
    /// </summary>
    public async ValueTask<PosPaymentCreateResult?> EvaluatePrintIntentAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        if (command.CommandType is not
            ("payment.manual-created" or
             "payment.cash-created"))
        {
            return await EvaluatePrintIntentAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        return (await EvaluateCurrentCreateAsync(
                connection,
                transaction,
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false)).KernelResult;
    }

    /// <summary>
    /// Shared create path for both transactional entry points. It resolves the order state first,
    /// then passes it as the final argument to the lane's evaluator. The result is typed as the
    /// manual evaluation type for both lanes.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentManualKernelEvaluationV2> EvaluateCurrentCreateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // The resolver reads within the caller's transaction and also receives the command and
        // exact generations. Its result must exist before either evaluator is called, since both
        // take it as input.
        PosPaymentManualRuntimeOrderState orderState =
            await _currentOrderStateResolver
                .ResolveAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    cancellationToken)
                .ConfigureAwait(false);
        // The cash evaluator also gets the connection and transaction. The manual evaluator gets
        // only the resolved order state and no database handle.
        return command.CommandType == "payment.cash-created"
            ? await _cashEvaluator.EvaluateExactAsync(
                    connection,
                    transaction,
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken,
                    orderState)
                .ConfigureAwait(false)
            : await _manualEvaluator.EvaluateExactAsync(
                    command,
                    exactGenerations,
                    offlineLeaseBinding,
                    cancellationToken,
                    orderState)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Plain manual create lane: evaluate, then map the kernel result and payment type together
    /// with the customer mutation read from the command draft.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentAggregateTransitionV1> EvaluateManualAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var evaluation = await _manualEvaluator
            .EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        return PosPaymentAggregateTransitionMapperV1.Map(
            evaluation.KernelResult,
            evaluation.Snapshot.PaymentType,
            ReadExactCreateCustomerFinancialMutation(command));
    }

    /// <summary>
    /// Plain cash create lane. It mirrors the manual lane but uses the cash evaluator. Its mapping
    /// also omits a cash movement intent argument.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentAggregateTransitionV1> EvaluateCashAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        var evaluation = await _cashEvaluator
            .EvaluateExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        return PosPaymentAggregateTransitionMapperV1.Map(
            evaluation.KernelResult,
            evaluation.Snapshot.PaymentType,
            ReadExactCreateCustomerFinancialMutation(command));
    }

    /// <summary>
    /// Plain reversal lane. It has the same null guard as the transactional reversal branch, so
    /// both shapes fail the same way when no reversal evaluator is configured.
    /// </summary>
    private async ValueTask<HybridEdgePosPaymentAggregateTransitionV1> EvaluateReversalAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        if (_reversalEvaluator == null)
        {
            throw new InvalidDataException(
                "The payment-reversal evaluator is unavailable.");
        }

        var evaluation = await _reversalEvaluator
            .EvaluateReversalExactAsync(
                command,
                exactGenerations,
                offlineLeaseBinding,
                cancellationToken)
            .ConfigureAwait(false);
        // As in the transactional branch, the cash movement intent and the payload's customer
        // mutation are passed to the mapper.
        return PosPaymentAggregateTransitionMapperV1.Map(
            evaluation.KernelResult,
            evaluation.Snapshot.PaymentType,
            evaluation.CashMovementIntent,
            evaluation.Payload.CustomerFinancialMutation);
    }

    /// <summary>
    /// Manual and Cash share one protected create draft; reads its customer effect.
    /// </summary>
    private static HybridEdgeCustomerFinancialMutationV1 ReadExactCreateCustomerFinancialMutation(
        HybridEdgeTypedPosCommandV2 command)
    {
        // Parses the command again to read its customer effect. Either a failed parse or a
        // successful parse that yields a null draft is treated as invalid data.
        if (!HybridEdgePosPaymentCommandParserV2.TryParseProtectedCommand(
                command,
                out HybridEdgePosPaymentCommandDraftV2? parsed) ||
            parsed == null)
        {
            // Throwing here stops mapping for a create whose evaluation has already run. No
            // partial transition is returned.
            throw new InvalidDataException(
                "The protected payment command cannot supply its customer mutation.");
        }

        // The mutation is taken from the parsed draft as-is. The same read serves both the manual
        // and cash lanes.
        return parsed.CustomerFinancialMutation;
    }
}
