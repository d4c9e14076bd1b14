/*
 * Runs one inclusion cycle over candidates read from the source. It first takes the head-refresh
 * targets from the wake signal and reads refresh candidates for them alongside the ordinary ones.
 * It then splits all candidates into batches of one scope. For each batch, IncludeAsync builds a
 * request container, sends it to Cloud, and pulls the acknowledgement member out of the answer. It
 * verifies that member as a signed bundle and parses its payload against the batch's scope. Each
 * candidate is then matched to an included operation by id and either refreshed or canonicalized.
 * One batch without a usable answer ends the cycle and hands the targets back. Every candidate
 * read is disposed when the cycle ends, on any path.
 */
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// One canonical inclusion cycle: the acked local overlays waiting for inclusion (and the orders
/// whose canonical head was asked to refresh) are sent to Cloud in batches of one scope; Cloud's
/// signed inclusion acknowledgement is verified, each operation it includes exactly is checked
/// against the signed read base and then canonicalized (an order creation with Cloud's canonical
/// head). A Cloud that does not answer leaves everything waiting for the next cycle.
/// </summary>
internal sealed class HybridEdgeAggregateOverlayCanonicalInclusionRunnerV1
{
    /// <summary>The member of Cloud's answer that carries the signed inclusion bundle.</summary>
    internal const string AcknowledgementProperty = "acknowledgement";

    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionCandidateSourceV1 _source;
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1 _cloud;
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1 _canonicalizer;
    private readonly IHybridEdgeAggregateOverlayReadBaseCoverageV1 _coverage;
    /// <summary>
    /// Hands out the pending head-refresh targets and takes them back when a cycle must be retried.
    /// </summary>
    private readonly IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1 _wake;
    private readonly HybridEdgeBundleVerifier _verifier;

