/*
 * Defines a private exception that carries an isolation value together with the failure behind it,
 * so whoever catches it gets both.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Net.Http;
using System.Security.Cryptography;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeOfflineReadProjectionV1 : IHybridEdgeOfflineReadProjection
{
    private sealed class OrderIsolationRestart : Exception
    {
        /// <summary>
        /// The message is null, so Message falls back to the default exception text, and the
        /// original failure is kept as InnerException.
        /// </summary>
        public OrderIsolationRestart(HybridEdgeOfflineReadIsolationV1 isolation, Exception failure) : base(null, failure) => Isolation = isolation;
        internal HybridEdgeOfflineReadIsolationV1 Isolation { get; }
    }
}
