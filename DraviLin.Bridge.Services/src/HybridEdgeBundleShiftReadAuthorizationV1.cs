/*
 * Validates and freezes a read authorization that lets a bundle of an allowlisted type be used
 * while a cash shift is open, then derives a SHA-256 identifier over every field. The constructor
 * checks scope, digests, UTC timestamps and the managed-LAN binding before storing anything, so an
 * instance exists only when all of them hold. Later calls compare that frozen state with incoming
 * requests, cached bundle manifests and other authorizations. Digest strings are compared as
 * decoded bytes in fixed time, and temporary byte buffers are zeroed after use.
 */
using System.IO;
using System.Security.Cryptography;
using DraviLin.Edge.Contracts.Bundles;

namespace DraviLin.Bridge.Services
{
    internal sealed class HybridEdgeBundleShiftReadAuthorizationV1
    {
        /// <summary>
        /// Hashed first, ahead of every field, so these field values hashed under a different
        /// domain string give a different identifier.
        /// </summary>
        private const string DigestDomain = "DraviLin.HybridEdge.BundleShiftReadAuthorization.v1";
        /// <summary>
        /// Throws on unpaired surrogates instead of substituting a replacement character, so two
        /// different strings cannot collapse to the same hashed bytes; no byte-order mark is
        /// emitted.
        /// </summary>
        private static readonly System.Text.UTF8Encoding StrictUtf8 = new(
            encoderShouldEmitUTF8Identifier: false,
            throwOnInvalidBytes: true);

