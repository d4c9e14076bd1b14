/*
 * Wraps one bundle section in a state envelope. An Available section carries non-null data and no
 * reason, while Denied, NotApplicable and Unavailable carry no data and a reason code from that
 * state's allowlist. Both the factories and JSON deserialization go through the one constructor,
 * so every instance satisfies these rules.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace DraviLin.Edge.Contracts.Bundles;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
public sealed record PosBundleSectionV1<T> where T : class
{
    /// <summary>
    /// Reason codes are matched ordinally and case-sensitively, so "Permission_Denied" is rejected.
    /// Available has no entry because it never carries a reason. The constructor indexes this map
    /// for every other state, so a new state needs its own entry here or the lookup throws
    /// KeyNotFoundException.
    /// </summary>
    private static readonly ImmutableDictionary<PosBundleSectionStateV1, ImmutableHashSet<string>> AllowedReasons =
        new Dictionary<PosBundleSectionStateV1, ImmutableHashSet<string>>
        {
            [PosBundleSectionStateV1.Denied] = ImmutableHashSet.Create(StringComparer.Ordinal,
                "permission_denied",
                "role_stale"),
            [PosBundleSectionStateV1.NotApplicable] = ImmutableHashSet.Create(StringComparer.Ordinal,
                "module_disabled",
                "feature_disabled",
                "not_requested",
                "not_configured"),
            [PosBundleSectionStateV1.Unavailable] = ImmutableHashSet.Create(StringComparer.Ordinal,
                "cloud_unreachable",
                "upstream_unavailable",
                "bundle_expired")
        }.ToImmutableDictionary();

    /// <summary>
    /// Marked as the JSON constructor so deserialized payloads get the same checks, and the
    /// Disallow setting makes unknown JSON properties fail instead of being dropped.
    /// </summary>
    [JsonConstructor]
    public PosBundleSectionV1(
        PosBundleSectionStateV1 state,
        T? data,
        string? reasonCode)
    {
        // Rejects numeric values with no named member, such as an integer cast to the enum or an
        // unexpected number in JSON.
        if (!Enum.IsDefined(state))
        {
            throw new ArgumentOutOfRangeException(nameof(state), "The section state is outside the v1 contract.");
        }

        if (state == PosBundleSectionStateV1.Available)
        {
            ArgumentNullException.ThrowIfNull(data);
            if (reasonCode is not null)
            {
                throw new ArgumentException(
                    "An available section cannot carry a reason code.",
                    nameof(reasonCode));
            }
        }
        else
        {
            if (data is not null)
            {
                throw new ArgumentException(
                    "A non-available section cannot carry data.",
                    nameof(data));
            }
            // A missing or whitespace reason fails before the lookup, and a reason allowed for one
            // state is rejected under another: "role_stale" is valid only for Denied.
            if (string.IsNullOrWhiteSpace(reasonCode) ||
                !AllowedReasons[state].Contains(reasonCode))
            {
                throw new ArgumentException(
                    "The section reason code is not allowlisted for its state.",
                    nameof(reasonCode));
            }
        }

        State = state;
        Data = data;
        ReasonCode = reasonCode;
    }

    public PosBundleSectionStateV1 State { get; }

    public T? Data { get; }

    public string? ReasonCode { get; }

    /// <summary>
    /// The factories only fill in the state, so Available(null) still throws ArgumentNullException
    /// from the constructor check.
    /// </summary>
    public static PosBundleSectionV1<T> Available(T data) =>
        new(PosBundleSectionStateV1.Available, data, reasonCode: null);

    public static PosBundleSectionV1<T> Denied(string reasonCode) =>
        new(PosBundleSectionStateV1.Denied, data: null, reasonCode);

    public static PosBundleSectionV1<T> NotApplicable(string reasonCode) =>
        new(PosBundleSectionStateV1.NotApplicable, data: null, reasonCode);

    public static PosBundleSectionV1<T> Unavailable(string reasonCode) =>
        new(PosBundleSectionStateV1.Unavailable, data: null, reasonCode);
}
