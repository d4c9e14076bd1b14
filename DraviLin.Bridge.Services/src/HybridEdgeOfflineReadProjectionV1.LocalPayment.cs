/*
 * Declares a private record that pairs a local payment history order with its row and a flag for
 * whether an exact continuation exists.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1 : IHybridEdgeOfflineReadProjection
{
 private sealed record LocalPaymentFold(LocalCurrentPaymentHistoryOrder Order, LocalCurrentPaymentHistoryRow Row, bool HasExactContinuation);
}
