/*
 * Outcome of fetching a roster read, from prepared through cloud failing, busy, no copy and
 * deferred, to a raced local write.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeRosterReadFetchOutcome
    {
        Prepared,
        NotApplicable,
        CloudFailing,
        Busy,
        NoCopy,
        Deferred,
        LocalWriteRaced,
    }
