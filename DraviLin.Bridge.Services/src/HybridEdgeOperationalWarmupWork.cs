namespace DraviLin.Bridge.Services;

/// <summary>
/// One unit of operator preparation: its scope key and the work, which reports whether the scope
/// is now prepared.
/// </summary>
internal sealed record HybridEdgeOperationalWarmupWork(
    string Scope,
    Func<CancellationToken, Task<bool>> RunAsync);
