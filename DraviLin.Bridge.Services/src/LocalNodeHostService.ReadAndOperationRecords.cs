/*
 * Holds small nested types used by the host service: selectors and bindings describing operational
 * reads, an intake adaptation result, a key for completed operations, and two leases. Each lease
 * keeps a reference in a field and clears it atomically on disposal, so its release action runs at
 * most once however many times it is disposed.
 */
using System;
using System.Threading;
using DraviLin.PosKernel;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.Shared;

namespace DraviLin.Bridge.Services;

public sealed partial class LocalNodeHostService : IDisposable
{
    internal readonly partial record struct CustomerContactPage
    {
    }

    private readonly record struct ShiftReadAcquisitionBinding(
        HybridEdgeBundleAcquisitionRequest Request,
        HybridEdgeBundleShiftReadAuthorizationV1 Authorization);

    private readonly record struct HybridEdgeLocalOperationalTerminalReceiptOrderReadSelector(
        string OrderStableSyncId,
        int? CanonicalOrderId);

    private readonly record struct HybridEdgeLocalOperationalOrderReadSelector(
        string OrderStableSyncId,
        int? CanonicalOrderId,
        bool CurrentHeadOnly = false);

    private sealed record OperationalEnvelopeAdaptation(
        bool Recognized,
        HybridEdgeOperationIntakeRequestV2? Request,
        int StatusCode,
        string Reason)
    {
        /// <summary>
        /// Unrecognized envelopes carry no request, status 0 and an empty reason, unlike Rejected,
        /// which is recognized but also has no request.
        /// </summary>
        internal static OperationalEnvelopeAdaptation NotRecognized { get; } = new(false, null, 0, string.Empty);

        internal static OperationalEnvelopeAdaptation Accepted(HybridEdgeOperationIntakeRequestV2 request)
        {
            return new OperationalEnvelopeAdaptation(true, request, 0, "accepted");
        }

        internal static OperationalEnvelopeAdaptation Rejected(int statusCode, string reason)
        {
            // Recognized is true here, so callers must check Request for null to tell a rejection
            // from an acceptance.
            return new OperationalEnvelopeAdaptation(true, null, statusCode, reason);
        }
    }

    private sealed record HybridEdgeOperationalReadSourceBinding(
        string BundleType,
        string GenerationId,
        string PayloadSha256,
        string? OrderStableSyncId = null);

    private sealed class ForegroundOperationLease : IDisposable
    {
        private LocalNodeHostService? _host;

        public ForegroundOperationLease(LocalNodeHostService host)
        {
            _host = host;
        }

        public void Dispose()
        {
            // Exchange swaps in null, so a second or concurrent Dispose sees null and skips
            // LeaveForegroundOperation.
            Interlocked.Exchange(ref _host, null)?.LeaveForegroundOperation();
        }
    }

    private sealed class OperationalReadAdmissionLease : IDisposable
    {
        private SemaphoreSlim? _semaphore;

        public OperationalReadAdmissionLease(SemaphoreSlim semaphore)
        {
            _semaphore = semaphore;
        }

        public void Dispose()
        {
            // The same swap means the semaphore is released once per lease, never twice.
            Interlocked.Exchange(ref _semaphore, null)?.Release();
        }
    }

    /// <summary>
    /// Record equality compares all six fields, so keys differing only in RoleVersion are distinct.
    /// </summary>
    private sealed record OperationCompletionKey(
        int BusinessId,
        string NodeId,
        string DeviceId,
        string UserId,
        int RoleVersion,
        string OperationId);
}
