using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace DraviLin.Tests.Bridge;

/// <summary>
/// A small HTTP listener on 127.0.0.1 that stands where the cloud would: each test answers the
/// requests it needs (a status and a body serialized as JSON, bytes as they are, none for null), and every request is
/// kept in order for the test to read.
/// </summary>
internal sealed class LoopbackCloud : IAsyncDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)> _answer;
    private readonly Task _loop;

    private LoopbackCloud(Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)> answer)
    {
        _answer = answer;
        BaseUrl = "http://127.0.0.1:" + FreePort();
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _loop = Task.Run(ServeAsync);
    }

    internal string BaseUrl { get; }

    internal ConcurrentQueue<LoopbackCloudRequest> Requests { get; } = new();

    /// <summary>Headers the cloud adds to every answer on a path.</summary>
    internal ConcurrentDictionary<string, (string Name, string Value)[]> ResponseHeaders { get; } = new(StringComparer.Ordinal);

    internal static LoopbackCloud Start(Func<LoopbackCloudRequest, (HttpStatusCode Status, object? Body)> answer)
        => new(answer);

    /// <summary>A loopback address nothing listens on.</summary>
    internal static string UnreachableUrl() => "http://127.0.0.1:" + FreePort();

    internal LoopbackCloudRequest[] To(string path) => Requests.Where(request => request.Path == path).ToArray();

    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            var request = new LoopbackCloudRequest(
                context.Request.HttpMethod,
                context.Request.Url!.AbsolutePath,
                context.Request.Headers["X-Bridge-Device-Token"],
                string.IsNullOrWhiteSpace(text) ? default : JsonDocument.Parse(text).RootElement.Clone())
            {
                LocalDeviceId = context.Request.Headers["X-RenbeVex-Edge-Local-Device-Id"],
            };
            Requests.Enqueue(request);
            var (status, body) = _answer(request);
            // Raw bytes (a signed body) go out exactly as given.
            var bytes = body switch { null => [], byte[] raw => raw, _ => JsonSerializer.SerializeToUtf8Bytes(body) };
            context.Response.StatusCode = (int)status;
            foreach (var (name, value) in ResponseHeaders.GetValueOrDefault(request.Path) ?? [])
            {
                context.Response.AddHeader(name, value);
            }

            context.Response.ContentType = "application/json";
            context.Response.ContentLength64 = bytes.Length;
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    public async ValueTask DisposeAsync()
    {
        _listener.Close();
        await _loop.WaitAsync(TimeSpan.FromSeconds(5));
    }
}

/// <summary>A request as the cloud saw it; DeviceToken is the X-Bridge-Device-Token header.</summary>
internal sealed record LoopbackCloudRequest(string Method, string Path, string? DeviceToken, JsonElement Body)
{
    /// <summary>The terminal a Bridge asks for, when it names one.</summary>
    internal string? LocalDeviceId { get; init; }
}
