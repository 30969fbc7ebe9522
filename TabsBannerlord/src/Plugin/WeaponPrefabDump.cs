/*
 * Writes a plain-text report of weapon prefabs to a file in the BepInEx root folder. The first
 * section lists every blueprint in TabsAdapter.Blueprints, with one summary line per unit for its
 * hand items. The second section walks the full hierarchy of each weapon for a fixed set of units,
 * and for ranged weapons it also walks the projectile prefab. Summary and DescribeObject both
 * filter components against InterestingTypes, and Field follows a RangeWeapon to its spawned
 * object by reflection. Any exception stops the dump and is logged as a warning, so the caller
 * never sees it.
 */
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal static class WeaponPrefabDump
{
    /// <summary>
    /// tabsIdOf turns each name in Detailed into the id passed to TabsAdapter.Blueprint. Each call
    /// rewrites the whole file.
    /// </summary>
    public static void Write (System.Func<string, string> tabsIdOf)
    {
        try
        {
            // The header holds a UTC timestamp in round-trip ("o") format, followed by a blank
            // line.
            var lines = new System.Collections.Generic.List<string> { "TABS Bannerlord weapon prefab dump, " + System.DateTime.UtcNow.ToString("o"), "" };
            lines.Add("== Hand items of every native unit (R = right hand, L = left hand)");
            // Ordinal sorting by key keeps the line order stable between runs, whatever the
            // current culture.
            foreach (var kv in System.Linq.Enumerable.OrderBy(TabsAdapter.Blueprints, k => k.Key, System.StringComparer.Ordinal))
            {
                var bp = kv.Value;
                if (bp == null) continue;
                string right = Summary(bp.RightWeapon), left = Summary(bp.LeftWeapon);
                // Summary returns "" for a missing prefab, so a unit with neither hand item gets
                // no line at all.
                if (right.Length > 0 || left.Length > 0) lines.Add(kv.Key + " " + bp.name + " | R " + right + " | L " + left);
            }
            // Every Detailed entry gets a heading, even when no blueprint resolves; those headings
            // end in "(no blueprint)".
            foreach (string wanted in Detailed)
            {
                var bp = TabsAdapter.Blueprint(tabsIdOf(wanted));
                lines.Add("");
                lines.Add("== " + wanted + (bp == null ? " (no blueprint)" : " " + bp.name));
                if (bp == null) continue;
                Describe(lines, "Right", bp.RightWeapon);
                Describe(lines, "Left", bp.LeftWeapon);
            }
            System.IO.File.WriteAllLines(System.IO.Path.Combine(Paths.BepInExRootPath, "TabsBannerlord-weapon-dump.txt"), lines.ToArray());
        }
        catch (System.Exception ex) { Debug.LogWarning("[smithy] weapon dump failed: " + ex.Message); }
    }

    private static readonly string[] Detailed = { "medieval.squire", "medieval.knight", "ancient.hoplite", "ancient.shieldbearer", "viking.brawler", "viking.headbutter", "medieval.archer", "spooky.skeletonarcher", "ancient.snakearcher", "viking.icearcher", "secret.chukonu" };

    /// <summary>
    /// Component types are matched by their simple type name only. Any class with one of these
    /// names matches, whatever its namespace.
    /// </summary>
    private static readonly string[] InterestingTypes = { "RangeWeapon", "MeleeWeapon", "Weapon", "Holdable", "CollisionWeapon", "BowStringAnimation", "UnitBowAnimation", "ChargeUpBow", "ShieldWobble", "Armor", "BlockMove", "BlockMoveHealth", "ProjectileHit", "MoveTransform", "RaycastTrail", "ProjectileStick", "Parry", "DieOnArmorCollision", "ArrowIdlePosition", "ArrowAimPos", "BowSwitchArrow", "LineRenderer", "Rigidbody" };

    private static string Summary (GameObject prefab)
    {
        if (prefab == null) return "";
        var types = new System.Collections.Generic.List<string>();
        // Passing true includes inactive children. Names are collected once each, in the order
        // they are first seen.
        foreach (var c in prefab.GetComponentsInChildren<Component>(true))
        {
            if (c == null) continue;
            string n = c.GetType().Name;
            // Rigidbody is left out of the summary even though it is listed, so the summary shows
            // only the other matched types.
            if (System.Linq.Enumerable.Contains(InterestingTypes, n) && n != "Rigidbody" && !types.Contains(n)) types.Add(n);
        }
        // Only a RangeWeapon on the prefab root is checked, not one on a child. For example, "Bow
        // [RangeWeapon,Holdable] shot=Arrow" would come from a root RangeWeapon whose
        // objectToSpawn is named Arrow.
        var rw = prefab.GetComponent<RangeWeapon>();
        string shot = "";
        if (rw != null)
        {
            var spawn = Field(rw, "objectToSpawn") as GameObject;
            shot = " shot=" + (spawn == null ? "none" : spawn.name);
        }
        return prefab.name + " [" + string.Join(",", types.ToArray()) + "]" + shot;
    }

    private static void Describe (System.Collections.Generic.List<string> lines, string hand, GameObject prefab)
    {
        // A missing hand item prints, for example, "-- Left: (empty)", and nothing further is
        // written for that hand.
        lines.Add("-- " + hand + ": " + (prefab == null ? "(empty)" : prefab.name));
        if (prefab == null) return;
        DescribeObject(lines, prefab, "   ");
        var rw = prefab.GetComponent<RangeWeapon>();
        // The projectile block is indented three spaces deeper than the weapon, so it reads as
        // nested under it.
        var projectile = rw == null ? null : Field(rw, "objectToSpawn") as GameObject;
        if (projectile != null)
        {
            lines.Add("   -- projectile " + projectile.name);
            DescribeObject(lines, projectile, "      ");
        }
    }

    private static void DescribeObject (System.Collections.Generic.List<string> lines, GameObject root, string indent)
    {
        // The walk is capped at 200 transforms per root. GetComponentsInChildren includes the root
        // itself, so the root is always the first entry.
        foreach (var t in System.Linq.Enumerable.Take(root.GetComponentsInChildren<Transform>(true), 200))
        {
            string path = HeroFigureDump.PathOf(t, root.transform);
            lines.Add(indent + path + " layer=" + LayerMask.LayerToName(t.gameObject.layer) + "(" + t.gameObject.layer + ") active=" + t.gameObject.activeSelf + " lpos=" + V(t.localPosition) + " lrot=" + V(t.localEulerAngles) + " lscale=" + V(t.localScale));
            foreach (var c in t.GetComponents<Component>())
            {
                // Null entries, as returned for missing scripts, are skipped. The Transform is
                // left out because its data is already on the path line.
                if (c == null || c is Transform) continue;
                string tn = c.GetType().Name;
                // The specific branches run before the InterestingTypes check. LineRenderer and
                // Rigidbody therefore get their own formatting instead of a reflected field list.
                if (c is MeshFilter mf)
                {
                    var m = mf.sharedMesh;
                    lines.Add(indent + "  MeshFilter " + (m == null ? "null" : m.name + " v=" + m.vertexCount + " readable=" + m.isReadable + " bounds c" + V(m.bounds.center) + " s" + V(m.bounds.size) + " sub=" + m.subMeshCount));
                }
                else if (c is SkinnedMeshRenderer smr)
                {
                    var m = smr.sharedMesh;
                    // A null bones array counts as empty, and at most the first 12 non-null bone
                    // names are printed.
                    lines.Add(indent + "  Skinned " + (m == null ? "null" : m.name + " v=" + m.vertexCount + " readable=" + m.isReadable + " bounds s" + V(m.bounds.size)) + " bones=" + string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(smr.bones ?? new Transform[0], b => b != null), b => b.name), 12))) + " mats=" + string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(smr.sharedMaterials, x => x != null), x => x.name + "/" + (x.shader == null ? "" : x.shader.name)))));
                }
                else if (c is MeshRenderer mr)
                    lines.Add(indent + "  MeshRenderer mats=" + string.Join(",", System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(mr.sharedMaterials, x => x != null), x => x.name + "/" + (x.shader == null ? "" : x.shader.name)))));
                else if (c is BoxCollider bc)
                    lines.Add(indent + "  BoxCollider c" + V(bc.center) + " s" + V(bc.size) + " trigger=" + bc.isTrigger + " enabled=" + bc.enabled);
                else if (c is CapsuleCollider cc)
                    lines.Add(indent + "  CapsuleCollider c" + V(cc.center) + " r=" + cc.radius.ToString("0.###") + " h=" + cc.height.ToString("0.###") + " dir=" + cc.direction + " trigger=" + cc.isTrigger);
                else if (c is SphereCollider sc)
                    lines.Add(indent + "  SphereCollider c" + V(sc.center) + " r=" + sc.radius.ToString("0.###") + " trigger=" + sc.isTrigger);
                else if (c is MeshCollider mc)
                    lines.Add(indent + "  MeshCollider " + (mc.sharedMesh == null ? "null" : mc.sharedMesh.name + " v=" + mc.sharedMesh.vertexCount + " s" + V(mc.sharedMesh.bounds.size)) + " convex=" + mc.convex + " trigger=" + mc.isTrigger);
                else if (c is Rigidbody rb)
                    lines.Add(indent + "  Rigidbody mass=" + rb.mass.ToString("0.###") + " drag=" + rb.drag.ToString("0.###") + " kinematic=" + rb.isKinematic);
                else if (c is LineRenderer lr)
                    lines.Add(indent + "  LineRenderer points=" + lr.positionCount + " width=" + lr.startWidth.ToString("0.###") + " world=" + lr.useWorldSpace);
                else if (System.Linq.Enumerable.Contains(InterestingTypes, tn))
                    lines.Add(indent + "  " + tn + " " + Fields(c));
                else lines.Add(indent + "  " + tn);
            }
        }
    }

    /// <summary>
    /// Walks from the runtime type up through its base types, stopping before MonoBehaviour or
    /// Component. DeclaredOnly lists each field once, at the level that declares it. Fields that
    /// throw when read are skipped, and so are fields that Value drops.
    /// </summary>
    private static string Fields (Component c)
    {
        var parts = new System.Collections.Generic.List<string>();
        var t = c.GetType();
        while (t != null && t != typeof(MonoBehaviour) && t != typeof(Component))
        {
            foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly))
            {
                object v; try { v = f.GetValue(c); } catch { continue; }
                string s = Value(v);
                if (s != null) parts.Add(f.Name + "=" + s);
                // This break leaves only the current type's loop. Once past 60 entries, each
                // remaining base type can still add one field before the check stops it again.
                if (parts.Count > 60) break;
            }
            t = t.BaseType;
        }
        return string.Join(" ", parts.ToArray());
    }

    /// <summary>
    /// Returns null to mean "omit this field": for a null value, for any unlisted type, and for
    /// strings longer than 40 characters. Case order matters, because Transform must be matched
    /// before the general Component case.
    /// </summary>
    private static string Value (object v)
    {
        if (v == null) return null;
        switch (v)
        {
            case float f: return f.ToString("0.###");
            case double d: return d.ToString("0.###");
            case int i: return i.ToString();
            case bool b: return b ? "true" : "false";
            case Vector3 vv: return V(vv);
            case System.Enum e: return e.ToString();
            case string s: return s.Length > 40 ? null : "\"" + s + "\"";
            case Transform tr: return "T:" + tr.name;
            case GameObject go: return "GO:" + go.name;
            case Component co: return co.GetType().Name + ":" + co.name;
            case AnimationCurve ac: return "curve(" + ac.length + ")";
            // The mask bits are shown in lowercase hex; for example, a mask with only layer 8 set
            // prints "mask:0x100".
            case LayerMask lm: return "mask:0x" + lm.value.ToString("x");
            default: return null;
        }
    }

    /// <summary>
    /// Returns the value of the first field with this name, searching from the runtime type up
    /// through its base types. A missing field and a null value both give null.
    /// </summary>
    private static object Field (object o, string name)
    {
        var t = o.GetType();
        while (t != null) { var f = t.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly); if (f != null) return f.GetValue(o); t = t.BaseType; }
        return null;
    }

    /// <summary>
    /// Shows at most three decimals with trailing zeros dropped; for example, (1.5, 0, -0.25)
    /// prints as "(1.5,0,-0.25)".
    /// </summary>
    private static string V (Vector3 v) { return "(" + v.x.ToString("0.###") + "," + v.y.ToString("0.###") + "," + v.z.ToString("0.###") + ")"; }
}
