// Stand-in of Android.Media for building and running the app off Android: not the real API. The
// microphone reads 16-bit PCM from the file Phone.Microphone names, the speaker appends to
// Phone.Speaker and counts the bytes played; the members of newer APIs only compile.
#pragma warning disable CS9113 // the stand-in ignores what only the real API uses
using System.Diagnostics;

namespace Android.Media;

public enum Mode { Normal, Ringtone, InCall, InCommunication }
public enum Stream { VoiceCall }
public enum VolumeNotificationFlags { None }
public enum ChannelIn { Mono }
public enum ChannelOut { Mono }
public enum Encoding { Pcm16bit }
public enum AudioSource { VoiceCommunication }
public enum State { Uninitialized, Initialized }
public enum AudioUsageKind { VoiceCommunication }
public enum AudioContentType { Speech }
public enum AudioTrackMode { Stream }
public enum AudioDeviceType { BuiltinSpeaker }

public sealed class AudioDeviceInfo
{
    public AudioDeviceType Type { get; init; }
}

public sealed class AudioManager
{
    public const int MaxVolume = 5;
    private readonly Dictionary<Stream, int> volumes = [];

    public Mode Mode { get; set; }
    public bool SpeakerphoneOn { get; set; }
    /// <summary>
    /// No communication device is listed, none is current, and setting one always fails. Android
    /// reports the phone's real devices.
    /// </summary>
    public IList<AudioDeviceInfo> AvailableCommunicationDevices => [];
    public AudioDeviceInfo? CommunicationDevice => null;
    public bool SetCommunicationDevice(AudioDeviceInfo device) => false;
    public void ClearCommunicationDevice() { }
    public int GetStreamMaxVolume(Stream stream) => MaxVolume;

    public int GetStreamVolume(Stream stream)
    {
        lock (volumes) return volumes.GetValueOrDefault(stream, 3);
    }

    public void SetStreamVolume(Stream stream, int index, VolumeNotificationFlags flags)
    {
        lock (volumes) volumes[stream] = Math.Clamp(index, 0, MaxVolume);
    }
}

public sealed class AudioRecord(AudioSource source, int sampleRate, ChannelIn channel, Encoding encoding, int bufferSize) : Java.Lang.Object
{
    private readonly Stopwatch clock = new();
    private FileStream? file;
    private long delivered;

    public State State => Phone.IsGranted(Manifest.Permission.RecordAudio) ? State.Initialized : State.Uninitialized;
    public static int GetMinBufferSize(int sampleRate, ChannelIn channel, Encoding encoding) => sampleRate / 5;

    public void StartRecording()
    {
        file = Phone.Microphone is { Length: > 0 } path ? File.OpenRead(path) : null;
        clock.Start();
    }

    /// <summary>Gives the file's samples, silence after its end, no faster than the sample rate.</summary>
    public int Read(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        delivered += sizeInBytes;
        var due = TimeSpan.FromSeconds(delivered / (2.0 * sampleRate)) - clock.Elapsed;
        if (due > TimeSpan.Zero) Thread.Sleep(due);
        var read = file?.ReadAtLeast(audioData.AsSpan(offsetInBytes, sizeInBytes), sizeInBytes, false) ?? 0;
        Array.Clear(audioData, offsetInBytes + read, sizeInBytes - read);
        return sizeInBytes;
    }

    public void Stop() => clock.Stop();
    public override void Dispose() => file?.Dispose();
}

public sealed class AudioTrack : Java.Lang.Object
{
    public static int GetMinBufferSize(int sampleRate, ChannelOut channel, Encoding encoding) => sampleRate / 5;
    public void Play() { }
    public void Stop() { }

    public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
    {
        if (Phone.Speaker is { Length: > 0 } path)
            using (var file = new FileStream(path, FileMode.Append)) file.Write(audioData, offsetInBytes, sizeInBytes);
        Interlocked.Add(ref Phone.Played, sizeInBytes);
        return sizeInBytes;
    }

    public sealed class Builder
    {
        public Builder SetAudioAttributes(AudioAttributes attributes) => this;
        public Builder SetAudioFormat(AudioFormat format) => this;
        public Builder SetBufferSizeInBytes(int size) => this;
        public Builder SetTransferMode(AudioTrackMode mode) => this;
        /// <summary>
        /// Every builder setting is dropped. The track only appends to Phone.Speaker and counts
        /// bytes, while Android configures real playback from these settings.
        /// </summary>
        public AudioTrack Build() => new();
    }
}

public sealed class AudioAttributes
{
    public sealed class Builder
    {
        public Builder SetUsage(AudioUsageKind usage) => this;
        public Builder SetContentType(AudioContentType type) => this;
        public AudioAttributes Build() => new();
    }
}

public sealed class AudioFormat
{
    public sealed class Builder
    {
        public Builder SetSampleRate(int rate) => this;
        public Builder SetEncoding(Encoding encoding) => this;
        public Builder SetChannelMask(ChannelOut mask) => this;
        public AudioFormat Build() => new();
    }
}
