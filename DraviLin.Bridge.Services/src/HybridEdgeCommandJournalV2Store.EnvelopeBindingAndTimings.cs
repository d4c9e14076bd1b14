/*
 * Checks that a typed POS command and its operational envelope describe the same operation, and
 * holds static timing limits, conflict codes, property names and small record types for the
 * store's partial class. The check runs in two stages. First it compares header fields one by one.
 * Then it serializes the envelope payload, canonicalizes it, and hands both byte forms to a
 * binding helper. Payload buffers are zeroed whether the check passes or throws. The static lock
 * and queue are shared by every instance of the store in the process.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using Microsoft.Data.Sqlite;
using Serilog;
using DraviLin.PosKernel;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.Models;
#pragma warning disable CS0612, CS0618
#pragma warning disable CA2252

namespace DraviLin.Bridge.Services
{
    internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
    {
        /// <summary>
        /// Append-request overload: it rejects a null request, then passes the request's command
        /// and envelope to the overload below.
        /// </summary>
        private static void ValidateOperationalEnvelopeBinding(
            HybridEdgeCommandJournalV2AppendRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);
            ValidateOperationalEnvelopeBinding(
                request.Command,
                request.OperationalEnvelope);
        }

        private static void ValidateOperationalEnvelopeBinding(
            HybridEdgeTypedPosCommandV2 command,
            HybridEdgeOperationalCommandEnvelope envelope)
        {
            ArgumentNullException.ThrowIfNull(command);
            ArgumentNullException.ThrowIfNull(envelope);
            // Any header mismatch rejects the command. This covers contract version other than 1,
            // command type, contract and schema versions, engine, operation, idempotency key,
            // aggregate, the six actor fields, creation time, dependency shape, or an authority
            // other than mode "BridgeOperational" with writer "Bridge". The expected aggregate
            // version alone may differ, but only if one of the eight domain-specific current-state
            // bindings returns true. For example, a command expecting version 5 with an envelope
            // carrying 7 passes only through such a binding.
            if (envelope.ContractVersion != 1
                || envelope.CommandType != command.CommandType
                || envelope.CommandContractVersion != command.CommandContractVersion
                || envelope.PayloadSchemaVersion
                    != command.Descriptor.PayloadSchemaVersion
                || envelope.EngineVersion != command.EngineVersion
                || envelope.OperationId != command.OperationId
                || envelope.IdempotencyKey != command.IdempotencyKey
                || envelope.AggregateType != command.AggregateType
                || envelope.AggregateId != command.AggregateId
                || (envelope.ExpectedAggregateVersion != command.ExpectedAggregateVersion
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactCashMovementCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactInventoryCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactKitchenCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactDeliveryCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactProductSoldOutCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactOrderItemMoveCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactOrderGuestCountCurrentStateBinding(
                        command,
                        envelope)
                    && !HybridEdgeOperationalCommandPayloadBindingV1.HasExactOrderItemFireCurrentStateBinding(
                        command,
                        envelope))
                || envelope.Actor.BusinessId != command.BusinessId
                || envelope.Actor.BranchId != command.BranchId
                || envelope.Actor.NodeId != command.NodeId
                || envelope.Actor.DeviceId != command.DeviceId
                || envelope.Actor.UserId != command.UserId
                || envelope.Actor.RoleVersion != command.RoleVersion
                || envelope.CreatedAtUtc != command.CreatedAtUtc
                || !HasAllowedOperationalDependencyShape(command, envelope)
                || envelope.Authority.Mode != "BridgeOperational"
                || envelope.Authority.Writer != "Bridge")
            {
                // Thrown before any payload bytes are produced, so the finally block below has
                // nothing to clear in this case.
                throw new ArgumentException(
                    "The typed command does not match its canonical operational envelope.",
                    nameof(envelope));
            }
            // The buffers start as empty arrays so the finally block can zero them safely even if
            // serialization or canonicalization throws before every buffer is assigned.
            var nonCanonicalPayloadBytes = Array.Empty<byte>();
            var canonicalPayloadBytes = Array.Empty<byte>();
            var commandPayloadBytes = Array.Empty<byte>();
            try
            {
                // The envelope payload is serialized with default options and then canonicalized.
                // The comparison therefore uses CanonicalJsonV1 output rather than the
                // serializer's own byte layout.
                nonCanonicalPayloadBytes = JsonSerializer.SerializeToUtf8Bytes(envelope.Payload);
                canonicalPayloadBytes = CanonicalJsonV1.CanonicalizeToUtf8(nonCanonicalPayloadBytes);
                commandPayloadBytes = command.GetCanonicalPayloadJsonUtf8();
                // Payload equality is decided by the binding helper, which receives the command,
                // the envelope and both canonical byte forms.
                if (!HybridEdgeOperationalCommandPayloadBindingV1.Matches(
                        command,
                        envelope,
                        canonicalPayloadBytes,
                        commandPayloadBytes))
                {
                    throw new ArgumentException(
                        "The command payload does not match its canonical operational envelope.",
                        nameof(envelope));
                }
            }
            finally
            {
                // Runs on both success and failure, so no payload bytes stay in these arrays after
                // the method returns.
                CryptographicOperations.ZeroMemory(nonCanonicalPayloadBytes);
                CryptographicOperations.ZeroMemory(canonicalPayloadBytes);
                CryptographicOperations.ZeroMemory(commandPayloadBytes);
            }
        }

        /// <summary>
        /// Lock object for the static queue of order keys. Because both are static, every store
        /// instance in the process shares them.
        /// </summary>
        private static readonly object RebasedOrdersGate = new();
        private static readonly Queue<LocalCurrentOrderKey> RebasedOrders = new();
        /// <summary>
        /// Thirty seconds.
        /// </summary>
        internal static readonly TimeSpan ClaimLifetime = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Resend threshold of ten minutes. The park threshold and the parked retry interval that
        /// follow are both thirty minutes.
        /// </summary>
        internal static readonly TimeSpan SimpleTrustResendAfter = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan SimpleTrustParkAfter = TimeSpan.FromMinutes(30);
        internal static readonly TimeSpan SimpleTrustParkedRetryInterval = TimeSpan.FromMinutes(30);
        private static readonly JsonSerializerOptions CustomerCanonicalBaselineJson =
            new(JsonSerializerDefaults.Web);

        /// <summary>
        /// Thirty minutes, and the quarantine window on the next line is seventy-two hours.
        /// </summary>
        internal static readonly TimeSpan SlowPaymentRebaseInterval = TimeSpan.FromMinutes(30);
        internal static readonly TimeSpan MoneyRequeueQuarantineWindow = TimeSpan.FromHours(72);
        /// <summary>
        /// Four fixed payment conflict codes, reused below to build a SQL list.
        /// </summary>
        internal static readonly ImmutableArray<string> OnCloudMoneyConflictCodes =
            ImmutableArray.Create(
                "pos_payment_domain_replay_without_receipt",
                "pos_payment_source_operation_binding_conflict",
                "pos_payment_cloud_replay_conflict",
                "pos_payment_cloud_replay_result_invalid");

        /// <summary>
        /// Built once from the codes above into a parenthesized, quoted, comma-separated list, for
        /// example "('pos_payment_domain_replay_without_receipt',
        /// 'pos_payment_source_operation_binding_conflict', ...)". The codes are inserted as-is
        /// without escaping, which works for these literals because none contains a quote.
        /// </summary>
        internal static readonly string OnCloudMoneyConflictCodesSql =
            "(" + string.Join(
                ", ",
                OnCloudMoneyConflictCodes.Select(code => $"'{code}'")) + ")";

        /// <summary>
        /// The ten top-level property names, using the default string comparer, so lookups are
        /// ordinal and case-sensitive.
        /// </summary>
        private static readonly HashSet<string> LocalCurrentPaymentRootProperties = new()
        {
            "operationId",
            "branchId",
            "entityType",
            "entityId",
            "operationType",
            "baseVersion",
            "payload",
            "idempotencyKey",
            "schemaVersion",
            "createdAtUtc"
        };

        /// <summary>
        /// Seven days.
        /// </summary>
        private static readonly TimeSpan SyncOutcomeRetention = TimeSpan.FromDays(7);
        /// <summary>
        /// Web defaults, which give camelCase names and case-insensitive property matching when
        /// reading.
        /// </summary>
        internal static readonly JsonSerializerOptions SyncOutcomeJsonOptions = new(JsonSerializerDefaults.Web);

        /// <summary>
        /// The manifest module's version id, formatted as 32 hex digits without hyphens. A rebuilt
        /// assembly yields a different value.
        /// </summary>
        private static readonly string TechnicalRecoveryBuildIdentity =
            typeof(HybridEdgeCommandJournalV2Store).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        /// <summary>
        /// One hour, and the technical recovery bound on the next line is seven days.
        /// </summary>
        private static readonly TimeSpan TechnicalRecoveryRetryInterval = TimeSpan.FromHours(1);
        internal static readonly TimeSpan TechnicalRecoveryBound = TimeSpan.FromDays(7);

        /// <summary>
        /// Positional record, so two markers are equal when all seven fields are equal.
        /// </summary>
        internal sealed record CloudResultMarker(
            int BusinessId,
            string NodeId,
            string AggregateType,
            string AggregateId,
            string OperationId,
            string CommandType,
            string RecordedAtUtc);

        private sealed record CustomerCreatePrerequisiteBinding(
            string OperationId,
            string ReceiptId,
            string ResultSha256);

        /// <summary>
        /// Pairs a prerequisite binding with its expected aggregate version, cloud receipt id and
        /// transport state.
        /// </summary>
        private sealed record CustomerCreatePrerequisiteCandidate(
            CustomerCreatePrerequisiteBinding Binding,
            long ExpectedAggregateVersion,
            string CloudReceiptId,
            string TransportState);

        private sealed record CustomerCreatePrerequisiteResolution(
            ImmutableArray<CustomerCreatePrerequisiteBinding> Required,
            ImmutableArray<CustomerCreatePrerequisiteBinding> Optional)
        {
            /// <summary>
            /// IsDefaultOrEmpty treats a default, uninitialized array the same as an empty one. A
            /// resolution built with default arrays therefore counts as empty instead of throwing
            /// when checked.
            /// </summary>
            internal bool IsEmpty => Required.IsDefaultOrEmpty && Optional.IsDefaultOrEmpty;
        }
    }
}
