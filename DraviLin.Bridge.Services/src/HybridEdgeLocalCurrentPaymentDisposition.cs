/*
 * Disposition of a local current payment request. NotHandled is the default value 0. Missing
 * through MigrationPending carry the same numbers, 2 to 5, as in the preparation disposition.
 */
namespace DraviLin.Bridge.Services;

enum HybridEdgeLocalCurrentPaymentDisposition
{
    NotHandled,
    Accepted,
    Missing,
    Stale,
    Incomplete,
    MigrationPending,
    Conflict,
    Refused,
    RequiresOnline,
    RetryExhausted,
    RetryableUnavailable,
    Unavailable,
    Unsupported,
    ZeroOutput
}
