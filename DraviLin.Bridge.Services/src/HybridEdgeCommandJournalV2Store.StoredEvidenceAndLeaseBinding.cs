/*
 * Re-verifies journalled Hybrid Edge V2 commands and resolves the offline capability lease binding
 * they run under. IsStoredEvidenceValidAsync takes a StoredBinding row and checks its identity
 * fields. It then decrypts and hashes the command blob and re-parses it. After that it compares
 * pins, print-proof evidence, kernel evidence, dependencies and the request fingerprint against
 * what is stored, returning false at the first mismatch. ResolveVerifiedLeaseBindingAsync loads
 * either the current active lease or the exact historical one from the lease state store. It
 * returns a binding rebuilt from that persisted state only when the caller's binding agrees with
 * it, and both paths share the static helpers for strict comparisons, canonical GUID and lowercase
 * SHA-256 checks, protection contexts and buffer zeroing.
 */
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

internal sealed partial class HybridEdgeCommandJournalV2Store : IHybridEdgeCommandDispatchStoreV2, IHybridEdgeLocalCurrentPaymentJournalV1
{
    /// <summary>
    /// Checks run cheapest first and each returns false at once, so later steps can rely on the
    /// earlier ones having held; for example, the kernel evaluators and the fingerprint only ever
    /// see a command whose canonical bytes equal the stored plaintext. Exceptions of the kinds
    /// listed in the filter also give false, while cancellation and any other exception type
    /// propagate to the caller.
    /// </summary>
    private async Task<bool> IsStoredEvidenceValidAsync(
        Microsoft.Data.Sqlite.SqliteConnection connection,
        Microsoft.Data.Sqlite.SqliteTransaction transaction,
        StoredBinding stored,
        CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally block can wipe whichever buffers were filled
        // before an early return or an exception.
        byte[]? plaintext = null;
        byte[]? canonical = null;
        byte[]? payload = null;
        try
        {
            // Runs before decryption, so a row with a set BranchId, a missing or empty device,
            // token or principal-lease id, or a malformed hash never reaches the protector.
            if (!HasValidStoredIdentity(stored))
            {
                return false;
            }

            // The decrypted bytes must hash to the stored command hash before they are parsed, so
            // a blob that decrypts to different content is rejected without running the parser.
            plaintext = UnprotectCommand(stored);
            if (!string.Equals(ComputeSha256(plaintext), stored.CommandSha256, StringComparison.Ordinal))
            {
                return false;
            }
            // Parsing alone is not enough: the command is re-serialised in canonical form and must
            // equal the plaintext byte for byte, so stored JSON with reordered keys or extra
            // whitespace fails even when it parses to the same values.
            var command = HybridEdgeTypedPosCommandV2.Parse(plaintext);
            canonical = command.GetCanonicalJsonUtf8();
            payload = command.GetCanonicalPayloadJsonUtf8();
            if (!plaintext.AsSpan().SequenceEqual(canonical) ||
                !IsStoredCommandBindingExact(stored, command) ||
                !string.Equals(ComputeSha256(payload), stored.CommandPayloadSha256, StringComparison.Ordinal))
            {
                return false;
            }

            // Pins are read on the caller's connection and transaction, the same ones the proof,
            // generation and dependency checks below use.
            var storedPins = await ReadStoredPinsAsync(
                connection,
                transaction,
                stored.OperationId,
                cancellationToken).ConfigureAwait(false);
            if (!PinsAreExact(command, storedPins))
            {
                return false;
            }
            // Print-intent proof evidence is checked against a lease binding rebuilt from the
            // stored row, with the parent authority left unbound because none is passed here.
            if (!await HybridEdgeOperationBoundPrintIntentSideEffectV1.HasValidStoredProofEvidenceAsync(
                    connection,
                    transaction,
                    command,
                    CreateStoredOfflineLeaseBinding(stored),
                    cancellationToken)
                .ConfigureAwait(false))
            {
                return false;
            }

            // The generation result is disposable and is disposed when the try block ends, after
            // the kernel evaluation and the dependency check have used it.
            using var exactGenerations = await _exactGenerationReader.ReadAsync(
                connection,
                transaction,
                command,
                CreateStoredOfflineLeaseBinding(stored),
                cancellationToken)
                .ConfigureAwait(false);
            // The evaluator is chosen by runtime type. The POS evaluator receives the stored
            // kernel hashes as existing evidence, and the payment-refund evaluator re-evaluates
            // from connection and transaction without them. Any other evaluator falls back to
            // EvaluateAsync, which gets neither the connection nor the transaction.
            var kernelEvidence = _kernelEvidenceEvaluator is
                HybridEdgePosCommandKernelEvidenceEvaluatorV2 posEvaluator
                ? await posEvaluator.EvaluateExistingAsync(
                        connection,
                        transaction,
                        command,
                        exactGenerations,
                        CreateStoredOfflineLeaseBinding(stored),
                        new HybridEdgeCommandKernelEvidenceV2(
                            stored.KernelCanonicalInputHash,
                            stored.DeterministicResultHash),
                        cancellationToken)
                    .ConfigureAwait(false)
                : _kernelEvidenceEvaluator is
                    HybridEdgePosPaymentRefundKernelEvidenceEvaluator paymentRefundEvaluator
                    ? await paymentRefundEvaluator.EvaluateExistingAsync(
                            connection,
                            transaction,
                            command,
                            exactGenerations,
                            CreateStoredOfflineLeaseBinding(stored),
                            cancellationToken)
                        .ConfigureAwait(false)
                    : await _kernelEvidenceEvaluator.EvaluateAsync(
                            command,
                            exactGenerations,
                            CreateStoredOfflineLeaseBinding(stored),
                            cancellationToken)
                        .ConfigureAwait(false);
            // Both recomputed hashes must be well formed and equal the stored ones;
            // FixedTimeSha256Equals compares the decoded 32-byte values in fixed time rather than
            // the strings.
            if (!IsSha256(kernelEvidence.KernelCanonicalInputHash) ||
                !IsSha256(kernelEvidence.DeterministicResultHash) ||
                !FixedTimeSha256Equals(
                    stored.KernelCanonicalInputHash,
                    kernelEvidence.KernelCanonicalInputHash) ||
                !FixedTimeSha256Equals(
                    stored.DeterministicResultHash,
                    kernelEvidence.DeterministicResultHash))
            {
                return false;
            }
            // The dependency set is checked against the same exact generations that fed the kernel
            // evaluation.
            if (!await HasExactDependencySetAsync(
                    connection,
                    transaction,
                    command,
                    stored,
                    exactGenerations,
                    cancellationToken)
                .ConfigureAwait(false))
            {
                return false;
            }
            // The final check recomputes the request fingerprint from the parsed command, the
            // stored kernel hashes and payload hash, the lease binding, and the stored
            // branch-authority epoch and digest. A change in any of those inputs changes the
            // string, and the row is rejected.
            return string.Equals(
                HybridEdgeCommandJournalV2Fingerprint.Compute(
                    command,
                    new HybridEdgeCommandKernelEvidenceV2(
                        stored.KernelCanonicalInputHash,
                        stored.DeterministicResultHash),
                    stored.CommandPayloadSha256,
                    CreateStoredOfflineLeaseBinding(stored),
                    new HybridEdgeCommandBranchAuthorityBindingV1(
                        stored.BranchAuthorityEpoch,
                        stored.BranchAuthorityDigestSha256)),
                stored.RequestFingerprintSha256,
                StringComparison.Ordinal);
        }
        catch (Exception exception) when (
            exception is ArgumentException ||
            exception is InvalidDataException ||
            exception is InvalidOperationException ||
            exception is CryptographicException ||
            exception is System.Text.Json.JsonException ||
            exception is FormatException ||
            exception is OverflowException)
        {
            // Malformed data, failed decryption, bad JSON and numeric overflow all mark the stored
            // evidence as invalid instead of surfacing as errors.
            return false;
        }
        finally
        {
            // The plaintext and both canonical forms hold decrypted command content, so they are
            // wiped on every exit path; Zero accepts the nulls left by an early return.
            Zero(plaintext);
            Zero(canonical);
            Zero(payload);
        }
    }

