using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Battle;
using TabsBannerlord.Core.Content;
using Stitcher;
using UnityEngine;

namespace TabsBannerlord.Plugin
{
    /// <summary>
    /// Turns a hero's horse into a TABS unit that a rider can mount.
    ///
    /// Each hero gets a clone of an installed TABS horse, named with <see cref="MountPrefix"/>, with its
    /// riders cleared and its stats scaled by the hero's mount. The spawned horse is found through the
    /// rider's <see cref="Mount"/> and coloured on its own renderers (see <see cref="Tint"/>).
    /// </summary>
    internal static class HorseBlueprints
    {
        public const string MountPrefix = "Bannerlord mount ";

        /// <summary>
        /// The hero's stat divided by its reference gives the multiplier on the donor's value. For
        /// example, speed 46 gives ×1 and speed 23 gives ×0.5, which is clamped up to 0.7.
        /// </summary>
        private const double ReferenceSpeed = 46d;
        private const double ReferenceManoeuvre = 48d;
        private const double ReferenceCharge = 18d;
        private const double ReferenceHitPoints = 200d;

        /// <summary>
        /// The horse rig is picked out by its enum value.
        /// </summary>
        private const TransformCatalog.RigType HorseRig = (TransformCatalog.RigType)4;

        private static List<UnitBlueprint> _donors;
        private static bool _logged;

