/*
 * Loads and validates the bundles an inventory order lifecycle command needs, producing dispatch
 * pins and exact generations. The descriptor is first checked against the registry and its two
 * required bundle types. Each bundle is then fetched in the descriptor's order, either from cache
 * only or with a full fetch. It is validated, unwrapped and turned into a pin bound to the
 * caller's identity, plus a generation holding its payload and freshness window. A principal lease
 * rotation returned for one bundle applies to the next request. Any failed check or expected
 * exception returns null rather than a partial result.
 */
using System.Collections.Immutable;
using System.IO;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Owns the generation set, so disposing the result disposes the set. The admission strategy holds
/// it in a using declaration for this reason.
/// </summary>
internal sealed class HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2 : IDisposable
{
    public HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2(
        ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> bundlePins,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations)
    {
        BundlePins = bundlePins;
        ExactGenerations = exactGenerations
            ?? throw new ArgumentNullException(nameof(exactGenerations));
    }

    internal ImmutableArray<HybridEdgeCommandDispatchBundlePinV2> BundlePins { get; }

    internal HybridEdgeCommandJournalV2ExactGenerationSet ExactGenerations { get; }

    public void Dispose()
    {
        ExactGenerations.Dispose();
    }
}

internal sealed class HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionServiceV2
{
    private readonly ILocalNodeEdgeBundleAcquisition _acquisition;

    public HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionServiceV2(
        ILocalNodeEdgeBundleAcquisition acquisition)
    {
        _acquisition = acquisition
            ?? throw new ArgumentNullException(nameof(acquisition));
    }

    /// <summary>
    /// The two entry points differ only in whether the underlying acquisition may go beyond its
    /// cache.
    /// </summary>
    internal Task<HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2?> AcquireAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            binding,
            descriptor,
            cacheOnly: false,
            cancellationToken);
    }

    internal Task<HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2?> AcquireCachedAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        CancellationToken cancellationToken)
    {
        return AcquireCoreAsync(
            request,
            binding,
            descriptor,
            cacheOnly: true,
            cancellationToken);
    }

    private async Task<HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2?> AcquireCoreAsync(
        HybridEdgeBundleAcquisitionRequest request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        HybridEdgePosCommandDescriptorV2 descriptor,
        bool cacheOnly,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(binding);
        ArgumentNullException.ThrowIfNull(descriptor);
        // A descriptor other than the registered one, or a request invalid for any of its bundle
        // types, yields null before any fetch starts.
        if (!IsExactDescriptor(descriptor)
            || descriptor.RequiredBundleTypes.Any(type => !request.IsValidForBundleType(type)))
        {
            return null;
        }

        // The capacity of 2 matches the two bundle types IsExactDescriptor requires.
        // MoveToImmutable below throws unless count equals capacity, and that
        // InvalidOperationException would be caught and returned as null.
        var pins = ImmutableArray.CreateBuilder<HybridEdgeCommandDispatchBundlePinV2>(2);
        var generations = ImmutableArray.CreateBuilder<HybridEdgeCommandJournalV2ExactGeneration>(2);
        var effectiveRequest = request;
        try
        {
            foreach (var bundleType in descriptor.RequiredBundleTypes)
            {
                var acquired = cacheOnly
                    ? await _acquisition.AcquireCachedAsync(
                            bundleType,
                            effectiveRequest,
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _acquisition.AcquireAsync(
                            bundleType,
                            effectiveRequest,
                            cancellationToken)
                        .ConfigureAwait(false);
                var payload = Array.Empty<byte>();
                try
                {
                    // The bundle must be available, its canonical payload must extract for this
                    // request and type, and it must carry a generation id. Failing any check
                    // returns null, and the outer finally disposes the generations already
                    // collected.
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

                    // The pin ties the bundle type, generation id, snapshot version and payload
                    // hash to the caller's business, branch, user scope, role version, node and
                    // device.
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
                    // The extracted buffer is zeroed at the end of each iteration, on success and
                    // on early return.
                    System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload);
                }

                // A rotated lease token replaces the old one for every later bundle. With
                // bootstrap first, the catalog request uses any rotation the bootstrap fetch
                // returned.
                if (acquired.PrincipalLeaseRotation is { } rotation)
                {
                    effectiveRequest = effectiveRequest.WithPrincipalLease(rotation.Token);
                }
            }

            var exactGenerations = new HybridEdgeCommandJournalV2ExactGenerationSet(
                generations.MoveToImmutable());
            return new HybridEdgePosInventoryOrderLifecycleArtifactAcquisitionResultV2(
                pins.MoveToImmutable(),
                exactGenerations);
        }
        catch (OperationCanceledException)
        {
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
            return null;
        }
        finally
        {
            // On success, MoveToImmutable has already emptied the builder, so this loop disposes
            // generations only on a null return or an exception. The returned set keeps ownership
            // of the rest.
            foreach (var generation in generations)
            {
                generation.Dispose();
            }
        }
    }

    private static bool IsExactDescriptor(HybridEdgePosCommandDescriptorV2 descriptor)
    {
        // All fields must match, and the bundle types must appear in this exact order. The
        // registry must also return this very instance, so an equal descriptor built separately
        // fails the reference check.
        return descriptor.CommandType == "inventory.order-stock-lifecycle"
            && descriptor.CommandContractVersion == 2
            && descriptor.EngineVersion == "pos-inventory-order-lifecycle-kernel-v2"
            && descriptor.RequiredBundleTypes.SequenceEqual(
                new[] { "pos-bootstrap-v1", "pos-inventory-order-lifecycle-catalog-v2" },
                StringComparer.Ordinal)
            && ReferenceEquals(HybridEdgePosCommandRegistryV2.Require(
                    descriptor.CommandType,
                    descriptor.CommandContractVersion,
                    descriptor.EngineVersion),
                descriptor);
    }
}
