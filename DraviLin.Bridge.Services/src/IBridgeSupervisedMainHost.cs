/*
 * Host for the supervised main process. It attaches to an existing process by id, optional start
 * ticks and restart attempt, and the nullable return allows attaching to fail. It can also report
 * whether main runs or start it for a given attempt.
 */
namespace DraviLin.Bridge.Services;

interface IBridgeSupervisedMainHost
    {
        IBridgeSupervisedMainProcess? TryAttach(int processId, long? startTimeUtcTicks, int? restartAttempt);
        bool IsMainRunning();
        IBridgeSupervisedMainProcess StartMain(int restartAttempt);
    }
