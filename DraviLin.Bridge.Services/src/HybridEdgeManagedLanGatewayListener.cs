/*
 * Serves the branch LAN over HTTPS as a proxy to the loopback node, one request per connection.
 * Each cycle, ApplyAsync builds a binding key from the bind address, the leader's port and the
 * certificate hash. If that key is already bound it keeps the listener; otherwise it rebinds and
 * starts AcceptAsync in the background. Each connection runs ServeAsync (TLS handshake), then
 * ForwardAsync: ReadRequestAsync parses the request, every request but session registration must
 * pass the session proof check, and the request is replayed to the inner host with the gateway
 * secret. WriteAsync returns the answer and closes. _gate guards _listener, _stop and _boundFor,
 * which always change together.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// The managed LAN gateway's HTTPS listener on the branch LAN address. It listens only while the
/// gateway decision allows LAN access, on the port of the leader's endpoint with the certificate
/// that lease names. Each request must carry a registered LAN session's request proof (except the
/// session registration itself, whose grant the cloud signed) and is forwarded to the loopback node
/// with the gateway secret and the session id, one request a connection.
/// </summary>
internal sealed class HybridEdgeManagedLanGatewayListener(
    IHybridEdgeManagedLanGatewayEnvironment environment,
    IHybridEdgeManagedLanGatewaySessions sessions,
    HybridEdgeManagedLanGatewaySecret secret,
    ILogger<HybridEdgeManagedLanGatewayListener> logger) : IDisposable
{
    /// <summary>
    /// Only a POST to exactly this string skips the proof check in ForwardAsync. The comparison is
    /// ordinal and includes the query, so the same path with any query string needs a session
    /// proof.
    /// </summary>
    internal const string SessionRegistrationPath = "/local-node/lan/sessions";
    /// <summary>
    /// Cap on the request head, counting its closing blank line. Once 32768 bytes are read without
    /// that terminator, reading fails with InvalidDataException.
    /// </summary>
    private const int MaximumHeaderBytes = 32 * 1024;
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// One client serves every forwarded request and is disposed in Dispose. Proxy use is off, so
    /// calls reach the inner host directly. Its 60-second timeout fits inside the 90-second limit
    /// each connection gets in ServeAsync.
    /// </summary>
    private readonly HttpClient _inner = new(new SocketsHttpHandler { UseProxy = false }) { Timeout = TimeSpan.FromSeconds(60) };
    private readonly object _gate = new();
    private TcpListener? _listener;
    private CancellationTokenSource? _stop;
    /// <summary>
    /// Binding key of the open listener, compared in ApplyAsync to skip a rebind; null while
    /// closed.
    /// </summary>
    private string? _boundFor;

    /// <summary>Where the gateway listens now; null while the LAN is closed.</summary>
    internal IPEndPoint? LocalEndpoint { get { lock (_gate) { return _listener?.LocalEndpoint as IPEndPoint; } } }

    /// <summary>
    /// Opens the listener for an operational decision on the LAN address setting, or closes it
    /// when the decision, the address or the firewall does not allow it.
    /// </summary>
    internal async Task ApplyAsync(HybridEdgeManagedLanGatewayDecision decision, CancellationToken cancellationToken)
    {
        // The concrete environment's LanAddress wins. Other implementations fall back to the
        // configured local-node LAN address, or to an empty string when neither is set. A null
        // parse result closes the gateway just below.
        var address = environment.TryParseBindAddress(
            (environment as HybridEdgeManagedLanGatewayEnvironment)?.LanAddress
            ?? environment.GetConfiguration().LocalNode?.LanAddress ?? string.Empty);
        // A closed decision, a missing leader or an unparsable address each close the listener.
        // Close returns at once when nothing is open, so repeating this every cycle costs nothing.
        if (!decision.LanAccessEnabled || decision.Leader is not { } leader || address is null)
        {
            Close();
            return;
        }

        var port = new Uri(leader.EndpointBaseUrl).Port;
        var bindingKey = $"{address}|{port}|{leader.CertificateSpkiSha256}";
        // Checked on every call, even while already bound, so a firewall that stops reporting Open
        // also shuts a running listener.
        if (environment.EnsureFirewallRule(port) != HybridEdgeManagedLanFirewallVerdict.Open)
        {
            logger.LogWarning("The managed LAN gateway stays closed: the firewall does not open port {Port}.", port);
            Close();
            return;
        }

        lock (_gate)
        {
            // Same address, port and certificate already open: the accept loop and its connections
            // carry on untouched.
            if (_boundFor == bindingKey)
            {
                return;
            }
        }

        // The old listener is closed before material is resolved and the new port is bound. If
        // resolution or Start throws, the exception leaves ApplyAsync and the gateway stays closed
        // with no state recorded.
        Close();
        var material = await environment.ResolveInstalledMaterialAsync(
            leader.NodeId, leader.EndpointBaseUrl, leader.CertificateSpkiSha256, cancellationToken).ConfigureAwait(false);
        // Start binds the socket here, so a bind failure surfaces from ApplyAsync before the
        // fields are set under the lock.
        var listener = new TcpListener(address, port);
        listener.Start();
        var stop = new CancellationTokenSource();
        lock (_gate)
        {
            (_listener, _stop, _boundFor) = (listener, stop, bindingKey);
        }

        logger.LogInformation(
            "The managed LAN gateway is open on {Address}:{Port} for {Endpoint}.", address, port, leader.EndpointBaseUrl);
        // Not awaited: the loop runs until Close cancels stop, and it owns the certificate
        // material from here on.
        _ = AcceptAsync(listener, material, stop.Token);
    }

    public void Dispose()
    {
        // The listener is closed first so no new connection reaches the inner client before that
        // client is disposed.
        Close();
        _inner.Dispose();
    }

    private void Close()
    {
        lock (_gate)
        {
            if (_listener is null)
            {
                return;
            }

            // Cancelling first makes a pending AcceptTcpClientAsync end with
            // OperationCanceledException. Stop then releases the socket. Clearing the fields makes
            // the next ApplyAsync bind afresh.
            _stop!.Cancel();
            _listener.Stop();
            _stop.Dispose();
            (_listener, _stop, _boundFor) = (null, null, null);
        }

        // Logged only when a listener was actually open, since the early return above skips it.
        logger.LogInformation("The managed LAN gateway is closed.");
    }

    private async Task AcceptAsync(TcpListener listener, HybridEdgeManagedLanCertificateMaterial material, CancellationToken stop)
    {
        // The material is disposed when this loop ends, whether Close cancels it or the listener
        // fails.
        using (material)
        {
            while (!stop.IsCancellationRequested)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync(stop).ConfigureAwait(false);
                }
                catch (Exception exception) when (exception is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    // Cancellation, a stopped listener or a socket failure all end the loop
                    // quietly. The next ApplyAsync with a changed key or a closing decision tidies
                    // up.
                    return;
                }

                // Each client is served without awaiting, so a slow connection never holds up the
                // next accept.
                _ = ServeAsync(client, material, stop);
            }
        }
    }

    private async Task ServeAsync(TcpClient client, HybridEdgeManagedLanCertificateMaterial material, CancellationToken stop)
    {
        using (client)
        {
            try
            {
                // 90 seconds bound the whole connection: handshake, request read, forwarding and
                // answer. Close's stop token cancels it too.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stop);
                timeout.CancelAfter(TimeSpan.FromSeconds(90));
                await using var tls = new SslStream(client.GetStream());
                // The server presents the leased certificate. The options request nothing from the
                // client, so proof of the caller rests on the session headers checked in
                // ForwardAsync.
                await tls.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
                {
                    ServerCertificate = material.Certificate,
                }, timeout.Token).ConfigureAwait(false);
                await ForwardAsync(tls, timeout.Token).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException
                or System.Security.Authentication.AuthenticationException or InvalidDataException or HttpRequestException)
            {
                // Expected network, TLS, parse and forwarding failures are logged at debug level.
                // The client simply sees the connection close without an HTTP answer.
                logger.LogDebug(exception, "A managed LAN gateway connection ended without an answer.");
            }
        }
    }

    private async Task ForwardAsync(Stream stream, CancellationToken cancellationToken)
    {
        var (method, pathAndQuery, headers, body) = await ReadRequestAsync(stream, cancellationToken).ConfigureAwait(false);
        // ReadRequestAsync upper-cases the method, so "post" to the registration path also counts
        // as registration.
        var registration = method == "POST" && pathAndQuery == SessionRegistrationPath;
        // Stays null for registration, so no session id header is forwarded in that case.
        string? sessionId = null;
        if (!registration)
        {
            headers.TryGetValue(HybridEdgeLanTransportHeadersV1.SessionId, out sessionId);
            headers.TryGetValue(HybridEdgeLanTransportHeadersV1.ProofId, out var proofId);
            headers.TryGetValue(HybridEdgeLanTransportHeadersV1.ProofIssuedAt, out var issuedAt);
            headers.TryGetValue(HybridEdgeLanTransportHeadersV1.ProofSignature, out var signature);
            // The proof check runs only if every header is present and parses: session and proof
            // ids as GUIDs, issued-at as an invariant-culture date, and a non-blank signature.
            // Otherwise the request is denied without calling sessions. The check also receives
            // method, path and body.
            var authorization = Guid.TryParse(sessionId, out var session) && Guid.TryParse(proofId, out var proof) &&
                DateTimeOffset.TryParse(issuedAt, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var issuedAtUtc) &&
                !string.IsNullOrWhiteSpace(signature)
                ? await sessions.AuthorizeAsync(session, proof, issuedAtUtc, signature, method, pathAndQuery, body, cancellationToken)
                    .ConfigureAwait(false)
                : HybridEdgeLanRequestAuthorization.Denied("managed_lan_session_required");
            if (!authorization.IsAuthorized)
            {
                // Web JSON defaults produce a body such as
                // {"denyReason":"managed_lan_session_required"} with status 401.
                await WriteAsync(stream, 401, "Unauthorized", "application/json; charset=utf-8",
                    JsonSerializer.SerializeToUtf8Bytes(new { denyReason = authorization.Reason }, JsonOptions), cancellationToken)
                    .ConfigureAwait(false);
                return;
            }
        }

        // The path starts with '/', so it replaces any path on the inner base URI instead of
        // appending to it.
        using var forward = new HttpRequestMessage(new HttpMethod(method), new Uri(environment.InnerHostBaseUri, pathAndQuery));
        // An empty POST, PUT or PATCH still gets content, so the inner host receives
        // Content-Length: 0. An empty GET is sent without content.
        if (body.Length > 0 || method is "POST" or "PUT" or "PATCH")
        {
            forward.Content = new ByteArrayContent(body);
        }

        foreach (var (name, value) in headers)
        {
            // The client's own transport and hop headers stay here; the gateway states its own.
            if (name.StartsWith("X-RenbeVex-Edge-", StringComparison.OrdinalIgnoreCase) ||
                name is "Host" or "Connection" or "Content-Length" or "Transfer-Encoding")
            {
                continue;
            }

            // Content headers such as Content-Type are refused on the request headers and go to
            // the content instead. When there is no content they are dropped.
            if (!forward.Headers.TryAddWithoutValidation(name, value))
            {
                forward.Content?.Headers.TryAddWithoutValidation(name, value);
            }
        }

        // Added after the client headers are copied, so the inner node sees the gateway's own
        // secret. For proof-checked requests it also sees the session id that passed
        // authorization.
        forward.Headers.TryAddWithoutValidation(HybridEdgeLanTransportHeadersV1.InternalGateway, secret.Value);
        if (sessionId is not null)
        {
            forward.Headers.TryAddWithoutValidation(HybridEdgeLanTransportHeadersV1.SessionId, sessionId);
        }

        // The answer is buffered in full. Only its status, reason phrase, content type and body
        // are relayed; other response headers stay behind.
        using var answer = await _inner.SendAsync(forward, cancellationToken).ConfigureAwait(false);
        var answerBody = await answer.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        await WriteAsync(stream, (int)answer.StatusCode, answer.ReasonPhrase ?? string.Empty,
            answer.Content.Headers.ContentType?.ToString(), answerBody, cancellationToken).ConfigureAwait(false);
    }

    private static async Task<(string Method, string PathAndQuery, Dictionary<string, string> Headers, byte[] Body)> ReadRequestAsync(
        Stream stream, CancellationToken cancellationToken)
    {
        var buffer = new List<byte>();
        var one = new byte[1];
        // Bytes are read one at a time so nothing past the blank line is consumed. That leaves the
        // body in the stream for ReadExactlyAsync below.
        while (buffer.Count < 4 || buffer[^4] != '\r' || buffer[^3] != '\n' || buffer[^2] != '\r' || buffer[^1] != '\n')
        {
            // Both end of stream and reaching the cap end the read with InvalidDataException,
            // which ServeAsync logs at debug level.
            if (buffer.Count >= MaximumHeaderBytes ||
                await stream.ReadAsync(one, cancellationToken).ConfigureAwait(false) == 0)
            {
                throw new InvalidDataException("The request head is incomplete.");
            }

            buffer.Add(one[0]);
        }

        // RemoveEmptyEntries drops the empty pieces produced by the closing CRLF CRLF.
        var lines = Encoding.ASCII.GetString(buffer.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        // A line such as "GET /orders?x=1 HTTP/1.1" splits into three parts. Absolute-form targets
        // and lines with extra spaces are rejected.
        var requestLine = lines[0].Split(' ');
        if (requestLine.Length != 3 || !requestLine[1].StartsWith('/'))
        {
            throw new InvalidDataException("The request line is not valid.");
        }

        // Names match case-insensitively, a repeated header keeps its last value, and lines
        // without a colon, or starting with one, are ignored.
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines.Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon > 0)
            {
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
            }
        }

        // A missing or non-numeric Content-Length counts as 0, so "Content-Length: abc" reads no
        // body. Chunked bodies are not read at all.
        var length = headers.TryGetValue("Content-Length", out var declared) && int.TryParse(declared, out var parsed) ? parsed : 0;
        if (length is < 0 or > LocalNodeHttpRequest.MaximumBodyBytes)
        {
            throw new InvalidDataException("The request body is too large.");
        }

        var body = new byte[length];
        // A stream that ends before the declared length throws EndOfStreamException, an
        // IOException, which ServeAsync catches.
        await stream.ReadExactlyAsync(body, cancellationToken).ConfigureAwait(false);
        return (requestLine[0].ToUpperInvariant(), requestLine[1], headers, body);
    }

    private static async Task WriteAsync(
        Stream stream, int status, string reason, string? contentType, byte[] body, CancellationToken cancellationToken)
    {
        // An empty reason phrase from the inner host gives a status line like "HTTP/1.1 200 "
        // followed by CRLF.
        var head = new StringBuilder($"HTTP/1.1 {status} {reason}\r\n");
        if (contentType is not null)
        {
            head.Append($"Content-Type: {contentType}\r\n");
        }

        // Content-Length always matches the buffered body. Connection: close tells the client that
        // no second request will be read.
        head.Append($"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head.ToString()), cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(body, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }
}