        /// <summary>Whether the blueprint's unit uses the horse rig.</summary>
        private static bool IsHorse(UnitBlueprint bp)
        {
            try
            {
                // Any exception from a bad blueprint counts as "not a horse", so one broken entry
                // cannot stop the donor scan.
                var unit = bp?.UnitBase == null ? null : bp.UnitBase.GetComponent<Unit>();
                return unit != null && unit.RigType == HorseRig;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The horses TABS can ride, lightest first: every horse another unit uses as its mount, and every
        /// horse blueprint that stands on its own without riders.
        /// </summary>
        public static List<UnitBlueprint> Donors
        {
            get
            {
                if (_donors != null) return _donors;
                // The list is not cached until the database is ready, so a call made too early
                // does not lock in an empty list.
                if (!TabsAdapter.DatabaseReady) return new List<UnitBlueprint>();

                var found = new List<UnitBlueprint>();
                // Blueprints are scanned in ordinal id order, so the donor list and the log come
                // out the same on every run.
                foreach (var bp in TabsAdapter.Blueprints.Values.OrderBy(b => TabsAdapter.Id(b.Entity), StringComparer.Ordinal))
                {
                    if (bp.Mount != null && IsHorse(bp.Mount) && !found.Contains(bp.Mount))
                    {
                        found.Add(bp.Mount);
                    }
                    else if (bp.Mount == null && IsHorse(bp) && (bp.UnitRiders == null || bp.UnitRiders.Length == 0))
                    {
                        // A horse on its own, with no riders.
                        if (!found.Contains(bp)) found.Add(bp);
                    }
                }

                _donors = found
                    .OrderBy(Heaviness)
                    .ThenBy(b => b.name, StringComparer.Ordinal)
                    .ToList();

                // The donors are logged only once per session, even though the cache is filled
                // only once anyway.
                if (!_logged)
                {
                    _logged = true;
                    BannerlordPlugin.Instance?.Log.LogInfo("[horses] TABS horse mounts: "
                        + (_donors.Count == 0 ? "none found" : string.Join(", ", _donors.Select(d =>
                            d.name + " (health " + d.health.ToString("0", System.Globalization.CultureInfo.InvariantCulture)
                            + ", mass ×" + d.massMultiplier.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + ")").ToArray())) + ".");
                }
                return _donors;
            }
        }

        private static double Heaviness(UnitBlueprint bp)
        {
            var armour = bp.m_props == null ? 0 : bp.m_props.Length;
            // The floors keep a zero health or mass from making every donor weigh the same.
            // Example: health 300, mass ×2 and 1 prop gives 300·2·2 = 1200.
            return Math.Max(1f, bp.health) * Math.Max(0.1, bp.massMultiplier) * (armour + 1);
        }

        public static string AvailabilityReason()
        {
            if (!TabsAdapter.DatabaseReady) return "The unit database is still loading.";
            return Donors.Count == 0 ? "No installed TABS horse can carry a hero." : "";
        }

        public static bool IsHeroMount(UnitBlueprint bp)
        {
            return bp != null && bp.name != null && bp.name.StartsWith(MountPrefix, StringComparison.Ordinal);
        }

        private static float Scale(double value, double reference, float lo, float hi)
        {
            // A negative stat becomes 0 and then takes the low clamp.
            return Mathf.Clamp((float)(Math.Max(0d, value) / reference), lo, hi);
        }

        /// <summary>
        /// A clone of the lightest TABS horse (or the heaviest, for a heavy mount), named for the hero and
        /// scaled by the hero's mount stats. Values are multipliers on the donor's own numbers.
        /// </summary>
        public static UnitBlueprint Build(MountSpec spec, string heroId)
        {
            var donors = Donors;
            // Callers should check AvailabilityReason first; an empty donor list throws with that
            // text.
            if (donors.Count == 0) throw new InvalidOperationException(AvailabilityReason());

            // Donors are sorted lightest first, so the last one is the heaviest.
            var heavy = spec.Heavy ? donors[donors.Count - 1] : donors[0];
            var bp = UnityEngine.Object.Instantiate(heavy);

            bp.name = MountPrefix + heroId;
            // DontSave keeps the runtime clone from being written with the scene.
            bp.hideFlags = HideFlags.DontSave;

            // Clearing Riders makes the copy leaf data, so nothing rides along with the horse.
            RidersField?.SetValue(bp, new UnitBlueprint[0]);

            bp.health = heavy.health * Scale(spec.HitPoints, ReferenceHitPoints, 0.5f, 2.2f);
            bp.movementSpeedMuiltiplier = heavy.movementSpeedMuiltiplier * Scale(spec.Speed, ReferenceSpeed, 0.7f, 1.4f);
            bp.turnSpeed = heavy.turnSpeed * Scale(spec.Manoeuvre, ReferenceManoeuvre, 0.6f, 1.6f);
            // Charge 18 gives ×1 mass, and each further 18 adds 0.25; charge 0 gives 0.75.
            bp.massMultiplier = heavy.massMultiplier * Mathf.Clamp(0.75f + (float)(Math.Max(0d, spec.Charge) / ReferenceCharge) * 0.25f, 0.7f, 1.7f);
            // Size is used straight as a multiplier, with no reference value.
            bp.sizeMultiplier = heavy.sizeMultiplier * Mathf.Clamp((float)spec.Size, 0.8f, 1.3f);
            // Without this, random sizing could undo the size scaled from the hero's mount.
            bp.forceNoRandomSize = true;

            return bp;
        }

        /// <summary>
        /// The spawned mount for a rider: read from the rider's <see cref="Mount"/>, or else the first live
        /// unit built from the mount copy.
        /// </summary>
        public static Unit FindMount(Unit rider, UnitBlueprint mountCopy)
        {
            // The rider's Mount keeps the horse's DataHandler in `otherData`.
            try
            {
                var mountComponent = rider == null ? null : rider.GetComponent<Mount>();
                var data = mountComponent == null ? null : MountOtherData?.GetValue(mountComponent) as DataHandler;
                // The Mount link is tried first; a missing field or a cast failure drops to the
                // scene search.
                if (data != null && data.unit != null) return data.unit;
            }
            catch (Exception)
            {
                // Fall through to the search below.
            }

            if (mountCopy == null) return null;

            // The scene search is slow and returns the first match, so it needs a copy unique to
            // each hero, which the name prefix gives.
            return UnityEngine.Object.FindObjectsOfType<Unit>().FirstOrDefault(u => u != null
                && u.unitBlueprint == mountCopy);
        }

        /// <summary>
        /// Colours the spawned horse's body with the coat the player has bought.
        ///
        /// The colour goes onto the spawned horse's own renderers through a <c>MaterialPropertyBlock</c>,
        /// never onto the shared material, so it dies with the horse. Renderers under a
        /// <see cref="CharacterItem"/> are left alone, so the kit keeps its colours.
        /// </summary>
        public static void Tint(Unit horse, int coat)
        {
            // An out-of-range coat index or a null horse leaves the horse with its stock colours.
            if (horse == null || coat < 0 || coat >= Horses.Coats.Length) return;
            if (!ColorUtility.TryParseHtmlString(Horses.Coats[coat].Color, out var flat)) return;

            // Lightened a quarter towards white so the coat still reads once lit.
            var hue = Color.Lerp(flat, Color.white, 0.25f);
            // One block is reused for all renderers, and each renderer refills it before writing.
            var block = new MaterialPropertyBlock();
            foreach (var renderer in horse.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer == null || renderer.GetComponentInParent<CharacterItem>() != null) continue;

                var material = renderer.sharedMaterial;
                // The check uses the shared material, but only reads it and never writes to it.
                if (material == null || !material.HasProperty("_Color")) continue;

                // Read from the renderer first, so anything already set on it is kept.
                renderer.GetPropertyBlock(block);
                block.SetColor("_Color", hue);
                renderer.SetPropertyBlock(block);
            }
        }

        private static readonly FieldInfo RidersField = AccessTools.Field(typeof(UnitBlueprint), "Riders");
        private static readonly FieldInfo MountOtherData = AccessTools.Field(typeof(Mount), "otherData");
    }
}
