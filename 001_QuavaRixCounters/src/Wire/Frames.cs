/*
 * Frames JSON messages on a stream as a 4-byte big-endian length followed by the UTF-8 body.
 * WriteAsync serializes, enforces LanProtocol.MaxFrameBytes, then writes and flushes one buffer.
 * ReadAsync reads the header, then the body, through FillAsync. It returns null only when the
 * stream ends before any header byte, and throws when it ends mid-frame.
 */
using System.Buffers.Binary;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace QuavaRix.Counters.Wire;

public static class Frames
{
    /// <summary>Length prefix (4 bytes, big-endian) followed by a UTF-8 JSON message.</summary>
    public static async Task WriteAsync(Stream stream, JsonNode message, CancellationToken ct = default)
    {
        var body = JsonSerializer.SerializeToUtf8Bytes(message);
        if (body.Length > LanProtocol.MaxFrameBytes)
            throw new InvalidDataException($"A message of {body.Length} bytes is larger than the protocol allows.");

        // For example, a 10-byte body becomes a 14-byte frame beginning 00 00 00 0A.
        var frame = new byte[4 + body.Length];
        BinaryPrimitives.WriteInt32BigEndian(frame, body.Length);
        body.CopyTo(frame, 4);
        await stream.WriteAsync(frame, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Null at a clean end of stream, so the caller can tell a broken pipe from a bad one.</summary>
    public static async Task<JsonDocument?> ReadAsync(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[4];
        if (!await FillAsync(stream, header, ct).ConfigureAwait(false)) return null;
        var length = BinaryPrimitives.ReadInt32BigEndian(header);
        // The header is read as signed, so one with its top bit set comes out negative and is
        // refused here.
        if (length < 0 || length > LanProtocol.MaxFrameBytes)
            throw new InvalidDataException($"A frame of {length} bytes is not allowed.");

        var body = new byte[length];
        if (!await FillAsync(stream, body, ct).ConfigureAwait(false))
            throw new EndOfStreamException("The connection closed in the middle of a message.");
        return JsonDocument.Parse(body);
    }

    private static async Task<bool> FillAsync(Stream stream, byte[] buffer, CancellationToken ct)
    {
        var read = 0;
        // A single ReadAsync may return fewer bytes than asked, so reads repeat until the buffer
        // is full.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct).ConfigureAwait(false);
            if (n == 0)
            {
                if (read == 0) return false;
                throw new EndOfStreamException("The connection closed in the middle of a message.");
            }
            read += n;
        }
        return true;
    }
}
