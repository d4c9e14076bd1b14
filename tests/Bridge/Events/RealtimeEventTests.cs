/*
 * Checks the node's SSE event stream end to end over HTTP. Each test starts a paired node, leases
 * a terminal, opens the operation stream with that terminal's token and reads frames through
 * EventStream, a small line-by-line SSE parser. The first test publishes a change by opening a
 * cash shift, then reconnects with the baseline cursor as Last-Event-ID and expects that change
 * replayed. The second collects the refusals for a bad stream name, a malformed or too-high cursor
 * and a terminal without the permission. It then expects an open stream to end once the node's
 * trust and subscription change.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json;
using DraviLin.Bridge.Services;
using Microsoft.Extensions.DependencyInjection;

namespace DraviLin.Tests.Bridge.Events;

/// <summary>
/// The terminals' realtime stream (/local-node/events/stream): a change on the node reaches a
/// listening terminal as an SSE frame, and a terminal that comes back resumes from its last id.
/// </summary>
[Collection(BridgeProcessEnvironmentCollection.Name)]
public sealed class RealtimeEventTests
{
    /// <summary>
    /// The operation stream; OpenAsync and the cursor refusal requests both use this path.
    /// </summary>
    private const string StreamPath = "/local-node/events/stream?streams=operation";

    [Fact]
    public async Task A_listening_terminal_hears_of_a_change_and_a_returning_one_resumes()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        AllowLocalCash(node);
        // One 30-second budget bounds every read, so a frame that never arrives fails the test
        // instead of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var listening = await OpenAsync(node, terminal, null, timeout.Token);
        Assert.Equal(HttpStatusCode.OK, listening.Response.StatusCode);
        // The first frame on a fresh connection is a cursor frame; its id is the point the later
        // reconnect resumes after.
        var baseline = await listening.NextFrameAsync(timeout.Token);
        Assert.Equal("local-node-cursor", baseline.Event);

        var opened = await OpenCashShiftAsync(node, terminal);
        var change = await listening.NextFrameAsync(timeout.Token);

        Assert.Equal("local-node-event", change.Event);
        Assert.Equal("cash-shift", change.Data.GetProperty("entityType").GetString());
        Assert.Equal(opened, change.Data.GetProperty("entityId").GetString());
        // Ids grow: the change is numbered after the cursor the stream opened at.
        Assert.True(change.Id > baseline.Id);
        // Resuming after the baseline id must hand back the missed change first, with the same id
        // and entity.
        using var returning = await OpenAsync(node, terminal, baseline.Id.ToString(), timeout.Token);
        var replayed = await returning.NextFrameAsync(timeout.Token);
        Assert.Equal(change.Id, replayed.Id);
        Assert.Equal(opened, replayed.Data.GetProperty("entityId").GetString());
    }

    [Fact]
    public async Task The_stream_refuses_unknown_or_unpermitted_streams_and_cursors_it_never_gave_and_ends_when_the_node_is_reconfigured()
    {
        await using var node = await PairedLocalNode.StartAsync();
        var terminal = await node.LeaseAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        using var listening = await OpenAsync(node, terminal, null, timeout.Token);
        // Reading the cursor frame proves this stream was authorised under the configuration in
        // force before AllowLocalCash changes it.
        await listening.NextFrameAsync(timeout.Token);

        var unknownStream = await node.SendAsync(HttpMethod.Get, "/local-node/events/stream?streams=weather", terminal);
        // "x1" is not a number, so it is refused as malformed; 999999 is further than this fresh
        // node has numbered, so it is refused as ahead.
        var badCursor = await node.SendAsync(HttpMethod.Get, StreamPath, terminal, null, ("Last-Event-ID", "x1"));
        var aheadCursor = await node.SendAsync(HttpMethod.Get, StreamPath, terminal, null, ("Last-Event-ID", "999999"));
        // A kitchen screen may follow the kitchen, not the node's operations.
        var cook = await node.LeaseAsync("pos-terminal-2", null, "CanViewKitchen");
        // A terminal leased with only CanViewKitchen is refused the operation stream.
        var notItsStream = await node.SendAsync(HttpMethod.Get, StreamPath, cook);

        Assert.Equal(HttpStatusCode.BadRequest, unknownStream.Status);
        Assert.Equal("unsupported_realtime_stream", unknownStream.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.BadRequest, badCursor.Status);
        Assert.Equal("invalid_last_event_id", badCursor.Body.GetProperty("error").GetString());
        Assert.Equal(HttpStatusCode.Conflict, aheadCursor.Status);
        Assert.Equal("ahead_of_stream", aheadCursor.Body.GetProperty("reason").GetString());
        Assert.Equal(HttpStatusCode.Forbidden, notItsStream.Status);
        Assert.Equal("local_realtime_authorization_changed", notItsStream.Body.GetProperty("error").GetString());
        // A stream authorised under the old configuration delivers no more: it ends, and the
        // terminal connects again.
        AllowLocalCash(node);
        await OpenCashShiftAsync(node, terminal);
        // The node closes the stream rather than sending the change, so the read meets end of
        // stream.
        await Assert.ThrowsAsync<EndOfStreamException>(() => listening.NextFrameAsync(timeout.Token));
    }

    /// <summary>The cloud's simple trust, as its answer applies it, and a paid subscription: local cash runs.</summary>
    private static void AllowLocalCash(PairedLocalNode node)
    {
        var configuration = node.Host.Configuration;
        // Evidence is captured from the configuration now in force; the call returns true only
        // when the trust was applied.
        Assert.True(configuration.TryApplySimpleTrust(BridgeDeviceSessionEvidence.Capture(configuration.GetConfiguration()), true));
        node.Services.GetRequiredService<BridgeSubscriptionStanding>().SetPaidForTest();
    }

    /// <summary>Opens a cash shift through the API (a change the node publishes); the shift's id.</summary>
    private static async Task<string> OpenCashShiftAsync(PairedLocalNode node, LocalNodeTerminal terminal)
    {
        // A new operationId each call makes every request a distinct operation; the opening amount
        // is 100.
        var opened = await node.SendAsync(HttpMethod.Post, "/local-node/cash/shift/open", terminal,
            new { operationId = Guid.NewGuid().ToString("D"), openingAmount = 100m });
        Assert.Equal(HttpStatusCode.OK, opened.Status);
        // The shift's sync id is what the published frame names as entityId.
        return opened.Body.GetProperty("shift").GetProperty("shiftSyncId").GetString()!;
    }

    private static async Task<EventStream> OpenAsync(
        PairedLocalNode node, LocalNodeTerminal terminal, string? lastEventId, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, StreamPath);
        request.Headers.Add("X-Local-Node-Access-Token", terminal.AccessToken);
        if (lastEventId is not null)
        {
            request.Headers.Add("Last-Event-ID", lastEventId);
        }

        // ResponseHeadersRead returns once headers arrive; buffering the whole body would wait on
        // a stream that stays open.
        var response = await node.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        // EventStream owns both the response and the reader and disposes them together.
        return new EventStream(response, new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken)));
    }

    private sealed record SseFrame(long Id, string Event, JsonElement Data);

    private sealed record EventStream(HttpResponseMessage Response, StreamReader Reader) : IDisposable
    {
        /// <summary>The next frame with an id; comments and heartbeats are skipped.</summary>
        internal async Task<SseFrame> NextFrameAsync(CancellationToken cancellationToken)
        {
            long? id = null;
            string? name = null;
            string? data = null;
            while (await Reader.ReadLineAsync(cancellationToken) is { } line)
            {
                // A blank line ends a frame. It is returned only if id, event and data were all
                // seen; otherwise it is dropped. For example ": ping" then a blank line resets
                // everything.
                if (line.Length == 0)
                {
                    if (id is { } frameId && name is not null && data is not null)
                    {
                        // Clone detaches the element from its JsonDocument so the frame can be
                        // kept after parsing.
                        return new SseFrame(frameId, name, JsonDocument.Parse(data).RootElement.Clone());
                    }

                    (id, name, data) = (null, null, null);
                }
                else if (line.StartsWith("id: ", StringComparison.Ordinal))
                {
                    // Ids must be decimal; anything else throws FormatException.
                    id = long.Parse(line[4..]);
                }
                else if (line.StartsWith("event: ", StringComparison.Ordinal))
                {
                    name = line[7..];
                }
                else if (line.StartsWith("data: ", StringComparison.Ordinal))
                {
                    data = line[6..];
                }
            }

            // ReadLineAsync gave null: the server closed the body before a complete frame arrived.
            throw new EndOfStreamException("The event stream ended.");
        }

        public void Dispose()
        {
            Reader.Dispose();
            Response.Dispose();
        }
    }
}
