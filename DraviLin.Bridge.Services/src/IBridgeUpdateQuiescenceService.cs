/*
 * Public contract to quiesce the bridge for an update, report whether a process restart is
 * required, and request process shutdown.
 */
using System.Threading;
using System.Threading.Tasks;

namespace DraviLin.Bridge.Services;

public interface IBridgeUpdateQuiescenceService
{
    bool RequiresProcessRestart { get; }
    Task QuiesceAsync(CancellationToken cancellationToken = default);
    void RequestProcessShutdown();
}