        /// <summary>
        /// Every rule is checked before any property is assigned, and each failure throws, so a
        /// partly built instance is never returned.
        /// </summary>
        internal HybridEdgeBundleShiftReadAuthorizationV1(
            DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityScopeV1 authorityScope,
            string bundleType,
            int semanticContractVersion,
            long? BranchId,
            string UserScopeSha256,
            DateTimeOffset authorityIssuedAtUtc,
            DateTimeOffset expiresAtUtc,
            DateTimeOffset LocalDeviceLeaseExpiresAtUtc,
            DateTimeOffset PrincipalLeaseExpiresAtUtc,
            Guid? ManagedLanSessionId,
            long? ManagedLanFencingEpoch,
            DateTimeOffset? ManagedLanSessionExpiresAtUtc,
            string LocalDeviceLeaseRevisionSha256,
            string AuthorityPayloadSha256)
        {
            AuthorityScope = authorityScope ?? throw new ArgumentNullException(nameof(authorityScope));
            // Only an absent branch is accepted; any value, zero included, throws.
            if (BranchId is not null)
            {
                throw new ArgumentOutOfRangeException(nameof(BranchId), "Shift-bound bundle continuation does not admit branch scope.");
            }
            // Three conditions share one error: the bundle type has an allowlisted version, that
            // version equals the one given, and the shift is open; a closed shift is also reported
            // against bundleType.
            if (!DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityProfileV1
                    .TryGetShiftContinuationContractVersion(bundleType, out var allowlistedVersion) ||
                allowlistedVersion != semanticContractVersion ||
                !authorityScope.CashShiftIsOpen)
            {
                throw new ArgumentException("The shift read semantic contract is not allowlisted.", nameof(bundleType));
            }
            // The supplied digest must be lowercase hex and equal the digest computed from the
            // scope's user, which ties this authorization to that user.
            if (!IsLowercaseSha256(UserScopeSha256) ||
                !FixedTimeSha256Equals(UserScopeSha256, EdgeUserScopeV1.ComputeSha256(authorityScope.UserId)))
            {
                throw new ArgumentException("The user scope binding is invalid.", nameof(UserScopeSha256));
            }
            if (!IsLowercaseSha256(LocalDeviceLeaseRevisionSha256))
            {
                throw new ArgumentException(
                    "The local device lease revision digest is invalid.",
                    nameof(LocalDeviceLeaseRevisionSha256));
            }
            if (!IsLowercaseSha256(AuthorityPayloadSha256))
            {
                throw new ArgumentException(
                    "The protected authority digest is invalid.",
                    nameof(AuthorityPayloadSha256));
            }

            ValidateUtc(authorityIssuedAtUtc, nameof(authorityIssuedAtUtc));
            ValidateUtc(expiresAtUtc, nameof(expiresAtUtc));
            ValidateUtc(LocalDeviceLeaseExpiresAtUtc, nameof(LocalDeviceLeaseExpiresAtUtc));
            ValidateUtc(PrincipalLeaseExpiresAtUtc, nameof(PrincipalLeaseExpiresAtUtc));
            // Authority expiry must fall strictly after issue and within the maximum lifetime;
            // both leases must also end after issue but may end before expiry, e.g. issued 08:00,
            // expires 09:00, device lease 08:30 is accepted.
            if (expiresAtUtc <= authorityIssuedAtUtc ||
                expiresAtUtc - authorityIssuedAtUtc >
                DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityV1.MaximumLifetime ||
                LocalDeviceLeaseExpiresAtUtc <= authorityIssuedAtUtc ||
                PrincipalLeaseExpiresAtUtc <= authorityIssuedAtUtc)
            {
                throw new ArgumentException("The shift read authority lifetime is invalid.");
            }
            // The three managed-LAN values are all or none: a session needs a non-empty id, an
            // epoch of at least 1 and an expiry.
            var managedLanValues = ManagedLanSessionId is not null ||
                                   ManagedLanFencingEpoch is not null ||
                                   ManagedLanSessionExpiresAtUtc is not null;
            if (managedLanValues &&
                (ManagedLanSessionId is null || ManagedLanSessionId == Guid.Empty ||
                 ManagedLanFencingEpoch is null or <= 0 ||
                 ManagedLanSessionExpiresAtUtc is null))
            {
                throw new ArgumentException("The managed-LAN session binding is incomplete.");
            }
            // When an expiry is present, the validation above has already required the id and
            // epoch, so only its UTC form and its ordering after issue remain to check.
            if (ManagedLanSessionExpiresAtUtc is { } managedLanExpiresAt)
            {
                ValidateUtc(managedLanExpiresAt, nameof(ManagedLanSessionExpiresAtUtc));
                if (managedLanExpiresAt <= authorityIssuedAtUtc)
                {
                    throw new ArgumentException("The managed-LAN session lifetime is invalid.");
                }
            }

            this.BundleType = bundleType;
            this.SemanticContractVersion = semanticContractVersion;
            this.BranchId = BranchId;
            this.UserScopeSha256 = UserScopeSha256;
            AuthorityIssuedAtUtc = authorityIssuedAtUtc;
            AuthorityExpiresAtUtc = expiresAtUtc;
            this.LocalDeviceLeaseExpiresAtUtc = LocalDeviceLeaseExpiresAtUtc;
            this.PrincipalLeaseExpiresAtUtc = PrincipalLeaseExpiresAtUtc;
            this.ManagedLanSessionId = ManagedLanSessionId;
            this.ManagedLanFencingEpoch = ManagedLanFencingEpoch;
            this.ManagedLanSessionExpiresAtUtc = ManagedLanSessionExpiresAtUtc;
            this.LocalDeviceLeaseRevisionSha256 = LocalDeviceLeaseRevisionSha256;
            this.AuthorityPayloadSha256 = AuthorityPayloadSha256;
            // The earliest of all limits wins; e.g. expiry 10:00, device lease 09:30, principal
            // lease 11:00 and no managed-LAN session (taken as MaxValue) gives 09:30.
            ValidUntilUtc = new[]
            {
                expiresAtUtc,
                LocalDeviceLeaseExpiresAtUtc,
                PrincipalLeaseExpiresAtUtc,
                ManagedLanSessionExpiresAtUtc ?? DateTimeOffset.MaxValue,
            }.Min();
            // Runs last because it reads the properties assigned above.
            AuthorizationIdSha256 = ComputeAuthorizationId();
        }

        internal DraviLin.Edge.Contracts.Transport.FullOfflineShiftAuthorityScopeV1 AuthorityScope { get; }

        internal string BundleType { get; }

        internal int SemanticContractVersion { get; }

        internal long? BranchId { get; }

        internal string UserScopeSha256 { get; }

        internal DateTimeOffset AuthorityIssuedAtUtc { get; }

        internal DateTimeOffset AuthorityExpiresAtUtc { get; }

        internal DateTimeOffset LocalDeviceLeaseExpiresAtUtc { get; }

        internal DateTimeOffset PrincipalLeaseExpiresAtUtc { get; }

        internal Guid? ManagedLanSessionId { get; }

        internal long? ManagedLanFencingEpoch { get; }

        internal DateTimeOffset? ManagedLanSessionExpiresAtUtc { get; }

        internal string LocalDeviceLeaseRevisionSha256 { get; }

        internal string AuthorityPayloadSha256 { get; }

        internal DateTimeOffset ValidUntilUtc { get; }

        internal string AuthorizationIdSha256 { get; }

