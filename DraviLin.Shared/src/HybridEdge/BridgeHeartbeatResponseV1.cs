/*
 * Describes the JSON body of a bridge heartbeat reply as immutable records, with each property
 * mapped to a snake_case key through JsonPropertyName. The top-level response nests optional
 * subscription-standing, reconciliation-closure and report-day objects. Every parameter after the
 * runtime policy has a default, so payloads without those keys still bind, with false for the
 * flags and null for the rest.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraviLin.Shared.HybridEdge;

/// <summary>
/// Status and RuntimePolicy are the only required parameters, and ServerUtc and ReceivedUtc are
/// separately nullable, so readers must handle either timestamp being missing.
/// </summary>
public sealed record BridgeHeartbeatResponseV1(
    [property: JsonPropertyName("status")]
    string Status,
    [property: JsonPropertyName("runtime_policy")]
    HybridEdgeRuntimePolicyV1 RuntimePolicy,
    [property: JsonPropertyName("simple_trust_v1")]
    bool SimpleTrust = false,
    [property: JsonPropertyName("offline_user_verifier_revision")]
    string? OfflineUserVerifierRevision = null,
    [property: JsonPropertyName("subscription_standing")]
    BridgeSubscriptionStandingV1? SubscriptionStanding = null,
    [property: JsonPropertyName("reconciliation_closure")]
    BridgeReconciliationClosureV1? ReconciliationClosure = null,
    [property: JsonPropertyName("simple_trust_v1_signed_windows")]
    bool SimpleTrustSignedWindows = false,
    [property: JsonPropertyName("report_day")]
    BridgeReportDayV1? ReportDay = null,
    [property: JsonPropertyName("server_utc")]
    DateTimeOffset? ServerUtc = null,
    [property: JsonPropertyName("received_utc")]
    DateTimeOffset? ReceivedUtc = null,
    [property: JsonPropertyName("cloud_capabilities")]
    IReadOnlyList<string>? CloudCapabilities = null);

/// <summary>
/// Both lists are required constructor arguments with no defaults.
/// </summary>
public sealed record BridgeReconciliationClosureV1(
    [property: JsonPropertyName("closed_operation_ids")]
    IReadOnlyList<string> ClosedOperationIds,
    [property: JsonPropertyName("closed_orders")]
    IReadOnlyList<BridgeClosedReconciledOrderV1> ClosedOrders);

/// <summary>
/// Each entry pairs an aggregate id with an operation id and carries its flag under the
/// rebuild_from_cloud key.
/// </summary>
public sealed record BridgeClosedReconciledOrderV1(
    [property: JsonPropertyName("aggregate_id")]
    string AggregateId,
    [property: JsonPropertyName("operation_id")]
    string OperationId,
    [property: JsonPropertyName("rebuild_from_cloud")]
    bool RebuildFromCloud);

/// <summary>
/// Non-secret, cloud-authored store subscription state carried by heartbeat.
/// Dates are null when the cloud has no observed period for them.
/// </summary>
public sealed record BridgeSubscriptionStandingV1(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("ends_at_utc")]
    DateTimeOffset? EndsAtUtc,
    [property: JsonPropertyName("grace_ends_at_utc")]
    DateTimeOffset? GraceEndsAtUtc,
    [property: JsonPropertyName("reason")] string? Reason,
    [property: JsonPropertyName("observed_at_utc")]
    DateTimeOffset ObservedAtUtc)
{
    /// <summary>
    /// The record does not restrict State to these constants, so any other string still
    /// deserializes and comparisons must allow for unknown values.
    /// </summary>
    public const string ActiveState = "active";
    public const string TrialEndingState = "trial_ending";
    public const string GraceState = "grace";
    public const string EndedState = "ended";
}
