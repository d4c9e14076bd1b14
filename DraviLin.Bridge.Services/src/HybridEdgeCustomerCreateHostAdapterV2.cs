/*
 * Turns customer-create intake results into fixed host status responses, and checks
 * customer-create V2 commands against two exact bundle generations to produce kernel evidence.
 * EvaluateAsync checks the command contract and then takes the bootstrap generation from pin 0 and
 * the customer read-model generation from pin 1. Evaluate then parses the command payload, checks
 * the aggregate binding and time windows, and maps both snapshots. It runs the customer-create
 * kernel and returns its pre-state and result SHA-256 hashes. Listed parsing and validation
 * failures are rethrown as InvalidDataException, so callers see one failure type.
 */
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;
using DraviLin.Edge.Contracts.Transport;
using DraviLin.PosKernel.Customers;
using DraviLin.PosKernel.EdgeAdapter;
using DraviLin.PosKernel.EdgeAdapter.Customers;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

/// <summary>Host-stable representation of the closed customer-create intake result.</summary>
internal sealed record HybridEdgeCustomerCreateHostResponseV2(
    int StatusCode,
    string ReasonPhrase,
    bool Accepted,
    bool Terminal,
    string? Reason,
    string? OperationId,
    string? ReceiptId,
    long? LocalSequence,
    string? ResultSha256,
    string? StatusPath);

/// <summary>Maps customer-create-only intake results to fixed host responses.</summary>
internal static class HybridEdgeCustomerCreateHostAdapterV2
{
    /// <summary>Returns whether the exact request shape matches this adapter's closed set.</summary>
    internal static bool Matches(HybridEdgeOperationIntakeRequestV2 request) =>
        request.EntityType == "customer" &&
        request.OperationType == "customer.created";

    /// <summary>Creates the customer projection of one intake result.</summary>
    internal static HybridEdgeCustomerCreateHostResponseV2 CreateResponse(
        HybridEdgeCustomerCreateIntakeResultV2 result)
    {
        // Any accepted result maps to 202, whatever its Reason. Otherwise the reason picks the
        // status: "journal_conflict" gives 409 Conflict. Any reason not listed, including a null
        // one, falls through to 503.
        var (status, reason) = result.IsAccepted
            ? (202, "Accepted")
            : result.Reason switch
            {
                "customer_create_body_invalid" =>
                    (400, "Bad Request"),
                "capability_lease_rejected" or "acquisition_binding_rejected" =>
                    (403, "Forbidden"),
                "journal_conflict" or "customer_create_rejected" =>
                    (409, "Conflict"),
                "customer_create_requires_online" =>
                    (422, "Unprocessable Entity"),
                _ => (503, "Service Unavailable")
            };
        var receiptId = result.ReceiptId;
        // Terminal is always false here. StatusPath is null when the receipt id is null or empty;
        // otherwise the id is URI-escaped, so "a/b" becomes
        // "/local-node/hybrid-edge/commands/a%2Fb/status".
        return new(
            status,
            reason,
            result.IsAccepted,
            false,
            result.Reason,
            result.OperationId,
            result.ReceiptId,
            result.LocalSequence,
            result.ResultSha256,
            string.IsNullOrEmpty(receiptId)
                ? null
                : $"/local-node/hybrid-edge/commands/{Uri.EscapeDataString(receiptId)}/status");
    }
}

/// <summary>Evaluates customer-create V2 commands with the exact bootstrap and customer generations.</summary>
internal sealed class HybridEdgeCustomerCreateKernelEvidenceEvaluatorV2 : IHybridEdgeCommandJournalV2KernelEvidenceEvaluator
{
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching when the bundle
    /// payloads are deserialized.
    /// </summary>
    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// May be null. It is passed with the lease's parent branch authority to
    /// AppliesSignedWindowEvidence, and that result decides whether the stale-until bound is
    /// skipped.
    /// </summary>
    private HybridEdgeSimpleTrustPolicy? simpleTrust;

    /// <summary>Creates the evaluator with an explicit closed simple-trust policy.</summary>
    public HybridEdgeCustomerCreateKernelEvidenceEvaluatorV2(HybridEdgeSimpleTrustPolicy? simpleTrust = null) =>
        this.simpleTrust = simpleTrust;

