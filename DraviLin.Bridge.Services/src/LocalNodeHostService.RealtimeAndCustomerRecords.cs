/*
 * Declares data types only, with no logic. A command-status realtime payload has init-only
 * properties over private fields, and those fields default strings to empty; the payload points to
 * a root binding of stream, entity type and entity id. A prepared event pairs a realtime event
 * with an optional payload. A publication context holds an access token, an authorized lease, a
 * configuration and stream and permission sets, plus validation state that can be changed after
 * creation. Customer search and contact-page value types each carry an IsValid flag beside their
 * values.
 */
using System;
using System.Collections.Generic;
#pragma warning disable GPOS0055, GPOS0060, GPOS0061, GPOS0062, GPOS0063, GPOS0064, GPOS0065

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private sealed partial record HybridEdgeCommandStatusRealtimePayloadV2
    {
        /// <summary>
        /// Init accessors let values be set only in an object initializer or a with expression.
        /// </summary>
        public int Version { get => _version; init => _version = value; }
        public string ReceiptId { get => _receiptId; init => _receiptId = value; }
        public string TransportState { get => _transportState; init => _transportState = value; }
        public string UpdatedAtUtc { get => _updatedAtUtc; init => _updatedAtUtc = value; }
        public string CommandType { get => _commandType; init => _commandType = value; }
        public string AggregateType { get => _aggregateType; init => _aggregateType = value; }
        public string AggregateId { get => _aggregateId; init => _aggregateId = value; }
        public HybridEdgeCommandStatusRealtimeRootBinding RootBinding { get => _rootBinding; init => _rootBinding = value; }

        private int _version;
        private string _receiptId = string.Empty;
        private string _transportState = string.Empty;
        private string _updatedAtUtc = string.Empty;
        private string _commandType = string.Empty;
        private string _aggregateType = string.Empty;
        private string _aggregateId = string.Empty;
        /// <summary>
        /// Because of null!, a payload built without RootBinding reads null here despite the
        /// non-nullable type.
        /// </summary>
        private HybridEdgeCommandStatusRealtimeRootBinding _rootBinding = null!;
    }
    private sealed record HybridEdgeCommandStatusRealtimeRootBinding(
        string StreamName,
        string EntityType,
        string EntityId);
    private sealed record LocalNodeRealtimePreparedEvent(
        LocalNodeRealtimeEvent Event,
        object? CommandStatusPayload = null);
    private sealed record LocalNodeRealtimePublicationContext(
        string AccessToken,
        LocalNodeDeviceLeaseValidationResult AuthorizedLease,
        LocalNodeRealtimeConfigurationBinding AuthorizedConfiguration,
        IReadOnlySet<string> RequestedStreamNames,
        IReadOnlySet<string> AuthorizedStreamNames,
        IReadOnlySet<string> AuthorizedPermissionNames,
        string AuthorizedPermissionStamp)
    {
        /// <summary>
        /// Starting at -1 keeps it apart from any non-negative revision until one is recorded.
        /// </summary>
        internal long ValidatedMutationRevision { get; set; } = -1;
        internal long ValidatedAtTimestamp { get; set; }
    }
    private sealed class LocalNodeRealtimeAuthorizationChangedException : Exception;
    private readonly record struct CustomerSearchQuery(
        bool IsValid,
        string? Value)
    {
    }

    internal readonly partial record struct CustomerContactPage(
        bool IsValid,
        bool IsRequested,
        int Page,
        int PageSize,
        bool IncludeActive,
        bool IncludePassive);
}
