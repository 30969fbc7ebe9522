using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TabsBannerlord.Core.Campaign;
using TabsBannerlord.Core.Content;
using TabsBannerlord.Core.State;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TabsBannerlord.Plugin
{
    internal static class CraftedWeaponTemplates
    {
        /// <summary>
        /// Multiplier from forged hit points to ForgedShield hit points.
        /// </summary>
        public const float ShieldHitPointScale = 10f;

        private static readonly Dictionary<WeaponFamily, string[]> ArmsDonorUnits = new()
        {
            [WeaponFamily.Shield] = new[] { "medieval.knight", "viking.brawler", "ancient.hoplite" },
            [WeaponFamily.Bow] = new[] { "medieval.archer", "ancient.snakearcher", "viking.icearcher", "spooky.skeletonarcher" },
            [WeaponFamily.Crossbow] = new[] { "secret.chukonu" }
        };

        private static readonly Dictionary<WeaponClass, string[]> DonorUnits = new()
        {
            [WeaponClass.OneHandedSword] = new[] { "medieval.squire", "medieval.knight" },
            [WeaponClass.TwoHandedSword] = new[] { "dynasty.samurai", "medieval.king" },
            [WeaponClass.Dagger] = new[] { "renaissance.fencer" },
            [WeaponClass.OneHandedAxe] = new[] { "viking.brawler", "viking.berserker" },
            [WeaponClass.TwoHandedAxe] = new[] { "viking.jarl", "viking.berserker", "viking.brawler" },
            [WeaponClass.Mace] = new[] { "tribal.clubber" },
            [WeaponClass.TwoHandedMace] = new[] { "tribal.chieftain", "tribal.clubber" },
            [WeaponClass.Pike] = new[] { "ancient.sarissa", "renaissance.halberd" },
            [WeaponClass.TwoHandedPolearm] = new[] { "renaissance.halberd", "ancient.sarissa" },
            [WeaponClass.Javelin] = new[] { "tribal.spearthrower" },
            [WeaponClass.ThrowingAxe] = new[] { "tribal.spearthrower" },
            [WeaponClass.ThrowingKnife] = new[] { "tribal.spearthrower" }
        };

        internal sealed class Template
        {
            public GameObject Weapon;
            public UnitBlueprint Donor;
            public WeaponClass DonorClass;
            /// <summary>
            /// Everything created for this template: the instance, generated meshes and projectile
            /// copies. On a build failure all of it is destroyed.
            /// </summary>
            public readonly List<Object> Owned = new();
        }

        private static GameObject _root;
        /// <summary>
        /// These private fields are reached by reflection and are null when not found; Projectile
        /// checks for that.
        /// </summary>
        private static readonly FieldInfo ObjectToSpawn = AccessTools.Field(typeof(RangeWeapon), "objectToSpawn");
        private static readonly FieldInfo ForcePoint = AccessTools.Field(typeof(MeleeWeapon), "forcePoint");
        private static readonly FieldInfo MultiplierPoint = AccessTools.Field(typeof(CollisionWeapon), "multiplierPoint");

        /// <summary>Dedicated weapon family the native shield or launcher appearance is taken from; ammunition uses its launcher's family.</summary>
        private static WeaponFamily DonorFamily(WeaponClass c)
        {
            WeaponFamily family = Smithing.ClassDef(c).Family;
            // Ammunition classes borrow their launcher's look: Bolts map to the crossbow donors
            // and every other ammunition class to the bow donors.
            return family != WeaponFamily.Ammo ? family : c == WeaponClass.Bolts ? WeaponFamily.Crossbow : WeaponFamily.Bow;
        }

        private static bool FindArmsDonor(Campaign campaign, WeaponFamily family, out UnitBlueprint unit, out GameObject item)
        {
            unit = null;
            item = null;
            if (!ArmsDonorUnits.TryGetValue(family, out string[] candidates)) return false;
            foreach (string unitId in candidates)
            {
                UnitBlueprint blueprint = TabsAdapter.Blueprint(campaign.UnitDef(unitId)?.TabsUnitId);
                // Shields are taken from the left hand and launchers from the right.
                GameObject candidate = family == WeaponFamily.Shield ? blueprint?.LeftWeapon : blueprint?.RightWeapon;
                if (candidate == null || candidate.GetComponent<Holdable>() == null) continue;
                if (family == WeaponFamily.Shield)
                {
                    // A shield donor needs Armor and at least one visible mesh.
                    if (candidate.GetComponent<Armor>() == null || VisibleFilters(candidate).Count == 0) continue;
                }
                else
                {
                    GameObject projectile = Projectile(candidate.GetComponent<RangeWeapon>());
                    // A bow donor may be skinned or static, but a crossbow donor needs visible
                    // static meshes. Both need a projectile with ProjectileHit.
                    if (projectile == null || projectile.GetComponent<ProjectileHit>() == null
                        || family == WeaponFamily.Bow && candidate.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0 && VisibleFilters(candidate).Count == 0 || family == WeaponFamily.Crossbow && VisibleFilters(candidate).Count == 0) continue;
                }
                unit = blueprint;
                item = candidate;
                return true;
            }
            return false;
        }

        /// <summary>Turns a donor absence into an actionable message.</summary>
        private static string ArmsAvailabilityReason(Campaign campaign, WeaponClass c)
        {
            if (FindArmsDonor(campaign, DonorFamily(c), out _, out _)) return "";
            string needed = DonorFamily(c) == WeaponFamily.Shield ? "shield" : DonorFamily(c) == WeaponFamily.Bow ? "bow" : "crossbow";
            return "No installed TABS " + needed + " can carry a forged " + Smithing.ClassDef(c).Name.ToLowerInvariant() + ".";
        }

        private static Material[] ArmsPreviewMaterials(Campaign campaign, WeaponClass c)
        {
            if (!FindArmsDonor(campaign, DonorFamily(c), out _, out GameObject item)) return null;
            if (Smithing.ClassDef(c).Family == WeaponFamily.Ammo)
            {
                GameObject projectile = Projectile(item.GetComponent<RangeWeapon>());
                MeshFilter source = projectile == null ? null : VisibleFilters(projectile).OrderByDescending(f => f.sharedMesh.bounds.size.magnitude).FirstOrDefault();
                return source?.GetComponent<Renderer>()?.sharedMaterials;
            }
            Renderer best = null;
            float bestSize = -1F;
            foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true))
            {
                // Inactive parts and hand markers are ignored when picking the largest renderer.
                if (!ActiveUnder(renderer.transform, item.transform) || IsHandMarker(renderer.transform)) continue;
                Mesh mesh = renderer is SkinnedMeshRenderer skinned ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) continue;
                Matrix4x4 l = renderer.transform.localToWorldMatrix;
                // Size is measured after the renderer's transform, so scaled children compare
                // fairly.
                float size = l.MultiplyVector(mesh.bounds.size).magnitude;
                if (size > bestSize) { best = renderer; bestSize = size; }
            }
            return best?.sharedMaterials;
        }

        private static bool IsHandMarker(Transform t)
        {
            foreach (Component component in t.GetComponents<Component>())
            {
                // A missing script leaves a null component, which is treated as an empty name.
                string name = component == null ? "" : component.GetType().Name;
                if (name == "HandLeft" || name == "HandRight" || name == "HandRightAlternative" || name == "FPSLeftHand" || name == "FPSRightHand") return true;
            }
            return t.name == "LeftHand" || t.name == "RightHand" || t.name == "RightHandOneHand";
        }

        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (Transform cursor = t; cursor != null; cursor = cursor.parent)
            {
                // Any inactive link up to the root hides the part. A chain that ends without
                // meeting the root counts as active.
                if (!cursor.gameObject.activeSelf) return false;
                if (cursor == root) return true;
            }
            return true;
        }

        private static List<MeshFilter> VisibleFilters(GameObject root)
        {
            return root.GetComponentsInChildren<MeshFilter>(true).Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null && ActiveUnder(f.transform, root.transform) && !IsHandMarker(f.transform)).ToList();
        }

        private static Bounds VisibleBounds(GameObject root)
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            bool any = false;
            Bounds bounds = new();
            void Add(Transform t, Bounds b)
            {
                Matrix4x4 m = toRoot * t.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose the x, y and z sign, covering all eight box
                    // corners.
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 q = m.MultiplyPoint3x4(p);
                    if (!any) { bounds = new Bounds(q, Vector3.zero); any = true; } else bounds.Encapsulate(q);
                }
            }
            foreach (MeshFilter filter in VisibleFilters(root)) Add(filter.transform, filter.sharedMesh.bounds);
            foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (renderer.sharedMesh != null && ActiveUnder(renderer.transform, root.transform) && !IsHandMarker(renderer.transform)) Add(renderer.transform, renderer.sharedMesh.bounds);
            // Thrown when no visible static or skinned mesh remains, so the caller can report it.
            if (!any) throw new InvalidOperationException("The native item has no visible geometry.");
            return bounds;
        }

        private static Matrix4x4 Axes(Vector3 x, Vector3 y, Vector3 z, float k, Vector3 translation)
        {
            Matrix4x4 m = new();
            m.SetColumn(0, x * k);
            m.SetColumn(1, y * k);
            m.SetColumn(2, z * k);
            m.SetColumn(3, new Vector4(translation.x, translation.y, translation.z, 1));
            return m;
        }

        private static void ReplaceVisible(GameObject item, CraftedWeaponMesh.Geometry geometry, Matrix4x4 placement, List<Object> owned, string id)
        {
            Matrix4x4 weaponToRoot = item.transform.localToWorldMatrix;
            foreach (MeshFilter filter in VisibleFilters(item))
            {
                Material[] slotMaterials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                // Geometry goes from placement space to item space, then into the filter's own
                // local space.
                Matrix4x4 local = filter.transform.worldToLocalMatrix * weaponToRoot * placement;
                // At least one submesh is built even when the slot has no materials.
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, local, Math.Max(1, slotMaterials.Length), CraftedWeaponMesh.SlotsByName(slotMaterials), "Forged " + id);
                owned.Add(mesh);
                filter.sharedMesh = mesh;
            }
        }

        /// <summary>
        /// A zero or negative value or reference gives a neutral 1. Otherwise the ratio is clamped,
        /// e.g. 12 / 8 = 1.5 stays 1.5 within [.4, 2.5].
        /// </summary>
        private static float RatioOf(double value, double reference, float lo, float hi) { return reference <= 0 || value <= 0 ? 1 : Mathf.Clamp((float)(value / reference), lo, hi); }

        /// <summary>
        /// Reference design for shields and launchers: the tier-2 part of each of the four slots,
        /// with shape index 1 instead of 0 for slot 0 of a Bow. First throws if a slot has
        /// no matching part.
        /// </summary>
        private static IList<string> ArmsReference(WeaponClass c)
        { return Enumerable.Range(0, 4).Select(i => Smithing.PartsFor(c, (PartSlot)i).First(p => p.Tier == 2 && p.ShapeIndex == (c == WeaponClass.Bow && i == 0 ? 1 : 0)).Id).ToList(); }

        /// <summary>Builds the appearance role of a shield/bow/crossbow. Range stats stay intrinsic to the crafted stock and shot materials.</summary>
        private static Template BuildArms(Campaign campaign, CraftedWeaponState crafted, CraftedWeaponState ammo)
        {
            WeaponClassDef classDef = Smithing.ClassDef(crafted.Class);
            // The design is checked before any donor is looked up or copied.
            if (Smithing.DesignReason(crafted.Class, crafted.Parts).Length > 0) throw new InvalidOperationException(crafted.Name + " has an invalid design.");
            // Ammunition has no template of its own; it is built through its launcher.
            if (classDef.Family == WeaponFamily.Ammo) throw new InvalidOperationException("Arrows and bolts are carried with a forged bow or crossbow.");
            if (!FindArmsDonor(campaign, classDef.Family, out UnitBlueprint unit, out GameObject donor))
                throw new InvalidOperationException(ArmsAvailabilityReason(campaign, crafted.Class));
            Template template = new() { Donor = unit, DonorClass = crafted.Class };
            GameObject instance = null;
            try
            {
                // Copies live under the inactive template root, so they stay inactive and are
                // never saved with a scene.
                instance = Object.Instantiate(donor, Root); instance.name = "Bannerlord forged " + crafted.Id; instance.hideFlags = HideFlags.DontSave;
                template.Weapon = instance; template.Owned.Add(instance);
                CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(crafted.Class, crafted.Parts);
                WeaponStats referenceStats = Smithing.Stats(crafted.Class, ArmsReference(crafted.Class));
                CraftedWeaponMesh.Geometry reference = CraftedWeaponMesh.Build(crafted.Class, ArmsReference(crafted.Class));
                switch (classDef.Family)
                {
                    case WeaponFamily.Shield: BuildShield(instance, crafted, geometry, reference, referenceStats, template.Owned); break;
                    case WeaponFamily.Bow: BuildBow(instance, crafted, ammo, geometry, reference, referenceStats, template.Owned); break;
                    default: BuildCrossbow(instance, crafted, ammo, geometry, reference, referenceStats, template.Owned); break;
                }
                return template;
            }
            catch { foreach (Object o in template.Owned) if (o != null) Object.Destroy(o); throw; }
        }

        /// <summary>Replaces the visible shield mesh and builds banded box collision that follows the forged outline.</summary>
        private static void BuildShield(GameObject item, CraftedWeaponState crafted, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<Object> owned)
        {
            Bounds bounds = VisibleBounds(item);
            // Scale maps the reference design's length onto the donor's visible height. Example:
            // height 1.2 and reference length 0.8 give k = 1.5. The .1 floor keeps tiny references
            // from exploding the scale.
            float k = bounds.size.y / Mathf.Max(.1F, reference.Length);
            // The translation places the forged outline's centre on the donor's visible centre.
            Matrix4x4 placement = Axes(Vector3.right, Vector3.up, Vector3.forward, k, bounds.center - k * g.OutlineCentre);
            ReplaceVisible(item, g, placement, owned, crafted.Id);

            // Native colliders are switched off and replaced by the banded boxes below.
            foreach (Collider collider in item.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            GameObject blockers = new("Forged shield collision") { layer = item.layer };
            blockers.transform.SetParent(item.transform, false);
            Vector2[] outline = g.Outline;
            float low = outline.Min(p => p.y), high = outline.Max(p => p.y);
            const int bands = 7;
            for (int band = 0; band < bands; band++)
            {
                // Seven equal horizontal bands span the outline from its lowest to its highest
                // point.
                float y0 = Mathf.Lerp(low, high, band / (float)bands), y1 = Mathf.Lerp(low, high, (band + 1) / (float)bands);
                float min = float.MaxValue, max = float.MinValue;
                for (int i = 0; i < outline.Length; i++)
                {
                    Vector2 a = outline[i], b = outline[(i + 1) % outline.Length];
                    // Five samples per edge, including both ends, let a band catch an edge that
                    // crosses it even when no outline vertex falls inside. The .0001 tolerance
                    // admits points on band borders.
                    for (int sample = 0; sample <= 4; sample++)
                    {
                        Vector2 p = Vector2.Lerp(a, b, sample / 4F);
                        if (p.y < y0 - .0001F || p.y > y1 + .0001F) continue;
                        min = Mathf.Min(min, p.x);
                        max = Mathf.Max(max, p.x);
                    }
                }
                // A band that caught no sample keeps min at MaxValue and is skipped, as is one
                // with zero width.
                if (min >= max) continue;
                BoxCollider box = blockers.AddComponent<BoxCollider>();
                Vector3 centre = g.OutlineCentre + new Vector3((min + max) / 2, (y0 + y1) / 2, 0);
                box.center = placement.MultiplyPoint3x4(centre);
                // Heights are stretched by 5% so neighbouring bands overlap. Depth is three times
                // the scaled thickness but at least .06.
                box.size = new Vector3((max - min) * k, (y1 - y0) * k * 1.05F, Mathf.Max(.06F, g.Thickness * k * 3));
            }
            float massRatio = RatioOf(crafted.Stats.Weight, referenceStats.Weight, .3F, 3F), damageRatio = RatioOf(crafted.Stats.SwingDamage, referenceStats.SwingDamage, .4F, 2.5F);
            foreach (Rigidbody body in item.GetComponentsInChildren<Rigidbody>(true)) body.mass *= massRatio;
            foreach (CollisionWeapon collision in item.GetComponentsInChildren<CollisionWeapon>(true)) collision.damage *= damageRatio;
            ForgedShield shield = item.AddComponent<ForgedShield>();
            // Example: 120 forged hit points become 1200 at the scale of 10.
            shield.MaxHitPoints = shield.HitPoints = (float)crafted.Stats.HitPoints * ShieldHitPointScale;
            shield.Label = OwnedItems.CraftedName(crafted);
        }

        /// <summary>Keeps the native binding-bone layout while replacing animated limbs and the string endpoints; smooth falloff prevents static vertices from following the string.</summary>
        private static void BuildBow(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<Object> owned)
        {
            Bounds bounds = VisibleBounds(item);
            float k = bounds.size.y / Mathf.Max(.1F, reference.Length);
            // The string point is a transform whose name contains "String" and that is a bone of
            // some skinned renderer in the item.
            Transform point = item.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0 && item.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(s => s.bones != null && s.bones.Contains(t)));
            // Without a string bone, the back of the visible bounds stands in for the string's
            // depth.
            float stringZ = point != null ? item.transform.InverseTransformPoint(point.position).z : bounds.min.z;
            // Lines the grip up with the donor's vertical centre and the string middle with the
            // string's depth.
            Vector3 centre = new(bounds.center.x, bounds.center.y - k * g.GripY, stringZ - k * g.StringMiddle.x);
            Matrix4x4 placement = Axes(Vector3.forward, Vector3.up, Vector3.right, k, centre);
            Matrix4x4 itemToRoot = item.transform.localToWorldMatrix;
            foreach (SkinnedMeshRenderer renderer in item.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (renderer.sharedMesh == null || !ActiveUnder(renderer.transform, item.transform)) continue;
                Material[] slotMaterials = renderer.sharedMaterials;
                Matrix4x4 local = renderer.transform.worldToLocalMatrix * itemToRoot * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(g, local, Math.Max(1, slotMaterials.Length), CraftedWeaponMesh.SlotsByName(slotMaterials), "Forged " + crafted.Id);
                Transform[] bones = renderer.bones ?? new Transform[0];
                int string0 = Array.FindIndex(bones, b => b != null && b.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) >= 0);
                int body = Array.FindIndex(bones, b => b != null && b.name.IndexOf("String", StringComparison.OrdinalIgnoreCase) < 0);
                // The native bind poses are reused, so they must match the bone array one to one.
                // Otherwise the bones are cleared and the forged mesh renders unskinned.
                bool mapped = bones.Length > 0 && body >= 0 && renderer.sharedMesh.bindposes.Length == bones.Length;
                if (mapped)
                {
                    BoneWeight[] weights = new BoneWeight[g.Vertices.Count];
                    // Floors of .05 keep the falloff divisor from reaching zero when the string
                    // middle sits at or near either end.
                    float upper = Mathf.Max(.05F, g.StringMiddle.y), lower = Mathf.Max(.05F, g.Length - g.StringMiddle.y);
                    for (int i = 0; i < weights.Length; i++)
                    {
                        float y = g.Vertices[i].y - g.StringMiddle.y;
                        // Only vertices in a pulled range follow the string bone, and the weight
                        // falls off linearly to zero over the distance to the nearer end. Example:
                        // StringMiddle.y = 0.5 and Length = 1.2 give upper 0.5 and lower 0.7, so a
                        // vertex at y 0.85 (0.35 above the middle) gets 1 - 0.35 / 0.7 = 0.5.
                        float weight = string0 >= 0 && Pulled(g, i) ? Mathf.Clamp01(1 - Mathf.Abs(y) / (y >= 0 ? lower : upper)) : 0;
                        // With no string bone (string0 < 0) every weight is 0, so all vertices
                        // bind fully to the body bone.
                        weights[i] = weight > 0 ? new BoneWeight { boneIndex0 = string0, weight0 = weight, boneIndex1 = body, weight1 = 1 - weight } : new BoneWeight { boneIndex0 = body, weight0 = 1 };
                    }
                    mesh.boneWeights = weights;
                    mesh.bindposes = renderer.sharedMesh.bindposes;
                }
                else renderer.bones = new Transform[0];
                owned.Add(mesh); renderer.sharedMesh = mesh; renderer.localBounds = mesh.bounds;
            }
            // Static mesh filters also receive the forged geometry, in the same placement as the
            // skinned limbs.
            ReplaceVisible(item, g, placement, owned, crafted.Id);
            // Bows keep the native damage, cooldown and range bases, so only the clamped ratios
            // apply.
            ScaleLauncher(item, crafted, ammo, referenceStats, owned, 1, 1, 1);
        }

        /// <summary>Whether a vertex lies in one of the geometry's pulled ranges, given as start/end index pairs.</summary>
        private static bool Pulled(CraftedWeaponMesh.Geometry g, int vertex)
        {
            for (int i = 0; i + 1 < g.Pulled.Count; i += 2)
                if (vertex >= g.Pulled[i] && vertex < g.Pulled[i + 1]) return true;
            return false;
        }

        private static void BuildCrossbow(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, CraftedWeaponMesh.Geometry g, CraftedWeaponMesh.Geometry reference, WeaponStats referenceStats, List<Object> owned)
        {
            Bounds bounds = VisibleBounds(item);
            // A crossbow's length runs along z, so the scale comes from the depth of its bounds.
            float k = bounds.size.z / Mathf.Max(.1F, reference.Length);
            Vector3 center = new(bounds.center.x, bounds.center.y, bounds.min.z);
            Matrix4x4 placement = Axes(Vector3.right, Vector3.forward, Vector3.down, k, center);
            ReplaceVisible(item, g, placement, owned, crafted.Id);
            RangeWeapon range = item.GetComponent<RangeWeapon>();
            // One projectile per shot, with no delay between spawns.
            if (range != null) { range.numberOfObjects = 1; range.delayPerSpawn = 0; }
            ScaleLauncher(item, crafted, ammo, referenceStats, owned, 3.2F, .75F, 1.6F);
        }

        /// <summary>Applies bounded stat scaling for any launcher family and fits the forged projectile.</summary>
        private static void ScaleLauncher(GameObject item, CraftedWeaponState crafted, CraftedWeaponState ammo, WeaponStats reference, List<Object> owned, float baseDamage, float baseCooldown, float baseRange)
        {
            WeaponStats stats = crafted.Stats;
            double ammoDamage = ammo?.Stats?.MissileDamage ?? 0, ammoAim = ammo?.Stats?.Accuracy ?? 0;
            // The launcher's missile damage plus the ammunition's is compared with the reference
            // launcher's damage alone. Example: (40 + 20) / 30 = 2, times base 3.2 for a crossbow
            // gives 6.4. Missing ammunition counts as 0 damage and 0 accuracy.
            float damage = baseDamage * RatioOf(stats.MissileDamage + ammoDamage, reference.MissileDamage, .5F, 2.8F), velocity = RatioOf(stats.MissileSpeed, reference.MissileSpeed, .75F, 1.4F), draw = RatioOf(stats.DrawSpeed, reference.DrawSpeed, .5F, 1.7F), range = baseRange * RatioOf(stats.Range, reference.Range, .7F, 1.6F);
            RangeWeapon launcher = item.GetComponent<RangeWeapon>();
            // Example: for a crossbow, base .75 with a draw ratio of 1.5 gives cooldown * .75 /
            // 1.5, half the native cooldown. Range is multiplied by baseRange times the clamped
            // range ratio.
            foreach (Weapon weapon in item.GetComponentsInChildren<Weapon>(true)) { weapon.internalCooldown = weapon.internalCooldown * baseCooldown / draw; weapon.maxRange *= range; }
            // Example: accuracy 70 plus ammunition accuracy 6 gives (82 - 76) * .06 = 0.36 spread.
            // A total of 82 or more gives zero spread.
            if (launcher != null) { launcher.spawnDelay /= draw; launcher.spread = Mathf.Max(0, (float)(82 - (stats.Accuracy + ammoAim)) * .06F); }
            float mass = RatioOf(stats.Weight, reference.Weight, .4F, 2.5F);
            foreach (Rigidbody body in item.GetComponentsInChildren<Rigidbody>(true)) body.mass *= mass;
            GameObject donorProjectile = Projectile(launcher);
            // Without a donor projectile the launcher keeps its stat scaling but has no forged
            // shot.
            if (donorProjectile == null) return;
            GameObject projectile = Object.Instantiate(donorProjectile, Root);
            projectile.name = "Bannerlord forged projectile " + crafted.Id + (ammo == null ? "" : " " + ammo.Id);
            projectile.hideFlags = HideFlags.DontSave;
            owned.Add(projectile);
            if (ammo != null)
            {
                try
                {
                    CraftedWeaponMesh.Geometry ammoGeometry = CraftedWeaponMesh.Build(ammo.Class, ammo.Parts);
                    Matrix4x4 projectilePlacement = FitCentred(projectile, ammoGeometry);
                    Matrix4x4 projectileRoot = projectile.transform.localToWorldMatrix;
                    foreach (MeshFilter filter in VisibleFilters(projectile))
                    {
                        Material[] materials = filter.GetComponent<MeshRenderer>().sharedMaterials;
                        Matrix4x4 local = filter.transform.worldToLocalMatrix * projectileRoot * projectilePlacement;
                        Mesh mesh = CraftedWeaponMesh.ToMesh(ammoGeometry, local, Math.Max(1, materials.Length), CraftedWeaponMesh.SlotsByName(materials), "Forged " + ammo.Id);
                        owned.Add(mesh); filter.sharedMesh = mesh;
                    }
                }
                catch (InvalidOperationException) { /* The donor projectile keeps its own mesh. */ }
            }
            foreach (ProjectileHit hit in projectile.GetComponentsInChildren<ProjectileHit>(true)) hit.damage *= damage;
            foreach (MoveTransform motion in projectile.GetComponentsInChildren<MoveTransform>(true)) { motion.selfImpulse *= velocity; motion.velocity *= velocity; }
            // The launcher now spawns the scaled copy; the donor's own prefab is left untouched.
            ObjectToSpawn.SetValue(launcher, projectile);
        }

        /// <summary>The native launcher's projectile prefab.</summary>
        private static GameObject Projectile(RangeWeapon range) { return range == null || ObjectToSpawn == null ? null : ObjectToSpawn.GetValue(range) as GameObject; }

        private static Transform Root
        {
            get
            {
                // The root is inactive, hidden and kept across scene loads. Children of an
                // inactive parent stay inactive, so templates never run. It is recreated if Unity
                // has destroyed it.
                if (_root == null) { _root = new GameObject("Bannerlord forged weapon templates") { hideFlags = HideFlags.HideAndDontSave }; _root.SetActive(false); Object.DontDestroyOnLoad(_root); }
                return _root.transform;
            }
        }

        /// <summary>The base reference for one class, using the first tier-2 piece of every exposed slot.</summary>
        public static IList<string> ReferenceDesign(WeaponClass c)
        {
            // Unused slots hold "", so the list always has four entries indexed by slot.
            return Enumerable.Range(0, 4).Select(i => Smithing.ClassDef(c).Uses((PartSlot)i) ? Smithing.PartsFor(c, (PartSlot)i).First(p => p.Tier == 2 && p.ShapeIndex == 0).Id : "").ToList();
        }

        public static string AvailabilityReason(Campaign campaign, WeaponClass c)
        {
            // No donor can be resolved until a campaign exists and the unit database is ready.
            if (campaign == null || !TabsAdapter.DatabaseReady) return "The unit database is still loading.";
            if (Smithing.IsArms(c)) return ArmsAvailabilityReason(campaign, c);
            return FindDonor(campaign, c, out _, out _, out _) ? "" : "No installed TABS weapon can carry a forged " + Smithing.ClassDef(c).Name.ToLowerInvariant() + ".";
        }

        /// <summary>UI preview source: the materials of the donor's largest renderer.</summary>
        public static Material[] PreviewMaterials(Campaign campaign, WeaponClass c)
        {
            if (campaign == null || !TabsAdapter.DatabaseReady) return null;
            if (Smithing.IsArms(c)) return ArmsPreviewMaterials(campaign, c);
            if (!FindDonor(campaign, c, out _, out GameObject source, out _)) return null;
            Renderer best = null; float bestSize = -1;
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
            {
                MeshFilter filter = renderer is MeshRenderer ? renderer.GetComponent<MeshFilter>() : null;
                Mesh mesh = renderer is SkinnedMeshRenderer ? ((SkinnedMeshRenderer)renderer).sharedMesh : filter != null ? filter.sharedMesh : null;
                if (mesh == null) continue;
                Matrix4x4 l = renderer.transform.localToWorldMatrix;
                float size = l.MultiplyVector(mesh.bounds.size).magnitude;
                if (size > bestSize) { best = renderer; bestSize = size; }
            }
            return best?.sharedMaterials;
        }

        private static bool FindDonor(Campaign campaign, WeaponClass c, out UnitBlueprint unit, out GameObject weapon, out WeaponClass donorClass)
        {
            WeaponClassDef classDef = Smithing.ClassDef(c);
            // Candidates are the class itself, then a fallback: Javelin for thrown classes,
            // OneHandedSword for the rest.
            List<WeaponClass> classes = new() { c }; classes.Add(classDef.Thrown ? WeaponClass.Javelin : WeaponClass.OneHandedSword);
            foreach (WeaponClass candidate in classes)
                foreach (string unitId in DonorUnits[candidate])
                {
                    UnitBlueprint blueprint = TabsAdapter.Blueprint(campaign.UnitDef(unitId)?.TabsUnitId);
                    GameObject candidateWeapon = blueprint?.RightWeapon;
                    GameObject candidateProjectile = candidateWeapon == null ? null : Projectile(candidateWeapon.GetComponent<RangeWeapon>());
                    bool hasProjectileCollision = candidateProjectile != null && candidateProjectile.GetComponent<ProjectileHit>() != null;
                    bool hasCollision = candidateWeapon?.GetComponent<MeleeWeapon>() != null && candidateWeapon.GetComponentInChildren<CollisionWeapon>(true) != null;
                    // Thrown donors need a projectile with ProjectileHit. Melee donors need a
                    // MeleeWeapon and a CollisionWeapon somewhere beneath it.
                    if (candidateWeapon == null || candidateWeapon.GetComponent<Holdable>() == null || (classDef.Thrown ? !hasProjectileCollision : !hasCollision)) continue;
                    if (candidateWeapon.GetComponentsInChildren<MeshFilter>(true).Length == 0) continue;
                    unit = blueprint; weapon = candidateWeapon; donorClass = candidate; return true;
                }
            unit = null; weapon = null; donorClass = c;
            return false;
        }

        /// <summary>Creates a native-derived editor copy with fitted meshes and collision. Call from Unity's main thread.</summary>
        public static Template Build(Campaign campaign, CraftedWeaponState crafted, CraftedWeaponState ammo = null)
        {
            if (crafted == null) throw new ArgumentNullException(nameof(crafted));
            if (Smithing.IsArms(crafted.Class)) return BuildArms(campaign, crafted, ammo);
            if (Smithing.DesignReason(crafted.Class, crafted.Parts).Length > 0) throw new InvalidOperationException(crafted.Name + " has an invalid design.");
            if (!FindDonor(campaign, crafted.Class, out UnitBlueprint unit, out GameObject donor, out WeaponClass donorClass))
                throw new InvalidOperationException(AvailabilityReason(campaign, crafted.Class));

            Template template = new() { Donor = unit, DonorClass = donorClass };
            // Stats and geometry are compared with the donor class's reference, so a fallback
            // donor is scaled against its own baseline.
            WeaponStats reference = Smithing.Stats(donorClass, ReferenceDesign(donorClass));
            CraftedWeaponMesh.Geometry geometry = CraftedWeaponMesh.Build(crafted.Class, crafted.Parts);
            CraftedWeaponMesh.Geometry referenceGeometry = CraftedWeaponMesh.Build(donorClass, ReferenceDesign(donorClass));
            GameObject instance = null;
            try
            {
                instance = Object.Instantiate(donor, Root);
                instance.name = "Bannerlord forged " + crafted.Id;
                instance.hideFlags = HideFlags.DontSave;
                template.Weapon = instance; template.Owned.Add(instance);

                // Fit must read the donor's bounds before ReplaceGeometry overwrites the meshes
                // those bounds come from.
                Matrix4x4 fit = Fit(instance, geometry, referenceGeometry);
                ReplaceGeometry(instance, geometry, fit, template.Owned, crafted.Id);
                Scale(instance, crafted.Stats, reference);
                if (Smithing.ClassDef(crafted.Class).Thrown) BuildProjectile(instance, crafted, reference, geometry, template.Owned);
                return template;
            }
            catch
            {
                foreach (Object o in template.Owned) if (o != null) Object.Destroy(o);
                throw;
            }
        }

        private static Matrix4x4 Fit(GameObject donor, CraftedWeaponMesh.Geometry geometry, CraftedWeaponMesh.Geometry reference)
        {
            Bounds b = LocalBounds(donor);
            Vector3 e = b.size;
            // Index of the longest bounds axis; ties favour x, then y.
            int longest = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
            int widest = new[] { 0, 1, 2 }.Where(i => i != longest).OrderByDescending(i => e[i]).First();
            Vector3 forward = Vector3.zero;
            // Forward points toward whichever end of the longest axis lies farther from the item
            // origin.
            forward[longest] = Mathf.Abs(b.max[longest]) >= Mathf.Abs(b.min[longest]) ? 1 : -1;
            Vector3 rightAxis = Vector3.zero; rightAxis[widest] = 1;
            // Up completes the basis, perpendicular to both right and forward.
            Vector3 upAxis = Vector3.Cross(rightAxis, forward);
            // Example: longest extent 1.5 and reference length 1.0 give scale 1.5. The .05 floor
            // guards against a near-zero reference.
            float scale = e[longest] / Mathf.Max(.05F, reference.Length);
            // The geometry's origin is placed at the back end of the longest axis, so the design
            // extends forward from there.
            Vector3 center = b.center - forward * e[longest] / 2F;
            Matrix4x4 m = new();
            m.SetColumn(0, rightAxis * scale); m.SetColumn(1, forward * scale); m.SetColumn(2, upAxis * scale); m.SetColumn(3, new Vector4(center.x, center.y, center.z, 1));
            return m;
        }

        private static Bounds LocalBounds(GameObject root)
        {
            Matrix4x4 toRoot = root.transform.worldToLocalMatrix;
            bool any = false; Bounds result = new();
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null) continue;
                Matrix4x4 m = toRoot * filter.transform.localToWorldMatrix;
                Bounds b = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 p = b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    Vector3 q = m.MultiplyPoint3x4(p);
                    if (!any) { result = new Bounds(q, Vector3.zero); any = true; } else result.Encapsulate(q);
                }
            }
            // This is caught by BuildProjectile and ScaleLauncher so that the projectile keeps its
            // donor mesh.
            if (!any) throw new InvalidOperationException("The donor weapon has no geometry.");
            return result;
        }

        private static void ReplaceGeometry(GameObject weapon, CraftedWeaponMesh.Geometry geometry, Matrix4x4 placement, List<Object> owned, string id)
        {
            Matrix4x4 weaponToRoot = weapon.transform.localToWorldMatrix;
            foreach (MeshFilter filter in weapon.GetComponentsInChildren<MeshFilter>(true))
            {
                Renderer renderer = filter.GetComponent<Renderer>();
                int count = renderer == null ? 1 : Math.Max(1, renderer.sharedMaterials.Length);
                Matrix4x4 local = filter.transform.worldToLocalMatrix * weaponToRoot * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, local, count, "Forged " + id);
                owned.Add(mesh); filter.sharedMesh = mesh;
            }
            // Skinned renderers own their mesh too; clear bone usage rather than requiring a mesh-specific bind pose.
            foreach (SkinnedMeshRenderer renderer in weapon.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Matrix4x4 local = renderer.transform.worldToLocalMatrix * weaponToRoot * placement;
                Mesh mesh = CraftedWeaponMesh.ToMesh(geometry, local, Math.Max(1, renderer.sharedMaterials.Length), "Forged " + id);
                owned.Add(mesh); renderer.sharedMesh = mesh; renderer.bones = new Transform[0];
            }
            Vector3 min = geometry.StrikeCentre - geometry.StrikeHalfSize, max = geometry.StrikeCentre + geometry.StrikeHalfSize;
            foreach (Collider collider in weapon.GetComponentsInChildren<Collider>(true))
            {
                Matrix4x4 local = collider.transform.worldToLocalMatrix * weaponToRoot * placement;
                Bounds bounds = TransformBounds(local, min, max);
                // Each side is at least .01 so a flat strike region still yields a usable box.
                if (collider is BoxCollider box) { box.center = bounds.center; box.size = Vector3.Max(bounds.size, Vector3.one * .01F); }
                else if (collider is CapsuleCollider capsule)
                {
                    // The capsule runs along the largest bounds axis, and its radius is half the
                    // larger of the other two sides.
                    int dir = bounds.size.x >= bounds.size.y && bounds.size.x >= bounds.size.z ? 0 : bounds.size.y >= bounds.size.z ? 1 : 2;
                    capsule.direction = dir; capsule.center = bounds.center; capsule.height = bounds.size[dir];
                    capsule.radius = Mathf.Max(.01F, new[] { 0, 1, 2 }.Where(i => i != dir).Max(i => bounds.size[i]) / 2);
                }
                else if (collider is SphereCollider sphere) { sphere.center = bounds.center; sphere.radius = Mathf.Max(.01F, bounds.extents.magnitude * .6F); }
                else if (collider is MeshCollider mesh)
                {
                    Mesh m = CraftedWeaponMesh.ToMesh(geometry, local, 1, "Forged collider " + id);
                    // Unity allows only convex mesh colliders on moving rigidbodies.
                    owned.Add(m); mesh.sharedMesh = m; mesh.convex = true;
                }
            }
            Vector3 aim = weaponToRoot.MultiplyPoint3x4(placement.MultiplyPoint3x4(geometry.Tip));
            foreach (MeleeWeapon melee in weapon.GetComponentsInChildren<MeleeWeapon>(true))
                if (ForcePoint?.GetValue(melee) is Transform p && p != weapon.transform) p.position = aim;
            foreach (CollisionWeapon collision in weapon.GetComponentsInChildren<CollisionWeapon>(true))
                if (MultiplierPoint?.GetValue(collision) is Component p && p.transform != weapon.transform) p.transform.position = weaponToRoot.MultiplyPoint3x4(placement.MultiplyPoint3x4(geometry.StrikeCentre));
        }

        private static Bounds TransformBounds(Matrix4x4 m, Vector3 min, Vector3 max)
        {
            Bounds b = new(m.MultiplyPoint3x4(min), Vector3.zero);
            for (int i = 1; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z)));
            return b;
        }

        private static float Ratio(double value, double reference, float lo, float hi) { return reference <= 0 || value <= 0 ? 1 : Mathf.Clamp((float)(value / reference), lo, hi); }

        /// <summary>
        /// DamageKind.None marks a melee weapon, which uses the larger of its swing and thrust
        /// damage.
        /// </summary>
        private static double MainDamage(WeaponStats s) { return s.MissileKind == DamageKind.None ? Math.Max(s.SwingDamage, s.ThrustDamage) : s.MissileDamage; }
        /// <summary>
        /// Swing speed is preferred, with thrust speed used only when swing speed is zero.
        /// </summary>
        private static double MainSpeed(WeaponStats s) { return s.MissileKind == DamageKind.None ? (s.SwingSpeed > 0 ? s.SwingSpeed : s.ThrustSpeed) : s.MissileSpeed; }

        private static void Scale(GameObject weapon, WeaponStats stats, WeaponStats reference)
        {
            float damage = Ratio(MainDamage(stats), MainDamage(reference), .5F, 2.5F);
            float speed = Ratio(MainSpeed(stats), MainSpeed(reference), .75F, 1.3F);
            float range = Ratio(stats.Length, reference.Length, .6F, 1.6F);
            float mass = Ratio(stats.Weight, reference.Weight, .4F, 2.5F);
            foreach (CollisionWeapon collision in weapon.GetComponentsInChildren<CollisionWeapon>(true)) collision.damage *= damage;
            // A faster weapon divides its cooldown: a speed ratio of 1.25 cuts a 1 s cooldown to
            // 0.8 s.
            foreach (Weapon native in weapon.GetComponentsInChildren<Weapon>(true)) { native.internalCooldown /= speed; native.maxRange *= range; }
            foreach (Rigidbody body in weapon.GetComponentsInChildren<Rigidbody>(true)) body.mass *= mass;
        }

        private static void BuildProjectile(GameObject weapon, CraftedWeaponState crafted, WeaponStats reference, CraftedWeaponMesh.Geometry geometry, List<Object> owned)
        {
            RangeWeapon range = weapon.GetComponent<RangeWeapon>();
            GameObject donor = Projectile(range);
            if (donor == null) return;
            GameObject projectile = Object.Instantiate(donor, Root);
            projectile.name = "Bannerlord forged projectile " + crafted.Id;
            projectile.hideFlags = HideFlags.DontSave;
            owned.Add(projectile);
            try
            {
                Matrix4x4 fit = FitCentred(projectile, geometry);
                ReplaceGeometry(projectile, geometry, fit, owned, crafted.Id + " projectile");
            }
            catch (InvalidOperationException) { /* A projectile without geometry keeps its donor mesh. */ }
            float damage = Ratio(crafted.Stats.MissileDamage, reference.MissileDamage, .5F, 2.5F), speed = Ratio(crafted.Stats.MissileSpeed, reference.MissileSpeed, .75F, 1.3F);
            foreach (ProjectileHit hit in projectile.GetComponentsInChildren<ProjectileHit>(true)) hit.damage *= damage;
            foreach (MoveTransform native in projectile.GetComponentsInChildren<MoveTransform>(true)) { native.selfImpulse *= speed; native.velocity *= speed; }
            ObjectToSpawn.SetValue(range, projectile);
        }

        /// <summary>Centres and scales the geometry along the projectile's longest axis.</summary>
        private static Matrix4x4 FitCentred(GameObject projectile, CraftedWeaponMesh.Geometry geometry)
        {
            Bounds b = LocalBounds(projectile);
            Vector3 e = b.size;
            int longest = e.x >= e.y && e.x >= e.z ? 0 : e.y >= e.z ? 1 : 2;
            int widest = new[] { 0, 1, 2 }.Where(i => i != longest).OrderByDescending(i => e[i]).First();
            Vector3 towardTip = Vector3.zero; towardTip[longest] = 1;
            // The sign is flipped only on x or y. A longest z axis always points toward +z.
            if (longest != 2 && Mathf.Abs(b.min[longest]) > Mathf.Abs(b.max[longest])) towardTip[longest] = -1;
            Vector3 right = Vector3.zero; right[widest] = 1;
            Vector3 up = Vector3.Cross(right, towardTip);
            // Example: a 0.9 long projectile and ammunition length 0.6 give scale 1.5.
            float scale = e[longest] / Mathf.Max(.05F, geometry.Length);
            // Because Length * scale equals the longest extent, the geometry is centred on the
            // bounds centre.
            Vector3 center = b.center - towardTip * geometry.Length * scale / 2;
            Matrix4x4 m = new();
            m.SetColumn(0, right * scale); m.SetColumn(1, towardTip * scale); m.SetColumn(2, up * scale); m.SetColumn(3, new Vector4(center.x, center.y, center.z, 1)); return m;
        }
    }
}
