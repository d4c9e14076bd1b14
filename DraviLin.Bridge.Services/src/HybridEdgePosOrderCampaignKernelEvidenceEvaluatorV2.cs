/*
 * Recomputes kernel evidence for an offline order campaign apply or reverse command from the exact
 * bundle generations that command pinned. Every public and internal entry point funnels into
 * EvaluateExactCoreAsync. A call either runs standalone or inside a caller's SQLite connection and
 * transaction, which must be supplied together. The core checks the command against the registry
 * and checks the four pinned generations and their capture window. It then binds the JSON payload
 * to the aggregate, maps the bootstrap, catalog, floor and discount ledger snapshots, and runs
 * either the v1 kernel on the pinned floor order or a v2 or v3 kernel on state from the current
 * state resolver. Listed parsing and mapping failures are rethrown as InvalidDataException, and
 * the payload buffer is zeroed on exit.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2 :
    IHybridEdgeCommandJournalV2KernelEvidenceEvaluator,
    IHybridEdgeCommandJournalV2TransactionalKernelEvidenceEvaluator
{
    /// <summary>
    /// May be null. It is combined with the lease binding's parent branch authority in
    /// AppliesSignedWindowEvidence to decide whether RequireCaptureWindow also enforces each
    /// generation's stale-until bound.
    /// </summary>
    private HybridEdgeSimpleTrustPolicy _simpleTrust;
    /// <summary>
    /// Used only by the v2 and v3 engine paths. The v1 path returns before any resolver call.
    /// </summary>
    private readonly HybridEdgePosOrderCampaignCurrentStateResolverV2 _currentStateResolver;
    public HybridEdgePosOrderCampaignKernelEvidenceEvaluatorV2(
        HybridEdgePosOrderCampaignCurrentStateResolverV2 currentStateResolver,
        HybridEdgeSimpleTrustPolicy simpleTrust = null)
    {
        _simpleTrust = simpleTrust;
        _currentStateResolver = currentStateResolver ?? throw new ArgumentNullException(nameof(currentStateResolver));
    }

    /// <summary>
    /// Non-transactional interface entry. It discards the resulting order snapshot and returns only
    /// the two digests.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).KernelEvidence;
    }

    /// <summary>
    /// Used when the caller also needs the resulting order. The null connection and transaction
    /// make the core choose the resolver overloads that take no connection.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderCampaignExactEvaluationV2> EvaluateExactAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return EvaluateExactCoreAsync(
            connection: null,
            transaction: null,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    /// <summary>
    /// Transactional variant. Both arguments are required here, whereas the core also accepts both
    /// being null.
    /// </summary>
    internal ValueTask<HybridEdgePosOrderCampaignExactEvaluationV2> EvaluateExactAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(transaction);
        return EvaluateExactCoreAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken);
    }

    /// <summary>
    /// Transactional interface entry. Like the other EvaluateAsync, it keeps only the evidence
    /// digests.
    /// </summary>
    public async ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        return (await EvaluateExactAsync(
            connection,
            transaction,
            command,
            exactGenerations,
            offlineLeaseBinding,
            cancellationToken).ConfigureAwait(false)).KernelEvidence;
    }

    /// <summary>
    /// Validation failures surface as InvalidDataException. Cancellation propagates unchanged, and
    /// the listed library and mapper exceptions are wrapped with the original as the inner
    /// exception.
    /// </summary>
    private async ValueTask<HybridEdgePosOrderCampaignExactEvaluationV2> EvaluateExactCoreAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        // The connection and transaction must be both null or both set, and the transaction must
        // belong to that connection. This lets the later transaction! assertions hold and keeps
        // resolver reads inside the caller's transaction.
        if ((connection is null) != (transaction is null) ||
            (connection is not null && !ReferenceEquals(transaction.Connection, connection)))
        {
            throw Invalid("The campaign evidence transaction is invalid.");
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Starts as an empty array so the finally block can zero it even when a check throws
        // before the payload is read.
        byte[] payload = Array.Empty<byte>();
        try
        {
            // The v1 engine evaluates only against the pinned floor order and ledger entry. It
            // never uses the genesis omission or the resolver.
            var historical = IsHistoricalEngine(command.EngineVersion);
            RequireRegisteredCommand(command);
            // Pins must appear in a fixed order: bootstrap at 0, catalog at 1, floor at 2 and
            // ledger at 3. Each lookup also rechecks that there are exactly four pins and four
            // generations.
            var bootstrap = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var catalog = RequireGeneration(command, exactGenerations, "pos-catalog-v1", 1);
            var floor = RequireGeneration(command, exactGenerations, "pos-floor-v1", 2);
            var ledger = RequireGeneration(
                command,
                exactGenerations,
                "pos-discount-ledger-v1",
                3);
            // Every generation must have been issued no later than the command's creation time.
            // The stale-until bound applies only when signed windows are not treated as evidence.
            RequireCaptureWindow(
                command,
                HybridEdgeSimpleTrustPolicy.AppliesSignedWindowEvidence(
                    _simpleTrust,
                    offlineLeaseBinding.ParentBranchAuthority),
                bootstrap,
                catalog,
                floor,
                ledger);
            // Assigned to the outer variable so the finally block clears these bytes once parsing
            // and evaluation finish.
            payload = command.GetCanonicalPayloadJsonUtf8();
            using var document = JsonDocument.Parse(payload);
            // Parsing must succeed, and the wire command's order id and expected version must
            // match the envelope's aggregate id (ordinal) and expected aggregate version.
            // Otherwise the payload could describe a different order than the journal entry.
            if (!HybridEdgePosOrderCampaignCommandV1.TryParse(
                command.CommandType,
                document.RootElement,
                out var wireCommand) ||
                wireCommand is null ||
                !string.Equals(
                    command.AggregateId,
                    wireCommand.OrderStableSyncId,
                    StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != wireCommand.ExpectedOrderVersion)
            {
                throw Invalid("The campaign payload binding is invalid.");
            }

            // Mapped against the pin's payload digest and the command's business, user scope and
            // role version, so a generation issued for another scope fails here.
            var bootstrapSnapshot = PosBootstrapKernelSnapshotMapper
                .MapCanonicalPayloadWithTrustedDigest(
                    bootstrap.CanonicalPayloadUtf8,
                    bootstrap.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion);
            // Business owners pass without further checks. Anyone else needs CanTakePayments, the
            // same permission RequireRegisteredCommand demands in the descriptor fields.
            if (!bootstrapSnapshot.IsBusinessOwner &&
                !bootstrapSnapshot.GrantedPermissions.Contains(
                    "CanTakePayments",
                    StringComparer.Ordinal))
                throw Invalid("The campaign permission is unavailable.");
            var catalogSnapshot = PosCatalogSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                catalog.CanonicalPayloadUtf8,
                catalog.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            // True only when the floor's order details section is Available with data and lists no
            // matching open order. An unavailable section does not count as omission, so the order
            // mapper still runs on it.
            var floorOmitsOrder = FloorOmitsOrder(
                floor.CanonicalPayloadUtf8,
                command,
                wireCommand.OrderStableSyncId);
            PosOpenOrderSnapshot? order = floorOmitsOrder ? null :
                PosFloorOpenOrderSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                    floor.CanonicalPayloadUtf8,
                    floor.Pin.PayloadSha256,
                    command.BusinessId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    wireCommand.OrderStableSyncId);
            // Take(2) stops after a second match, which is enough to tell zero, one or duplicate
            // ledger entries for this aggregate apart.
            var discountOrders = PosDiscountLedgerPayloadV1Validator
                .ParseAndValidate(
                    ledger.CanonicalPayloadUtf8,
                    command.BusinessId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    ledger.IssuedAtUtc)
                .Orders.Where(candidate =>
                    string.Equals(
                        candidate.OrderStableSyncId,
                        command.AggregateId,
                        StringComparison.Ordinal))
                .Take(2).ToArray();
            // The genesis case is non-historical with at most one ledger entry, where the floor or
            // the ledger lacks the order. Example: floor has the order and the ledger has none, so
            // it is true; both have it, so it is false and the normal path runs; two ledger
            // entries make it false and the next check throws.
            var genesisLedgerOmission = !historical &&
                discountOrders.Length <= 1 &&
                (order is null || discountOrders.Length is 0);
            // Outside the genesis case, both a floor order and exactly one ledger entry are
            // required. A v1 command whose floor omits the order fails here.
            if ((order is null && !genesisLedgerOmission) ||
                (discountOrders.Length != 1 && !genesisLedgerOmission))
                throw Invalid("The campaign ledger order is unavailable.");

            // In the genesis case, any single ledger entry is ignored. The resolver's local
            // genesis path supplies the starting state instead.
            var priorLedger = genesisLedgerOmission
                ? null
                : HybridEdgePosOrderCampaignRuntimeMapperV2.MapLedger(discountOrders[0]);
            cancellationToken.ThrowIfCancellationRequested();
            // RequireRegisteredCommand already limited the command type to two values, so anything
            // other than the applied type maps to Reverse.
            var kernelCommand = new PosOrderCampaignCommand(
                command.CommandType == "order.campaign-applied" ? "Apply" : "Reverse",
                wireCommand.OrderStableSyncId,
                wireCommand.ExpectedOrderVersion,
                wireCommand.CampaignStableSyncId,
                wireCommand.CampaignSourceOperationId,
                wireCommand.Reason);
            if (historical)
            {
                // The historical path requires the pinned floor order's version to equal the
                // expected version, since no local state is consulted to catch up.
                if (order is null || priorLedger is null ||
                    order.Version != wireCommand.ExpectedOrderVersion)
                    throw Invalid("The campaign floor version is stale.");
                var historicalResult = PosOrderCampaignKernel.Execute(
                    kernelCommand,
                    order,
                    catalogSnapshot,
                    priorLedger,
                    command.CreatedAtUtc);
                // The result must be accepted with hex digests and must move the version from the
                // expected value to exactly one higher.
                RequireAcceptedExactResult(
                    historicalResult,
                    wireCommand.ExpectedOrderVersion);
                var historicalEvidence = new HybridEdgeCommandKernelEvidenceV2(
                    historicalResult.KernelInputSha256,
                    historicalResult.ResultSha256);
                var historicalOrder = HybridEdgePosOrderCampaignRuntimeMapperV2
                    .CreateResultingOrder(
                        order,
                        priorLedger,
                        historicalResult);
                return new HybridEdgePosOrderCampaignExactEvaluationV2(
                    historicalEvidence,
                    historicalOrder);
            }
            // Chooses one of four resolver calls: genesis or existing state, each with or without
            // the caller's transaction. The null-forgiving operators rely on the earlier checks: a
            // transaction exists whenever a connection does, and the order and prior ledger exist
            // outside the genesis case.
            var currentState = genesisLedgerOmission
                ? connection is null
                    ? await _currentStateResolver.ResolveLocalGenesisAsync(
                        command.BusinessId,
                        command.NodeId,
                        wireCommand.OrderStableSyncId,
                        wireCommand.ExpectedOrderVersion,
                        cancellationToken).ConfigureAwait(false)
                    : await _currentStateResolver.ResolveLocalGenesisAsync(
                        connection,
                        transaction!,
                        command.BusinessId,
                        command.NodeId,
                        wireCommand.OrderStableSyncId,
                        wireCommand.ExpectedOrderVersion,
                        cancellationToken).ConfigureAwait(false)
                : connection is null
                    ? await _currentStateResolver.ResolveAsync(
                        command.BusinessId,
                        command.NodeId,
                        wireCommand,
                        order!,
                        priorLedger!,
                        cancellationToken).ConfigureAwait(false)
                    : await _currentStateResolver.ResolveAsync(
                        connection,
                        transaction!,
                        command.BusinessId,
                        command.NodeId,
                        wireCommand,
                        order!,
                        priorLedger!,
                        cancellationToken).ConfigureAwait(false);
            // The v1 engine returned earlier and only three engines are registered, so any non-v2
            // engine here is v3. That engine runs the tax kernel with the bootstrap policy's
            // default tax percentage and its prices-include-tax flag.
            var result = command.EngineVersion ==
                    "pos-order-campaign-kernel-v2"
                ? PosOrderCampaignStatusKernelV2.Execute(
                    kernelCommand,
                    currentState.Order,
                    catalogSnapshot,
                    currentState.Ledger,
                    command.CreatedAtUtc)
                : PosOrderCampaignTaxKernelV3.Execute(
                    kernelCommand,
                    currentState.Order,
                    catalogSnapshot,
                    currentState.Ledger,
                    command.CreatedAtUtc,
                    bootstrapSnapshot.Policy.DefaultTaxPercentage,
                    bootstrapSnapshot.Policy.TaxIncludedInPrices);
            // Uses the V2 result overload, which reads the previous and resulting versions from
            // FinancialResult.
            RequireAcceptedExactResult(
                result,
                wireCommand.ExpectedOrderVersion);
            var evidence = new HybridEdgeCommandKernelEvidenceV2(
                result.KernelInputSha256,
                result.ResultSha256);
            // Built from the resolved current order and ledger, not from the pinned floor order,
            // so the snapshot reflects the state the kernel actually ran on.
            var resultingOrder = HybridEdgePosOrderCampaignRuntimeMapperV2
                .CreateResultingOrder(
                    currentState.Order,
                    currentState.Ledger,
                    result);
            return new HybridEdgePosOrderCampaignExactEvaluationV2(
                evidence,
                resultingOrder);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown as is and is never converted into an evidence failure.
            throw;
        }
        catch (InvalidDataException)
        {
            // Failures raised by Invalid and by downstream validators keep their own specific
            // messages.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is InvalidOperationException ||
            exception is JsonException ||
            exception is KeyNotFoundException ||
            exception is NotSupportedException ||
            exception is OverflowException ||
            exception is PosBootstrapKernelSnapshotMappingException ||
            exception is PosCatalogSnapshotMappingException ||
            exception is PosFloorOpenOrderSnapshotMappingException)
        {
            // Gives callers one failure type for evidence that cannot be recomputed, and keeps the
            // original exception as the inner exception.
            throw new InvalidDataException(
                "The campaign evidence could not be recomputed from its exact generations.",
                exception);
        }
        finally
        {
            // Runs on success and on every failure path. If the failure came before the payload
            // was read, it clears the empty array.
            CryptographicOperations.ZeroMemory(payload);
        }
    }

    /// <summary>
    /// First matches literal command type, contract version, engine, aggregate type, capability and
    /// permission values. It then requires the registry descriptor to be the very instance the
    /// command carries. Offline admission must be enabled for v3 and disabled for v1 and v2; for
    /// example, a v2 descriptor with admission enabled throws.
    /// </summary>
    internal static void RequireRegisteredCommand(HybridEdgeTypedPosCommandV2 command)
    {
        if (command.CommandType is not
                (
                    "order.campaign-applied" or
                    "order.campaign-reversed") ||
            command.CommandContractVersion != 1 ||
            command.EngineVersion is not
                (
                    "pos-order-campaign-kernel-v1" or
                    "pos-order-campaign-kernel-v2" or
                    "pos-order-campaign-kernel-v3") ||
            !string.Equals(
                command.AggregateType,
                "order",
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredCapability,
                "order-campaign-offline",
                StringComparison.Ordinal) ||
            !string.Equals(
                command.RequiredPermission,
                "CanTakePayments",
                StringComparison.Ordinal))
        {
            throw Invalid("The campaign command is not registered.");
        }

        var descriptor = HybridEdgePosCommandRegistryV2.Require(
            command.CommandType,
            command.CommandContractVersion,
            command.EngineVersion);
        // Reference equality, so an equal but separately built descriptor is rejected.
        if (!ReferenceEquals(descriptor, command.Descriptor))
        {
            throw Invalid("The campaign descriptor is not canonical.");
        }
        var expectedAdmissionEnabled = string.Equals(
            command.EngineVersion,
            "pos-order-campaign-kernel-v3",
            StringComparison.Ordinal);
        if (descriptor.OfflineAdmissionEnabled != expectedAdmissionEnabled)
        {
            throw Invalid("The campaign descriptor admission state is invalid.");
        }
    }

    /// <summary>
    /// Validates the floor payload against business, user scope and role version without taking the
    /// pin digest. The digest-checked mapper runs afterwards only when this returns false.
    /// </summary>
    private static bool FloorOmitsOrder(
        ReadOnlyMemory<byte> canonicalPayload,
        HybridEdgeTypedPosCommandV2 command,
        string orderStableSyncId)
    {
        var floor = PosFloorPayloadV1Validator.ParseAndValidate(
            canonicalPayload,
            command.BusinessId,
            command.UserScopeSha256,
            command.RoleVersion);
        // Returns false when the section is not Available or carries no data.
        return floor.OrderDetails.State == PosBundleSectionStateV1.Available &&
            floor.OrderDetails.Data is { } details &&
            !details.OpenOrders.Any(order => string.Equals(
                order.SyncId,
                orderStableSyncId,
                StringComparison.Ordinal));
    }

    private static bool IsHistoricalEngine(string engineVersion)
    {
        return string.Equals(
            engineVersion,
            "pos-order-campaign-kernel-v1",
            StringComparison.Ordinal);
    }

    /// <summary>
    /// For the v1 result. Example: an expected version of 7 requires a previous version of 7 and a
    /// resulting version of 8. At long.MaxValue the checked addition throws OverflowException,
    /// which the core rethrows as InvalidDataException.
    /// </summary>
    private static void RequireAcceptedExactResult(
        PosOrderCampaignResult result,
        long expectedOrderVersion)
    {
        if (result.Disposition != PosOrderCampaignDisposition.Accepted ||
            !IsSha256(result.KernelInputSha256) ||
            !IsSha256(result.ResultSha256) ||
            result.PreviousOrderVersion != expectedOrderVersion ||
            result.ResultingOrderVersion != checked(expectedOrderVersion + 1))
        {
            throw Invalid("The campaign kernel did not produce accepted exact evidence.");
        }
    }

    private static void RequireAcceptedExactResult(
        PosOrderCampaignResultV2 result,
        long expectedOrderVersion)
    {
        var financial = result.FinancialResult;
        if (result.Disposition != PosOrderCampaignDisposition.Accepted ||
            !IsSha256(result.KernelInputSha256) ||
            !IsSha256(result.ResultSha256) ||
            financial.PreviousOrderVersion != expectedOrderVersion ||
            financial.ResultingOrderVersion != checked(expectedOrderVersion + 1))
        {
            throw Invalid("The campaign kernel did not produce accepted exact evidence.");
        }
    }

    /// <summary>
    /// Looks the generation up by bundle type, then requires its pin to equal the command's pin at
    /// the same index and its envelope signature to be verified.
    /// </summary>
    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        if (command.BundlePins.Length != 4 ||
            generations.Generations.Length != 4 ||
            !string.Equals(
                command.BundlePins[index].BundleType,
                bundleType,
                StringComparison.Ordinal))
        {
            throw Invalid("The campaign bundle pin set is invalid.");
        }
        var generation = generations.Require(bundleType);
        if (!Equals(generation.Pin, command.BundlePins[index]) ||
            !generation.IsEnvelopeSignatureVerified)
        {
            throw Invalid("The campaign generation does not match its pin.");
        }
        return generation;
    }

    /// <summary>
    /// The issued-at bound is inclusive: creation exactly at IssuedAtUtc passes. The stale bound is
    /// exclusive: creation exactly at StaleUntilUtc fails. The thrown exception receives the whole
    /// generation set.
    /// </summary>
    private static void RequireCaptureWindow(
        HybridEdgeTypedPosCommandV2 command,
        bool signedWindowsAreEvidence,
        params HybridEdgeCommandJournalV2ExactGeneration[] generations)
    {
        foreach (var generation in generations)
        {
            if (command.CreatedAtUtc < generation.IssuedAtUtc ||
                (!signedWindowsAreEvidence &&
                 command.CreatedAtUtc >= generation.StaleUntilUtc))
            {
                throw HybridEdgeArtifactTemporalException.Create(
                    command.CreatedAtUtc,
                    generation,
                    generations);
            }
        }
    }

    /// <summary>
    /// Accepts exactly 64 lowercase hexadecimal characters, so uppercase digits or null fail the
    /// check.
    /// </summary>
    private static bool IsSha256(string? value)
        => value is { Length: 64 } && value.All(static character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid(string message)
        => new(message);
}
