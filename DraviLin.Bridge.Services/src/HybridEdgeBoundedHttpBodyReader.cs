using System.IO;
using System.Net.Http;

namespace DraviLin.Bridge.Services;

/// <summary>
/// Reads an HTTP body into memory without ever holding more than the given bound: a declared or
/// streamed length past the bound throws InvalidDataException before the rest is read.
/// </summary>
internal static class HybridEdgeBoundedHttpBodyReader
{
    internal static async Task<byte[]> ReadAsync(
        HttpContent content,
        int maximumBytes,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumBytes);
        if (content.Headers.ContentLength is { } declared && declared > maximumBytes)
        {
            throw new InvalidDataException("The response body exceeds its bound.");
        }
        await using var stream = await content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        using var buffer = new MemoryStream();
        var chunk = new byte[Math.Min(81920, maximumBytes + 1)];
        while (true)
        {
            var read = await stream.ReadAsync(chunk, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                return buffer.ToArray();
            }
            if (buffer.Length + read > maximumBytes)
            {
                throw new InvalidDataException("The response body exceeds its bound.");
            }
            buffer.Write(chunk, 0, read);
        }
    }
}
