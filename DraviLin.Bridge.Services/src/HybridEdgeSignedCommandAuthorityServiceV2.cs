/*
 * Holds three pieces of the bridge's offline capability lease handling: a check that a stored
 * lease still fits a command descriptor, the result record a cloud lease request returns, and the
 * client contract for asking the cloud for leases. The guard checks a lease's scope, capability,
 * permission, command type and versions, then its user permission list and that list's digest. The
 * record's factory methods fix a reason code for each outcome kind. The client interface has two
 * required members for the order item add path. Its other members have default bodies, and most of
 * those refuse any other command.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Win32.SafeHandles;
namespace DraviLin.Bridge.Services
{
    /// <summary>
    /// Stateless; the check depends only on the lease and descriptor it is given.
    /// </summary>
    internal static class HybridEdgeOfflineCapabilityLeaseBindingGuardsV2
    {
        /// <summary>
        /// Leaving requiredUserPermissions as default is a distinct case from passing an empty
        /// array, and that flag is handed on to RequireExact.
        /// </summary>
        internal static bool MatchesDescriptorAndUserPermissions(
            HybridEdgeOfflineCapabilityLeaseStateV2 lease,
            HybridEdgePosCommandDescriptorV2 descriptor,
            ImmutableArray<string> requiredUserPermissions = default)
        {
            // These checks sit outside the try, so a null lease or descriptor throws to the caller
            // instead of returning false.
            ArgumentNullException.ThrowIfNull(lease);
            ArgumentNullException.ThrowIfNull(descriptor);
            try
            {
                // The resolved permission list is the value both the lease's list and its stored
                // digest are compared against below.
                var permissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
                    descriptor,
                    requiredUserPermissions,
                    requiredUserPermissions.IsDefault);
                // Every field uses ordinal comparison, so strings that differ only in case or
                // culture do not match.
                return string.Equals(lease.ScopeKey, descriptor.OfflineLeaseScopeKey, StringComparison.Ordinal) &&
                    string.Equals(lease.Capability, descriptor.RequiredCapability, StringComparison.Ordinal) &&
                    string.Equals(lease.Permission, descriptor.RequiredLeasePermission, StringComparison.Ordinal) &&
                    string.Equals(lease.CommandType, descriptor.CommandType, StringComparison.Ordinal) &&
                    lease.CommandContractVersion == descriptor.CommandContractVersion &&
                    string.Equals(lease.EngineVersion, descriptor.EngineVersion, StringComparison.Ordinal) &&
                    !lease.RequiredUserPermissions.IsDefault &&
                    lease.RequiredUserPermissions.SequenceEqual(permissions, StringComparer.Ordinal) &&
                    HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                        lease.RequiredUserPermissionsSha256,
                        HybridEdgeRequiredUserPermissionsV2.ComputeSha256(permissions));
            }
            catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
            {
                // Argument and data-format failures from resolving or hashing permissions count as
                // a mismatch. Other exception types still escape.
                return false;
            }
        }
    }

    /// <summary>
    /// Response is non-null only for Issued results. The artifact and snapshot are set only when
    /// Issued is given them.
    /// </summary>
    internal sealed record HybridEdgeOfflineCapabilityLeaseCloudResultV2(
        HybridEdgeOfflineCapabilityLeaseCloudResultKind Kind,
        string Reason,
        HybridEdgeOfflineCapabilityLeaseResponseV2? Response,
        EdgeBundleEnvelopeV1? ExactArtifact = null,
        EdgeBundleEnvelopeV1? CashShiftLifecycleSnapshot = null)
    {
        /// <summary>
        /// Header name as a constant; no code in this record reads it.
        /// </summary>
        internal const string RefusalHeaderName = "X-Hybrid-Edge-Lease-Refusal";

        /// <summary>
        /// RetryAfter, RefusalCode and Unauthenticated are set by none of the factories. Callers
        /// must add them with an initializer or a with-expression.
        /// </summary>
        internal TimeSpan? RetryAfter { get; init; }

        internal string? RefusalCode { get; init; }

        internal bool Unauthenticated { get; init; }

        /// <summary>
        /// A null response throws here, so an Issued result never lacks a response.
        /// </summary>
        internal static HybridEdgeOfflineCapabilityLeaseCloudResultV2 Issued(
            HybridEdgeOfflineCapabilityLeaseResponseV2 response,
            EdgeBundleEnvelopeV1? exactArtifact = null,
            EdgeBundleEnvelopeV1? cashShiftLifecycleSnapshot = null) => new(
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Issued,
            "offline_capability_cloud_v2_lease_issued",
            response ?? throw new ArgumentNullException(nameof(response)),
            exactArtifact,
            cashShiftLifecycleSnapshot);

        /// <summary>
        /// The caller supplies the reason here, unlike the AuthorizationDenied and RateLimited
        /// factories, which use fixed codes.
        /// </summary>
        internal static HybridEdgeOfflineCapabilityLeaseCloudResultV2 Rejected(string reason) => new(
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Rejected,
            reason,
            null);

        internal static HybridEdgeOfflineCapabilityLeaseCloudResultV2 AuthorizationDenied() => new(
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.AuthorizationDenied,
            "offline_capability_cloud_v2_authorization_denied",
            null);

        internal static HybridEdgeOfflineCapabilityLeaseCloudResultV2 RateLimited() => new(
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.RateLimited,
            "offline_capability_cloud_v2_rate_limited",
            null);

        internal static HybridEdgeOfflineCapabilityLeaseCloudResultV2 Unavailable(string reason) => new(
            HybridEdgeOfflineCapabilityLeaseCloudResultKind.Unavailable,
            reason,
            null);

        /// <summary>
        /// Overrides the record's generated ToString, which would print every property. Only Kind
        /// and Reason are shown, and the response, artifacts and init-only properties are left out.
        /// </summary>
        public override string ToString() =>
            $"{nameof(HybridEdgeOfflineCapabilityLeaseCloudResultV2)} {{ " +
            $"Kind = {Kind}, Reason = {Reason}, Response = [REDACTED] }}";
    }

    /// <summary>
    /// Implementers must supply Prepare(authority) and RequestOrderItemAddLeaseAsync. The other
    /// members have default bodies, which callers reach only through the interface type unless a
    /// class overrides them.
    /// </summary>
    internal interface IHybridEdgeOfflineCapabilityLeaseCloudClientV2
    {
        HybridEdgeOfflineCapabilityLeaseCloudPreparation Prepare(
            HybridEdgeOfflineCapabilityLeaseCloudAuthority authority);

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestOrderItemAddLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            CancellationToken cancellationToken);

        HybridEdgeOfflineCapabilityLeaseCloudPreparation Prepare(
            HybridEdgeOfflineCapabilityLeaseCloudAuthority authority,
            HybridEdgePosCommandDescriptorV2 descriptor)
        {
            // A null descriptor yields a null CommandType through the null-conditional access and
            // is rejected as unsupported rather than throwing.
            if (!string.Equals(
                descriptor?.CommandType,
                "order.item-added",
                StringComparison.Ordinal))
            {
                return HybridEdgeOfflineCapabilityLeaseCloudPreparation.Rejected(
                    "offline_capability_cloud_v2_command_unsupported");
            }

            // For "order.item-added" the descriptor is not used further; preparation falls through
            // to the single-argument overload.
            return Prepare(authority);
        }

        /// <summary>
        /// By default this and the lease requests below return an already-completed Rejected result
        /// without using the authority or the cancellation token.
        /// </summary>
        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestOrderItemQuantityLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            HybridEdgeOrderItemQuantityLeaseDirectionV2 direction,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                "offline_capability_cloud_v2_command_unsupported"));
        }

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestInventoryOrderLifecycleLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            string action,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                "offline_capability_cloud_v2_command_unsupported"));
        }

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestLowStockAcknowledgementLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            string action,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                "offline_capability_cloud_v2_command_unsupported"));
        }

        /// <summary>
        /// This default refuses courier preparation outright, with no descriptor or command-type
        /// check.
        /// </summary>
        HybridEdgeOfflineCapabilityLeaseCloudPreparation PrepareDeliveryCourier(
            HybridEdgeOfflineCapabilityLeaseCloudAuthority authority)
        {
            return HybridEdgeOfflineCapabilityLeaseCloudPreparation.Rejected(
                "offline_capability_cloud_v2_command_unsupported");
        }

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestDeliveryCourierLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                "offline_capability_cloud_v2_command_unsupported"));
        }

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestOrderTableLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            HybridEdgeOfflineCapabilityLeaseOrderTableRequestV2 request,
            CancellationToken cancellationToken)
        {
            return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                "offline_capability_cloud_v2_command_unsupported"));
        }

        Task<HybridEdgeOfflineCapabilityLeaseCloudResultV2> RequestLeaseAsync(
            HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority authority,
            HybridEdgePosCommandDescriptorV2 descriptor,
            CancellationToken cancellationToken)
        {
            // Same command-type gate as the descriptor overload of Prepare. Only
            // "order.item-added" is sent on by default.
            if (!string.Equals(
                descriptor?.CommandType,
                "order.item-added",
                StringComparison.Ordinal))
            {
                return Task.FromResult(HybridEdgeOfflineCapabilityLeaseCloudResultV2.Rejected(
                    "offline_capability_cloud_v2_command_unsupported"));
            }

            // The descriptor is dropped here. The add-item request receives only the prepared
            // authority and the token.
            return RequestOrderItemAddLeaseAsync(authority, cancellationToken);
        }
    }
}
