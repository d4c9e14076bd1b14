using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Security;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Polly;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2,
    IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Per-aggregate ordering fence holding the last operation accepted for one aggregate, its
    /// local journal sequence and the aggregate version it expected. Each StoredBinding carries its
    /// own ExpectedAggregateVersion and PredecessorOperationId, so a new command can be checked
    /// against this fence before it is journaled. The three fields describe the same operation and
    /// should be replaced together; updating only one would leave the fence pointing at two
    /// different commands.
    /// </summary>
    private sealed partial record AggregateFence(string LatestOperationId, long LatestLocalSequence, long LatestExpectedAggregateVersion);

    /// <summary>
    /// The remote-presence evidence a fence may carry for its latest operation. The fence table
    /// keeps none of it, so a fence read from SQLite leaves all four unset and any check that
    /// needs them fails closed.
    /// </summary>
    private sealed partial record AggregateFence
    {
        internal string OperationId => LatestOperationId;
        internal long? RemotePresenceAuthorityEpoch { get; init; }
        internal string? RemotePresenceAuthorityDigest { get; init; }
        internal string? RemotePresenceBranchDeviceLeaseId { get; init; }
        internal string? RemotePresenceBranchLeaseProofSha256 { get; init; }
    }

    /// <summary>
    /// The predecessor a stored row was journaled behind. Sequence and version are filled by
    /// ReadRequiredDispatchBindingAsync from the predecessor's own row; null when it has none.
    /// </summary>
    private sealed partial record StoredBinding
    {
        internal string? RequiredPredecessorOperationId => PredecessorOperationId;
        internal long? RequiredPredecessorLocalSequence { get; init; }
        internal long? RequiredPredecessorExpectedAggregateVersion { get; init; }
    }
}
