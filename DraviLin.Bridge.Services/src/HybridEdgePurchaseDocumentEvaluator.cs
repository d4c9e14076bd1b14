/*
 * Validates an offline purchase-document post against signed local bundles and this node's SQLite
 * overlay state, then computes its result evidence. EvaluateAsync checks the command against its
 * lease and pinned bundle generations and requires purchasing permission from the bootstrap
 * bundle. It then decodes the payload and rebuilds the purchase catalog inside the caller's
 * transaction from the stock bundle's recorded responses with local aggregate overlays applied.
 * Evaluate runs the preview, balance and posting calculations on that catalog, and every failed
 * check surfaces as InvalidDataException.
 */
using System.IO;
using System.Collections.Immutable;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.Shared.Authorization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using DraviLin.Shared.Purchasing;

namespace DraviLin.Bridge.Services;

internal sealed class HybridEdgePurchaseDocumentEvaluator
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching, for both the stock
    /// payload and the catalog response body.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly LocalNodeDatabaseService _database;
    private readonly HybridEdgeAggregateOverlayStoreV2 _overlays;
    private readonly HybridEdgeCommandDispatchResponseVerifierV2 _verifier;
    private readonly HybridEdgeSimpleTrustPolicy? _simpleTrust;
    private readonly HybridEdgeReadProjectionQuarantineRegistry? _quarantine;
    private readonly ILogger _logger;

    public HybridEdgePurchaseDocumentEvaluator(
        LocalNodeDatabaseService database,
        HybridEdgeAggregateOverlayStoreV2 overlays,
        HybridEdgeCommandDispatchResponseVerifierV2 verifier,
        HybridEdgeSimpleTrustPolicy? simpleTrust = null,
        HybridEdgeReadProjectionQuarantineRegistry? quarantine = null,
        ILogger<HybridEdgePurchaseDocumentEvaluator>? logger = null)
    {
        _database = database;
        _overlays = overlays;
        _verifier = verifier;
        _simpleTrust = simpleTrust;
        _quarantine = quarantine;
        _logger = logger ?? Microsoft.Extensions.Logging.Abstractions.NullLogger<HybridEdgePurchaseDocumentEvaluator>.Instance;
    }

    /// <summary>Bağımsız okuma: imzalı stok bundle'ı + aggregate overlay.</summary>
    internal async Task<PurchaseDocumentCatalog> ReadCatalogAsync(
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        int businessId,
        string nodeId,
        string userScope,
        int roleVersion,
        CancellationToken cancellationToken)
    {
        // A standalone read opens its own connection and a non-deferred transaction, so all
        // overlay reads below run in one transaction.
        await using var connection = await _database.OpenConnectionAsync(cancellationToken).ConfigureAwait(false);
        await using var transaction = connection.BeginTransaction(deferred: false);
        var catalog = await ReadCatalogAsync(
                connection,
                transaction,
                generations,
                businessId,
                nodeId,
                userScope,
                roleVersion,
                cancellationToken)
            .ConfigureAwait(false);
        // The commit happens only after the catalog is fully built; if any check throws, the
        // transaction is disposed uncommitted and rolled back.
        await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
        return catalog;
    }

    /// <summary>
    /// Shared by the standalone read and EvaluateAsync: operationId and documentId stay null for a
    /// plain read and carry the command's values when a post is evaluated, and both are handed to
    /// the stock writer.
    /// </summary>
    private async Task<PurchaseDocumentCatalog> ReadCatalogAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        int businessId,
        string nodeId,
        string userScope,
        int roleVersion,
        CancellationToken cancellationToken,
        string? operationId = null,
        string? documentId = null)
    {
        // The stock bundle must carry a verified envelope signature and its canonical bytes must
        // hash to the pinned SHA-256; otherwise nothing from it is used.
        var stockGeneration = generations.Require("pos-stock-recipe-read-v1");
        if (!stockGeneration.IsEnvelopeSignatureVerified ||
            CanonicalJsonV1.ComputeSha256Hex(stockGeneration.CanonicalPayloadUtf8.Span) != stockGeneration.Pin.PayloadSha256)
            throw Invalid();

        var stockPayload = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(
            stockGeneration.CanonicalPayloadUtf8.Span,
            Json) ?? throw Invalid();
        // The decoded payload must be the stock bundle type and scoped to exactly this business,
        // user scope hash and role version, all compared ordinally.
        if (!string.Equals(stockPayload.BundleType, "pos-stock-recipe-read-v1", StringComparison.Ordinal) ||
            stockPayload.Scope.BusinessId != businessId ||
            !StringComparer.Ordinal.Equals(stockPayload.Scope.UserScopeSha256, userScope) ||
            stockPayload.Scope.RoleVersion != roleVersion)
            throw Invalid();

        // Single throws unless exactly one resource is named responses, and a null index is
        // rejected as well.
        var stockIndex = stockPayload.Resources
            .Single(r => string.Equals(r.Name, "responses", StringComparison.Ordinal))
            .ReadResponseIndex(false) ?? throw Invalid();

        // Overlays are read in the same transaction, keyed to the bundle's capture time and
        // checked with the dispatch response verifier.
        var overlaySet = await _overlays.ReadStockOverlaySetInTransactionAsync(
                connection,
                transaction,
                businessId,
                nodeId,
                stockPayload.CapturedAtUtc,
                _verifier,
                cancellationToken)
            .ConfigureAwait(false);

        // Replays the recorded responses through the stock writer with the overlay's inventory
        // lifecycle evidence, retired operation ids and cloud versions; the other projection
        // fields are left null, empty or false.
        var result = HybridEdgeStockWriterBaseV1.Apply(
            new HybridEdgeOfflineReadProjectionV1(
                "pos-stock-recipe-read-v1",
                stockIndex,
                businessId,
                nodeId,
                [],
                null,
                null,
                null,
                null,
                overlaySet.InventoryLifecycleEvidence,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                false,
                null,
                null,
                null,
                false,
                null,
                overlaySet.RetiredStockPresentOperationIds,
                null,
                overlaySet.InventoryStockCloudVersions),
            overlaySet.AggregateEntries,
            "purchase-document.post",
            businessId,
            false,
            operationId,
            documentId,
            _simpleTrust,
            _quarantine,
            _logger,
            cancellationToken);

        // Exactly one catalog response must exist in the result, and only status 200 is accepted.
        var catalogResponse = result.Responses.Single(r => r.RequestKey == "GET /api/v1/purchase-documents/catalog");
        if (catalogResponse.Status != 200)
            throw Invalid();
        var catalog = JsonSerializer.Deserialize<PurchaseDocumentCatalog>(catalogResponse.Body, Json);
        if (catalog is null)
            throw Invalid();
        // A catalog body for another business is rejected even though the bundle scope already
        // matched.
        if (catalog.BusinessId != businessId)
            throw Invalid();
        return catalog;
    }

    internal async Task<HybridEdgePurchaseDocumentEvaluation> EvaluateAsync(
        SqliteConnection connection,
        SqliteTransaction transaction,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        HybridEdgeOfflineCapabilityLeaseBinding lease,
        CancellationToken cancellationToken)
    {
        // Cheap structural checks come first: a purchase-document post with no branch, bound to
        // this lease's id and fencing epoch, and pinning exactly as many bundles as the generation
        // set holds.
        if (command.CommandType != "purchase-document.post" ||
            command.BranchId is not null ||
            command.PermissionLeaseId != lease.LeaseId ||
            command.FencingEpoch != lease.FencingEpoch ||
            command.BundlePins.Length != generations.Generations.Length)
            throw Invalid();
        // Each pin must resolve to a signature-verified generation whose pin equals it and whose
        // canonical payload hash matches it.
        foreach (var pin in command.BundlePins)
        {
            var generation = generations.Require(pin.BundleType);
            if (!generation.IsEnvelopeSignatureVerified ||
                generation.Pin != pin ||
                CanonicalJsonV1.ComputeSha256Hex(generation.CanonicalPayloadUtf8.Span) != pin.PayloadSha256)
                throw Invalid();
        }

        // Permission is checked before the payload is decoded, so a command without permission
        // never reaches the codec.
        RequirePermission(generations, command.BusinessId, command.UserScopeSha256, command.RoleVersion);
        // The canonical payload buffer is zeroed in the finally block once decoding and evaluation
        // end, whether they succeed or throw.
        var payload = command.GetCanonicalPayloadJsonUtf8();
        try
        {
            var request = PurchaseDocumentCommandCodec.Decode(payload);
            // The decoded document must match the envelope: its id in D format equals AggregateId,
            // its expected revision equals the expected aggregate version, and the posting id
            // derived from business, document and revision equals OperationId.
            if (!string.Equals(request.Document.DocumentId.ToString("D"), command.AggregateId, StringComparison.Ordinal) ||
                request.Document.ExpectedRevision != command.ExpectedAggregateVersion ||
                !string.Equals(
                    PurchaseDocumentIdentity.GetPostingId(
                        command.BusinessId,
                        request.Document.DocumentId,
                        request.Document.ExpectedRevision).ToString("D"),
                    command.OperationId,
                    StringComparison.Ordinal))
                throw Invalid();

            // The catalog is rebuilt on the caller's connection and transaction, with this
            // command's operation and aggregate ids passed to the stock writer.
            var catalog = await ReadCatalogAsync(
                    connection,
                    transaction,
                    generations,
                    command.BusinessId,
                    command.NodeId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    cancellationToken,
                    command.OperationId,
                    command.AggregateId)
                .ConfigureAwait(false);
            return Evaluate(catalog, request, command.CreatedAtUtc);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payload); }
    }

    internal static HybridEdgePurchaseDocumentEvaluation Evaluate(
        PurchaseDocumentCatalog catalog,
        PurchaseDocumentPostRequest request,
        DateTimeOffset trustedTime)
    {
        // Refuses credit notes, a missing received date, and a date more than five minutes past
        // trusted time: with trusted 12:00, 12:04 passes but 12:06 fails. A correction must repeat
        // the received date already stored for its document, so correcting a document absent from
        // the catalog fails too.
        if (request.Document.DocumentType == "CreditNote" ||
            request.ReceivedAt == default || request.ReceivedAt > trustedTime.AddMinutes(5) ||
            (request.Document.IsCorrection &&
             catalog.Documents.SingleOrDefault(d => d.Id == request.Document.DocumentId)?.ReceivedAt != request.ReceivedAt))
            throw Invalid();

        // Preview errors report the first issue's message and fall back to a generic text when
        // there is none.
        var preview = PurchaseDocumentCatalogCalculator.Preview(catalog, request.Document, null);
        if (!preview.IsValid)
            throw new InvalidDataException(preview.Issues.FirstOrDefault()?.Message ?? "Belge hesabı geçersiz.");
        // Balances are derived from the catalog and the validated preview, and both feed the
        // posting calculation.
        var balances = PurchaseDocumentCatalogCalculator.Balances(catalog, preview);
        var calculation = PurchaseDocumentPostingCalculator.Calculate(catalog.BusinessId, request, preview, balances);
        if (!calculation.IsValid)
            throw new InvalidDataException(calculation.Issues.FirstOrDefault()?.Message ?? "Belge girişi geçersiz.");
        // The result records the next revision (expected revision 3 yields 4) together with the
        // posting id, status and effects hash.
        var result = PurchaseDocumentCanonicalResult.Create(
            request.Document.DocumentId,
            calculation.PostingId,
            request.Document.ExpectedRevision + 1,
            calculation.Status,
            calculation.EffectsSha256);
        // The evidence pairs a hash of business, request, review hash and balances with the result
        // hash; preview and balances are returned to the caller.
        return new(
            new HybridEdgeCommandKernelEvidenceV2(
                PurchaseDocumentIdentity.GetPayloadHash((catalog.BusinessId, request, preview.ReviewSha256, balances)),
                result.Sha256),
            preview,
            balances);
    }

    internal static void RequirePermission(HybridEdgeCommandJournalV2ExactGenerationSet generations, int businessId, string userScope, int roleVersion)
    {
        // Permissions come only from a signature-verified bootstrap bundle, mapped with its pinned
        // digest for this business, user scope and role version.
        var bootstrap = generations.Require("pos-bootstrap-v1");
        if (!bootstrap.IsEnvelopeSignatureVerified)
            throw Invalid();
        var snapshot = DraviLin.PosKernel.EdgeAdapter.PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
            bootstrap.CanonicalPayloadUtf8, bootstrap.Pin.PayloadSha256, businessId, userScope, roleVersion);
        var permissions = snapshot.GrantedPermissions.Select(Permissions.ResolveHybridTransportPermission).ToHashSet(StringComparer.Ordinal);
        // Business owners pass; anyone else needs both the purchasing and the cost view
        // permission.
        if (!snapshot.IsBusinessOwner &&
            (!permissions.Contains("Permissions.Inventory.Purchasing") || !permissions.Contains("Permissions.Inventory.CostView")))
            throw Invalid();
    }

    /// <summary>
    /// One shared message covers every authorization and local-basis failure, so the text does not
    /// reveal which check failed.
    /// </summary>
    private static InvalidDataException Invalid() => new("Alış belgesi yetkisi veya yerel kayıt dayanağı doğrulanamadı.");
}
