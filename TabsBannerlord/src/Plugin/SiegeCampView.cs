/*
 * Renders an offscreen 3D model of a siege into a RenderTexture and draws artillery shots over it
 * as GUI discs. Show builds options from campaign state, rebuilds the model only when their
 * signature changes, and then updates who fires at what; a drop in the works' bombardment counter
 * launches one volley. DrawShots and Project return nothing until Render has created the texture.
 * Render draws only when the view, size or model has changed. The root stays inactive except
 * during the camera's own render call, and Dispose frees the model, texture, disc and root.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using TabsBannerlord.SiegePresentation;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin;

internal sealed class SiegeCampView : IDisposable
{
    /// <summary>
    /// One projectile in the root's local space. Start is in unscaled seconds, Duration is the
    /// flight time, and Arc is the peak height above the straight line.
    /// </summary>
    private sealed class Shot
    {
        public Vector3 From, To;
        public float Start, Duration, Arc;
    }

    /// <summary>
    /// Every object of this view sits on this layer, and the camera and lights cull to it alone.
    /// Because the root is also inactive outside Render, other cameras never draw the model.
    /// </summary>
    private const int Layer = 31;
    /// <summary>
    /// Shared by the camera and by DrawShots, which derives its pixel focal length from it.
    /// </summary>
    private const float FieldOfView = 40f;
    private readonly GameObject _root;
    private readonly Camera _camera;
    private SiegeBattleGeometry _geometry;
    private RenderTexture _texture;
    /// <summary>
    /// Null at first, so the first Show always rebuilds.
    /// </summary>
    private string _signature;
    private bool _disposed;
    private float _yaw;
    private float _pitch = 27f;
    private float _distance = 230f;
    /// <summary>
    /// Set by orbit, zoom, reset, rebuild and texture recreation; Render skips drawing while it is
    /// false.
    /// </summary>
    private bool _dirty = true;
    private readonly List<Shot> _shots = new List<Shot>();
    /// <summary>
    /// -1 means there is no previous reading, so the first Show after works appear never fires a
    /// volley.
    /// </summary>
    private double _lastBombardment = -1;
    private Vector3[] _attackFrom = new Vector3[0];
    private Vector3[] _defendFrom = new Vector3[0];
    private Vector3 _attackTo, _defendTo;
    private Texture2D _disc;

    public Texture Texture => _texture;
    public string Error { get; private set; } = "";

    public bool Ready => _geometry != null && _texture != null && Error.Length == 0;

    /// <summary>
    /// Positions are local to the root. Slots 0 to 3 are artillery spots raised by 2.5, slot 4 is
    /// the left tower lane, slot 5 the right one, and any higher slot is the ram's spot.
    /// </summary>
    public static Vector3 AttackerSlot(int slot)
    {
        if (slot < 4)
        {
            return SiegeLayout.ArtilleryPositions[slot] + Vector3.up * 2.5f;
        }
        return slot < 6
            ? new Vector3(SiegeLayout.TowerLaneX(slot == 4 ? -1 : 1), 13.2f, SiegeLayout.TowerStartCenter)
            : new Vector3(0, 5f, -64.7f);
    }

    public static Vector3 DefenderSlot(int slot)
    {
        // The clamp puts an out-of-range slot on the nearest of the four drum positions.
        return new Vector3(SiegeLayout.DrumXs[Mathf.Clamp(slot, 0, 3)], 13f, -5.5f);
    }

    public static Vector3 WallSection(int side)
    {
        // A negative side means the left wall; zero or positive means the right.
        return new Vector3(side < 0 ? -42f : 42f, 11f, -2.5f);
    }

    public SiegeCampView()
    {
        _root = new GameObject("Bannerlord siege camp view") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
        // Off to the side; the camera isolates it from the campaign.
        _root.transform.position = new Vector3(0, -28000, 0);
        // Kept inactive so nothing of it renders until Render switches it on.
        _root.SetActive(false);
        if (Application.isPlaying)
        {
            // DontDestroyOnLoad works only in play mode, so edit-mode use skips it.
            Object.DontDestroyOnLoad(_root);
        }

        var cameraObject = new GameObject("Siege camp camera") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
        cameraObject.transform.SetParent(_root.transform, false);
        _camera = cameraObject.AddComponent<Camera>();
        // Disabled so it renders only through the explicit Render call, never every frame.
        _camera.enabled = false;
        _camera.fieldOfView = FieldOfView;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.62f, 0.76f, 0.88f, 1);
        _camera.cullingMask = 1 << Layer;
        _camera.useOcclusionCulling = false;
        _camera.allowHDR = false;
        _camera.nearClipPlane = 0.5f;
        _camera.farClipPlane = 1500f;

        AddLight("Siege camp sun", Quaternion.Euler(48f, 35f, 0), 1.1f, new Color(1f, 0.96f, 0.88f));
        AddLight("Siege camp fill", Quaternion.Euler(20f, -140f, 0), 0.4f, new Color(0.78f, 0.86f, 1f));
    }

    private void AddLight(string name, Quaternion rotation, float intensity, Color color)
    {
        var lightObject = new GameObject(name) { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
        lightObject.transform.SetParent(_root.transform, false);
        lightObject.transform.localRotation = rotation;
        var light = lightObject.AddComponent<Light>();
        light.type = LightType.Directional;
        light.intensity = intensity;
        light.color = color;
        light.shadows = LightShadows.None;
        light.cullingMask = 1 << Layer;
    }

    public void Show(Campaign campaign, SiegeState siege)
    {
        // After Dispose, or with no siege, the current picture and shots are left untouched.
        if (_disposed || siege == null)
        {
            return;
        }
        var options = Options(campaign, siege);
        var signature = Signature(siege.Id, options);
        if (signature != _signature)
        {
            _signature = signature;
            Rebuild(options);
        }
        // Runs on every call, not just after a rebuild, so a bombardment drop is caught even when
        // the model is unchanged.
        Volleys(siege.Works);
    }

    /// <summary>
    /// A wall counts as breached when its health is 0 or below. A tower or ram counts only when an
    /// operational engine of that kind sits in its slot (4, 5 or 6). Artillery[slot] holds the kind
    /// of the first operational artillery engine in slots 0 to 3 as an int, or None.
    /// </summary>
    internal static SiegeBuildOptions Options(Campaign campaign, SiegeState siege)
    {
        var works = siege.Works;
        var settlement = campaign.State.Settlements.Get(siege.SettlementId);
        var options = new SiegeBuildOptions
        {
            LeftBreach = works != null && works.LeftWallHealth <= 0,
            RightBreach = works != null && works.RightWallHealth <= 0,
            LeftTower = works != null && works.Attackers.Any(e => e.Slot == 4 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
            RightTower = works != null && works.Attackers.Any(e => e.Slot == 5 && e.Kind == SiegeEngineKind.SiegeTower && e.IsOperational),
            HasRam = works != null && works.Attackers.Any(e => e.Slot == 6 && e.Kind == SiegeEngineKind.BatteringRam && e.IsOperational)
        };
        if (works != null)
        {
            for (var slot = 0; slot < 4; slot++)
            {
                var engine = works.Attackers.FirstOrDefault(e => e.Slot == slot && e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind));
                options.Artillery[slot] = (int)(engine?.Kind ?? SiegeEngineKind.None);
            }
        }
        var culture = settlement?.CultureId ?? "";
        // "viking" and "tribal" give a timber fort and every other culture a stone castle. A
        // missing settlement yields "", so it gets a stone castle without snow.
        options.Style = culture == "viking" || culture == "tribal" ? SiegeStyle.TimberFort : SiegeStyle.StoneCastle;
        options.Snow = culture == "viking";
        var owner = settlement == null ? null : campaign.State.Clans.Get(settlement.OwnerClanId);
        // The banner colour is set only when the owner clan's colour parses as an HTML colour;
        // otherwise the options keep their default.
        if (owner != null && ColorUtility.TryParseHtmlString(owner.Color, out var banner))
        {
            options.BannerColor = banner;
        }
        return options;
    }

    private static string Signature(string siegeId, SiegeBuildOptions o)
    {
        // The bools are joined with no separator, for example "TrueFalseFalseFalseTrue". Because
        // there are always five of them, the text still changes whenever any one of them changes.
        return siegeId + "|" + o.LeftBreach + o.RightBreach + o.LeftTower + o.RightTower + o.HasRam + "|"
            + string.Join(",", o.Artillery) + "|" + o.Style + o.Snow + "|" + o.BannerColor;
    }

    private void Rebuild(SiegeBuildOptions options)
    {
        // Shots in flight were aimed at the old model, so they are dropped with it.
        ClearShots();
        _geometry?.Dispose();
        _geometry = null;
        _dirty = true;
        Error = "";
        try
        {
            var geometry = new SiegeBattleGeometry();
            geometry.Build(_root.transform, null, options);
            // The copy is a still picture, so physics components are removed to keep it from
            // moving or colliding.
            foreach (var body in geometry.Root.GetComponentsInChildren<Rigidbody>(true))
            {
                Object.DestroyImmediate(body);
            }
            foreach (var collider in geometry.Root.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(collider);
            }
            // Every descendant is moved to the private layer, because only that layer is visible
            // to this camera and lit by these lights.
            foreach (var transform in geometry.Root.GetComponentsInChildren<Transform>(true))
            {
                transform.gameObject.layer = Layer;
                transform.gameObject.hideFlags = HideFlags.HideAndDontSave;
            }
            // The model is assigned only after a successful build. On failure _geometry stays
            // null, Render does nothing and Ready stays false.
            _geometry = geometry;
        }
        catch (Exception caught)
        {
            Error = "The camp view could not be built: " + caught.Message;
            BannerlordPlugin.Instance?.Log.LogWarning("[siege] camp view failed: " + caught);
        }
    }

    private void Volleys(SiegeWorksState works)
    {
        if (works == null)
        {
            // Losing the works resets the reading, so the next works never count as a drop.
            _lastBombardment = -1;
            return;
        }
        // A lower BombardmentMinutes than last time (for example 58, then 0) fires one volley. It
        // uses the sources and targets stored by the previous call, because these are only
        // recomputed below.
        if (_lastBombardment >= 0 && works.BombardmentMinutes < _lastBombardment)
        {
            var now = Time.unscaledTime;
            foreach (var from in _attackFrom)
            {
                Fire(from, _attackTo, now);
            }
            foreach (var from in _defendFrom)
            {
                Fire(from, _defendTo, now);
            }
        }
        _lastBombardment = works.BombardmentMinutes;

        var attackers = works.Attackers
            .Where(e => e.IsOperational && SiegeWorksRules.IsArtillery(e.Kind))
            .OrderBy(e => e.Slot).ToList();
        var defenders = works.Defenders
            .Where(e => e.IsOperational)
            .OrderBy(e => e.Slot).ToList();
        _attackFrom = attackers.Select(e => AttackerSlot(e.Slot)).ToArray();
        _defendFrom = defenders.Select(e => DefenderSlot(e.Slot)).ToArray();

        // Attackers aim at the lowest-slot operational defender. With none, they aim 2 units below
        // a wall section: the left one, unless the left is breached and the right still stands.
        var defend = defenders.FirstOrDefault();
        _attackTo = defend != null
            ? DefenderSlot(defend.Slot)
            : WallSection(works.LeftWallHealth > 0 || works.RightWallHealth <= 0 ? -1 : 1) + Vector3.down * 2;
        // Defenders aim at the lowest-slot operational artillery, then at a tower or ram. With no
        // target at all they aim at a fixed point and, just below, are given no sources.
        var onAttacker = attackers.FirstOrDefault();
        if (onAttacker == null)
        {
            onAttacker = works.Attackers
                .Where(e => e.IsOperational && (e.Kind == SiegeEngineKind.SiegeTower || e.Kind == SiegeEngineKind.BatteringRam))
                .OrderBy(e => e.Slot).FirstOrDefault();
        }
        _defendTo = onAttacker != null ? AttackerSlot(onAttacker.Slot) + Vector3.down * 2 : new Vector3(0, 0, -60f);
        if (onAttacker == null)
        {
            _defendFrom = new Vector3[0];
        }
        // With no defenders and both walls down, attackers have nothing left to shoot, so they
        // fire nothing.
        if (defend == null && works.LeftWallHealth <= 0 && works.RightWallHealth <= 0)
        {
            _attackFrom = new Vector3[0];
        }
    }

    private void Fire(Vector3 from, Vector3 to, float now)
    {
        // Caps the list at 61 shots; any further shots in that volley are dropped.
        if (_shots.Count > 60)
        {
            return;
        }
        // For example, a distance of 100 gives a flight time of 100/70 ≈ 1.43 s and an arc of 35.
        // Starts are spread randomly by up to 0.5 s so a volley does not leave all at once.
        var distance = Vector3.Distance(from, to);
        _shots.Add(new Shot
        {
            From = from,
            To = to,
            Start = now + UnityEngine.Random.Range(0f, 0.5f),
            Duration = Mathf.Clamp(distance / 70f, 1.1f, 2.4f),
            Arc = Mathf.Clamp(distance * 0.35f, 12f, 45f)
        });
    }

    // Flight dots in the panel after the camera has projected them.
    public void DrawShots(Rect view)
    {
        // There is nothing to draw until Render has made a texture.
        if (_shots.Count == 0 || _texture == null)
        {
            return;
        }
        if (_disc == null)
        {
            _disc = Disc();
        }

        var now = Time.unscaledTime;
        // The private camera keeps its 40 degree vertical angle.
        var focal = view.height / (2f * Mathf.Tan(FieldOfView * Mathf.Deg2Rad / 2f));
        var save = GUI.color;
        // Walks backwards so RemoveAt does not shift the entries still to be visited.
        for (var i = _shots.Count - 1; i >= 0; i--)
        {
            var shot = _shots[i];
            var t = (now - shot.Start) / shot.Duration;
            if (t < 0)
            {
                // The shot's jittered start has not come yet.
                continue;
            }
            // Landing happens at t = 1. After that, burst runs from 0 to 1 over the 0.8 s
            // following impact, and the shot is removed once burst reaches 1.
            var burst = t < 1 ? -1f : (t - 1) * shot.Duration / 0.8f;
            if (burst >= 1)
            {
                _shots.RemoveAt(i);
                continue;
            }
            // During flight, 4·Arc·t·(1−t) adds a parabola that is zero at both ends and peaks at
            // Arc when t = 0.5. After landing, the puff rises 2 units over the burst.
            var local = t < 1
                ? Vector3.Lerp(shot.From, shot.To, t) + Vector3.up * (4f * shot.Arc * t * (1f - t))
                : shot.To + Vector3.up * burst * 2f;
            // The model's points are local to the root, which sits far below the origin, so they
            // are converted to world space before projecting.
            var vp = _camera.WorldToViewportPoint(_root.transform.TransformPoint(local));
            if (vp.z <= 0)
            {
                continue;
            }
            // The result is a half-width in pixels. A flying shot has a radius of 0.9 world units
            // with at least 2.5 px; a burst swells and shrinks with sin(burst·π) and is at least 4
            // px.
            var size = t < 1
                ? Mathf.Max(2.5f, 0.9f * focal / vp.z)
                : Mathf.Max(4f, (2f + 5f * Mathf.Sin(burst * Mathf.PI)) * focal / vp.z);
            // The viewport's y runs upward, but GUI y runs downward, hence 1 − y.
            var at = new Vector2(view.x + vp.x * view.width, view.y + (1f - vp.y) * view.height);
            if (!view.Contains(at))
            {
                continue;
            }
            GUI.color = t < 1
                ? new Color(0.30f, 0.28f, 0.26f, 1f)
                : new Color(0.72f, 0.64f, 0.52f, 0.85f * (1f - burst));
            GUI.DrawTexture(new Rect(at.x - size, at.y - size, size * 2, size * 2), _disc);
        }
        // GUI.color is global GUI state, so it is put back after drawing.
        GUI.color = save;
    }

    private static Texture2D Disc()
    {
        var disc = new Texture2D(32, 32, TextureFormat.RGBA32, false)
        {
            name = "Siege shot disc",
            hideFlags = HideFlags.HideAndDontSave,
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        var pixels = new Color32[32 * 32];
        for (var y = 0; y < 32; y++)
        {
            for (var x = 0; x < 32; x++)
            {
                // r is a pixel centre's distance from the texture centre, scaled so the edge is 1.
                // Alpha is full up to r = 0.75 and falls to 0 at r = 1.
                var r = new Vector2(x + 0.5f - 16f, y + 0.5f - 16f).magnitude / 16f;
                var alpha = (byte)(255f * Mathf.Clamp01((1f - r) * 4f));
                pixels[y * 32 + x] = new Color32(255, 255, 255, alpha);
            }
        }
        disc.SetPixels32(pixels);
        disc.Apply(false, false);
        return disc;
    }

    private void ClearShots()
    {
        _shots.Clear();
    }

    public void Orbit(float yawDegrees, float pitchDegrees)
    {
        // Rotations add up and are clamped: yaw to ±70° and pitch to 10–70°.
        _yaw = Mathf.Clamp(_yaw + yawDegrees, -70f, 70f);
        _pitch = Mathf.Clamp(_pitch + pitchDegrees, 10f, 70f);
        _dirty = true;
    }

    public void Zoom(float factor)
    {
        // Zoom is multiplicative. For example, 230 × 1.5 = 345, which is clamped to 320.
        _distance = Mathf.Clamp(_distance * factor, 90f, 320f);
        _dirty = true;
    }

    public void ResetView()
    {
        _yaw = 0;
        _pitch = 27f;
        _distance = 230f;
        _dirty = true;
    }

    // Screen point for a local model position inside the panel rectangle.
    public bool Project(Vector3 local, Rect view, out Vector2 at)
    {
        // Unlike DrawShots, this does not check that the point lies inside the view rectangle; it
        // returns false only before the first texture or for points behind the camera.
        at = default;
        if (_texture == null)
        {
            return false;
        }
        var world = _root.transform.TransformPoint(local);
        var viewport = _camera.WorldToViewportPoint(world);
        if (viewport.z <= 0)
        {
            return false;
        }
        at = new Vector2(view.x + viewport.x * view.width, view.y + (1f - viewport.y) * view.height);
        return true;
    }

    public void Render(int width, int height)
    {
        if (_disposed || _geometry == null)
        {
            return;
        }
        // Clamping keeps the texture between 64×64 and 2560×1600.
        width = Mathf.Clamp(width, 64, 2560);
        height = Mathf.Clamp(height, 64, 1600);
        // The texture is recreated when it is missing, lost by the device, or the wrong size.
        if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
        {
            ReleaseTexture();
            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Bannerlord siege camp",
                hideFlags = HideFlags.HideAndDontSave,
                antiAliasing = 2,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // On failure, _texture is null again, so the next Render retries. Error stays set
            // until the next Rebuild, so Ready stays false meanwhile.
            if (!_texture.Create())
            {
                ReleaseTexture();
                Error = "The graphics device could not create the camp view.";
                return;
            }
            _camera.targetTexture = _texture;
            _dirty = true;
        }
        if (!_dirty)
        {
            return;
        }
        _dirty = false;
        // The aspect comes from the clamped size, so it matches the texture.
        Frame((float)width / height);

        // Only this camera sees the private layer.
        var previousTarget = RenderTexture.active;
        // Fog is global render state. It is switched off only for this render and restored in
        // finally, along with the active target, even if rendering throws.
        var fog = RenderSettings.fog;
        try
        {
            RenderSettings.fog = false;
            _root.SetActive(true);
            _camera.Render();
        }
        finally
        {
            _root.SetActive(false);
            RenderSettings.fog = fog;
            RenderTexture.active = previousTarget;
        }
    }

    private void Frame(float aspect)
    {
        var focus = new Vector3(0, 4, -26f);
        // The camera sits _distance back along the rotated forward direction from a fixed focus
        // and looks at it. A positive pitch lifts it above the model.
        var offset = Quaternion.Euler(_pitch, _yaw, 0) * Vector3.forward;
        _camera.aspect = aspect;
        _camera.transform.localPosition = focus - offset * _distance;
        _camera.transform.localRotation = Quaternion.LookRotation(offset);
    }

    private void ReleaseTexture()
    {
        // The texture is detached from the camera before it is destroyed.
        if (_camera != null)
        {
            _camera.targetTexture = null;
        }
        if (_texture != null)
        {
            _texture.Release();
            Object.Destroy(_texture);
        }
        _texture = null;
    }

    public void Dispose()
    {
        // Dispose can be called again safely, and afterwards Show and Render return at once.
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        ClearShots();
        _geometry?.Dispose();
        _geometry = null;
        ReleaseTexture();
        if (_disc != null)
        {
            Object.Destroy(_disc);
        }
        if (_root != null)
        {
            Object.Destroy(_root);
        }
    }
}
