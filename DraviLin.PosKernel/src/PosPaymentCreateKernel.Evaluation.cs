/*
 * Two public entry points feed EvaluateBusiness: Evaluate, for a trusted transport profile plus a
 * signed snapshot, and EvaluateLocalCurrent, for facts read from the local current state. Each
 * runs its own structural and authority checks before mapping its input onto a
 * PaymentBusinessEvaluation. The hash helpers serialize anonymous objects with System.Text.Json
 * and take DeterministicPayloadV1's Sha256Hex. The property set and order of each anonymous object
 * therefore define its digest, and adding, renaming or reordering a member changes every hash
 * produced.
 */
using DraviLin.Determinism;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.PosKernel;

public static partial class PosPaymentCreateKernel
{
    public const decimal MaximumPaymentAmount = 1000000m;
    public static readonly TimeSpan MaximumCashFenceLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumAuthorizationLeaseLifetime = TimeSpan.FromHours(24);
    public const string RequiredUserPermission = "CanTakePayments";
    public const string RequiredEngineVersion = "pos-payment-create-kernel-v2";
    public const string RequiredContractVersion = "payment-created-v1";
    public const string RequiredSnapshotVersion = "payment-create-snapshot-v1";
    /// <summary>
    /// Status sets use ordinal, case-sensitive matching. "PartiallyPaid" is open, while
    /// "PartiallyRefunded" is terminal unless EvaluateBusiness routes it as a remainder payment.
    /// </summary>
    private static readonly HashSet<string> AcceptedOpenStatuses = new(StringComparer.Ordinal)
    {
        "New", "Pending", "Processing", "InProgress", "Ready", "Delivered", "PartiallyPaid"
    };
    private static readonly HashSet<string> TerminalStatuses = new(StringComparer.Ordinal)
    {
        "Completed", "Cancelled", "Refunded", "PartiallyRefunded", "Merged", "Paid"
    };
    private static readonly HashSet<string> AcceptedItemStatuses = new(StringComparer.Ordinal)
    {
        "Pending", "Paid", "Preparing", "Ready", "Served", "Cancelled"
    };
    private static readonly HashSet<string> AcceptedPreparationStatuses = new(StringComparer.Ordinal)
    {
        "Pending", "ReadyForDelivery", "Delivered"
    };
    /// <summary>
    /// Used only by the local-current hashes. A default ImmutableArray cannot be enumerated, so the
    /// converter writes it as JSON null instead.
    /// </summary>
    private static readonly JsonSerializerOptions LocalCurrentHashJsonOptions = new()
    {
        Converters = { new DefaultImmutableArrayAsNullConverterFactory() }
    };

    /// <summary>
    /// Structural input is checked before hashing because both hash helpers read the input. That
    /// early failure therefore carries no hashes, while later failures carry both.
    /// </summary>
    public static PosPaymentCreateResult EvaluateLocalCurrent(PosPaymentCreateLocalCurrentInput input)
    {
        if (!HasLocalCurrentStructuralInput(input))
            return NonAccepted(
                PosPaymentCreateDisposition.Rejected,
                "invalid-local-current-input",
                "Local payment facts are incomplete.",
                null,
                null,
                null,
                null);

        var context = input.Context;
        var command = input.Command;
        var commandSha256 = ComputeLocalCurrentCommandSha256(input);
        var preStateSha256 = ComputeLocalCurrentPreStateSha256(input);
        if (!HasValidLocalCurrentInput(input))
            return NonAcceptedCore(
                PosPaymentCreateDisposition.Rejected,
                "invalid-local-current-input",
                "Local payment actor, revision or current facts are invalid.",
                commandSha256,
                preStateSha256,
                command,
                input.Order);

        // Local facts are mapped here: snapshot-only cash fence and lease fields are null, and
        // IsLocalCurrent is true. The pre-state hash is computed from local facts rather than a
        // signed digest.
        return EvaluateBusiness(new PaymentBusinessEvaluation(
            context,
            command,
            input.Order,
            input.PaymentType,
            input.OrderRevenueCenterStableSyncId,
            input.CustomerStableSyncId,
            input.HasCustomerOrOpenAccountLedgerHistory,
            input.IsCourierCollection,
            input.HasUnsupportedPaymentHistory || input.PaymentFacts.Any(payment =>
                !Enum.TryParse<PosPaymentCollectionMode>(payment.CollectionMode, false, out var collectionMode) ||
                collectionMode != PosPaymentCollectionMode.ManualExternalRecord),
            input.RequiresReceiptSideEffect,
            null,
            null,
            input.CashState,
            null,
            input.CommandKind == PosPaymentCreateLocalCurrentCommandKind.CourierCollection
                ? null
                : input.CommandKind == PosPaymentCreateLocalCurrentCommandKind.Cash,
            true,
            input.HasQualifiedItemReturnCollection,
            HasOnlyPaymentReversalHistory(input),
            HasOnlyPaymentRefundHistory(input),
            commandSha256,
            preStateSha256,
            input.CommandKind == PosPaymentCreateLocalCurrentCommandKind.CourierCollection));
    }

