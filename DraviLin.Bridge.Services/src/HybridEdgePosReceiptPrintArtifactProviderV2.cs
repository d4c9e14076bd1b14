/*
 * Builds a receipt print snapshot for an order at one requested version, using only locally stored
 * payment history, order state and cached bundle generations, and returns null when any piece
 * fails to line up. AcquireAsync drives the whole path. It reads the latest historical payment at
 * or before the version and checks it against the request. It confirms that payment sits in the
 * order's current transition chain and builds an operational tail covering later non-financial
 * steps. It then reads the pinned floor and payment-policy generations in one transaction, adds a
 * prepayment witness when the signed floor no longer lists the order, and maps and cross-checks
 * the result. Expected failures are logged with a stage code and turned into null, and every
 * intermediate UTF-8 buffer is zeroed before returning.
 */
using System.Collections.Immutable;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transitions;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter.Printing;
using DraviLin.PosKernel.Printing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgePosReceiptPrintArtifactProviderV2
{
    /// <summary>
    /// Both bundle types must be valid for the acquisition request, and each one is later resolved
    /// to exactly one pin on the source payment command.
    /// </summary>
    private static readonly ImmutableArray<string> RequiredBundleTypes =
        ImmutableArray.Create("pos-floor-v3", "pos-payment-policy-v1");

    private readonly HybridEdgeAggregateOverlayStoreV2 _overlayStore;
    private readonly HybridEdgeLocalOperationalOrderReadService _terminalReceiptReader;
    private readonly LocalNodeDatabaseService _database;
    private readonly LocalNodeEdgeBundleCacheStore _cacheStore;
    private readonly HybridEdgeBundleVerifier _verifier;
    private readonly ILogger<HybridEdgePosReceiptPrintArtifactProviderV2> _logger;

    /// <summary>
    /// Every collaborator except the logger is required and rejected when null; a missing logger
    /// becomes the no-op instance, so logging calls never need a null check.
    /// </summary>
    public HybridEdgePosReceiptPrintArtifactProviderV2(
        HybridEdgeAggregateOverlayStoreV2 overlayStore,
        HybridEdgeLocalOperationalOrderReadService terminalReceiptReader,
        LocalNodeDatabaseService database,
        LocalNodeEdgeBundleCacheStore cacheStore,
        HybridEdgeBundleVerifier verifier,
        ILogger<HybridEdgePosReceiptPrintArtifactProviderV2>? logger = null)
    {
        _overlayStore = overlayStore ?? throw new ArgumentNullException(nameof(overlayStore));
        _terminalReceiptReader = terminalReceiptReader ?? throw new ArgumentNullException(nameof(terminalReceiptReader));
        _database = database ?? throw new ArgumentNullException(nameof(database));
        _cacheStore = cacheStore ?? throw new ArgumentNullException(nameof(cacheStore));
        _verifier = verifier ?? throw new ArgumentNullException(nameof(verifier));
        _logger = logger ?? NullLogger<HybridEdgePosReceiptPrintArtifactProviderV2>.Instance;
    }

    /// <summary>
    /// Null binding and cancellation throw; every other rejection, and the exception types filtered
    /// below, produce null plus a warning log instead of an exception.
    /// </summary>
    internal async Task<HybridEdgePosReceiptPrintArtifactResultV2?> AcquireAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(binding);
        cancellationToken.ThrowIfCancellationRequested();
        // The version must be at least 2 because a payment needs a predecessor version of at least
        // 1 (the tail and witness builders enforce the same floor). Only branch-less bindings are
        // accepted, which matches the branch-less source command required in
        // HasExactSourceBinding.
        if (expectedOrderVersion <= 1 ||
            binding.BranchId.HasValue ||
            RequiredBundleTypes.Any(bundleType => !binding.AcquisitionRequest.IsValidForBundleType(bundleType)))
        {
            LogUnavailable("request_binding_invalid");
            return null;
        }

        // Buffers start as empty arrays rather than null so the finally block can zero all of them
        // unconditionally, whichever stage failed.
        byte[] sourcePayloadUtf8 = [];
        byte[] normalizedSourceUtf8 = [];
        byte[] floorPayloadUtf8 = [];
        byte[] policyPayloadUtf8 = [];
        byte[] prepaymentUtf8 = [];
        byte[] tailUtf8 = [];
        string? prepaymentSha = null;
        HybridEdgeCommandDispatchBundlePinV2? floorPin = null;
        HybridEdgeCommandDispatchBundlePinV2? policyPin = null;
        // The stage is updated before each step so the catch log names the step that threw; for
        // example a JsonException from Parse is logged as payment_transition_parse.
        var stage = "historical_payment_read";
        try
        {
            // The payment found may be older than the requested version: with version 7 requested
            // and a payment that resulted in 5, versions 6 and 7 must later be covered by the
            // operational tail.
            var source = await _overlayStore
                .ReadLatestHistoricalPaymentAtOrBeforeAsync(
                    binding.BusinessId,
                    binding.NodeId,
                    orderStableSyncId,
                    expectedOrderVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            if (source is null)
            {
                LogUnavailable("historical_payment_missing");
                return null;
            }

            var terminalEntry = source.Entry;
            // The receipt target is the payment's resulting version, which can be lower than
            // expectedOrderVersion; it is used for binding and tail checks.
            var receiptTargetVersion = terminalEntry.ResultingAggregateVersion;
            stage = "payment_transition_parse";
            sourcePayloadUtf8 = terminalEntry.GetCanonicalPayloadJsonUtf8();
            var transition = HybridEdgePosPaymentAggregateTransitionV1.Parse(sourcePayloadUtf8);
            stage = "source_command_payload_read";
            // This command payload is what TryValidateSourcePayload compares field by field with
            // the parsed transition.
            normalizedSourceUtf8 = source.Command.GetCanonicalPayloadJsonUtf8();
            stage = "source_binding_validation";
            if (!HasExactSourceBinding(
                    source,
                    transition,
                    normalizedSourceUtf8,
                    binding,
                    orderStableSyncId,
                    receiptTargetVersion,
                    out var bindingFailure))
            {
                // The suffix is the first failing check, one of scope, order, operation, version
                // or payload.
                LogUnavailable($"source_binding_{bindingFailure}");
                return null;
            }

            stage = "current_order_read";
            var current = await ReadExactCurrentReceiptSourceAsync(
                    binding,
                    orderStableSyncId,
                    expectedOrderVersion,
                    cancellationToken)
                .ConfigureAwait(false);
            if (current is null)
            {
                LogUnavailable("current_order_missing");
                return null;
            }

            // The overlay payment must appear exactly once in the current order's chain with the
            // same versions, ids and digests, so a payment that is not part of this order's
            // lineage is rejected.
            if (!HasExactPaymentSourceInCurrentChain(current, terminalEntry))
            {
                LogUnavailable("current_payment_source_mismatch");
                return null;
            }

            stage = "operational_tail_build";
            // Produces empty bytes and a null digest when the payment itself reached the requested
            // version; otherwise it produces the chain of later steps.
            var tail = CreateOperationalTail(current, receiptTargetVersion, expectedOrderVersion);
            tailUtf8 = tail.CanonicalJsonUtf8;

            stage = "floor_pin_read";
            // RequireSourcePin throws InvalidDataException when a pin is missing or duplicated,
            // which the outer catch turns into null.
            var floorSourcePin = RequireSourcePin(source.Command, "pos-floor-v3");
            stage = "payment_policy_pin_read";
            var policySourcePin = RequireSourcePin(source.Command, "pos-payment-policy-v1");
            stage = "local_database_open";
            // Both generations are read through one connection inside one transaction that is
            // begun immediate rather than deferred, so the floor and the policy come from the same
            // database state.
            await using (var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false))
            {
                stage = "local_database_transaction_begin";
                // Disposal of the transaction happens at the end of the connection block, after
                // commit or after the explicit rollback below.
                await using var transaction = connection.BeginTransaction(deferred: false);
                var committed = false;
                try
                {
                    stage = "floor_exact_generation_read";
                    using var floor = await _cacheStore.ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            source.Command,
                            floorSourcePin,
                            _verifier,
                            cancellationToken)
                        .ConfigureAwait(false);
                    // The payload is copied into an array that outlives the disposable generation
                    // object; the finally block zeroes this copy.
                    floorPayloadUtf8 = floor.CanonicalPayloadUtf8.ToArray();
                    // CopyPin builds a fresh pin instance with the same fields, and that is what
                    // the result carries.
                    floorPin = CopyPin(floor.Pin);

                    stage = "payment_policy_exact_generation_read";
                    using var policy = await _cacheStore.ReadExactVerifiedGenerationAsync(
                            connection,
                            transaction,
                            source.Command,
                            policySourcePin,
                            _verifier,
                            cancellationToken)
                        .ConfigureAwait(false);
                    policyPayloadUtf8 = policy.CanonicalPayloadUtf8.ToArray();
                    policyPin = CopyPin(policy.Pin);

                    stage = "local_database_transaction_commit";
                    // The commit comes only after both reads succeed; the flag stops a rollback
                    // attempt after a successful commit.
                    await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                    committed = true;
                }
                catch (Exception)
                {
                    if (!committed)
                    {
                        // The rollback uses CancellationToken.None so it still runs when the
                        // original failure was a cancellation; the original exception is then
                        // rethrown.
                        await transaction
                            .RollbackAsync(CancellationToken.None)
                            .ConfigureAwait(false);
                    }
                    throw;
                }
            }

            // The pins are assigned together with the payloads inside the transaction; this throw
            // is caught by the outer filter and becomes null.
            if (floorPin is null || policyPin is null)
            {
                throw new InvalidDataException("The exact receipt bundle pins are unavailable.");
            }

            // The witness is only built when the digest-checked floor has order details and the
            // order is no longer among its open orders; otherwise the prepayment bytes stay empty
            // and the digest stays null.
            if (IsExactSignedFloorTargetAbsent(
                    floorPayloadUtf8,
                    floorPin.PayloadSha256,
                    binding.BusinessId,
                    source.Command.UserScopeSha256,
                    source.Command.RoleVersion,
                    orderStableSyncId))
            {
                stage = "prepayment_witness_read";
                var prepayment = await CreatePrepaymentWitnessAsync(
                        binding,
                        orderStableSyncId,
                        transition,
                        cancellationToken)
                    .ConfigureAwait(false);
                if (prepayment is null)
                {
                    LogUnavailable("prepayment_witness_missing");
                    return null;
                }

                prepaymentUtf8 = prepayment.CanonicalJsonUtf8;
                prepaymentSha = prepayment.Sha256;
            }

            stage = "snapshot_mapping";
            // Each payload is passed with its own digest plus the expected scope, order id and
            // version; the mapper throws PosReceiptPrintSnapshotMappingException on rejection, and
            // its Code is logged by the catch below.
            var receipt = PosReceiptPrintSnapshotMapperV1
                .MapCanonicalPaymentTransitionWithTrustedDigestsAndOperationalTail(
                    floorPayloadUtf8,
                    floorPin.PayloadSha256,
                    policyPayloadUtf8,
                    policyPin.PayloadSha256,
                    sourcePayloadUtf8,
                    terminalEntry.PayloadSha256,
                    prepaymentUtf8,
                    prepaymentSha,
                    tailUtf8,
                    tail.Sha256,
                    expectedBusinessId: binding.BusinessId,
                    expectedUserScopeSha256: source.Command.UserScopeSha256,
                    expectedRoleVersion: source.Command.RoleVersion,
                    targetOrderStableSyncId: orderStableSyncId,
                    expectedResultingOrderVersion: expectedOrderVersion);
            // The mapped receipt must report the requested version and match the current order's
            // totals, paid and due amounts, and items.
            if (receipt.Version != expectedOrderVersion ||
                !HasExactFinancialAndItemInvariance(
                    current.Order,
                    transition,
                    receipt,
                    expectedOrderVersion))
            {
                LogUnavailable("current_order_invariance_mismatch");
                return null;
            }

            // The strings are decoded before the finally block zeroes the buffers. The optional
            // strings are null exactly when their digest is null.
            return new HybridEdgePosReceiptPrintArtifactResultV2(
                receipt,
                ImmutableCollectionsMarshal.AsImmutableArray([floorPin, policyPin]),
                Encoding.UTF8.GetString(sourcePayloadUtf8),
                terminalEntry.PayloadSha256,
                prepaymentSha is null ? null : Encoding.UTF8.GetString(prepaymentUtf8),
                prepaymentSha,
                tail.Sha256 is null ? null : Encoding.UTF8.GetString(tailUtf8),
                tail.Sha256);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates unchanged and is never logged as an unavailable artifact.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException or
                CryptographicException or
                FormatException or
                InvalidDataException or
                InvalidOperationException or
                JsonException or
                KeyNotFoundException or
                OverflowException or
                DbException or
                PosReceiptPrintSnapshotMappingException)
        {
            _logger.LogWarning(
                "Receipt V2 artifact acquisition was unavailable. StageCode={StageCode}, FailureType={FailureType}, MappingCode={MappingCode}",
                stage,
                exception.GetType().Name,
                (exception as PosReceiptPrintSnapshotMappingException)?.Code);
            return null;
        }
        finally
        {
            // Zeroing runs on success, on null returns and on exceptions alike; the returned
            // result only holds strings decoded earlier.
            CryptographicOperations.ZeroMemory(sourcePayloadUtf8);
            CryptographicOperations.ZeroMemory(normalizedSourceUtf8);
            CryptographicOperations.ZeroMemory(floorPayloadUtf8);
            CryptographicOperations.ZeroMemory(policyPayloadUtf8);
            CryptographicOperations.ZeroMemory(prepaymentUtf8);
            CryptographicOperations.ZeroMemory(tailUtf8);
        }
    }

    /// <summary>
    /// Returns true only when the digest-checked signed floor lists its order
    /// details and the requested order is not among its open orders.
    /// </summary>
    private static bool IsExactSignedFloorTargetAbsent(
        ReadOnlyMemory<byte> floorCanonicalPayloadUtf8,
        string expectedFloorPayloadSha256,
        int businessId,
        string userScopeSha256,
        int roleVersion,
        string orderStableSyncId)
    {
        // A digest mismatch throws instead of returning false, so a tampered floor aborts
        // acquisition rather than silently skipping the witness.
        if (!FixedSha(
                CanonicalJsonV1.ComputeSha256Hex(floorCanonicalPayloadUtf8.Span),
                expectedFloorPayloadSha256))
        {
            throw new InvalidDataException("The exact signed floor digest is invalid.");
        }

        var floor = PosFloorPayloadV3Validator.ParseAndValidate(
            floorCanonicalPayloadUtf8,
            businessId,
            userScopeSha256,
            roleVersion);
        // When the order-details section is unavailable or has no data, the result is false, so no
        // witness is built. Take(2) limits the scan after a second match, though Any already stops
        // at the first.
        return floor.OrderDetails.State == PosBundleSectionStateV1.Available &&
               floor.OrderDetails.Data is not null &&
               !floor.OrderDetails.Data.OpenOrders
                   .Where(value => Exact(value.SyncId, orderStableSyncId))
                   .Take(2)
                   .Any();
    }

    /// <summary>
    /// Reads the order at the requested version together with its committed
    /// aggregate transitions.
    /// </summary>
    private async Task<ReceiptCurrentOrderSource?> ReadExactCurrentReceiptSourceAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId,
        long expectedOrderVersion,
        CancellationToken cancellationToken)
    {
        // Reads the order at exactly the requested version and projects each aggregate transition
        // into the local record used by the chain and tail checks.
        var read = await _terminalReceiptReader
            .ReadExactReceiptPrintOrderForTrustedScopeAsync(
                binding.BusinessId,
                binding.NodeId,
                orderStableSyncId,
                expectedOrderVersion,
                cancellationToken)
            .ConfigureAwait(false);
        return read is null
            ? null
            : new ReceiptCurrentOrderSource(
                read.Order.Snapshot,
                ImmutableArray.ToImmutableArray(read.AggregateTransitions.Select(entry =>
                    new ReceiptOperationalTransition(
                        entry.OperationId,
                        entry.CommandType,
                        entry.CommandSha256,
                        entry.ResultSha256,
                        entry.PreviousAggregateVersion,
                        entry.ResultingAggregateVersion))));
    }

    /// <summary>
    /// The prepayment witness is built only from the order read at the
    /// payment's predecessor version, whose last transition must end exactly
    /// at that version.
    /// </summary>
    private async Task<ReceiptPrepaymentWitnessArtifacts?> CreatePrepaymentWitnessAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId,
        HybridEdgePosPaymentAggregateTransitionV1 payment,
        CancellationToken cancellationToken)
    {
        // For example, a payment from 4 to 5 gives predecessor 4. A gap such as 4 to 6 is
        // rejected, and the checked addition throws OverflowException at the long maximum, which
        // the outer catch handles.
        var predecessorVersion = payment.PreviousAggregateVersion;
        if (predecessorVersion <= 0 ||
            payment.ResultingAggregateVersion != checked(predecessorVersion + 1))
        {
            throw new InvalidDataException("The receipt payment predecessor version is invalid.");
        }

        var read = await _terminalReceiptReader
            .ReadExactReceiptPrintOrderForTrustedScopeAsync(
                binding.BusinessId,
                binding.NodeId,
                orderStableSyncId,
                predecessorVersion,
                cancellationToken)
            .ConfigureAwait(false);
        // The predecessor read must be the same order at exactly that version, with a non-empty
        // transition list whose last entry ends at the predecessor; otherwise no witness is built
        // and the caller returns null.
        if (read is null ||
            read.Order.AggregateVersion != predecessorVersion ||
            read.Order.Snapshot.Version != predecessorVersion ||
            !Exact(read.Order.OrderStableSyncId, orderStableSyncId) ||
            read.AggregateTransitions.IsDefaultOrEmpty ||
            read.AggregateTransitions[^1].ResultingAggregateVersion != predecessorVersion)
        {
            return null;
        }

        // The steps keep the order of the read's transition list; no sorting is applied here.
        var sourceSteps = ImmutableArray.ToImmutableArray(read.AggregateTransitions.Select(source =>
            new HybridEdgePosReceiptPrintPrepaymentSourceStepV1(
                source.OperationId,
                source.CommandType,
                source.PreviousAggregateVersion,
                source.ResultingAggregateVersion,
                source.CommandSha256,
                source.ResultSha256)));
        var paymentTransitions = ImmutableArray.ToImmutableArray(read.PaymentTransitions.Select(source =>
            new HybridEdgePosReceiptPrintPrepaymentPaymentTransitionV1(
                source.CanonicalJson,
                source.PayloadSha256)));
        // The array starts empty so the catch can zero it even if CreatePrepaymentWitness throws
        // before anything is assigned.
        byte[] canonical = [];
        try
        {
            canonical = PosReceiptPrintSnapshotMapperV1.CreatePrepaymentWitness(
                    read.Order.Snapshot,
                    read.OrderCreated.CreatedAtUtc,
                    sourceSteps,
                    paymentTransitions)
                .CreateCanonicalJsonUtf8();
            return new ReceiptPrepaymentWitnessArtifacts(
                canonical,
                CanonicalJsonV1.ComputeSha256Hex(canonical));
        }
        catch
        {
            CryptographicOperations.ZeroMemory(canonical);
            throw;
        }
    }

    /// <summary>
    /// Taking two matches is enough to tell one match from several: zero matches, or two
    /// transitions ending at the same version, both fail.
    /// </summary>
    private static bool HasExactPaymentSourceInCurrentChain(
        ReceiptCurrentOrderSource current,
        HybridEdgeAggregateOverlayEntryV2 source)
    {
        var matching = current.Transitions
            .Where(entry => entry.ResultingOrderVersion == source.ResultingAggregateVersion)
            .Take(2)
            .ToArray();
        return matching.Length == 1 &&
               matching[0].PreviousOrderVersion == source.PreviousAggregateVersion &&
               Exact(matching[0].OperationId, source.OperationId) &&
               Exact(matching[0].CommandType, source.CommandType) &&
               FixedSha(matching[0].CommandSha256, source.CommandSha256) &&
               FixedSha(matching[0].KernelResultSha256, source.ResultSha256);
    }

    /// <summary>
    /// For example, a payment resulting in 5 with 7 requested needs steps 5 to 6 and 6 to 7.
    /// Payment equal to the requested version gives an empty tail, and a payment version of 1 or
    /// below, or above the requested version, throws.
    /// </summary>
    private static ReceiptOperationalTailArtifacts CreateOperationalTail(
        ReceiptCurrentOrderSource current,
        long paymentResultingOrderVersion,
        long expectedOrderVersion)
    {
        if (current.Order.Version != expectedOrderVersion ||
            paymentResultingOrderVersion <= 1 ||
            paymentResultingOrderVersion > expectedOrderVersion)
        {
            throw new InvalidDataException("The receipt operational target is invalid.");
        }
        if (paymentResultingOrderVersion == expectedOrderVersion)
        {
            return new ReceiptOperationalTailArtifacts([], null);
        }

        var predecessor = paymentResultingOrderVersion;
        var steps = ImmutableArray.CreateBuilder<HybridEdgePosReceiptPrintOperationalTailStepV1>();
        // Transitions are sorted by predecessor, then result, then ordinal operation id, so the
        // contiguity check below sees them in lineage order.
        foreach (var entry in current.Transitions
                     .Where(entry => entry.ResultingOrderVersion > paymentResultingOrderVersion &&
                                     entry.ResultingOrderVersion <= expectedOrderVersion)
                     .OrderBy(entry => entry.PreviousOrderVersion)
                     .ThenBy(entry => entry.ResultingOrderVersion)
                     .ThenBy(entry => entry.OperationId, StringComparer.Ordinal))
        {
            // Only these two command types may follow the payment; any other command in the range,
            // including another payment, makes the tail invalid.
            var allowed = entry.CommandType is
                "kitchen.item-workflow" or
                "delivery.lifecycle";
            // Each step must start where the previous one ended and advance by exactly one. A gap
            // such as 5 to 7, or a second entry ending at 6, fails because its predecessor no
            // longer matches.
            if (!allowed ||
                entry.PreviousOrderVersion != predecessor ||
                entry.ResultingOrderVersion != checked(predecessor + 1))
            {
                throw new InvalidDataException("The receipt operational tail is not a contiguous non-financial lineage.");
            }
            steps.Add(new HybridEdgePosReceiptPrintOperationalTailStepV1(
                entry.CommandSha256,
                entry.CommandType,
                entry.KernelResultSha256,
                entry.OperationId,
                entry.PreviousOrderVersion,
                entry.ResultingOrderVersion));
            predecessor = entry.ResultingOrderVersion;
        }
        // This catches a tail that stops short, for example when the last stored transition in
        // range ends at 6 while 7 was requested.
        if (predecessor != expectedOrderVersion)
        {
            throw new InvalidDataException("The receipt operational tail does not reach the requested version.");
        }
        var canonical = new HybridEdgePosReceiptPrintOperationalTailV1(steps.ToImmutable())
            .CreateCanonicalJsonUtf8();
        try
        {
            // The digest is computed over the same canonical bytes that the mapper later receives
            // with it.
            return new ReceiptOperationalTailArtifacts(
                canonical,
                CanonicalJsonV1.ComputeSha256Hex(canonical));
        }
        catch
        {
            CryptographicOperations.ZeroMemory(canonical);
            throw;
        }
    }

    /// <summary>
    /// Every scalar comparison must pass: same order id, type and currency, identical totals, paid
    /// and due amounts equal to the payment transition's minor-unit values, payment history present
    /// and no refund history. The item count must also match before the per-item check.
    /// </summary>
    private static bool HasExactFinancialAndItemInvariance(
        PosOpenOrderSnapshot current,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        PosReceiptPrintSnapshotV1 receipt,
        long expectedOrderVersion)
    {
        if (!Exact(current.OrderStableSyncId, receipt.OrderStableSyncId) ||
            current.Version != expectedOrderVersion ||
            receipt.Version != expectedOrderVersion ||
            !Exact(current.OrderType, receipt.OrderType) ||
            !Exact(current.CurrencyCode, receipt.CurrencyCode) ||
            current.TotalAmount != receipt.TotalAmount ||
            current.DiscountAmount != receipt.DiscountAmount ||
            current.TaxAmount != receipt.TaxAmount ||
            current.FinalAmount != receipt.FinalAmount ||
            current.ChangeAmount != receipt.ChangeAmount ||
            current.AmountPaid != FromMinor(transition.OrderPaidAmountMinor) ||
            current.AmountDue != FromMinor(transition.OrderDueAmountMinor) ||
            !current.HasPaymentHistory ||
            current.HasRefundHistory ||
            current.Items.IsDefault ||
            current.Items.Length != receipt.Items.Length)
        {
            return false;
        }

        // ToDictionary throws ArgumentException on duplicate or null stable ids, which
        // AcquireAsync catches. Every current item must then find its printed item with the same
        // quantity, unit price and total.
        var receiptItems = receipt.Items.ToDictionary(item => item.StableSyncId, StringComparer.Ordinal);
        return receiptItems.Count == receipt.Items.Length &&
               current.Items.All(item =>
                   receiptItems.TryGetValue(item.OrderItemStableSyncId, out var printed) &&
                   item.Quantity == printed.Quantity &&
                   item.UnitPrice == printed.UnitPrice &&
                   item.TotalPrice == printed.TotalPrice);
    }

    /// <summary>
    /// Converts integer minor units to a decimal amount at two decimal places, for example 1999 to
    /// 19.99.
    /// </summary>
    private static decimal FromMinor(long value) => value / 100m;

    /// <summary>
    /// FailureType=None distinguishes a rejection decided by the checks from the exception path,
    /// which logs the exception type instead.
    /// </summary>
    private void LogUnavailable(string stageCode)
    {
        _logger.LogWarning(
            "Receipt V2 artifact acquisition was unavailable. StageCode={StageCode}, FailureType=None",
            stageCode);
    }

    /// <summary>
    /// True only when business, branch, role version, user scope, node and device all match, with
    /// ordinal string comparison.
    /// </summary>
    private static bool PinMatchesSourceCommand(
        HybridEdgeCommandDispatchBundlePinV2 pin,
        HybridEdgeTypedPosCommandV2 command)
    {
        return pin.BusinessId == command.BusinessId &&
               pin.BranchId == command.BranchId &&
               pin.RoleVersion == command.RoleVersion &&
               Exact(pin.UserScopeSha256, command.UserScopeSha256) &&
               Exact(pin.NodeId, command.NodeId) &&
               Exact(pin.DeviceId, command.DeviceId);
    }

    /// <summary>
    /// The historical payment must be exactly the one the request names: the overlay entry, its
    /// source command and its transition agree on scope, order, operation and versions, and the
    /// command's payload matches the transition. The first mismatch names the failure.
    /// </summary>
    private static bool HasExactSourceBinding(
        HybridEdgeHistoricalPaymentOverlaySourceV2 source,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        byte[] normalizedSourceUtf8,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        string orderStableSyncId,
        long receiptTargetVersion,
        out string failure)
    {
        // Because || short-circuits, evaluation stops at the first failing group, so the out value
        // holds that group's code. When every group passes, each FailIf has written an empty
        // string and the method returns true.
        var entry = source.Entry;
        var command = source.Command;
        return !(FailIf(entry.BusinessId != binding.BusinessId || command.BusinessId != binding.BusinessId ||
                        command.BranchId.HasValue || !Exact(entry.NodeId, binding.NodeId) ||
                        !Exact(command.NodeId, binding.NodeId), "scope", out failure) ||
                 FailIf(!Exact(entry.AggregateType, "order") || !Exact(entry.AggregateId, orderStableSyncId) ||
                        !Exact(command.AggregateId, orderStableSyncId) ||
                        !Exact(transition.AggregateId, orderStableSyncId), "order", out failure) ||
                 FailIf(!Exact(entry.OperationId, command.OperationId) || !Exact(transition.OperationId, entry.OperationId) ||
                        !Exact(entry.CommandType, command.CommandType), "operation", out failure) ||
                 FailIf(transition.PreviousAggregateVersion != entry.PreviousAggregateVersion ||
                        transition.ResultingAggregateVersion != receiptTargetVersion, "version", out failure) ||
                 FailIf(!TryValidateSourcePayload(normalizedSourceUtf8, transition, orderStableSyncId,
                        entry.PreviousAggregateVersion), "payload", out failure));
    }

    /// <summary>
    /// Writes the code only when the condition holds and an empty string otherwise, so the out
    /// value is always assigned.
    /// </summary>
    private static bool FailIf(bool condition, string code, out string failure)
    {
        failure = condition ? code : string.Empty;
        return condition;
    }

    /// <summary>
    /// The command's expectedOrderVersion must equal the payment's predecessor version. A missing
    /// property throws KeyNotFoundException and a wrong value kind throws
    /// InvalidOperationException; both are caught by AcquireAsync.
    /// </summary>
    private static bool TryValidateSourcePayload(
        ReadOnlyMemory<byte> canonicalPayloadUtf8,
        HybridEdgePosPaymentAggregateTransitionV1 transition,
        string orderStableSyncId,
        long expectedPredecessorVersion)
    {
        using var document = JsonDocument.Parse(canonicalPayloadUtf8);
        var root = document.RootElement;
        return root.ValueKind == JsonValueKind.Object &&
               Exact(root.GetProperty("orderSyncId").GetString(), orderStableSyncId) &&
               root.GetProperty("expectedOrderVersion").GetInt64() == expectedPredecessorVersion &&
               Exact(root.GetProperty("paymentTypeSyncId").GetString(), transition.Payment.PaymentTypeStableSyncId) &&
               Exact(root.GetProperty("currencyCode").GetString(), transition.CurrencyCode) &&
               root.GetProperty("amount").TryGetDecimal(out var amount) &&
               ToMinorUnits(amount) == transition.Payment.AmountMinor;
    }

    /// <summary>
    /// Exactly one pin of the bundle type is required; Take(2) is enough to tell one match from
    /// duplicates.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 RequireSourcePin(
        HybridEdgeTypedPosCommandV2 command,
        string bundleType)
    {
        var matches = command.BundlePins
            .Where(pin => Exact(pin.BundleType, bundleType))
            .Take(2)
            .ToArray();
        if (matches.Length != 1)
            throw new InvalidDataException("The source payment command exact pin set is incomplete.");
        return matches[0];
    }

    /// <summary>
    /// The copy carries every pin field, including generation, snapshot version and payload digest.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CopyPin(HybridEdgeCommandDispatchBundlePinV2 pin) => new(
        pin.BundleType,
        pin.BusinessId,
        pin.BranchId,
        pin.UserScopeSha256,
        pin.RoleVersion,
        pin.NodeId,
        pin.DeviceId,
        pin.GenerationId,
        pin.SnapshotVersion,
        pin.PayloadSha256);

    /// <summary>
    /// The amount must lie in (0, 1,000,000] with a decimal scale of at most 2, read from bits 16
    /// to 23 of the flags word. For example, 12.5 becomes 1250, while 12.345, and also 12.340
    /// written with three decimals, throw.
    /// </summary>
    private static long ToMinorUnits(decimal value)
    {
        if (value <= 0 || value > 1_000_000m || (decimal.GetBits(value)[3] >> 16 & 0x7f) > 2)
            throw new InvalidDataException("The source payment amount is invalid.");
        var scaled = value * 100m;
        if (scaled != decimal.Truncate(scaled))
            throw new InvalidDataException("The source payment amount is not representable in minor units.");
        return (long)scaled;
    }

    /// <summary>
    /// This comparison is ordinal and case-sensitive, and two nulls compare equal.
    /// </summary>
    private static bool Exact(string? left, string? right) =>
        string.Equals(left, right, StringComparison.Ordinal);

    /// <summary>
    /// Both values are decoded from hex in either letter case and must be 32 bytes each before a
    /// constant-time comparison. Malformed hex, such as odd length or non-hex characters, returns
    /// false rather than throwing.
    /// </summary>
    private static bool FixedSha(string left, string right)
    {
        byte[] leftBytes = [];
        byte[] rightBytes = [];
        try
        {
            leftBytes = Convert.FromHexString(left);
            rightBytes = Convert.FromHexString(right);
            return leftBytes.Length == 32 &&
                   rightBytes.Length == 32 &&
                   CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
        }
        catch (FormatException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(leftBytes);
            CryptographicOperations.ZeroMemory(rightBytes);
        }
    }

    /// <summary>
    /// This is the order snapshot at the requested version together with its projected transition
    /// chain.
    /// </summary>
    private sealed record ReceiptCurrentOrderSource(
        PosOpenOrderSnapshot Order,
        ImmutableArray<ReceiptOperationalTransition> Transitions);

    private sealed record ReceiptOperationalTransition(
        string OperationId,
        string CommandType,
        string CommandSha256,
        string KernelResultSha256,
        long PreviousOrderVersion,
        long ResultingOrderVersion);

    /// <summary>
    /// The Sha256 is null and the bytes are empty when the payment already reached the requested
    /// version.
    /// </summary>
    private sealed record ReceiptOperationalTailArtifacts(
        byte[] CanonicalJsonUtf8,
        string? Sha256);

    /// <summary>
    /// These are the canonical bytes of the prepayment witness and their hex digest, as produced by
    /// CreatePrepaymentWitnessAsync.
    /// </summary>
    private sealed record ReceiptPrepaymentWitnessArtifacts(
        byte[] CanonicalJsonUtf8,
        string? Sha256);
}
