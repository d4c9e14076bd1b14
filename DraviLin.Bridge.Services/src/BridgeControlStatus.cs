/*
 * Immutable status snapshot holding nested job counters, update status and warnings, stamped with
 * its observation time.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The last three parameters default to null, so positional construction may leave them out.
/// </summary>
internal sealed record BridgeControlStatus(
    string ServiceState,
    string ServiceVersion,
    bool Paired,
    int? BusinessId,
    string? BusinessName,
    string? DeviceId,
    string? NodeId,
    string CloudConnection,
    bool PrintServiceConnected,
    string ManagedLanStatus,
    int PendingSyncCount,
    int NeedsReviewCount,
    BridgeControlJobCounters Jobs,
    BridgeControlUpdateStatus Update,
    IReadOnlyList<BridgeControlWarning> Warnings,
    DateTimeOffset ObservedAtUtc,
    IReadOnlyList<string>? UsedPrinterNames = null,
    string? DefaultPrinterName = null,
    string? LogsDirectory = null);

/// <summary>
/// Three plain integer counts, which record equality compares by value.
/// </summary>
internal sealed record BridgeControlJobCounters(
    int Total,
    int Succeeded,
    int Failed);
