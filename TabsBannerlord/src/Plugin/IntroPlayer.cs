/*
 * Plays an opening cut scene built around a loaded campaign's player hero and a nearby town or
 * castle, either live with sound and an Esc skip, or frame by frame to JPEG files when a request
 * file asks for a recording. Construction turns campaign state into stage options and obtains the
 * stage's build enumerator; Update then steps a phase machine from Loading through Settling and
 * Playing to Done. During play Show evaluates the stage and fires sounds, PostRender draws the
 * overlay after the stage camera, and OnGUI draws subtitles and the title card. Finish writes the
 * recording report, Dispose puts cameras, canvases and lighting back, and the done callback runs
 * last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using TabsBannerlord.Core.Audio;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.Persistence;
using TabsBannerlord.Core.State;
using TabsBannerlord.Intro;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace TabsBannerlord.Plugin;

/// <summary>
/// Owns the stage, cast, overlay, audio host, clips and textures it creates, and releases them in
/// Dispose. The host must call Update and OnGUI every frame and drop the instance once Finished is
/// true.
/// </summary>
internal sealed class IntroPlayer : IDisposable
{
    // The request file, the output directory and the quit file are shared with the scripts that
    // drive the recording.
    public static string RequestPath => Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-intro.request");
    /// <summary>
    /// Holds the "frames" folder written by Capture and the done.txt report written by Finish.
    /// </summary>
    public static string OutputDir => Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-intro");

    /// <summary>
    /// Static, so the once-a-second throttle in Poll holds across all calls no matter which
    /// instance, if any, exists.
    /// </summary>
    private static float _nextCheck;

    private readonly BannerlordPlugin _plugin;
    private readonly Action _onDone;
    /// <summary>
    /// Built with a null first argument; its Root starts inactive and is switched on only after the
    /// build enumerator runs out.
    /// </summary>
    private readonly IntroStage _stage = new IntroStage();
    /// <summary>
    /// Each MoveNext runs one step of the stage build; the yielded strings are not read here, only
    /// whether more steps remain.
    /// </summary>
    private IEnumerator<string> _build;
    /// <summary>
    /// Starts at Loading, the enum's default value.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Counts frames since the root was switched on; it also caps how long a live run waits for
    /// sounds.
    /// </summary>
    private int _settleFrames;

    /// <summary>
    /// Scene time in seconds. Live play advances it by frame delta; recording derives it from
    /// _frame / _fps so every picture lands on an exact frame boundary.
    /// </summary>
    private float _time;
    /// <summary>
    /// Result of the last Evaluate; PostRender and OnGUI read it, so it is only meaningful once
    /// Begin has called Show.
    /// </summary>
    private IntroLook _look;
    private IntroOverlay _overlay;
    /// <summary>
    /// Supplies bodies to the stage through options.MakeBody; its Log lines go into the report.
    /// </summary>
    private IntroCast _cast;

    private readonly string _heroName;
    private readonly string _townName;
    /// <summary>
    /// Guards RestoreEnvironment, so a Dispose that comes before Begin leaves RenderSettings
    /// untouched.
    /// </summary>
    private bool _environmentSaved;
    private AmbientMode _ambientMode;
    private Color _ambientLight;
    private Color _fogColor;
    private SphericalHarmonicsL2 _ambientProbe;
    private bool _fog;
    private FogMode _fogMode;
    private float _fogDensity;

    // Recording.
    private readonly bool _record;
    /// <summary>
    /// The initializer is overwritten by the constructor, which clamps the requested rate to
    /// 5..120.
    /// </summary>
    private readonly float _fps = 30f;
    /// <summary>
    /// Start of the recorded range, in scene seconds, clamped to 0..128; 128 is also where live
    /// play ends.
    /// </summary>
    private readonly float _from;
    /// <summary>
    /// End of the recorded range; Capture keeps going through frame round(_to * _fps) inclusive.
    /// </summary>
    private readonly float _to;
    private readonly bool _quit;
    /// <summary>
    /// Index of the next frame Capture will take; after Finish it is one past the last frame taken.
    /// </summary>
    private int _frame;
    private string _frameDir;
    /// <summary>
    /// Incremented on the main thread before each write is queued and decremented in the worker's
    /// finally, so it reaches zero only once every queued frame has been written or has failed.
    /// </summary>
    private int _pendingWrites;
    /// <summary>
    /// Reused from frame to frame and rebuilt only when the screen size changes.
    /// </summary>
    private Texture2D _shot;
    /// <summary>
    /// Collects build notes, cast notes, sound errors and frame errors; logged after the build and,
    /// when recording, written to done.txt.
    /// </summary>
    private readonly StringBuilder _report = new StringBuilder();
    /// <summary>
    /// Times the build first, then is reset when play begins.
    /// </summary>
    private readonly Stopwatch _clock = new Stopwatch();

    // Audio.
    private GameObject _audioHost;
    /// <summary>
    /// Keys are music file names, effect names and "voice:" plus line file; the prefix keeps a
    /// narration file from clashing with a music file of the same name.
    /// </summary>
    private readonly Dictionary<string, AudioClip> _clips = new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Hand-off from the decoding worker to the main thread; every access goes through
    /// lock(_loaded).
    /// </summary>
    private readonly Dictionary<string, PcmAudio> _loaded = new Dictionary<string, PcmAudio>(StringComparer.OrdinalIgnoreCase);
    private readonly List<AudioSource> _music = new List<AudioSource>();
    /// <summary>
    /// Base volume of each music source before ducking, so the duck factor can be reapplied each
    /// frame without compounding.
    /// </summary>
    private readonly Dictionary<AudioSource, float> _musicVolume = new Dictionary<AudioSource, float>();
    /// <summary>
    /// One source for all narration; starting a new line replaces whatever line was still playing.
    /// </summary>
    private AudioSource _narration;
    /// <summary>
    /// Pool for cue effects; an idle source is reused before a new one is added.
    /// </summary>
    private readonly List<AudioSource> _voices = new List<AudioSource>();
    /// <summary>
    /// Music volume multiplier, moving between 1 and 0.55 while narration plays.
    /// </summary>
    private float _duck = 1f;
    /// <summary>
    /// Set by the worker after its last file; volatile so the main thread sees the write.
    /// </summary>
    private volatile bool _soundsLoaded;

    // Text and titles.
    private GUIStyle _subtitle, _subtitleShadow, _small, _titleLine;

    // The display typeface the title card is lettered in, when it is there.
    private DisplayFace _gothic;

    // One black pixel, stretched into the panel behind the title card.
    private Texture2D _black;

    /// <summary>
    /// Only cameras this player switched off, so a camera that was already off stays off on
    /// restore.
    /// </summary>
    private readonly List<UnityEngine.Camera> _disabledCameras = new List<UnityEngine.Camera>();
    /// <summary>
    /// Only enabled root screen-space canvases that this player hid.
    /// </summary>
    private readonly List<Canvas> _hiddenCanvases = new List<Canvas>();
    /// <summary>
    /// Textures destroyed in Dispose: the black pixel and whatever DisplayFace.Load adds.
    /// </summary>
    private readonly List<Texture2D> _owned = new List<Texture2D>();

    private enum Phase { Loading, Settling, Playing, Done }

    /// <summary>
    /// Clamps the timing arguments, picks the setting, and obtains the build enumerator. Sounds are
    /// decoded only for live play, since recording never plays them.
    /// </summary>
    private IntroPlayer(BannerlordPlugin plugin, Campaign campaign, Hero hero, Action onDone, bool record, float fps, float from, float to, bool quit)
    {
        _plugin = plugin;
        _onDone = onDone;
        _record = record;
        _fps = Mathf.Clamp(fps, 5f, 120f);
        _from = Mathf.Clamp(from, 0f, 128f);
        // A non-positive end means the whole scene: to = 0 gives 128. An end before the start is
        // raised to it: from 10, to 5 gives to = 10, one frame's range.
        _to = to <= 0f ? 128f : Mathf.Clamp(to, _from, 128f);
        _quit = quit;
        // A recording starts at its range; Begin snaps this again to the nearest frame boundary.
        _time = record ? _from : 0f;
        _heroName = hero?.Name ?? "";
        IntroOptions options = Options(campaign, hero, out _townName);
        _cast = new IntroCast(campaign, hero, plugin.Content);
        // The body factory is set on the options before they are handed to Build.
        options.MakeBody = _cast.Make;
        _build = _stage.Build(null, options).GetEnumerator();
        if (!record)
        {
            LoadSounds();
        }
    }

    // ────────────────────────── Start ──────────────────────────

    public static IntroPlayer Play(BannerlordPlugin plugin, Campaign campaign, Action onDone = null)
    {
        Hero hero = campaign?.State.PlayerHero;
        if (hero == null || !TabsAdapter.DatabaseReady)
        {
            return null;
        }
        try
        {
            return new IntroPlayer(plugin, campaign, hero, onDone, false, 30f, 0f, 0f, false);
        }
        catch (Exception ex)
        {
            plugin.Log.LogWarning($"[intro] the opening cut scene could not start: {ex}");
            return null;
        }
    }

    // ────────────────────────── Ingredients ──────────────────────────

    private static IntroOptions Options(Campaign campaign, Hero hero, out string town)
    {
        CampaignState st = campaign.State;
        Party party = st.PlayerParty;
        Vec2 at = party?.Position ?? new Vec2(0, 0);
        // The town or castle the camp is in; failing that the nearest one, so the battle is not in
        // the middle of an empty horizon.
        Settlement near = st.Settlements
                .Where(s => s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                .OrderBy(s => (s.Position.X - at.X) * (s.Position.X - at.X) + (s.Position.Y - at.Y) * (s.Position.Y - at.Y))
                .FirstOrDefault();
        // A party that is inside a town or castle overrides the nearest-one choice.
        if (party != null && !string.IsNullOrEmpty(party.CurrentSettlementId))
        {
            Settlement current = st.Settlements.Get(party.CurrentSettlementId);
            if (current != null && (current.Type == SettlementType.Town || current.Type == SettlementType.Castle))
            {
                near = current;
            }
        }
        town = near?.Name ?? "";
        // Culture falls back from settlement to hero to empty; an empty culture yields a stone
        // castle without snow.
        string culture = near?.CultureId ?? hero?.CultureId ?? "";
        IntroOptions options = new IntroOptions
        {
            World = campaign.World,
            StartPoint = new Vector2((float)at.X, (float)at.Y),
            Style = culture == "viking" || culture == "tribal" ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle,
            Snow = culture == "viking",
            Castle = near is { Type: SettlementType.Castle },
            TownSeed = near == null ? 7 : StableSeed(near.Id),
            // The plugin scene, and below the depth of anything it holds, so that it is neither in
            // the picture nor switching the camera off while it is being drawn.
            Offset = new Vector3(0f, -9000f, 0f),
            Layer = 31,
        };
        if (near != null)
        {
            Clan owner = st.Clans.Get(near.OwnerClanId);
            // An owner with an unparsable colour leaves TownBanner at its default.
            if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out Color banner))
            {
                options.TownBanner = banner;
            }
        }
        Clan mine = st.PlayerClan;
        if (mine != null && ColorUtility.TryParseHtmlString(mine.Color, out Color mark))
        {
            options.PlayerColor = mark;
        }
        // Each kingdom that is not eliminated gets one seat, the first town or castle in the
        // settlements' order whose owner clan belongs to it; a kingdom without such a seat, or
        // with an unparsable colour, is left out.
        foreach (Kingdom kingdom in st.Kingdoms.Where(k => !k.IsEliminated))
        {
            Settlement seat = st.Settlements.FirstOrDefault(s =>
                (s.Type == SettlementType.Town || s.Type == SettlementType.Castle)
                && st.Clans.Get(s.OwnerClanId)?.KingdomId == kingdom.Id);
            if (seat != null && ColorUtility.TryParseHtmlString(kingdom.Color, out Color color))
            {
                options.Kingdoms.Add(new IntroKingdom { Color = color, Seat = new Vector2((float)seat.Position.X, (float)seat.Position.Y) });
            }
        }
        // The difference is signed and maxColorComponent takes the largest of red, green and blue,
        // so a kingdom counts only if some channel is brighter than the player's by over 0.25.
        // Player (0.2, 0.2, 0.8) against kingdom (0.7, 0.1, 0.1) gives (0.5, -0.1, -0.7), so that
        // kingdom becomes the enemy.
        IntroKingdom enemy = options.Kingdoms.FirstOrDefault(k => (k.Color - options.PlayerColor).maxColorComponent > 0.25f);
        if (enemy != null)
        {
            options.EnemyColor = enemy.Color;
        }
        return options;
    }

    /// <summary>
    /// Polynomial hash with multiplier 31 over the characters, which gives the same value for the
    /// same id on every run. For "ab": 17 × 31 + 97 = 624, then 624 × 31 + 98 = 19442.
    /// </summary>
    private static int StableSeed(string id)
    {
        int hash = 17;
        string text = id ?? "";
        for (int i = 0; i < text.Length; i++)
        {
            hash = hash * 31 + text[i];
        }
        // Overflow wraps in the default unchecked arithmetic; masking clears the sign bit so the
        // seed is never negative.
        return hash & int.MaxValue;
    }

    // ────────────────────────── Lifecycle ──────────────────────────

    public static IntroPlayer Poll(BannerlordPlugin plugin)
    {
        // Runs on every call, before the throttle, so a quit file is noticed even while a player
        // is active.
        QuitIfAsked();
        if (Time.unscaledTime < _nextCheck)
        {
            return null;
        }
        _nextCheck = Time.unscaledTime + 1f;
        if (!TabsAdapter.DatabaseReady || plugin.ActiveBattle != null || plugin.Content == null
            || !File.Exists(RequestPath))
        {
            return null;
        }
        // Wait for the main menu; starting earlier would start the intro twice, once under the
        // loading screen and once again on the menu.
        if (!TABSSceneManager.IsInMainMenuScene() || Time.unscaledTime < 8f)
        {
            return null;
        }
        Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // One key=value per line; blank lines and lines starting with # are skipped, a line
            // without '=' or beginning with it is ignored, and a repeated key keeps its last
            // value.
            foreach (string raw in File.ReadAllLines(RequestPath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int equals = line.IndexOf('=');
                if (equals > 0)
                {
                    args[line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
            // Deleted once read so the next poll does not start the same recording again; if
            // reading or deleting throws, nothing starts.
            File.Delete(RequestPath);
        }
        catch (Exception ex)
        {
            plugin.Log.LogWarning($"[intro] request unreadable: {ex.Message}");
            return null;
        }
        // Invariant culture, so "0.5" parses the same whatever the machine's locale; a missing or
        // unparsable value gives the fallback.
        Func<string, float, float> number = (key, fallback)
            => args.TryGetValue(key, out string raw) && float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
        string slot;
        // No save key, or the value "newest", means the first readable slot in the order List
        // returns.
        if (!args.TryGetValue("save", out slot) || slot == "newest")
        {
            slot = plugin.Saves.List().Where(s => s.Readable).Select(s => s.Slot).FirstOrDefault();
        }
        if (string.IsNullOrEmpty(slot))
        {
            plugin.Log.LogWarning("[intro] no save to take a hero from.");
            return null;
        }
        LoadResult result = plugin.Saves.Load(slot, plugin.Content);
        if (!result.Success)
        {
            plugin.Log.LogWarning($"[intro] save '{slot}' could not be read: {result.Error}");
            return null;
        }
        Campaign campaign = new Campaign(plugin.Content, result.State);
        Hero hero = campaign.State.PlayerHero;
        if (hero == null)
        {
            plugin.Log.LogWarning($"[intro] save '{slot}' has no player hero.");
            return null;
        }
        if (!plugin.ModeEntered)
        {
            plugin.EnterMode();
        }
        // Any positive number turns quitting on.
        bool quit = number("quit", 0f) > 0f;
        plugin.Log.LogInfo($"[intro] recording the opening cut scene with {hero.Name} from save '{slot}'.");
        IntroPlayer player = new IntroPlayer(plugin, campaign, hero, () =>
        {
            // Closing the window is what the makefile's record target is waiting for when it
            // encodes the frames; without it the recording would end with a black screen hanging.
            if (quit)
            {
                Application.Quit();
            }
        }, record: true,
            fps: number("fps", 30f), from: number("from", 0f), to: number("to", 0f), quit: quit);
        // The first report line; the rest follows as the build and recording proceed.
        player._report.AppendLine($"save {slot}, hero {hero.Name} ({hero.UnitId}), town {player._townName}");
        return player;
    }

    // The record target of the makefile waits for the window to go away before it encodes the
    // frames; closing through an end-of-script would leave it waiting until it timed out.
    private static void QuitIfAsked()
    {
        string quitPath = Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-intro.quit");
        if (Time.frameCount % 60 != 0 || !File.Exists(quitPath))
        {
            return;
        }
        try { File.Delete(quitPath); } catch { }
        Application.Quit();
    }

    public bool Finished => _phase == Phase.Done;
    public bool Recording => _record;

    /// <summary>
    /// Any exception from a phase is logged and ends the cut scene through Finish, which puts
    /// cameras, canvases and lighting back.
    /// </summary>
    public void Update()
    {
        if (_record)
        {
            QuitIfAsked();
        }
        try
        {
            switch (_phase)
            {
                case Phase.Loading:
                    UpdateLoading();
                    break;
                case Phase.Settling:
                    UpdateSettling();
                    break;
                case Phase.Playing:
                    UpdatePlaying();
                    break;
            }
        }
        catch (Exception ex)
        {
            _plugin.Log.LogError($"[intro] the cut scene stopped: {ex}");
            Finish();
        }
    }

    // The castles have many hundreds of props; building them runs for a few frames, but a few
    // hundred milliseconds are being spent on the main thread either way.
    private void UpdateLoading()
    {
        if (!_clock.IsRunning)
        {
            _clock.Start();
        }
        ReceiveSounds();
        Stopwatch frame = Stopwatch.StartNew();
        while (frame.ElapsedMilliseconds < 25)
        {
            if (!_build.MoveNext())
            {
                _report.AppendLine($"built in {_clock.ElapsedMilliseconds} ms{(_stage.Error.Length > 0 ? "; problems: " + _stage.Error : "")}");
                foreach (string note in _stage.Missing.Concat(_cast.Log))
                {
                    _report.AppendLine("cast: " + note);
                }
                foreach (string note in _stage.Notes)
                {
                    _report.AppendLine(note);
                }
                _plugin.Log.LogInfo("[intro] " + _report.ToString().Replace(Environment.NewLine, " | "));
                // Activating the root is what runs the components' Awake, which UpdateSettling
                // then depends on.
                _stage.Root.SetActive(true);
                _phase = Phase.Settling;
                _settleFrames = 0;
                return;
            }
        }
    }

    // Until the root is switched on the components' Awake has not run, and switching a component
    // off before Awake would still let Awake play it on the next activation.
    private void UpdateSettling()
    {
        if (++_settleFrames < 3)
        {
            return;
        }
        foreach (MonoBehaviour behaviour in _stage.Root.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour != null && behaviour.GetType().Name != "GooglyEye")
            {
                behaviour.enabled = false;
            }
        }
        // Waiting for the last of the clips to be ready is enough but must not be allowed to mean
        // a minute of a black screen on a slow machine.
        if (!_record && !_soundsLoaded && _settleFrames < 600)
        {
            ReceiveSounds();
            return;
        }
        ReceiveSounds();
        Begin();
    }

    /// <summary>
    /// Prepares drawing, hides everything else on screen, saves lighting and hooks PostRender, then
    /// enters Playing and shows the first frame. SaveEnvironment must run before Show, whose
    /// ApplyRenderSettings overwrites RenderSettings.
    /// </summary>
    private void Begin()
    {
        _overlay = new IntroOverlay();
        _black = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        _black.SetPixel(0, 0, Color.black);
        _black.Apply();
        _owned.Add(_black);
        try
        {
            // A load failure leaves _gothic null, and OnGUI then letters the title with the serif
            // GUI style.
            _gothic = DisplayFace.Load(Path.Combine(_plugin.PluginDir, "ui"), "display-gothic", _owned, out _);
        }
        catch { _gothic = null; }
        // Only the camera filming the scene; every other one keeps drawing its own frame over the
        // finished picture.
        foreach (UnityEngine.Camera other in UnityEngine.Camera.allCameras)
        {
            if (other != null && other != _stage.Camera && other.enabled)
            {
                other.enabled = false;
                _disabledCameras.Add(other);
            }
        }
        // Though the cut scene is on the screen the map and everything else the game has laid out
        // (the clans panel, the message log, the scene name card) is still on it.
        foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
        {
            if (canvas != null && canvas.enabled && canvas.isRootCanvas && canvas.renderMode != RenderMode.WorldSpace)
            {
                canvas.enabled = false;
                _hiddenCanvases.Add(canvas);
            }
        }
        SaveEnvironment();
        _stage.IsolateLights(true);
        _stage.Camera.enabled = true;
        // The stage camera draws straight to the screen, which is what Capture's ReadPixels reads.
        _stage.Camera.targetTexture = null;
        UnityEngine.Camera.onPostRender += PostRender;
        if (_record)
        {
            _frameDir = Path.Combine(OutputDir, "frames");
            Directory.CreateDirectory(_frameDir);
            // Old frames are cleared so a shorter recording does not leave a longer one's tail in
            // the folder.
            foreach (string stale in Directory.GetFiles(_frameDir, "*.jpg"))
            {
                try { File.Delete(stale); } catch { }
            }
            // Fixes Time.deltaTime at 1 / fps whatever the real speed, so anything driven by Unity
            // time advances at the recording rate.
            Time.captureFramerate = Mathf.RoundToInt(_fps);
            // Snaps the start to a frame: from 2 s at 30 fps gives frame 60 and time 2.0.
            _frame = Mathf.RoundToInt(_from * _fps);
            _time = _frame / _fps;
        }
        _phase = Phase.Playing;
        if (_record)
        {
            // Runs on the plugin's MonoBehaviour.
            _plugin.StartCoroutine(Capture());
        }
        _clock.Reset();
        _clock.Start();
        Show(_time);
    }

    /// <summary>
    /// Live play ends on Esc or at 128 seconds and otherwise advances time. In recording only
    /// Capture advances time, and the player finishes once the last frame is taken and no writes
    /// are pending; with to = 4 at 30 fps the last frame is 120, so this waits for _frame = 121.
    /// </summary>
    private void UpdatePlaying()
    {
        if (!_record && (Input.GetKeyDown(KeyCode.Escape) || _time >= 128f))
        {
            Finish();
            return;
        }
        if (_record)
        {
            // The last frames are still being written on the background threads when the last
            // picture goes up; closing the window before they are all done would take them with it.
            if (_frame > Mathf.RoundToInt(_to * _fps))
            {
                if (_pendingWrites == 0)
                {
                    Finish();
                }
                return;
            }
        }
        else
        {
            // The step is capped at 0.1 s, so a long hitch skips at most that much of the scene.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
        }
        Show(_time);
    }

    /// <summary>
    /// Applies the stage's look for the given time and, when live, fires every sound whose start
    /// falls in the span (_last, time].
    /// </summary>
    private void Show(float time)
    {
        _look = _stage.Evaluate(time);
        _stage.ApplyRenderSettings();
        // The aspect is the screen's, since the picture is taken at the screen's own size.
        _stage.Camera.aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
        if (!_record)
        {
            PlaySound(_last, time);
        }
        // _last starts at -1, so a cue at 0 s fires on the first frame: -1 < 0 and 0 >= 0.
        _last = time;
    }

    // The texts are not set into the scene: set in a world-space TextMeshPro they would face the
    // same way the towns do, and still be in the picture after the fade.
    private void PostRender(UnityEngine.Camera cam)
    {
        if (cam != _stage.Camera || _overlay == null)
        {
            return;
        }
        _overlay.Draw(null, _look, _look.SceneTime);
    }

    // ────────────────────────── Recording ──────────────────────────

    // After the frame has been rendered and before anything else in the Unity frame draws over it.
    private IEnumerator Capture()
    {
        WaitForEndOfFrame end = new WaitForEndOfFrame();
        int last = Mathf.RoundToInt(_to * _fps);
        while (_phase == Phase.Playing && _frame <= last)
        {
            yield return end;
            if (_phase != Phase.Playing)
            {
                yield break;
            }
            // The pictures are written to disk on the thread pool while the next one is being
            // taken.
            try
            {
                if (_shot == null || _shot.width != Screen.width || _shot.height != Screen.height)
                {
                    if (_shot != null)
                    {
                        UnityEngine.Object.Destroy(_shot);
                    }
                    _shot = new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave,
                    };
                }
                RenderTexture save = RenderTexture.active;
                // ReadPixels reads the active render texture; null selects the screen, and the
                // previous one is put back afterwards.
                RenderTexture.active = null;
                _shot.ReadPixels(new Rect(0, 0, Screen.width, Screen.height), 0, 0, false);
                RenderTexture.active = save;
                byte[] png = _shot.EncodeToJPG(90);
                string path = Path.Combine(_frameDir, "f" + _frame.ToString("00000", CultureInfo.InvariantCulture) + ".jpg");
                // Counted before queuing so the count cannot read zero while this write is still
                // waiting to start.
                Interlocked.Increment(ref _pendingWrites);
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { File.WriteAllBytes(path, png); }
                    catch { }
                    finally { Interlocked.Decrement(ref _pendingWrites); }
                });
            }
            catch (Exception ex)
            {
                _report.AppendLine($"frame {_frame}: {ex.Message}");
            }
            _frame++;
            _time = _frame / _fps;
        }
    }

    // ────────────────────────── Drawing ──────────────────────────

    public void OnGUI()
    {
        if (_phase == Phase.Done)
        {
            return;
        }
        EnsureStyles();
        Rect screen = new Rect(0, 0, Screen.width, Screen.height);
        if (_phase != Phase.Playing)
        {
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(screen, Texture2D.whiteTexture, ScaleMode.StretchToFill, false, 0f, Color.black, 0f, 0f);
            }
            return;
        }
        float time = _time;
        float scale = Screen.height / 1080f;
        // Subtitles appear as their line is spoken; a stage direction is in italics and in
        // parentheses so that it cannot be mistaken for something the two of them said.
        foreach (IntroLine line in IntroScript.Lines)
        {
            // A line is shown from 0.05 s before its start to 0.35 s after its end.
            if (time < line.Start - 0.05f || time > line.End + 0.35f)
            {
                continue;
            }
            // Fades in over 0.2 s and out over 0.3 s. For a line from 10 to 12 s: at 10.05 alpha
            // is 0.1 / 0.2 = 0.5; at 12.2 it is 0.15 / 0.3 = 0.5.
            float alpha = Mathf.Clamp01((time - line.Start + 0.05f) / 0.2f)
                          * Mathf.Clamp01((line.End + 0.35f - time) / 0.3f);
            string text = line.Sound ? "(" + line.Text + ")" : line.Text;
            _subtitle.fontSize = _subtitleShadow.fontSize = Mathf.RoundToInt(40 * scale);
            _subtitle.fontStyle = _subtitleShadow.fontStyle = line.Sound ? FontStyle.Italic : FontStyle.Normal;
            var box = new Rect(screen.width * 0.12f, screen.height * 0.78f, screen.width * 0.76f, screen.height * 0.16f);
            Color c = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.85f * alpha);
            // Eight copies offset by 2 scaled pixels around the centre make the outline; the
            // centre itself is skipped.
            for (int dx = -2; dx <= 2; dx += 2)
            {
                for (int dy = -2; dy <= 2; dy += 2)
                {
                    if (dx != 0 || dy != 0)
                    {
                        GUI.Label(new Rect(box.x + dx * scale, box.y + dy * scale, box.width, box.height), text, _subtitleShadow);
                    }
                }
            }
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(box, text, _subtitle);
            GUI.color = c;
        }
        // The title fades with both TitleAlpha and the scene fade. The panel runs from 26% to 68%
        // of screen height.
        if (_look.TitleAlpha > 0f)
        {
            float alpha = _look.TitleAlpha * (1f - _look.Fade);
            Color c = GUI.color;
            GUI.color = new Color(0, 0, 0, 0.55f * alpha);
            GUI.DrawTexture(new Rect(0, screen.height * 0.26f, screen.width, screen.height * 0.42f), _black);
            GUI.color = c;
            Rect title = new Rect(0, screen.height * 0.3f, screen.width, screen.height * 0.16f);
            Color banner = new Color(0.96f, 0.82f, 0.45f, alpha);
            // The display face is used only if it has every glyph of the title; otherwise the
            // title is drawn in capitals in the serif style.
            if (_gothic != null && _gothic.Covers("TABS: Bannerlord"))
            {
                _gothic.Draw(title, "TABS: Bannerlord", 128f * scale, banner, TextAnchor.MiddleCenter);
            }
            else
            {
                _titleLine.fontSize = Mathf.RoundToInt(96 * scale);
                GUI.color = banner;
                GUI.Label(title, "TABS: BANNERLORD", _titleLine);
                GUI.color = c;
            }
            _titleLine.fontSize = Mathf.RoundToInt(44 * scale);
            GUI.color = new Color(1f, 1f, 1f, alpha);
            GUI.Label(new Rect(0, screen.height * 0.47f, screen.width, 60 * scale), _heroName, _titleLine);
            _titleLine.fontSize = Mathf.RoundToInt(32 * scale);
            // The town name fades in over 0.6 s from 122.6 s and "Day 1" from 123.2 s. At 122.9 s:
            // x = 0.5, so the factor is 0.5 × 0.5 × (3 − 1) = 0.5.
            GUI.color = new Color(0.9f, 0.88f, 0.82f, alpha * Smooth01((time - 122f - 0.6f) / 0.6f));
            GUI.Label(new Rect(0, screen.height * 0.53f, screen.width, 50 * scale), _townName, _titleLine);
            GUI.color = new Color(0.9f, 0.88f, 0.82f, alpha * Smooth01((time - 122f - 1.2f) / 0.6f));
            GUI.Label(new Rect(0, screen.height * 0.585f, screen.width, 50 * scale), "Day 1", _titleLine);
            GUI.color = c;
        }
        if (!_record)
        {
            // Full strength until 5 s, gone at 6.5 s.
            float hintAlpha = Mathf.Clamp01(1f - (time - 5f) / 1.5f);
            if (hintAlpha > 0f)
            {
                Color c = GUI.color;
                GUI.color = new Color(1, 1, 1, 0.7f * hintAlpha);
                _small.fontSize = Mathf.RoundToInt(22 * scale);
                GUI.Label(new Rect(screen.width - 260 * scale, screen.height - 54 * scale, 230 * scale, 40 * scale), "Esc — skip", _small);
                GUI.color = c;
            }
        }
    }

    /// <summary>
    /// Smoothstep on the clamped input: 0 gives 0, 1 gives 1, 0.25 gives 0.15625.
    /// </summary>
    private static float Smooth01(float x)
    {
        x = Mathf.Clamp01(x);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// Created on the first OnGUI call, since GUI.skin can only be read inside OnGUI. The OS font
    /// is the first installed name on the list; if that throws, the font stays null and the skin's
    /// default is used.
    /// </summary>
    private void EnsureStyles()
    {
        if (_subtitle != null)
        {
            return;
        }
        Font serif = null;
        try { serif = Font.CreateDynamicFontFromOSFont(new[] { "Palatino Linotype", "Book Antiqua", "Palatino", "Constantia", "Georgia", "Times New Roman" }, 40); }
        catch { }
        _subtitle = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, wordWrap = true, richText = false, font = serif };
        _subtitle.normal.textColor = new Color(1f, 0.97f, 0.9f);
        _subtitleShadow = new GUIStyle(_subtitle);
        _subtitleShadow.normal.textColor = Color.black;
        _small = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleRight, font = serif };
        _small.normal.textColor = Color.white;
        _titleLine = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.MiddleCenter, font = serif };
        _titleLine.normal.textColor = Color.white;
    }

    // ────────────────────────── Sound ──────────────────────────

    private string SoundDir => Path.Combine(_plugin.PluginDir, "intro");
    private string NarrationDir => Path.Combine(SoundDir, "narration");
    private float _last = -1f;

    // Decoding the narration and the score takes a couple of seconds; the decoding happens on a
    // thread, and only the creation of the Unity clip, which has to happen on the main one, waits.
    private void LoadSounds()
    {
        List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();
        foreach (IntroMusic m in IntroScript.Music)
        {
            files.Add(new KeyValuePair<string, string>(m.File, Path.Combine(SoundDir, m.File)));
        }
        foreach (string sfx in IntroScript.Cues.Select(c => c.Sound).Distinct())
        {
            files.Add(new KeyValuePair<string, string>(sfx, Path.Combine(Path.Combine(SoundDir, "sfx"), sfx + ".wav")));
        }
        foreach (IntroLine line in IntroScript.Lines)
        {
            files.Add(new KeyValuePair<string, string>("voice:" + line.File, Path.Combine(NarrationDir, line.File)));
        }
        ThreadPool.QueueUserWorkItem(_ =>
        {
            foreach (KeyValuePair<string, string> file in files)
            {
                if (!File.Exists(file.Value))
                {
                    continue;
                }
                try
                {
                    PcmAudio pcm = WavFile.Load(file.Value);
                    lock (_loaded)
                    {
                        _loaded[file.Key] = pcm;
                    }
                }
                catch (Exception ex)
                {
                    lock (_report) { _report.AppendLine($"sound {file.Key}: {ex.Message}"); }
                }
            }
            _soundsLoaded = true;
        });
    }

    /// <summary>
    /// Takes everything decoded so far under the lock and empties the hand-off, then creates clips
    /// outside it. Entries with no frames are dropped. A key that arrives again replaces the clip
    /// stored under it.
    /// </summary>
    private void ReceiveSounds()
    {
        List<KeyValuePair<string, PcmAudio>> done;
        lock (_loaded)
        {
            done = _loaded.ToList();
            _loaded.Clear();
        }
        foreach (KeyValuePair<string, PcmAudio> pair in done)
        {
            if (pair.Value == null || pair.Value.Frames == 0)
            {
                continue;
            }
            AudioClip clip = AudioClip.Create("TabsBannerlord.intro." + pair.Key, pair.Value.Frames, pair.Value.Channels, pair.Value.SampleRate, false);
            clip.SetData(pair.Value.Samples, 0);
            clip.hideFlags = HideFlags.HideAndDontSave;
            _clips[pair.Key] = clip;
        }
    }

    // Created when it is needed, long after the Awake of the others: Unity does not allow a
    // component to be destroyed while it is still initialising, and the race is lost once in a
    // while when the clips are only there a moment.
    private AudioSource Source(UnityEngine.Audio.AudioMixerGroup group)
    {
        if (_audioHost == null)
        {
            _audioHost = new GameObject("TabsBannerlord.Intro.Audio") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_audioHost);
        }
        AudioSource source = _audioHost.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.outputAudioMixerGroup = group;
        source.ignoreListenerPause = true;
        return source;
    }

    // Everything that starts while this frame's span of time is being played; `from` is the time
    // of the frame before it, so that a frame which spans a cue hears it once.
    private void PlaySound(float from, float to)
    {
        float level = Mathf.Clamp01(_plugin.CfgMusicVolume.Value);
        UnityEngine.Audio.AudioMixerGroup group = _plugin.MusicGroup;
        // Effects and narration fall back to the music group when there is no UI audio.
        UnityEngine.Audio.AudioMixerGroup effects = _plugin.UiAudio?.Group ?? _plugin.MusicGroup;
        foreach (IntroMusic m in IntroScript.Music)
        {
            if (!_clips.TryGetValue(m.File, out AudioClip clip))
            {
                continue;
            }
            if (from < m.Start && to >= m.Start)
            {
                AudioSource source = Source(group);
                source.clip = clip;
                _musicVolume[source] = level * m.Volume;
                source.volume = _musicVolume[source] * _duck;
                // The clip starts where its moment starts.
                source.time = Mathf.Clamp(to - m.Start, 0f, clip.length - 0.01f);
                source.Play();
                _music.Add(source);
            }
            if (m.StopAt > 0f && from < m.StopAt && to >= m.StopAt)
            {
                // Stops every music source playing this clip, not only the latest one.
                foreach (AudioSource s in _music.Where(s => s != null && s.clip == clip))
                {
                    s.Stop();
                }
            }
        }
        foreach (IntroCue cue in IntroScript.Cues)
        {
            if (!(from < cue.Time && to >= cue.Time) || !_clips.TryGetValue(cue.Sound, out AudioClip clip))
            {
                continue;
            }
            AudioSource source = _voices.FirstOrDefault(v => v != null && !v.isPlaying) ?? AddVoice(effects);
            source.clip = clip;
            source.pitch = cue.Pitch;
            source.volume = cue.Volume * level;
            source.Play();
        }
        foreach (IntroLine line in IntroScript.Lines)
        {
            if (!(from < line.Start && to >= line.Start)
                || !_clips.TryGetValue("voice:" + line.File, out AudioClip clip))
            {
                continue;
            }
            if (_narration == null)
            {
                _narration = Source(effects);
            }
            _narration.clip = clip;
            _narration.volume = 1f;
            _narration.Play();
        }
        // The score goes under the voices rather than against them.
        float target = _narration != null && _narration.isPlaying ? 0.55f : 1f;
        // Moves at 1.5 per second of scene time, so going from 1 to 0.55 takes 0.3 s.
        _duck = Mathf.MoveTowards(_duck, target, Mathf.Max(0f, to - from) * 1.5f);
        foreach (AudioSource s in _music)
        {
            if (s != null && _musicVolume.TryGetValue(s, out float v))
            {
                s.volume = v * _duck;
            }
        }
    }

    /// <summary>
    /// Grows the effect pool by one; PlaySound calls it only when every pooled source is busy.
    /// </summary>
    private AudioSource AddVoice(UnityEngine.Audio.AudioMixerGroup group)
    {
        AudioSource source = Source(group);
        _voices.Add(source);
        return source;
    }

    // ────────────────────────── Cleanup ──────────────────────────

    public void Finish()
    {
        if (_phase == Phase.Done)
        {
            return;
        }
        _phase = Phase.Done;
        if (_record)
        {
            Time.captureFramerate = 0;
            try
            {
                Directory.CreateDirectory(OutputDir);
                _report.AppendLine($"frames {Mathf.RoundToInt(_from * _fps)} to {_frame - 1} at {_fps} fps, {Screen.width}x{Screen.height}");
                File.WriteAllText(Path.Combine(OutputDir, "done.txt"), _report.ToString());
            }
            catch (Exception ex)
            {
                _plugin.Log.LogWarning($"[intro] {ex.Message}");
            }
            _plugin.Log.LogInfo("[intro] recording finished: " + _report.ToString().Replace(Environment.NewLine, " | "));
        }
        Dispose();
        try { _onDone?.Invoke(); }
        catch (Exception ex) { _plugin.Log.LogWarning($"[intro] {ex.Message}"); }
    }

    /// <summary>
    /// Reverses Begin and frees what the player created: unhooks PostRender, re-enables the hidden
    /// cameras and canvases, restores lighting and destroys the stage, overlay, audio host, clips
    /// and textures. It does not call the done callback; only Finish does.
    /// </summary>
    public void Dispose()
    {
        UnityEngine.Camera.onPostRender -= PostRender;
        if (_record)
        {
            Time.captureFramerate = 0;
        }
        foreach (UnityEngine.Camera cam in _disabledCameras)
        {
            if (cam != null)
            {
                cam.enabled = true;
            }
        }
        _disabledCameras.Clear();
        foreach (Canvas canvas in _hiddenCanvases)
        {
            if (canvas != null)
            {
                canvas.enabled = true;
            }
        }
        _hiddenCanvases.Clear();
        RestoreEnvironment();
        try { _stage.Dispose(); } catch (Exception ex) { _plugin.Log.LogWarning($"[intro] cleanup: {ex.Message}"); }
        SiegeBattleGeometry.DisposeGreyTextures();
        _overlay?.Dispose();
        if (_audioHost != null)
        {
            UnityEngine.Object.Destroy(_audioHost);
        }
        foreach (AudioClip clip in _clips.Values)
        {
            if (clip != null)
            {
                UnityEngine.Object.Destroy(clip);
            }
        }
        _clips.Clear();
        foreach (Texture2D tex in _owned)
        {
            if (tex != null)
            {
                UnityEngine.Object.Destroy(tex);
            }
        }
        if (_shot != null)
        {
            UnityEngine.Object.Destroy(_shot);
        }
        _owned.Clear();
        _phase = Phase.Done;
    }

    // The lighting the scene had before the cut scene is put back once the towns are cleared away.
    private void SaveEnvironment()
    {
        _ambientMode = RenderSettings.ambientMode;
        _ambientLight = RenderSettings.ambientLight;
        _ambientProbe = RenderSettings.ambientProbe;
        _fog = RenderSettings.fog;
        _fogColor = RenderSettings.fogColor;
        _fogMode = RenderSettings.fogMode;
        _fogDensity = RenderSettings.fogDensity;
        _environmentSaved = true;
    }

    /// <summary>
    /// Clearing the flag makes a second restore do nothing.
    /// </summary>
    private void RestoreEnvironment()
    {
        if (!_environmentSaved)
        {
            return;
        }
        RenderSettings.ambientMode = _ambientMode;
        RenderSettings.ambientLight = _ambientLight;
        RenderSettings.ambientProbe = _ambientProbe;
        RenderSettings.fog = _fog;
        RenderSettings.fogColor = _fogColor;
        RenderSettings.fogMode = _fogMode;
        RenderSettings.fogDensity = _fogDensity;
        _environmentSaved = false;
    }
}