    /// <summary>
    /// The checks before ComputeCommandSha256 return results with no hashes. After it, every result
    /// carries the command hash.
    /// </summary>
    public static PosPaymentCreateResult Evaluate(
        PosPaymentCreateTransportProfile transportProfile,
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot)
    {
        if (!PosPaymentCreateTransportProfile.IsTrusted(transportProfile))
            return NonAccepted(PosPaymentCreateDisposition.Rejected, "invalid-transport-profile",
                "A trusted registered payment transport profile is required.", null, null, null, null);
        if (!HasStructuralInput(context, command, snapshot))
            return NonAccepted(PosPaymentCreateDisposition.Rejected, "invalid-input", "Payment kernel input is incomplete.",
                null, null, null, null);
        if (!HasValidContext(context))
            return NonAccepted(PosPaymentCreateDisposition.Rejected, "invalid-context", "Payment execution context is invalid.",
                null, null, null, null);
        if (!HasPreHashBounds(context, command, snapshot))
            return NonAccepted(PosPaymentCreateDisposition.Rejected, "invalid-input", "Payment kernel input exceeds its bounded contract.",
                null, null, null, null);
        // Hashed only after HasPreHashBounds, so serialization never runs on input over its
        // bounds.
        var commandSha256 = ComputeCommandSha256(context, command, snapshot, transportProfile);

        // Any non-null branch scope defers online.
        if (context.BranchId != null)
            return RequiresOnline("branch-scope-online-only", "Offline payment V1 reserves branch scope as null.",
                commandSha256, command, snapshot);
        if (!HasValidStableIdentities(command, snapshot))
            return Reject("invalid-stable-id", "Payment inputs require canonical non-empty UUID-D identities.",
                commandSha256, command, snapshot);
        if (!HasValidSnapshotPins(snapshot))
            return Reject("invalid-snapshot-pin", "Every signed normalized snapshot requires a lowercase SHA-256 pin.",
                commandSha256, command, snapshot);
        if (!HasExactBundlePins(transportProfile, snapshot))
            return Reject("bundle-pin-profile-mismatch", "Bundle pins do not exactly match the trusted transport profile.",
                commandSha256, command, snapshot);
        if (!HasValidBundlePinScope(context, snapshot))
            return Reject("bundle-pin-scope-mismatch", "Bundle pins do not match the command authority scope.",
                commandSha256, command, snapshot);
        if (!HasBundlePinContentBinding(transportProfile, snapshot))
            return Reject("bundle-pin-content-mismatch", "Bundle pins do not match normalized snapshot content.",
                commandSha256, command, snapshot);
        if (!HasValidAuthorizationFencingEpochBounds(command, snapshot))
            return RequiresOnline("authorization-fencing-epoch-out-of-range",
                "Authorization fencing epochs must be positive and below the reserved maximum sentinel.",
                commandSha256, command, snapshot);
        if (!HasValidAuthorizationLease(context, command, snapshot, transportProfile))
            return RequiresOnline("authorization-lease-invalid",
                "Offline payment requires an exact active payment capability lease.",
                commandSha256, command, snapshot);
        // Payment identity must be the exact operation id, which ties each payment to one
        // operation.
        if (!string.Equals(command.PaymentStableSyncId, context.OperationId, StringComparison.Ordinal))
            return Reject("payment-operation-identity-mismatch",
                "Payment identity must be the exact operation identity.", commandSha256, command, snapshot);
        // The snapshot digest is verified after the pin and lease checks, so those earlier codes
        // take priority.
        if (!HasValidNormalizedSnapshotHash(snapshot))
            return Reject("invalid-snapshot-pin", "The normalized snapshot content does not match its digest.",
                commandSha256, command, snapshot);

        // For the snapshot path, LocalCashState is null and payment-reversal history is false. The
        // signed snapshot digest serves as the pre-state hash, and IsCourierLedgerCollection keeps
        // its default of false.
        return EvaluateBusiness(new PaymentBusinessEvaluation(
            context,
            command,
            snapshot.Order,
            snapshot.PaymentType,
            snapshot.OrderRevenueCenterStableSyncId,
            snapshot.CustomerStableSyncId,
            snapshot.HasCustomerOrOpenAccountLedgerHistory,
            snapshot.IsCourierCollection,
            snapshot.HasUnsupportedPaymentHistory,
            snapshot.RequiresReceiptSideEffect,
            snapshot.CashState,
            snapshot.OpenCashRegisterFence,
            null,
            snapshot.AuthorizationLease,
            transportProfile.RequiresCashFence,
            false,
            snapshot.HasQualifiedItemReturnCollection,
            false,
            snapshot.HasOnlyPaymentRefundHistory,
            commandSha256,
            snapshot.SnapshotSha256));
    }

