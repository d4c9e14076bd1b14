namespace DraviLin.Bridge.Services;

/// <summary>
/// Counts from observing one batch of cloud order heads against the local copies: heads received,
/// orders not held here, local copies invalidated, order refreshes asked or skipped, heads not above
/// the local revision, cloud-behind candidates and what became of their marks (marked, dropped,
/// cleared), and heads left unread past the batch cap.
/// </summary>
internal sealed record HybridEdgeCloudOrderHeadObservationV1(
    int Received,
    int NotHeld,
    int Invalidated,
    int RefreshAsked,
    int RefreshSkipped,
    int NotAbove,
    int Candidates,
    int Marked,
    int Dropped,
    int Cleared,
    int Unread);
