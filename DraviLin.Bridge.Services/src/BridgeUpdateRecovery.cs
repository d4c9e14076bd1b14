/*
 * Decides whether an update release may be applied for unattended startup recovery. A policy holds
 * a set of admitted feed identities. Evaluate checks the evidence record in a fixed order: feed
 * identity, version parsing, strict version increase, package shape, then hash format. It returns
 * the first rejection reason it hits, or an admitted decision. Feed URLs pass through the same
 * normalization when the policy is built and when evidence is checked, so a plain ordinal set
 * lookup matches equivalent spellings.
 */
using NuGet.Versioning;

namespace DraviLin.Bridge.Services;

internal sealed record BridgeStartupUpdateReleaseEvidence(
    string FeedUrl,
    string CurrentVersion,
    string CandidateVersion,
    string PackageId,
    bool IsFullPackage,
    long SizeBytes,
    string Sha256);

internal sealed record BridgeStartupUpdateReleaseDecision(bool IsAdmitted, string Reason);

internal sealed class BridgeStartupUpdateReleasePolicy
{
    internal const string StableReleaseFeedUrl = "https://api.renbevex.com/api/BridgeInstaller/Releases";
    private const string ExpectedPackageId = "RenbeVexBridge";
    /// <summary>
    /// Holds only normalized identities. Ordinal comparison keeps path case significant, while
    /// scheme and host case are already folded by normalization.
    /// </summary>
    private readonly HashSet<string> _allowedFeedIdentities;

    internal static BridgeStartupUpdateReleasePolicy Production { get; } =
        new([StableReleaseFeedUrl]);

    /// <summary>
    /// Any feed that fails normalization throws ArgumentException here, so a built policy never
    /// holds an invalid identity.
    /// </summary>
    private BridgeStartupUpdateReleasePolicy(IEnumerable<string> exactFeedUrls)
    {
        _allowedFeedIdentities = new HashSet<string>(StringComparer.Ordinal);
        foreach (var feedUrl in exactFeedUrls)
        {
            if (!TryNormalizeFeedIdentity(feedUrl, out var identity, out var reason))
                throw new ArgumentException(reason, nameof(exactFeedUrls));

            _allowedFeedIdentities.Add(identity);
        }
    }

    /// <summary>
    /// The production feed stays admitted, and the one extra feed must also pass HTTPS
    /// normalization or construction throws.
    /// </summary>
    internal static BridgeStartupUpdateReleasePolicy ForExactTestFeed(string exactHttpsFeedUrl)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(exactHttpsFeedUrl);

        return new BridgeStartupUpdateReleasePolicy(
        [
            StableReleaseFeedUrl,
            exactHttpsFeedUrl
        ]);
    }

    internal BridgeStartupUpdateReleaseDecision Evaluate(BridgeStartupUpdateReleaseEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        if (!TryNormalizeFeedIdentity(evidence.FeedUrl, out var feedIdentity, out var identityRejection))
            return Rejected(identityRejection);

        if (!_allowedFeedIdentities.Contains(feedIdentity))
            return Rejected("The update feed is not admitted for unattended startup recovery.");

        if (string.IsNullOrWhiteSpace(evidence.CurrentVersion)
            || string.IsNullOrWhiteSpace(evidence.CandidateVersion)
            || !SemanticVersion.TryParse(evidence.CurrentVersion, out var currentVersion)
            || !SemanticVersion.TryParse(evidence.CandidateVersion, out var candidateVersion))
        {
            return Rejected("The installed or candidate Bridge version is not valid semantic version evidence.");
        }

        // VersionRelease ignores build metadata but not prerelease labels. For example, candidate
        // 2.1.0 against installed 2.1.0+build5 compares as 0 and is rejected.
        if (VersionComparer.VersionRelease.Compare(candidateVersion, currentVersion) <= 0)
            return Rejected("The startup recovery candidate is not strictly newer than the installed Bridge.");

        if (!string.Equals(evidence.PackageId, ExpectedPackageId, StringComparison.Ordinal)
            || !evidence.IsFullPackage
            || evidence.SizeBytes <= 0)
        {
            return Rejected("The startup recovery candidate is not a complete RenbeVex Bridge package.");
        }

        // Trimming comes before the length check, and a null hash stays null. The 64 hex
        // characters of a 32-byte digest are accepted in either case.
        var sha256 = evidence.Sha256?.Trim();
        if (sha256 is null || sha256.Length != 64 || sha256.Any(static character => !Uri.IsHexDigit(character)))
            return Rejected("The startup recovery candidate has no valid SHA-256 package evidence.");

        return new BridgeStartupUpdateReleaseDecision(
            true,
            "The startup recovery release evidence is admitted.");
    }

    private static BridgeStartupUpdateReleaseDecision Rejected(string reason)
        => new(false, reason);

    private static bool TryNormalizeFeedIdentity(string feedUrl, out string identity, out string rejectionReason)
    {
        identity = string.Empty;
        rejectionReason = string.Empty;

        if (string.IsNullOrWhiteSpace(feedUrl)
            || !Uri.TryCreate(feedUrl.Trim(), UriKind.Absolute, out var uri)
            || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(uri.Host)
            || !string.IsNullOrEmpty(uri.UserInfo)
            || !string.IsNullOrEmpty(uri.Query)
            || !string.IsNullOrEmpty(uri.Fragment))
        {
            rejectionReason =
                "The startup recovery feed must be an absolute HTTPS identity without credentials, query or fragment.";
            return false;
        }

        var path = uri.AbsolutePath.TrimEnd('/');
        if (path.Length == 0)
            path = "/";

        // A default port is removed with -1, so ":443" spellings match the bare host. IdnHost
        // turns an internationalized host into its ASCII form.
        var builder = new UriBuilder(uri)
        {
            Scheme = Uri.UriSchemeHttps,
            Host = uri.IdnHost,
            Port = uri.IsDefaultPort ? -1 : uri.Port,
            Path = path,
            Query = string.Empty,
            Fragment = string.Empty
        };

        identity = builder.Uri.AbsoluteUri.TrimEnd('/');
        return true;
    }
}
