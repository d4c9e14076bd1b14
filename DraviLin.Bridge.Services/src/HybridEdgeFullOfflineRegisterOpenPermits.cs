/*
 * Result types for reading and preparing verified register-open permits. A read result pairs a
 * negotiation flag with the permits. A prepare result adds a reason code, an optional issuance
 * nonce and an optional detail, and its two factories keep the success flag and reason matched.
 */
using System.Buffers;
using System.Collections.Immutable;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace DraviLin.Bridge.Services;

internal sealed record HybridEdgeFullOfflineRegisterOpenPermitReadResultV2(bool IsNegotiated, ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2> Permits);

internal sealed record HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2(bool IsPrepared, string Reason, ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2> Permits, Guid? IssuanceNonce)
{
    internal const string PreparedReason = "register_open_permit_v2_prepared";
    internal const string InvalidInputReason = "register_open_permit_v2_invalid_input";
    internal const string BranchChangedReason = "register_open_permit_v2_branch_changed";
    internal const string NonceUnavailableReason = "register_open_permit_v2_nonce_unavailable";
    internal const string CloudUnavailableReason = "register_open_permit_v2_cloud_unavailable";
    internal const string VerificationFailedReason = "register_open_permit_v2_verification_failed";
    internal const string NoUsablePermitsReason = "register_open_permit_v2_no_usable_permits";
    internal const string LocalFailureReason = "register_open_permit_v2_local_failure";
    internal const string NoNewPermitsDetail = "no_new_permits";
    /// <summary>
    /// Detail is outside the positional parameters, so only an initializer sets it, as Rejected
    /// does; Prepared leaves it null.
    /// </summary>
    internal string? Detail { get; init; }
    /// <summary>
    /// Prepared sets IsPrepared to true and the reason to PreparedReason; the permits and nonce
    /// pass through as given.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 Prepared(ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2> permits, Guid? issuanceNonce) => new(true, PreparedReason, permits, issuanceNonce);
    /// <summary>
    /// A rejection has IsPrepared false and an empty permit list, whatever reason is passed; the
    /// nonce and detail stay null unless supplied.
    /// </summary>
    internal static HybridEdgeFullOfflineRegisterOpenPermitPrepareResultV2 Rejected(string reason, Guid? issuanceNonce = null, string? detail = null) => new(false, reason, ImmutableArray<HybridEdgeVerifiedFullOfflineRegisterOpenPermitV2>.Empty, issuanceNonce) { Detail = detail };
}
