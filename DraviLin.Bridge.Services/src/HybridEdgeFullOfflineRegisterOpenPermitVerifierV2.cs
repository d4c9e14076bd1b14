        /*
         * Checks a signed register-open permit envelope for full offline operation against what
         * the caller expects and a trusted UTC time, and wraps permits that pass. The caller
         * builds an expectation record and hands it with the envelope bytes to Verify, or to
         * VerifyRetainedSourceLifecycleLease, which also accepts a scope that differs only outside
         * its stable fields. VerifyCore parses the envelope, then compares scope, branch authority
         * and nonce, resolves a key, checks the signature and only then checks time, returning a
         * result that carries one reason constant. Each scratch buffer is zeroed in finally, and
         * the verifier's single key is zeroed on Dispose, after which verification throws.
         */
        namespace DraviLin.Bridge.Services;
        
        using System;
        using System.Linq;
        using System.Runtime.CompilerServices;
        using System.Security.Cryptography;
        using DraviLin.Edge.Contracts.Bundles;
        using DraviLin.Edge.Contracts.Transport;
        
        /// <summary>
        /// Values the caller requires a permit to carry; the two trailing members are optional, and
        /// a null one is simply not compared by VerifyCore.
        /// </summary>
        internal sealed record HybridEdgeFullOfflineRegisterOpenPermitExpectationV2(
        	FullOfflineRegisterOpenAuthorityScopeV1 Scope,
        	Guid BranchAuthorityId,
        	long BranchAuthorityEpoch,
        	string BranchAuthorityDigestSha256,
        	string? IssuedBranchStateDigestSha256 = null,
        	Guid? IssuanceNonce = null)
        {
            /// <summary>
            /// Returns a copy with the nonce set through a with expression, leaving this instance
            /// unchanged.
            /// </summary>
            internal HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 WithIssuanceNonce(
                Guid issuanceNonce)
                => this with { IssuanceNonce = issuanceNonce };

            /// <summary>
            /// Scope is tested for null first so the epoch comparison never dereferences it. The
            /// branch epoch must equal the scope's reserved register epoch, so an expectation built
            /// with epoch 7 against a scope reserving epoch 8 fails here. Optional members pass
            /// when absent but must be canonical or non-empty when present.
            /// </summary>
            internal bool HasValidShape()
                => Scope is not null
                    && BranchAuthorityId != Guid.Empty
                    && BranchAuthorityEpoch == Scope.ReservedRegisterEpoch
                    && HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(BranchAuthorityDigestSha256)
                    && (IssuedBranchStateDigestSha256 is null
                        || HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(
                            IssuedBranchStateDigestSha256))
                    && (IssuanceNonce is null || IssuanceNonce.Value != Guid.Empty);

            /// <summary>
            /// Requires a non-default time with a zero offset, so a local-time value such as +02:00
            /// fails even for the same instant. With simpleTrust set, the
            /// CanBridgeAcceptDomainWrites check is skipped and only identity fields are compared.
            /// The current state must have no BranchId, and the digest comparison is ordinal and
            /// case-sensitive.
            /// </summary>
            internal bool MatchesCurrentStableBranch(
                HybridEdgeBranchAuthorityStateV1? current,
                DateTimeOffset trustedNowUtc,
                bool simpleTrust = false)
                => HasValidShape()
                    && current is not null
                    && trustedNowUtc != default
                    && trustedNowUtc.Offset == TimeSpan.Zero
                    && (simpleTrust
                        || current.CanBridgeAcceptDomainWrites(trustedNowUtc))
                    && current.BusinessId == Scope.BusinessId
                    && current.BranchId is null
                    && current.BridgeDeviceId == Scope.CloudBridgeDeviceId
                    && current.AuthorityId == BranchAuthorityId
                    && current.AuthorityEpoch == BranchAuthorityEpoch
                    && string.Equals(
                        current.AuthorityDigestSha256,
                        BranchAuthorityDigestSha256,
                        StringComparison.Ordinal);

            /// <summary>
            /// Keeps scope and branch values out of logs and debugger output.
            /// </summary>
            public override string ToString()
                => "HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 { Scope = [REDACTED], Branch = [PROTECTED] }";
        }
        
        /// <summary>
        /// Built by VerifyCore only after every check has passed; the constructor still runs
        /// Validate on the permit and rejects null arguments.
        /// </summary>
        internal sealed class HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2
        {
            /// <summary>
            /// Private copy of the envelope; GetCanonicalEnvelopeUtf8 hands out copies, so callers
            /// cannot change these bytes.
            /// </summary>
            private readonly byte[] _canonicalEnvelopeUtf8;
        
            internal HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2(
            	FullOfflineRegisterOpenPermitV2 permit,
            	string payloadSha256,
            	string signingKeyId,
            	byte[] canonicalEnvelopeUtf8)
            {
            	// Any exception from Validate propagates out of the constructor.
            	Permit = permit?.Validate()
            		?? throw new ArgumentNullException(nameof(permit));
            	PayloadSha256 = payloadSha256 ?? throw new ArgumentNullException(nameof(payloadSha256));
            	SigningKeyId = signingKeyId
            		?? throw new ArgumentNullException(nameof(signingKeyId));
            	// Copying matters: VerifyCore passes its own buffer and zeroes it in finally right
            	// after this object is built, so without the copy the stored envelope would be all
            	// zeros.
            	_canonicalEnvelopeUtf8 = canonicalEnvelopeUtf8?.ToArray()
            		?? throw new ArgumentNullException(nameof(canonicalEnvelopeUtf8));
            }
        
            internal FullOfflineRegisterOpenPermitV2 Permit { get; }
        
            internal Guid AuthorityId => Permit.AuthorityId;
            internal int PermitOrdinal => Permit.PermitOrdinal;
            internal FullOfflineRegisterOpenAuthorityScopeV1 Scope => Permit.Scope;
            internal DateTimeOffset IssuedAtUtc => Permit.IssuedAtUtc;
            internal DateTimeOffset ExpiresAtUtc => Permit.ExpiresAtUtc;
        
            internal string PayloadSha256 { get; }
        
            internal string SigningKeyId { get; }
        
            /// <summary>
            /// Each call allocates a new array.
            /// </summary>
            internal byte[] GetCanonicalEnvelopeUtf8()
                => _canonicalEnvelopeUtf8.ToArray();
        
            /// <summary>
            /// With no current scope the permit's own scope is used and no comparison is made. With
            /// one, only the stable fields compared by MatchesStableScopeAfterLeaseRenewal must
            /// agree, and a mismatch throws.
            /// </summary>
            internal HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1 ToTaggedRegisterOpenAuthority(
            	FullOfflineRegisterOpenAuthorityScopeV1? currentScope = null)
            {
            	if (currentScope is not null
            	    && !HybridEdgeFullOfflineRegisterOpenPermitVerifierV2
            	        .MatchesStableScopeAfterLeaseRenewal(Permit.Scope, currentScope))
            	{
            		throw new InvalidOperationException(
            			"The current register-open authority scope does not match the signed permit scope.");
            	}
            	// The admission scope is null when no current scope was given; the permit itself
            	// travels along as ConditionalPermit.
            	return new HybridEdgeVerifiedFullOfflineRegisterOpenAuthorityV1(
            	Permit.AuthorityId,
            	Permit.Scope,
            	Permit.IssuedAtUtc,
            	Permit.ExpiresAtUtc,
            	PayloadSha256,
            	SigningKeyId,
            	_canonicalEnvelopeUtf8)
            	{
            		ConditionalPermit = Permit,
            		ConditionalAdmissionScope = currentScope
            	};
            }
        
            public override string ToString()
                => "HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2 { Scope = [REDACTED], Permit = [PROTECTED] }";
        }
        
        /// <summary>
        /// Outcome of one verification. IsValid is true and Permit is set only through Verified;
        /// VerifiedTimeFloorUtc is set only through NotYetCurrent.
        /// </summary>
        internal sealed record HybridEdgeFullOfflineRegisterOpenPermitVerificationV2(
        	bool IsValid,
        	string Reason,
        	HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2? Permit,
        	DateTimeOffset? VerifiedTimeFloorUtc)
        {
            /// <summary>
            /// Each reason constant names exactly one exit from VerifyCore; MalformedEnvelopeReason
            /// also covers failures thrown while parsing or decoding.
            /// </summary>
            internal const string VerifiedReason =
            	"full_offline_register_open_permit_verified";
            internal const string InvalidInputReason =
            	"full_offline_register_open_permit_invalid_input";
            internal const string MalformedEnvelopeReason =
            	"full_offline_register_open_permit_malformed_envelope";
            internal const string ScopeMismatchReason =
            	"full_offline_register_open_permit_scope_mismatch";
            internal const string BranchMismatchReason =
            	"full_offline_register_open_permit_branch_mismatch";
            internal const string NonceMismatchReason =
            	"full_offline_register_open_permit_nonce_mismatch";
            internal const string UnknownSigningKeyReason =
            	"full_offline_register_open_permit_unknown_signing_key";
            internal const string InvalidSignatureReason =
            	"full_offline_register_open_permit_invalid_signature";
            internal const string NotYetCurrentReason =
            	"full_offline_register_open_permit_not_yet_current";
            internal const string ExpiredReason =
            	"full_offline_register_open_permit_expired";
        
            internal static HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 Verified(
            	HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2 permit)
                => new(true, VerifiedReason, permit, null);
        
            /// <summary>
            /// Carries the permit's NotBeforeUtc, the earliest trusted time at which the start-time
            /// check can pass; the expiry check may still fail after that.
            /// </summary>
            internal static HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 NotYetCurrent(
            	DateTimeOffset verifiedTimeFloorUtc)
                => new(false, NotYetCurrentReason, null, verifiedTimeFloorUtc);
        
            /// <summary>
            /// Rejections carry no permit and no time floor.
            /// </summary>
            internal static HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 Rejected(string reason)
                => new(false, reason, null, null);
        }
        
        /// <summary>
        /// Works in one of two exclusive modes fixed at construction: key lookup through a bundle
        /// trust provider, or a single stored P-256 key.
        /// </summary>
        internal sealed class HybridEdgeFullOfflineRegisterOpenPermitVerifierV2 : IDisposable
        {
            /// <summary>
            /// Exactly one constructor runs, so either this field or the two single-key fields are
            /// set, never both.
            /// </summary>
            private readonly HybridEdgeBundleTrustProvider? _trustProvider;
            private readonly byte[]? _singlePublicKey;
            private readonly string? _singleKeyId;
            /// <summary>
            /// Set once by Dispose; VerifyCore checks it before doing any work.
            /// </summary>
            private bool _disposed;
        
            /// <summary>
            /// Verifies through the bundle trust provider.
            /// </summary>
            internal HybridEdgeFullOfflineRegisterOpenPermitVerifierV2(
            	HybridEdgeBundleTrustProvider trustProvider)
            {
            	_trustProvider = trustProvider ?? throw new ArgumentNullException(nameof(trustProvider));
            }
        
            /// <summary>
            /// Verifies against a single P-256 public key.
            /// </summary>
            internal HybridEdgeFullOfflineRegisterOpenPermitVerifierV2(ECDsa publicKey)
            {
            	// The caller's ECDsa instance is not kept; only its exported public key bytes and
            	// computed key id are stored, so the caller may dispose it afterwards.
            	ArgumentNullException.ThrowIfNull(publicKey);
            	if (!EdgeBundleSignatureProtocolV1.IsP256(publicKey))
            	{
            		throw new ArgumentException(
            			"A P-256 register-open permit verification key is required.",
            			nameof(publicKey));
            	}
            	_singlePublicKey = publicKey.ExportSubjectPublicKeyInfo();
            	_singleKeyId = EdgeBundleSignatureProtocolV1.ComputeKeyId(publicKey);
            }
        
            /// <summary>
            /// Strict mode: the permit scope must equal the expected scope.
            /// </summary>
            internal HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 Verify(
            	ReadOnlySpan<byte> canonicalEnvelopeUtf8,
            	HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            	DateTimeOffset trustedNowUtc)
                => VerifyCore(canonicalEnvelopeUtf8, expectation, trustedNowUtc, false);

            /// <summary>
            /// Lease-renewal mode: a scope that differs from the expected one is accepted if all
            /// stable fields still match.
            /// </summary>
            internal HybridEdgeFullOfflineRegisterOpenPermitVerificationV2
                VerifyRetainedSourceLifecycleLease(
                ReadOnlySpan<byte> canonicalEnvelopeUtf8,
                HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
                DateTimeOffset trustedNowUtc)
                => VerifyCore(canonicalEnvelopeUtf8, expectation, trustedNowUtc, true);

            private HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 VerifyCore(
            	ReadOnlySpan<byte> canonicalEnvelopeUtf8,
            	HybridEdgeFullOfflineRegisterOpenPermitExpectationV2 expectation,
            	DateTimeOffset trustedNowUtc,
            	bool allowSourceLifecycleLeaseRotation)
            {
            	// Input is checked before any parsing. A null expectation makes the conditional
            	// call yield null, which is not true, so it is rejected like a malformed one.
            	ObjectDisposedException.ThrowIf(_disposed, this);
            	if (expectation?.HasValidShape() != true
            	    || trustedNowUtc == default
            	    || trustedNowUtc.Offset != TimeSpan.Zero)
            	{
            		return Reject(
            			HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.InvalidInputReason);
            	}
        
            	// Parse needs an array, and a local copy can be zeroed without touching the
            	// caller's span.
            	var envelopeCopy = canonicalEnvelopeUtf8.ToArray();
            	// Starting from empty arrays and a null key lets finally zero and dispose safely
            	// whichever step returns or throws first.
            	var signature = Array.Empty<byte>();
            	var signatureInput = Array.Empty<byte>();
            	ECDsa? key = null;
            	try
            	{
            		var envelope = FullOfflineRegisterOpenPermitEnvelopeV2.Parse(envelopeCopy);
            		var permit = envelope.Payload;
        
            		// An exact scope match always passes. Otherwise the permit passes only in
            		// lease-renewal mode, and only when every stable field agrees.
            		if (permit.Scope != expectation.Scope
            		    && (!allowSourceLifecycleLeaseRotation
            		        || !MatchesStableScopeAfterLeaseRenewal(permit.Scope, expectation.Scope)))
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.ScopeMismatchReason);
            		}
            		// Digest fields are decoded and compared in fixed time. The issued
            		// branch-state digest is compared only when the expectation supplies one.
            		if (permit.BranchAuthorityId != expectation.BranchAuthorityId
            		    || permit.BranchAuthorityEpoch != expectation.BranchAuthorityEpoch
            		    || !FixedTimeEqualsSha256(
            		        permit.BranchAuthorityDigestSha256,
            		        expectation.BranchAuthorityDigestSha256)
            		    || (expectation.IssuedBranchStateDigestSha256 is not null
            		        && !FixedTimeEqualsSha256(
            		            permit.BranchStateDigestSha256,
            		            expectation.IssuedBranchStateDigestSha256)))
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.BranchMismatchReason);
            		}
            		// The nonce is enforced only when the expectation carries one, for example
            		// after WithIssuanceNonce.
            		if (expectation.IssuanceNonce is not null
            		    && permit.IssuanceNonce != expectation.IssuanceNonce.Value)
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.NonceMismatchReason);
            		}
        
            		// The key id comes from the envelope; an id the verifier cannot resolve is
            		// rejected before any signature work, leaving key null.
            		if (!TryCreateVerificationKey(envelope.SigningKeyId, out key))
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.
            					UnknownSigningKeyReason);
            		}
        
            		// VerifyHash takes signatureInput as the finished digest, so nothing is hashed
            		// here, and the signature must be the fixed-width r-then-s form, 64 bytes for
            		// P-256.
            		signature = P256LowSSignature.DecodeBase64Url(
            			envelope.SignatureBase64Url);
            		signatureInput = permit.GetSignatureInput();
            		if (!key.VerifyHash(
            			    signatureInput,
            			    signature,
            			DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.
            					InvalidSignatureReason);
            		}
        
            		// Time is checked only after the signature is proven, so a time-based result
            		// is reported only for an authentic permit. An early permit is reported as not
            		// yet current rather than rejected outright.
            		if (trustedNowUtc < permit.NotBeforeUtc)
            		{
            			return HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.
            				NotYetCurrent(permit.NotBeforeUtc);
            		}
        
            		// Currency is judged against the permit's own signed scope, which in
            		// lease-renewal mode may differ from the expected scope.
            		if (!permit.IsCurrentFor(permit.Scope, trustedNowUtc))
            		{
            			return Reject(
            				HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.ExpiredReason);
            		}
        
            		// envelopeCopy is zeroed in finally; the constructor keeps its own copy, so
            		// the verified permit is unaffected.
            		var verifiedPermit = new HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2(
            			permit,
            			envelope.PayloadSha256,
            			envelope.SigningKeyId,
            			envelopeCopy);
            		return HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.Verified(
            			verifiedPermit);
            	}
            	catch (Exception exception) when (exception is ArgumentException
            	                                or System.IO.InvalidDataException
            	                                or InvalidOperationException
            	                                or CryptographicException
            	                                or FormatException
            	                                or OverflowException)
            	{
            		// Only these exception types, raised by parsing, decoding, hex conversion or
            		// cryptography, become a malformed result; any other type propagates to the
            		// caller.
            		return Reject(
            			HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.
            				MalformedEnvelopeReason);
            	}
            	finally
            	{
            		// Runs on every exit, including early rejections and the verified return, so
            		// the per-call key is always disposed and the buffers zeroed.
            		key?.Dispose();
            		CryptographicOperations.ZeroMemory(signature);
            		CryptographicOperations.ZeroMemory(signatureInput);
            		CryptographicOperations.ZeroMemory(envelopeCopy);
            	}
            }

            /// <summary>
            /// Fields left out of this comparison may change across a lease renewal. Strings
            /// compare ordinally, and the profile tuple digest compares in fixed time, so two
            /// identical but non-canonical digest strings still count as unequal.
            /// </summary>
            internal static bool MatchesStableScopeAfterLeaseRenewal(
                FullOfflineRegisterOpenAuthorityScopeV1 left,
                FullOfflineRegisterOpenAuthorityScopeV1 right)
                => left.BusinessId == right.BusinessId
                   && left.UserId == right.UserId
                   && string.Equals(left.NodeId, right.NodeId, StringComparison.Ordinal)
                   && string.Equals(left.LocalDeviceId, right.LocalDeviceId, StringComparison.Ordinal)
                   && left.CloudBridgeDeviceId == right.CloudBridgeDeviceId
                   && left.BridgeTokenId == right.BridgeTokenId
                   && left.RoleVersion == right.RoleVersion
                   && left.RegisterStableSyncId == right.RegisterStableSyncId
                   && left.ReservedRegisterEpoch == right.ReservedRegisterEpoch
                   && left.DeviceSessionRevision == right.DeviceSessionRevision
                   && left.RuntimePolicyRevision == right.RuntimePolicyRevision
                   && string.Equals(
                       left.FullOfflineProfileId,
                       right.FullOfflineProfileId,
                       StringComparison.Ordinal)
                   && FixedTimeEqualsSha256(
                       left.FullOfflineProfileTupleSha256,
                       right.FullOfflineProfileTupleSha256);
        
            /// <summary>
            /// Both inputs must be canonical before decoding, so FromHexString is never given text
            /// it would reject, and either invalid side yields false.
            /// </summary>
            private static bool FixedTimeEqualsSha256(string left, string right)
            {
            	if (!HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(left)
            	    || !HybridEdgeRequiredUserPermissionsV2.IsCanonicalSha256(right))
            	{
            		return false;
            	}
            	var leftBytes = Convert.FromHexString(left);
            	var rightBytes = Convert.FromHexString(right);
            	try
            	{
            		// Two canonical digests decode to equal lengths, so the comparison time does
            		// not depend on where the bytes differ.
            		return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
            	}
            	finally
            	{
            		// The decoded copies are zeroed whether or not the comparison succeeds.
            		CryptographicOperations.ZeroMemory(leftBytes);
            		CryptographicOperations.ZeroMemory(rightBytes);
            	}
            }
        
            /// <summary>
            /// Any key returned through key belongs to the caller, which disposes it; on failure
            /// key is null.
            /// </summary>
            private bool TryCreateVerificationKey(string keyId, out ECDsa? key)
            {
            	key = null;
            	// In trust-provider mode the lookup is delegated entirely to the provider.
            	if (_trustProvider is not null)
            	{
            		return _trustProvider.TryCreateVerificationKey(keyId, out key);
            	}
            	// A fresh ECDsa instance is created for each verification.
            	if (!string.Equals(keyId, _singleKeyId, StringComparison.Ordinal)
            	    || _singlePublicKey is null)
            	{
            		return false;
            	}
            	try
            	{
            		key = ECDsa.Create();
            		key.ImportSubjectPublicKeyInfo(_singlePublicKey, out var consumed);
            		// The import must consume every stored byte and produce a P-256 key, so
            		// trailing data or a different curve counts as failure.
            		if (consumed == _singlePublicKey.Length
            		    && EdgeBundleSignatureProtocolV1.IsP256(key))
            		{
            			return true;
            		}
            	}
            	catch (CryptographicException)
            	{
            		// A key that no longer imports is treated as unknown. No alternate key,
            		// curve or algorithm is attempted.
            	}
            	// A key created but not accepted is disposed and cleared so the caller never
            	// receives it.
            	key?.Dispose();
            	key = null;
            	return false;
            }
        
            private static HybridEdgeFullOfflineRegisterOpenPermitVerificationV2 Reject(string reason)
                => HybridEdgeFullOfflineRegisterOpenPermitVerificationV2.Rejected(reason);
        
            /// <summary>
            /// Calling Dispose more than once does nothing further. Only the single-key bytes are
            /// zeroed; the trust provider is left as it is.
            /// </summary>
            public void Dispose()
            {
            	if (_disposed)
            	{
            		return;
            	}
            	_disposed = true;
            	if (_singlePublicKey is not null)
            	{
            		CryptographicOperations.ZeroMemory(_singlePublicKey);
            	}
            }
        }
