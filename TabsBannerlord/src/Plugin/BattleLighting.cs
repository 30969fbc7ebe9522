/*
 * Darkens and tints the Unity scene for a battle at dusk or night, and puts everything back
 * afterwards. Apply creates the object and Build derives a shade tint and a sky tint from
 * daylight, the hour and lift. Build then runs each adjustment through Step, which adds a report
 * entry or a failure note and always goes on to the next adjustment. Before an adjustment changes
 * a value, it records an undo action, and every object it creates goes into an owned list. Dispose
 * runs the undo actions in reverse order and destroys the owned objects, so a caller either holds
 * a live object to dispose or gets nothing back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Makes the battlefield look like dusk or night when the battle happens then.
    /// It adjusts the directional sun, ambient light and the ambient probe, fog,
    /// the skybox and post-processing grading, and it adds a few warm point lights.
    ///
    /// Every original value is restored when the object is disposed.
    /// </summary>
    internal sealed class BattleLighting : IDisposable
    {
        /// <summary>
        /// Fixed tint targets: Moon and LowSun colour the directional lights, the shade and sky
        /// pairs scale ambient light and the skybox from night towards dusk, and the two fog
        /// colours are used only by post-processing fog.
        /// </summary>
        private static readonly Color Moon = new Color(0.6f, 0.7f, 1f);
        private static readonly Color LowSun = new Color(1f, 0.64f, 0.42f);
        private static readonly Color NightShade = new Color(0.3f, 0.36f, 0.6f);
        private static readonly Color NightSky = new Color(0.13f, 0.17f, 0.34f);
        private static readonly Color DuskShade = new Color(1f, 0.74f, 0.64f);
        private static readonly Color NightFog = new Color(0.1f, 0.13f, 0.23f);
        private static readonly Color DuskFog = new Color(0.82f, 0.6f, 0.55f);

        /// <summary>
        /// Undo actions in the order they were recorded; Dispose runs them backwards so that, if a
        /// value were recorded twice, the earliest snapshot is restored last.
        /// </summary>
        private readonly List<Action> _undo = new List<Action>();
        /// <summary>
        /// Objects created here (the skybox copy and the lamp GameObjects); Dispose destroys them
        /// rather than undoing them.
        /// </summary>
        private readonly List<UnityEngine.Object> _owned = new List<UnityEngine.Object>();
        /// <summary>
        /// The first entry is the label, then one entry per Step, e.g. "label; sun: ...; ambient:
        /// ...".
        /// </summary>
        private readonly List<string> _report = new List<string>();
        /// <summary>
        /// Clamped to 0..1 by Apply before Build reads it.
        /// </summary>
        private float _lift;

        public string Report => string.Join("; ", _report.ToArray());

        /// <summary>
        /// Returns null in full daylight. "lift" (0 to 1) brightens the darkest
        /// settings so that detail stays visible at night.
        /// </summary>
        public static BattleLighting Apply(float hour, float daylight, IEnumerable<Vector3> lamps, Transform parent, string label, float lift = 0f)
        {
            // Daylight of 0.999 or more, including values above 1, counts as full day, so callers
            // must handle a null result; lower values are clamped to 0..1 below.
            if (daylight >= 0.999f) return null;
            var lighting = new BattleLighting();
            lighting._report.Add(label);
            lighting._lift = Mathf.Clamp01(lift);
            try
            {
                // Each Step catches its own exceptions, so this mainly guards the tint maths in
                // Build; whatever was already changed is undone before the rethrow.
                lighting.Build(hour, Mathf.Clamp01(daylight), lamps, parent);
            }
            catch
            {
                // Never leave a battle half-lit.
                lighting.Dispose();
                // A bare throw keeps the original stack trace.
                throw;
            }
            return lighting;
        }

        /// <summary>
        /// A scene's own lift combined with the player's night visibility (both 0 to 1): each
        /// brightens what the other leaves dark, and the sum never passes 1.
        /// </summary>
        public static float Lift(float scene, float nightVisibility) =>
            1f - (1f - Mathf.Clamp01(scene)) * (1f - Mathf.Clamp01(nightVisibility));

        /// <summary>
        /// Multiplies per channel and keeps a's alpha, e.g. (1, 0.5, 0.2) × (0.5, 0.5, 0.5) gives
        /// (0.5, 0.25, 0.1).
        /// </summary>
        private static Color Mul(Color a, Color b) =>
            new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a);

        private void Build(float hour, float d, IEnumerable<Vector3> lamps, Transform parent)
        {
            // Zero at d = 0 and d = 1 and 1 at d = 0.5; e.g. d = 0.25 gives 4 × 0.25 × 0.75 =
            // 0.75.
            float glow = 4f * d * (1f - d); // strongest at twilight
            // Below 0.35 daylight, the directional lights are turned into moonlight instead of a
            // low sun.
            bool sunUp = d > 0.35f;
            // Decides which way the low sun swings from its original heading.
            bool morning = hour < 12f;

            // Lift pulls the night colours towards lighter blues, so the darkest result becomes
            // brighter.
            Color nightShadeNow = Color.Lerp(NightShade, new Color(0.64f, 0.7f, 0.9f), _lift);
            Color nightSkyNow = Color.Lerp(NightSky, new Color(0.3f, 0.36f, 0.58f), _lift);
            // At d = 0 this is the night shade with no dusk tint (glow 0); at d = 1 both factors
            // are white and nothing changes; near d = 0.5 the dusk colour weighs in by up to 70%.
            Color shade = Mul(Color.Lerp(nightShadeNow, Color.white, d), Color.Lerp(Color.white, DuskShade, glow * 0.7f));
            Color sky = Mul(Color.Lerp(nightSkyNow, Color.white, d), Color.Lerp(Color.white, DuskShade, glow * 0.8f));

            // The steps are independent because Step isolates failures; fog reuses the sky tint
            // computed above.
            Step("sun", () => Sun(d, glow, sunUp, morning));
            Step("ambient", () => Ambient(d, shade));
            Step("sky", () => Sky(d, sky));
            Step("fog", () =>
            {
                // When fog is off, nothing is changed and no undo is recorded.
                if (!RenderSettings.fog) return "off";
                Color original = RenderSettings.fogColor;
                _undo.Add(() => RenderSettings.fogColor = original);
                RenderSettings.fogColor = Mul(original, sky);
                return "tinted";
            });
            Step("post-processing", () => PostProcessing(d, glow, sky));
            Step("lamps", () => Lamps(lamps, d, parent));
        }

        private void Step(string name, Func<string> step)
        {
            // A failure becomes "name failed (Type: message)". Any undo the step recorded before
            // throwing still runs on Dispose.
            try { _report.Add(name + ": " + step()); }
            catch (Exception e) { _report.Add(name + " failed (" + e.GetType().Name + ": " + e.Message + ")"); }
        }

        // Only the enabled directional lights that the scene already has are
        // changed. No light is created here.
        private string Sun(float d, float glow, bool sunUp, bool morning)
        {
            // Keeps only directional lights that are enabled, active, not hidden, lit above zero
            // and not in the DontDestroyOnLoad scene.
            List<Light> suns = UnityEngine.Object.FindObjectsOfType<Light>().Where(l =>
                l != null && l.type == LightType.Directional && l.enabled &&
                l.gameObject.activeInHierarchy && l.hideFlags == HideFlags.None &&
                l.gameObject.scene.name != "DontDestroyOnLoad" && l.intensity > 0f).ToList();
            if (suns.Count == 0) return "no directional light";

            List<string> done = new List<string>();
            foreach (Light sun in suns)
            {
                Light light = sun;
                Quaternion rotation = light.transform.rotation;
                Color colour = light.color;
                float intensity = light.intensity;
                float shadow = light.shadowStrength;
                // Snapshots rotation, colour, intensity and shadow strength so Dispose can restore
                // each light.
                _undo.Add(() =>
                {
                    // Unity's null check: a light destroyed before Dispose is skipped.
                    if (light == null) return;
                    light.transform.rotation = rotation;
                    light.color = colour;
                    light.intensity = intensity;
                    light.shadowStrength = shadow;
                });

                // The original heading (yaw) is kept; only pitch and roll are replaced.
                float azimuth = rotation.eulerAngles.y;
                if (sunUp)
                {
                    // Elevation runs from 8° at d = 0.35 to 22° at d = 1, e.g. d = 0.675 gives
                    // 15°.
                    float elevation = Mathf.Lerp(8f, 22f, Mathf.InverseLerp(0.35f, 1f, d));
                    // Morning turns the light 55° one way from its heading, and afternoon turns it
                    // 55° the other way.
                    light.transform.rotation = Quaternion.Euler(elevation, azimuth + (morning ? -55f : 55f), 0f);
                    // The colour moves towards LowSun by glow × 1.1, clamped, so it is fully
                    // LowSun around d = 0.5.
                    light.color = Color.Lerp(colour, LowSun, Mathf.Clamp01(glow * 1.1f));
                    light.intensity = intensity * Mathf.Lerp(0.55f, 1f, d);
                }
                else
                {
                    // Moonlight comes from 42° up, turned 150° from the original heading.
                    light.transform.rotation = Quaternion.Euler(42f, azimuth + 150f, 0f);
                    light.color = Moon;
                    // Dawn goes from 0 to 1 as d rises to 0.35, which moves the base factor from
                    // 0.42 to 0.55. Lift then pulls that factor towards 0.85; e.g. d = 0 with lift
                    // 1 gives 0.85 × the original intensity.
                    float dawn = d / 0.35f;
                    float baseDepth = Mathf.Lerp(0.42f, 0.55f, dawn);
                    light.intensity = intensity * Mathf.Lerp(baseDepth, 0.85f, _lift);
                    light.shadowStrength = shadow * 0.7f;
                }
                // Records each light's intensity before and after, e.g. "'Sun' 1.20→0.50".
                done.Add("'" + light.name + "' " + intensity.ToString("0.00") + "→" + light.intensity.ToString("0.00"));
            }
            return string.Join(", ", done.ToArray()) + (sunUp ? " (low sun)" : " (moon)");
        }

        private string Ambient(float d, Color shade)
        {
            // The mode is only read, but it is still restored along with the colours, the probe
            // and the reflection intensity.
            AmbientMode mode = RenderSettings.ambientMode;
            Color sky = RenderSettings.ambientSkyColor;
            Color equator = RenderSettings.ambientEquatorColor;
            Color ground = RenderSettings.ambientGroundColor;
            Color flat = RenderSettings.ambientLight;
            SphericalHarmonicsL2 probe = RenderSettings.ambientProbe;
            float reflections = RenderSettings.reflectionIntensity;
            _undo.Add(() =>
            {
                RenderSettings.ambientMode = mode;
                RenderSettings.ambientSkyColor = sky;
                RenderSettings.ambientEquatorColor = equator;
                RenderSettings.ambientGroundColor = ground;
                RenderSettings.ambientLight = flat;
                RenderSettings.ambientProbe = probe;
                RenderSettings.reflectionIntensity = reflections;
            });

            // Whatever this scene uses - gradient, flat colour, or the baked probe.
            RenderSettings.ambientSkyColor = Mul(sky, shade);
            RenderSettings.ambientEquatorColor = Mul(equator, shade);
            RenderSettings.ambientGroundColor = Mul(ground, shade);
            RenderSettings.ambientLight = Mul(flat, shade);

            // SphericalHarmonicsL2 is a struct, so this is a copy. Its indexer is [colour channel,
            // coefficient], with 3 channels of 9 coefficients each. Each channel is scaled by
            // shade's r, g or b through Color's 0/1/2 indexer.
            SphericalHarmonicsL2 tinted = probe;
            for (int band = 0; band < 3; band++)
                for (int coefficient = 0; coefficient < 9; coefficient++)
                    tinted[band, coefficient] = probe[band, coefficient] * shade[band];
            RenderSettings.ambientProbe = tinted;
            // Reflections are scaled from 25% at night up to 100% in full day.
            RenderSettings.reflectionIntensity = reflections * Mathf.Lerp(0.25f, 1f, d);

            return mode.ToString() + " × (" + shade.r.ToString("0.00") + ", " + shade.g.ToString("0.00") + ", " + shade.b.ToString("0.00") + ")";
        }

        private string Sky(float d, Color tint)
        {
            // With no skybox, nothing is changed and no undo is recorded.
            Material original = RenderSettings.skybox;
            if (original == null) return "no skybox";
            // The edits go to a copy so that the shared material asset is never modified; the copy
            // is owned and destroyed on Dispose, and the undo points the scene back to the
            // original.
            Material skybox = new Material(original) { name = original.name + " (battle light)" };
            _owned.Add(skybox);
            _undo.Add(() => RenderSettings.skybox = original);

            string how;
            // For shaders with these blend properties, the sky tint is not applied. Example: d =
            // 0.5 gives depth 0.3, so _Blend1_2 = 0.775 and _Blend1_3 = 0.1; at d = 0 both stay at
            // 1.
            if (skybox.HasProperty("_Blend1_2") && skybox.HasProperty("_Blend1_3"))
            {
                float depth = d * 0.6f;
                skybox.SetFloat("_Blend1_2", Mathf.Lerp(1f, 0f, depth * 0.75f));
                skybox.SetFloat("_Blend1_3", Mathf.Lerp(1f, 0f, depth * 3f));
                how = "day/night blend";
            }
            else
            {
                int tinted = 0;
                Shader shader = skybox.shader;
                // Every colour property of the shader is multiplied by the tint, and the count
                // goes into the report.
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    if (shader.GetPropertyType(i) != ShaderPropertyType.Color) continue;
                    string name = shader.GetPropertyName(i);
                    skybox.SetColor(name, Mul(skybox.GetColor(name), tint));
                    tinted++;
                }
                if (skybox.HasProperty("_Exposure"))
                    skybox.SetFloat("_Exposure", skybox.GetFloat("_Exposure") * Mathf.Lerp(0.3f, 1f, d));
                how = tinted + " colours tinted" + (skybox.HasProperty("_Exposure") ? ", exposure lowered" : "");
            }
            RenderSettings.skybox = skybox;
            return "'" + original.name + "' (" + original.shader.name + "): " + how;
        }

        private string PostProcessing(float d, float glow, Color sky)
        {
            // Looked up by name through reflection, so a game without this post-processing type
            // only gets a report note.
            Type volumeType = FindType("UnityEngine.Rendering.PostProcessing.PostProcessVolume");
            if (volumeType == null) return "not in this game";

            List<string> done = new List<string>();
            // Profiles shared by several volumes are edited once; a second edit would compound the
            // change.
            HashSet<object> touched = new HashSet<object>();
            foreach (UnityEngine.Object volume in UnityEngine.Object.FindObjectsOfType(volumeType))
            {
                // sharedProfile is the profile object itself, so each edit affects every volume
                // that uses it until Dispose restores it.
                FieldInfo profileField = volumeType.GetField("sharedProfile");
                object profile = profileField?.GetValue(volume);
                if (profile == null || !touched.Add(profile)) continue;
                System.Collections.IList settings = profile.GetType().GetField("settings")?.GetValue(profile) as System.Collections.IList;
                if (settings == null) continue;

                foreach (object effect in settings)
                {
                    // Effects that are switched off are left alone.
                    if (effect == null || !Enabled(effect)) continue;
                    string kind = effect.GetType().Name;
                    if (kind == "ColorGrading")
                    {
                        // Exposure is -0.9 at night without lift and -0.36 with full lift, fading
                        // to 0 at d = 1.
                        float exposure = Mathf.Lerp(-0.9f * (1f - 0.6f * _lift), 0f, d);
                        // Saturation is -22 at night without lift and -13.2 with full lift.
                        float saturation = Mathf.Lerp(-22f * (1f - 0.4f * _lift), 0f, d);
                        // Grading mode 0 has brightness instead of post-exposure.
                        object mode = Param(effect, "gradingMode");
                        // && binds tighter than ?:, so brightness is used only when gradingMode
                        // exists and equals 0. Brightness gets exposure × 30 (e.g. -27), and
                        // otherwise postExposure gets exposure.
                        bool byExposure = mode != null
                            && Convert.ToInt32(mode.GetType().GetField("value").GetValue(mode)) == 0
                            ? Change<float>(effect, "brightness", v => v + exposure * 30f)
                            : Change<float>(effect, "postExposure", v => v + exposure);
                        bool bySaturation = Change<float>(effect, "saturation", v => v + saturation);
                        // The colour filter is cooled at night and left white-multiplied, so
                        // unchanged, at d = 1.
                        bool byColour = Change<Color>(effect, "colorFilter", v => Mul(v, Color.Lerp(new Color(0.8f, 0.87f, 1f), Color.white, d)));
                        done.Add("colour grading (" + (byExposure ? "exposure " + exposure.ToString("0.0") : "")
                            + (bySaturation ? ", saturation " + saturation.ToString("0") : "")
                            + (byColour ? ", cooler" : "") + ")");
                    }
                    else if (kind == "Fog")
                    {
                        object source = Param(effect, "colorSource");
                        // -1 marks an effect without a colorSource parameter.
                        int mode = source == null ? -1 : Convert.ToInt32(source.GetType().GetField("value").GetValue(source));
                        // The fog reaches DuskFog from d ≈ 0.71 upward (d × 1.4 ≥ 1), and glow
                        // adds up to 30% more of DuskFog around twilight.
                        Color night = Color.Lerp(NightFog, DuskFog, Mathf.Clamp01(d * 1.4f));
                        night = Color.Lerp(night, DuskFog, glow * 0.3f);
                        // Source 1 is switched to enum value 0, and the fog colour becomes the
                        // night colour while keeping its own alpha.
                        if (mode == 1)
                        {
                            FieldInfo valueField = source.GetType().GetField("value");
                            Change<object>(effect, "colorSource",
                                v => Enum.ToObject(valueField.FieldType, 0));
                            Change<Color>(effect, "fogColor", v => new Color(night.r, night.g, night.b, v.a));
                            done.Add("fog gradient → night colour");
                        }
                        else if (mode == 0)
                        {
                            // Source 0 keeps its colour, tinted like the sky.
                            Change<Color>(effect, "fogColor", v => Mul(v, sky));
                            done.Add("fog colour tinted");
                        }
                        else done.Add("fog follows the sky");
                    }
                }
            }
            return done.Count == 0 ? "nothing to change" : string.Join(", ", done.ToArray());
        }

        private static bool Enabled(object effect)
        {
            // An "active" field set to false marks the effect as disabled. Otherwise, a missing or
            // non-bool "enabled" value counts as enabled.
            FieldInfo active = effect.GetType().GetField("active");
            if (active != null && active.GetValue(effect) is bool on && !on) return false;
            object enabled = Param(effect, "enabled");
            return !(enabled?.GetType().GetField("value")?.GetValue(enabled) is bool b) || b;
        }

        /// <summary>
        /// Reads a public instance field, or returns null when there is no such field.
        /// </summary>
        private static object Param(object effect, string field) =>
            effect.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public)?.GetValue(effect);

        /// <summary>Changes a ParameterOverride in place and restores it on the way out.</summary>
        private bool Change<T>(object effect, string field, Func<T, T> change)
        {
            // Missing parameters return false with nothing changed and no undo recorded.
            object param = Param(effect, field);
            if (param == null) return false;
            FieldInfo value = param.GetType().GetField("value");
            FieldInfo over = param.GetType().GetField("overrideState");
            if (value == null || over == null) return false;
            object old = value.GetValue(param);
            object oldOverride = over.GetValue(param);
            value.SetValue(param, change((T)old));
            // overrideState is set so the profile uses the new value instead of its default.
            over.SetValue(param, true);
            // Restores both the value and the override flag to their snapshots.
            _undo.Add(() =>
            {
                value.SetValue(param, old);
                over.SetValue(param, oldOverride);
            });
            return true;
        }

        /// <summary>
        /// Warm point lights at the given spots. They fade out as daylight returns
        /// and are not used at all above 0.7 daylight.
        /// </summary>
        private string Lamps(IEnumerable<Vector3> spots, float d, Transform parent)
        {
            // No spots, or daylight above 0.7, means no lamps and nothing recorded.
            if (spots == null || d > 0.7f) return "none";
            int placed = 0;
            foreach (Vector3 spot in spots)
            {
                GameObject lamp = new GameObject("Battle lamp " + placed);
                // worldPositionStays is false, but the world position is set right after, so the
                // lamp ends up exactly at the spot.
                if (parent != null) lamp.transform.SetParent(parent, false);
                lamp.transform.position = spot;
                Light light = lamp.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(1f, 0.68f, 0.36f);
                // Range is 11 without lift and 15.4 with full lift.
                light.range = 11f * (1f + 0.4f * _lift);
                // Intensity is 1.8 at d = 0 (2.7 with full lift), 0.9 at d = 0.35, and 0 at d =
                // 0.7.
                light.intensity = Mathf.Lerp(1.8f, 0f, d / 0.7f) * (1f + 0.5f * _lift);
                light.shadows = LightShadows.None;
                // Lamps are owned objects, so Dispose destroys them rather than undoing anything.
                _owned.Add(lamp);
                placed++;
            }
            return placed + " warm lights";
        }

        private static Type FindType(string fullName)
        {
            // Scans every loaded assembly; any exception from GetType is ignored and the scan
            // moves on.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type found = null;
                try { found = assembly.GetType(fullName, false); } catch { }
                if (found != null) return found;
            }
            return null;
        }

        public void Dispose()
        {
            // Each undo runs in its own try, so one failing restore does not stop the rest.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                try { _undo[i](); } catch { }
            }
            // Clearing both lists makes a second Dispose do nothing.
            _undo.Clear();
            foreach (UnityEngine.Object owned in _owned)
            {
                if (owned == null) continue;
                // Destroy is used in play mode and DestroyImmediate in edit mode, where deferred
                // Destroy is not allowed.
                if (Application.isPlaying) UnityEngine.Object.Destroy(owned);
                else UnityEngine.Object.DestroyImmediate(owned);
            }
            _owned.Clear();
        }
    }
}
