/*
 * Records for update status and for warnings, plus a request that names the warning to dismiss by
 * its Code.
 */
using System;
using System.IO.Pipes;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeControlUpdateStatus(
    string CurrentVersion,
    string PendingVersion,
    string State,
    DateTimeOffset? LastCheckedAtUtc = null);

/// <summary>
/// Dismissible defaults to false, so a warning cannot be dismissed unless its creator sets it.
/// </summary>
internal sealed record BridgeControlWarning(
    string Code,
    string Message,
    bool Dismissible = false);

internal sealed record BridgeControlWarningDismissRequest(string Code);