    /// <inheritdoc />
    public ValueTask<HybridEdgeCommandKernelEvidenceV2> EvaluateAsync(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet exactGenerations,
        HybridEdgeOfflineCapabilityLeaseBinding offlineLeaseBinding,
        CancellationToken cancellationToken)
    {
        // These null checks sit outside the try, so they throw ArgumentNullException directly
        // instead of being wrapped as invalid evidence.
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(exactGenerations);
        ArgumentNullException.ThrowIfNull(offlineLeaseBinding);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            RequireCommand(command);
            // Bootstrap must sit at pin index 0 and the customer read model at index 1.
            // RequireCommand has already ensured there are exactly two pins, so both indexes are
            // in range.
            var bootstrap = RequireGeneration(command, exactGenerations, "pos-bootstrap-v1", 0);
            var customers = RequireGeneration(command, exactGenerations, "pos-customer-read-v1", 1);
            return ValueTask.FromResult(Evaluate(
                command, bootstrap, customers,
                HybridEdgeSimpleTrustPolicy.AppliesSignedWindowEvidence(simpleTrust, offlineLeaseBinding.ParentBranchAuthority), cancellationToken));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged so callers can tell it apart from bad evidence.
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException or
            InvalidOperationException or
            System.Text.Json.JsonException or
            KeyNotFoundException or
            NotSupportedException or
            OverflowException or
            PosBootstrapKernelSnapshotMappingException)
        {
            // Only the listed exception types are wrapped; any other exception escapes unchanged.
            throw new InvalidDataException(
                "The exact customer-create V2 kernel evidence is invalid.", exception);
        }
    }

    private static HybridEdgeCommandKernelEvidenceV2 Evaluate(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGeneration bootstrap,
        HybridEdgeCommandJournalV2ExactGeneration customers,
        bool signedWindowsAreEvidence,
        CancellationToken cancellationToken)
    {
        // It starts as an empty array so the finally block can zero it even when reading the
        // payload throws. The parsed document is disposed when the try block ends, before the
        // zeroing.
        var payloadMemory = Array.Empty<byte>();
        try
        {
            payloadMemory = command.GetCanonicalPayloadJsonUtf8();
            using var payload = System.Text.Json.JsonDocument.Parse(payloadMemory);
            // A create must target a new aggregate. The command's aggregate id must equal
            // CustomerStableSyncId by ordinal comparison, and the expected version must be 0.
            if (!HybridEdgePosCustomerCreateCommandV1.TryParse(payload.RootElement, out var customerCommand) ||
                customerCommand is null ||
                !string.Equals(command.AggregateId, customerCommand.CustomerStableSyncId, StringComparison.Ordinal) ||
                command.ExpectedAggregateVersion != 0)
                throw new InvalidDataException("The customer-create aggregate binding is invalid.");
            foreach (var generation in (ReadOnlySpan<HybridEdgeCommandJournalV2ExactGeneration>)[bootstrap, customers])
            {
                // CreatedAtUtc earlier than IssuedAtUtc always fails. The StaleUntilUtc bound
                // applies only when signed windows are not evidence. For example, with issued
                // 10:00 and stale-until 12:00, a 12:30 command fails unless signed windows apply,
                // and a 9:59 command always fails.
                if (command.CreatedAtUtc < generation.IssuedAtUtc ||
                    !signedWindowsAreEvidence && command.CreatedAtUtc > generation.StaleUntilUtc)
                    throw HybridEdgeArtifactTemporalException.Create(command.CreatedAtUtc, generation, [bootstrap, customers]);
            }

            // The bootstrap pin's PayloadSha256 is passed as the digest, together with the
            // command's business, user scope and role version.
            var bootstrapSnapshot = PosBootstrapKernelSnapshotMapper.MapCanonicalPayloadWithTrustedDigest(
                bootstrap.CanonicalPayloadUtf8,
                bootstrap.Pin.PayloadSha256,
                command.BusinessId,
                command.UserScopeSha256,
                command.RoleVersion);
            var readModel = JsonSerializer.Deserialize<PosOperationalReadModelPayloadV1>(customers.CanonicalPayloadUtf8.Span, WebJson);
            // The customer bundle must match the command's business, role version and user scope,
            // and it must have no branch. It must also carry exactly one resource, named
            // customerContacts.
            if (readModel?.BundleType != "pos-customer-read-v1" ||
                readModel.Scope.BusinessId != command.BusinessId ||
                readModel.Scope.BranchId.HasValue ||
                readModel.Scope.RoleVersion != command.RoleVersion ||
                readModel.Scope.UserScopeSha256 != command.UserScopeSha256 ||
                readModel.Resources.Count != 1 ||
                readModel.Resources[0].Name != "customerContacts")
                throw new InvalidDataException("The exact customer bundle scope is invalid.");
            // The contacts resource is deserialized separately, and its business id must again
            // match the command.
            var contactPayload = JsonSerializer.Deserialize<PosCustomerContactPayloadV1>(readModel.Resources[0].Data, WebJson);
            if (contactPayload?.BusinessId != command.BusinessId)
                throw new InvalidDataException("The exact customer contact payload is invalid.");

            // This is the last cancellation check before the kernel runs.
            cancellationToken.ThrowIfCancellationRequested();
            // The kernel input has no branch id, and the snapshot versions come from both pins.
            // The customer snapshot is built from the customer pin's digest and the deserialized
            // contacts.
            var result = PosCustomerCreateRuntimeAdapter.Execute(
                new(
                    command.BusinessId,
                    null,
                    command.NodeId,
                    command.DeviceId,
                    command.UserId,
                    command.UserScopeSha256,
                    command.RoleVersion,
                    bootstrap.Pin.SnapshotVersion,
                    customers.Pin.SnapshotVersion,
                    command.OperationId,
                    command.IdempotencyKey,
                    command.CreatedAtUtc,
                    new PosCustomerCreateCommand(
                        customerCommand.CustomerStableSyncId,
                        0,
                        customerCommand.Name,
                        customerCommand.Phone,
                        customerCommand.Email,
                        customerCommand.Address,
                        customerCommand.IsActive)),
                bootstrapSnapshot,
                HybridEdgeCustomerBundleSnapshotProvider.CreateKernelSnapshot(
                    customers.Pin.PayloadSha256,
                    contactPayload.Contacts));
            // A kernel rejection is not returned as a result. Anything but Accepted with two
            // well-formed hashes becomes InvalidDataException.
            if (result.Disposition != PosCustomerCreateDisposition.Accepted ||
                !IsSha256(result.PreStateSha256) ||
                !IsSha256(result.ResultSha256))
                throw new InvalidDataException("The customer-create kernel did not produce accepted evidence.");
            return new(result.PreStateSha256, result.ResultSha256);
        }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(payloadMemory); }
    }

    /// <summary>
    /// The descriptor must be the very instance the registry returns for customer.created version 1
    /// with the customer-create kernel; an equal copy fails. The command must also carry exactly
    /// two pins and no branch.
    /// </summary>
    private static void RequireCommand(HybridEdgeTypedPosCommandV2 command)
    {
        if (!ReferenceEquals(HybridEdgePosCommandRegistryV2.Require(
                "customer.created",
                1,
                "pos-customer-create-kernel-v1"), command.Descriptor) ||
            command.BundlePins.Length != 2 || command.BranchId.HasValue)
            throw new InvalidDataException("The command is not the registered customer.created V2 contract.");
    }

    private static HybridEdgeCommandJournalV2ExactGeneration RequireGeneration(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandJournalV2ExactGenerationSet generations,
        string bundleType,
        int index)
    {
        // The generation set must hold exactly two entries, and the pin at the given index must
        // name the expected bundle type.
        if (generations.Generations.Length != 2 || command.BundlePins[index].BundleType != bundleType)
            throw new InvalidDataException("Customer-create requires exact bootstrap and customer pins.");
        var generation = generations.Require(bundleType);
        // The generation found by bundle type must carry a pin equal, by object.Equals, to the
        // command's pin at the same index.
        if (!object.Equals(generation.Pin, command.BundlePins[index]))
            throw new InvalidDataException("The customer-create generation does not match its pin.");
        return generation;
    }

    /// <summary>
    /// Only 64 lowercase hex digits pass, so an uppercase hash or one of any other length is
    /// rejected.
    /// </summary>
    private static bool IsSha256(string? value) =>
        value is not null && value.Length == 64 && value.All(character =>
            character is >= '0' and <= '9' or >= 'a' and <= 'f');
}
