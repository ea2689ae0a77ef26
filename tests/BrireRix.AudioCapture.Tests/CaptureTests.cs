/*
 * The capture jobs through Program's request loop, on endpoints that the devices' stand-in reads
 * from WAV files written into a temporary folder: listing, starting, the converted frames,
 * stopping, the statistics, a lost device, and one or both devices failing.
 */
using System.Text.Json;
using NAudio.Wave;

namespace BrireRix.AudioCapture.Tests;

/// <summary>
/// Each test gets its own instance, so each has a fresh endpoint folder that only its own WAV files
/// fill.
/// </summary>
public sealed class CaptureTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;

    public CaptureTests()
    {
        Directory.CreateDirectory(Path.Combine(_folder, "render"));
        Directory.CreateDirectory(Path.Combine(_folder, "capture"));
        Environment.SetEnvironmentVariable("AUDIO_STUB_DEVICES", _folder);
    }

    /// <summary>
    /// Recursive, because the render and capture folders still hold the endpoint files.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Writes a sine tone: render endpoints in a 48 kHz stereo float mix format, microphones at
    /// 44.1 kHz mono 16-bit.
    /// </summary>
    private string Endpoint(string kind, string name, int hertz, double seconds = 1)
    {
        var path = Path.Combine(_folder, kind, name + ".wav");
        // The two directions differ in rate, channel count and sample type, so matching frames
        // show that the helper converts both into one frame format.
        var format = kind == "render" ? WaveFormat.CreateIeeeFloatWaveFormat(48000, 2) : new WaveFormat(44100, 16, 1);
        using var writer = new WaveFileWriter(path, format);
        // The sample count is rate times seconds; at 48 kHz and 0.3 s that is 14400 samples per
        // channel.
        for (var i = 0; i < (int)(format.SampleRate * seconds); i++)
        {
            for (var channel = 0; channel < format.Channels; channel++)
            {
                // The same value goes to every channel of a sample, and the 0.5 amplitude keeps
                // the tone well clear of clipping.
                writer.WriteSample(0.5f * MathF.Sin(2 * MathF.PI * hertz * i / format.SampleRate));
            }
        }

        return path;
    }

    /// <summary>
    /// A tone of f Hz crosses zero 2f times a second, so 0.2 f times in a 100 ms frame; a frame
    /// padded with zeros reads a little low.
    /// </summary>
    private static double Hertz(byte[] frame)
    {
        var crossings = 0;
        for (var i = 2; i + 1 < frame.Length; i += 2)
        {
            // A zero sample counts as non-negative, so silent padding adds no crossings; for
            // example, 132 crossings give 132 / 0.2 = 660 Hz.
            crossings += (BitConverter.ToInt16(frame, i - 2) < 0) != (BitConverter.ToInt16(frame, i) < 0) ? 1 : 0;
        }

        return crossings / 0.2;
    }

    private static string[] Warnings(JsonElement reply)
        => reply.GetProperty("warnings").EnumerateArray().Select(w => w.GetString()!).ToArray();

    [Fact]
    public void ListDevices_MarksFirstEndpointOfEachDirectionDefault()
    {
        // B is written before A, but ordinal name order still makes A the render default.
        var second = Endpoint("render", "B", 440);
        var first = Endpoint("render", "A", 440);
        var microphone = Endpoint("capture", "Mic", 660);
        using var helper = new HelperPipes();

        var reply = helper.Request("{\"type\":\"list_devices\"}");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        var devices = reply.GetProperty("devices").EnumerateArray()
            .Select(d => (d.GetProperty("id").GetString()!, d.GetProperty("name").GetString()!, d.GetProperty("kind").GetString()!, d.GetProperty("isDefault").GetBoolean()));
        Assert.Equal(new[] { (first, "A", "render", true), (second, "B", "render", false), (microphone, "Mic", "capture", true) }, devices);
    }

    [Fact]
    public void Start_StreamsChosenDeviceAndDefaultForUnknownIdAsConvertedFrames()
    {
        Endpoint("render", "A", 440);
        var chosen = Endpoint("render", "B", 1000);
        Endpoint("capture", "Mic", 660);
        using var helper = new HelperPipes();

        // "unknown" matches no endpoint; the test expects the microphone to fall back to Mic with
        // no warning.
        var reply = helper.Request(JsonSerializer.Serialize(new { type = "start", systemDeviceId = chosen, microphoneDeviceId = "unknown" }));
        Assert.True(reply.GetProperty("ok").GetBoolean());
        Assert.Empty(Warnings(reply));

        var frames = Enumerable.Range(0, 8).Select(_ => helper.Next()).ToArray();
        Assert.All(frames, f => Assert.Equal((FrameCodec.TypePcmS16Le, AudioCaptureService.FrameBytes), (f.Type, f.Payload.Length)));
        // Consecutive numbers show that both channels' audio shares one counter and that no
        // control frame came between these eight frames.
        Assert.Equal(Enumerable.Range((int)frames[0].Sequence, 8).Select(s => (uint)s), frames.Select(f => f.Sequence));
        // The last frame of each channel is used to skip early frames that may be padded with
        // zeros; the ranges allow for that and for the conversion.
        Assert.InRange(Hertz(frames.Last(f => f.Channel == FrameCodec.ChannelSystem).Payload), 850, 1150);
        Assert.InRange(Hertz(frames.Last(f => f.Channel == FrameCodec.ChannelMicrophone).Payload), 560, 760);
    }

    [Fact]
    public void Stop_EndsFramesWithoutReportingDeviceLost()
    {
        Endpoint("render", "Speakers", 440);
        Endpoint("capture", "Mic", 660);
        using var helper = new HelperPipes();
        helper.Request("{\"type\":\"start\"}");
        // Waiting for one frame makes sure capture is running before it is stopped.
        helper.Next();

        Assert.True(helper.Request("{\"type\":\"stop\"}").GetProperty("ok").GetBoolean());

        Assert.False(helper.TryNext(TimeSpan.FromMilliseconds(300), out _));
    }

    [Fact]
    public void Stats_SilentRatioRisesOnceDataEndsAndResets()
    {
        Endpoint("render", "Speakers", 440, seconds: 0.3);
        Endpoint("capture", "Mic", 660, seconds: 0.3);
        using var helper = new HelperPipes();
        helper.Request("{\"type\":\"start\"}");

        helper.Next();
        helper.Next();
        // Taken after two frames, while the tone is still playing.
        var during = helper.Request("{\"type\":\"stats\"}");
        for (var i = 0; i < 16; i++)
        {
            helper.Next();
        }

        var after = helper.Request("{\"type\":\"stats\"}");
        Assert.True(after.GetProperty("frames").GetInt64() > during.GetProperty("frames").GetInt64());
        Assert.InRange(during.GetProperty("silentRatio").GetDouble(), 0, 0.4);
        Assert.InRange(after.GetProperty("silentRatio").GetDouble(), 0.5, 1);

        // Stopping first keeps new frames out between the reset and the stats read, which must
        // show all zeros.
        helper.Request("{\"type\":\"stop\"}");
        Assert.True(helper.Request("{\"type\":\"reset_stats\"}").GetProperty("ok").GetBoolean());
        var reset = helper.Request("{\"type\":\"stats\"}");
        Assert.Equal((0, 0, 0.0), (reset.GetProperty("frames").GetInt64(), reset.GetProperty("droppedBytes").GetInt64(), reset.GetProperty("silentRatio").GetDouble()));
    }

    [Fact]
    public void DeletedEndpoint_IsReportedLost()
    {
        Endpoint("render", "Speakers", 440);
        var microphone = Endpoint("capture", "Mic", 660);
        using var helper = new HelperPipes();
        helper.Request("{\"type\":\"start\"}");

        File.Delete(microphone);

        // NextControl skips the audio frames queued ahead of the notice.
        var lost = helper.NextControl();
        Assert.Equal(("device_lost", "microphone", microphone),
            (lost.GetProperty("type").GetString(), lost.GetProperty("channel").GetString(), lost.GetProperty("deviceId").GetString()));
    }

    [Fact]
    public void OneDeviceFailing_WarnsAndOtherStreams()
    {
        // WaveFileReader rejects this text, so the only render endpoint, which is also the
        // default, cannot open.
        File.WriteAllText(Path.Combine(_folder, "render", "Broken.wav"), "not a wave file");
        Endpoint("capture", "Mic", 660);
        using var helper = new HelperPipes();

        var reply = helper.Request("{\"type\":\"start\"}");

        Assert.True(reply.GetProperty("ok").GetBoolean());
        // Exactly one warning, and it names the system-audio device.
        Assert.Contains("系统音频", Assert.Single(Warnings(reply)));
        Assert.All(Enumerable.Range(0, 3).Select(_ => helper.Next()), f => Assert.Equal(FrameCodec.ChannelMicrophone, f.Channel));
    }

    [Fact]
    public void BothDevicesFailing_GivesError()
    {
        // No endpoint files exist, so neither default endpoint can be found.
        using var helper = new HelperPipes();

        var reply = helper.Request("{\"type\":\"start\"}");

        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.Contains("系统音频", reply.GetProperty("error").GetString());
        Assert.Contains("麦克风", reply.GetProperty("error").GetString());
    }
}
