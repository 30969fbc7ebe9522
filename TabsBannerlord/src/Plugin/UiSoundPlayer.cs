using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TabsBannerlord.Core.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace TabsBannerlord.Plugin
{
    /// <summary>Sounds for the overlay's own feedback. It owns a separate 2D AudioSource on a hidden
    /// GameObject, routed to one of the game's mixer groups other than the music group, so the player's
    /// volume settings govern it. The WAV clips are decoded on a worker thread, from the mod's sounds
    /// folder when a file is there and from the plugin's own folder otherwise.</summary>
    internal sealed class UiSoundPlayer : IDisposable
    {
        private readonly Dictionary<UiSound, AudioClip> _clips = new Dictionary<UiSound, AudioClip>();
        private readonly HashSet<UiSound> _requested = new HashSet<UiSound>();
        private readonly HashSet<UiSound> _failed = new HashSet<UiSound>();
        private readonly string _dir;
        private readonly Queue<Loaded> _done = new Queue<Loaded>();
        private readonly BannerlordPlugin _plugin;

        private GameObject _host;
        private AudioSource _source;
        private UiSound? _pending;
        private bool _groupChosen;

        public AudioMixerGroup Group => _source == null ? null : _source.outputAudioMixerGroup;

        public UiSoundPlayer(BannerlordPlugin plugin, string dir) { _plugin = plugin; _dir = dir; }

        /// <summary>
        /// Requests within one frame are merged into a single pending sound.
        /// </summary>
        public void Request(UiSound sound) => _pending = UiSounds.Merge(_pending, sound);

        /// <summary>Per-frame driver: fetches the clips once and plays any request the overlay made.</summary>
        public void Update(bool inMode, float volume, AudioMixerGroup musicGroup)
        {
            ReceiveLoads();
            UiSound? play = _pending;
            // The pending sound is cleared every frame, so a request made outside the mode is
            // dropped, not kept.
            _pending = null;

            if (!inMode) return;
            EnsureHost();
            // The loads start only once the mode is entered; loaded or failed sounds are not
            // queued again.
            foreach (UiSound sound in UiSounds.All) RequestLoad(sound);
            // The group is chosen once, on the first frame with a music group.
            if (!_groupChosen && musicGroup != null) ChooseGroup(musicGroup);

            // A NaN volume plays at full gain; anything else is clamped to 0..1.
            float gain = Mathf.Clamp01(float.IsNaN(volume) ? 1f : volume);
            if (play != null && gain > 0f && _clips.TryGetValue(play.Value, out AudioClip clip)) _source.PlayOneShot(clip, gain);
        }

        private void ChooseGroup(AudioMixerGroup musicGroup)
        {
            _groupChosen = true;
            AudioMixer mixer = musicGroup.audioMixer;
            AudioMixerGroup[] groups = mixer != null ? mixer.FindMatchingGroups(string.Empty) ?? new AudioMixerGroup[0] : new AudioMixerGroup[0];
            // Matching is by substring, case-blind, and never returns the music group itself.
            AudioMixerGroup Named(params string[] names) => groups.FirstOrDefault(
                g => g != null && g != musicGroup && names.Any(n => g.name.IndexOf(n, StringComparison.OrdinalIgnoreCase) >= 0));

            // Prefer the game's user-interface group; the effects group is next; the master group last.
            AudioMixerGroup chosen = Named("UI", "Menu", "Interface") ?? Named("SFX", "Effect", "Sound") ?? Named("Master");
            _source.outputAudioMixerGroup = chosen;
            _plugin.Log.LogInfo("[ui-sound] mixer groups: " + string.Join(", ", groups.Where(g => g != null).Select(g => g.name).ToArray()) +
                "; UI sounds play through '" + (chosen == null ? "none" : chosen.name) + "'.");
        }

        private void EnsureHost()
        {
            if (_host != null) return;
            _host = new GameObject("TabsBannerlord.UiSounds");
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.hideFlags = HideFlags.HideAndDontSave;
            _source = _host.AddComponent<AudioSource>();
            _source.playOnAwake = false;
            _source.spatialBlend = 0f;          // 2D: the reader hears it, wherever
            _source.priority = 8;
            _source.dopplerLevel = 0f;
            _source.bypassReverbZones = true;
            _source.ignoreListenerPause = true; // feedback must not go silent across a pause
        }

        private void RequestLoad(UiSound sound)
        {
            // A sound that has failed is never retried, and one in flight is not queued twice.
            if (_clips.ContainsKey(sound) || _failed.Contains(sound) || !_requested.Add(sound)) return;
            // A replacement file in the mod's sounds folder comes first; the plugin's own copy is the fallback.
            string path = ModRegistry.ModFile("sounds", UiSounds.FileName(sound)) ?? Path.Combine(_dir, UiSounds.FileName(sound));
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var loaded = new Loaded { Sound = sound };
                try { loaded.Audio = WavFile.Load(path); }
                catch (Exception ex) { loaded.Error = ex; }
                // The worker thread only enqueues; the clips are created on the main thread in
                // ReceiveLoads, where Unity objects may be made.
                lock (_done) _done.Enqueue(loaded);
            });
        }

        private void ReceiveLoads()
        {
            while (true)
            {
                Loaded loaded;
                lock (_done)
                {
                    if (_done.Count == 0) break;
                    loaded = _done.Dequeue();
                }
                // The request mark is cleared whatever the result, so the sound is then either
                // loaded or marked as failed.
                _requested.Remove(loaded.Sound);
                // A file with no frames counts as a failure.
                if (loaded.Error != null || loaded.Audio == null || loaded.Audio.Frames == 0)
                {
                    _failed.Add(loaded.Sound);
                    _plugin.Log.LogWarning("[ui-sound] " + UiSounds.FileName(loaded.Sound) + " could not be loaded: " + (loaded.Error?.Message ?? "empty file"));
                    continue;
                }
                var clip = AudioClip.Create("TabsBannerlord.ui." + loaded.Sound, loaded.Audio.Frames, loaded.Audio.Channels, loaded.Audio.SampleRate, false);
                clip.SetData(loaded.Audio.Samples, 0);
                clip.hideFlags = HideFlags.HideAndDontSave;
                _clips[loaded.Sound] = clip;
            }
        }

        public void Dispose()
        {
            // Dispose leaves the other sets alone, so a sound that has failed before is still
            // skipped later.
            foreach (AudioClip clip in _clips.Values) if (clip != null) UnityEngine.Object.Destroy(clip);
            _clips.Clear();
            if (_host != null) UnityEngine.Object.Destroy(_host);
            _host = null;
        }

        private sealed class Loaded { public UiSound Sound; public PcmAudio Audio; public Exception Error; }
    }
}
