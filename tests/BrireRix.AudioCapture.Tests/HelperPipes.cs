/*
 * Runs Program's request loop over two anonymous pipes, as the main program runs the helper over
 * its standard input and output, and decodes every frame the helper writes on a background reader.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;

namespace BrireRix.AudioCapture.Tests;

internal sealed class HelperPipes : IDisposable
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

    private readonly AnonymousPipeServerStream _input = new(PipeDirection.Out);
    private readonly AnonymousPipeServerStream _output = new(PipeDirection.In);
    private readonly BlockingCollection<DecodedFrame> _frames = new();
    private readonly Task _loop;
    private readonly Task _reader;

    public HelperPipes()
    {
        var helperInput = new AnonymousPipeClientStream(PipeDirection.In, _input.ClientSafePipeHandle);
        var helperOutput = new AnonymousPipeClientStream(PipeDirection.Out, _output.ClientSafePipeHandle);
        // Threads of their own, so the loop reads as soon as the test writes.
        _loop = Task.Factory.StartNew(() =>
        {
            // Disposed in the order Main disposes them: the service first, then the streams.
            using (helperInput)
            using (helperOutput)
            using (var service = new AudioCaptureService())
            {
                Program.Run(service, helperInput, helperOutput);
            }
        }, TaskCreationOptions.LongRunning);
        _reader = Task.Factory.StartNew(ReadFrames, TaskCreationOptions.LongRunning);
    }

    public void Send(byte[] bytes)
    {
        _input.Write(bytes);
        _input.Flush();
    }

    /// <summary>
    /// Sends one control request and returns the next control frame the helper writes.
    /// </summary>
    public JsonElement Request(string json)
    {
        Send(FrameCodec.EncodeControl(json, 0));
        return NextControl();
    }

    public JsonElement NextControl()
    {
        DecodedFrame frame;
        do
        {
            frame = Next();
        }
        while (frame.Type != FrameCodec.TypeControl);

        return JsonDocument.Parse(frame.Payload).RootElement;
    }

    public DecodedFrame Next()
        => TryNext(Timeout, out var frame) ? frame : throw new TimeoutException("no frame from the helper");

    public bool TryNext(TimeSpan timeout, out DecodedFrame frame) => _frames.TryTake(out frame, timeout);

    private void ReadFrames()
    {
        var header = new byte[FrameCodec.HeaderSize];
        while (_output.ReadAtLeast(header, header.Length, throwOnEndOfStream: false) == header.Length)
        {
            var bytes = new byte[header.Length + BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(20))];
            header.CopyTo(bytes, 0);
            _output.ReadExactly(bytes, header.Length, bytes.Length - header.Length);
            FrameCodec.TryDecode(bytes, out var frame, out _);
            _frames.Add(frame);
        }
    }

    /// <summary>
    /// Ends the helper's input, as the main program does when it closes, and waits for the helper
    /// to stop.
    /// </summary>
    public void Dispose()
    {
        _input.Dispose();
        _loop.Wait(Timeout);
        _reader.Wait(Timeout);
        _output.Dispose();
    }
}
