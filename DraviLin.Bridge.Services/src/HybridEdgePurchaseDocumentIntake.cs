/*
 * Admits purchase-document posting commands and also computes previews without admitting anything.
 * AcceptAsync passes the request to the shared intake core, with this instance as the admission
 * strategy. EvaluateAsync does the work in order: it checks the request envelope against the
 * registered descriptor, decodes the payload, and ties the payload's identity fields to the
 * envelope. It then acquires the operational artifacts, checks permission, reads the catalog and
 * evaluates the posting. Success returns a runtime plan that carries the payload copy, the
 * evidence hashes and the artifact pins; each failure maps to one of the reason constants.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Printing;
using DraviLin.Shared.Purchasing;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePurchaseDocumentIntake :
    IHybridEdgePosCommandAdmissionStrategyV2
{
    /// <summary>
    /// Reason codes set by EvaluateAsync. Body invalid covers a bad envelope, a failed decode or an
    /// identity mismatch; permission denied covers a failed permission check; catalog unavailable
    /// means artifacts could not be acquired; review changed covers any listed exception raised
    /// later.
    /// </summary>
    internal const string BodyInvalidReason = "purchase_document_body_invalid";
    internal const string PermissionDeniedReason = "purchase_document_permission_denied";
    internal const string CatalogUnavailableReason = "purchase_document_catalog_unavailable";
    internal const string ReviewChangedReason = "purchase_document_review_changed";
    private readonly IHybridEdgePosCommandIntakeCoreV2 core;
    private readonly HybridEdgeCustomerOperationalArtifactAcquisitionV1 acquisition;
    private readonly HybridEdgePurchaseDocumentEvaluator evaluator;

    public HybridEdgePurchaseDocumentIntake(
        IHybridEdgePosCommandIntakeCoreV2 core,
        HybridEdgeCustomerOperationalArtifactAcquisitionV1 acquisition,
        HybridEdgePurchaseDocumentEvaluator evaluator)
    {
        this.core = core;
        this.acquisition = acquisition;
        this.evaluator = evaluator;
        // The descriptor's AggregateType and CommandType are the values that EvaluateAsync
        // requires on each incoming request.
        Descriptor = HybridEdgePosCommandRegistryV2.Require(
            "purchase-document.post", 1, "purchase-document-posting-v1");
    }

    public HybridEdgePosCommandDescriptorV2 Descriptor { get; }

    internal Task<HybridEdgePosCommandIntakeCoreResultV2> AcceptAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        LocalNodeDeviceLeaseValidationResult lease,
        CancellationToken cancellationToken) =>
        core.TryAcceptAsync(request, lease, this, cancellationToken);

    /// <summary>
    /// Unlike EvaluateAsync, this method throws instead of returning a result. Missing artifacts
    /// raise InvalidDataException, and any exception from the permission check or the catalog read
    /// propagates to the caller.
    /// </summary>
    internal async Task<PurchaseDocumentPreview> PreviewAsync(
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        PurchaseDocumentPreviewRequest request,
        CancellationToken cancellationToken)
    {
        HybridEdgeCustomerOperationalArtifactsV1 artifacts = await acquisition.AcquireOrNullAsync(
                binding.AcquisitionRequest, Descriptor, binding.NodeId, cancellationToken)
            ?? throw new InvalidDataException(
                "Alış belgesi kaynakları okunamadı.");
        // The preview is computed inside the try, so the artifacts stay open until it returns and
        // are disposed even if an earlier step throws.
        try
        {
            HybridEdgePurchaseDocumentEvaluator.RequirePermission(
                artifacts.Generations, binding.BusinessId, binding.UserScopeSha256,
                binding.RoleVersion);
            PurchaseDocumentCatalog catalog = await evaluator.ReadCatalogAsync(
                artifacts.Generations, binding.BusinessId, binding.NodeId,
                binding.UserScopeSha256, binding.RoleVersion, cancellationToken);
            return PurchaseDocumentCatalogCalculator.Preview(catalog, request);
        }
        finally { artifacts.Dispose(); }
    }

    public async Task<HybridEdgePosCommandAdmissionEvaluationV2> EvaluateAsync(
        HybridEdgeOperationIntakeRequestV2 request,
        HybridEdgeBundleAcquisitionAuthorityBinding binding,
        CancellationToken cancellationToken)
    {
        // Starting empty lets the finally's ZeroMemory run safely when rejection happens before
        // the payload is encoded.
        byte[] raw = [];
        try
        {
            // The envelope must match the descriptor's types, use schema 1 and carry no branch.
            // CreatedAtUtc must be present, non-default and at zero offset; for example, a time at
            // +03:00 is rejected even if it is the same instant.
            if (request.EntityType != Descriptor.AggregateType ||
                request.OperationType != Descriptor.CommandType ||
                request.SchemaVersion != 1 || request.BranchId is not null ||
                request.CreatedAtUtc is not { } created || created == default ||
                created.Offset != TimeSpan.Zero)
                return Reject(BodyInvalidReason);
            // These UTF-8 bytes are used both for decoding and, copied, in the runtime plan.
            raw = Encoding.UTF8.GetBytes(request.Payload.GetRawText());
            PurchaseDocumentPostRequest input;
            // Only the listed exception types become body-invalid rejections; any other exception
            // escapes both catches.
            try { input = PurchaseDocumentCommandCodec.Decode(raw); }
            catch (Exception error) when (error is ArgumentException or
                InvalidDataException or InvalidOperationException or
                JsonException or OverflowException)
            { return Reject(BodyInvalidReason); }
            // The payload must describe the envelope's own operation. EntityId is the DocumentId
            // in "D" form, and BaseVersion is the invariant-culture text of ExpectedRevision, so
            // revision 7 needs "7". OperationId must equal the posting ID derived from business,
            // document and revision.
            if (input.Document.DocumentId.ToString("D") != request.EntityId ||
                input.Document.ExpectedRevision.ToString(CultureInfo.InvariantCulture) !=
                request.BaseVersion ||
                PurchaseDocumentIdentity.GetPostingId(
                        binding.BusinessId, input.Document.DocumentId,
                        input.Document.ExpectedRevision).ToString("D") !=
                    request.OperationId)
                return Reject(BodyInvalidReason);
            using HybridEdgeCustomerOperationalArtifactsV1? artifacts =
                await acquisition.AcquireOrNullAsync(
                    binding.AcquisitionRequest, Descriptor, binding.NodeId,
                    cancellationToken);
            // Unavailable artifacts ask for online handling instead of rejecting the command.
            if (artifacts is null)
                return HybridEdgePosCommandAdmissionEvaluationV2.RequiresOnline(
                    CatalogUnavailableReason);
            // The permission check is caught separately so that its failures report permission
            // denied rather than review changed.
            try
            {
                HybridEdgePurchaseDocumentEvaluator.RequirePermission(
                    artifacts.Generations, binding.BusinessId, binding.UserScopeSha256,
                    binding.RoleVersion);
            }
            catch (Exception error) when (error is ArgumentException or
                InvalidDataException or InvalidOperationException or
                JsonException or OverflowException)
            { return Reject(PermissionDeniedReason); }
            PurchaseDocumentCatalog catalog = await evaluator.ReadCatalogAsync(
                artifacts.Generations, binding.BusinessId, binding.NodeId,
                binding.UserScopeSha256, binding.RoleVersion, cancellationToken);
            // Listed exceptions from the catalog read or the evaluation fall through to the outer
            // catch and report review changed.
            HybridEdgePurchaseDocumentEvaluation evaluation =
                HybridEdgePurchaseDocumentEvaluator.Evaluate(catalog, input, created);
            // ToArray makes a separate copy, so the plan keeps intact bytes after the finally
            // zeroes raw.
            return HybridEdgePosCommandAdmissionEvaluationV2.Accepted(
                new HybridEdgePosCommandRuntimePlanV2(
                    binding.BusinessId, binding.NodeId, binding.DeviceId, binding.UserId,
                    binding.UserScopeSha256, binding.RoleVersion, request.EntityId,
                    input.Document.ExpectedRevision, raw.ToArray(),
                    evaluation.Evidence.KernelCanonicalInputHash,
                    evaluation.Evidence.DeterministicResultHash, artifacts.Pins,
                    null, default, false, default));
        }
        catch (Exception error) when (error is ArgumentException or
            InvalidDataException or InvalidOperationException or
            JsonException or OverflowException)
        { return Reject(ReviewChangedReason); }
        finally { CryptographicOperations.ZeroMemory(raw); }
    }

    /// <summary>
    /// Rejection helper used for every rejected outcome in EvaluateAsync.
    /// </summary>
    internal static HybridEdgePosCommandAdmissionEvaluationV2 Reject(string reason) =>
        HybridEdgePosCommandAdmissionEvaluationV2.Rejected(reason);
}
