using System;
using System.Collections.Generic;
#pragma warning disable GPOS0055, GPOS0060, GPOS0061, GPOS0062, GPOS0063, GPOS0064, GPOS0065

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    private sealed partial record HybridEdgeCommandStatusRealtimePayloadV2
    {
        public int Version { get => afyy; init => afyy = value; }
        public string ReceiptId { get => afyz; init => afyz = value; }
        public string TransportState { get => afza; init => afza = value; }
        public string UpdatedAtUtc { get => afzb; init => afzb = value; }
        public string CommandType { get => afzc; init => afzc = value; }
        public string AggregateType { get => afzd; init => afzd = value; }
        public string AggregateId { get => afze; init => afze = value; }
        public HybridEdgeCommandStatusRealtimeRootBinding RootBinding { get => afzf; init => afzf = value; }

        private int afyy;
        private string afyz = string.Empty;
        private string afza = string.Empty;
        private string afzb = string.Empty;
        private string afzc = string.Empty;
        private string afzd = string.Empty;
        private string afze = string.Empty;
        private HybridEdgeCommandStatusRealtimeRootBinding afzf = null!;
    }
    private sealed record HybridEdgeCommandStatusRealtimeRootBinding(
        string StreamName,
        string EntityType,
        string EntityId);
    private sealed record LocalNodeRealtimePreparedEvent(
        LocalNodeRealtimeEvent Event,
        object? CommandStatusPayload = null);
    /// <summary>
    /// The requested stream names are kept beside the authorized ones, so a connection can ask for
    /// more streams than it is allowed to receive.
    /// </summary>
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
        /// Starts at -1 so a newly built context never counts as validated against any mutation
        /// revision until a check stores a real one.
        /// </summary>
        internal long ValidatedMutationRevision { get; set; } = -1;
        internal long ValidatedAtTimestamp { get; set; }
    }
    /// <summary>
    /// Marks that the lease, streams or permissions behind a live connection no longer match what
    /// was authorized, rather than an ordinary publishing failure.
    /// </summary>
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
