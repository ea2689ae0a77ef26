/*
 * Stand-in for Windows' audio devices (NAudio.Wasapi's capture): recording an endpoint plays its
 * WAV file at real-time pace. A background thread wakes about every 10 ms and raises DataAvailable
 * with what is due since the start in the file's own format; after the end of the data it stays
 * open and delivers nothing. StopRecording ends the thread with RecordingStopped and no exception;
 * a file deleted while recording (an unplugged device) ends it with an IOException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

/// <summary>
/// Records one endpoint file. A file that is not a WAV fails here, as a device that cannot open.
/// </summary>
public class WasapiCapture : IDisposable
{
    private readonly string _path;
    private readonly byte[] _data;
    private Thread? _thread;
    private volatile bool _stopRequested;

    public WasapiCapture(MMDevice captureDevice)
    {
        _path = captureDevice.ID;
        using var reader = new WaveFileReader(_path);
        WaveFormat = reader.WaveFormat;
        _data = new byte[reader.Length];
        reader.ReadExactly(_data);
    }

    public WaveFormat WaveFormat { get; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _stopRequested = false;
        _thread = new Thread(Record) { IsBackground = true };
        _thread.Start();
    }

    public void StopRecording() => _stopRequested = true;

    private void Record()
    {
        var clock = Stopwatch.StartNew();
        var sent = 0;
        Exception? error = null;
        while (!_stopRequested)
        {
            Thread.Sleep(10);
            if (!File.Exists(_path))
            {
                error = new IOException($"Endpoint {_path} was removed");
                break;
            }

            var due = (long)(clock.Elapsed.TotalSeconds * WaveFormat.AverageBytesPerSecond);
            due = Math.Min(due - due % WaveFormat.BlockAlign, _data.Length);
            if (due > sent)
            {
                var block = _data[sent..(int)due];
                sent = (int)due;
                DataAvailable?.Invoke(this, new WaveInEventArgs(block, block.Length));
            }
        }

        RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
    }

    public void Dispose()
    {
        StopRecording();
        _thread?.Join();
    }
}
