/*
 * Captures playback audio through WASAPI loopback and microphone audio through WASAPI capture.
 * Each incoming buffer is converted to 16 kHz mono 16-bit PCM and appended to a per-channel byte
 * backlog under a shared lock. A background pump wakes every 100 ms, takes up to one frame from
 * each active channel's backlog, pads it with zeros, counts it in the statistics and hands it to
 * the caller's callback. Stop sets the stopping flag first so late device callbacks are ignored,
 * then cancels the pump and releases the devices. Either device may fail on its own; Start aborts
 * only when both fail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace BrireRix.AudioCapture;

/// <summary>
/// Kind is "render" or "capture" as set by ListDevices, and IsDefault compares the ID with the
/// default multimedia endpoint for that direction.
/// </summary>
public sealed record AudioDeviceInfo(string Id, string Name, string Kind, bool IsDefault);

internal sealed class AudioCaptureService : IDisposable
{
    public const int SampleRate = 16000;
    public const int FrameDurationMs = 100;
    /// <summary>
    /// 16000 samples/s × 2 bytes × 100 ms / 1000 = 3200 bytes, which is 1600 mono samples per
    /// frame.
    /// </summary>
    public const int FrameBytes = SampleRate * 2 * FrameDurationMs / 1000;

    /// <summary>
    /// Per-channel backlog cap: 16000 bytes is half a second of 16 kHz 16-bit mono, and
    /// OnDataAvailable discards the oldest bytes beyond it.
    /// </summary>
    private const int MaxBacklogBytes = 16000;
    /// <summary>
    /// A frame counts as silent when no real sample's absolute value exceeds this amplitude.
    /// </summary>
    private const int SilenceAmplitude = 300;

    /// <summary>
    /// Guards both backlog lists, which device callback threads fill and the pump task drains.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<byte> _systemBuffer = new();
    private readonly List<byte> _microphoneBuffer = new();

    private MMDeviceEnumerator? _enumerator;
    private WasapiLoopbackCapture? _loopback;
    private WasapiCapture? _microphone;
    private CancellationTokenSource? _pumpCts;
    private Task? _pumpTask;
    private string _systemDeviceId = "";
    private string _microphoneDeviceId = "";

    /// <summary>
    /// These statistics counters are updated and read through Interlocked, so capture callbacks,
    /// the pump and ReadStats need no lock for them.
    /// </summary>
    private long _frames;
    private long _droppedBytes;
    private long _silentFrames;
    /// <summary>
    /// Volatile, so device callback threads see the flag as soon as Stop sets it.
    /// </summary>
    private volatile bool _stopping;

    public bool IsCapturing { get; private set; }

    /// <summary>
    /// Enumerates active render and capture endpoints and disposes each MMDevice after copying its
    /// ID and friendly name.
    /// </summary>
    public static IReadOnlyList<AudioDeviceInfo> ListDevices()
    {
        var devices = new List<AudioDeviceInfo>();
        using var enumerator = new MMDeviceEnumerator();
        var renderDefault = SafeDefaultId(enumerator, DataFlow.Render);
        var captureDefault = SafeDefaultId(enumerator, DataFlow.Capture);

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            using (device)
            {
                devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, "render", device.ID == renderDefault));
            }
        }

        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            using (device)
            {
                devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName, "capture", device.ID == captureDefault));
            }
        }

        return devices;
    }

    /// <summary>
    /// Any failure to get the default endpoint gives an empty string instead of an exception, so
    /// listing devices still succeeds.
    /// </summary>
    private static string SafeDefaultId(MMDeviceEnumerator enumerator, DataFlow flow)
    {
        try
        {
            using var device = enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
            return device.ID;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Calling Start while already capturing returns no warnings and changes nothing. Each device
    /// starts in its own try block. A failure releases only that capture and adds a warning, and
    /// the returned list holds those warnings.
    /// </summary>
    public IReadOnlyList<string> Start(string? systemDeviceId, string? microphoneDeviceId,
        Action<byte, byte[]> onFrame, Action<string, string> onDeviceLost)
    {
        if (IsCapturing)
        {
            return Array.Empty<string>();
        }

        // Reset here so that, after an earlier Stop, callbacks from the new captures are not
        // ignored.
        _stopping = false;
        _enumerator = new MMDeviceEnumerator();
        var warnings = new List<string>();

        try
        {
            var device = ResolveDevice(_enumerator, systemDeviceId, DataFlow.Render);
            _systemDeviceId = device.ID;
            var capture = new WasapiLoopbackCapture(device);
            _loopback = capture;
            var sourceFormat = capture.WaveFormat;

            // The format is read once here, so every callback converts using the format the
            // capture opened with.
            capture.DataAvailable += (_, e) => OnDataAvailable(e.Buffer, e.BytesRecorded, sourceFormat, _systemBuffer, FrameCodec.ChannelSystem);
            capture.RecordingStopped += (_, e) => OnRecordingStopped(e.Exception, "system", _systemDeviceId, onDeviceLost);

            capture.StartRecording();
        }
        catch (Exception ex)
        {
            ReleaseLoopback();
            warnings.Add($"系统音频（面试官）采集启动失败：{ex.Message}");
        }

        try
        {
            var device = ResolveDevice(_enumerator, microphoneDeviceId, DataFlow.Capture);
            _microphoneDeviceId = device.ID;
            var capture = new WasapiCapture(device);
            _microphone = capture;
            var sourceFormat = capture.WaveFormat;

            capture.DataAvailable += (_, e) => OnDataAvailable(e.Buffer, e.BytesRecorded, sourceFormat, _microphoneBuffer, FrameCodec.ChannelMicrophone);
            capture.RecordingStopped += (_, e) => OnRecordingStopped(e.Exception, "microphone", _microphoneDeviceId, onDeviceLost);

            capture.StartRecording();
        }
        catch (Exception ex)
        {
            ReleaseMicrophone();
            warnings.Add($"麦克风（我）采集启动失败：{ex.Message}");
        }

        // Everything is released and the joined warnings are thrown only when both devices failed;
        // otherwise capture runs with whichever device started.
        if (_loopback is null && _microphone is null)
        {
            ReleaseDevices();
            throw new InvalidOperationException(string.Join("；", warnings));
        }

        _pumpCts = new CancellationTokenSource();
        // The pump starts only after the devices are set up, and IsCapturing is set last.
        _pumpTask = Task.Run(() => PumpFramesAsync(onFrame, _pumpCts.Token));
        IsCapturing = true;
        return warnings;
    }

    public void Stop()
    {
        if (!IsCapturing)
        {
            return;
        }

        // Set before recording stops, so DataAvailable drops late buffers and OnRecordingStopped
        // does not report this deliberate stop as a lost device.
        _stopping = true;
        IsCapturing = false;

        try
        {
            _loopback?.StopRecording();
            _microphone?.StopRecording();
        }
        catch
        {
            // 停止阶段忽略设备层异常，统一释放资源。
        }

        _pumpCts?.Cancel();
        try
        {
            // Waits at most two seconds for the pump to exit, then releases the devices either
            // way.
            _pumpTask?.Wait(TimeSpan.FromSeconds(2));
        }
        catch (AggregateException)
        {
            // 取消引发的退出不需要上抛。
        }

        ReleaseDevices();
        // Cleared so leftover audio does not appear at the start of the next capture.
        lock (_gate)
        {
            _systemBuffer.Clear();
            _microphoneBuffer.Clear();
        }
    }

    /// <summary>
    /// SilentRatio is silent frames divided by all emitted frames, or 0 before any frame; for
    /// example, 30 silent frames out of 120 gives 0.25.
    /// </summary>
    public (long Frames, long DroppedBytes, double SilentRatio) ReadStats()
    {
        var frames = Interlocked.Read(ref _frames);
        var silent = Interlocked.Read(ref _silentFrames);
        return (frames, Interlocked.Read(ref _droppedBytes), frames == 0 ? 0 : (double)silent / frames);
    }

    public void ResetStats()
    {
        Interlocked.Exchange(ref _frames, 0);
        Interlocked.Exchange(ref _silentFrames, 0);
        Interlocked.Exchange(ref _droppedBytes, 0);
    }

    /// <summary>
    /// Uses the requested device only when it exists, is active and has the requested direction.
    /// Otherwise it returns the default multimedia endpoint. That call can throw when no default
    /// exists, and Start then turns the exception into a warning.
    /// </summary>
    private static MMDevice ResolveDevice(MMDeviceEnumerator enumerator, string? deviceId, DataFlow flow)
    {
        if (!string.IsNullOrWhiteSpace(deviceId))
        {
            try
            {
                var device = enumerator.GetDevice(deviceId);
                if (device.State == DeviceState.Active && device.DataFlow == flow)
                {
                    return device;
                }

                device.Dispose();
            }
            catch
            {
                // 指定设备不存在或未激活时，回退到系统默认设备。
            }
        }

        return enumerator.GetDefaultAudioEndpoint(flow, Role.Multimedia);
    }

    /// <summary>
    /// Runs on a capture thread: it converts the buffer first, then appends it under the lock. A
    /// conversion error drops that buffer without a warning.
    /// </summary>
    private void OnDataAvailable(byte[] buffer, int bytesRecorded, WaveFormat sourceFormat, List<byte> target, byte channel)
    {
        if (bytesRecorded <= 0 || _stopping)
        {
            return;
        }

        byte[] pcm;
        try
        {
            pcm = Resample(buffer, bytesRecorded, sourceFormat);
        }
        catch
        {
            return;
        }

        lock (_gate)
        {
            target.AddRange(pcm);
            // Past the cap, the oldest bytes are removed, rounded down to an even count so 16-bit
            // samples stay aligned. For example, 16501 bytes gives an overflow of 501, so 500
            // bytes are removed and 16001 remain.
            if (target.Count > MaxBacklogBytes)
            {
                var overflow = target.Count - MaxBacklogBytes;
                overflow -= overflow % 2;
                target.RemoveRange(0, overflow);
                Interlocked.Add(ref _droppedBytes, overflow);
            }
        }
    }

    /// <summary>
    /// Wraps the recorded bytes as a stream in the device format, converts them to float samples,
    /// reduces them to mono, resamples to 16 kHz and reads the result out as 16-bit PCM in
    /// 6400-byte chunks until the chain is exhausted. Each call builds a new chain, so no resampler
    /// state carries from one buffer to the next.
    /// </summary>
    private static byte[] Resample(byte[] buffer, int bytesRecorded, WaveFormat sourceFormat)
    {
        using var bufferStream = new MemoryStream(buffer, 0, bytesRecorded, writable: false);
        using var raw = new RawSourceWaveStream(bufferStream, sourceFormat);

        ISampleProvider provider = raw.ToSampleProvider();
        // Mono passes through, stereo is mixed down, and three or more channels keep only the
        // first channel.
        provider = provider.WaveFormat.Channels switch
        {
            1 => provider,
            2 => new StereoToMonoSampleProvider(provider),
            _ => FirstChannelAsMono(provider),
        };

        var resampler = new WdlResamplingSampleProvider(provider, SampleRate);
        var converter = new SampleToWaveProvider16(resampler);

        using var output = new MemoryStream();
        var chunk = new byte[6400];
        int read;
        while ((read = converter.Read(chunk, 0, chunk.Length)) > 0)
        {
            output.Write(chunk, 0, read);
        }

        return output.ToArray();
    }

    private static ISampleProvider FirstChannelAsMono(ISampleProvider input)
    {
        // 超过双声道的设备只取第一声道作为单声道近端。
        var mux = new MultiplexingSampleProvider(new[] { input }, 1);
        // Routes input channel 0 to the single output channel and leaves every other input channel
        // unconnected.
        mux.ConnectInputToOutput(0, 0);
        return mux;
    }

    /// <summary>
    /// Every tick emits one frame for each channel whose capture was created, so each channel
    /// produces a steady stream of frames even when its device delivers nothing. Cancelling from
    /// Stop ends the loop through OperationCanceledException.
    /// </summary>
    private async Task PumpFramesAsync(Action<byte, byte[]> onFrame, CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(FrameDurationMs));
        // One buffer is reused for every frame on both channels, and each Emit overwrites it
        // before calling onFrame.
        var frame = new byte[FrameBytes];

        try
        {
            while (await timer.WaitForNextTickAsync(token).ConfigureAwait(false))
            {
                if (_loopback is not null)
                {
                    Emit(onFrame, _systemBuffer, frame, FrameCodec.ChannelSystem);
                }

                if (_microphone is not null)
                {
                    Emit(onFrame, _microphoneBuffer, frame, FrameCodec.ChannelMicrophone);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // 正常停止采集。
        }
    }

    /// <summary>
    /// Takes up to FrameBytes from the head of the backlog under the lock and zero-fills the rest
    /// outside the lock. For example, 1200 queued bytes give 1200 real bytes followed by 2000 zero
    /// bytes. The silence check looks only at the real bytes.
    /// </summary>
    private void Emit(Action<byte, byte[]> onFrame, List<byte> source, byte[] frame, byte channel)
    {
        int realBytes;
        lock (_gate)
        {
            realBytes = Math.Min(FrameBytes, source.Count);
            if (realBytes > 0)
            {
                source.CopyTo(0, frame, 0, realBytes);
                source.RemoveRange(0, realBytes);
            }
        }

        if (realBytes < FrameBytes)
        {
            Array.Clear(frame, realBytes, FrameBytes - realBytes);
        }

        Interlocked.Increment(ref _frames);
        if (IsSilent(frame, realBytes))
        {
            Interlocked.Increment(ref _silentFrames);
        }

        onFrame(channel, frame);
    }

    /// <summary>
    /// A frame with no real bytes counts as silent. Samples are read as little-endian 16-bit
    /// values, so a sample of 300 is still silent and 301 is not.
    /// </summary>
    private static bool IsSilent(byte[] frame, int realBytes)
    {
        for (var i = 0; i + 1 < realBytes; i += 2)
        {
            var sample = (short)(frame[i] | (frame[i + 1] << 8));
            if (Math.Abs(sample) > SilenceAmplitude)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Reports a lost device only for a stop that carries an exception; normal stops, and any stop
    /// during Stop, are ignored.
    /// </summary>
    private void OnRecordingStopped(Exception? exception, string channel, string deviceId, Action<string, string> onDeviceLost)
    {
        if (_stopping || exception is null)
        {
            return;
        }

        onDeviceLost(channel, deviceId);
    }

    private void ReleaseLoopback()
    {
        _loopback?.Dispose();
        _loopback = null;
    }

    private void ReleaseMicrophone()
    {
        _microphone?.Dispose();
        _microphone = null;
    }

    /// <summary>
    /// Also disposes the enumerator and the pump token source. Both a failed Start and Stop call
    /// this.
    /// </summary>
    private void ReleaseDevices()
    {
        ReleaseLoopback();
        ReleaseMicrophone();
        _enumerator?.Dispose();
        _enumerator = null;
        _pumpCts?.Dispose();
        _pumpCts = null;
        _pumpTask = null;
    }

    /// <summary>
    /// Stop returns early when not capturing, so the ReleaseDevices call that follows still frees
    /// anything left over.
    /// </summary>
    public void Dispose()
    {
        Stop();
        ReleaseDevices();
    }
}
