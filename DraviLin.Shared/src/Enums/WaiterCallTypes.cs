namespace DraviLin.Shared.Enums;

/// <summary>
/// Waiter call priority levels
/// </summary>
public enum WaiterCallPriority
{
    /// <summary>
    /// The numbers rise with urgency, so priorities can be ordered by comparing their values.
    /// </summary>
    Low = 0,
    Normal = 1,
    High = 2,
    Urgent = 3
}

/// <summary>
/// Waiter call status types
/// </summary>
public enum WaiterCallStatus
{
    Pending = 0,
    Acknowledged = 1,
    Completed = 2,
    Cancelled = 3
}

/// <summary>
/// Types of waiter calls (waiter, bill, water, menu, other)
/// </summary>
public enum WaiterCallType
{
    Waiter = 0,
    Bill = 1,
    Water = 2,
    Menu = 3,
    Other = 4
}
