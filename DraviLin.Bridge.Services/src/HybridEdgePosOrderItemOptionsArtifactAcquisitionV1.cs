/*
 * Acquires, for a registered command descriptor, every bundle type the descriptor lists, in that
 * order, either from the network or from the local cache only, and turns each into a dispatch pin
 * plus an exact generation holding the canonical payload. The static AcquireExactAsync does the
 * work for both paths: AcquireAsync turns its null result into an InvalidDataException, while
 * AcquireCachedAsync returns null unchanged. When acquiring one bundle reports a principal lease
 * rotation, the rotated token is used to request the next bundle, both here and in the detached
 * warmup. The warmup runs on the thread pool with execution-context flow suppressed and no
 * cancellation token.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Acquires the signed bundles an order-item command's descriptor requires, in descriptor order,
/// and returns their dispatch pins with the exact generation set the kernel evaluates.
/// </summary>
internal sealed class HybridEdgePosOrderItemOptionsArtifactAcquisitionV1
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosOrderItemOptionsArtifactAcquisitionV1(ILocalNodeEdgeBundleAcquisition acquisition)
    {
        // A null acquisition fails at construction rather than on the first acquire call.
        _acquisition = acquisition ?? throw new ArgumentNullException(nameof(acquisition));
    }

    /// <summary>
    /// May go to the network. Throws InvalidDataException when a bundle is unavailable or invalid.
    /// </summary>
    internal async Task<HybridEdgePosOrderItemOptionsArtifactsV1> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken = default) =>
        await AcquireExactAsync(_acquisition, request, binding, descriptor, cacheOnly: false, cancellationToken)
            .ConfigureAwait(false)
        ?? throw new InvalidDataException("The order item command artifacts are unavailable.");

    /// <summary>Reads the local cache only; null when any bundle is missing or invalid.</summary>
    internal Task<HybridEdgePosOrderItemOptionsArtifactsV1?> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken) =>
        AcquireExactAsync(_acquisition, request, binding, descriptor, cacheOnly: true, cancellationToken);

    /// <summary>
    /// Fetches the descriptor's bundles in the background, without the caller's context or
    /// cancellation; a failure ends the remaining fetches.
    /// </summary>
    internal void QueueDetachedWarmup(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // Invalid or unregistered input quietly skips the warmup instead of throwing, because
        // nothing observes the queued task.
        if (request is null || binding is null || descriptor is null || !IsRegistered(descriptor))
        {
            return;
        }

        // Suppressing flow keeps the caller's ExecutionContext, such as AsyncLocal values, out of
        // the background task; disposing the scope restores flow once the task has been queued.
        using (ExecutionContext.SuppressFlow())
        {
            // The task is discarded, and WarmDetachedAsync catches its own failures, so nothing
            // awaits or rethrows them.
            _ = Task.Run(() => WarmDetachedAsync(request, descriptor.RequiredBundleTypes), CancellationToken.None);
        }
    }

    /// <summary>
    /// The shared acquisition: each required bundle in order, under the latest rotated principal
    /// lease, extracted, pinned to the binding and kept as an exact generation. Null when the
    /// descriptor is not a registered instance, the request cannot serve a bundle type, or any
    /// bundle is missing or invalid. Cancellation propagates.
    /// </summary>
    internal static async Task<HybridEdgePosOrderItemOptionsArtifactsV1?> AcquireExactAsync(
        ILocalNodeEdgeBundleAcquisition acquisition,
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(acquisition);
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(descriptor);
        // This runs before any acquisition, so a bundle type the request cannot serve returns null
        // without fetching anything.
        if (!IsRegistered(descriptor)
            || descriptor.RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return null;
        }

        // The builders are given a capacity equal to the count because MoveToImmutable throws
        // unless Count equals Capacity; each pass of the loop either adds exactly one pin and one
        // generation or returns null, so three bundle types give three of each.
        var count = descriptor.RequiredBundleTypes.Length;
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(count);
        var generations = ImmutableArray.CreateBuilder<HybridEdgeCommandJournalV2ExactGeneration>(count);
        var effectiveRequest = request;
        try
        {
            foreach (var bundleType in descriptor.RequiredBundleTypes)
            {
                var acquired = cacheOnly
                    ? await acquisition.AcquireCachedAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false)
                    : await acquisition.AcquireAsync(bundleType, effectiveRequest, cancellationToken)
                        .ConfigureAwait(false);
                // The payload starts as an empty array so the finally block can zero it even when
                // extraction fails before assigning it.
                var payload = Array.Empty<byte>();
                try
                {
                    // Any of four cases returns null: the bundle is unavailable, extraction fails,
                    // there is no envelope, or there is no generation id.
                    if (!acquired.IsAvailable
                        || !HybridEdgePosPaymentBundleValidation.TryExtractCanonicalPayload(
                            acquired,
                            effectiveRequest,
                            bundleType,
                            out var envelope,
                            out payload)
                        || envelope is null
                        || acquired.GenerationId is not { } generationId)
                    {
                        return null;
                    }

                    // The pin joins the binding's identity fields with the acquired generation id,
                    // the manifest's snapshot version and the payload digest.
                    var pin = new HybridEdgeCommandDispatchBundlePinV2(
                        bundleType,
                        binding.BusinessId,
                        binding.BranchId,
                        binding.UserScopeSha256,
                        binding.RoleVersion,
                        binding.NodeId,
                        binding.DeviceId,
                        generationId,
                        envelope.Manifest.SnapshotVersion,
                        envelope.PayloadSha256);
                    pins.Add(pin);
                    generations.Add(new HybridEdgeCommandJournalV2ExactGeneration(
                        pin,
                        payload,
                        envelope.Manifest.IssuedAtUtc,
                        envelope.Manifest.FreshUntilUtc,
                        envelope.Manifest.StaleUntilUtc,
                        isEnvelopeSignatureVerified: true));
                }
                finally
                {
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
                }

                // The rotation is applied after this bundle is processed, so if the first of three
                // bundles reports one, the second and third are requested with the rotated token.
                if (acquired.PrincipalLeaseRotation is { } rotation)
                {
                    effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
                }
            }

            return new HybridEdgePosOrderItemOptionsArtifactsV1(
                pins.MoveToImmutable(),
                new HybridEdgeCommandJournalV2ExactGenerationSet(generations.MoveToImmutable()));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown here rather than being reported as a missing bundle.
            throw;
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or InvalidDataException
            or InvalidOperationException
            or OverflowException
            or JsonException
            or IOException)
        {
            // Only these exception types mean "unavailable" and become null; any other exception
            // propagates to the caller.
            return null;
        }
        finally
        {
            // On success the builder is empty after MoveToImmutable; otherwise the partial
            // generations are released here.
            foreach (var generation in generations)
            {
                generation.Dispose();
            }
        }
    }

    private async Task WarmDetachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        ImmutableArray<string> bundleTypes)
    {
        var effectiveRequest = request;
        foreach (var bundleType in bundleTypes)
        {
            try
            {
                // The callback does nothing and no cancellation is passed; the result is used only
                // to pick up a lease rotation for the next bundle type.
                var result = await _acquisition
                    .AcquireDetachedAsync(bundleType, effectiveRequest, static _ => { }, CancellationToken.None)
                    .ConfigureAwait(false);
                if (result.PrincipalLeaseRotation is { } rotation)
                {
                    effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
                }
            }
            catch (Exception exception) when (exception is not OutOfMemoryException
                and not StackOverflowException
                and not AccessViolationException)
            {
                // The first failure stops the remaining bundle types, except for the three
                // excluded fatal exceptions, which escape into the discarded task.
                break;
            }
        }
    }

    /// <summary>
    /// Returns true only when the registry gives back this exact instance. A lookup that throws
    /// ArgumentException or InvalidOperationException counts as unregistered.
    /// </summary>
    private static bool IsRegistered(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        try
        {
            return ReferenceEquals(
                HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType,
                    descriptor.CommandContractVersion,
                    descriptor.EngineVersion),
                descriptor);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException)
        {
            return false;
        }
    }
}