        /// <summary>
        /// True only when the request names the same business, node, local device, role version,
        /// user, user-scope digest and managed-LAN session; branch must be null on both sides, and
        /// two null session ids count as equal.
        /// </summary>
        internal bool MatchesRequest(
            HybridEdgeBundleAcquisitionRequest request,
            string bundleType)
        {
            return request.NodeId is not null &&
                   request.UserId is { } userId && userId != Guid.Empty &&
                   string.Equals(BundleType, bundleType, StringComparison.Ordinal) &&
                   request.BusinessId == AuthorityScope.BusinessId &&
                   request.BranchId == BranchId &&
                   userId == AuthorityScope.UserId &&
                   string.Equals(
                       request.NodeId,
                       AuthorityScope.NodeId,
                       StringComparison.Ordinal) &&
                   string.Equals(
                       request.LocalDeviceId,
                       AuthorityScope.LocalDeviceId,
                       StringComparison.Ordinal) &&
                   request.RoleVersion == AuthorityScope.RoleVersion &&
                   FixedTimeSha256Equals(
                       request.UserScopeSha256,
                       UserScopeSha256) &&
                   request.ManagedLanSessionId == ManagedLanSessionId;
        }

        /// <summary>
        /// Allows a cached bundle only while this authority is current and both manifest and
        /// context match its scope, once trusted time has reached the manifest's stale-until time,
        /// provided the cache was verified in UTC, not in the future, before that stale time and no
        /// more than the allowed skew before the manifest's issue time.
        /// </summary>
        internal bool AllowsCachedBundle(
            HybridEdgeBundleVerificationContext context,
            EdgeBundleManifestV1 manifest,
            DateTimeOffset cachedVerifiedAtUtc,
            DateTimeOffset trustedNowUtc,
            TimeSpan maximumClockSkew)
        {
            return IsCurrent(trustedNowUtc) &&
                   string.Equals(
                       BundleType,
                       context.BundleType,
                       StringComparison.Ordinal) &&
                   manifest.BusinessId == AuthorityScope.BusinessId &&
                   manifest.BranchId == BranchId &&
                   manifest.RoleVersion == AuthorityScope.RoleVersion &&
                   context.BusinessId == AuthorityScope.BusinessId &&
                   context.BranchId == BranchId &&
                   context.RoleVersion == AuthorityScope.RoleVersion &&
                   FixedTimeSha256Equals(
                       manifest.UserScopeSha256,
                       UserScopeSha256) &&
                   FixedTimeSha256Equals(
                       context.UserScopeSha256,
                       UserScopeSha256) &&
                   trustedNowUtc >= manifest.StaleUntilUtc &&
                   cachedVerifiedAtUtc != default &&
                   cachedVerifiedAtUtc.Offset == TimeSpan.Zero &&
                   cachedVerifiedAtUtc <= trustedNowUtc &&
                   cachedVerifiedAtUtc < manifest.StaleUntilUtc &&
                   manifest.IssuedAtUtc - cachedVerifiedAtUtc <= maximumClockSkew &&
                   manifest.StaleUntilUtc > AuthorityIssuedAtUtc;
        }

        /// <summary>
        /// Half-open window: current from issue inclusive up to ValidUntilUtc exclusive; a default
        /// or non-UTC clock reading always yields false.
        /// </summary>
        internal bool IsCurrent(DateTimeOffset trustedNowUtc)
        {
            return trustedNowUtc != default &&
                   trustedNowUtc.Offset == TimeSpan.Zero &&
                   AuthorityIssuedAtUtc <= trustedNowUtc &&
                   trustedNowUtc < ValidUntilUtc;
        }

        /// <summary>
        /// Compares only the derived identifiers, so two instances with identical fields match;
        /// null gives false.
        /// </summary>
        internal bool HasSameAuthorization(
            HybridEdgeBundleShiftReadAuthorizationV1? other)
        {
            return other is not null &&
                   FixedTimeSha256Equals(
                       AuthorizationIdSha256,
                       other.AuthorizationIdSha256);
        }

        /// <summary>
        /// Prints only the bundle type and version; scope and digests are replaced with markers.
        /// </summary>
        public override string ToString()
        {
            return
                $"{nameof(HybridEdgeBundleShiftReadAuthorizationV1)} {{ " +
                $"BundleType = {BundleType}, " +
                $"SemanticContractVersion = {SemanticContractVersion}, " +
                "Scope = [REDACTED], " +
                "Authority = [PROTECTED] }";
        }

