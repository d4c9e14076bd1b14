/*
 * Contract for handling a bridge control request envelope from a given caller, returning a reply
 * envelope asynchronously with cancellation, and exposing the service state as a string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

interface IBridgeControlRequestHandler
    {
        string ServiceState { get; }
        Task<BridgeControlEnvelope> HandleAsync(BridgeControlCaller caller, BridgeControlEnvelope request, CancellationToken cancellationToken);
    }
