/*
 * Builds a hero figure through HeroBodyBuilder under a hidden root placed far below the world, and
 * renders it on request into a RenderTexture for the UI. Show compares a string signature of the
 * hero to decide on a rebuild. Show's size change, Rotate and ResetView only adjust the model's
 * transform and mark the view dirty. Render recreates the texture when the size changes and draws
 * only while dirty, activating the root just for the camera call. Build or texture failures land
 * in Error, which keeps Ready false. After Dispose, Show and Render return at once.
 */
using System;
using System.Linq;
using System.Text;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin;

// A standing copy of the kept map figure, rendered off-screen for the wardrobe
// window. The copy lives under a hidden root on its own layer, so the main camera
// never sees it and this camera never renders the battle field, the bystander
// figures or the world map.
internal sealed class HeroPreview : IDisposable
{
    public const float DefaultYaw = 20f;
    /// <summary>
    /// The root, camera, lights and built model all sit on this layer, and the camera and lights
    /// cull to it alone.
    /// </summary>
    private const int Layer = 31;
    private const float FieldOfView = 24f;

    private readonly GameObject _root;
    private readonly Camera _camera;
    private GameObject _model;
    private RenderTexture _texture;
    private string _signature;
    private bool _disposed;

    // A tight crop on the head instead of the whole figure, for the portrait.
    private bool _headShot;
    internal bool HeadShot
    {
        get => _headShot;
        // Only a real change marks the view dirty, so setting the same value each frame does not
        // force a redraw.
        set { if (_headShot != value) { _headShot = value; _dirty = true; } }
    }
    /// <summary>
    /// _height and _baseScale come from the last build; _size is the caller's scale factor on top
    /// of _baseScale.
    /// </summary>
    private float _height = 2f;
    private float _baseScale = 1f;
    private float _yaw = DefaultYaw;
    private double _size = 1.0;
    private bool _dirty = true;

    public Texture Texture => _texture;
    public string Error { get; private set; } = "";
    public bool Ready => _model != null && _texture != null && Error.Length == 0;

