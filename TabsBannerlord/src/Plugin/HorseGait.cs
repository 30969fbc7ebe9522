using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TabsBannerlord.Plugin;

// Procedural trot and head bob for a TABS horse model. Limb chains are recognised by
// bone name; limbs without a recognisable chain are simply left out.
internal sealed class HorseGait
{
    /// <summary>
    /// Swing and fold amplitudes are in degrees at full amount.
    /// </summary>
    private const float FrontSwing = 22f;
    private const float BackSwing = 18f;
    private const float KneeFold = 50f;
    private const float NeckNod = 4f;

    private sealed class Limb
    {
        public Transform[] Parts;
        public Vector3[] RestPosition;
        public Quaternion[] RestRotation;
        /// <summary>
        /// Lower is the index of the first part that turns with the knee; a neck sets it past the
        /// end, so it never folds.
        /// </summary>
        public int Lower;
        public bool Front;
        public int Side;
    }

    private readonly Transform _model;
    private readonly List<Limb> _limbs = new List<Limb>();
    private Limb _neck;

    public int Legs => _limbs.Count;

    public IEnumerable<string> Describe()
    {
        foreach (var limb in _limbs)
            yield return (limb.Front ? "FRONT " : "BACK ") + (limb.Side < 0 ? "left" : "right") + ": "
                + string.Join(" > ", limb.Parts.Select(p => p == null ? "?" : p.name).ToArray());
        yield return "NECK: " + (_neck == null ? "(none)" : string.Join(" > ",
            _neck.Parts.Select(p => p == null ? "?" : p.name).ToArray()));
    }

    public HorseGait(GameObject model)
    {
        _model = model.transform;
        var all = model.GetComponentsInChildren<Transform>(true);
        // A skinned part must animate its bone. The model may also carry helper bones
        // with the very same names; moving those changes local transform data while
        // leaving the mesh where it was.
        var skinBones = new HashSet<Transform>(model.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .SelectMany(s => s.bones ?? new Transform[0]).Where(b => b != null));
        foreach (var side in new[] { "L", "R" })
        {
            // Left limbs get side -1 and right limbs +1; Pose pairs them diagonally by this sign.
            int direction = side == "L" ? -1 : 1;
            foreach (var top in Tops(all, skinBones, "Leg_Front_" + side))
                AddLimb(all, top, Chain(top, "Leg_Front_" + side,
                    "Knee_Front_" + side, "Wrist_Front_" + side, "Hoof_Front_" + side), true, direction, 1);
            foreach (var top in Tops(all, skinBones, "Hip_Back_" + side))
                AddLimb(all, top, Chain(top, "Hip_Back_" + side,
                    "Leg_Back_" + side, "Knee_Back_" + side, "Wrist_Back_" + side, "Hoof_Back_" + side),
                    false, direction, 2);
        }
        // Neck, head and head end form one chain that nods as a whole about the neck.
        var neckTop = Tops(all, skinBones, "Neck").FirstOrDefault();
        if (neckTop != null)
        {
            var neckParts = new List<Transform> { neckTop };
            foreach (var name in Chain(neckTop, "Neck", "Head", "Head_End"))
            {
                var part = Find(all, neckTop, name);
                if (part != null && !neckParts.Contains(part)) neckParts.Add(part);
            }
            _neck = new Limb { Parts = neckParts.ToArray(), Lower = neckParts.Count };
            _neck.RestPosition = _neck.Parts.Select(p => _model.InverseTransformPoint(p.position)).ToArray();
            _neck.RestRotation = _neck.Parts.Select(p => Quaternion.Inverse(_model.rotation) * p.rotation).ToArray();
        }
    }

    /// <summary>
    /// A leading "M_" is ignored only when matching the top bone; Chain reuses the top's own prefix
    /// for the rest of the chain.
    /// </summary>
    private static string BaseName(string name) => name.StartsWith("M_", StringComparison.Ordinal) ? name.Substring(2) : name;

    private static IEnumerable<Transform> Tops(Transform[] all, HashSet<Transform> skinBones, string name)
    {
        var matches = all.Where(t => BaseName(t.name) == name).ToList();
        var skinned = matches.Where(skinBones.Contains).ToList();
        // Skinned matches are preferred, and every one of them is driven. With none, only the
        // first name match is used.
        return skinned.Count > 0 ? skinned : matches.Take(1);
    }

