/*
 * Immutable request records for a locally initiated order refund. Item selections carry an
 * optional quantity and return-to-stock flag. The intent request binds them to an order, its
 * expected version, a reason, a selection kind and an authorization proof hash. The preview
 * request names only the order and version.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.EdgeAdapter;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgePosOrderRefundLocalItemSelectionV1(
    string OrderItemStableSyncId,
    decimal? Quantity,
    bool? ReturnToStock = null);
internal sealed record HybridEdgePosOrderRefundLocalIntentRequestV1(
    string AuthorizationProofSha256,
    decimal? CancellationExcessRefundAmount,
    long ExpectedOrderVersion,
    ImmutableArray<HybridEdgePosOrderRefundLocalItemSelectionV1> Items,
    string OrderStableSyncId,
    string Reason,
    string SelectionKind);
internal sealed record HybridEdgePosOrderRefundLocalPreviewRequestV1(
    long ExpectedOrderVersion, string OrderStableSyncId);
