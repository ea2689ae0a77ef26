/*
 * FrameCodec's decoding rules that the request loop rests on: a header it rejects drops the whole
 * buffer, so the reader starts again on the next bytes.
 */
using System.Buffers.Binary;

namespace BrireRix.AudioCapture.Tests;

public class FrameCodecTests
{
    [Theory]
    [InlineData(0, 0x12345678u)] // damaged magic
    [InlineData(20, (uint)FrameCodec.MaxPayloadBytes + 1)] // oversized length
    [InlineData(20, 0x80000000u)] // length negative as int
    public void TryDecode_DropsWholeBufferOnRejectedHeader(int offset, uint value)
    {
        var buffer = FrameCodec.EncodeControl("{\"type\":\"stats\"}", 7);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset), value);

        Assert.False(FrameCodec.TryDecode(buffer, out _, out var consumed));
        Assert.Equal(buffer.Length, consumed);
    }
}
