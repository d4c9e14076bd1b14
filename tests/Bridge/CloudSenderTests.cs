/*
 * Exercises the cloud senders and the capability-lease client, each built on a plain HTTP client
 * factory. The command dispatcher runs with an in-memory store stub and a fixed authority.
 * Unreachable cloud URLs must come back as ack-uncertain, uncertain or unavailable, never as
 * success. A payment answer that echoes another operation id is refused, while the same answer for
 * the matching id is verified. Lease refusals report unauthenticated only for 401. LoopbackCloud
 * records requests by path, so tests can count the calls that reached it.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using DraviLin.Bridge.Services;
using DraviLin.Edge.Contracts.Transport;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// The cloud senders of the dispatch lanes and the capability-lease client, as the runtime
/// registers them: a cloud outage is never success, and only an answer to exactly the claim sent
/// counts.
/// </summary>
public sealed class CloudSenderTests
{
    /// <summary>
    /// Fixed device credentials used in every authority these tests build.
    /// </summary>
    private const string DeviceToken = "try-device-token-0123456789abcdef";
    private const string DeviceId = "try-device-1";

    [Fact]
    public async Task CommandDispatchToUnreachableCloudLeavesTheRowAckUncertainAsTransportInterrupted()
    {
        var operationId = Guid.NewGuid().ToString("D");
        // A claimed row with sequence 1 whose hash fields are 64-character strings, the length of
        // a hex SHA-256, expiring one minute ahead.
        var store = new CommandStore(new HybridEdgeCommandDispatchClaimV2(
            new HybridEdgeCommandDispatchHandle(Guid.NewGuid().ToString("D"), "dispatcher-1", "claim-token"),
            operationId,
            1,
            new string('a', 64),
            new string('b', 64),
            [.. "{}"u8.ToArray()],
            DateTimeOffset.UtcNow.AddMinutes(1)));
        // A fresh P-256 key fills the trust ring. No response reaches the verifier in this test,
        // so the ring only has to exist.
        using var signer = System.Security.Cryptography.ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        using var keys = new HybridEdgeBundleTrustKeyRing([signer.ExportSubjectPublicKeyInfo()]);
        var dispatcher = new HybridEdgeCommandDispatcherV2(
            store,
            new OneAuthority(new HybridEdgeResolvedCommandDispatchAuthorityV2(
                operationId,
                false,
                new HybridEdgeCommandDispatchLeaseBindingV2(Guid.NewGuid().ToString("D"), 1, new string('c', 64), new string('d', 64)),
                new HybridEdgeCommandCloudAuthority(LoopbackCloud.UnreachableUrl(), DeviceToken, DeviceId))),
            new HybridEdgeCommandCloudSenderV2(HttpClients(), new HybridEdgeCommandDispatchResponseVerifierV2(keys)),
            new HybridEdgeCommandStatusInquiryCloudClientV2(HttpClients(), keys));

        // A single cycle. The stub's persist and inquiry members throw, so the cycle must stop at
        // marking the row.
        var cycle = await dispatcher.DispatchOnceAsync(CancellationToken.None);

        Assert.Equal(HybridEdgeCommandDispatchCycleKind.AckUncertain, cycle.Kind);
        // Exactly one ack-uncertain mark, with both the transport code and the error code.
        Assert.Equal(("transport_interrupted", "edge_command_cloud_transport_interrupted"), Assert.Single(store.AckUncertain));
    }

    [Fact]
    public async Task LocalCurrentPaymentToUnreachableCloudIsUncertain()
    {
        var sender = new HybridEdgeLocalCurrentPaymentCloudSenderV1(HttpClients());
        // Prepare wraps the authority. The null-forgiving operator assumes it yields one for these
        // credentials.
        var preparation = sender.Prepare(new HybridEdgeCommandCloudAuthority(LoopbackCloud.UnreachableUrl(), DeviceToken, DeviceId));

        var sent = await sender.SendAsync(preparation.Authority!, PaymentClaim(), CancellationToken.None);

        Assert.Equal(HybridEdgeLocalCurrentPaymentCloudSendKindV1.Uncertain, sent.Kind);
        Assert.Equal("edge_local_current_cloud_transport_interrupted", sent.Reason);
    }

    /// <summary>
    /// The canonical answer to the claim is verified by its disposition; the same answer for
    /// another operation is not an answer to this claim.
    /// </summary>
    [Fact]
    public async Task LocalCurrentPaymentAnswerCountsOnlyForTheClaimItEchoes()
    {
        var claim = PaymentClaim();
        var answered = Guid.NewGuid().ToString("D");
        // Every request gets the same canonical ingest response. It is built for the operation id
        // answered and echoes all other fields of the claim with a rejected disposition.
        await using var cloud = LoopbackCloud.Start(_ => (HttpStatusCode.OK, JsonDocument.Parse(
            HybridEdgeLocalCurrentPaymentIngestResponseV1.Create(
                answered, claim.IdempotencyKey, claim.ReceiptId, claim.LocalSequence, claim.ExpectedOrderRevision,
                claim.ResultSha256, "rejected", "payment_rejected").GetCanonicalJsonUtf8()).RootElement));
        var sender = new HybridEdgeLocalCurrentPaymentCloudSenderV1(HttpClients());
        var authority = sender.Prepare(new HybridEdgeCommandCloudAuthority(cloud.BaseUrl, DeviceToken, DeviceId)).Authority!;

        // The claim's own operation id differs from answered, so this reply echoes a different
        // claim.
        var foreign = await sender.SendAsync(authority, claim, CancellationToken.None);
        // The with expression copies the claim and changes only OperationId, so now every echoed
        // field matches.
        var own = await sender.SendAsync(authority, claim with { OperationId = answered }, CancellationToken.None);

        Assert.Equal("edge_local_current_cloud_response_claim_mismatch", foreign.Reason);
        Assert.Equal(HybridEdgeLocalCurrentPaymentCloudSendKindV1.Verified, own.Kind);
        Assert.Equal(HybridEdgeLocalCurrentPaymentResponseClassV1.Rejected, own.ResponseClass);
        // Both sends reached the cloud, so the mismatch is found on the reply, not before sending.
        Assert.Equal(2, cloud.To(HybridEdgeLocalCurrentPaymentCloudSenderV1.IngestPath).Length);
    }

    [Fact]
    public async Task CapabilityLeaseFromUnreachableCloudIsUnavailable()
    {
        var client = new HybridEdgeOfflineCapabilityLeaseCloudClientV2(HttpClients());
        var authority = LeaseAuthority(client, LoopbackCloud.UnreachableUrl());

        var result = await client.RequestOrderItemAddLeaseAsync(authority, CancellationToken.None);

        Assert.Equal(HybridEdgeOfflineCapabilityLeaseCloudResultKind.Unavailable, result.Kind);
    }

    [Fact]
    public async Task CapabilityLeaseRefusalIsAuthorizationDeniedAndUnauthenticatedOnlyOn401()
    {
        // Captured by the responder and changed between the two requests, so one loopback cloud
        // answers 403 and then 401.
        var status = HttpStatusCode.Forbidden;
        await using var cloud = LoopbackCloud.Start(_ => (status, null));
        var client = new HybridEdgeOfflineCapabilityLeaseCloudClientV2(HttpClients());
        var authority = LeaseAuthority(client, cloud.BaseUrl);

        var forbidden = await client.RequestDeliveryCourierLeaseAsync(authority, CancellationToken.None);
        status = HttpStatusCode.Unauthorized;
        var unauthenticated = await client.RequestDeliveryCourierLeaseAsync(authority, CancellationToken.None);

        Assert.Equal(HybridEdgeOfflineCapabilityLeaseCloudResultKind.AuthorizationDenied, forbidden.Kind);
        Assert.False(forbidden.Unauthenticated);
        Assert.True(unauthenticated.Unauthenticated);
        // Both lease requests went to the delivery-courier lease path.
        Assert.Equal(2, cloud.To(HybridEdgeOfflineCapabilityLeaseCloudClientV2.LeasePath + "/delivery-courier").Length);
    }

    /// <summary>
    /// Prepares the lease authority with the fixed device credentials and a principal lease token.
    /// The null-forgiving operator assumes Prepare yields one.
    /// </summary>
    private static HybridEdgePreparedOfflineCapabilityLeaseCloudAuthority LeaseAuthority(
        HybridEdgeOfflineCapabilityLeaseCloudClientV2 client, string apiUrl) =>
        client.Prepare(new HybridEdgeOfflineCapabilityLeaseCloudAuthority(apiUrl, DeviceToken, DeviceId, "principal-lease-token")).Authority!;

    /// <summary>
    /// Each call draws new GUIDs for its id fields, so two claims built here carry different
    /// operation ids. The payment body names a cash payment of 10.00.
    /// </summary>
    private static HybridEdgeLocalCurrentPaymentDispatchClaimV1 PaymentClaim() => new(
        Guid.NewGuid().ToString("D"),
        "payment-key-1",
        Guid.NewGuid().ToString("D"),
        1,
        42,
        "node-1",
        DeviceId,
        Guid.NewGuid().ToString("D"),
        1,
        Guid.NewGuid().ToString("D"),
        3,
        new string('e', 64),
        Encoding.UTF8.GetBytes("{\"amount\":\"10.00\",\"operationType\":\"payment.cash-created\"}"),
        new string('f', 64),
        Guid.NewGuid().ToString("D"),
        "dispatcher-1");

    /// <summary>
    /// Builds a default IHttpClientFactory with no named client configuration.
    /// </summary>
    private static IHttpClientFactory HttpClients() =>
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();

    /// <summary>
    /// A resolver that returns the same authority on every call.
    /// </summary>
    private sealed class OneAuthority(HybridEdgeResolvedCommandDispatchAuthorityV2 authority) : IHybridEdgeCommandDispatchAuthorityResolverV2
    {
        public Task<HybridEdgeResolvedCommandDispatchAuthorityV2?> ResolveNextAsync(CancellationToken cancellationToken) =>
            Task.FromResult<HybridEdgeResolvedCommandDispatchAuthorityV2?>(authority);
    }

    /// <summary>
    /// A store stub that hands out the same claim on every call and records ack-uncertain marks.
    /// Every member that would persist a cloud answer or run a status inquiry throws, so the test
    /// fails if the dispatcher goes beyond marking the row.
    /// </summary>
    private sealed class CommandStore(HybridEdgeCommandDispatchClaimV2 claim) : IHybridEdgeCommandDispatchStoreV2
    {
        /// <summary>
        /// Transport and error codes, one pair per mark.
        /// </summary>
        internal List<(string TransportCode, string ErrorCode)> AckUncertain { get; } = [];

        public Task<HybridEdgeCommandDispatchClaimV2?> ClaimNextAsync(string dispatcherId, CancellationToken cancellationToken = default) =>
            Task.FromResult<HybridEdgeCommandDispatchClaimV2?>(claim);

        public Task MarkSendStartedAsync(HybridEdgeCommandDispatchClaimV2 claim, CancellationToken cancellationToken = default) =>
            Task.CompletedTask;

        public Task MarkAckUncertainAsync(HybridEdgeCommandDispatchClaimV2 claim, string transportCode, string errorCode, CancellationToken cancellationToken = default)
        {
            AckUncertain.Add((transportCode, errorCode));
            return Task.CompletedTask;
        }

        public Task PersistVerifiedResponseAsync(HybridEdgeCommandDispatchClaimV2 claim, HybridEdgeVerifiedCommandDispatchResponseV2 response, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("No cloud answer may be persisted.");

        public Task PersistVerifiedTerminalRejectionAsync(HybridEdgeCommandDispatchClaimV2 claim, HybridEdgeVerifiedCommandDispatchResponseV2 response, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("No cloud answer may be persisted.");

        public Task PersistVerifiedDeferredResponseAsync(HybridEdgeCommandDispatchClaimV2 claim, HybridEdgeVerifiedCommandDispatchResponseV2 response, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("No cloud answer may be persisted.");

        /// <summary>
        /// The inquiry members throw too, so the dispatch cycle must not inquire about the row it
        /// has just marked.
        /// </summary>
        public Task<HybridEdgeCommandStatusInquiryRequestV2> CreateAckUncertainStatusInquiryAsync(string operationId, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("The row is not ack_uncertain yet.");

        public Task ApplyAckUncertainStatusInquiryResponseAsync(HybridEdgeVerifiedCommandStatusInquiryResponseV2 response, CancellationToken cancellationToken = default) =>
            throw new InvalidOperationException("The row is not ack_uncertain yet.");
    }
}
