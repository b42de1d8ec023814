/*
 * Writes and reads frames made of an 8-byte prefix (header length, then payload length, each a
 * little-endian Int32), a UTF-8 JSON header and raw payload bytes. WriteAsync sends one frame and
 * flushes it. ReadAsync mirrors that layout and checks both lengths before allocating. Both
 * methods share the same serializer options.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CustomerPortal.Services.Recognition;

/// <summary>The length-prefixed framing used to talk to the recognition service: two little-endian
/// lengths, a JSON header and an optional binary payload.</summary>
public static class ReadFrames
{
    public const int MaxHeaderBytes = 64 * 1024 * 1024;
    public const int MaxPayloadBytes = 512 * 1024 * 1024;

    /// <summary>
    /// Shared by both directions, so NaN or Infinity written as JSON strings are read back the same
    /// way.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    public static async Task WriteAsync<T>(Stream stream, T header, ReadOnlyMemory<byte> payload, CancellationToken ct)
    {
        var json = JsonSerializer.SerializeToUtf8Bytes(header, Json);
        // Bytes 0–3 hold the header length and 4–7 the payload length; a 20-byte header with no
        // payload gives 14 00 00 00 00 00 00 00.
        var lengths = new byte[8];
        BinaryPrimitives.WriteInt32LittleEndian(lengths, json.Length);
        BinaryPrimitives.WriteInt32LittleEndian(lengths.AsSpan(4), payload.Length);
        await stream.WriteAsync(lengths, ct);
        await stream.WriteAsync(json, ct);
        // An empty payload writes no bytes; the zero length in the prefix alone marks it.
        if (payload.Length > 0) { await stream.WriteAsync(payload, ct); }
        await stream.FlushAsync(ct);
    }

    /// <returns>The header and its payload, or null when the stream ends on a frame boundary.</returns>
    public static async Task<(T Header, byte[] Payload)?> ReadAsync<T>(Stream stream, CancellationToken ct)
        where T : class
    {
        var lengths = new byte[8];
        // One read may return anywhere from 1 to 8 bytes; 0 means the stream ended before any
        // frame byte.
        var read = await stream.ReadAsync(lengths, ct);
        if (read == 0) { return null; }
        // Finishes the prefix; a stream ending mid-frame throws EndOfStreamException.
        await stream.ReadExactlyAsync(lengths.AsMemory(read), ct);

        var headerLength = BinaryPrimitives.ReadInt32LittleEndian(lengths);
        var payloadLength = BinaryPrimitives.ReadInt32LittleEndian(lengths.AsSpan(4));
        // Checked before allocating, so a corrupt prefix cannot force huge or negative buffers;
        // two bytes is the shortest JSON object, "{}".
        if (headerLength is < 2 or > MaxHeaderBytes || payloadLength is < 0 or > MaxPayloadBytes)
        {
            throw new InvalidDataException($"A frame of {headerLength} + {payloadLength} bytes is out of range.");
        }

        var headerBytes = new byte[headerLength];
        await stream.ReadExactlyAsync(headerBytes, ct);
        var payload = payloadLength == 0 ? [] : new byte[payloadLength];
        if (payloadLength > 0) { await stream.ReadExactlyAsync(payload, ct); }
        T? header;
        try
        {
            header = JsonSerializer.Deserialize<T>(headerBytes, Json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("The frame's header is not valid: " + ex.Message, ex);
        }
        // A header of literal JSON null deserializes to null.
        if (header is null) { throw new InvalidDataException("The frame's header is empty."); }
        return (header, payload);
    }
}
