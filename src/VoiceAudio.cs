/*
 * Routes call-mode audio to the built-in speaker and plays received 16 kHz mono PCM frames on a
 * background loop. On demand it records 640-byte microphone frames and raises them through Frame.
 * The constructor sets mode and route and starts PlayLoop; Dispose cancels it and restores the
 * route, mode and any saved volume. Start and Stop bump a generation counter, so each capture run
 * waits for the previous one and ends once superseded. Playback frames are dropped while
 * transmitting or during a phone call.
 */
using Android.Content;
using Android.Media;
using System.Threading.Channels;

namespace Bisim;

public sealed class VoiceAudio : IDisposable
{
    private const int SampleRate = 16000;
    /// <summary>
    /// Read by the capture and playback threads.
    /// </summary>
    private volatile bool transmitting;
    private Task? captureTask;
    /// <summary>
    /// Incremented by every Start and Stop; a capture loop keeps running only while its own number
    /// is still current.
    /// </summary>
    private int generation;
    private readonly AudioManager manager;
    /// <summary>
    /// Restored only if the mode is still InCommunication, so a mode set by something else is kept.
    /// </summary>
    private readonly Mode previousMode;
    private bool previousSpeaker;
    private bool disposed;
    private bool maxVolume;
    /// <summary>
    /// Volume before the first forced maximum; null means there is nothing to restore.
    /// </summary>
    private int? savedVolume;
    private long lastVolumeCheck;
    /// <summary>
    /// Holds at most 12 frames; when full the oldest is dropped, so a stalled track loses old audio
    /// rather than falling behind.
    /// </summary>
    private readonly Channel<byte[]> playback = Channel.CreateBounded<byte[]>(
        new BoundedChannelOptions(12) { FullMode = BoundedChannelFullMode.DropOldest });
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Guards disposed, maxVolume, savedVolume and lastVolumeCheck between the playback thread and
    /// callers.
    /// </summary>
    private readonly object volumeGate = new();

    public event Action<byte[]>? Frame;
    public event Action? CaptureFailed;

    public VoiceAudio(Context context)
    {
        manager = (AudioManager)context.GetSystemService(Context.AudioService)!;
        previousMode = manager.Mode;
        try
        {
            manager.Mode = Mode.InCommunication;
            if (OperatingSystem.IsAndroidVersionAtLeast(31))
            {
                var speaker = manager.AvailableCommunicationDevices.FirstOrDefault(d => d.Type == AudioDeviceType.BuiltinSpeaker);
                if (speaker is null || !manager.SetCommunicationDevice(speaker))
                    throw new InvalidOperationException("Speaker route unavailable");
            }
            else
            {
                previousSpeaker = manager.SpeakerphoneOn;
                manager.SpeakerphoneOn = true;
            }
        }
        catch
        {
            RestoreRoute();
            throw;
        }
        _ = Task.Run(PlayLoop);
    }

    private void RestoreRoute()
    {
        try
        {
            if (OperatingSystem.IsAndroidVersionAtLeast(31)) manager.ClearCommunicationDevice();
            else manager.SpeakerphoneOn = previousSpeaker;
            if (manager.Mode == Mode.InCommunication) manager.Mode = previousMode;
        }
        catch (Java.Lang.RuntimeException)
        {
        }
    }

    public void Play(byte[] frame) => playback.Writer.TryWrite(frame);

    public void SetMaxVolume(bool enabled)
    {
        lock (volumeGate)
        {
            maxVolume = enabled;
            // Zero makes the next played frame check the volume at once.
            lastVolumeCheck = 0;
            if (!enabled) RestoreVolume();
        }
    }

    /// <summary>
    /// Forces the call stream to maximum, at most once per 200 ms and only on the speaker route.
    /// For example, calls at 1000, 1100 and 1250 ms act at 1000 and 1250.
    /// </summary>
    private void ApplyReceiveVolume()
    {
        lock (volumeGate)
        {
            if (disposed || !maxVolume || manager.Mode != Mode.InCommunication) return;
            var now = Environment.TickCount64;
            if (now - lastVolumeCheck < 200) return;
            lastVolumeCheck = now;
            if (OperatingSystem.IsAndroidVersionAtLeast(31))
            {
                if (manager.CommunicationDevice?.Type != AudioDeviceType.BuiltinSpeaker) return;
            }
            else if (!manager.SpeakerphoneOn) return;
            var volume = manager.GetStreamVolume(Android.Media.Stream.VoiceCall);
            // Keeps the first value, so repeated raises do not overwrite the volume to restore.
            savedVolume ??= volume;
            var max = manager.GetStreamMaxVolume(Android.Media.Stream.VoiceCall);
            if (volume != max) manager.SetStreamVolume(Android.Media.Stream.VoiceCall, max, 0);
        }
    }

