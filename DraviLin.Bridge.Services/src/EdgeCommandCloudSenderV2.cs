/*
 * Defines the immutable records used to send edge commands to a cloud endpoint and report the
 * outcome. A raw authority holds an API URL string, while a prepared authority holds a Uri. A
 * preparation record holds either a prepared authority or a rejection reason. A single-command
 * send result is either Verified, with a response and a derived class, or Uncertain, with neither.
 * Batch results wrap per-operation item results and add an Unsupported kind. Both authority
 * records keep the device token out of JSON and out of ToString output.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using DraviLin.Edge.Contracts.Transport;

namespace DraviLin.Bridge.Services;

/// <summary>
/// System.Text.Json skips the token property when serializing. ToString is overridden so that
/// logging the record prints fixed placeholders instead of the URL, token or device id.
/// </summary>
internal sealed record HybridEdgeCommandCloudAuthority(
    string ApiUrl,
    [property: System.Text.Json.Serialization.JsonIgnore] string DeviceToken,
    string LocalDeviceId,
    BridgeDeviceSessionEvidence? DeviceSession = null)
{
    public override string ToString() =>
        "HybridEdgeCommandCloudAuthority { Endpoint = [REDACTED], Credential = [REDACTED], Device = [REDACTED] }}";
}

internal sealed record HybridEdgePreparedCommandCloudAuthority(
    Uri Endpoint,
    [property: System.Text.Json.Serialization.JsonIgnore] string DeviceToken,
    string LocalDeviceId,
    BridgeDeviceSessionEvidence? DeviceSession = null)
{
    public override string ToString() =>
        "HybridEdgePreparedCommandCloudAuthority { Endpoint = [REDACTED], Credential = [REDACTED], Device = [REDACTED] }}";
}

internal sealed record HybridEdgeCommandCloudPreparation(
    bool IsPrepared,
    string Reason,
    HybridEdgePreparedCommandCloudAuthority? Authority)
{
    /// <summary>
    /// These factories keep IsPrepared and Authority consistent. Prepared always sets true with a
    /// fixed reason, and Rejected always sets false with a null authority.
    /// </summary>
    internal static HybridEdgeCommandCloudPreparation Prepared(
        HybridEdgePreparedCommandCloudAuthority authority) => new(true, "edge_command_cloud_prepared", authority);

    internal static HybridEdgeCommandCloudPreparation Rejected(string reason) => new(false, reason, null);
}

internal sealed record HybridEdgeCommandCloudSendResultV2(
    HybridEdgeCommandCloudSendKind Kind,
    string Reason,
    HybridEdgeVerifiedCommandDispatchResponseV2? Response,
    HybridEdgeCommandVerifiedResponseClassV2? VerifiedResponseClass)
{
    /// <summary>
    /// Collapses the five dispatchable dispositions into three classes; for example, Conflict
    /// becomes TerminalRejected. Any other disposition throws InvalidDataException, so a Verified
    /// result built here always has a non-null class.
    /// </summary>
    internal static HybridEdgeCommandCloudSendResultV2 Verified(HybridEdgeVerifiedCommandDispatchResponseV2 response)
    {
        ArgumentNullException.ThrowIfNull(response);
        var responseClass = response.Disposition switch
        {
            HybridEdgeCommandDispatchResponseDispositionV2.Applied
            or HybridEdgeCommandDispatchResponseDispositionV2.Replayed
                => HybridEdgeCommandVerifiedResponseClassV2.AppliedOrReplayed,
            HybridEdgeCommandDispatchResponseDispositionV2.PermanentlyRejected
            or HybridEdgeCommandDispatchResponseDispositionV2.Conflict
                => HybridEdgeCommandVerifiedResponseClassV2.TerminalRejected,
            HybridEdgeCommandDispatchResponseDispositionV2.Deferred
                => HybridEdgeCommandVerifiedResponseClassV2.Deferred,
            _ => throw new InvalidDataException("The verified V2 command response disposition is not dispatchable.")
        };
        return new(HybridEdgeCommandCloudSendKind.Verified, "edge_v2_cloud_response_verified", response, responseClass);
    }

    /// <summary>
    /// An uncertain outcome carries neither a response nor a response class.
    /// </summary>
    internal static HybridEdgeCommandCloudSendResultV2 Uncertain(string reason) =>
        new(HybridEdgeCommandCloudSendKind.Uncertain, reason, null, null);

    /// <summary>
    /// Prints only Kind and Reason, leaving out the response payload and its class.
    /// </summary>
    public override string ToString() =>
        $"{nameof(HybridEdgeCommandCloudSendResultV2)} {{ " +
        $"Kind = {Kind}, Reason = {Reason}, Response = [PROTECTED] }}";
}

internal sealed record HybridEdgeCommandBatchItemCloudSendResultV2(
    string OperationId,
    HybridEdgeCommandCloudSendResultV2 Result);

internal sealed record HybridEdgeCommandBatchCloudSendResultV2(
    HybridEdgeCommandBatchCloudSendKindV2 Kind,
    string Reason,
    System.Collections.Immutable.ImmutableArray<HybridEdgeCommandBatchItemCloudSendResultV2> Items)
{
    internal static HybridEdgeCommandBatchCloudSendResultV2 Verified(
        IEnumerable<HybridEdgeCommandBatchItemCloudSendResultV2> items)
        => new(
            HybridEdgeCommandBatchCloudSendKindV2.Verified,
            "edge_v2_cloud_batch_response_verified",
            [.. items]);

    /// <summary>
    /// A null items argument becomes an empty array, so Items is never a default ImmutableArray
    /// when built by these factories.
    /// </summary>
    internal static HybridEdgeCommandBatchCloudSendResultV2 Uncertain(
        string reason,
        IEnumerable<HybridEdgeCommandBatchItemCloudSendResultV2>? items = null)
        => new(
            HybridEdgeCommandBatchCloudSendKindV2.Uncertain,
            reason,
            items is null ? [] : [.. items]);

    /// <summary>
    /// Unsupported results never carry any items.
    /// </summary>
    internal static HybridEdgeCommandBatchCloudSendResultV2 Unsupported(string reason) =>
        new(HybridEdgeCommandBatchCloudSendKindV2.Unsupported, reason, []);
}
