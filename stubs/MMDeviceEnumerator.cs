/*
 * Stand-in for Windows' audio devices (NAudio.Wasapi's endpoint enumeration): an endpoint is a
 * WAV file. The folder that AUDIO_STUB_DEVICES names holds the playback endpoints in render/ and
 * the microphones in capture/; without it there are no endpoints. A file's full path is its ID,
 * its name without the extension its friendly name, every file is active, and the first in
 * ordinal name order is its direction's default.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NAudio.CoreAudioApi;

public enum DataFlow
{
    Render,
    Capture,
}

public enum DeviceState
{
    Active,
}

public enum Role
{
    Multimedia,
}

/// <summary>
/// One WAV file standing in for an endpoint.
/// </summary>
public sealed class MMDevice : IDisposable
{
    internal MMDevice(string path, DataFlow flow)
    {
        ID = path;
        DataFlow = flow;
    }

    public string ID { get; }

    public string FriendlyName => Path.GetFileNameWithoutExtension(ID);

    public DeviceState State => DeviceState.Active;

    public DataFlow DataFlow { get; }

    public void Dispose()
    {
    }
}

/// <summary>
/// Lists the endpoint files of the folder that AUDIO_STUB_DEVICES names.
/// </summary>
public sealed class MMDeviceEnumerator : IDisposable
{
    private readonly string? _root = Environment.GetEnvironmentVariable("AUDIO_STUB_DEVICES");

    public IEnumerable<MMDevice> EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState stateMask)
        => Endpoints(dataFlow);

    public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role)
        => Endpoints(dataFlow).FirstOrDefault() ?? throw new InvalidOperationException($"No {dataFlow} endpoint");

    public MMDevice GetDevice(string id)
        => Endpoints(DataFlow.Render).Concat(Endpoints(DataFlow.Capture)).FirstOrDefault(device => device.ID == id)
            ?? throw new ArgumentException($"No endpoint {id}", nameof(id));

    private List<MMDevice> Endpoints(DataFlow flow)
    {
        var folder = string.IsNullOrEmpty(_root) ? "" : Path.GetFullPath(Path.Combine(_root, flow == DataFlow.Render ? "render" : "capture"));
        return Directory.Exists(folder)
            ? Directory.GetFiles(folder).Order(StringComparer.Ordinal).Select(path => new MMDevice(path, flow)).ToList()
            : new List<MMDevice>();
    }

    public void Dispose()
    {
    }
}
