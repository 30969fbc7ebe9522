/*
 * Collects a plain-text debug report on a model and writes it under the BepInEx root folder. The
 * report has the walk summary and its own description lines, the skin baker's descriptions and
 * report, then an indented listing of the model's transforms. Each listed transform shows its
 * components, its active state and its position in root space. PathOf builds slash-separated
 * transform paths relative to a root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin;

internal static class HeroFigureDump
{
    // Writes the kept figure's walk, skinned parts and hierarchy to a text file.
    // Posed parts carry a star.
    public static string PathOf(Transform t, Transform root)
    {
        // The root itself is left out of the path, so Hips under Armature under root gives
        // "Armature/Hips".
        if (t == null)
            return "(none)";
        var parts = new List<string>();
        for (Transform p = t; p != null && p != root; p = p.parent)
            parts.Add(p.name);
        // Nothing is collected when t is the root, so the root's own name is returned.
        if (parts.Count == 0)
            return root == null ? t.name : root.name;
        parts.Reverse();
        return string.Join("/", parts.ToArray());
    }

    public static void Write(GameObject model, HeroWalk walk, SkinBaker skin)
    {
        try
        {
            var root = model.transform;
            // The cast lets a null walk fall back to an empty set, so no line gets a star.
            var posed = (ISet<Transform>)walk?.PosedParts ?? new HashSet<Transform>();
            var lines = new List<string>
            {
                "TABS Bannerlord map hero dump, " + DateTime.UtcNow.ToString("o"),
                "",
                "== Walk (" + (walk == null ? "none"
                    : walk.Legs + " legs, " + walk.Arms + " arms") + ")",
            };
            if (walk != null)
                lines.AddRange(walk.Describe());
            lines.Add("");
            lines.Add("== Skinned parts");
            if (skin != null)
            {
                lines.AddRange(skin.DescribeSkins(root, posed));
                lines.AddRange(skin.Report);
            }
            lines.Add("");
            lines.Add("== Hierarchy (model space positions; * = posed by the walk)");
            // Inactive children are included, and the listing stops after 900 transforms to bound
            // the file size.
            foreach (var t in model.GetComponentsInChildren<Transform>(true).Take(900))
            {
                var depth = 0;
                // Depth counts parent steps up to the root, so the root prints flush and a
                // grandchild is indented four spaces.
                for (Transform p = t; p != null && p != root; p = p.parent)
                    depth++;
                // Null entries are skipped because missing-script components come back as null,
                // and the Transform is dropped since every line has one.
                var comps = t.GetComponents<Component>()
                    .Where(c => c != null && c is not Transform)
                    .Select(c => c is MeshFilter mf ? "MeshFilter(" + (mf.sharedMesh != null ? mf.sharedMesh.name : "-") + ")"
                        : c is Renderer r ? c.GetType().Name + (r.enabled ? "" : "(off)")
                        : c.GetType().Name)
                    .ToArray();
                // InverseTransformPoint puts positions in the root's local space, so the root's
                // own placement, rotation and scale drop out.
                var local = root.InverseTransformPoint(t.position);
                lines.Add(new string(' ', depth * 2)
                    + (posed.Contains(t) ? "* " : "") + t.name
                    + (comps.Length != 0 ? " [" + string.Join(", ", comps) + "]" : "")
                    + (t.gameObject.activeSelf ? "" : " (inactive)")
                    + string.Format(" @({0:0.###}, {1:0.###}, {2:0.###})", local.x, local.y, local.z));
            }
            // The file name is fixed, so each call overwrites the previous dump.
            var path = Path.Combine(BepInEx.Paths.BepInExRootPath, "TabsBannerlord-hero-dump.txt");
            File.WriteAllLines(path, lines.ToArray());
            BannerlordPlugin.Instance?.Log.LogInfo("[map] hero figure details written to " + path);
        }
        catch (Exception e)
        {
            BannerlordPlugin.Instance?.Log.LogWarning("[map] could not write the hero figure dump: " + e.Message);
        }
    }
}
