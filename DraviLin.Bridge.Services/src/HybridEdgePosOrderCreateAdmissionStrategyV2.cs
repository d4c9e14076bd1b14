/*
 * Decides whether an offline order.created schema 2 request can be admitted at the edge and, if
 * so, builds the runtime plan that the intake core commits. The prepared strategy hashes the
 * canonical payload and claims a prepared generation from the store for that hash and identity. It
 * then hands the request to the inner strategy, together with the generation's trusted clock and
 * bundle pins. The inner strategy runs its gates in a fixed order: request shape, operation
 * identity binding, parse, body mapping, release admission, then the runtime service. Only a
 * complete accepted runtime result becomes an Accepted plan with bundle pins and print intents.
 * Gate failures come back as short reason strings, which the intake service maps to its own
 * reasons.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.Printing;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Wraps the inner order-create strategy so that admission happens only against a prepared
/// generation claimed for one context id. The intake service builds one instance per call.
/// </summary>
internal sealed class HybridEdgePosOrderCreatePreparedAdmissionStrategyV2 :
    IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderCreateAdmissionStrategyV2 _inner;
    private readonly HybridEdgePosOrderPreparedGenerationStoreV2 _store;
    /// <summary>
    /// Passed unchanged into every claim request. The constructor rejects null but not an empty
    /// string.
    /// </summary>
    private readonly string _preparedGenerationContextId;

    public HybridEdgePosOrderCreatePreparedAdmissionStrategyV2(
        HybridEdgePosOrderCreateAdmissionStrategyV2 inner,
        HybridEdgePosOrderPreparedGenerationStoreV2 preparedGenerationStore,
        string preparedGenerationContextId)
    {
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _store = preparedGenerationStore ?? throw new ArgumentNullException(nameof(preparedGenerationStore));
        _preparedGenerationContextId = preparedGenerationContextId ??
            throw new ArgumentNullException(nameof(preparedGenerationContextId));
    }

    /// <summary>
    /// Delegated so the wrapper and the inner strategy report the same registry entry.
    /// </summary>
    public HybridEdgePosCommandDescriptorV2 Descriptor => _inner.Descriptor;

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Runs the same support check, parse and mapping as the inner strategy, only to obtain the
        // hash. Any failure here, including an unsupported request shape, is reported as body
        // invalid before the store is touched.
        if (!HybridEdgePosOrderCreateAdmissionStrategyV2
            .TryComputeCanonicalPayloadSha256(request, out string canonicalPayloadSha256))
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                "order_create_body_invalid");
        }

        // CreatedAtUtc cannot be null here: the hash step succeeds only after IsSupportedRequest,
        // which fails on a null CreatedAtUtc.
        HybridEdgePosOrderPreparedGenerationClaimResultV2 claim =
            await _store.TryClaimAsync(
                new HybridEdgePosOrderPreparedGenerationClaimRequestV2(
                    _preparedGenerationContextId,
                    request.OperationId,
                    request.IdempotencyKey,
                    canonicalPayloadSha256,
                    request.CreatedAtUtc!.Value,
                    Descriptor,
                    binding),
                cancellationToken).ConfigureAwait(false);
        // Only Acquired with a generation runs the inner evaluation, with the acquisition
        // request's clock replaced by the generation's TrustedNowUtc and the generation's pins
        // passed in. Missing asks for online handling, Rejected refuses, and any other kind,
        // including Acquired without a generation, asks for online handling as unavailable.
        return claim.Kind switch
        {
            HybridEdgePosOrderPreparedGenerationClaimKindV2.Acquired
                when claim.Generation is not null =>
                    await _inner.EvaluatePreparedAsync(
                        request,
                        binding with
                        {
                            AcquisitionRequest = binding.AcquisitionRequest
                                .WithTrustedRequestUtc(claim.Generation.TrustedNowUtc)
                        },
                        claim.Generation.BundlePins,
                        cancellationToken).ConfigureAwait(false),
            HybridEdgePosOrderPreparedGenerationClaimKindV2.Missing =>
                HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    "order_create_prepared_generation_missing"),
            HybridEdgePosOrderPreparedGenerationClaimKindV2.Rejected =>
                HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                    "order_create_prepared_generation_rejected"),
            _ => HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                "order_create_prepared_generation_unavailable")
        };
    }
}

/// <summary>
/// Evaluates order.created schema 2 requests against the local POS runtime and turns an accepted
/// kernel result into a dispatch plan.
/// </summary>
internal sealed class HybridEdgePosOrderCreateAdmissionStrategyV2 : IHybridEdgePosCommandAdmissionStrategyV2
{
    private readonly HybridEdgePosOrderCreateRuntimeService _runtime;
    private readonly ILogger<HybridEdgePosOrderCreateAdmissionStrategyV2> _logger;

    public HybridEdgePosOrderCreateAdmissionStrategyV2(
        HybridEdgePosOrderCreateRuntimeService runtime,
        ILogger<HybridEdgePosOrderCreateAdmissionStrategyV2>? logger = null)
    {
        _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
        _logger = logger ?? NullLogger<HybridEdgePosOrderCreateAdmissionStrategyV2>.Instance;
        // Resolved once at construction; the prepared wrapper exposes the same value through its
        // Descriptor property.
        Descriptor = HybridEdgePosCommandRegistryV2.Require("order.created", 2, "pos-kernel-v12");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Passes a default (uninitialised) ImmutableArray as the prepared pins. The intake service
        // in this document goes through EvaluatePreparedAsync instead.
        return await EvaluateCoreAsync(
            request,
            binding,
            default,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Entry point for the prepared wrapper. The pins, and the trusted request time it has put into
    /// the binding, come from a claimed prepared generation.
    /// </summary>
    internal async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluatePreparedAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> preparedBundlePins,
        CancellationToken cancellationToken)
    {
        return await EvaluateCoreAsync(
            request,
            binding,
            preparedBundlePins,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs its checks cheapest first, and each failing check returns at once. The runtime service
    /// is reached only when request shape, identity binding, parse, mapping and release admission
    /// all pass.
    /// </summary>
    private async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateCoreAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> preparedBundlePins,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        cancellationToken.ThrowIfCancellationRequested();
        // Repeated here because EvaluateAsync can be called directly, without the prepared
        // wrapper's hash step.
        if (!IsSupportedRequest(request))
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("order_create_unsupported");
        }

        // Fail closed before parsing or bundle/runtime acquisition.
        if (!HybridEdgePosOrderCreateOperationIdentityV1.HasExactBinding(
                binding.BusinessId,
                request.IdempotencyKey,
                request.OperationId))
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("order_create_body_invalid");
        }

        HybridEdgePosOrderCreateCommandParseResult parsed =
            HybridEdgePosOrderCreateCommandParser.Parse(request.Payload, request.OperationId);
        if (!parsed.IsSuccess || parsed.Command is null)
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("order_create_body_invalid");
        }

        HybridEdgePosOrderCreateBodyMapResult mapped =
            HybridEdgePosOrderCreateBodyMapper.Map(parsed.Command);
        if (!mapped.IsSuccess || mapped.Body is null)
        {
            // A campaign mapping failure is classed as unsupported rather than invalid, so it
            // reaches the caller as an unsupported operation.
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                mapped.Reason == "edge_pos_order_campaigns_unsupported"
                    ? "order_create_unsupported"
                    : "order_create_body_invalid");
        }

        // Checks the mapped body against the offline write profile, the contract set hash and the
        // command types bound to this request.
        if (!HybridEdgePosOrderCreateReleasePayloadAdmissionV1.IsOrderBodyAdmitted(
                binding.OfflineWriteProfileId,
                binding.OfflineWriteCommandContractSetSha256,
                binding.OfflineWriteCommandTypes,
                mapped.Body))
        {
            return HybridEdgePosCommandAdmissionEvaluationV2.Rejected("order_create_unsupported");
        }

        // The CreatedAtUtc value is present because IsSupportedRequest passed above.
        HybridEdgePosOrderCreateRuntimeResult runtime = await _runtime.ExecuteAsync(
            new HybridEdgePosOrderCreateRuntimeRequest(
                binding.AcquisitionRequest,
                binding.NodeId,
                binding.UserId,
                request.OperationId,
                request.IdempotencyKey,
                request.CreatedAtUtc!.Value,
                parsed.Command,
                binding.OfflineWriteProfileId,
                binding.OfflineWriteCommandContractSetSha256,
                binding.OfflineWriteCommandTypes,
                preparedBundlePins),
            cancellationToken).ConfigureAwait(false);
        if (!HasCompleteAcceptedResult(runtime, mapped.Body))
        {
            // Logs only presence flags, the runtime reason and the auto-print flag, never payload
            // contents or identifiers.
            _logger.LogWarning(
                "Hybrid Edge order-create runtime result was incomplete. " +
                "RuntimeReason={RuntimeReason}, IsEvaluated={IsEvaluated}, HasKernel={HasKernel}, " +
                "HasBootstrap={HasBootstrap}, HasCatalog={HasCatalog}, HasIdentitySettings={HasIdentitySettings}, " +
                "HasInventory={HasInventory}, HasCustomer={HasCustomer}, CustomerRequired={CustomerRequired}, " +
                "HasFloor={HasFloor}, FloorRequired={FloorRequired}, HasPrintPolicy={HasPrintPolicy}, " +
                "AutoPrintEnabled={AutoPrintEnabled}",
                runtime.Reason,
                runtime.IsEvaluated,
                runtime.KernelResult is not null,
                runtime.BootstrapEvidence is not null,
                runtime.CatalogEvidence is not null,
                runtime.IdentitySettingsEvidence is not null,
                runtime.InventoryEvidence is not null,
                runtime.CustomerEvidence is not null,
                mapped.Body.CustomerStableSyncId is not null,
                runtime.FloorEvidence is not null,
                string.Equals(mapped.Body.OrderType, "DineIn", StringComparison.Ordinal),
                runtime.PrintPolicy is not null,
                runtime.PrintPolicy?.AutoPrintKitchenOrdersEnabled);
            // The kernel's own rejection code is recorded before being collapsed into the two
            // reasons below.
            if (runtime.KernelResult is { Accepted: false } rejected)
            {
                HybridEdgeOperationRefusalCode.Record(rejected.RejectionCode);
            }

            // An explicit kernel refusal becomes Rejected, and menu-variant-product-unsupported
            // keeps a distinct reason. Every other incomplete result becomes RequiresOnline,
            // including an accepted kernel result that lacks evidence, and the print authority
            // reason is singled out.
            return runtime.KernelResult is { Accepted: false } kernelRejected
                ? HybridEdgePosCommandAdmissionEvaluationV2.Rejected(
                    kernelRejected.RejectionCode == "menu-variant-product-unsupported"
                        ? "order_create_menu_variant_product"
                        : "order_create_kernel_rejected")
                : HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    runtime.Reason == "edge_pos_order_create_print_authority_unavailable"
                        ? "order_create_print_authority_unavailable"
                        : "order_create_runtime_unavailable");
        }

        // Re-encode from the same immutable release DTO.
        byte[] acceptedPayload = HybridEdgePosOrderCreatePayloadV2.CreateCanonicalPayload(
            request.OperationId,
            mapped.Body);
        // The null-forgiving accesses on Binding, KernelResult and PrintPolicy rely on
        // HasCompleteAcceptedResult having returned true. The re-encoded payload travels with the
        // kernel's payload and result hashes. Print intents are mandatory because
        // PrintIntentsOptional is false, and the last argument lists the kernel's kitchen line
        // ids.
        return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
            new HybridEdgePosCommandRuntimePlanV2(
                runtime.Binding!.BusinessId,
                runtime.Binding.NodeId,
                runtime.Binding.DeviceId,
                runtime.Binding.UserId,
                runtime.Binding.UserScopeSha256,
                runtime.Binding.RoleVersion,
                request.OperationId,
                0,
                acceptedPayload,
                runtime.KernelResult!.CanonicalPayloadHash,
                runtime.KernelResult.DeterministicResultHash,
                CreatePins(runtime, mapped.Body),
                TransactionalSideEffect: null,
                PrintIntents: CreateAcceptedPrintIntents(
                    runtime.PrintPolicy!,
                    mapped.Body,
                    runtime.KernelResult,
                    request.OperationId,
                    request.CreatedAtUtc.Value),
                PrintIntentsOptional: false,
                ImmutableArray.Create<string>(
                    PosOrderCreateOperationBoundPrintPayloadV1.KitchenLineIds(runtime.KernelResult)
                        .ToArray())));
    }

    /// <summary>
    /// A request qualifies only when all of these hold: entity type order, operation order.created,
    /// schema 2, no branch id, base version "0", a CreatedAtUtc with zero offset, and an entity id
    /// equal to the operation id. A null CreatedAtUtc fails because its lifted offset never equals
    /// TimeSpan.Zero. A time at +02:00 fails even when it names the same instant.
    /// </summary>
    internal static bool IsSupportedRequest(HybridEdgeOperationIntakeRequestV2 request)
    {
        return request.EntityType.Equals("order", StringComparison.Ordinal) &&
            request.OperationType.Equals("order.created", StringComparison.Ordinal) &&
            request.SchemaVersion == 2 &&
            !request.BranchId.HasValue &&
            string.Equals(request.BaseVersion, "0", StringComparison.Ordinal) &&
            request.CreatedAtUtc?.Offset == TimeSpan.Zero &&
            string.Equals(request.EntityId, request.OperationId, StringComparison.Ordinal);
    }

    /// <summary>
    /// Produces the lowercase hex SHA-256 (64 characters) of the canonical payload that the inner
    /// strategy would re-encode; the prepared wrapper uses it to key its claim. It skips the
    /// identity binding and release admission checks, which the inner strategy applies after the
    /// claim. Only the listed exception types become false, and any other exception propagates.
    /// </summary>
    internal static bool TryComputeCanonicalPayloadSha256(
        HybridEdgeOperationIntakeRequestV2 request,
        out string canonicalPayloadSha256)
    {
        // Set up front so that every false return leaves the out value empty.
        canonicalPayloadSha256 = string.Empty;
        if (!IsSupportedRequest(request))
        {
            return false;
        }

        HybridEdgePosOrderCreateCommandParseResult parsed =
            HybridEdgePosOrderCreateCommandParser.Parse(request.Payload, request.OperationId);
        HybridEdgePosOrderCreateBodyMapResult? mapped =
            parsed.IsSuccess && parsed.Command is not null
                ? HybridEdgePosOrderCreateBodyMapper.Map(parsed.Command)
                : null;
        if (mapped is not { IsSuccess: true, Body: { } body })
        {
            return false;
        }

        byte[]? payload = null;
        try
        {
            payload = HybridEdgePosOrderCreatePayloadV2.CreateCanonicalPayload(
                request.OperationId,
                body);
            canonicalPayloadSha256 = Convert.ToHexStringLower(SHA256.HashData(payload));
            return true;
        }
        catch (Exception exception) when (
            exception is ArgumentException or InvalidDataException or InvalidOperationException or
                NotSupportedException or OverflowException)
        {
            canonicalPayloadSha256 = string.Empty;
            return false;
        }
        finally
        {
            // The encoded buffer is zeroed whether hashing succeeded or threw, so only the hex
            // digest leaves the method.
            if (payload is not null)
            {
                CryptographicOperations.ZeroMemory(payload);
            }
        }
    }

    /// <summary>
    /// The evidence set must match the order exactly: customer evidence if and only if the body
    /// names a customer, and floor evidence if and only if the order type is exactly DineIn. For a
    /// takeaway order without a customer, stray customer or floor evidence fails the check just as
    /// missing evidence would. Each hash must be 64 characters long.
    /// </summary>
    private static bool HasCompleteAcceptedResult(
        HybridEdgePosOrderCreateRuntimeResult result,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        bool shapeIsComplete = result.IsEvaluated &&
            result.Binding is not null &&
            result.BootstrapEvidence is not null &&
            result.CatalogEvidence is not null &&
            result.IdentitySettingsEvidence is not null &&
            result.InventoryEvidence is not null &&
            (order.CustomerStableSyncId is null) ==
                (result.CustomerEvidence is null) &&
            string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal) ==
                (result.FloorEvidence is not null);
        HybridEdgePosOrderCreatePrintPolicy? printPolicy = result.PrintPolicy;
        if (!shapeIsComplete || printPolicy is null || printPolicy.SnapshotPayloadSha256 is not { Length: 64 } ||
            result.KernelResult is not
            {
                Accepted: true,
                CanonicalPayloadHash.Length: 64,
                DeterministicResultHash.Length: 64,
                ResultingOrder: not null
            })
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Pins are added in a fixed order: bootstrap, catalog, identity settings and inventory, then
    /// customer and floor when present. Capacity is 4 plus one per optional pin, so a DineIn order
    /// with a customer gets 6 pins and a takeaway order with no customer gets 4.
    /// </summary>
    private static ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> CreatePins(
        HybridEdgePosOrderCreateRuntimeResult result,
        HybridEdgePosOrderCreateBodyV1 order)
    {
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2>.Builder builder =
            ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(
                4 + (order.CustomerStableSyncId is null ? 0 : 1) +
                (string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal) ? 1 : 0));
        builder.Add(CreatePin("pos-bootstrap-v1", result.Binding!, result.BootstrapEvidence!));
        builder.Add(CreatePin("pos-catalog-v1", result.Binding!, result.CatalogEvidence!));
        builder.Add(CreatePin("pos-identity-settings-read-v1", result.Binding!, result.IdentitySettingsEvidence!));
        builder.Add(CreatePin("pos-inventory-order-lifecycle-catalog-v2", result.Binding!, result.InventoryEvidence!));
        if (order.CustomerStableSyncId is not null)
        {
            builder.Add(CreatePin("pos-customer-read-v1", result.Binding!, result.CustomerEvidence!));
        }

        if (string.Equals(order.OrderType, "DineIn", StringComparison.Ordinal))
        {
            builder.Add(CreatePin("pos-floor-v3", result.Binding!, result.FloorEvidence!));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// With auto-print off, the overload returns an empty set. With it on, an order without kitchen
    /// lines also yields none. Otherwise the kernel's side effects get a kitchen ticket keyed to
    /// the order's stable id, formatted with "D". An empty plan then throws InvalidDataException,
    /// which propagates out of EvaluateCoreAsync rather than becoming a reason.
    /// </summary>
    private static ImmutableArray<PosOperationBoundPrintIntentV1> CreateAcceptedPrintIntents(
        HybridEdgePosOrderCreatePrintPolicy printPolicy,
        HybridEdgePosOrderCreateBodyV1 order,
        PosOrderCreateResult result,
        string operationId,
        DateTimeOffset createdAtUtc)
    {
        ArgumentNullException.ThrowIfNull(printPolicy);
        if (!printPolicy.AutoPrintKitchenOrdersEnabled)
        {
            return CreateAcceptedPrintIntents(printPolicy);
        }
        if (!PosOrderCreateOperationBoundPrintPayloadV1.HasKitchenLines(result))
        {
            return ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
        }

        string printPayload = PosOrderCreateOperationBoundPrintPayloadV1.Create(
            order,
            result,
            createdAtUtc);

        ImmutableArray<PosOperationBoundPrintIntentV1> intents = PosOperationBoundPrintIntentPlannerV1
            .FromKernelSideEffects(
                operationId,
                "order.created",
                PosOperationBoundPrintIntentPlannerV1.WithKitchenTicket(
                    result.SideEffectIntents,
                    "kitchen.order-created",
                    result.OrderStableId.Value.ToString("D")),
                printPayload);
        if (intents.IsDefaultOrEmpty)
        {
            throw new InvalidDataException(
                "An automatic kitchen print requires its accepted kernel intent.");
        }

        return intents;
    }

    /// <summary>
    /// Returns the empty set when auto-print is off and throws InvalidDataException when the policy
    /// enables it. Within this file it is reached only after AutoPrintKitchenOrdersEnabled was
    /// found false.
    /// </summary>
    internal static ImmutableArray<PosOperationBoundPrintIntentV1> CreateAcceptedPrintIntents(
        HybridEdgePosOrderCreatePrintPolicy printPolicy)
    {
        ArgumentNullException.ThrowIfNull(printPolicy);
        return printPolicy.AutoPrintKitchenOrdersEnabled
            ? throw new InvalidDataException(
                "The accepted order-create release cannot require physical print authority.")
            : ImmutableArray<PosOperationBoundPrintIntentV1>.Empty;
    }

    /// <summary>
    /// Each pin joins the shared runtime scope (business, branch, user scope, role version, node,
    /// device) with one bundle's generation id, snapshot version and payload hash.
    /// </summary>
    private static HybridEdgeCommandDispatchBundlePinV2 CreatePin(
        string bundleType,
        HybridEdgePosOrderCreateRuntimeBinding binding,
        HybridEdgePosOrderCreateBundleEvidence evidence)
    {
        return new HybridEdgeCommandDispatchBundlePinV2(
            bundleType: bundleType,
            businessId: binding.BusinessId,
            branchId: binding.BranchId,
            userScopeSha256: binding.UserScopeSha256,
            roleVersion: binding.RoleVersion,
            nodeId: binding.NodeId,
            deviceId: binding.DeviceId,
            generationId: evidence.GenerationId,
            snapshotVersion: evidence.SnapshotVersion,
            payloadSha256: evidence.PayloadSha256);
    }
}

/// <summary>
/// Parse outcome that holds either a command with the available reason or no command with the
/// invalid reason. ToString keeps the command out of logs.
/// </summary>
internal sealed class HybridEdgePosOrderCreateCommandParseResult
{
    internal const string AvailableReason = "edge_pos_order_command_available";
    internal const string PayloadInvalidReason = "edge_pos_order_payload_invalid";

    private HybridEdgePosOrderCreateCommandParseResult(
        bool isSuccess,
        string reason,
        PosOrderCreateCommand? command)
    {
        IsSuccess = isSuccess;
        Reason = reason;
        Command = command;
    }

    internal bool IsSuccess { get; }
    internal string Reason { get; }
    internal PosOrderCreateCommand? Command { get; }

    internal static HybridEdgePosOrderCreateCommandParseResult Success(PosOrderCreateCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        return new HybridEdgePosOrderCreateCommandParseResult(true, AvailableReason, command);
    }

    internal static HybridEdgePosOrderCreateCommandParseResult Invalid()
    {
        return new HybridEdgePosOrderCreateCommandParseResult(false, PayloadInvalidReason, null);
    }

    public override string ToString()
    {
        return $"{nameof(HybridEdgePosOrderCreateCommandParseResult)} {{ " +
            $"IsSuccess = {IsSuccess}, Reason = {Reason}, " +
            "Command = [PROTECTED] }";
    }
}
