/*
 * Wraps every message between the helper and the main program in a fixed 24-byte little-endian
 * header followed by a payload. Audio frames carry 16-bit PCM with a channel byte, and control
 * frames carry UTF-8 JSON with no channel. Encoding stamps each frame with the caller's sequence
 * number and the current UTC time in Unix milliseconds. TryDecode reports how many bytes it
 * consumed, so a reader can drop them from its buffer and call again.
 */
using System;
using System.Buffers.Binary;
using System.Text;

namespace BrireRix.AudioCapture;

/// <summary>
/// Type and Channel are the header bytes; the decoded frame does not keep the timestamp.
/// </summary>
internal readonly record struct DecodedFrame(byte Type, byte Channel, uint Sequence, byte[] Payload);

/// <summary>
/// 帮助器与主程序之间的帧协议编解码。
/// </summary>
internal static class FrameCodec
{
    public const uint Magic = 0x4657464F; // 'OFWF' 的小端序
    public const byte Version = 1;
    /// <summary>
    /// Header offsets: 0 magic, 4 version, 5 type, 6 channel, 7 zero, 8 sequence, 12 timestamp, 20
    /// payload length.
    /// </summary>
    public const int HeaderSize = 24;

    public const byte TypePcmS16Le = 0x10;
    public const byte TypeControl = 0x20;

    public const byte ChannelNone = 0x00;
    public const byte ChannelSystem = 0x01;
    public const byte ChannelMicrophone = 0x02;

    /// <summary>
    /// Decoding rejects any header that announces a payload larger than 1 MiB.
    /// </summary>
    public const int MaxPayloadBytes = 1024 * 1024;

    public static byte[] EncodeAudio(byte channel, ReadOnlySpan<byte> pcm, uint sequence)
        => Encode(TypePcmS16Le, channel, pcm, sequence);

    public static byte[] EncodeControl(string json, uint sequence)
        => Encode(TypeControl, ChannelNone, Encoding.UTF8.GetBytes(json), sequence);

    private static byte[] Encode(byte type, byte channel, ReadOnlySpan<byte> payload, uint sequence)
    {
        // The array is sized to exactly header plus payload; for example, a 3200-byte audio frame
        // encodes to 3224 bytes.
        var frame = new byte[HeaderSize + payload.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(0, 4), Magic);
        frame[4] = Version;
        frame[5] = type;
        frame[6] = channel;
        frame[7] = 0;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(8, 4), sequence);
        BinaryPrimitives.WriteInt64LittleEndian(frame.AsSpan(12, 8), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(20, 4), (uint)payload.Length);
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>
    /// 从字节流头部尝试解出一帧，解出后和消费字节数一起返回。
    /// 数据不足时返回 false 且 consumed=0；头部无效时返回 false 且消费全部字节。
    /// </summary>
    public static bool TryDecode(ReadOnlySpan<byte> buffer, out DecodedFrame frame, out int consumed)
    {
        frame = default;
        consumed = 0;

        if (buffer.Length < HeaderSize)
        {
            return false;
        }

        // Only the magic value and the payload length decide whether a header is valid.
        if (BinaryPrimitives.ReadUInt32LittleEndian(buffer[..4]) != Magic)
        {
            consumed = buffer.Length;
            return false;
        }

        // A length above int.MaxValue turns negative in the cast, so it is rejected along with
        // oversized lengths, and the whole buffer is discarded.
        var payloadLength = (int)BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(20, 4));
        if (payloadLength < 0 || payloadLength > MaxPayloadBytes)
        {
            consumed = buffer.Length;
            return false;
        }

        var total = HeaderSize + payloadLength;
        if (buffer.Length < total)
        {
            return false;
        }

        // The payload is copied out, so the frame stays valid after the caller reuses or trims its
        // buffer.
        frame = new DecodedFrame(
            buffer[5],
            buffer[6],
            BinaryPrimitives.ReadUInt32LittleEndian(buffer.Slice(8, 4)),
            buffer.Slice(HeaderSize, payloadLength).ToArray());
        consumed = total;
        return true;
    }
}
