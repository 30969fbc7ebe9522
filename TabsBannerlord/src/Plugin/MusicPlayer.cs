/*
 * Plays the mod's music cues on three AudioSources on a hidden, persistent GameObject: two looping
 * voices that take turns and one stinger voice. While a mode is open it also mutes the sources
 * found under TABS' MusicHandler. Update drives each frame in a fixed order: it takes in one
 * finished decode, requests loads and keeps TABS muted, lands any due hand-over, then switches cue
 * or rotates the campaign track, and finally moves every voice's level toward its target. WAV
 * files decode on thread-pool threads and come back through a locked queue, so each AudioClip is
 * built on the thread that calls Update. Once no mode is open and nothing sounds, TABS' music is
 * unmuted and the clips are destroyed; Dispose does the same and also destroys the host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using HarmonyLib;
using TabsBannerlord.Core.Audio;
using UnityEngine;
using UnityEngine.Audio;

namespace TabsBannerlord.Plugin
{
    // Plays TabsBannerlord's own music over TABS' music channel, muting TABS'
    // MusicHandler sources while it does so.
    internal sealed class MusicPlayer : IDisposable
    {
        const float LoopFadeSeconds = 2f;
        const float StingerDuckSeconds = 0.6f;
        const float SilenceFadeSeconds = 1.5f;
        const double StartDelaySeconds = 0.05; // let a scheduled start take effect

        /// <summary>
        /// The file list is copied once, and every file in it is requested on each frame that a
        /// mode is open.
        /// </summary>
        static readonly string[] AllFiles = MusicCues.AllFiles.ToArray();

        readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>();
        /// <summary>
        /// Holds files whose load is in flight, so each file is queued at most once until its
        /// result arrives.
        /// </summary>
        readonly HashSet<string> _requested = new HashSet<string>();
        /// <summary>
        /// Nothing ever clears this set, so a file that failed once is never requested again by
        /// this player.
        /// </summary>
        readonly HashSet<string> _failed = new HashSet<string>();
        /// <summary>
        /// Worker threads fill this queue and ReceiveLoads drains it; both lock on the queue
        /// itself.
        /// </summary>
        readonly Queue<Loaded> _done = new Queue<Loaded>();
        readonly BannerlordPlugin _plugin;
        readonly string _dir;
        readonly System.Random _rng = new System.Random();

        // Two loop voices, alternating, so a campaign track can hand straight
        // from one to the next.
        GameObject _host;
        Voice[] _loops;
        Voice _stinger;
        /// <summary>
        /// Index, 0 or 1, of the loop voice currently heard; it is flipped with 1 - _activeLoop.
        /// </summary>
        int _activeLoop;
        int _campaignTrack = -1;   // into MusicCues.CampaignTracks; -1 = unknown
        int _lastCampaignTrack = -1;
        /// <summary>
        /// A campaign track picked while its clip was still loading, kept so that the retry on the
        /// next frame plays the same track.
        /// </summary>
        int _pendingCampaignTrack = -1;
        const double HandOffLeadSeconds = 1.0;
        /// <summary>
        /// Set by RotateCampaign and cleared by CompleteHandOff or CancelHandOff; _handOffDsp is
        /// the audio-clock moment and _handOffTrack the incoming track.
        /// </summary>
        bool _handOffPending;
        double _handOffDsp;
        int _handOffTrack;

        /// <summary>
        /// Changes only once a cue actually takes, so while a clip is loading wanted still differs
        /// from _current and Switch is retried each frame.
        /// </summary>
        MusicCue _current;

        Type _tabsMusicType;
        bool _tabsMusicTypeLooked;
        Component _tabsMusic;
        AudioSource[] _tabsSources = new AudioSource[0];
        bool _tabsMuted;
        /// <summary>
        /// Limits the FindObjectOfType search to at most once a second of unscaled time.
        /// </summary>
        float _nextTabsScan;

        /// <summary>The AudioMixerGroup TABS' music plays through, or null until
        /// one has been seen.</summary>
        public AudioMixerGroup MusicGroup { get; private set; }

        public MusicPlayer(BannerlordPlugin plugin, string dir)
        {
            _plugin = plugin;
            _dir = dir;
        }

        /// <summary>Drive one frame. TABS' own music is muted only while a tabletop
        /// mode is open. Fades on unscaledDeltaTime, so game speed does not affect them.</summary>
        public void Update(MusicCue wanted, bool inMode, float volume)
        {
            // Only one finished load is taken per frame.
            ReceiveLoads();
            if (inMode)
            {
                EnsureHost();
                // RequestLoad ignores files that are loaded, failed or in flight, so repeating
                // this every frame starts each load only once.
                foreach (var file in AllFiles) RequestLoad(file);
                KeepTabsMusicMuted();
            }

            // Runs before Switch so that a hand-over whose moment has passed is recorded before
            // any new cue is considered.
            CompleteHandOff();

            if (wanted != _current)
            {
                Switch(wanted);
            }
            else if (_current == MusicCue.CampaignMap)
            {
                RotateCampaign();
            }

            // A NaN volume is treated as full and anything else is clamped to 0..1, e.g. 1.4
            // becomes 1.
            Fade(float.IsNaN(volume) ? 1f : Mathf.Clamp01(volume));

            // Cleanup waits until Audible is false, so a stinger that outlasts the mode finishes
            // first.
            if (!inMode && !Audible)
            {
                RestoreTabsMusic();
                ReleaseClips();
            }
        }

        /// <summary>True while anything is still sounding - a mode can close with
        /// its stinger still fading out, and that tail still wants TABS' map music
        /// to stay muted until it has gone.</summary>
        bool Audible
        {
            get
            {
                if (_host == null) return false;
                foreach (var v in Voices())
                {
                    // A voice counts only while its source plays and its level is above zero; Fade
                    // stops a voice that has faded to zero.
                    if (v.Source.isPlaying && v.Level > 0f) return true;
                }
                return false;
            }
        }

        /// <summary>
        /// This expects EnsureHost to have run, and every caller checks _host first.
        /// </summary>
        IEnumerable<Voice> Voices()
        {
            yield return _loops[0];
            yield return _loops[1];
            yield return _stinger;
        }

        void Switch(MusicCue wanted)
        {
            // Done first, so a pending hand-over never leaves two campaign tracks live.
            CancelHandOff();

            string file = null;
            if (wanted == MusicCue.CampaignMap)
            {
                // Keep an earlier pick unless it turned out not to be loadable;
                // then choose again from what is.
                if (_pendingCampaignTrack < 0 || _failed.Contains(MusicCues.CampaignTracks[_pendingCampaignTrack]))
                {
                    // Tracks that have failed are marked unavailable; a negative result leaves
                    // file null, and the player then falls silent.
                    _pendingCampaignTrack = MusicCues.NextCampaignTrack(
                        _lastCampaignTrack, MusicCues.CampaignTracks.Select(f => !_failed.Contains(f)).ToList(), _rng);
                }
                if (_pendingCampaignTrack >= 0) file = MusicCues.CampaignTracks[_pendingCampaignTrack];
            }
            else if (wanted != MusicCue.None && !_failed.Contains(MusicCues.FileName(wanted)))
            {
                file = MusicCues.FileName(wanted);
            }

            AudioClip clip;
            // A null file means None, a failed cue or no usable campaign track: every voice fades
            // out over 1.5 s and the cue is still accepted as current.
            if (file == null)
            {
                _current = wanted;
                if (_host != null) foreach (var v in Voices()) FadeTo(v, 0f, SilenceFadeSeconds);
                return;
            }
            if (!_clips.TryGetValue(file, out clip))
            {
                // _current stays unchanged, so Update calls Switch again on each frame until the
                // clip lands.
                RequestLoad(file);      // started playing when it lands
                return;
            }

            EnsureHost();
            _current = wanted;

            if (MusicCues.Loops(wanted))
            {
                // Crossfade between the two loop voices.
                var from = _loops[_activeLoop];
                _activeLoop = 1 - _activeLoop;
                var to = _loops[_activeLoop];

                // The incoming loop starts at level 0 and rises to 1 over 2 s while the outgoing
                // loop and the stinger fall to 0 over the same time.
                Start(to, clip, true, 0f, AudioSettings.dspTime + StartDelaySeconds);
                FadeTo(to, 1f, LoopFadeSeconds);
                FadeTo(from, 0f, LoopFadeSeconds);
                FadeTo(_stinger, 0f, LoopFadeSeconds);

                if (wanted == MusicCue.CampaignMap)
                {
                    // Recording the track lets RotateCampaign follow on from it and keeps the next
                    // pick from repeating it.
                    _lastCampaignTrack = _campaignTrack = _pendingCampaignTrack;
                    _pendingCampaignTrack = -1;
                }
                else _campaignTrack = -1;
            }
            else
            {
                _campaignTrack = -1;
                // A stinger ducks the loops rather than cross-fading with them.
                foreach (var other in _loops) FadeTo(other, 0f, StingerDuckSeconds);
                // The stinger plays once and starts at full level at once; only the loops take the
                // 0.6 s ramp.
                Start(_stinger, clip, false, 1f, AudioSettings.dspTime + StartDelaySeconds);
                FadeTo(_stinger, 1f, StingerDuckSeconds);
            }
        }

        /// <summary>Commit to the next campaign track shortly before this one runs
        /// out, so the hand-over is scheduled on the audio clock in advance rather
        /// than reacted to.</summary>
        void RotateCampaign()
        {
            // Rotation runs only while a known campaign track is playing and no hand-over is
            // already committed.
            if (_handOffPending || _campaignTrack < 0 || _host == null) return;

            var from = _loops[_activeLoop];
            var clip = from.Source.clip;
            // The frequency check guards the division that turns the clip's samples into seconds.
            if (clip == null || clip.frequency <= 0) return;

            double dsp = AudioSettings.dspTime;
            // Before a scheduled start has arrived there is no elapsed time to measure yet.
            if (dsp < from.StartDsp) return;

            // MusicCues turns the clip length, the time elapsed and the 1 s lead into an offset
            // from this voice's start; for example, 5,292,000 samples at 44,100 Hz is a 120 s
            // clip.
            double when = from.StartDsp + MusicCues.HandOffTime(
                clip.samples / (double)clip.frequency, dsp - from.StartDsp, HandOffLeadSeconds);
            // The hand-over is committed only within 2 s of its moment; until then the check
            // repeats on each frame.
            if (when - dsp > 2.0)
            {
                return;
            }

            // Only tracks already loaded are candidates; getting none, or the same track, leaves
            // the current track looping.
            var ready = MusicCues.CampaignTracks.Select(f => _clips.ContainsKey(f)).ToList();
            int next = MusicCues.NextCampaignTrack(_campaignTrack, ready, _rng);
            if (next < 0 || next == _campaignTrack) return;

            var to = _loops[1 - _activeLoop];
            // The incoming track starts at full level, so it is heard at full volume from the
            // moment it begins.
            Start(to, _clips[MusicCues.CampaignTracks[next]], true, 1f, when);
            FadeTo(to, 1f, LoopFadeSeconds);

            // The outgoing track ends exactly where the new one begins.
            from.Source.SetScheduledEndTime(when);

            // _activeLoop is not flipped here; CompleteHandOff flips it once the audio clock
            // reaches the moment.
            _handOffPending = true;
            _handOffDsp = when;
            _handOffTrack = next;
        }

        /// <summary>Called every frame. Switches over once the committed moment
        /// has arrived.</summary>
        void CompleteHandOff()
        {
            if (!_handOffPending || AudioSettings.dspTime < _handOffDsp) return;

            var spent = _loops[_activeLoop];
            // The spent voice's source was already ended by its scheduled end time; with both
            // level and target at 0, Fade then stops it and drops its clip.
            spent.Level = spent.Target = 0f;

            _activeLoop = 1 - _activeLoop;
            _campaignTrack = _lastCampaignTrack = _handOffTrack;
            _handOffPending = false;
        }

        /// <summary>A new cue intervened: drop a hand-over that has not landed yet
        /// rather than leave both tracks live.</summary>
        void CancelHandOff()
        {
            // If the moment has already passed, the hand-over is completed here and there is
            // nothing to undo.
            CompleteHandOff();
            if (!_handOffPending) return;

            var to = _loops[1 - _activeLoop];
            to.Source.Stop();
            to.Source.clip = null;
            to.Level = to.Target = 0f;
            // Lift the outgoing track's scheduled end so it keeps playing.
            _loops[_activeLoop].Source.SetScheduledEndTime(AudioSettings.dspTime + 1000000.0);
            _handOffPending = false;
        }

        static void Start(Voice v, AudioClip clip, bool loop, float level, double dsp)
        {
            // Stopping and rewinding to sample 0 lets a reused voice start from the beginning of
            // its new clip.
            v.Source.Stop();
            v.Source.clip = clip;
            v.Source.loop = loop;
            v.Source.timeSamples = 0;
            v.Level = level;
            // The source stays silent until Fade applies Level times the master volume.
            v.Source.volume = 0f;
            // RotateCampaign measures elapsed time from this recorded start.
            v.StartDsp = dsp;
            // Placed on the audio clock rather than at the next frame, so a slow
            // frame cannot move the start.
            v.Source.PlayScheduled(dsp);
        }

        static void FadeTo(Voice v, float target, float seconds)
        {
            v.Target = target;
            // The rate covers the full 0..1 range in the given time, e.g. 2 s gives 0.5 a second,
            // so a fade that starts partway finishes sooner; the 0.01 floor avoids dividing by
            // zero.
            v.Rate = 1f / Mathf.Max(0.01f, seconds);
        }

        void Fade(float volume)
        {
            if (_host == null) return;
            float step = Time.unscaledDeltaTime;
            foreach (var v in Voices())
            {
                // MoveTowards never overshoots the target.
                v.Level = Mathf.MoveTowards(v.Level, v.Target, v.Rate * step);
                // A voice that is silent and heading for silence is stopped and its clip released,
                // which Audible then sees.
                if (v.Level <= 0f && v.Target <= 0f && v.Source.clip != null)
                {
                    v.Source.Stop();
                    v.Source.clip = null;
                }
                v.Source.volume = v.Level * volume;
            }
        }

        void EnsureHost()
        {
            if (_host != null) return;
            _host = new GameObject("TabsBannerlord.Music");
            // DontDestroyOnLoad keeps the voices alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(_host);
            _host.hideFlags = HideFlags.HideAndDontSave;

            Voice Make()
            {
                var s = _host.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;          // not positional
                s.priority = 0;               // highest priority
                s.dopplerLevel = 0f;
                s.bypassReverbZones = true;
                s.volume = 0f;
                return new Voice { Source = s };
            }
            _loops = new[] { Make(), Make() };
            _stinger = Make();
        }

        void RequestLoad(string file)
        {
            // The Add comes last, so a file is marked as requested only when no other check turned
            // it away.
            if (string.IsNullOrEmpty(file) || _clips.ContainsKey(file) ||
                _failed.Contains(file) || !_requested.Add(file)) return;

            // A music file registered by a mod is used when there is one; otherwise the file is
            // taken from the player's own folder.
            string path = ModRegistry.ModFile("music", file) ?? System.IO.Path.Combine(_dir, file);
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var done = new Loaded { File = file };
                // Exceptions are carried back in the result and logged on the Update thread.
                try { done.Audio = WavFile.Load(path); }
                catch (Exception e) { done.Error = e; }
                lock (_done) _done.Enqueue(done);
            });
        }

        void ReceiveLoads()
        {
            Loaded done;
            lock (_done)
            {
                if (_done.Count == 0) return;
                done = _done.Dequeue();
            }
            _requested.Remove(done.File);
            // A decode with no frames counts as a failure and is logged as an empty file.
            if (done.Error != null || done.Audio == null || done.Audio.Frames == 0)
            {
                _failed.Add(done.File);
                _plugin.Log.LogWarning("[music] " + done.File + " could not be loaded: " + (done.Error?.Message ?? "empty file"));
                return;
            }
            var audio = done.Audio;
            var clip = AudioClip.Create("TabsBannerlord." + System.IO.Path.GetFileNameWithoutExtension(done.File),
                audio.Frames, audio.Channels, audio.SampleRate, false);
            clip.SetData(audio.Samples, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            _clips[done.File] = clip;
            _plugin.Log.LogInfo(string.Format("[music] loaded {0} ({1:0.0} s).", done.File, audio.Seconds));
        }

        /// <summary>Destroys the decoded copies. Everything sounding with them
        /// stops, and the next play decodes them again.</summary>
        void ReleaseClips()
        {
            if (_clips.Count == 0) return;
            if (_host != null) foreach (var v in Voices()) { v.Source.Stop(); v.Source.clip = null; v.Level = v.Target = 0f; }
            foreach (var clip in _clips.Values) if (clip != null) UnityEngine.Object.Destroy(clip);
            _clips.Clear();
            // _lastCampaignTrack and _failed are not reset here.
            _campaignTrack = _pendingCampaignTrack = -1;
            _handOffPending = false;
        }

        void KeepTabsMusicMuted()
        {
            // The handler is searched for only while none has been found, at most once a second.
            if (_tabsMusic == null && Time.unscaledTime >= _nextTabsScan)
            {
                _nextTabsScan = Time.unscaledTime + 1f;
                if (!_tabsMusicTypeLooked)
                {
                    _tabsMusicTypeLooked = true;
                    // The type is looked up by name only once; if it is missing, the warning is
                    // logged once.
                    _tabsMusicType = AccessTools.TypeByName("MusicHandler");
                    if (_tabsMusicType == null) _plugin.Log.LogWarning("[music] TABS MusicHandler not found; its music cannot be muted.");
                }
                if (_tabsMusicType != null)
                {
                    _tabsMusic = UnityEngine.Object.FindObjectOfType(_tabsMusicType) as Component;
                    _tabsSources = _tabsMusic == null
                        ? new AudioSource[0]
                        : _tabsMusic.GetComponentsInChildren<AudioSource>(true);
                    foreach (var s in _tabsSources)
                    {
                        // The first source that has a mixer group sets MusicGroup, along with its
                        // pause behaviour, on the existing voices.
                        if (s == null || s.outputAudioMixerGroup == null) continue;
                        MusicGroup = s.outputAudioMixerGroup;
                        if (_host != null)
                        {
                            foreach (var v in Voices())
                            {
                                v.Source.outputAudioMixerGroup = s.outputAudioMixerGroup;
                                v.Source.ignoreListenerPause = s.ignoreListenerPause;
                            }
                        }
                        break;
                    }
                    if (_tabsMusic != null)
                    {
                        _plugin.Log.LogInfo(string.Format(
                            "[music] muted TABS music ({0} sources); mod music plays through mixer group '{1}'.",
                            _tabsSources.Length, MusicGroup == null ? "none" : MusicGroup.name));
                    }
                }
            }
            // Muting is reapplied on every frame a mode is open, so a source unmuted elsewhere is
            // muted again.
            foreach (var s in _tabsSources)
            {
                if (s != null && !s.mute) s.mute = true;
            }
            // _tabsMuted stays false while no TABS sources were found, and RestoreTabsMusic then
            // does nothing.
            _tabsMuted = _tabsSources.Length > 0;
        }

        void RestoreTabsMusic()
        {
            if (!_tabsMuted) return;
            foreach (var s in _tabsSources) if (s != null) s.mute = false;
            _tabsMuted = false;
            // Clearing the handler makes the next open mode search for it again.
            _tabsMusic = null;
            _tabsSources = new AudioSource[0];
        }

        public void Dispose()
        {
            RestoreTabsMusic();
            ReleaseClips();
            // Clips are released before the host is destroyed, so the voices stop first.
            if (_host != null) UnityEngine.Object.Destroy(_host);
            _host = null;
        }

        /// <summary>
        /// Level is the fade position in 0..1; the source's volume is Level times the master
        /// volume.
        /// </summary>
        sealed class Voice
        {
            public AudioSource Source;
            public float Level;       // what is actually playing
            public float Target;      // where it is heading
            public float Rate;        // units per second
            public double StartDsp;   // the audio clock at which it began
        }

        /// <summary>
        /// A worker thread fills in either Audio or Error, and the Update thread reads it after
        /// taking it from the queue.
        /// </summary>
        sealed class Loaded
        {
            public string File;
            public PcmAudio Audio;
            public Exception Error;
        }
    }
}
