using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Metrics;
using System.IO.Pipes;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;
using System.Timers;
using Polly;
using Velopack;
using Velopack.Sources;
using Microsoft.Win32;
using Microsoft.Data.Sqlite;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Edge.Contracts;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.PosKernel;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ContractConstants = DraviLin.Shared.Constants;
using ContractModels = DraviLin.Shared.Models;
using Serilog;
using Serilog.Context;

namespace DraviLin.Bridge.Services;

/// <summary>
/// A key decides its renewal at the order boundary by its age: measured from
/// the carried issue instant against the trusted clock, and only when the
/// bundle's own stale window is longer than the renewal age.
/// </summary>
internal static class HybridEdgeRosterHeldCopies
{
    /// <param name="businessId">The known business; without one the hold does not apply.</param>
    /// <param name="userId">The user whose scope the hold matches. <c>Guid.Empty</c> means none and
    /// disables the hold. Sha256'd here.</param>
    internal static IDisposable? Begin(
        long? businessId, Guid? userId, int? roleVersion, string? deviceId)
    {
        // Every part of the key must be present and valid. Otherwise no hold starts, null is
        // returned, and the enclosing order's holder stays current.
        if (!businessId.HasValue || businessId.Value <= 0
            || !userId.HasValue || userId.Value == Guid.Empty
            || !roleVersion.HasValue || roleVersion.Value <= 0
            || string.IsNullOrWhiteSpace(deviceId))
        {
            return null;
        }
        // Scopes nest. The previous holder is kept so Dispose can restore the outer order.
        var previous = Current.Value;
        var holder = new Holder(
            businessId.Value,
            DraviLin.Edge.Contracts.Bundles.EdgeUserScopeV1.ComputeSha256(
                userId.Value),
            roleVersion.Value,
            deviceId);
        Current.Value = holder;
        return new Scope(previous, holder);
    }

    /// <summary>
    /// Decides, for this one order, whether the order inputs renew. Without a
    /// decision each key's own age judgement applies.
    /// </summary>
    internal static void DecideOrderInputs(HybridEdgeBundleAcquisitionRequest? request, bool renew)
    {
        // With no request, or outside a matching active holder, the call is ignored and keys keep
        // their own age judgement.
        if (request is not { } r)
        {
            return;
        }
        var holder = Current.Value;
        if (holder is not { Active: true }
            || !holder.Matches(r.BusinessId, r.UserScopeSha256, r.RoleVersion, r.LocalDeviceId))
        {
            return;
        }
        holder.DecideOrderInputs(renew);
    }

    /// <summary>
    /// The time gate's question. Only inside the order boundary and only for the
    /// exact (business, scope, role, device) key, so a concurrent reader reading
    /// the same row renews as it always did.
    /// </summary>
    internal static bool Renews(
        LocalNodeEdgeBundleCacheKey key,
        DateTimeOffset issuedAtUtc,
        DateTimeOffset staleUntilUtc,
        DateTimeOffset trustedNowUtc)
    {
        // Only the four order-input bundle types consult the holder. Floor bundles go straight to
        // the age check, even though AppliesTo covers them.
        var holder = IsOrderInput(key.BundleType) ? Current.Value : null;
        if (holder is not { Active: true } || !holder.Matches(key))
        {
            return IsDue(issuedAtUtc, staleUntilUtc, trustedNowUtc);
        }
        // An explicit decision overrides age both ways. A "keep" holds the copy even when age
        // alone would renew it.
        return holder.OrderInputsRenewal
            ?? IsDue(issuedAtUtc, staleUntilUtc, trustedNowUtc);
    }

    internal static bool IsOrderInput(string bundleType) =>
        string.Equals(bundleType, "pos-bootstrap-v1", StringComparison.Ordinal)
        || string.Equals(bundleType, "pos-catalog-v1", StringComparison.Ordinal)
        || string.Equals(bundleType, "pos-identity-settings-read-v1", StringComparison.Ordinal)
        || string.Equals(bundleType, "pos-inventory-order-lifecycle-catalog-v2", StringComparison.Ordinal);

    internal static bool Holds(LocalNodeEdgeBundleCacheKey key)
    {
        // A null key or a type outside AppliesTo is never held.
        var holder = key is not null && AppliesTo(key.BundleType) ? Current.Value : null;
        return holder is { Active: true } && holder.Matches(key!);
    }