    /// <summary>
    /// Rebuilds the lease binding purely from stored columns. A missing device, token or
    /// principal-lease id throws InvalidDataException. When no parent branch authority is supplied,
    /// the value from CreateUnboundParentAuthority is used instead.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseBinding CreateStoredOfflineLeaseBinding(
        StoredBinding stored,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2? parentBranchAuthority = null)
    {
        return new HybridEdgeOfflineCapabilityLeaseBinding(
            stored.PermissionLeaseId,
            stored.FencingEpoch,
            stored.CapabilityTokenSha256,
            stored.CloudBridgeDeviceId ?? throw new InvalidDataException(
                "The stored cloud Bridge device binding is unavailable."),
            stored.BridgeTokenId ?? throw new InvalidDataException(
                "The stored Bridge token binding is unavailable."),
            stored.ParentPrincipalLeaseId ?? throw new InvalidDataException(
                "The stored parent principal lease binding is unavailable."),
            parentBranchAuthority ??
                HybridEdgeOfflineCapabilityLeaseBinding.CreateUnboundParentAuthority(),
            stored.RequiredUserPermissions,
            stored.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Returns the binding the append must use, and the result always comes from persisted lease
    /// state. With no stored row, the caller's binding is the reference and the current active
    /// lease is loaded. With a stored row, the stored columns are the reference, the caller must
    /// agree with them, and the exact historical lease is loaded by id, epoch, token hash and
    /// parent principal lease.
    /// </summary>
    private async ValueTask<HybridEdgeOfflineCapabilityLeaseBinding> ResolveVerifiedLeaseBindingAsync(
        HybridEdgeCommandJournalV2AppendRequest request,
        StoredBinding? stored,
        CancellationToken cancellationToken)
    {
        // Without a lease state store no binding can be checked, so the call fails instead of
        // returning the caller's binding unchecked.
        if (_offlineLeaseStateStore == null)
        {
            throw new InvalidDataException(
                "The persisted V2 offline capability lease state is unavailable.");
        }

        try
        {
            var requested = request.OfflineLeaseBinding;
            // For a stored row, only the parent branch authority comes from the request, because
            // CreateStoredOfflineLeaseBinding takes it as a parameter rather than reading it from
            // the row; every other field comes from the stored columns.
            var authoritative = stored == null
                ? requested
                : CreateStoredOfflineLeaseBinding(
                    stored,
                    requested.ParentBranchAuthority);
            if (stored != null && !LeaseBindingsEqual(requested, authoritative))
            {
                throw new InvalidDataException(
                    "The caller lease binding does not match the stored command authority.");
            }

            var identity = CreateLeaseStateIdentity(request.Command, authoritative);
            // Parsed before either lookup, so a non-canonical lease id fails with
            // InvalidDataException even on the active-lease path, where the id is not passed to
            // the store.
            var leaseId = ParseCanonicalLeaseId(authoritative.LeaseId);
            var state = stored == null
                ? await _offlineLeaseStateStore.LoadActiveAsync(
                        identity,
                        authoritative.ParentPrincipalLeaseId,
                        cancellationToken)
                    .ConfigureAwait(false)
                : await _offlineLeaseStateStore.FindExactAsync(
                        identity,
                        leaseId,
                        authoritative.FencingEpoch,
                        authoritative.CapabilityTokenSha256,
                        authoritative.ParentPrincipalLeaseId,
                        cancellationToken)
                    .ConfigureAwait(false);
            // A found state is still compared field by field against the command and the binding,
            // so a returned lease with a different epoch, token, device or parent authority is
            // refused.
            if (state == null || !LeaseStateMatchesCommandAndBinding(
                state,
                request.Command,
                identity,
                authoritative))
            {
                throw new InvalidDataException(
                    stored == null
                        ? "The current active V2 offline capability lease is unavailable."
                        : "The exact historical V2 offline capability lease is unavailable.");
            }

            // The binding rebuilt from state is compared again with the request and, for a stored
            // row, with the stored authority. This also covers the permission list and its hash,
            // which LeaseStateMatchesCommandAndBinding does not compare.
            var canonical = CreateCanonicalLeaseBinding(state);
            if (!LeaseBindingsEqual(requested, canonical) ||
                (stored != null && !LeaseBindingsEqual(authoritative, canonical)))
            {
                throw new InvalidDataException(
                    "The caller lease binding does not match persisted V2 authority.");
            }
            return canonical;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (InvalidDataException)
        {
            throw;
        }
        catch (Exception exception) when (exception is ArgumentException ||
                                          exception is InvalidOperationException ||
                                          exception is HybridEdgeOfflineCapabilityLeaseStateUnavailableExceptionV2)
        {
            throw new InvalidDataException(
                "The persisted V2 offline capability lease state is unavailable.",
                exception);
        }
    }

    /// <summary>
    /// Builds the identity that the lease state store is queried with. The user id must be a
    /// non-empty GUID in lowercase hyphenated form: an uppercase id parses, but its ToString("D")
    /// is lowercase, so the ordinal comparison fails and the id is rejected.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseStateIdentityV2 CreateLeaseStateIdentity(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        if (!Guid.TryParseExact(command.UserId, "D", out var userId) ||
            userId == Guid.Empty ||
            !string.Equals(command.UserId, userId.ToString("D"), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The V2 offline capability lease user identity is invalid.");
        }
        // The binding's permissions must exactly match what the command descriptor requires, with
        // no fallback to descriptor defaults, and their recomputed hash must equal the binding's
        // stored hash.
        var expectedPermissions = HybridEdgeRequiredUserPermissionsV2.RequireExact(
            command.Descriptor,
            binding.RequiredUserPermissions,
            allowDescriptorDefault: false);
        if (!string.Equals(
            HybridEdgeRequiredUserPermissionsV2.ComputeSha256(expectedPermissions),
            binding.RequiredUserPermissionsSha256,
            StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "The V2 offline capability permission evidence is invalid.");
        }

        // Three identity shapes are built. Item-quantity updates carry the direction binding from
        // ResolveQuantityLeaseBinding, the three listed command types carry the expected
        // permissions, and every other type passes no permission argument. The checked cast makes
        // a BranchId outside the int range throw OverflowException instead of wrapping around.
        return command.CommandType == "order.item-quantity-updated"
            ? HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                command.Descriptor,
                ResolveQuantityLeaseBinding(binding),
                command.BusinessId,
                command.BranchId is null ? null : checked((int)command.BranchId.Value),
                command.NodeId,
                command.DeviceId,
                binding.CloudBridgeDeviceId,
                binding.BridgeTokenId,
                userId,
                command.UserScopeSha256,
                command.RoleVersion)
            : command.CommandType is "inventory.order-stock-lifecycle"
                or "low-stock.acknowledgement"
                or "delivery.lifecycle"
                ? HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                    command.Descriptor,
                    expectedPermissions,
                    command.BusinessId,
                    command.BranchId is null ? null : checked((int)command.BranchId.Value),
                    command.NodeId,
                    command.DeviceId,
                    binding.CloudBridgeDeviceId,
                    binding.BridgeTokenId,
                    userId,
                    command.UserScopeSha256,
                    command.RoleVersion)
                : HybridEdgeOfflineCapabilityLeaseStateIdentityV2.FromDescriptor(
                    command.Descriptor,
                    command.BusinessId,
                    command.BranchId is null ? null : checked((int)command.BranchId.Value),
                    command.NodeId,
                    command.DeviceId,
                    binding.CloudBridgeDeviceId,
                    binding.BridgeTokenId,
                    userId,
                    command.UserScopeSha256,
                    command.RoleVersion);
    }

    /// <summary>
    /// Tries Decrease, then Increase, then Mixed, and returns the first direction whose permission
    /// list matches in the same order and whose permission hash matches in fixed time. When none
    /// matches, InvalidDataException is thrown.
    /// </summary>
    private static HybridEdgeOrderItemQuantityLeaseBindingV2 ResolveQuantityLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        foreach (var direction in new[]
        {
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Decrease,
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Increase,
            HybridEdgeOrderItemQuantityLeaseDirectionV2.Mixed,
        })
        {
            var candidate = HybridEdgeOrderItemQuantityLeaseBindingV2.Require(direction);
            if (binding.RequiredUserPermissions.SequenceEqual(
                    candidate.RequiredUserPermissions,
                    StringComparer.Ordinal) &&
                HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                    binding.RequiredUserPermissionsSha256,
                    candidate.RequiredUserPermissionsSha256))
            {
                return candidate;
            }
        }
        throw new InvalidDataException(
            "The item-quantity permission evidence has no exact direction.");
    }

    /// <summary>
    /// Applies the same canonical rule as the user id: only the exact 36-character lowercase
    /// hyphenated form of a non-empty GUID is accepted.
    /// </summary>
    private static Guid ParseCanonicalLeaseId(string value)
    {
        if (!Guid.TryParseExact(value, "D", out var leaseId) ||
            leaseId == Guid.Empty ||
            !string.Equals(value, leaseId.ToString("D"), StringComparison.Ordinal))
        {
            throw new InvalidDataException("The V2 offline capability lease id is invalid.");
        }
        return leaseId;
    }

    /// <summary>
    /// Ties the persisted state to both the command and the binding. Lease id and fencing epoch
    /// must agree with each of them, while the token hash, bridge device, bridge token, parent
    /// principal lease and parent authority must agree with the binding. A non-canonical command
    /// lease id throws rather than returning false.
    /// </summary>
    private static bool LeaseStateMatchesCommandAndBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 state,
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeOfflineCapabilityLeaseStateIdentityV2 identity,
        HybridEdgeOfflineCapabilityLeaseBinding binding)
    {
        return HybridEdgeOfflineCapabilityLeaseStateContractV2.MatchesIdentity(state, identity) &&
               state.LeaseId == ParseCanonicalLeaseId(command.PermissionLeaseId) &&
               state.FencingEpoch == command.FencingEpoch &&
               string.Equals(state.LeaseId.ToString("D"), binding.LeaseId, StringComparison.Ordinal) &&
               state.FencingEpoch == binding.FencingEpoch &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   state.TokenSha256,
                   binding.CapabilityTokenSha256) &&
               state.CloudBridgeDeviceId == binding.CloudBridgeDeviceId &&
               state.BridgeTokenId == binding.BridgeTokenId &&
               state.ParentPrincipalLeaseId == binding.ParentPrincipalLeaseId &&
               ParentAuthoritiesEqual(state.ParentBranchAuthority, binding.ParentBranchAuthority);
    }

    /// <summary>
    /// Converts persisted state back into binding form, writing the lease id in the lowercase "D"
    /// format that ParseCanonicalLeaseId requires.
    /// </summary>
    private static HybridEdgeOfflineCapabilityLeaseBinding CreateCanonicalLeaseBinding(
        HybridEdgeOfflineCapabilityLeaseStateV2 state)
    {
        return new HybridEdgeOfflineCapabilityLeaseBinding(
            state.LeaseId.ToString("D"),
            state.FencingEpoch,
            state.TokenSha256,
            state.CloudBridgeDeviceId,
            state.BridgeTokenId,
            state.ParentPrincipalLeaseId,
            state.ParentBranchAuthority,
            state.RequiredUserPermissions,
            state.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Compares every binding field. Permissions must appear in the same order, so the same set
    /// listed differently counts as unequal, and both hash fields are compared in fixed time.
    /// </summary>
    private static bool LeaseBindingsEqual(
        HybridEdgeOfflineCapabilityLeaseBinding left,
        HybridEdgeOfflineCapabilityLeaseBinding right)
    {
        return string.Equals(left.LeaseId, right.LeaseId, StringComparison.Ordinal) &&
               left.FencingEpoch == right.FencingEpoch &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   left.CapabilityTokenSha256,
                   right.CapabilityTokenSha256) &&
               left.CloudBridgeDeviceId == right.CloudBridgeDeviceId &&
               left.BridgeTokenId == right.BridgeTokenId &&
               left.ParentPrincipalLeaseId == right.ParentPrincipalLeaseId &&
               ParentAuthoritiesEqual(left.ParentBranchAuthority, right.ParentBranchAuthority) &&
               left.RequiredUserPermissions.SequenceEqual(right.RequiredUserPermissions, StringComparer.Ordinal) &&
               HybridEdgeOfflineCapabilityLeaseStateContractV2.FixedTimeEquals(
                   left.RequiredUserPermissionsSha256,
                   right.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Returns false if either side is null, so two missing parent authorities never count as
    /// equal. All other fields must match, and the digest is compared in fixed time.
    /// </summary>
    private static bool ParentAuthoritiesEqual(
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 left,
        HybridEdgeOfflineCapabilityParentAuthorityBindingV2 right)
    {
        return left is not null &&
               right is not null &&
               left.BusinessId == right.BusinessId &&
               left.BranchId == right.BranchId &&
               left.AuthorityId == right.AuthorityId &&
               left.AuthorityEpoch == right.AuthorityEpoch &&
               left.AuthorityContractVersion == right.AuthorityContractVersion &&
               left.ExpiresAtUtc == right.ExpiresAtUtc &&
               FixedTimeSha256Equals(left.AuthorityDigestSha256, right.AuthorityDigestSha256);
    }

    /// <summary>
    /// Gate for stored rows: BranchId must be null, and the three identity GUIDs must be present
    /// and non-empty. Every stored hash must be 64 lowercase hex characters, and the permission
    /// list must be neither default nor empty.
    /// </summary>
    private static bool HasValidStoredIdentity(StoredBinding stored)
    {
        return !stored.BranchId.HasValue &&
               stored.CloudBridgeDeviceId != null &&
               stored.CloudBridgeDeviceId != Guid.Empty &&
               stored.BridgeTokenId != null &&
               stored.BridgeTokenId != Guid.Empty &&
               stored.ParentPrincipalLeaseId != null &&
               stored.ParentPrincipalLeaseId != Guid.Empty &&
               IsSha256(stored.RequestFingerprintSha256) &&
               IsSha256(stored.ProtectedCommandSha256) &&
               IsSha256(stored.CommandSha256) &&
               IsSha256(stored.CommandPayloadSha256) &&
               IsSha256(stored.KernelCanonicalInputHash) &&
               IsSha256(stored.DeterministicResultHash) &&
               IsSha256(stored.CapabilityTokenSha256) &&
               !stored.RequiredUserPermissions.IsDefaultOrEmpty &&
               IsSha256(stored.RequiredUserPermissionsSha256);
    }

    /// <summary>
    /// Every identity column of the row must equal the parsed command. CreatedAtUtc is compared as
    /// text after formatting the command's timestamp with the fingerprint formatter. CommandSha256
    /// is recomputed from the parsed command rather than taken from the plaintext hash checked
    /// earlier.
    /// </summary>
    private static bool IsStoredCommandBindingExact(
        StoredBinding stored,
        HybridEdgeTypedPosCommandV2 command)
    {
        return string.Equals(stored.OperationId, command.OperationId, StringComparison.Ordinal) &&
               string.Equals(stored.IdempotencyKey, command.IdempotencyKey, StringComparison.Ordinal) &&
               string.Equals(stored.CommandType, command.CommandType, StringComparison.Ordinal) &&
               stored.BusinessId == command.BusinessId &&
               stored.BranchId == command.BranchId &&
               string.Equals(stored.NodeId, command.NodeId, StringComparison.Ordinal) &&
               string.Equals(stored.DeviceId, command.DeviceId, StringComparison.Ordinal) &&
               string.Equals(stored.UserId, command.UserId, StringComparison.Ordinal) &&
               string.Equals(stored.UserScopeSha256, command.UserScopeSha256, StringComparison.Ordinal) &&
               stored.RoleVersion == command.RoleVersion &&
               stored.CommandContractVersion == command.CommandContractVersion &&
               string.Equals(stored.EngineVersion, command.EngineVersion, StringComparison.Ordinal) &&
               string.Equals(stored.AggregateType, command.AggregateType, StringComparison.Ordinal) &&
               string.Equals(stored.AggregateId, command.AggregateId, StringComparison.Ordinal) &&
               stored.ExpectedAggregateVersion == command.ExpectedAggregateVersion &&
               string.Equals(
                   stored.CreatedAtUtc,
                   HybridEdgeCommandJournalV2Fingerprint.FormatTimestamp(command.CreatedAtUtc),
                   StringComparison.Ordinal) &&
               string.Equals(stored.PermissionLeaseId, command.PermissionLeaseId, StringComparison.Ordinal) &&
               stored.FencingEpoch == command.FencingEpoch &&
               string.Equals(stored.CommandSha256, command.ComputeCanonicalSha256(), StringComparison.Ordinal);
    }

    /// <summary>
    /// Pins are compared by position, not as a set: the counts must match, and each stored pin must
    /// carry its own index as PinOrdinal. A reordered list therefore fails even when every pin is
    /// present.
    /// </summary>
    private static bool PinsAreExact(
        HybridEdgeTypedPosCommandV2 command,
        IReadOnlyList<StoredPin> storedPins)
    {
        if (storedPins.Count != command.BundlePins.Length)
        {
            return false;
        }
        for (var ordinal = 0; ordinal < storedPins.Count; ordinal++)
        {
            var stored = storedPins[ordinal];
            var expected = command.BundlePins[ordinal];
            // The expected integrity state depends on both the command type and the bundle type;
            // for example, a pos-cash-register-fence-v2 pin on a command type the protected-cash
            // list does not support still expects "verified".
            var expectedIntegrityState = IsProtectedCashFencePin(command, expected)
                ? "protected_cash_fence"
                : "verified";
            // String fields use the == operator, which compares ordinally, and CacheBranchId must
            // be zero whatever the expected pin contains.
            if (stored.PinOrdinal != ordinal ||
                stored.IntegrityState != expectedIntegrityState ||
                stored.BundleType != expected.BundleType ||
                stored.BusinessId != expected.BusinessId ||
                stored.CacheBranchId != 0 ||
                stored.UserScopeSha256 != expected.UserScopeSha256 ||
                stored.RoleVersion != expected.RoleVersion ||
                stored.NodeId != expected.NodeId ||
                stored.DeviceId != expected.DeviceId ||
                stored.GenerationId != expected.GenerationId ||
                stored.SnapshotVersion != expected.SnapshotVersion ||
                stored.PayloadSha256 != expected.PayloadSha256)
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsProtectedCashFencePin(
        HybridEdgeTypedPosCommandV2 command,
        HybridEdgeCommandDispatchBundlePinV2 pin)
    {
        return HybridEdgeCommandJournalV2ProtectedCashCommandTypes.IsSupported(command.CommandType) &&
               string.Equals(pin.BundleType, "pos-cash-register-fence-v2", StringComparison.Ordinal);
    }

    /// <summary>
    /// Builds the protection context from an append request, taking identity fields from the
    /// command and lease fields from the request's offline lease binding. It fills the same sixteen
    /// fields in the same order as the StoredBinding overload that UnprotectCommand uses.
    /// </summary>
    private static HybridEdgeCommandJournalV2ProtectionContext CreateProtectionContext(
        HybridEdgeCommandJournalV2AppendRequest request,
        string commandSha256)
    {
        var command = request.Command;
        var lease = request.OfflineLeaseBinding;
        return new HybridEdgeCommandJournalV2ProtectionContext(
            command.OperationId,
            command.BusinessId,
            command.NodeId,
            command.DeviceId,
            command.UserId,
            command.AggregateType,
            command.AggregateId,
            command.ExpectedAggregateVersion.Value,
            command.PermissionLeaseId,
            command.FencingEpoch,
            lease.CapabilityTokenSha256,
            lease.CloudBridgeDeviceId,
            lease.BridgeTokenId,
            lease.ParentPrincipalLeaseId,
            lease.RequiredUserPermissionsSha256,
            commandSha256);
    }

    /// <summary>
    /// Rebuilds the protection context from the row alone; a missing device, token or
    /// principal-lease id throws InvalidDataException here.
    /// </summary>
    private static HybridEdgeCommandJournalV2ProtectionContext CreateProtectionContext(StoredBinding stored)
    {
        return new HybridEdgeCommandJournalV2ProtectionContext(
            stored.OperationId,
            stored.BusinessId,
            stored.NodeId,
            stored.DeviceId,
            stored.UserId,
            stored.AggregateType,
            stored.AggregateId,
            stored.ExpectedAggregateVersion,
            stored.PermissionLeaseId,
            stored.FencingEpoch,
            stored.CapabilityTokenSha256,
            stored.CloudBridgeDeviceId ?? throw new InvalidDataException(
                "The historical cloud Bridge device identity is unavailable."),
            stored.BridgeTokenId ?? throw new InvalidDataException(
                "The historical Bridge token identity is unavailable."),
            stored.ParentPrincipalLeaseId ?? throw new InvalidDataException(
                "The historical principal lease identity is unavailable."),
            stored.RequiredUserPermissionsSha256,
            stored.CommandSha256);
    }

    /// <summary>
    /// Before decrypting, the row must name the protector's current key id, and its blob must be
    /// non-empty and no larger than a fixed byte limit. The blob must also hash to the stored
    /// protected-command hash; any failure throws the protection exception. The context is taken
    /// from the row, so decryption is bound to the stored identity.
    /// </summary>
    private byte[] UnprotectCommand(StoredBinding stored)
    {
        if (!string.Equals(stored.CommandProtectionKeyId, _protector.KeyId, StringComparison.Ordinal) ||
            stored.ProtectedCommandBlob.Length > 1052672 ||
            stored.ProtectedCommandBlob.Length == 0 ||
            !string.Equals(
                ComputeSha256(stored.ProtectedCommandBlob),
                stored.ProtectedCommandSha256,
                StringComparison.Ordinal))
        {
            throw new HybridEdgeCommandJournalV2ProtectionException(
                "The protected Hybrid Edge V2 command evidence is invalid.");
        }
        return _protector.Unprotect(
            stored.ProtectedCommandBlob.AsSpan(),
            CreateProtectionContext(stored));
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, the form that IsSha256 accepts and that the stored hash
    /// columns are compared against ordinally.
    /// </summary>
    private static string ComputeSha256(ReadOnlySpan<byte> value)
    {
        return Convert.ToHexString(SHA256.HashData(value)).ToLowerInvariant();
    }

    /// <summary>
    /// Throws ArgumentException naming the parameter when the value is not 64 lowercase hex
    /// characters.
    /// </summary>
    private static void ValidateSha256(string? value, string parameterName)
    {
        if (!IsSha256(value))
        {
            throw new ArgumentException(
                "A lowercase SHA-256 value is required.",
                parameterName);
        }
    }

    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f, so null, uppercase hex or a 63-character
    /// value are all rejected.
    /// </summary>
    private static bool IsSha256(string? value)
    {
        return value is not null &&
               value.Length == 64 &&
               value.All(static character =>
                   character is >= '0' and <= '9' or >= 'a' and <= 'f');
    }

    /// <summary>
    /// Invalid input on either side gives false before decoding, so Convert.FromHexString only ever
    /// sees 64 valid hex characters and returns 32 bytes. The decoded copies are zeroed after the
    /// fixed-time comparison.
    /// </summary>
    private static bool FixedTimeSha256Equals(string? first, string? second)
    {
        if (!IsSha256(first) || !IsSha256(second))
        {
            return false;
        }

        byte[] firstBytes = Convert.FromHexString(first!);
        byte[] secondBytes = Convert.FromHexString(second!);
        try
        {
            return CryptographicOperations.FixedTimeEquals(
                firstBytes,
                secondBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(firstBytes);
            CryptographicOperations.ZeroMemory(secondBytes);
        }
    }

    /// <summary>
    /// Rejects null, blank, over-length, padded or control-character values; for example, " abc"
    /// fails because it differs from its trimmed form.
    /// </summary>
    private static void ValidateBoundedIdentity(
        string? value,
        int maximumLength,
        string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > maximumLength ||
            !string.Equals(value, value.Trim(), StringComparison.Ordinal) ||
            value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "A bounded canonical identity is required.",
                parameterName);
        }
    }

    /// <summary>
    /// Accepts null so finally blocks can pass buffers that were never assigned.
    /// </summary>
    private static void Zero(byte[]? value)
    {
        if (value != null)
        {
            CryptographicOperations.ZeroMemory(value);
        }
    }
}
