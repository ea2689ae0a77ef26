/*
 * Stand-in for Windows' audio devices (NAudio.Wasapi's loopback capture): records a playback
 * endpoint's WAV file the same way a microphone's is recorded.
 */
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

/// <summary>
/// Captures what a render endpoint plays.
/// </summary>
public class WasapiLoopbackCapture : WasapiCapture
{
    public WasapiLoopbackCapture(MMDevice captureDevice)
        : base(captureDevice)
    {
    }
}