    internal static bool AppliesTo(string bundleType) =>
        bundleType is
            "pos-bootstrap-v1"
            or "pos-catalog-v1"
            or "pos-identity-settings-read-v1"
            or "pos-inventory-order-lifecycle-catalog-v2"
            or "pos-floor-v1"
            or "pos-floor-v2"
            or "pos-floor-v3";

    /// <summary>
    /// Example: issued 09:00, stale at 11:00, so the window is 2h and never renews. Stale at 14:00
    /// gives a 5h window, which renews from 12:00 onward.
    /// </summary>
    internal static bool IsDue(
        DateTimeOffset issuedAtUtc, DateTimeOffset staleUntilUtc, DateTimeOffset trustedNowUtc)
    {
        // Issuer-controlled age cannot renew a fresh key.
        var maximumAge = staleUntilUtc - issuedAtUtc;
        // The window must be strictly longer than RenewalAge. A window of exactly 3h never renews.
        if (maximumAge <= RenewalAge)
        {
            return false;
        }
        return trustedNowUtc - issuedAtUtc >= RenewalAge;
    }

    internal static readonly TimeSpan RenewalAge = TimeSpan.FromHours(3);

    /// <summary>
    /// The window does not travel with the pipeline. It travels with the order:
    /// set when the order's scope begins, read by every task an order awaits.
    /// </summary>
    private static readonly AsyncLocal<Holder?> Current = new();

    private sealed class Holder
    {
        private long businessId;
        private string userScopeSha256;
        private int roleVersion;
        private string deviceId;

        /// <summary>
        /// Volatile so that a task that copied this holder sees End() promptly.
        /// </summary>
        private volatile bool _active;

        // The decided renewal of the order inputs (1 keep, 2 renew), or 0 when
        // this order has not decided it; then each key's own age applies.
        private int _orderInputs;

        public Holder(long businessId, string userScopeSha256, int roleVersion, string deviceId)
        {
            this.businessId = businessId;
            this.userScopeSha256 = userScopeSha256;
            this.roleVersion = roleVersion;
            this.deviceId = deviceId;
            _active = true;
        }

        internal bool Active => _active;

        internal void End() => _active = false;

        /// <summary>
        /// Any value other than 1 or 2, including the initial 0, reads as undecided.
        /// </summary>
        internal bool? OrderInputsRenewal => Volatile.Read(ref _orderInputs) switch
        {
            1 => false,
            2 => true,
            _ => null
        };

        internal void DecideOrderInputs(bool renew) =>
            Volatile.Write(ref _orderInputs, renew ? 2 : 1);

        internal bool Matches(LocalNodeEdgeBundleCacheKey key) =>
            Matches(key.BusinessId, key.UserScopeSha256, key.RoleVersion, key.DeviceId);

        /// <summary>
        /// Business and role are compared first. The strings are compared ordinally, so case
        /// differences do not match.
        /// </summary>
        internal bool Matches(long business, string userScope, int role, string device) =>
            business == businessId
            && role == roleVersion
            && string.Equals(userScope, userScopeSha256, StringComparison.Ordinal)
            && string.Equals(device, deviceId, StringComparison.Ordinal);
    }

    private sealed class Scope : IDisposable
    {
        private Holder? previous;
        private Holder holder;

        public Scope(Holder? previous, Holder holder)
        {
            this.previous = previous;
            this.holder = holder;
        }

        public void Dispose()
        {
            // Close the window even when a concurrent reader still references the
            // holder. Restore the enclosing order, not an empty slot.
            holder.End();
            // Setting Current here affects only this flow and its later children. Tasks already
            // started keep their copy, which is why End() is called first.
            Current.Value = previous;
        }
    }

    private static long _held;
    private static long _filled;
    private static long _renewed;
    private static long _fetchedMissing;

    internal static void NoteHeld() => Interlocked.Increment(ref _held);

    internal static void NoteFilled() => Interlocked.Increment(ref _filled);

    internal static void NoteRenewed() => Interlocked.Increment(ref _renewed);

    internal static void NoteFetchedMissing() => Interlocked.Increment(ref _fetchedMissing);

    /// <summary>
    /// Each counter is read and zeroed atomically, so an increment lands in this batch or the next,
    /// never both. The four values are not one atomic snapshot.
    /// </summary>
    internal static (long Held, long Filled, long Renewed, long FetchedMissing) TakeCounts() => (
        Interlocked.Exchange(ref _held, 0),
        Interlocked.Exchange(ref _filled, 0),
        Interlocked.Exchange(ref _renewed, 0),
        Interlocked.Exchange(ref _fetchedMissing, 0));
}
