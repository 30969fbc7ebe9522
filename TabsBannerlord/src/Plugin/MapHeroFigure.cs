/*
 * Keeps one animated 3D figure on a campaign map view's private world: a hero on foot or on a
 * horse, or a plain TABS unit. Show and ShowUnit build a signature of what should be drawn, and
 * only when it differs from the last one does Rebuild discard the old bodies and build new ones.
 * Place then runs every call: it turns, strides, poses, scales and positions the figure, and marks
 * the view dirty only when something changed. Skinned parts are baked from the view's BeforeRender
 * event, no more often than the bake interval. One static directional light serves every figure
 * and is recreated when the view changes.
 */
using System;
using System.Linq;
using Landfall.TABS;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Common;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    internal sealed class MapHeroFigure : IDisposable
    {
        /// <summary>
        /// The figure, its baked skins and the shared light all use this layer, and the light's
        /// culling mask is built from it, so the light reaches only these objects.
        /// </summary>
        internal const int Layer = 30;
        /// <summary>
        /// Lift is the height passed to MapPoint for the figure's feet, and it is also the base of
        /// HeadLift.
        /// </summary>
        private const float FigureHeight = 1.0f, Lift = 0.06f;
        private readonly string _name;
        private readonly float _bakeInterval;
        private CampaignMapView _view;
        private GameObject _figure;
        private HeroBodyBuilder.Built _built;
        private HeroWalk _walk;
        private SkinBaker _skin;
        private HorseBodyBuilder.Built _horse;
        private HorseGait _gait;
        private SkinBaker _horseSkin;
        private Vector3 _hip;
        private float _seatHeight;
        /// <summary>
        /// _bake is set by Rebuild and by any stride change, and cleared once a bake runs;
        /// _dumpPending allows one figure dump after each rebuild.
        /// </summary>
        private bool _bake, _dumpPending;
        private int _bakes;
        /// <summary>
        /// Starts far in the past, and Rebuild resets _bakes to 0, so the first bake after a build
        /// is never deferred.
        /// </summary>
        private float _lastBake = -10f;
        /// <summary>
        /// Null after a failed build or Forget, so the next Show always tries to build again.
        /// </summary>
        private string _signature;
        /// <summary>
        /// After a failed build, Show and ShowUnit wait until this unscaled time, 5 seconds later,
        /// before trying again.
        /// </summary>
        private float _retryAt;
        /// <summary>
        /// Only the first failure logs the full exception; later failures log just the message.
        /// </summary>
        private bool _reported;
        private Vec2 _last;
        /// <summary>
        /// False after Hide or Forget, so a jump to a new position is not read as movement or as a
        /// turn.
        /// </summary>
        private bool _hasLast;
        /// <summary>
        /// _yaw is in degrees, _phase in radians within [0, 2π), and _stride blends from 0
        /// (standing) to 1 (full walk).
        /// </summary>
        private float _yaw, _phase, _stride;

        /// <summary>
        /// The name "Player hero" also turns on the build log and the figure dump; 1/30 s allows
        /// about 30 bakes per second.
        /// </summary>
        public MapHeroFigure() : this("Player hero", 1.0f / 30f) { }
        public MapHeroFigure(string name, float bakeInterval) { _name = name; _bakeInterval = bakeInterval; }

        /// <summary>
        /// The head's height above the map point, in the figure's normalized units, worked out in
        /// Place for both the mounted and the foot case.
        /// </summary>
        public float HeadLift { get; private set; }
        public bool Shown { get { return _figure != null && _figure.activeSelf && _built != null; } }

        /// <summary>
        /// Also true after a failed build, because the stored signature is then null.
        /// </summary>
        public bool NeedsBuild(Campaign campaign, Hero hero) { return HeroSignature(campaign, hero) != _signature; }
        public bool NeedsBuild(UnitDef unit, Team team) { return UnitSignature(unit, team) != _signature; }

        private static string HeroSignature(Campaign campaign, Hero hero)
        {
            // Changing the horse, its breed or its coat changes the signature and forces a
            // rebuild, and a hero who does not ride gets "|foot".
            HorseState mount = campaign.HeroRides(hero) ? campaign.HeroMount(hero) : null;
            return HeroPreview.Signature(hero) + (mount == null ? "|foot" : "|" + mount.Id + ":" + mount.BreedId + ":" + mount.Coat);
        }
        private static string UnitSignature(UnitDef unit, Team team) { return "unit|" + unit.Id + "|" + team; }

        /// Stand the map figure at `position`, walking if `walking`, facing where
        /// it is going. Returns whether there is a figure to show.
        public bool Show(CampaignMapView view, Campaign campaign, Hero hero, Vec2 position, bool walking, Vec2 heading, float mapYaw, float deltaTime, bool faceHeading = false)
        {
            if (view == null || hero == null) return false;
            // Forget drops the old figure and its hook, so Rebuild makes a fresh figure under the
            // new view's FigureMount.
            if (view != _view) { Forget(); _view = view; }

            string signature = HeroSignature(campaign, hero);
            // The signature is stored before building, so a successful build is not repeated;
            // Rebuild's catch resets it to null and sets the retry time.
            if (signature != _signature && Time.unscaledTime >= _retryAt)
            {
                _signature = signature;
                HorseState mount = campaign.HeroRides(hero) ? campaign.HeroMount(hero) : null;
                // The lambda runs inside Rebuild after _figure exists, so _figure.transform is
                // valid when it is called.
                Rebuild(() => HeroBodyBuilder.Build(campaign, hero, _figure.transform, _view.PrivateWorld, Layer, _name + " body"), campaign, mount);
            }
            // The rider's scale is the body's BaseScale times the campaign's size for this hero;
            // the 1.0 case only happens when Place returns false anyway.
            return Place(position, walking, heading, mapYaw, deltaTime, faceHeading, _built == null ? 1.0f : _built.BaseScale * (float)campaign.HeroSize(hero));
        }

        /// A plain fighter of one of the game's TABS armies standing at `position`,
        /// animated and worn like the rest.
        public bool ShowUnit(CampaignMapView view, Campaign campaign, UnitDef unit, Team team, Vec2 position, bool walking, Vec2 heading, float mapYaw, float deltaTime)
        {
            if (view == null || unit == null) return false;
            if (view != _view) { Forget(); _view = view; }
            string signature = UnitSignature(unit, team);
            if (signature != _signature && Time.unscaledTime >= _retryAt)
            {
                _signature = signature;
                // A missing blueprint throws, and Rebuild turns that into a warning and a 5-second
                // retry instead of a crash.
                Rebuild(() => { UnitBlueprint bp = TabsAdapter.Blueprint(unit.TabsUnitId);
                               if (bp == null || bp.UnitBase == null) throw new InvalidOperationException(unit.Name + "'s TABS unit is not installed.");
                               return HeroBodyBuilder.Build(bp, bp.m_props, bp.m_propData, team, _figure.transform, _view.PrivateWorld, Layer, _name + " body"); }, campaign, null);
            }
            return Place(position, walking, heading, mapYaw, deltaTime, false, _built == null ? 1.0f : _built.BaseScale);
        }

        private bool Place(Vec2 position, bool walking, Vec2 heading, float mapYaw, float deltaTime, bool faceHeading, float heroScale)
        {
            CampaignMapView view = _view;
            if (_built == null || _figure == null) return false;
            bool changed = false;
            // Movement means the squared step since the last call is over 1e-12, which is a
            // distance of 1e-6 map units.
            double dx = position.X - _last.X, dy = position.Y - _last.Y;
            bool moved = _hasLast && dx * dx + dy * dy > 1e-12;
            // Here heading is a point: with no step to go by, the figure faces from position
            // toward heading.
            if (!moved && (walking || faceHeading)) { dx = heading.X - position.X; dy = heading.Y - position.Y; }
            if ((moved || walking || faceHeading) && dx * dx + dy * dy > 1e-12)
                {
                    // Yaw 0 faces decreasing Y. For example, dx=1 and dy=0 gives 90°.
                    float target = Mathf.Atan2((float)dx, (float)-dy) * Mathf.Rad2Deg;
                    // Turns at most 540° per second, so at deltaTime 1/60 that is 9° per frame.
                    float turned = Mathf.MoveTowardsAngle(_yaw, target, 540f * deltaTime);
                    changed |= Mathf.Abs(Mathf.DeltaAngle(turned, _yaw)) > 0.01f;
                    _yaw = turned;
                }
            _last = position;
            _hasLast = true;

            // Eases at 4 per second, so a standing figure reaches full stride in 0.25 s.
            float want = Mathf.MoveTowards(_stride, (moved || walking) ? 1f : 0f, deltaTime * 4f);
            // While any stride remains, the pose animates, so every call marks the view dirty and
            // asks for a bake.
            bool changedStride = want != _stride || want > 0f;
            changed |= changedStride;
            _bake |= changedStride;
            _stride = want;
            bool mounted = _horse != null;
            // The gait cycle advances at 7 rad/s when mounted and 9 rad/s on foot, and it freezes
            // when standing.
            if (_stride > 0f) _phase = Mathf.Repeat(_phase + deltaTime * (mounted ? 7f : 9f), Mathf.PI * 2f);
            // inv scales the whole figure so its body height becomes one unit, with Height clamped
            // to at least 0.5. For example, Height 1.8 gives inv ≈ 0.556.
            float inv = 1f / Mathf.Max(0.5f, _built.Height);
            float bob;
            if (mounted)
            {
                _gait?.Pose(_phase, _stride);
                float pitch = Mathf.Sin(_phase * 2f) * _stride;
                // The barrel half-width is divided by the rider's scale, so the straddle is in the
                // rider's own unscaled units.
                _walk?.Straddle(_horse.BarrelHalfWidth * _horse.BaseScale / Mathf.Max(0.01f, heroScale), pitch);
                // When mounted the root does not bob; the horse's bob, up to 0.05, is added to the
                // rider's height instead.
                bob = 0f;
                float horseBob = Mathf.Abs(Mathf.Sin(_phase)) * 0.05f * _stride;
                float mountHeight = _horse.BackTop * _horse.BaseScale + _seatHeight * heroScale + horseBob;
                _built.Model.transform.localScale = Vector3.one * heroScale;
                // Puts the rider's hip at mountHeight over the seat's z, because the scaled hip
                // offset is subtracted from that point.
                _built.Model.transform.localPosition = new Vector3(0f, mountHeight, _horse.Seat.z * _horse.BaseScale) - _hip * heroScale;
                _horse.Model.transform.localScale = Vector3.one * _horse.BaseScale;
                // The head sits at mountHeight plus the distance from hip to body top, scaled by
                // the rider's scale.
                HeadLift = Lift + inv * (mountHeight + (_built.Height - _hip.y) * heroScale);
            }
            else
            {
                _walk?.Pose(_phase, _stride);
                bob = Mathf.Abs(Mathf.Sin(_phase)) * 0.02f * _stride;
                _built.Model.transform.localScale = Vector3.one * heroScale;
                _built.Model.transform.localPosition = Vector3.zero;
                HeadLift = Lift + bob + _built.Height * heroScale * inv;
            }

            Vector3 point = view.MapPoint(position, Lift) + Vector3.up * bob;
            Quaternion pose = Quaternion.Euler(0f, _yaw, 0f);
            bool wasShown = _figure.activeSelf;
            // A change in position or scale, or a hidden figure being shown, counts as a change,
            // and only changes make MarkDirty run.
            if (_figure.transform.localPosition != point || _figure.transform.localScale.x != inv || !wasShown) changed = true;
            _figure.transform.localPosition = point;
            _figure.transform.localRotation = pose;
            _figure.transform.localScale = Vector3.one * inv;
            _figure.SetActive(true);
            GameObject light = SharedLight(view);
            // The light is pitched 48° and its yaw follows mapYaw plus 25°, so its direction turns
            // with the map.
            Quaternion lightPose = Quaternion.Euler(48f, mapYaw + 25f, 0f);
            if (light != null && light.transform.localRotation != lightPose)
            {
                light.transform.localRotation = lightPose;
                changed = true;
            }
            if (changed) view.MarkDirty();
            return true;
        }

        /// <summary>
        /// A warm base colour that SetLighting's tint multiplies one channel at a time.
        /// </summary>
        private static readonly Color HeroLight = new Color(1.0f, 0.97f, 0.90f);
        private static Color _lightTint = Color.white;

        /// <summary>
        /// Static, so one light is shared by every MapHeroFigure and belongs to one view at a time.
        /// </summary>
        private static GameObject _sharedLight;

        private static CampaignMapView _sharedLightView;

        /// <summary>
        /// Reuses the light for the same view. For any other view it destroys the old light and
        /// builds a new one under that view's FigureMount, already tinted.
        /// </summary>
        private static GameObject SharedLight(CampaignMapView view)
        {
            if (_sharedLight != null && _sharedLightView == view) return _sharedLight;
            if (_sharedLight != null) UnityEngine.Object.Destroy(_sharedLight);
            _sharedLightView = view;
            _sharedLight = new GameObject("Map figure light") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
            _sharedLight.transform.SetParent(view.FigureMount, false);
            Light light = _sharedLight.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.15f;
            light.shadows = LightShadows.None;
            light.cullingMask = 1 << Layer;
            ApplyLight();
            return _sharedLight;
        }

        /// <summary>
        /// With no light yet, the tint is only stored, and SharedLight applies it when it creates
        /// the light.
        /// </summary>
        public static void SetLighting(Color tint) { _lightTint = tint; ApplyLight(); }

        private static void ApplyLight()
        {
            Light light = _sharedLight == null ? null : _sharedLight.GetComponent<Light>();
            if (light == null) return;
            var tinted = new Color(HeroLight.r * _lightTint.r, HeroLight.g * _lightTint.g, HeroLight.b * _lightTint.b, 1f);
            // Returns early when the colour is unchanged, so the view is not marked dirty for
            // nothing.
            if (light.color == tinted) return;
            light.color = tinted;
            _sharedLightView?.MarkDirty();
        }

        /// <summary>
        /// Static and separate from Dispose, so the light outlives any single figure until this is
        /// called.
        /// </summary>
        public static void DisposeSharedLight()
        {
            if (_sharedLight != null) UnityEngine.Object.Destroy(_sharedLight);
            _sharedLight = null;
            _sharedLightView = null;
        }

        public void Hide()
        {
            if (_figure != null && _figure.activeSelf) { _figure.SetActive(false); _view?.MarkDirty(); }
            _hasLast = false;
        }

        // Bake at most every `_bakeInterval` seconds.
        private void BakeBeforeRender()
        {
            // Skips the bake when nothing has been asked for, no skin exists, or the figure is
            // inactive in the hierarchy.
            if (!_bake || _skin == null || _figure == null || !_figure.activeInHierarchy) return;
            // When a bake comes too soon, _bake stays set and the view is marked dirty again, so a
            // later BeforeRender does the bake.
            if (Time.unscaledTime - _lastBake < _bakeInterval && _bakes > 0)
                {
                    _view?.MarkDirty();
                    return;
                }
            _bake = false;
            _lastBake = Time.unscaledTime;
            _bakes++;
            long tick = PerfMonitor.Start();
            _skin.Bake();
            _horseSkin?.Bake();
            PerfMonitor.Stop(PerfMonitor.Part.HeroBake, tick);
            // Writes one dump per rebuild, only for the player hero, after its first real bake.
            if (_dumpPending && _name == "Player hero") { _dumpPending = false; HeroFigureDump.Write(_built.Model, _walk, _skin); }
        }

        private CampaignMapView _hooked;

        /// <summary>
        /// Moves the BeforeRender subscription to the given view; passing null only unsubscribes.
        /// </summary>
        private void Hook(CampaignMapView view)
        {
            if (_hooked == view) return;
            if (_hooked != null) _hooked.BeforeRender -= BakeBeforeRender;
            _hooked = view;
            if (_hooked != null) _hooked.BeforeRender += BakeBeforeRender;
        }

        /// <summary>
        /// Builds the body (the build lambda), then its walk poser and skin baker, then an optional
        /// horse. BuildHorse reads the hip and seat from _walk, so it must come after it. Any
        /// failure clears the body, nulls the signature and delays the next try by 5 seconds.
        /// </summary>
        private void Rebuild(Func<HeroBodyBuilder.Built> build, Campaign campaign, HorseState mount)
        {
            HeroBodyBuilder.Discard(_built?.Model);
            HeroBodyBuilder.Discard(_horse?.Model);
            _skin?.Dispose(); _skin = null;
            _horseSkin?.Dispose(); _horseSkin = null;
            _built = null; _walk = null; _horse = null; _gait = null;
            // A hidden figure is made active for the build and set inactive again in finally,
            // whether or not the build worked.
            bool hidden = _figure != null && !_figure.activeSelf;
            try
            {
                if (_figure == null)
                {
                    _figure = new GameObject(_name + " figure") { hideFlags = HideFlags.HideAndDontSave, layer = Layer };
                    _figure.transform.SetParent(_view.FigureMount, false);
                }
                if (hidden) _figure.SetActive(true);

                SharedLight(_view);
                _built = build();
                _walk = new HeroWalk(_built.Model);
                _skin = new SkinBaker(_built.Model, _figure.transform, Layer);
                if (mount != null) BuildHorse(campaign, mount);
                _bake = true;
                // Zero bakes lets the first bake after this build skip the interval check.
                _bakes = 0;
                _dumpPending = true;
                Hook(_view);
                if (_name == "Player hero") BannerlordPlugin.Instance?.Log.LogInfo("[map] hero figure: " + _walk.Legs + " legs and " + _walk.Arms + " arms posed, " + _skin.Count + " skinned parts baked (" + _skin.ManualCount + " on the CPU)" + (_walk.CanWalk ? "." : "; no leg bones were found, so it glides instead."));
                _view.MarkDirty();
            }
            catch (Exception ex)
            {
                _built = null; _walk = null;
                _skin?.Dispose(); _skin = null;
                _signature = null;
                _retryAt = Time.unscaledTime + 5.0f;
                BannerlordPlugin.Instance?.Log.LogWarning("[map] " + _name + " could not be shown on the map; the marker is used for now: " + (_reported ? ex.Message : ex.ToString()));
                _reported = true;
            }
            finally { if (hidden && _figure != null) _figure.SetActive(false); }
        }

        /// <summary>
        /// A heavy breed uses the last donor blueprint and any other breed uses the first, with
        /// size 1.0 when there is no breed. A failure here only drops the horse, and the rider
        /// stays on foot.
        /// </summary>
        private void BuildHorse(Campaign campaign, HorseState mount)
        {
            try
            {
                HorseBreedDef breed = Campaign.BreedOf(mount);
                var donors = HorseBlueprints.Donors;
                if (donors.Count == 0) throw new InvalidOperationException(HorseBlueprints.AvailabilityReason());
                UnitBlueprint chassis = breed != null && breed.Heavy ? donors[donors.Count - 1] : donors[0];
                _horse = HorseBodyBuilder.Build(chassis, mount.Coat, breed != null ? breed.Size : 1.0, _figure.transform, _view.PrivateWorld, Layer, _name + " horse");
                _gait = new HorseGait(_horse.Model);
                _horseSkin = new SkinBaker(_horse.Model, _figure.transform, Layer);
                // Without a hip position, half the body's height is used.
                _hip = _walk.HipPosition() ?? new Vector3(0f, _built.Height * 0.5f, 0f);
                _seatHeight = _walk.SeatHeight();
                BannerlordPlugin.Instance?.Log.LogInfo("[map] the hero rides " + mount.Name + ": " + _gait.Legs + " horse legs posed, " + _horseSkin.Count + " horse parts baked (" + _horseSkin.ManualCount + " on the CPU); back " + _horse.BackTop.ToString("0.###") + " at z " + _horse.Seat.z.ToString("0.###") + " (mount point " + _horse.Seat.y.ToString("0.###") + "), barrel ±" + _horse.BarrelHalfWidth.ToString("0.###") + (_horse.Measured ? "" : " (estimated)") + ", horse scale " + _horse.BaseScale.ToString("0.###") + ", rider scale " + _built.BaseScale.ToString("0.###") + ", seat height " + _seatHeight.ToString("0.###") + "; " + string.Join("; ", _gait.Describe().ToArray()));
            }
            catch (Exception ex)
            {
                HeroBodyBuilder.Discard(_horse?.Model);
                _horse = null; _gait = null;
                _horseSkin?.Dispose(); _horseSkin = null;
                BannerlordPlugin.Instance?.Log.LogWarning("[map] the hero's horse could not be shown; the hero walks instead: " + ex.Message);
            }
        }

        /// <summary>
        /// Only drops references and the BeforeRender hook; nothing is destroyed, which is why
        /// Dispose destroys first.
        /// </summary>
        private void Forget()
        {
            Hook(null);
            _skin?.Dispose(); _skin = null;
            _horseSkin?.Dispose(); _horseSkin = null;
            _horse = null; _gait = null;
            _figure = null; _built = null; _walk = null; _signature = null; _hasLast = false;
        }

        /// <summary>
        /// Discards both models and the figure before Forget clears the references; the shared
        /// light is left alone.
        /// </summary>
        public void Dispose()
        {
            HeroBodyBuilder.Discard(_built?.Model);
            HeroBodyBuilder.Discard(_horse?.Model);
            if (_figure != null) UnityEngine.Object.Destroy(_figure);
            Forget();
            _view = null;
        }
    }
}
