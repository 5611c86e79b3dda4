// Stand-in for UnityEngine's audio types (AudioClip, AudioSource, AudioLowPassFilter,
// AudioRolloffMode, AudioSourceCurveType, Microphone, UnityEngine.Audio.AudioMixerGroup).
// Nothing is heard: clips hold their samples, sources advance their play position in game time
// (with pitch) and print one line each time playback starts, and a microphone records whatever
// the host feeds into its device.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        private AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed partial class AudioClip : Object
    {
        private float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        // Interleaved samples from frame offsetSamples on, wrapping round the end of the clip.
        public bool SetData(float[] values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < values.Length; i++) data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }
        public bool GetData(float[] values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (int i = 0; i < values.Length; i++) values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
        // One channel of frame f, or 0 outside the clip.
        internal float Sample(long f, int channel) =>
            f < 0 || f >= samples ? 0f : data[f * channels + Math.Min(channel, channels - 1)];
    }

    public partial class AudioSource : Behaviour
    {
        private static readonly List<AudioSource> Playing = new List<AudioSource>();
        static AudioSource() { EngineLoop.FrameEnded += Advance; }

        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public bool loop, playOnAwake = true;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        private Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        // The clip's play position in seconds, and the one-shots playing over it.
        [NonSerialized] private double position;
        [NonSerialized] private bool playingClip;
        [NonSerialized] private List<(AudioClip clip, double at, float volume)> shots = new List<(AudioClip, double, float)>();

        public float time { get => (float)position; set => position = Math.Max(0f, value); }
        public bool isPlaying => playingClip || shots.Count > 0;

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) =>
            curves.TryGetValue(type, out var c) ? c : new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, 0f));

        public void Play()
        {
            if (!isActiveAndEnabled || !clip) return;
            // A stopped source starts from time (0 unless set); a playing one starts over.
            if (playingClip || position >= clip.length) position = 0;
            playingClip = true;
            Started(clip);
        }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!isActiveAndEnabled || !clip) return;
            shots.Add((clip, 0, volumeScale));
            Started(clip);
        }
        public void Stop()
        {
            playingClip = false;
            position = 0;
            shots.Clear();
            Playing.Remove(this);
        }

        private void Started(AudioClip c)
        {
            if (!Playing.Contains(this)) Playing.Add(this);
            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "[Audio] {0} plays \"{1}\" ({2:F2} s)", name, c.name, c.length));
        }

        internal override void OnEnabled() { if (playOnAwake && clip) Play(); }
        internal override void OnDisabled() => Stop();

        // Moves every playing source on by the frame's time, at its pitch.
        private static void Advance()
        {
            foreach (AudioSource s in Playing.ToArray())
            {
                if (!s) { Playing.Remove(s); continue; }
                double step = Time.deltaTime * s.pitch;
                if (s.playingClip)
                {
                    if (!s.clip) s.playingClip = false;
                    else
                    {
                        s.position += step;
                        if (s.position >= s.clip.length)
                        {
                            if (s.loop && s.clip.length > 0f) s.position %= s.clip.length;
                            else { s.playingClip = false; s.position = 0; }
                        }
                    }
                }
                for (int i = s.shots.Count - 1; i >= 0; i--)
                {
                    var shot = s.shots[i];
                    shot.at += step;
                    if (!shot.clip || shot.at >= shot.clip.length) s.shots.RemoveAt(i); else s.shots[i] = shot;
                }
                if (!s.isPlaying) Playing.Remove(s);
            }
        }

        // The last samples.Length samples played up to now on that channel, clip and one-shots
        // mixed at their volumes, stepped at the clip's rate times the pitch.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples, 0, samples.Length);
            if (playingClip && clip) Mix(samples, channel, clip, position, volume);
            foreach (var shot in shots) if (shot.clip) Mix(samples, channel, shot.clip, shot.at, volume * shot.volume);
        }
        private void Mix(float[] samples, int channel, AudioClip c, double at, float gain)
        {
            double now = at * c.frequency;
            for (int i = 0; i < samples.Length; i++)
            {
                long f = (long)Math.Floor(now - (samples.Length - i) * pitch);
                if (loop && c == clip && c.samples > 0) f = ((f % c.samples) + c.samples) % c.samples;
                samples[i] += c.Sample(f, channel) * gain;
            }
        }
    }

    public partial class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency = 5000f;
    }

    // Microphones are devices the host adds and feeds with sound (AddDevice, Feed). A recording
    // writes into its looping clip in game time: what was fed, resampled to the recording rate,
    // and silence when nothing was.
    public static partial class Microphone
    {
        private sealed class Device
        {
            public readonly Queue<(float[] data, int rate)> sound = new Queue<(float[], int)>();
            public double cursor; // seconds into the first queued sound
            public AudioClip clip;
            public bool loop;
            public double recorded;
            public long written;
        }
        private static readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        private static readonly List<string> Order = new List<string>();
        static Microphone() { EngineLoop.FrameEnded += Advance; }

        public static string[] devices => Order.ToArray();

        // Plugged in (again): nothing records from it yet and it plays nothing.
        public static void AddDevice(string name)
        {
            if (!Devices.ContainsKey(name)) Order.Add(name);
            Devices[name] = new Device();
        }
        // Plays mono sound at this rate into the device, after what it already plays.
        public static void Feed(string device, float[] mono, int rate)
        {
            Device d = Get(device);
            if (d != null && mono.Length > 0 && rate > 0) d.sound.Enqueue(((float[])mono.Clone(), rate));
        }

        // null or "" is the default device, the first one.
        private static Device Get(string name) =>
            string.IsNullOrEmpty(name) ? (Order.Count > 0 ? Devices[Order[0]] : null) : Devices.TryGetValue(name, out var d) ? d : null;

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            Device d = Get(deviceName);
            if (d == null) { Debug.LogError("Microphone: no device " + deviceName); return null; }
            d.clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            d.loop = loop; d.recorded = 0; d.written = 0;
            return d.clip;
        }
        public static void End(string deviceName) { Device d = Get(deviceName); if (d != null) d.clip = null; }
        public static bool IsRecording(string deviceName) { Device d = Get(deviceName); return d != null && d.clip; }
        public static int GetPosition(string deviceName)
        {
            Device d = Get(deviceName);
            return d != null && d.clip && d.clip.samples > 0 ? (int)(d.written % d.clip.samples) : 0;
        }

        private static void Advance()
        {
            float dt = Time.deltaTime;
            foreach (Device d in Devices.Values)
            {
                if (!d.clip) { d.clip = null; Skip(d, dt); continue; }
                d.recorded += dt;
                int rate = d.clip.frequency;
                long target = (long)(d.recorded * rate + 1e-3);
                var one = new float[1];
                for (; d.written < target; d.written++)
                {
                    if (!d.loop && d.written >= d.clip.samples) { d.clip = null; break; }
                    one[0] = Next(d, rate);
                    d.clip.SetData(one, (int)(d.written % d.clip.samples));
                }
            }
        }
        // The fed sound at the cursor, then the cursor moves on by one sample at this rate.
        private static float Next(Device d, int rate)
        {
            while (d.sound.Count > 0)
            {
                var (data, srcRate) = d.sound.Peek();
                double at = d.cursor * srcRate;
                if (at >= data.Length) { d.cursor -= data.Length / (double)srcRate; d.sound.Dequeue(); continue; }
                int i = (int)at;
                float frac = (float)(at - i);
                float v = i + 1 < data.Length ? data[i] + (data[i + 1] - data[i]) * frac : data[i];
                d.cursor += 1.0 / rate;
                return v;
            }
            d.cursor = 0;
            return 0f;
        }
        // Sound fed while nothing records is played to no one.
        private static void Skip(Device d, double seconds)
        {
            d.cursor += seconds;
            while (d.sound.Count > 0 && d.cursor * d.sound.Peek().rate >= d.sound.Peek().data.Length)
            {
                d.cursor -= d.sound.Peek().data.Length / (double)d.sound.Peek().rate;
                d.sound.Dequeue();
            }
            if (d.sound.Count == 0) d.cursor = 0;
        }
    }
}
