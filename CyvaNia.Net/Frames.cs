using System.Buffers.Binary;
using System.Text.Json;

namespace CyvaNia.Net;

/// <summary>One frame off the wire: its type and its UTF-8 JSON payload.</summary>
public sealed record Frame(FrameType Type, byte[] Payload)
{
    public T Parse<T>() => JsonSerializer.Deserialize<T>(Payload, Frames.JsonOptions)!;
}

/// <summary>
/// Framing: <c>[u8 version][u8 type][u32 big-endian payload length][UTF-8 JSON payload]</c>.
/// </summary>
public static class Frames
{
    public const byte Version = 1;
    public const int MaxPayloadLength = 1 << 20;
    private const int HeaderLength = 6;

    /// <summary>Message fields go out in snake_case: <c>TickWindow</c> is <c>tick_window</c>.</summary>
    public static JsonSerializerOptions JsonOptions { get; } =
        new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    /// <summary>
    /// The stream ending, cleanly or mid-frame, throws <see cref="EndOfStreamException"/>.
    /// </summary>
    public static async Task<Frame> ReadAsync(Stream stream, CancellationToken cancel)
    {
        var header = new byte[HeaderLength];
        await stream.ReadExactlyAsync(header, cancel).ConfigureAwait(false);
        if (header[0] != Version) throw new UnsupportedFrameVersionException(header[0]);
        var length = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(2));
        if (length > MaxPayloadLength)
            throw new FrameFormatException($"payload of {length} bytes exceeds {MaxPayloadLength}");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, cancel).ConfigureAwait(false);
        return new Frame((FrameType)header[1], payload);
    }

    /// <summary>Writes the frame in one buffer, so a frame is never split between writes.</summary>
    public static async Task WriteAsync(Stream stream, FrameType type, byte[] payload, CancellationToken cancel)
    {
        if (payload.Length > MaxPayloadLength)
            throw new FrameFormatException($"payload of {payload.Length} bytes exceeds {MaxPayloadLength}");
        var frame = new byte[HeaderLength + payload.Length];
        frame[0] = Version;
        frame[1] = (byte)type;
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(2), (uint)payload.Length);
        payload.CopyTo(frame, HeaderLength);
        await stream.WriteAsync(frame, cancel).ConfigureAwait(false);
    }
}

/// <summary>A frame that breaks the framing rules.</summary>
public class FrameFormatException(string message) : IOException(message);

/// <summary>A frame of another protocol version; the message is shown to the player as it is.</summary>
public sealed class UnsupportedFrameVersionException(byte version)
    : FrameFormatException($"the relay speaks frame version {version}, this build speaks {Frames.Version}");
