// Stand-in for the game engine: audio clips with their sample data, audio sources that keep their settings and
// play position on the engine clock (no sound is made), the listener, the DSP clock and mixer groups.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] _data;
        int _channels;
        public int samples { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, _channels = Math.Max(1, channels), frequency = frequency, _data = new float[lengthSamples * Math.Max(1, channels)] };

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || _data == null || offsetSamples < 0) return false;
            int start = offsetSamples * _channels;
            Array.Copy(data, 0, _data, start, Math.Min(data.Length, _data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        bool _playing;
        double _startDsp, _endDsp = double.MaxValue;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public bool playOnAwake { get; set; } = true;
        public int priority { get; set; } = 128;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public bool bypassReverbZones { get; set; }
        public bool ignoreListenerPause { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        double Elapsed => Math.Max(0.0, AudioSettings.dspTime - _startDsp) * Math.Abs(pitch);

        /// <summary>Playing from its start time until the clip ends (looping clips until stopped or their scheduled end).</summary>
        public bool isPlaying =>
            _playing && clip != null && AudioSettings.dspTime < _endDsp && (loop || Elapsed < clip.length);

        public float time
        {
            get => !_playing || clip == null || clip.length <= 0f ? 0f : (float)(loop ? Elapsed % clip.length : Math.Min(Elapsed, clip.length));
            set => _startDsp = AudioSettings.dspTime - value / Math.Max(1e-6, Math.Abs(pitch));
        }

        public int timeSamples { get => clip == null ? 0 : (int)(time * clip.frequency); set => time = clip == null ? 0f : value / (float)clip.frequency; }

        public void Play() => PlayScheduled(AudioSettings.dspTime);
        public void PlayScheduled(double time) { _playing = true; _startDsp = time; _endDsp = double.MaxValue; }
        public void SetScheduledEndTime(double time) => _endDsp = time;
        public void Stop() => _playing = false;
        /// <summary>
        /// The body is empty, so nothing plays and no field changes here. Unity plays the clip once
        /// through this source, scaled by volumeScale.
        /// </summary>
        public void PlayOneShot(AudioClip clip, float volumeScale) { }
    }

    public sealed class AudioListener : Behaviour { }

    /// <summary>
    /// dspTime follows Time.unscaledTime here, so it moves only when the host runs a frame, and
    /// only in whole frame steps. Unity's DSP clock is driven by the audio system on its own.
    /// </summary>
    public static class AudioSettings
    {
        /// <summary>The audio clock: the engine's unscaled time.</summary>
        public static double dspTime => Time.unscaledTime;
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        internal readonly System.Collections.Generic.List<AudioMixerGroup> Groups = new System.Collections.Generic.List<AudioMixerGroup>();
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            Groups.FindAll(g => string.IsNullOrEmpty(subPath) || g.name.Contains(subPath)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
