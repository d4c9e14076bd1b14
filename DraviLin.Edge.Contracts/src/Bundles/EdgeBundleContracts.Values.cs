/*
 * Shared values for edge bundle contracts: the contract version numbers, the bundle type string
 * and size limits of the canonical-inclusion bundle, and the states a bundle section can report.
 */
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

public static class EdgeBundleContractVersion
{
    public const int V1 = 1;
    public const int V2 = 2;
    public const int V3 = 3;
}

public static class PosAggregateOverlayCanonicalInclusionValuesV1
{
    public const string BundleType = "pos-aggregate-overlay-canonical-inclusion-v1";
    public const string Included = "included";
    public const int MaximumOperationCount = 32;
    public const int MaximumCanonicalOrderHeadCount = 32;
    public const int MaximumClaimCountPerOperation = 32;
    /// <summary>
    /// 4 * 1024 * 1024 is 4,194,304 bytes.
    /// </summary>
    public const int MaximumCanonicalPayloadBytes = 4 * 1024 * 1024;
}

/// <summary>
/// The converter writes each member as its JsonStringEnumMemberName text, so Available serializes
/// as "available" rather than 1.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<PosBundleSectionStateV1>))]
public enum PosBundleSectionStateV1
{
    [JsonStringEnumMemberName("available")]
    Available = 1,
    [JsonStringEnumMemberName("denied")]
    Denied = 2,
    [JsonStringEnumMemberName("not_applicable")]
    NotApplicable = 3,
    [JsonStringEnumMemberName("unavailable")]
    Unavailable = 4
}
