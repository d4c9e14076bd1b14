/*
 * An immutable journal row for one typed command: its identity, aggregate version expectation,
 * lease, token and permission hashes, and transport state. Printing an entry reveals only its
 * sequence and transport state.
 */
using System.Collections.Immutable;

namespace DraviLin.Bridge.Services
{
    internal sealed record HybridEdgeCommandJournalV2Entry(
        long LocalSequence,
        string ReceiptId,
        string OperationId,
        string CommandType,
        int BusinessId,
        long? BranchId,
        string NodeId,
        string DeviceId,
        string UserId,
        string UserScopeSha256,
        int RoleVersion,
        int CommandContractVersion,
        string EngineVersion,
        string AggregateType,
        string AggregateId,
        long ExpectedAggregateVersion,
        string PermissionLeaseId,
        long FencingEpoch,
        string TokenSha256,
        Guid CloudBridgeDeviceId,
        Guid BridgeTokenId,
        Guid ParentPrincipalLeaseId,
        ImmutableArray<string> RequiredUserPermissions,
        string RequiredUserPermissionsSha256,
        string TransportState)
    {
        /// <summary>
        /// Replaces the record's generated ToString, which would list every property, including
        /// token and scope hashes and device identifiers. For LocalSequence 7 the output keeps 7
        /// and the transport state, and shows Identity and Authority as [REDACTED].
        /// </summary>
        public override string ToString()
        {
            return $"{nameof(HybridEdgeCommandJournalV2Entry)} {{ LocalSequence = {LocalSequence}, TransportState = {TransportState}, Identity = [REDACTED], Authority = [REDACTED] }}";
        }
    }
}