    /// <summary>
    /// Callers hold volumeGate.
    /// </summary>
    private void RestoreVolume()
    {
        if (savedVolume is not { } volume) return;
        manager.SetStreamVolume(Android.Media.Stream.VoiceCall, volume, 0);
        savedVolume = null;
    }

    /// <summary>
    /// Ignored while transmitting or after Dispose. For example, Start (generation 1), Stop (2),
    /// Start (3): the third call's task awaits the first run, which exits on the generation change,
    /// and then captures as 3.
    /// </summary>
    public void Start()
    {
        if (transmitting || stop.IsCancellationRequested) return;
        transmitting = true;
        var current = Interlocked.Increment(ref generation);
        var previous = captureTask;
        captureTask = Task.Run(async () =>
        {
            if (previous is not null) await previous;
            if (current == generation && transmitting) CaptureLoop(current);
        });
    }

    public void Stop()
    {
        transmitting = false;
        Interlocked.Increment(ref generation);
    }

    private void CaptureLoop(int current)
    {
        try
        {
            // At least 3200 bytes, which is 100 ms of 16-bit mono at 16000 Hz; each 640-byte frame
            // is 20 ms.
            var size = Math.Max(3200, AudioRecord.GetMinBufferSize(SampleRate, ChannelIn.Mono, Encoding.Pcm16bit));
            using var recorder = new AudioRecord(AudioSource.VoiceCommunication, SampleRate, ChannelIn.Mono, Encoding.Pcm16bit, size);
            if (recorder.State != State.Initialized) throw new InvalidOperationException("Microphone unavailable");
            recorder.StartRecording();
            var buffer = new byte[640];
            var filled = 0;
            while (transmitting && current == generation && !stop.IsCancellationRequested)
            {
                // Reads may be partial; filled accumulates until exactly one frame is complete.
                var read = recorder.Read(buffer, filled, buffer.Length - filled);
                if (read <= 0) throw new InvalidOperationException("Microphone read failed");
                filled += read;
                if (filled == buffer.Length)
                {
                    // The buffer is reused, so each raised frame is a copy.
                    if (transmitting && current == generation) Frame?.Invoke((byte[])buffer.Clone());
                    filled = 0;
                }
            }
            recorder.Stop();
        }
        catch (Exception)
        {
            if (!stop.IsCancellationRequested) CaptureFailed?.Invoke();
        }
        finally
        {
            // Clears the flag only if no newer Start or Stop happened, so a newer run keeps its
            // state.
            if (current == generation) transmitting = false;
        }
    }

    /// <summary>
    /// Runs until Dispose cancels stop. Failures other than cancellation are reported through
    /// CaptureFailed.
    /// </summary>
    private async Task PlayLoop()
    {
        try
        {
            var size = Math.Max(3200, AudioTrack.GetMinBufferSize(SampleRate, ChannelOut.Mono, Encoding.Pcm16bit));
            using var track = new AudioTrack.Builder()
                .SetAudioAttributes(new AudioAttributes.Builder()
                    .SetUsage(AudioUsageKind.VoiceCommunication)!
                    .SetContentType(AudioContentType.Speech)!
                    .Build()!)!
                .SetAudioFormat(new AudioFormat.Builder()
                    .SetSampleRate(SampleRate)!
                    .SetEncoding(Encoding.Pcm16bit)!
                    .SetChannelMask(ChannelOut.Mono)!
                    .Build()!)!
                .SetBufferSizeInBytes(size)!
                .SetTransferMode(AudioTrackMode.Stream)!
                .Build()!;
            track.Play();
            await foreach (var frame in playback.Reader.ReadAllAsync(stop.Token))
            {
                if (transmitting || manager.Mode == Mode.InCall) continue;
                ApplyReceiveVolume();
                track.Write(frame, 0, frame.Length);
            }
            track.Stop();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            if (!stop.IsCancellationRequested) CaptureFailed?.Invoke();
        }
    }

    /// <summary>
    /// A second call does nothing. Volume is restored under the lock first; completing the writer
    /// and cancelling stop end PlayLoop.
    /// </summary>
    public void Dispose()
    {
        if (disposed) return;
        lock (volumeGate)
        {
            disposed = true;
            maxVolume = false;
            RestoreVolume();
        }
        transmitting = false;
        stop.Cancel();
        playback.Writer.TryComplete();
        RestoreRoute();
    }
}