        /// <summary>
        /// Builds a canonical byte stream of every field in a fixed order, then hashes it to 64
        /// lowercase hex characters; changing the order or adding a field changes every identifier.
        /// </summary>
        private string ComputeAuthorizationId()
        {
            using var stream = new MemoryStream();
            byte[] bytes;
            // The writer is disposed before ToArray so all buffered writes reach the stream;
            // leaveOpen keeps the stream usable for that read.
            using (var writer = new BinaryWriter(stream, StrictUtf8, leaveOpen: true))
            {
                Write(writer, DigestDomain);
                writer.Write(AuthorityScope.BusinessId);
                Write(writer, AuthorityScope.UserId.ToString("D"));
                Write(writer, AuthorityScope.NodeId);
                Write(writer, AuthorityScope.LocalDeviceId);
                Write(writer, AuthorityScope.CloudBridgeDeviceId.ToString("D"));
                Write(writer, AuthorityScope.BridgeTokenId.ToString("D"));
                Write(writer, AuthorityScope.ParentPrincipalLeaseId.ToString("D"));
                writer.Write(AuthorityScope.RoleVersion);
                writer.Write(AuthorityScope.CashShiftId);
                Write(writer, AuthorityScope.CashShiftSyncId.ToString("D"));
                writer.Write(AuthorityScope.CashShiftVersion);
                writer.Write(AuthorityScope.CashShiftIsOpen);
                writer.Write(AuthorityScope.DeviceSessionRevision);
                writer.Write(AuthorityScope.RuntimePolicyRevision);
                Write(writer, AuthorityScope.FullOfflineProfileId);
                Write(writer, AuthorityScope.FullOfflineProfileTupleSha256);
                Write(writer, BundleType);
                writer.Write(SemanticContractVersion);
                // A one-byte presence flag precedes optional values so an absent value cannot
                // encode the same as a present one.
                writer.Write(BranchId is not null);
                if (BranchId is { } branchId)
                {
                    writer.Write(branchId);
                }
                Write(writer, UserScopeSha256);
                writer.Write(AuthorityIssuedAtUtc.UtcDateTime.Ticks);
                writer.Write(AuthorityExpiresAtUtc.UtcDateTime.Ticks);
                writer.Write(LocalDeviceLeaseExpiresAtUtc.UtcDateTime.Ticks);
                writer.Write(PrincipalLeaseExpiresAtUtc.UtcDateTime.Ticks);
                writer.Write(ManagedLanSessionId is not null);
                // The null-forgiving reads hold because the constructor requires epoch and expiry
                // whenever a session id is present.
                if (ManagedLanSessionId is { } sessionId)
                {
                    Write(writer, sessionId.ToString("D"));
                    writer.Write(ManagedLanFencingEpoch!.Value);
                    writer.Write(ManagedLanSessionExpiresAtUtc!.Value.UtcDateTime.Ticks);
                }
                Write(writer, LocalDeviceLeaseRevisionSha256);
                Write(writer, AuthorityPayloadSha256);
            }
            bytes = stream.ToArray();
            try
            {
                // The serialized bytes are zeroed even if hashing throws.
                return Convert.ToHexStringLower(SHA256.HashData(bytes));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        /// <summary>
        /// Length-prefixes each string with its UTF-8 byte count as a 4-byte integer, e.g. "ab"
        /// becomes 2 then two bytes, so adjacent strings cannot shift into one another.
        /// </summary>
        private static void Write(BinaryWriter writer, string value)
        {
            var bytes = StrictUtf8.GetBytes(value);
            try
            {
                writer.Write(bytes.Length);
                writer.Write(bytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }

        /// <summary>
        /// Rejects the default value and any non-zero offset, e.g. 10:00+02:00 fails even though it
        /// equals 08:00 UTC.
        /// </summary>
        private static void ValidateUtc(DateTimeOffset value, string parameterName)
        {
            if (value == default || value.Offset != TimeSpan.Zero)
            {
                throw new ArgumentException("A strict UTC timestamp is required.", parameterName);
            }
        }

        /// <summary>
        /// Exactly 64 characters of 0-9 and a-f; uppercase hex or null returns false.
        /// </summary>
        private static bool IsLowercaseSha256(string? value)
        {
            return value is not null &&
                   value.Length == 64 &&
                   value.All(
                       static character =>
                           character is >= '0' and <= '9' or >= 'a' and <= 'f');
        }

        /// <summary>
        /// Both inputs must pass the lowercase check, so an uppercase spelling of the same digest
        /// compares unequal; the decoded 32-byte arrays are compared in fixed time and then zeroed.
        /// </summary>
        private static bool FixedTimeSha256Equals(string? left, string? right)
        {
            if (!IsLowercaseSha256(left) || !IsLowercaseSha256(right))
            {
                return false;
            }
            var leftBytes = Convert.FromHexString(left!);
            var rightBytes = Convert.FromHexString(right!);
            try
            {
                return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(leftBytes);
                CryptographicOperations.ZeroMemory(rightBytes);
            }
        }
    }
}
