/*
 * Builds, serializes and parses the version 3 command dispatch request. The request pairs a typed
 * dispatch envelope with an operational envelope and carries either a signed admission or an
 * explicit simple-trust marker. Both factory methods go through one private constructor, which
 * checks the envelopes against each other and, when there is an admission, against that admission.
 * A mismatched instance therefore cannot be created. GetCanonicalJsonUtf8 writes members in a
 * fixed order, and Parse accepts only input whose member list is one of four exact shapes and
 * whose bytes equal the re-serialized result. ParseAndVerifyAdmission adds the admission signature
 * check on top of Parse.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DraviLin.Edge.Contracts.Bundles;
using DraviLin.Edge.Contracts.Commands;

namespace DraviLin.Edge.Contracts.Transport;

public sealed class HybridEdgeCommandDispatchRequestV3
{
    public const int CurrentContractVersion = 3;
    /// <summary>
    /// Upper bound in bytes for the canonical request, enforced both when writing and before
    /// parsing, so one limit governs both directions.
    /// </summary>
    public const int MaximumCanonicalRequestBytes = 1344512;

    /// <summary>
    /// Runs every check before any property is set, so a failed binding leaves no partly built
    /// object. The dependency-terminalization pair has three valid combinations: member absent
    /// (false, false), member written as false (false, true) and member written as true (true,
    /// true). The combination (true, false) throws because a true value without its member could
    /// not appear on the wire.
    /// </summary>
    private HybridEdgeCommandDispatchRequestV3(
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        HybridEdgeOperationAdmissionV3? admission,
        bool isDependencyTerminalization,
        bool hasDependencyTerminalizationMember)
    {
        if (isDependencyTerminalization && !hasDependencyTerminalizationMember)
        {
            throw new ArgumentException(
                "A dependency terminalization request must carry its explicit wire member.",
                nameof(hasDependencyTerminalizationMember));
        }

        // Simple-trust requests get only the envelope-to-envelope check. With an admission,
        // RequireExactBinding checks the admission fields and then runs the same operational check
        // itself.
        if (admission is null)
        {
            RequireOperationalBinding(envelope, operationalEnvelope);
        }
        else
        {
            RequireExactBinding(envelope, operationalEnvelope, admission);
        }
        Envelope = envelope; OperationalEnvelope = operationalEnvelope; Admission = admission;
        IsDependencyTerminalization = isDependencyTerminalization;
        HasDependencyTerminalizationMember = hasDependencyTerminalizationMember;
    }

    public int ContractVersion => CurrentContractVersion;
    public HybridEdgeCommandDispatchEnvelopeV2 Envelope { get; }
    public HybridEdgeOperationalCommandEnvelope OperationalEnvelope { get; }
    public HybridEdgeOperationAdmissionV3? Admission { get; }
    /// <summary>
    /// Derived from the absence of an admission rather than stored, so trust mode and admission can
    /// never disagree.
    /// </summary>
    public bool IsSimpleTrust => Admission is null;
    public bool IsDependencyTerminalization { get; }
    public bool HasDependencyTerminalizationMember { get; }

    /// <summary>
    /// Admitted path: the admission must be non-null here, whereas the private constructor treats
    /// null as simple trust.
    /// </summary>
    public static HybridEdgeCommandDispatchRequestV3 Create(
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        HybridEdgeOperationAdmissionV3 admission,
        bool isDependencyTerminalization = false,
        bool hasDependencyTerminalizationMember = false)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(operationalEnvelope);
        ArgumentNullException.ThrowIfNull(admission);
        return new(
            envelope,
            operationalEnvelope,
            admission,
            isDependencyTerminalization,
            hasDependencyTerminalizationMember);
    }

    /// <summary>
    /// Simple-trust path: passes a null admission, so the constructor skips the admission binding
    /// and serialization emits simpleTrust: true instead of an admission member.
    /// </summary>
    public static HybridEdgeCommandDispatchRequestV3 CreateSimpleTrust(
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        bool isDependencyTerminalization = false,
        bool hasDependencyTerminalizationMember = false)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(operationalEnvelope);
        return new(
            envelope,
            operationalEnvelope,
            admission: null,
            isDependencyTerminalization,
            hasDependencyTerminalizationMember);
    }

    /// <summary>
    /// Produces the exact bytes that Parse compares against, so any change to member names, order
    /// or presence here changes what Parse accepts. Members are written in the order admission,
    /// contractVersion, dependencyTerminalization, envelope, operationalEnvelope, simpleTrust, with
    /// absent optional ones omitted. This order must stay in step with the member lists in
    /// RequireExactRoot.
    /// </summary>
    public byte[] GetCanonicalJsonUtf8()
    {
        // Child documents are serialized first. For simple trust the admission buffer stays empty
        // and is never written.
        var admission = Admission?.GetCanonicalJsonUtf8() ?? [];
        var typed = Envelope.GetCanonicalJsonUtf8();
        var operational = OperationalEnvelope.GetCanonicalJsonUtf8();
        try
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream);
            writer.WriteStartObject();
            if (Admission is not null)
            {
                writer.WritePropertyName("admission");
                // Input validation stays on, so malformed JSON from a child serializer throws here
                // instead of ending up inside the request.
                writer.WriteRawValue(admission, skipInputValidation: false);
            }
            writer.WriteNumber("contractVersion", ContractVersion);
            // Keyed on the member flag rather than the value, so a false value is still written
            // when the member was present on input.
            if (HasDependencyTerminalizationMember)
            {
                writer.WriteBoolean("dependencyTerminalization", IsDependencyTerminalization);
            }
            writer.WritePropertyName("envelope");
            writer.WriteRawValue(typed, skipInputValidation: false);
            writer.WritePropertyName("operationalEnvelope");
            writer.WriteRawValue(operational, skipInputValidation: false);
            if (Admission is null)
            {
                writer.WriteBoolean("simpleTrust", true);
            }
            writer.WriteEndObject();
            writer.Flush();
            var bytes = stream.ToArray();
            // The size check applies to the finished document, and an oversized result is wiped
            // before the throw so it never reaches the caller.
            if (bytes.Length > MaximumCanonicalRequestBytes)
            {
                CryptographicOperations.ZeroMemory(bytes);
                throw new InvalidDataException("The V3 dispatch request exceeds its size limit.");
            }
            return bytes;
        }
        finally
        {
            // Runs on success and on every failure, including the size-limit throw, clearing the
            // child buffers. The returned array comes from stream.ToArray and is not one of these
            // buffers.
            CryptographicOperations.ZeroMemory(admission);
            CryptographicOperations.ZeroMemory(typed);
            CryptographicOperations.ZeroMemory(operational);
        }
    }

    /// <summary>
    /// Accepts a request only if it is byte-for-byte canonical. The order is: size check, exact
    /// member shape, contract version, child parsing, construction through the public factories
    /// (which rerun the binding checks), then re-serialization and a fixed-time byte comparison.
    /// For example, reordered members fail the shape check, and extra whitespace between members
    /// passes parsing but fails the final comparison.
    /// </summary>
    public static HybridEdgeCommandDispatchRequestV3 Parse(ReadOnlySpan<byte> canonicalJsonUtf8)
    {
        if (canonicalJsonUtf8.IsEmpty || canonicalJsonUtf8.Length > MaximumCanonicalRequestBytes)
        {
            throw new InvalidDataException("The V3 dispatch request is empty or oversized.");
        }

        // Copies the span into an array so it can be handed to JsonDocument and later wiped in the
        // finally block.
        var input = canonicalJsonUtf8.ToArray();
        // Starts each buffer empty so the finally block can zero all of them whether or not the
        // try reached the line that fills them.
        byte[] admission = [], typed = [], operational = [], output = [];
        try
        {
            using var document = JsonDocument.Parse(input);
            var root = document.RootElement;
            // Fixes which members exist before any GetProperty call, so the lookups below always
            // find their member.
            var shape = RequireExactRoot(root);
            if (root.GetProperty("contractVersion").GetInt32() != CurrentContractVersion)
            {
                throw new InvalidDataException("The V3 dispatch request contract is invalid.");
            }
            typed = Encoding.UTF8.GetBytes(root.GetProperty("envelope").GetRawText());
            operational = Encoding.UTF8.GetBytes(root.GetProperty("operationalEnvelope").GetRawText());
            // When the member is absent the flag stays false and the member is not re-emitted,
            // which keeps the round trip exact.
            var dependencyTerminalization = shape.HasDependencyTerminalizationMember
                ? ReadDependencyTerminalization(root)
                : false;
            var parsedTyped = HybridEdgeCommandDispatchEnvelopeV2.Parse(typed);
            var parsedOperational = HybridEdgeOperationalCommandEnvelope.Parse(operational);
            HybridEdgeCommandDispatchRequestV3 request;
            if (shape.IsSimpleTrust)
            {
                // Only the literal true is accepted; simpleTrust: false or any non-boolean value
                // is rejected.
                if (root.GetProperty("simpleTrust").ValueKind != JsonValueKind.True)
                {
                    throw new InvalidDataException("The V3 simple-trust member is invalid.");
                }
                request = CreateSimpleTrust(
                    parsedTyped,
                    parsedOperational,
                    dependencyTerminalization,
                    shape.HasDependencyTerminalizationMember);
            }
            else
            {
                admission = Encoding.UTF8.GetBytes(root.GetProperty("admission").GetRawText());
                request = Create(
                    parsedTyped,
                    parsedOperational,
                    HybridEdgeOperationAdmissionV3.Parse(admission),
                    dependencyTerminalization,
                    shape.HasDependencyTerminalizationMember);
            }
            // Round-trip check: rejects any form that the field-by-field parsing tolerates but the
            // canonical writer would not produce.
            output = request.GetCanonicalJsonUtf8();
            if (!CryptographicOperations.FixedTimeEquals(input, output))
            {
                throw new InvalidDataException("The V3 dispatch request is not canonical.");
            }
            return request;
        }
        catch (InvalidDataException)
        {
            // InvalidDataException passes through unchanged. The filter below wraps parsing and
            // binding failures into one InvalidDataException, including the ArgumentException the
            // constructor throws on a mismatch. Exception types not listed propagate as they are.
            throw;
        }
        catch (Exception exception) when (
            exception is JsonException or ArgumentException or FormatException or
            InvalidOperationException or OverflowException)
        {
            throw new InvalidDataException("The V3 dispatch request is invalid.", exception);
        }
        finally
        {
            // input is the private copy made above, so wiping it leaves the caller's span
            // untouched.
            CryptographicOperations.ZeroMemory(input);
            CryptographicOperations.ZeroMemory(admission);
            CryptographicOperations.ZeroMemory(typed);
            CryptographicOperations.ZeroMemory(operational);
            CryptographicOperations.ZeroMemory(output);
        }
    }

    /// <summary>
    /// Parse proves only that the parts agree with each other; this method also requires an
    /// admission and checks its signature with the given key. A simple-trust request is rejected
    /// with a CryptographicException instead of being returned unverified, and an invalid signature
    /// also throws rather than returning a value.
    /// </summary>
    public static HybridEdgeCommandDispatchRequestV3 ParseAndVerifyAdmission(
        ReadOnlySpan<byte> canonicalJsonUtf8,
        ECDsa verificationKey)
    {
        ArgumentNullException.ThrowIfNull(verificationKey);
        var request = Parse(canonicalJsonUtf8);
        if (request.Admission is not { } admission)
        {
            throw new CryptographicException(
                "The V3 simple-trust dispatch request carries no admission.");
        }

        return admission.Verify(verificationKey)
            ? request
            : throw new CryptographicException(
                "The V3 dispatch admission signature is invalid.");
    }

    /// <summary>
    /// Shows only the version and trust mode, with envelope and admission content redacted.
    /// </summary>
    public override string ToString()
        => $"{nameof(HybridEdgeCommandDispatchRequestV3)} {{ " +
            $"ContractVersion = {ContractVersion}, " +
            $"IsSimpleTrust = {IsSimpleTrust}, " +
            $"Envelope = [REDACTED], Admission = [REDACTED] }}";

    /// <summary>
    /// Ties every hash and identity field of the admission to the typed envelope, and the
    /// admission's operational hash to a freshly computed hash of the operational envelope. The
    /// operational binding runs only after all of these match, so admitted requests pass both
    /// checks.
    /// </summary>
    private static void RequireExactBinding(
        HybridEdgeCommandDispatchEnvelopeV2 envelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope,
        HybridEdgeOperationAdmissionV3 admission)
    {
        var typed = envelope.Command;
        // The conditions are joined with short-circuit and, so the first mismatch ends evaluation
        // and yields one generic error. The UserId and PermissionLeaseId Guids are rendered with
        // the "D" format (lowercase, hyphenated) and compared ordinally. The envelope strings must
        // therefore use exactly that form: braces or upper case would not match.
        if (ExactHash(envelope.CommandSha256, admission.CommandSha256) &&
            ExactHash(envelope.CommandPayloadSha256, admission.CommandPayloadSha256) &&
            ExactHash(envelope.KernelCanonicalInputHash, admission.KernelCanonicalInputSha256) &&
            ExactHash(envelope.DeterministicResultHash, admission.DeterministicResultSha256) &&
            ExactHash(
                envelope.OperationBoundPrintEvidenceSha256,
                admission.OperationBoundPrintEvidenceSha256) &&
            ExactHash(operationalEnvelope.ComputeCanonicalSha256(), admission.OperationalEnvelopeSha256) &&
            ExactHash(envelope.CapabilityTokenSha256, admission.CapabilityTokenSha256) &&
            ExactHash(
                envelope.RequiredUserPermissionsSha256,
                admission.RequiredUserPermissionsSha256) &&
            typed.BusinessId == admission.BusinessId &&
            typed.BranchId == admission.BranchId &&
            string.Equals(typed.NodeId, admission.NodeId, StringComparison.Ordinal) &&
            string.Equals(typed.DeviceId, admission.LocalDeviceId, StringComparison.Ordinal) &&
            string.Equals(typed.UserId, admission.UserId.ToString("D"), StringComparison.Ordinal) &&
            ExactHash(
                typed.UserScopeSha256,
                admission.UserScopeSha256) &&
            typed.RoleVersion == admission.RoleVersion &&
            string.Equals(
                typed.OfflineLeaseScopeKey,
                admission.OfflineLeaseScopeKey,
                StringComparison.Ordinal) &&
            string.Equals(typed.RequiredCapability, admission.RequiredCapability, StringComparison.Ordinal) &&
            string.Equals(typed.RequiredPermission, admission.RequiredPermission, StringComparison.Ordinal) &&
            string.Equals(
                typed.RequiredLeasePermission,
                admission.RequiredLeasePermission,
                StringComparison.Ordinal) &&
            string.Equals(
                envelope.PermissionLeaseId,
                admission.PermissionLeaseId.ToString("D"),
                StringComparison.Ordinal) &&
            envelope.FencingEpoch == admission.FencingEpoch &&
            string.Equals(typed.EngineVersion, admission.EngineVersion, StringComparison.Ordinal) &&
            string.Equals(typed.CommandType, admission.CommandType, StringComparison.Ordinal) &&
            typed.CommandContractVersion == admission.CommandContractVersion)
        {
            RequireOperationalBinding(envelope, operationalEnvelope);
            return;
        }
        throw new ArgumentException(
            "The admission and dispatch envelope do not match.");
    }

    /// <summary>
    /// Checks that the operational envelope describes the same command as the typed one.
    /// Identifiers, versions, aggregate, actor and creation time must match. The authority must be
    /// the Bridge writer in BridgeOperational mode and compatible with the dispatch envelope's
    /// branch authority. After that, the payloads must agree. The expected aggregate version may
    /// differ only when one of the command-specific current-state binding helpers accepts the pair.
    /// </summary>
    private static void RequireOperationalBinding(
        HybridEdgeCommandDispatchEnvelopeV2 dispatchEnvelope,
        HybridEdgeOperationalCommandEnvelope operationalEnvelope)
    {
        var typed = dispatchEnvelope.Command;
        // The empty then-branch means success falls through to the payload comparison; any failed
        // condition throws in the else branch.
        if (operationalEnvelope.CommandType == typed.CommandType &&
            operationalEnvelope.CommandContractVersion == typed.CommandContractVersion &&
            operationalEnvelope.PayloadSchemaVersion == typed.Descriptor.PayloadSchemaVersion &&
            operationalEnvelope.EngineVersion == typed.EngineVersion &&
            operationalEnvelope.OperationId == typed.OperationId &&
            operationalEnvelope.IdempotencyKey == typed.IdempotencyKey &&
            operationalEnvelope.AggregateType == typed.AggregateType &&
            operationalEnvelope.AggregateId == typed.AggregateId &&
            (operationalEnvelope.ExpectedAggregateVersion == typed.ExpectedAggregateVersion
                || HybridEdgeOperationalCommandPayloadBindingV1.HasExactCashMovementCurrentStateBinding(
                    typed,
                    operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.HasExactInventoryCurrentStateBinding(
                    typed,
                    operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.HasExactKitchenCurrentStateBinding(
                    typed,
                    operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.HasExactDeliveryCurrentStateBinding(
                    typed,
                    operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.
                    HasExactProductSoldOutCurrentStateBinding(typed, operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.
                    HasExactOrderItemMoveCurrentStateBinding(typed, operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.
                    HasExactOrderGuestCountCurrentStateBinding(typed, operationalEnvelope)
                || HybridEdgeOperationalCommandPayloadBindingV1.
                    HasExactOrderItemFireCurrentStateBinding(typed, operationalEnvelope)) &&
            operationalEnvelope.Actor.BusinessId == typed.BusinessId &&
            (long?)operationalEnvelope.Actor.BranchId == typed.BranchId &&
            operationalEnvelope.Actor.NodeId == typed.NodeId &&
            operationalEnvelope.Actor.DeviceId == typed.DeviceId &&
            operationalEnvelope.Actor.UserId == typed.UserId &&
            operationalEnvelope.Actor.RoleVersion == typed.RoleVersion &&
            operationalEnvelope.CreatedAtUtc == typed.CreatedAtUtc &&
            operationalEnvelope.Authority.Mode == "BridgeOperational" &&
            operationalEnvelope.Authority.Writer == "Bridge" &&
            HybridEdgePairedLocalOperationalAuthorityCompatibilityV1
                .MatchesCurrentBranchAuthorityOrCompatibility(
                    operationalEnvelope.Authority,
                    dispatchEnvelope.BranchAuthority))
        {
        }
        else
        {
            throw new ArgumentException(
                "The operational and typed dispatch envelopes do not match.");
        }

        // Starts each buffer empty so the finally block can clear all three even if serialization
        // throws partway.
        byte[] operationalPayload = [], canonicalOperationalPayload = [], typedPayload = [];
        try
        {
            // The operational payload is serialized and then canonicalized so it is compared in
            // canonical form. The typed command supplies its own canonical payload bytes.
            operationalPayload = JsonSerializer.SerializeToUtf8Bytes(operationalEnvelope.Payload);
            canonicalOperationalPayload = CanonicalJsonV1.CanonicalizeToUtf8(operationalPayload);
            typedPayload = typed.GetCanonicalPayloadJsonUtf8();
            if (!HybridEdgeOperationalCommandPayloadBindingV1.Matches(
                    typed,
                    operationalEnvelope,
                    canonicalOperationalPayload,
                    typedPayload))
            {
                throw new ArgumentException(
                    "The operational and typed command payloads do not match.");
            }
        }
        finally
        {
            CryptographicOperations.ZeroMemory(operationalPayload);
            CryptographicOperations.ZeroMemory(canonicalOperationalPayload);
            CryptographicOperations.ZeroMemory(typedPayload);
        }
    }

    /// <summary>
    /// Sends every hash comparison in the binding check through the transport guard's fixed-time
    /// SHA-256 helper.
    /// </summary>
    private static bool ExactHash(string left, string right)
        => HybridEdgeCommandTransportGuardV1.FixedTimeEqualsSha256(left, right);

    /// <summary>
    /// Result of the shape check, saying which of the four accepted member lists the root had.
    /// </summary>
    private readonly record struct RootShape(
        bool HasDependencyTerminalizationMember,
        bool IsSimpleTrust);

    /// <summary>
    /// Accepts only four exact member lists, compared in order with ordinal name matching, which is
    /// the order GetCanonicalJsonUtf8 writes. An object with both admission and simpleTrust, a
    /// duplicate member or members in another order matches none and throws. For example,
    /// [contractVersion, envelope, operationalEnvelope, simpleTrust] yields IsSimpleTrust true with
    /// no dependency member.
    /// </summary>
    private static RootShape RequireExactRoot(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("The V3 dispatch request object is invalid.");
        }
        string[] simple =
        [
            "admission", "contractVersion", "envelope", "operationalEnvelope"
        ];
        string[] withDependencyTerminalization =
        [
            "admission", "contractVersion", "dependencyTerminalization", "envelope",
            "operationalEnvelope"
        ];
        string[] simpleTrust =
        [
            "contractVersion", "envelope", "operationalEnvelope", "simpleTrust"
        ];
        string[] simpleTrustWithDependencyTerminalization =
        [
            "contractVersion", "dependencyTerminalization", "envelope",
            "operationalEnvelope", "simpleTrust"
        ];
        var properties = root.EnumerateObject()
            .Select(static property => property.Name).ToArray();
        if (properties.SequenceEqual(withDependencyTerminalization, StringComparer.Ordinal))
        {
            return new RootShape(
                HasDependencyTerminalizationMember: true,
                IsSimpleTrust: false);
        }
        if (properties.SequenceEqual(simple, StringComparer.Ordinal))
        {
            return new RootShape(
                HasDependencyTerminalizationMember: false,
                IsSimpleTrust: false);
        }
        if (properties.SequenceEqual(simpleTrust, StringComparer.Ordinal))
        {
            return new RootShape(
                HasDependencyTerminalizationMember: false,
                IsSimpleTrust: true);
        }
        if (properties.SequenceEqual(simpleTrustWithDependencyTerminalization, StringComparer.Ordinal))
        {
            return new RootShape(
                HasDependencyTerminalizationMember: true,
                IsSimpleTrust: true);
        }
        throw new InvalidDataException("The V3 dispatch request shape is invalid.");
    }

    /// <summary>
    /// Requires a JSON boolean; a string "true" or a number is rejected.
    /// </summary>
    private static bool ReadDependencyTerminalization(JsonElement root)
    {
        return root.GetProperty("dependencyTerminalization").ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new InvalidDataException(
                "The V3 dependency terminalization member is invalid.")
        };
    }
}
