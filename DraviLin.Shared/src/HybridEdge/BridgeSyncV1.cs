/*
 * Immutable records carry a device's current day cash state to the bridge. They hold a day summary
 * of courier cash, optional tip, payout and advance totals, and a list of per-shift entries. They
 * hold data only and have no logic.
 */
using System;
using System.Collections.Generic;

namespace DraviLin.Shared.HybridEdge;

/// <summary>
/// Canlı cihazın cari fiziksel kasasını bridge'in uzlaştırma sinyali için taşır.
/// </summary>
public sealed record BridgeDayCashV1(
    IReadOnlyList<BridgeDayCashShiftV1> Shifts,
    decimal CourierCashHandedOver,
    decimal CourierCashOutstanding,
    int CourierCashCourierCount,
    decimal? TipsReceived = null,
    decimal? TipsPaidOut = null,
    decimal? CourierPayouts = null,
    decimal? SupplierCashPayments = null,
    decimal? StaffCashAdvances = null);

/// <summary>
/// One shift within the day. The closing time, actual closing amount and difference are nullable,
/// so a shift can be sent without closing figures.
/// </summary>
public sealed record BridgeDayCashShiftV1(
    string ShiftSyncId,
    DateTimeOffset OpenedAtUtc,
    DateTimeOffset? ClosedAtUtc,
    decimal OpeningAmount,
    decimal? ActualClosingAmount,
    decimal? Difference,
    string? OpenedByUserName,
    string? ClosedByUserName,
    decimal DayOpeningAmount,
    decimal CashInTotal,
    decimal CashOutTotal,
    decimal DayClosingAmount,
    int MovementCount,
    bool OpenedInDay,
    bool ClosedInDay);
