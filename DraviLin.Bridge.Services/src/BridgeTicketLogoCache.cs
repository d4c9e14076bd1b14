/*
 * Supplies logo images for tickets without waiting on the network. TryGet serves inline data: URLs
 * by decoding them, and other addresses from memory, then from a disk file named after the URL's
 * hash. On a miss or a stale entry it starts a background download and returns whatever it has,
 * possibly null. StartFetch runs at most one download per URL and backs off for five minutes after
 * a failure. It checks the address, downloads with a size cap and checked redirects, confirms the
 * bytes decode as an image, then writes the file and the memory entry. The three concurrent
 * dictionaries are shared between callers and the background tasks.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using DraviLin.Bridge.EscPos;
using Microsoft.Extensions.Logging;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Per-Bridge disk+memory cache for ticket logos.
/// Logos are fetched LAZILY in the background; the print path never waits for
/// network and a missing/oversized/unreachable logo simply prints the ticket
/// without it.
/// </summary>
internal sealed class BridgeTicketLogoCache
{
    /// <summary>
    /// 5 MiB cap, applied to data URLs, disk files and downloads alike.
    /// </summary>
    private const long MaximumBytes = 5L * 1024 * 1024;

    private static readonly TimeSpan RefreshAfter = TimeSpan.FromHours(24);
    private static readonly TimeSpan RetryFailedAfter = TimeSpan.FromMinutes(5);
    /// <summary>
    /// One shared client for all instances; automatic redirects are off so each hop is checked in
    /// GetFollowingAllowedRedirectsAsync, and each request is limited to 10 seconds.
    /// </summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        PooledConnectionIdleTimeout = TimeSpan.FromMinutes(1),
        MaxConnectionsPerServer = 2,
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(10) };

    private readonly string _folder;
    private readonly ILogger? _logger;
    /// <summary>
    /// Keyed by the trimmed URL; holds bytes and fetch time.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _memory =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Used as a set: presence of a URL means a download is running for it.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _fetching =
        new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, DateTimeOffset> _failedAt =
        new(StringComparer.Ordinal);

    internal BridgeTicketLogoCache(string folder, ILogger? logger)
    {
        _folder = folder;
        _logger = logger;
    }

    /// <summary>Logo bitmap, or null while it is not cached (the ticket still prints).</summary>
    internal System.Drawing.Image? TryGet(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return null;
        url = url.Trim();
        byte[]? bytes = TryGetBytes(url);
        if (bytes is null)
            return null;
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            using System.Drawing.Image logo = System.Drawing.Image.FromStream(stream);
            // GDI+ needs a stream for as long as an Image made from it lives, so a Bitmap copy is
            // returned and the stream can be disposed.
            return new System.Drawing.Bitmap(logo);
        }
        catch (Exception exception) when (
            exception is ArgumentException
            or System.Runtime.InteropServices.ExternalException
            or OutOfMemoryException)
        {
            _logger?.LogWarning(exception,
                "The ticket logo could not be read; the ticket prints without it.");
            // Drops the memory entry so the next call reloads from disk; data URLs have no entry,
            // so this is a no-op for them.
            _memory.TryRemove(url, out _);
            return null;
        }
    }

    // Memory → disk → (background fetch). Never blocks on the network.
    private byte[]? TryGetBytes(string url)
    {
        // Data URLs skip memory, disk and network and are decoded on every call.
        if (url.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return DecodeDataUrl(url);
        string key = Key(url);
        DateTimeOffset now = DateTimeOffset.UtcNow;
        if (_memory.TryGetValue(url, out Entry? hot))
        {
            // A stale entry is still returned; the refresh only replaces it once the download
            // succeeds.
            if (now - hot.FetchedAtUtc > RefreshAfter)
                StartFetch(url, key);
            return hot.Bytes;
        }
        string filePath = Path.Combine(_folder, key + ".img");
        try
        {
            if (File.Exists(filePath))
            {
                byte[] bytes = File.ReadAllBytes(filePath);
                // An empty or oversized file is ignored and treated as a miss.
                if (bytes.Length > 0 && bytes.Length <= MaximumBytes)
                {
                    // Age comes from the file itself, so a restart wants a refresh too.
                    DateTimeOffset fetchedAt = new(File.GetLastWriteTimeUtc(filePath), TimeSpan.Zero);
                    _memory[url] = new Entry(bytes, fetchedAt);
                    if (now - fetchedAt > RefreshAfter)
                        StartFetch(url, key);
                    return bytes;
                }
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            _logger?.LogWarning(exception, "The cached ticket logo could not be read.");
        }
        // Reached on a miss, an unreadable file or a rejected file.
        StartFetch(url, key);
        return null;
    }

    private static byte[]? DecodeDataUrl(string url)
    {
        if (!url.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            return null;
        int comma = url.IndexOf(',');
        if (comma < 0 || !url.AsSpan(0, comma).EndsWith(";base64", StringComparison.OrdinalIgnoreCase))
            return null;
        ReadOnlySpan<char> base64 = url.AsSpan(comma + 1);
        // Every 4 base64 chars decode to at most 3 bytes, so 8 chars give at most 6; larger
        // estimates are rejected before allocating.
        if (base64.Length * 3L / 4L > MaximumBytes)
            return null;
        byte[] bytes = new byte[base64.Length * 3 / 4 + 3];
        // Null when the text is not valid base64 or decodes to nothing; the result is trimmed to
        // the bytes actually written.
        return Convert.TryFromBase64Chars(base64, bytes, out int written) && written > 0
            ? bytes.AsSpan(0, written).ToArray()
            : null;
    }

    private void StartFetch(string url, string key)
    {
        // A URL that failed less than five minutes ago is not retried yet.
        if (_failedAt.TryGetValue(url, out DateTimeOffset failedAt)
            && DateTimeOffset.UtcNow - failedAt < RetryFailedAfter)
            return;
        // TryAdd wins for exactly one caller, so concurrent misses start only one download.
        if (!_fetching.TryAdd(url, 0))
            return;
        _ = Task.Run(async () =>
        {
            try
            {
                if (!EscPosBuilder.IsAllowedLogoUrl(url))
                {
                    // Tenant-stored but still never trusted blindly: https + public host only.
                    _failedAt[url] = DateTimeOffset.UtcNow;
                    _logger?.LogWarning("The ticket logo address is not allowed (https only, no private host); tickets print without it.");
                    return;
                }
                byte[] bytes = await DownloadAsync(url).ConfigureAwait(false);
                // Only data that decodes as an image is cached.
                using (var stream = new MemoryStream(bytes, writable: false))
                    using (System.Drawing.Image.FromStream(stream)) { }
                Directory.CreateDirectory(_folder);
                string path = Path.Combine(_folder, key + ".img");
                string temporary = path + ".tmp";
                // Writing to a temp name and then moving means the .img file is replaced only by a
                // complete download.
                await File.WriteAllBytesAsync(temporary, bytes).ConfigureAwait(false);
                File.Move(temporary, path, overwrite: true);
                _memory[url] = new Entry(bytes, DateTimeOffset.UtcNow);
                _failedAt.TryRemove(url, out _);
            }
            catch (Exception exception)
            {
                // Any failure, including a size limit or a disallowed redirect, starts the
                // five-minute back-off.
                _failedAt[url] = DateTimeOffset.UtcNow;
                _logger?.LogWarning(exception, "The ticket logo could not be fetched; tickets print without it until it can.");
            }
            finally
            {
                // Cleared in every case so a later call can start a new download.
                _fetching.TryRemove(url, out _);
            }
        });
    }

    private static async Task<byte[]> DownloadAsync(string url)
    {
        using HttpResponseMessage response = await GetFollowingAllowedRedirectsAsync(new Uri(url)).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The Content-Length check rejects early; when the header is missing or understated, the
        // counting loop below enforces the cap.
        if (response.Content.Headers.ContentLength > MaximumBytes)
            throw new InvalidOperationException("The logo is larger than 5 MB.");
        await using Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        using var buffered = new MemoryStream();
        var chunk = new byte[8192];
        long copied = 0;
        int read;
        while ((read = await source.ReadAsync(chunk).ConfigureAwait(false)) > 0)
        {
            copied += read;
            // Counts before writing, so at most one chunk past 5 MiB is read before the throw.
            if (copied > MaximumBytes)
                throw new InvalidOperationException("The logo is larger than 5 MB.");
            buffered.Write(chunk, 0, read);
        }
        return buffered.ToArray();
    }

    /// <summary>
    /// The handler follows no redirect itself: each one is followed here, up to 5, and only to an
    /// address that passes the same https/public-host check as the stored one.
    /// </summary>
    private static async Task<HttpResponseMessage> GetFollowingAllowedRedirectsAsync(Uri address)
    {
        for (int redirects = 0; ; redirects++)
        {
            HttpResponseMessage response = await Http.GetAsync(
                address, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            // Non-3xx responses, and 3xx responses without a Location, are returned as they are;
            // the caller checks success.
            if ((int)response.StatusCode is < 300 or > 399 || response.Headers.Location is null)
                return response;
            // A relative Location is resolved against the address that produced it.
            Uri next = new(address, response.Headers.Location);
            response.Dispose();
            // The counter is 0 on the first redirect, so the sixth redirect throws and at most
            // five are followed.
            if (redirects >= 5 || !EscPosBuilder.IsAllowedLogoUrl(next.AbsoluteUri))
                throw new InvalidOperationException("The logo address redirects to an address that is not allowed.");
            address = next;
        }
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the URL's UTF-8 bytes: 64 characters, safe as a file name and
    /// stable across restarts.
    /// </summary>
    private static string Key(string url)
        => Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)))
            .ToLowerInvariant();

    private sealed record Entry(byte[] Bytes, DateTimeOffset FetchedAtUtc);
}
