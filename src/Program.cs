/*
 * Starts the helper: the main program writes FrameCodec control frames carrying JSON requests to
 * standard input, and every reply, audio frame and device-lost notice goes out on standard output
 * as a FrameCodec frame. Each request gets exactly one reply. All frames share one sequence
 * counter, and one lock keeps each frame whole, because the request loop, the pump and the device
 * threads all write. When standard input ends, capture stops and the devices are released.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BrireRix.AudioCapture;

internal static class Program
{
    /// <summary>
    /// camelCase names, so AudioDeviceInfo goes out as it is.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static int Main()
    {
        using var input = Console.OpenStandardInput();
        using var output = Console.OpenStandardOutput();
        // Disposed first when input ends, which stops capture and releases the devices.
        using var service = new AudioCaptureService();
        Run(service, input, output);
        return 0;
    }

    /// <summary>
    /// Answers the requests read from input until it ends. Frames that are not control frames are
    /// ignored, and a damaged header drops what was buffered, as TryDecode says.
    /// </summary>
    public static void Run(AudioCaptureService service, Stream input, Stream output)
    {
        var writeGate = new object();
        uint sequence = 0;

        void Write(Func<uint, byte[]> encode)
        {
            lock (writeGate)
            {
                output.Write(encode(sequence++));
                output.Flush();
            }
        }

        void WriteControl(object message) => Write(seq => FrameCodec.EncodeControl(JsonSerializer.Serialize(message, JsonOptions), seq));

        Action<byte, byte[]> onFrame = (channel, frame) => Write(seq => FrameCodec.EncodeAudio(channel, frame, seq));
        Action<string, string> onDeviceLost = (channel, deviceId) =>
            WriteControl(new Dictionary<string, object?> { ["type"] = "device_lost", ["channel"] = channel, ["deviceId"] = deviceId });

        var pending = new List<byte>();
        var chunk = new byte[8192];
        int read;
        while ((read = input.Read(chunk, 0, chunk.Length)) > 0)
        {
            pending.AddRange(chunk.AsSpan(0, read));
            bool decoded;
            do
            {
                decoded = FrameCodec.TryDecode(CollectionsMarshal.AsSpan(pending), out var frame, out var consumed);
                pending.RemoveRange(0, consumed);
                if (decoded && frame.Type == FrameCodec.TypeControl)
                {
                    WriteControl(Handle(service, frame.Payload, onFrame, onDeviceLost));
                }
            }
            while (decoded);
        }
    }

    /// <summary>
    /// Calls the service for one request and builds its reply; an exception or an unknown type
    /// gives ok false with the message.
    /// </summary>
    private static Dictionary<string, object?> Handle(AudioCaptureService service, byte[] payload,
        Action<byte, byte[]> onFrame, Action<string, string> onDeviceLost)
    {
        string? type = null;
        try
        {
            var request = JsonNode.Parse(payload)!.AsObject();
            type = (string?)request["type"];
            var reply = new Dictionary<string, object?> { ["type"] = type, ["ok"] = true };
            switch (type)
            {
                case "list_devices":
                    reply["devices"] = AudioCaptureService.ListDevices();
                    break;
                case "start":
                    reply["warnings"] = service.Start((string?)request["systemDeviceId"], (string?)request["microphoneDeviceId"], onFrame, onDeviceLost);
                    break;
                case "stop":
                    service.Stop();
                    break;
                case "stats":
                    var (frames, droppedBytes, silentRatio) = service.ReadStats();
                    reply["frames"] = frames;
                    reply["droppedBytes"] = droppedBytes;
                    reply["silentRatio"] = silentRatio;
                    break;
                case "reset_stats":
                    service.ResetStats();
                    break;
                default:
                    throw new InvalidOperationException($"未知的请求类型：{type}");
            }

            return reply;
        }
        catch (Exception ex)
        {
            return new Dictionary<string, object?> { ["type"] = type, ["ok"] = false, ["error"] = ex.Message };
        }
    }
}
