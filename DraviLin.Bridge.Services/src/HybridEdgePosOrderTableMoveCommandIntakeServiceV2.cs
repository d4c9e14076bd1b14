/*
 * Admits an offline table-move command for an order by passing it through a fixed chain of gates
 * and then delegating to a shared intake core. It checks configuration and the strategy
 * descriptor, confirms the entity and operation type, and strictly parses the body before calling
 * the core with the authenticated lease and the strategy. The core's admission kind is then turned
 * into a table-move result with its own reason codes. Accepted results carry the receipt id, local
 * sequence and result digest. Rejections keep the core's AfterResponse. The static adapter turns
 * any such result into an HTTP status and phrase for the wire response.
 */
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePosOrderTableMoveCommandIntakeServiceV2
{
    private readonly ConfigurationService _configuration;
    private readonly IHybridEdgePosCommandIntakeCoreV2 _core;
    private readonly HybridEdgePosOrderTableMoveAdmissionStrategyV2 _strategy;

    public HybridEdgePosOrderTableMoveCommandIntakeServiceV2(
        ConfigurationService configuration,
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgePosOrderTableMoveAdmissionStrategyV2 strategy)
    {
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _core = core ?? throw new ArgumentNullException(nameof(core));
        _strategy = strategy ?? throw new ArgumentNullException(nameof(strategy));
    }

    internal async Task<HybridEdgePosOrderTableMoveIntakeResultV2> TryAcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult authenticatedLease,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Two switches must both be on: the configured allow-list must include the descriptor's
        // command type, and the descriptor itself must enable offline admission. If either is off,
        // the request is rejected before its body is read, and CreateResponse reports that
        // rejection as 503.
        if (!_configuration.GetConfiguration().HybridEdge.IsOfflineWriteCommandTypeAllowed(
                _strategy.Descriptor.CommandType)
            || !_strategy.Descriptor.OfflineAdmissionEnabled)
        {
            return Reject("edge_pos_table_move_offline_writes_disabled");
        }

        // Route only the exact DTO shape owned by this intake.
        if (!HybridEdgePosOrderTableMoveHostAdapterV2.Matches(request))
        {
            return Reject("edge_pos_table_move_operation_unsupported");
        }

        // The parsed command only acts as a gate here, because the core receives the original
        // request. A body that fails the strict parser therefore never reaches the core and is
        // reported as 400.
        if (!HybridEdgePosOrderTableMoveCommandParserV2.TryParse(
                request,
                out var strictCommand))
        {
            return Reject("edge_pos_table_move_body_invalid");
        }

        var result = await _core.TryAcceptAsync(
                request,
                authenticatedLease,
                _strategy,
                cancellationToken)
            .ConfigureAwait(false);

        // Acceptance needs all three conditions: an Accepted kind, a non-empty receipt id and a
        // positive local sequence. An Accepted kind that lacks either value is not RequiresOnline,
        // so it falls through to a rejection with the mapped reason.
        if (result.Kind == HybridEdgePosCommandAdmissionKindV2.Accepted
            && result.ReceiptId is { Length: > 0 } receiptId
            && result.LocalSequence is > 0)
        {
            return new HybridEdgePosOrderTableMoveIntakeResultV2(
                HybridEdgePosOrderTableMoveIntakeKindV2.Accepted,
                "edge_pos_table_move_command_accepted",
                result.ReceiptId,
                result.LocalSequence,
                result.ResultSha256);
        }

        // RequiresOnline yields a result with no receipt data. Every other outcome becomes
        // Rejected, and the with-expression copies the core's AfterResponse onto the rejection
        // record.
        return result.Kind == HybridEdgePosCommandAdmissionKindV2.RequiresOnline
            ? new HybridEdgePosOrderTableMoveIntakeResultV2(
                HybridEdgePosOrderTableMoveIntakeKindV2.RequiresOnline,
                "edge_pos_table_move_requires_online")
            : Reject(Map(result.Reason)) with { AfterResponse = result.AfterResponse };
    }

    /// <summary>
    /// Generic core reasons gain the table-move prefix, and reasons that are already table-move
    /// codes pass through unchanged. Any reason not listed falls to journal_unavailable, which
    /// CreateResponse reports as 503.
    /// </summary>
    private static string Map(string reason) => reason switch
    {
        "acquisition_binding_rejected" => "edge_pos_table_move_acquisition_binding_rejected",
        "capability_lease_unavailable" => "edge_pos_table_move_capability_lease_unavailable",
        "capability_lease_rejected" => "edge_pos_table_move_capability_lease_rejected",
        "journal_conflict" => "edge_pos_table_move_journal_conflict",
        "edge_pos_table_move_kernel_rejected" => "edge_pos_table_move_kernel_rejected",
        "edge_pos_table_transfer_qr_bound" => "edge_pos_table_transfer_qr_bound",
        "edge_pos_table_move_target_qr_busy" => "edge_pos_table_move_target_qr_busy",
        "edge_pos_table_move_runtime_unavailable" => "edge_pos_table_move_runtime_unavailable",
        _ => "edge_pos_table_move_journal_unavailable"
    };

    private static HybridEdgePosOrderTableMoveIntakeResultV2 Reject(string reason) =>
        new(HybridEdgePosOrderTableMoveIntakeKindV2.Rejected, reason);
}

/// <summary>
/// Exact wire response for the table-move operation route.
/// </summary>
internal sealed record HybridEdgePosOrderTableMoveHostResponseV2(
    int StatusCode,
    string ReasonPhrase,
    bool Accepted,
    string Reason,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256 = null);

internal static class HybridEdgePosOrderTableMoveHostAdapterV2
{
    /// <summary>
    /// Both comparisons are ordinal and case-sensitive, so an entity type of "Order" does not
    /// match.
    /// </summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        string.Equals(request.EntityType, "order", StringComparison.Ordinal)
        && string.Equals(request.OperationType, "order.table-move-requested", StringComparison.Ordinal);

    internal static HybridEdgePosOrderTableMoveHostResponseV2 CreateResponse(
        HybridEdgePosOrderTableMoveIntakeResultV2 result)
    {
        ArgumentNullException.ThrowIfNull(result);
        // Accepted results map to 202. Malformed or unsupported requests map to 400, binding or
        // lease rejections to 403, and the QR-bound, kernel, target-busy and journal-conflict
        // reasons to 409. Requires-online maps to 422. Every other reason maps to 503, including
        // offline_writes_disabled, capability_lease_unavailable, runtime_unavailable and
        // journal_unavailable.
        var (status, phrase) = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                "edge_pos_table_move_body_invalid"
                    or "edge_pos_table_move_operation_unsupported" => (400, "Bad Request"),
                "edge_pos_table_move_acquisition_binding_rejected"
                    or "edge_pos_table_move_capability_lease_rejected" => (403, "Forbidden"),
                "edge_pos_table_transfer_qr_bound"
                    or "edge_pos_table_move_kernel_rejected"
                    or "edge_pos_table_move_target_qr_busy"
                    or "edge_pos_table_move_journal_conflict" => (409, "Conflict"),
                "edge_pos_table_move_requires_online" => (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable")
            };

        return new HybridEdgePosOrderTableMoveHostResponseV2(
            status,
            phrase,
            result.IsAccepted,
            result.Reason,
            result.ReceiptId,
            result.LocalSequence,
            result.ResultSha256);
    }
}