    internal HybridEdgeAggregateOverlayCanonicalInclusionRunnerV1(
        IHybridEdgeAggregateOverlayCanonicalInclusionCandidateSourceV1 source,
        IHybridEdgeAggregateOverlayCanonicalInclusionCloudClientV1 cloud,
        IHybridEdgeAggregateOverlayCanonicalInclusionCanonicalizerV1 canonicalizer,
        IHybridEdgeAggregateOverlayReadBaseCoverageV1 coverage,
        IHybridEdgeAggregateOverlayCanonicalInclusionWakeSignalV1 wake,
        HybridEdgeBundleVerifier verifier)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(cloud);
        ArgumentNullException.ThrowIfNull(canonicalizer);
        ArgumentNullException.ThrowIfNull(coverage);
        ArgumentNullException.ThrowIfNull(wake);
        ArgumentNullException.ThrowIfNull(verifier);
        _source = source;
        _cloud = cloud;
        _canonicalizer = canonicalizer;
        _coverage = coverage;
        _wake = wake;
        _verifier = verifier;
    }

    internal async Task<HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1> RunOnceAsync(CancellationToken cancellationToken)
    {
        // The targets leave the wake signal here. The only path in this method that hands them
        // back is a batch without a usable Cloud answer.
        var targets = _wake.TakeHeadRefreshTargets();
        var candidates = new List<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1>();
        try
        {
            // Ordinary candidates come first, then refresh candidates for the targets, so both
            // kinds share one list, one batching pass and one disposal.
            candidates.AddRange(await _source.ReadAsync(cancellationToken).ConfigureAwait(false));
            if (targets.Count > 0)
            {
                candidates.AddRange(await _source.ReadRefreshAsync(targets, cancellationToken).ConfigureAwait(false));
            }

            // With nothing to send, the cycle is idle; the finally block still runs, over an empty
            // list.
            if (candidates.Count == 0)
            {
                return HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1.Idle("overlay_inclusion_idle");
            }

            var included = 0;
            // A separate copy is consumed batch by batch, while candidates stays whole for
            // disposal.
            var pending = candidates.ToList();
            while (pending.Count > 0)
            {
                // A batch holds candidates of the first pending candidate's scope, up to
                // MaximumOperationCount. For example, with a limit of 2 and pending A1, B1, A2,
                // A3, B2, the batches are A1 and A2, then B1 and B2, then A3.
                var first = pending[0];
                var batch = pending.Where(first.HasSameScope)
                    .Take(HybridEdgeAggregateOverlayCanonicalInclusionRequestV1.MaximumOperationCount).ToList();
                pending.RemoveAll(batch.Contains);
                var count = await IncludeAsync(batch, cancellationToken).ConfigureAwait(false);
                // One unanswered batch ends the whole cycle, even if earlier batches were
                // included. All targets go back to the wake signal, and candidates still pending
                // are not sent in this cycle.
                if (count is null)
                {
                    _wake.RequeueHeadRefreshTargets(targets);
                    return HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1.Retryable(
                        "overlay_inclusion_cloud_unavailable", targets);
                }

                included += count.Value;
            }

            // Completed only when at least one operation was canonicalized or refreshed; a cycle
            // that sent everything but included nothing reports idle with its own reason.
            return included > 0
                ? HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1.Completed(included)
                : HybridEdgeAggregateOverlayCanonicalInclusionCycleResultV1.Idle("overlay_inclusion_not_included");
        }
        finally
        {
            // Disposes every candidate read this cycle, whether it completes, returns idle or
            // retryable, or throws.
            foreach (var candidate in candidates)
            {
                candidate.Dispose();
            }
        }
    }

    /// <summary>The operations of one scope canonicalized or refreshed; null when Cloud gave no usable answer.</summary>
    private async Task<int?> IncludeAsync(
        IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1> batch,
        CancellationToken cancellationToken)
    {
        // All candidates in the batch share one scope, so the first one supplies the scope for
        // sending, verifying and parsing.
        var scope = batch[0];
        var answer = await _cloud.SendAsync(scope, BuildRequest(batch), cancellationToken).ConfigureAwait(false);
        // No answer, or no acknowledgement object in it, returns null, which the caller treats as
        // retryable. Failures after this point return 0 instead, and the cycle goes on to its next
        // batch.
        if (!answer.IsAvailable || !TryReadAcknowledgement(answer.CanonicalEnvelopeUtf8, out var acknowledgement))
        {
            return null;
        }

        // Verification binds the bundle to the inclusion bundle type, the batch's business,
        // branch, user scope and role version, and the largest fresh and stale lifetimes an
        // inclusion acknowledgement may state.
        var verification = _verifier.Verify(
            acknowledgement,
            new HybridEdgeBundleVerificationContext(
                HybridEdgeBundleTypes.PosAggregateOverlayCanonicalInclusion,
                scope.BusinessId,
                scope.BranchId,
                scope.UserScopeSha256,
                scope.RoleVersion,
                HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.MaximumFreshLifetime,
                HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.MaximumStaleLifetime));
        // A bundle that fails verification counts as nothing included for this batch.
        if (!verification.IsValid || verification.Envelope is not { } envelope)
        {
            return 0;
        }

        PosAggregateOverlayCanonicalInclusionPayloadV1 package;
        try
        {
            package = PosAggregateOverlayCanonicalInclusionPayloadValidatorV1.ParseAndValidate(
                envelope.DecodeCanonicalPayloadUtf8(),
                scope.BusinessId,
                scope.BranchId,
                scope.NodeId,
                scope.LocalDeviceId,
                scope.CloudBridgeDeviceId,
                scope.UserId,
                scope.UserScopeSha256,
                scope.RoleVersion);
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException or JsonException)
        {
            return 0;
        }

        // A payload without order heads is read as having none, so head lookups below simply find
        // nothing.
        var heads = package.CanonicalOrderHeads ?? ImmutableArray<PosAggregateOverlayCanonicalOrderHeadV1>.Empty;
        var done = 0;
        foreach (var candidate in batch)
        {
            // Only the first operation with the candidate's id is considered, and it must match
            // the candidate exactly; a candidate Cloud left out is skipped.
            var operation = package.Operations.FirstOrDefault(value =>
                string.Equals(value.OperationId, candidate.OperationId, StringComparison.Ordinal));
            if (operation is null || !HybridEdgeAggregateOverlayCanonicalInclusionProcessorV1.IsIncludedOperation(candidate, operation))
            {
                continue;
            }

            // A head belongs to the operation when its order sync id equals the operation's
            // primary aggregate id; it may be absent.
            var head = heads.FirstOrDefault(value =>
                string.Equals(value.Order.SyncId, operation.PrimaryAggregateId, StringComparison.Ordinal));
            // One proof built from the verified bundle serves both the refresh path and the
            // canonicalization path.
            var proof = HybridEdgeAggregateOverlayVerifiedOperationV2.CreateFromCanonicalInclusion(candidate, operation, verification);
            // Refresh candidates skip the coverage check. They count only when a head was found
            // and the refresh reports Refreshed; without a head, nothing happens.
            if (candidate.Purpose == HybridEdgeAggregateOverlayCanonicalInclusionCandidatePurposeV1.CanonicalOrderHeadRefresh)
            {
                if (head is not null &&
                    await _canonicalizer.RefreshCanonicalOrderHeadAsync(candidate, proof, operation, head, cancellationToken)
                        .ConfigureAwait(false) == HybridEdgeCanonicalOrderHeadRefreshOutcomeV1.Refreshed)
                {
                    done++;
                }

                continue;
            }

            // The coverage check takes the operation's claims, the signed heads and the payload's
            // capture time; an operation not covered by the read base is left for later.
            var coverage = await _coverage.CheckAsync(
                candidate, operation.Claims, cancellationToken, heads, package.CapturedAtUtc).ConfigureAwait(false);
            if (!coverage.IsCovered)
            {
                continue;
            }

            // An order creation with a matching head is canonicalized together with Cloud's head;
            // every other operation uses the plain path. Only a Canonicalized outcome counts.
            var outcome = head is not null && string.Equals(operation.CommandType, "order.created", StringComparison.Ordinal)
                ? await _canonicalizer.CanonicalizeOrderCreatedWithHeadAsync(candidate, proof, operation, head, cancellationToken)
                    .ConfigureAwait(false)
                : await _canonicalizer.CanonicalizeAsync(proof, cancellationToken).ConfigureAwait(false);
            if (outcome == HybridEdgeAggregateOverlayCanonicalizationOutcomeV2.Canonicalized)
            {
                done++;
            }
        }

        return done;
    }

    /// <summary>The request container: the canonical inclusion request of the batch's original dispatch requests.</summary>
    private static byte[] BuildRequest(IReadOnlyList<HybridEdgeAggregateOverlayCanonicalInclusionCandidateV1> batch)
    {
        var request = HybridEdgeAggregateOverlayCanonicalInclusionRequestV1.Create(batch.Select(candidate =>
        {
            // Each original dispatch request is copied, Base64-encoded into the request, and the
            // copied bytes are zeroed whether or not building the operation succeeds.
            var original = candidate.CopyOriginalDispatchRequest();
            try
            {
                return new HybridEdgeAggregateOverlayCanonicalInclusionRequestOperationV1(
                    candidate.OperationId, Convert.ToBase64String(original));
            }
            finally
            {
                System.Security.Cryptography.CryptographicOperations.ZeroMemory(original);
            }
        }));
        // The container is an object with containerSchemaId and bundle. The bundle's canonical
        // bytes are written raw without validation, so they reach Cloud unchanged.
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteString("containerSchemaId", HybridEdgeAggregateOverlayCanonicalInclusionCloudRequestCodecV1.ContainerSchemaId);
            writer.WritePropertyName("bundle");
            writer.WriteRawValue(request.GetCanonicalJsonUtf8(), skipInputValidation: true);
            writer.WriteEndObject();
        }

        return stream.ToArray();
    }

    private static bool TryReadAcknowledgement(byte[] answer, out byte[] acknowledgement)
    {
        // Starts empty so the out value is set on every false return.
        acknowledgement = [];
        try
        {
            using var document = JsonDocument.Parse(answer);
            // The root must be an object whose acknowledgement member is itself an object. For
            // example, a null or string acknowledgement, or a root array, returns false.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !document.RootElement.TryGetProperty(AcknowledgementProperty, out var value)
                || value.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            // GetRawText gives the member's JSON text as it stood in the answer, which is
            // re-encoded to UTF-8 bytes for the verifier.
            acknowledgement = System.Text.Encoding.UTF8.GetBytes(value.GetRawText());
            return true;
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here. It ends up as a null batch result, so the cycle
            // is retried.
            return false;
        }
    }
}