    public HeroPreview()
    {
        _root = new GameObject("Bannerlord hero preview") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
        // The root is kept inactive except during Render, so its contents do not draw in other
        // cameras.
        _root.transform.position = new Vector3(0f, -24000f, 0f);
        _root.SetActive(false);
        // DontDestroyOnLoad is only valid in play mode, so it is skipped in the editor.
        if (Application.isPlaying)
            UnityEngine.Object.DontDestroyOnLoad(_root);
        var camObject = new GameObject("Hero preview camera") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
        camObject.transform.SetParent(_root.transform, false);
        _camera = camObject.AddComponent<Camera>();
        // A disabled camera never renders on its own; it draws only through the explicit Render
        // call below.
        _camera.enabled = false;
        _camera.fieldOfView = FieldOfView;
        _camera.clearFlags = CameraClearFlags.SolidColor;
        _camera.backgroundColor = new Color(0.11f, 0.14f, 0.15f, 1f);
        _camera.cullingMask = 1 << Layer;
        _camera.useOcclusionCulling = false;
        _camera.allowHDR = false;
        _camera.nearClipPlane = 0.05f;
        _camera.farClipPlane = 60f;
        AddLight("Hero preview key light", Quaternion.Euler(35f, 150f, 0f), 1.05f, new Color(1f, 0.96f, 0.9f));
        AddLight("Hero preview fill light", Quaternion.Euler(15f, -150f, 0f), 0.45f, new Color(0.8f, 0.88f, 1f));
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

    // Rebuilds the model when the hero changed, otherwise moves it around without
    // rebuilding, so dragging costs one frame rather than a rebuild every frame.
    public void Show(Campaign campaign, Hero hero, double size)
    {
        if (_disposed || hero == null)
            return;
        var signature = Signature(hero);
        // _signature starts null, so the first Show always builds.
        if (signature != _signature)
        {
            _signature = signature;
            Rebuild(campaign, hero);
        }
        // The tolerance ignores tiny floating differences so a repeated size does not dirty the
        // view.
        if (Math.Abs(size - _size) > 1e-6)
        {
            _size = size;
            ApplyTransform();
        }
    }

    public void Rotate(float degrees)
    {
        // Repeat keeps the yaw in [0, 360): 350 plus 20 gives 10.
        _yaw = Mathf.Repeat(_yaw + degrees, 360f);
        ApplyTransform();
    }

    public void ResetView()
    {
        _yaw = DefaultYaw;
        ApplyTransform();
    }

    // Renders into the preview texture only when something changed since the last
    // render; the texture is recreated when the requested size differs.
    public void Render(int width, int height)
    {
        if (_disposed || _model == null)
            return;
        // Requests are clamped: a width of 10 becomes 32, and 4000 becomes 2048.
        width = Mathf.Clamp(width, 32, 2048);
        height = Mathf.Clamp(height, 32, 2048);
        if (_texture == null || !_texture.IsCreated() || _texture.width != width || _texture.height != height)
        {
            ReleaseTexture();
            _texture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "Bannerlord hero preview",
                hideFlags = HideFlags.HideAndDontSave,
                antiAliasing = 4,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
            };
            // On failure the texture is null again, so the next Render retries creation. Error
            // stays set until the next rebuild.
            if (!_texture.Create())
            {
                ReleaseTexture();
                Error = "The graphics device could not create the preview image.";
                return;
            }
            _camera.targetTexture = _texture;
            // A new texture holds no image, so a redraw is forced even if nothing else changed.
            _dirty = true;
        }
        if (!_dirty)
            return;
        // Framing runs on every draw because the aspect can differ from the previous render.
        Frame((float)width / height);
        // The active render texture is restored so that other rendering in the frame keeps its
        // target.
        var previous = RenderTexture.active;
        try
        {
            _root.SetActive(true);
            _camera.Render();
            _dirty = false;
        }
        finally
        {
            // The finally block deactivates the root even if the render throws.
            _root.SetActive(false);
            RenderTexture.active = previous;
        }
    }

    // The signature holds the looks version and every worn piece with its colours,
    // so the model is rebuilt whenever the player changes a choice.
    internal static string Signature(Hero hero)
    {
        // Fields are joined with '|', and each worn slot appends key=piece or key=bare, plus
        // ":colours" when set. Slots follow the dictionary's enumeration order. A null Loadout
        // gives an empty outfit and no slots.
        var b = new StringBuilder(hero.Id).Append('|').Append(hero.UnitId).Append('|').Append(hero.Sex)
            .Append('|').Append(hero.CultureId).Append('|').Append(hero.Loadout?.OutfitId).Append("|looks")
            .Append(LookUnits.Version);
        foreach (var worn in hero.Loadout?.Clothing
            ?? new System.Collections.Generic.SortedDictionary<string, WornClothingState>(StringComparer.Ordinal))
        {
            var state = worn.Value;
            // Bare outranks any piece id, and a null state writes an empty piece.
            b.Append('|').Append(worn.Key).Append('=').Append(state?.Bare == true ? "bare" : state?.PieceId ?? "");
            if (state?.Colors != null)
                b.Append(':').Append(string.Join(",", state.Colors));
        }
        return b.ToString();
    }

    private void Rebuild(Campaign campaign, Hero hero)
    {
        DestroyModel();
        Error = "";
        try
        {
            // The model is parented under the hidden root on the preview layer, so it inherits the
            // root's off-screen position and visibility.
            var built = HeroBodyBuilder.Build(campaign, hero, _root.transform, _root, Layer, "Hero preview model");
            _model = built.Model;
            _height = built.Height;
            _baseScale = built.BaseScale;
            ApplyTransform();
        }
        catch (Exception e)
        {
            // A partial model is discarded again. Because _signature was already updated in Show,
            // a failed hero is not retried until its signature changes.
            DestroyModel();
            Error = "Preview unavailable: " + e.Message;
            BannerlordPlugin.Instance?.Log.LogWarning("[wardrobe] hero preview failed: " + e);
        }
    }

