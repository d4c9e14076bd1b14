/*
 * Frames control messages on a stream as a four-byte little-endian length followed by the body.
 * WriteAsync sends the prefix and body in one write and flushes, and ReadAsync reads the prefix,
 * checks the length against a limit, then reads the body. ReadFullyAsync loops over partial reads
 * for both steps.
 */
using System.Buffers.Binary;
using System.IO;

namespace DraviLin.Bridge.Services;

/// <summary>Length-prefixed frames: a 4-byte little-endian length, then that many bytes.</summary>
internal static class BridgeControlFrames
{
    /// <summary>Null when the stream ends cleanly before a new frame; an end inside a frame is an IOException.</summary>
    internal static async Task<byte[]?> ReadAsync(Stream stream, int maximumLength, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var header = new byte[4];
        var read = await ReadFullyAsync(stream, header, cancellationToken).ConfigureAwait(false);
        // Zero header bytes means the peer closed between frames, which is a normal end rather
        // than an error.
        if (read == 0)
        {
            return null;
        }

        if (read < header.Length)
        {
            throw new IOException("The control connection ended inside a frame header.");
        }

        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // The length is checked before the body is allocated, so a negative or oversized prefix
        // never causes an allocation. For example, a prefix of 2C 01 00 00 is 300 bytes and passes
        // only when the maximum length is 300 or more.
        if (length < 0 || length > maximumLength)
        {
            throw new InvalidDataException($"A control frame of {length} bytes is over the {maximumLength}-byte limit.");
        }

        var body = new byte[length];
        // A length of zero is accepted and returns an empty array.
        if (await ReadFullyAsync(stream, body, cancellationToken).ConfigureAwait(false) < length)
        {
            throw new IOException("The control connection ended inside a frame.");
        }

        return body;
    }

    internal static async Task WriteAsync(Stream stream, byte[] frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(frame);
        // Prefix and body share one buffer, so they go out in a single write.
        var buffer = new byte[4 + frame.Length];
        BinaryPrimitives.WriteInt32LittleEndian(buffer, frame.Length);
        frame.CopyTo(buffer, 4);
        await stream.WriteAsync(buffer, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    private static async Task<int> ReadFullyAsync(Stream stream, byte[] buffer, CancellationToken cancellationToken)
    {
        var total = 0;
        // A single stream read may return fewer bytes than asked for, so reading continues until
        // the buffer is full or the stream ends. The returned total lets callers tell a clean end
        // from a truncated one.
        while (total < buffer.Length)
        {
            var read = await stream.ReadAsync(buffer.AsMemory(total), cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }

            total += read;
        }

        return total;
    }
}