    /// <summary>
    /// HasQualifiedItemReturnCollection is added to the hashed shape only when true, so snapshots
    /// without that flag keep the shorter shape. Default serializer options are used here, not
    /// LocalCurrentHashJsonOptions.
    /// </summary>
    public static string ComputeNormalizedSnapshotSha256(PosPaymentCreateSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var normalized = snapshot.HasQualifiedItemReturnCollection
            ? (object)new
            {
                snapshot.BundlePins,
                snapshot.Order,
                snapshot.PaymentType,
                snapshot.AuthorizationLease,
                snapshot.AuthorizationCloudBridgeDeviceId,
                snapshot.AuthorizationBridgeTokenId,
                snapshot.AuthorizationParentPrincipalLeaseId,
                snapshot.EnvelopePermissionLeaseId,
                snapshot.EnvelopeAuthorizationFencingEpoch,
                snapshot.OrderRevenueCenterStableSyncId,
                snapshot.CustomerStableSyncId,
                snapshot.HasCustomerOrOpenAccountLedgerHistory,
                snapshot.IsCourierCollection,
                snapshot.HasUnsupportedPaymentHistory,
                snapshot.RequiresReceiptSideEffect,
                snapshot.CashState,
                snapshot.OpenCashRegisterFence,
                snapshot.HasQualifiedItemReturnCollection
            }
            : new
            {
                snapshot.BundlePins,
                snapshot.Order,
                snapshot.PaymentType,
                snapshot.AuthorizationLease,
                snapshot.AuthorizationCloudBridgeDeviceId,
                snapshot.AuthorizationBridgeTokenId,
                snapshot.AuthorizationParentPrincipalLeaseId,
                snapshot.EnvelopePermissionLeaseId,
                snapshot.EnvelopeAuthorizationFencingEpoch,
                snapshot.OrderRevenueCenterStableSyncId,
                snapshot.CustomerStableSyncId,
                snapshot.HasCustomerOrOpenAccountLedgerHistory,
                snapshot.IsCourierCollection,
                snapshot.HasUnsupportedPaymentHistory,
                snapshot.RequiresReceiptSideEffect,
                snapshot.CashState,
                snapshot.OpenCashRegisterFence
            };
        // When HasOnlyPaymentRefundHistory is true, the shape becomes { normalized: {...},
        // HasOnlyPaymentRefundHistory: true }; otherwise the bare shape is hashed.
        return DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(
                snapshot.HasOnlyPaymentRefundHistory
                    ? new { normalized, snapshot.HasOnlyPaymentRefundHistory }
                    : normalized))
            .Sha256Hex;
    }

    /// <summary>
    /// Covers the whole local input, including command kind, actor and both revisions, so any
    /// change to the request changes this digest.
    /// </summary>
    public static string ComputeLocalCurrentCommandSha256(PosPaymentCreateLocalCurrentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(
                new
                {
                    input.CommandKind,
                    input.Context,
                    input.Command,
                    input.Actor,
                    input.ExpectedCurrentRevision,
                    input.CurrentRevision,
                    input.Order,
                    input.PaymentType,
                    input.ItemFacts,
                    input.PaymentFacts,
                    input.RefundFacts,
                    input.OrderRevenueCenterStableSyncId,
                    input.CustomerStableSyncId,
                    input.HasCustomerOrOpenAccountLedgerHistory,
                    input.IsCourierCollection,
                    input.HasUnsupportedPaymentHistory,
                    input.RequiresReceiptSideEffect,
                    input.CashState,
                    input.HasQualifiedItemReturnCollection
                },
                LocalCurrentHashJsonOptions))
            .Sha256Hex;
    }

    /// <summary>
    /// Leaves out command kind, context, command, actor and expected revision, so different
    /// commands against the same current facts share this digest.
    /// </summary>
    public static string ComputeLocalCurrentPreStateSha256(PosPaymentCreateLocalCurrentInput input)
    {
        ArgumentNullException.ThrowIfNull(input);
        return DeterministicPayloadV1
            .Create(JsonSerializer.Serialize(
                new
                {
                    input.CurrentRevision,
                    input.Order,
                    input.PaymentType,
                    input.ItemFacts,
                    input.PaymentFacts,
                    input.RefundFacts,
                    input.OrderRevenueCenterStableSyncId,
                    input.CustomerStableSyncId,
                    input.HasCustomerOrOpenAccountLedgerHistory,
                    input.IsCourierCollection,
                    input.HasUnsupportedPaymentHistory,
                    input.RequiresReceiptSideEffect,
                    input.CashState,
                    input.HasQualifiedItemReturnCollection
                },
                LocalCurrentHashJsonOptions))
            .Sha256Hex;
    }

    /// <summary>
    /// CreatedAtUtc is formatted through DeterministicUtcTimestampV1 instead of the default
    /// DateTime serialization. The profile contributes a fixed subset of its members, while command
    /// and snapshot are serialized whole.
    /// </summary>
    private static string ComputeCommandSha256(
        PosKernelExecutionContext context,
        PosPaymentCreateCommand command,
        PosPaymentCreateSnapshot snapshot,
        PosPaymentCreateTransportProfile profile) => DeterministicPayloadV1
        .Create(JsonSerializer.Serialize(new
        {
            context.BusinessId,
            context.BranchId,
            context.NodeId,
            context.DeviceId,
            context.UserId,
            context.EngineVersion,
            context.ContractVersion,
            context.SnapshotVersion,
            context.OperationId,
            context.IdempotencyKey,
            CreatedAtUtc = DeterministicUtcTimestampV1.Format(context.CreatedAtUtc),
            context.Policy,
            Profile = new
            {
                profile.CommandType,
                profile.CommandContractVersion,
                profile.EngineVersion,
                profile.Capability,
                profile.RequiredUserPermission,
                profile.ScopeKey,
                profile.LeasePermission,
                profile.RequiredBundleTypes,
                profile.RequiresCashFence
            },
            command,
            snapshot
        })).Sha256Hex;

    /// <summary>
    /// Covers the order's business fields and items but not SnapshotHash, so a stored digest never
    /// feeds into itself.
    /// </summary>
    public static string ComputeNormalizedOrderSha256(PosOpenOrderSnapshot order)
    {
        ArgumentNullException.ThrowIfNull(order);
        return DeterministicPayloadV1.Create(JsonSerializer.Serialize(new
        {
            order.OrderStableSyncId,
            order.Version,
            order.TableStableSyncId,
            order.OrderType,
            order.Status,
            order.CurrencyCode,
            order.TotalAmount,
            order.DiscountAmount,
            order.TaxAmount,
            order.FinalAmount,
            order.AmountPaid,
            order.AmountDue,
            order.ChangeAmount,
            order.IsPrePaid,
            order.DeliveryStatus,
            order.IsDeliveryWorkflowBypassed,
            order.HasPaymentHistory,
            order.HasRefundHistory,
            order.HasCampaignHistory,
            order.Items,
            order.IsActuallyDelivered
        })).Sha256Hex;
    }

    /// <summary>
    /// The disposition is hashed by enum name, so renaming an enum member changes every result
    /// hash.
    /// </summary>
    private static string ComputeResultSha256(
        string commandSha256,
        string preStateSha256,
        PosPaymentCreateDisposition disposition,
        string? rejectionCode,
        PosOpenOrderSnapshot? resultingOrder,
        ImmutableArray<PosPaymentPersistIntent> payments,
        ImmutableArray<PosPaymentCreatedEventIntent> paymentCreatedEvents,
        ImmutableArray<PosCashMovementIntent> cashMovements,
        ImmutableArray<PosSideEffectIntent> sideEffects) => DeterministicPayloadV1
        .Create(JsonSerializer.Serialize(new
        {
            commandSha256,
            preStateSha256,
            Disposition = disposition.ToString(),
            rejectionCode,
            resultingOrder,
            payments,
            paymentCreatedEvents,
            cashMovements,
            sideEffects
        })).Sha256Hex;

    private sealed class DefaultImmutableArrayAsNullConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Matches every closed ImmutableArray&lt;T&gt;, so nested arrays inside hashed objects are
        /// covered too.
        /// </summary>
        public override bool CanConvert(Type typeToConvert)
        {
            return typeToConvert.IsGenericType &&
                   typeToConvert.GetGenericTypeDefinition() == typeof(ImmutableArray<>);
        }

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options)
        {
            // Builds the element-specific converter through reflection from the single generic
            // argument.
            var elementType = typeToConvert.GetGenericArguments()[0];
            return (JsonConverter)Activator.CreateInstance(
                typeof(DefaultImmutableArrayAsNullConverter<>).MakeGenericType(elementType))!;
        }
    }

    private sealed class DefaultImmutableArrayAsNullConverter<T> : JsonConverter<ImmutableArray<T>>
    {
        public override ImmutableArray<T> Read(
            ref Utf8JsonReader reader,
            Type typeToConvert,
            JsonSerializerOptions options)
        {
            // These options are used only for serialization; reading is not supported.
            throw new NotSupportedException();
        }

        public override void Write(
            Utf8JsonWriter writer,
            ImmutableArray<T> value,
            JsonSerializerOptions options)
        {
            // A default array is written as null, while an empty array is still written as [].
            if (value.IsDefault)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (var item in value)
                JsonSerializer.Serialize(writer, item, options);
            writer.WriteEndArray();
        }
    }
}
