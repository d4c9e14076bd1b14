using System;

namespace DraviLin.Shared.Constants;

/// <summary>Versioned QR approval-mode vocabulary.</summary>
public static class QrApprovalModes
{
    public const string Off = "off";
    public const string Notify = "notify";
    public const string Hold = "hold";

    /// <summary>
    /// Applies the live master switch at every read/write/runtime boundary so
    /// a disabled parent module can never make the child mode effective.
    /// </summary>
    public static string Effective(bool requireStaffApproval, string storedMode) =>
        requireStaffApproval
            ? (string.Equals(storedMode, Hold, StringComparison.Ordinal) ? Hold : Notify)
            : Off;

    /// <summary>
    /// Matching ignores case and surrounding whitespace, e.g. " HOLD " becomes "hold"; unknown
    /// values give null rather than a default mode.
    /// </summary>
    public static string? Normalize(string? value) => value?.Trim().ToLowerInvariant()
        switch
    {
        // Each arm returns the constant itself, so callers always receive the canonical lower-case
        // instance.
        Off => Off,
        Notify => Notify,
        Hold => Hold,
        _ => null,
    };
}
