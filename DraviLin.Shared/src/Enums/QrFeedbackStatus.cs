namespace DraviLin.Shared.Enums;

/// <summary>
/// QR Feedback statuses (Review Workflow)
/// </summary>
public enum QrFeedbackStatus
{
    /// <summary>Waiting for review</summary>
    Pending = 0,

    /// <summary>Approved by manager</summary>
    Approved = 1,

    /// <summary>Rejected by manager</summary>
    Rejected = 2,

    /// <summary>Flagged for sensitive content</summary>
    Flagged = 3
}