    private static string[] Chain(Transform top, string topName, params string[] parts)
    {
        // Whatever precedes the base name on the top bone is kept, so "M_Leg_Front_L" looks for
        // "M_Knee_Front_L".
        var prefix = top.name.Substring(0, Math.Max(0, top.name.Length - topName.Length));
        return parts.Select(p => prefix + p).ToArray();
    }

    private static Transform Find(Transform[] all, Transform top, string name)
    {
        // Nearest part of that name beneath the limb's own top.
        var direct = all.Where(t => t.name == name && t != top && t.IsChildOf(top))
            .OrderBy(t => (t.position - top.position).sqrMagnitude).FirstOrDefault();
        if (direct != null) return direct;
        // Otherwise the nearest one anywhere under the top's parent.
        var scope = top.parent;
        return scope == null ? null : all.Where(t => t.name == name && t.IsChildOf(scope))
            .OrderBy(t => (t.position - top.position).sqrMagnitude).FirstOrDefault();
    }

    private void AddLimb(Transform[] all, Transform top, string[] partNames, bool front, int side, int lower)
    {
        var parts = new List<Transform> { top };
        foreach (var name in partNames)
        {
            var part = Find(all, top, name);
            if (part != null && !parts.Contains(part)) parts.Add(part);
        }
        // A chain of one part has nothing to swing against, so it is dropped.
        if (parts.Count < 2) return;
        // Lower is capped at the last part so a short chain still has a segment that folds.
        var limb = new Limb { Parts = parts.ToArray(), Front = front, Side = side, Lower = Math.Min(lower, parts.Count - 1) };
        // Rest poses are stored in model space so that posing works no matter how the model is
        // moved or turned.
        limb.RestPosition = limb.Parts.Select(p => _model.InverseTransformPoint(p.position)).ToArray();
        limb.RestRotation = limb.Parts.Select(p => Quaternion.Inverse(_model.rotation) * p.rotation).ToArray();
        _limbs.Add(limb);
    }

    public void Pose(float phase, float amount)
    {
        amount = Mathf.Clamp01(amount);
        float s = Mathf.Sin(phase);
        float c = Mathf.Cos(phase);
        foreach (var limb in _limbs)
        {
            // Diagonal pairs (front left with back right, front right with back left)
            // move together, as in a trot; the two pairs alternate.
            bool forward = (limb.Front && limb.Side < 0) || (!limb.Front && limb.Side > 0);
            float swing = forward ? s : -s;
            float lift = forward ? c : -c;
            var upper = Quaternion.AngleAxis(-((limb.Front ? FrontSwing : BackSwing) * swing * amount), Vector3.right);
            // The knee folds only during the lifting half of the cycle. Back legs fold the other
            // way, at 80% of the angle.
            float knee = KneeFold * Mathf.Max(0f, lift) * amount;
            var lower = Quaternion.AngleAxis(limb.Front ? knee : -knee * 0.8f, Vector3.right);
            Apply(limb, upper, lower);
        }
        if (_neck != null)
            // The whole neck chain nods about its root, twice per stride.
            Apply(_neck, Quaternion.AngleAxis(NeckNod * Mathf.Sin(phase * 2f) * amount, Vector3.right),
                Quaternion.identity);
    }

    // The upper segment turns about the limb root and carries everything below; the
    // lower segment additionally turns about the knee.
    private void Apply(Limb limb, Quaternion upper, Quaternion lower)
    {
        // Every frame starts from the rest pose, so the rotations never pile up.
        var pivot = limb.RestPosition[0];
        // The knee position is taken after the upper swing, so the lower rotation pivots about
        // where the knee now is.
        var knee = limb.Lower < limb.RestPosition.Length ? pivot + upper * (limb.RestPosition[limb.Lower] - pivot) : pivot;
        for (int i = 0; i < limb.Parts.Length; i++)
        {
            var part = limb.Parts[i];
            if (part == null) continue;
            var position = pivot + upper * (limb.RestPosition[i] - pivot);
            var rotation = upper * limb.RestRotation[i];
            if (i >= limb.Lower)
            {
                position = knee + lower * (position - knee);
                rotation = lower * rotation;
            }
            part.position = _model.TransformPoint(position);
            part.rotation = _model.rotation * rotation;
        }
    }
}
