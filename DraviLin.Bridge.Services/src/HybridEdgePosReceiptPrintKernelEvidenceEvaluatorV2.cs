/*
 * Recomputes the kernel evidence for a journaled receipt-print command, so the caller can compare
 * it with what the command claims. EvaluateAsync first checks the command type, engine, aggregate
 * and exact bundle pins. It then dispatches on the contract version: version 1 builds the snapshot
 * from catalog and floor bundles, and version 2 builds it from the floor and payment-policy
 * bundles plus payment-transition JSON carried in the request. Both paths end in EvaluateKernel,
 * which rejects any mismatch of order version, snapshot digest or canonical receipt JSON. The
 * listed parse and mapping failures surface as InvalidDataException, and the working byte buffers
 * are zeroed before the method returns.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter.Printing;
using DraviLin.PosKernel.Printing;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosReceiptPrintKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Returns only the kernel input digest and the deterministic result digest. Cancellation is
    /// checked once, on entry, because every later step runs synchronously.
    /// </summary>
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Each buffer starts as an empty array so the finally block can zero all four, whichever
        // step fails.
        byte[]? canonicalPayload = [];
        // The three payload buffers go into EvaluateV2 by ref, so the arrays it allocates come
        // back here and get zeroed.
        byte[] transitionPayload = [];
        byte[] prepaymentWitnessPayload = [];
        byte[] operationalTailPayload = [];

        try
        {
            RequireCommand(command, exactGenerations);
            canonicalPayload = command.GetCanonicalPayloadJsonUtf8();

            return command.CommandContractVersion switch
            {
                1 => EvaluateV1(command, exactGenerations, canonicalPayload),
                2 => EvaluateV2(
                    command,
                    exactGenerations,
                    canonicalPayload,
                    ref transitionPayload,
                    ref prepaymentWitnessPayload,
                    ref operationalTailPayload),
                _ => throw new InvalidDataException("The receipt print command contract is unsupported.")
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged and is not turned into a data error.
            throw;
        }
        catch (InvalidDataException)
        {
            // Data errors that are already classified are rethrown as they are, so they are not
            // wrapped a second time.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
                or InvalidOperationException
                or JsonException
                or KeyNotFoundException
                or OverflowException
                or PosReceiptPrintSnapshotMappingException)
        {
            // Only the listed exception types from parsing, mapping or the kernel become this
            // wrapped error, with the cause kept as the inner exception. Any other exception type
            // propagates unwrapped.
            throw new InvalidDataException(
                "The receipt print evidence could not be recomputed.",
                exception);
        }
        finally
        {
            // Zeroing in finally is reached only after the kernel has run, because EvaluateKernel
            // returns an already completed ValueTask.
            CryptographicOperations.ZeroMemory(canonicalPayload);
            CryptographicOperations.ZeroMemory(transitionPayload);
            CryptographicOperations.ZeroMemory(prepaymentWitnessPayload);
            CryptographicOperations.ZeroMemory(operationalTailPayload);
        }
    }

    /// <summary>
    /// Contract version 1 builds the snapshot from the pinned catalog and floor bundles and checks
    /// them against the digests in their pins.
    /// </summary>
    private static ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateV1(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        ReadOnlySpan<byte> payload)
    {
        var catalog = generations.Require("pos-catalog-v1");
        var floor = generations.Require("pos-floor-v1");
        // The requested fields are parsed from the canonical command JSON, not from the raw
        // request.
        var requested = HybridEdgePosReceiptPrintRequestedPayloadV1.Parse(payload);
        var snapshot = PosReceiptPrintSnapshotMapperV1.MapCanonicalPayloadsWithTrustedDigests(
            catalog.CanonicalPayloadUtf8,
            catalog.Pin.PayloadSha256,
            floor.CanonicalPayloadUtf8,
            floor.Pin.PayloadSha256,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion,
            command.AggregateId);

        return EvaluateKernel(
            command,
            requested.OrderSyncId,
            requested.ExpectedOrderVersion,
            requested.ReceiptPayloadJson,
            snapshot,
            snapshotVersion: "signed-catalog-floor-v1",
            requested.OrderSnapshotSha256);
    }

    /// <summary>
    /// Contract version 2 builds the snapshot from the floor and payment-policy bundles and from
    /// payment overlays carried inline in the request.
    /// </summary>
    private static ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateV2(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        ReadOnlySpan<byte> payload,
        ref byte[] transitionPayload,
        ref byte[] prepaymentWitnessPayload,
        ref byte[] operationalTailPayload)
    {
        var floor = generations.Require("pos-floor-v3");
        var policy = generations.Require("pos-payment-policy-v1");
        var requested = HybridEdgePosReceiptPrintRequestedPayloadV2.Parse(payload);
        // The transition JSON is always encoded. The witness and tail are encoded only when
        // present; otherwise they stay as empty arrays and are passed to the mapper that way.
        transitionPayload = System.Text.Encoding.UTF8.GetBytes(requested.PaymentTransitionJson);
        if (requested.PrepaymentWitnessJson is not null)
        {
            prepaymentWitnessPayload = System.Text.Encoding.UTF8.GetBytes(requested.PrepaymentWitnessJson);
        }

        if (requested.OperationalTailJson is not null)
        {
            operationalTailPayload = System.Text.Encoding.UTF8.GetBytes(requested.OperationalTailJson);
        }

        // Unlike version 1, this mapper also receives the expected order version.
        var snapshot = PosReceiptPrintSnapshotMapperV1
            .MapCanonicalPaymentTransitionWithTrustedDigestsAndOperationalTail(
                floor.CanonicalPayloadUtf8,
                floor.Pin.PayloadSha256,
                policy.CanonicalPayloadUtf8,
                policy.Pin.PayloadSha256,
                transitionPayload,
                requested.PaymentTransitionSha256,
                prepaymentWitnessPayload,
                requested.PrepaymentWitnessSha256,
                operationalTailPayload,
                requested.OperationalTailSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion,
                command.AggregateId,
                requested.ExpectedOrderVersion);

        return EvaluateKernel(
            command,
            requested.OrderSyncId,
            requested.ExpectedOrderVersion,
            requested.ReceiptPayloadJson,
            snapshot,
            snapshotVersion: "signed-floor-v3-payment-overlay-v1",
            requested.OrderSnapshotSha256);
    }

    /// <summary>
    /// Runs the receipt print kernel against the mapped snapshot and accepts the result only when
    /// it matches the request exactly.
    /// </summary>
    private static ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateKernel(
        HybridEdgeTypedPosCommandV2 command,
        string orderSyncId,
        long expectedOrderVersion,
        string receiptPayloadJson,
        PosReceiptPrintSnapshotV1 snapshot,
        string snapshotVersion,
        string? expectedSnapshotSha256)
    {
        // The && binds tighter than ||. The check fails when the versions differ, or when an
        // expected digest is given and differs. Example: snapshot version 7 with expected version
        // 7 and a null digest passes on the version alone.
        if (snapshot.Version != expectedOrderVersion ||
            expectedSnapshotSha256 is not null &&
            !string.Equals(
                snapshot.SnapshotSha256,
                expectedSnapshotSha256,
                StringComparison.Ordinal))
        {
            throw new InvalidDataException("The exact receipt print snapshot binding is invalid.");
        }

        // The context carries the command's identity fields and the snapshot-version label chosen
        // by the calling path.
        var result = PosReceiptPrintKernelV1.Evaluate(
            CreateContext(command, snapshotVersion),
            new PosReceiptPrintCommandV1(orderSyncId, expectedOrderVersion),
            snapshot);
        // The kernel must accept, reproduce the requested receipt JSON exactly under ordinal
        // comparison, and return both digests.
        if (!result.IsAccepted ||
            !string.Equals(
                result.CanonicalReceiptPayloadJson,
                receiptPayloadJson,
                StringComparison.Ordinal) ||
            result.KernelInputSha256 is null ||
            result.DeterministicResultSha256 is null)
        {
            throw new InvalidDataException("The exact receipt print evidence does not match the command.");
        }

        return ValueTask.FromResult(new HybridEdgeCommandKernelEvidenceV2(
            result.KernelInputSha256,
            result.DeterministicResultSha256));
    }

    /// <summary>
    /// Only the command type, engine version and aggregate accepted here are admitted, and only
    /// contract versions 1 and 2.
    /// </summary>
    private static void RequireCommand(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations)
    {
        if (!string.Equals(command.CommandType, "receipt.print-requested", StringComparison.Ordinal) ||
            !string.Equals(command.EngineVersion, "pos-receipt-print-kernel-v1", StringComparison.Ordinal) ||
            !string.Equals(command.AggregateType, "order", StringComparison.Ordinal))
        {
            throw InvalidContract();
        }

        switch (command.CommandContractVersion)
        {
            case 1:
                RequirePins(command, generations, "pos-catalog-v1", "pos-floor-v1");
                break;
            case 2:
                RequirePins(command, generations, "pos-floor-v3", "pos-payment-policy-v1");
                break;
            default:
                throw InvalidContract();
        }
    }

    /// <summary>
    /// Requires exactly two pins in a fixed order, exactly two generations, and each generation's
    /// pin equal to the command's pin. For version 2, the pins [floor-v3, payment-policy] pass,
    /// while [payment-policy, floor-v3] fail.
    /// </summary>
    private static void RequirePins(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string firstBundleType,
        string secondBundleType)
    {
        if (command.BundlePins.Length != 2 ||
            generations.Generations.Length != 2 ||
            !string.Equals(command.BundlePins[0].BundleType, firstBundleType, StringComparison.Ordinal) ||
            !string.Equals(command.BundlePins[1].BundleType, secondBundleType, StringComparison.Ordinal) ||
            !Equals(generations.Require(firstBundleType).Pin, command.BundlePins[0]) ||
            !Equals(generations.Require(secondBundleType).Pin, command.BundlePins[1]))
        {
            throw InvalidContract();
        }
    }

    private static InvalidDataException InvalidContract() =>
        new("The command is not a registered receipt print contract.");

    /// <summary>
    /// Builds the kernel context with a fixed business policy: currency TRY, default tax 10, prices
    /// exclusive of tax, stock module on, no per-product tax rates, and no branch. Both contract
    /// versions use the same contract-version string; only the snapshot version differs.
    /// </summary>
    private static PosKernelExecutionContext CreateContext(
        HybridEdgeTypedPosCommandV2 command,
        string snapshotVersion) =>
        new(
            command.BusinessId,
            BranchId: null,
            command.NodeId,
            command.DeviceId,
            command.UserId,
            EngineVersion: "pos-receipt-print-kernel-v1",
            ContractVersion: "pos-receipt-print-request-v1",
            SnapshotVersion: snapshotVersion,
            command.OperationId,
            command.IdempotencyKey,
            command.CreatedAtUtc,
            new PosKernelBusinessPolicy(
                true,
                true,
                true,
                true,
                true,
                true,
                CurrencyCode: "TRY",
                DefaultTaxPercentage: 10,
                TaxIncludedInPrices: false,
                StockModuleEnabled: true,
                ProductTaxRates: false),
            command.UserScopeSha256,
            command.RoleVersion);
}