    private void ApplyTransform()
    {
        // The view is marked dirty even without a model, so the next successful build gets drawn.
        _dirty = true;
        if (_model == null)
            return;
        _model.transform.localScale = Vector3.one * (float)(_baseScale * _size);
        _model.transform.localRotation = Quaternion.Euler(0f, _yaw, 0f);
    }

    // The camera looks down -Z at the midline and is pulled back until both the
    // height and the width fit.
    private void Frame(float aspect)
    {
        if (_headShot)
        {
            FrameHeadShot(aspect);
            return;
        }
        // The framed height is 1.35 times the built height, and the figure's width is assumed to
        // be 0.6 of that. Example: a height of 2 and a base scale of 1 give 2.7; tan 12° ≈ 0.2126,
        // so the vertical distance is ≈ 6.35. At aspect 1 the horizontal distance is ≈ 3.81, so
        // 6.35 wins; at aspect 0.4 the horizontal ≈ 9.52 wins.
        float height = _height * _baseScale * 1.25f * 1.08f;
        const float HalfFov = FieldOfView * 0.5f * Mathf.Deg2Rad;
        float verticalDistance = height * 0.5f / Mathf.Tan(HalfFov);
        float horizontalDistance = height * 0.6f * 0.5f
            / (Mathf.Tan(HalfFov) * Mathf.Max(0.2f, aspect));
        float distance = Mathf.Max(verticalDistance, horizontalDistance);
        _camera.aspect = aspect;
        _camera.transform.localPosition = new Vector3(0f, height * 0.5f, distance);
        _camera.transform.localRotation = Quaternion.LookRotation(Vector3.back);
        // The far plane reaches well past the figure so its back is never clipped.
        _camera.farClipPlane = distance + height * 4f;
    }

    // The portrait crop: a head and shoulders shot that fills its square, with the
    // camera level with the head.
    private void FrameHeadShot(float aspect)
    {
        // This crop includes _size, framing a width of 34% of the scaled height centred at 84% up.
        // Example: a height of 2 gives a width of 0.68, a centre at 1.68, and a distance of ≈ 1.60
        // at aspect 1.
        float height = _height * _baseScale * (float)_size;
        float width = height * 0.34f;
        float centreY = height * 0.84f;
        const float HalfFov = FieldOfView * 0.5f * Mathf.Deg2Rad;
        float verticalDistance = width * 0.5f / Mathf.Tan(HalfFov);
        float horizontalDistance = width * 0.5f
            / (Mathf.Tan(HalfFov) * Mathf.Max(0.2f, aspect));
        float distance = Mathf.Max(verticalDistance, horizontalDistance);
        _camera.aspect = aspect;
        _camera.transform.localPosition = new Vector3(0f, centreY, distance);
        _camera.transform.localRotation = Quaternion.LookRotation(Vector3.back);
        _camera.farClipPlane = distance + height * 4f;
    }

    private void DestroyModel()
    {
        HeroBodyBuilder.Discard(_model);
        _model = null;
        // Dropping the model marks the view dirty, so the next successful render redraws.
        _dirty = true;
    }

    private void ReleaseTexture()
    {
        // The camera is detached first so it never targets a destroyed texture.
        if (_camera != null)
            _camera.targetTexture = null;
        if (_texture != null)
        {
            _texture.Release();
            UnityEngine.Object.Destroy(_texture);
        }
        _texture = null;
    }

    public void Dispose()
    {
        // A second Dispose does nothing, and destroying the root also removes its camera and
        // lights.
        if (_disposed)
            return;
        _disposed = true;
        DestroyModel();
        ReleaseTexture();
        if (_root != null)
            UnityEngine.Object.Destroy(_root);
    }
}
